using System.Buffers;
using System.Buffers.Binary;
using System.Text;

namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>Baut einen Puffer aus Nachrichten. Begonnen wird mit <see cref="Beginne"/> (Typbyte
/// und freigehaltene Länge), geendet mit <see cref="Ende"/>. Der Puffer darf nach <see cref="Inhalt"/> an die Leitung übergeben und dann
/// mit <see cref="Leere"/> wiederverwendet werden.</summary>
internal sealed class PgSchreiber : IDisposable
{
    /// <summary>
    /// _anfang is -1 when no message is open.
    /// </summary>
    private byte[] _puffer = ArrayPool<byte>.Shared.Rent(1024);
    private int _laenge;
    private int _anfang = -1;

    public ReadOnlyMemory<byte> Inhalt => _puffer.AsMemory(0, _laenge);

    /// <summary>Beginnt eine getypte Nachricht: Typbyte und ein freigehaltenes Längenfeld.</summary>
    public PgSchreiber Beginne(byte typ)
    {
        Platz(5);
        _puffer[_laenge++] = typ;
        // _anfang marks the length field; per protocol the length counts itself but not the type
        // byte.
        _anfang = _laenge;
        _laenge += 4;
        return this;
    }

    /// <summary>Beginnt eine Nachricht ohne Typbyte: Startpaket, SSLRequest, CancelRequest.</summary>
    public PgSchreiber BeginneOhneTyp()
    {
        Platz(4);
        _anfang = _laenge;
        _laenge += 4;
        return this;
    }

    public PgSchreiber Int32(int wert)
    {
        Platz(4);
        BinaryPrimitives.WriteInt32BigEndian(_puffer.AsSpan(_laenge), wert);
        _laenge += 4;
        return this;
    }

    /// <summary>Ein NUL-beendeter Text.</summary>
    public PgSchreiber Text(string text)
    {
        if (text.Contains('\0', StringComparison.Ordinal))
        {
            // Der Server wertet das NUL als Abschluss: alles dahinter wäre ein frei gesetzter Parameter
            // (Benutzer, database=…) oder eine zweite Anweisung — geschrieben ohne ein einziges ?-Zeichen.
            throw new PgException(
                "Ein Text an den Server (Name, Wert, Kennwort, Befehl) darf kein Nullzeichen enthalten; " +
                "es beendete ihn vorzeitig.");
        }
        // Worst-case UTF-8 size plus the NUL, so GetBytes can never overrun the buffer.
        var hoechste = Encoding.UTF8.GetMaxByteCount(text.Length) + 1;
        Platz(hoechste);
        _laenge += Encoding.UTF8.GetBytes(text, _puffer.AsSpan(_laenge));
        _puffer[_laenge++] = 0;
        return this;
    }

    public PgSchreiber Int16(short wert)
    {
        Platz(2);
        BinaryPrimitives.WriteInt16BigEndian(_puffer.AsSpan(_laenge), wert);
        _laenge += 2;
        return this;
    }

    public PgSchreiber Int64(long wert)
    {
        Platz(8);
        BinaryPrimitives.WriteInt64BigEndian(_puffer.AsSpan(_laenge), wert);
        _laenge += 8;
        return this;
    }

    /// <summary>Schreibt den Zeichenspann als UTF-8, ohne abschließendes NUL — ohne erst einen Zwischenstring
    /// zu bauen.</summary>
    public PgSchreiber Utf8(ReadOnlySpan<char> text)
    {
        Platz(Encoding.UTF8.GetMaxByteCount(text.Length));
        _laenge += Encoding.UTF8.GetBytes(text, _puffer.AsSpan(_laenge));
        return this;
    }

    /// <summary>Reserviert ein Längenfeld und gibt seine Stelle zurück: Rück-Patching statt Hilfspuffer.</summary>
    public int LaengeFrei()
    {
        Platz(4);
        var stelle = _laenge;
        _laenge += 4;
        return stelle;
    }

    /// <summary>Trägt per Rück-Patching die Länge des Inhalts <em>nach</em> dem freigehaltenen Längenfeld an <paramref name="stelle"/> ein.</summary>
    public void TrageLaengeNach(int stelle)
    {
        // Unlike Ende, this excludes the 4 length bytes, as for parameter values inside Bind.
        BinaryPrimitives.WriteInt32BigEndian(_puffer.AsSpan(stelle), _laenge - stelle - 4);
    }

    /// <summary>Wie viele Bytes bisher geschrieben sind.</summary>
    public int Laenge => _laenge;

    /// <summary>Schreibt die Rohbytes.</summary>
    public PgSchreiber Bytes(ReadOnlySpan<byte> bytes)
    {
        Platz(bytes.Length);
        bytes.CopyTo(_puffer.AsSpan(_laenge));
        _laenge += bytes.Length;
        return this;
    }

    /// <summary>Ein einzelnes Rohbyte.</summary>
    public PgSchreiber Byte(byte wert)
    {
        Platz(1);
        _puffer[_laenge++] = wert;
        return this;
    }

    /// <summary>Schließt die zuletzt begonnene Nachricht ab: Länge einsetzen.</summary>
    public void Ende()
    {
        if (_anfang < 0)
        {
            throw new InvalidOperationException("Keine Nachricht begonnen.");
        }
        // Counts from the length field onward, so it includes its own 4 bytes. Example: a type
        // byte plus a 4-byte body gives 8.
        BinaryPrimitives.WriteInt32BigEndian(_puffer.AsSpan(_anfang), _laenge - _anfang);
        _anfang = -1;
    }

    /// <summary>Räumt den Puffer für eine Wiederverwendung; eine begonnene, nicht abgeschlossene Nachricht
    /// wird verworfen.</summary>
    public void Leere()
    {
        // Ein einzelner großer Wert öffnet den Schreibpuffer bis 1 GB; er
        // bliebe für die Lebensdauer der Verbindung.
        if (_puffer.Length > 1 << 16)
        {
            // Cleared on return because the buffer may hold passwords or parameter values.
            ArrayPool<byte>.Shared.Return(_puffer, clearArray: true);
            _puffer = ArrayPool<byte>.Shared.Rent(1024);
        }
        else
        {
            // Clears only the used part, for the same reason.
            _puffer.AsSpan(0, _laenge).Clear();
        }
        _laenge = 0;
        _anfang = -1;
    }

    private void Platz(int zusaetzlich)
    {
        if (_laenge + zusaetzlich <= _puffer.Length)
        {
            return;
        }
        const int deckel = 1024 * 1024 * 1024;
        // Computed as long so a huge addition cannot overflow int before the check.
        var noetig = (long)_laenge + zusaetzlich;
        if (noetig > deckel)
        {
            throw new PgException($"Die Nachricht an den Server wäre länger als {deckel / 1024 / 1024} MB.");
        }
        // Doubles the buffer but never past 1 GB, and always at least to what is needed.
        var groesser = ArrayPool<byte>.Shared.Rent((int)Math.Max(noetig, Math.Min(_puffer.Length * 2L, deckel)));
        _puffer.AsSpan(0, _laenge).CopyTo(groesser);
        ArrayPool<byte>.Shared.Return(_puffer, clearArray: true);
        _puffer = groesser;
    }

    public void Dispose()
    {
        ArrayPool<byte>.Shared.Return(_puffer, clearArray: true);
        _puffer = [];
        _laenge = 0;
    }
}
