using System.Buffers.Binary;

namespace Wellavik.Data.MySql.Protokoll;

internal ref partial struct MyLeser
{
    /// <summary>Die noch nicht gelesenen Bytes.</summary>
    public readonly int Rest => _daten.Length - _stelle;

    public readonly int Stelle => _stelle;

    /// <summary>Das nächste Byte lesen, ohne weiterzugehen.</summary>
    public readonly byte Spitze()
    {
        Pruefe(1);
        return _daten[_stelle];
    }

    /// <summary>Das nächste Byte lesen.</summary>
    public byte Byte()
    {
        Pruefe(1);
        return _daten[_stelle++];
    }

    /// <summary>Zwei Byte als Zahl lesen, niedrigstes zuerst.</summary>
    public ushort UInt16()
    {
        Pruefe(2);
        var wert = BinaryPrimitives.ReadUInt16LittleEndian(_daten[_stelle..]);
        _stelle += 2;
        return wert;
    }

    /// <summary>Drei Byte als Zahl lesen, niedrigstes zuerst.</summary>
    public int UInt24()
    {
        Pruefe(3);
        var wert = _daten[_stelle] | (_daten[_stelle + 1] << 8) | (_daten[_stelle + 2] << 16);
        _stelle += 3;
        return wert;
    }

    public uint UInt32()
    {
        Pruefe(4);

        var wert = BinaryPrimitives.ReadUInt32LittleEndian(_daten[_stelle..]);
        _stelle += 4;
        return wert;
    }

    public ulong UInt64()
    {
        Pruefe(8);

        var wert = BinaryPrimitives.ReadUInt64LittleEndian(_daten[_stelle..]);
        _stelle += 8;
        return wert;
    }

    /// <summary>Eine längenkodierte Zahl lesen.</summary>
    public ulong LaengeKodiert()
    {
        var erstes = Byte();

        switch (erstes)
        {
            // Values below 251 are the byte itself. 251 (NullMarke) and 0xFF start no number, so
            // they fall to default. For example, 0xFC 0x10 0x27 reads as 10000.
            case < NullMarke:
                return erstes;
            case 0xfc:
                return UInt16();
            case 0xfd:
                return (ulong)UInt24();
            case 0xfe:
                return UInt64();
            default:
                // Leaves the position on the offending byte.
                _stelle--;
                throw MyFehler.Unlesbar(
                    $"das Byte 0x{erstes:X2} beginnt keine längenkodierte Zahl im Paket {_was}");
        }
    }

    public int LaengeKodiertInt(int deckel)
    {
        var laenge = LaengeKodiert();

        // Compared as ulong before the cast, so a huge length cannot be truncated into a small
        // int.
        if (laenge > (ulong)deckel)
        {
            throw MyFehler.Unlesbar($"die Länge {laenge} im Paket {_was} ist grösser als {deckel}");
        }

        return (int)laenge;
    }

    /// <summary>Eine längenkodierte Länge lesen, die nicht über den Rest des Pakets hinausgeht.</summary>
    public int LaengeImRest()
    {
        var laenge = LaengeKodiert();

        // Compared as ulong so a length above int range cannot slip through the cast.
        if (laenge > (ulong)Rest)
        {
            throw MyFehler.Unlesbar($"die Länge {laenge} im Paket {_was} ist grösser als {Rest}");
        }

        return (int)laenge;
    }

    /// <summary>Eine feste Anzahl Bytes lesen.</summary>
    public ReadOnlySpan<byte> Bytes(int anzahl)
    {
        // Pruefe alone would let a negative count through, since anzahl > Rest is false for it.
        if (anzahl < 0)
        {
            throw MyFehler.Unlesbar($"negative Länge {anzahl} im Paket {_was}");
        }

        Pruefe(anzahl);
        var abschnitt = _daten.Slice(_stelle, anzahl);
        _stelle += anzahl;
        return abschnitt;
    }

    /// <summary>
    /// The length is capped at the rest, so it always fits in an int.
    /// </summary>
    public ReadOnlySpan<byte> BytesLaengeKodiert() => Bytes(LaengeKodiertInt(Rest));

    /// <summary>Den Rest des Pakets lesen.</summary>
    public ReadOnlySpan<byte> RestBytes()
    {
        var abschnitt = _daten[_stelle..];
        _stelle = _daten.Length;
        return abschnitt;
    }

    /// <summary>Die Bytes bis zum nächsten Nullbyte lesen; das Nullbyte wird übersprungen.</summary>
    public ReadOnlySpan<byte> BytesBisNull()
    {
        var rest = _daten[_stelle..];
        // Searches only the unread part.
        var ende = rest.IndexOf((byte)0);

        if (ende < 0)
        {
            throw MyFehler.Unlesbar("ein Text ohne abschliessendes Nullbyte im Paket " + _was);
        }

        // The index moves past the terminating zero byte, which is not returned.
        _stelle += ende + 1;
        return rest[..ende];
    }

    /// <summary>Einen mit Nullbyte abgeschlossenen Text lesen, auf den Deckel gekürzt.</summary>
    public string TextBisNull(int deckel) => Text(BytesBisNull(), deckel);

    /// <summary>Einen längenkodierten Text lesen, auf den Deckel gekürzt.</summary>
    public string TextLaengeKodiert(int deckel) => Text(BytesLaengeKodiert(), deckel);

    /// <summary>Den Rest des Pakets als Text lesen, auf den Deckel gekürzt.</summary>
    public string RestText(int deckel) => Text(RestBytes(), deckel);
}
