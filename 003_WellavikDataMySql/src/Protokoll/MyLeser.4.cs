using System.Buffers.Binary;
using System.Text;
using Wellavik.Data.Gemeinsam;

namespace Wellavik.Data.MySql.Protokoll;

/// <summary>
/// Ein Leser über den Inhalt eines Pakets: jede Länge wird gegen den Rest des Pakets geprüft; ein zu kurzes oder fehlerhaftes Paket ergibt einen Fehler.
/// </summary>
internal ref struct MyLeser
{
    /// <summary>
    /// Der Längenkodierungsmarker eines fehlenden Wertes.
    /// </summary>
    public const byte NullMarke = 0xFB;

    private readonly ReadOnlySpan<byte> _daten;
    private readonly string _was;
    private int _stelle;

    public MyLeser(ReadOnlySpan<byte> daten, string was)
    {
        _daten = daten;
        _was = was;
    }

    public readonly int Rest => _daten.Length - _stelle;
    public readonly int Stelle => _stelle;

    /// <summary>
    /// Das nächste Byte, ohne es zu verbrauchen.
    /// </summary>
    public readonly byte Spitze()
    {
        Pruefe(1);
        return _daten[_stelle];
    }

    public byte Byte()
    {
        Pruefe(1);
        return _daten[_stelle++];
    }

    public ushort UInt16()
    {
        Pruefe(2);
        var wert = BinaryPrimitives.ReadUInt16LittleEndian(_daten[_stelle..]);
        _stelle += 2;
        return wert;
    }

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

    /// <summary>
    /// Eine längenkodierte Zahl.
    /// </summary>
    public ulong LaengeKodiert()
    {
        var kennung = Byte();
        switch (kennung)
        {
            case < 0xFB: return kennung;
            case 0xFC: return UInt16();
            case 0xFD: return (ulong)UInt24();
            case 0xFE: return UInt64();
            default:
                // The marker byte is put back so Stelle still points at it when the error is
                // raised; 0xFB stands for NULL and 0xFF is not a length.
                _stelle--;
                throw MyFehler.Unlesbar($"das Byte 0x{kennung:X2} beginnt keine längenkodierte Zahl im Paket {_was}");
        }
    }

    /// <summary>
    /// Eine längenkodierte Zahl, die höchstens <paramref name="deckel"/> sein darf.
    /// </summary>
    public int LaengeKodiertInt(int deckel)
    {
        var laenge = LaengeKodiert();
        if (laenge > (ulong)deckel)
            throw MyFehler.Unlesbar($"die Länge {laenge} im Paket {_was} ist grösser als {deckel}");
        return (int)laenge;
    }

    /// <summary>
    /// Eine längenkodierte Länge, die in den Rest des Pakets passen muss.
    /// </summary>
    public int LaengeImRest()
    {
        var laenge = LaengeKodiert();
        // Unlike LaengeKodiertInt, this checks against the bytes left, so a claimed length larger
        // than the packet fails before any slice is taken.
        if (laenge > (ulong)Rest)
            throw MyFehler.Unlesbar($"die Länge {laenge} im Paket {_was} ist grösser als {Rest}");
        return (int)laenge;
    }

    public ReadOnlySpan<byte> Bytes(int anzahl)
    {
        if (anzahl < 0) throw MyFehler.Unlesbar($"negative Länge {anzahl} im Paket {_was}");
        Pruefe(anzahl);
        var inhalt = _daten.Slice(_stelle, anzahl);
        _stelle += anzahl;
        return inhalt;
    }

    /// <summary>
    /// The remaining byte count serves as the cap, so a length past the end of the packet fails
    /// before slicing.
    /// </summary>
    public ReadOnlySpan<byte> BytesLaengeKodiert() => Bytes(LaengeKodiertInt(Rest));

    /// <summary>
    /// Der restliche Paketinhalt ohne Längenkodierung.
    /// </summary>
    public ReadOnlySpan<byte> RestBytes()
    {
        var inhalt = _daten[_stelle..];
        _stelle = _daten.Length;
        return inhalt;
    }

    public ReadOnlySpan<byte> BytesBisNull()
    {
        var rest = _daten[_stelle..];
        var ende = rest.IndexOf((byte)0);
        if (ende < 0) throw MyFehler.Unlesbar("ein Text ohne abschliessendes Nullbyte im Paket " + _was);
        // The position moves past the null byte, which is not part of the returned text.
        _stelle += ende + 1;
        return rest[..ende];
    }

    /// <summary>
    /// Ein nullterminierter Text, auf den Deckel gekürzt.
    /// </summary>
    public string TextBisNull(int deckel) => Text(BytesBisNull(), deckel);

    /// <summary>
    /// Ein längenkodierter Text, auf den Deckel gekürzt.
    /// </summary>
    public string TextLaengeKodiert(int deckel) => Text(BytesLaengeKodiert(), deckel);

    /// <summary>
    /// Der restliche Paketinhalt als Text, auf den Deckel gekürzt.
    /// </summary>
    public string RestText(int deckel) => Text(RestBytes(), deckel);

    public readonly void PruefeEnde()
    {
        if (Rest != 0) throw MyFehler.Unlesbar($"{Rest} überzählige Bytes im Paket {_was}");
    }

    /// <summary>
    /// Dekodiert UTF-8; ein zu langer Text wird an einer Zeichengrenze gekürzt und mit „…“ markiert.
    /// </summary>
    public static string Text(ReadOnlySpan<byte> bytes, int deckel)
    {
        if (bytes.Length <= deckel) return Encoding.UTF8.GetString(bytes);
        // nicht mitten in einem mehrbytigen Zeichen abschneiden.
        var halt = deckel;
        while (halt > 0 && (bytes[halt] & 0xC0) == 0x80) halt--;
        return Encoding.UTF8.GetString(bytes[..halt]) + "…";
    }

    private readonly void Pruefe(int anzahl)
    {
        if (anzahl > Rest) throw MyFehler.Unlesbar("das Paket " + _was + " ist zu kurz");
    }
}
