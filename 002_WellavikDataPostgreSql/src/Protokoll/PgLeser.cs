using System.Buffers;
using System.Buffers.Binary;
using System.Text;

namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>Leser einer eingehenden Nachricht. Liegt nur über den Inhalt, den <see cref="PgLeitung"/>
/// hält; die gelesenen Felder sind Spann in den Puffer. Texte werden auf der Stelle als UTF-8 aufgelöst.</summary>
internal ref struct PgLeser
{
    /// <summary>
    /// Spans over the message body; the reader is valid only while that buffer is unchanged.
    /// </summary>
    private readonly ReadOnlySpan<byte> _daten;
    private readonly char _typ;
    private int _stelle;

    public PgLeser(ReadOnlySpan<byte> daten, byte typ)
    {
        _daten = daten;
        _typ = (char)typ;
    }

    public int Rest => _daten.Length - _stelle;

    public byte Byte()
    {
        Pruefe(1);
        return _daten[_stelle++];
    }

    public short Int16()
    {
        Pruefe(2);
        var wert = BinaryPrimitives.ReadInt16BigEndian(_daten.Slice(_stelle));
        _stelle += 2;
        return wert;
    }

    public int Int32()
    {
        Pruefe(4);
        var wert = BinaryPrimitives.ReadInt32BigEndian(_daten.Slice(_stelle));
        _stelle += 4;
        return wert;
    }

    /// <summary>Die nächsten <paramref name="anzahl"/> Bytes, als Spann in den Nachrichteninhalt.</summary>
    public ReadOnlySpan<byte> Bytes(int anzahl)
    {
        // A negative length from the wire would otherwise get past Pruefe, because Rest is never
        // negative.
        if (anzahl < 0)
        {
            throw PgFehler.Unlesbar($"negative Länge {anzahl} in der Nachricht '{_typ}'");
        }
        Pruefe(anzahl);
        var stueck = _daten.Slice(_stelle, anzahl);
        _stelle += anzahl;
        return stueck;
    }

    public ReadOnlySpan<byte> RestBytes()
    {
        var stueck = _daten[_stelle..];
        _stelle = _daten.Length;
        return stueck;
    }

    /// <summary>Ein NUL-beendeter Text (Protokollkonvention), als UTF-8 gelesen.</summary>
    /// <returns>
    /// Ist der Text länger als der Deckel, eine <b>Vorschau</b> aus höchstens <paramref name="deckel"/>
    /// Bytes mit <c>…</c> am Ende — der Rest wird nur gelesen, nicht übernommen.
    /// </returns>
    public string Text(int deckel = int.MaxValue)
    {
        var rest = _daten[_stelle..];
        var stelle = rest.IndexOf((byte)0);
        if (stelle < 0)
        {
            throw PgFehler.Unlesbar($"ein Text ohne abschliessendes Nullbyte in der Nachricht '{_typ}'");
        }
        // Moves past the NUL even when the returned text is cut short, so the next field is read
        // from the right place.
        _stelle += stelle + 1;
        var bytes = rest[..stelle];
        if (bytes.Length > deckel)
        {
            // Die Vorschau auf einer Zeichengrenze: ein abgerissenes Mehrbyte-Zeichen am Ende
            // wäre ein beschädigter Text statt eines gekappten.
            var ende = deckel;
            // Backs off over UTF-8 continuation bytes (10xxxxxx). bytes[deckel] exists because
            // Length > deckel.
            while (ende > 0 && (bytes[ende] & 0xC0) == 0x80)
            {
                ende--;
            }
            return Encoding.UTF8.GetString(bytes[..ende]) + "…";
        }
        return Encoding.UTF8.GetString(bytes);
    }

    public void PruefeEnde()
    {
        if (Rest != 0)
        {
            throw PgFehler.Unlesbar($"{Rest} überzählige Bytes in der Nachricht '{_typ}'");
        }
    }

    private void Pruefe(int anzahl)
    {
        if (anzahl > Rest)
        {
            throw PgFehler.Unlesbar($"die Nachricht '{_typ}' ist zu kurz");
        }
    }
}
