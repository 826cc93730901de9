using System.Buffers;
using System.Buffers.Binary;
using System.Text;

namespace Wellavik.Data.Tds.Protokoll;

/// <summary>
/// Ein Schreiber mit wachsendem Puffer für die Nutzlast einer Anfrage.
/// </summary>
internal sealed class TdsSchreiber
{
    public const int AllHeadersLaenge = 22;   // 4 Länge + 4 Länge der einen Kopfposition + 2 Art + 8 Transaktionsnummer + 4 Zähler

    private const int BVarcharDeckel = 255;

    private byte[] _puffer;
    private int _laenge;

    public TdsSchreiber(int anfangsgroesse = 256)
    {
        // At least 16 bytes, so doubling always starts from a nonzero size.
        _puffer = new byte[Math.Max(anfangsgroesse, 16)];
    }

    /// <summary>
    /// Das bisher Geschriebene.
    /// </summary>
    public Memory<byte> Geschrieben => _puffer.AsMemory(0, _laenge);

    /// <summary>
    /// Die Länge des Geschriebenen.
    /// </summary>
    public int Laenge => _laenge;

    public void Byte(byte wert) => Platz(1)[0] = wert;

    public void U16(int wert) => BinaryPrimitives.WriteUInt16LittleEndian(Platz(2), (ushort)wert);

    public void I32(int wert) => BinaryPrimitives.WriteInt32LittleEndian(Platz(4), wert);

    public void I64(long wert) => BinaryPrimitives.WriteInt64LittleEndian(Platz(8), wert);

    public void U64(ulong wert) => BinaryPrimitives.WriteUInt64LittleEndian(Platz(8), wert);

    public void Bytes(ReadOnlySpan<byte> bytes) => bytes.CopyTo(Platz(bytes.Length));

    /// <summary>
    /// Reserviert die vorgesehenen Plätze.
    /// </summary>
    public Span<byte> Platz(int anzahl)
    {
        // Grows to double the size or to exactly what is needed, whichever is larger: 16 bytes
        // with 10 used and 20 requested become 32.
        if (anzahl > _puffer.Length - _laenge)
            Array.Resize(ref _puffer, Math.Max(_puffer.Length * 2, _laenge + anzahl));

        // The span points into the current array and goes stale once a later call resizes it, so
        // it must be filled before the next write.
        Span<byte> platz = _puffer.AsSpan(_laenge, anzahl);
        _laenge += anzahl;
        return platz;
    }

    public void Unicode(string text) => Encoding.Unicode.GetBytes(text, Platz(Encoding.Unicode.GetByteCount(text)));

    /// <summary>
    /// Text mit einer Byte-Länge (in Zeichen) voran.
    /// </summary>
    public void BText(string text)
    {
        // The one-byte prefix counts characters, not bytes, hence the limit of 255.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(text.Length, BVarcharDeckel);

        Byte((byte)text.Length);
        Unicode(text);
    }

    /// <summary>
    /// Text mit einer Zwei-Byte-Länge (in Zeichen) voran.
    /// </summary>
    public void UsText(string text)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(text.Length, 65535);

        U16(text.Length);
        Unicode(text);
    }

    /// <summary>
    /// Der ALL_HEADERS-Block mit dem einen Eintrag für die Transaktion.
    /// </summary>
    public void AllHeaders(long transaktion)
    {
        // The total length counts its own four bytes; the single header's length (18) covers all
        // but the outer length field.
        I32(AllHeadersLaenge);

        I32(AllHeadersLaenge - 4);
        // Header type 2 is the transaction descriptor; the final 1 is the outstanding request
        // count.
        U16(2);
        I64(transaktion);
        I32(1);
    }
}
