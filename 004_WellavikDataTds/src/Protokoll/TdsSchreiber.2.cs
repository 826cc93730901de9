using System;
using System.Buffers.Binary;
using System.Text;

namespace Wellavik.Data.Tds.Protokoll;

/// <summary>
/// Puffer, in den die TDS-Nachricht geschrieben wird: Zahlen in kleinordnender Byteordnung, Texte als
/// UCS-2. Der Puffer wächst nach Bedarf.</summary>
internal sealed class TdsSchreiber
{
    /// <summary>Länge der All_Headers-Struktur (MS-TDS 2.2.5.3): 22 Bytes.</summary>
    public const int AllHeadersLaenge = 22;

    private const int BVarcharDeckel = 0xff;

    private byte[] _puffer;
    private int _laenge;

    /// <summary>Baut den Schreiber mit der angegebenen Anfangsgröße (wächst nach Bedarf nach).</summary>
    public TdsSchreiber(int anfangsgroesse = 256)
    {
        // At least 16 bytes, so that even very small or negative sizes give a usable buffer.
        _puffer = new byte[Math.Max(anfangsgroesse, 16)];
    }

    /// <summary>Geschriebene Bytes von Anfang an (nicht der ganze Puffer).</summary>
    public Memory<byte> Geschrieben => _puffer.AsMemory(0, _laenge);

    /// <summary>Bytezahl bisher geschrieben.</summary>
    public int Laenge => _laenge;

    /// <summary>Schreibt ein Byte.</summary>
    public void Byte(byte wert)
    {
        Platz(1)[0] = wert;
    }

    /// <summary>Schreibt einen 16-Bit-Wert (kleinordnende Byteordnung).</summary>
    public void U16(int wert)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(Platz(2), (ushort)wert);
    }

    /// <summary>Schreibt einen 32-Bit-Wert (kleinordnende Byteordnung).</summary>
    public void I32(int wert)
    {
        BinaryPrimitives.WriteInt32LittleEndian(Platz(4), wert);
    }

    /// <summary>Schreibt einen 64-Bit-Wert (die Transaktionsmarke im All_Headers).</summary>
    public void I64(long wert)
    {
        BinaryPrimitives.WriteInt64LittleEndian(Platz(8), wert);
    }

    /// <summary>Schreibt einen vorzeichenlosen 64-Bit-Wert.</summary>
    public void U64(ulong wert)
    {
        BinaryPrimitives.WriteUInt64LittleEndian(Platz(8), wert);
    }

    /// <summary>Schreibt rohe Bytes.</summary>
    public void Bytes(ReadOnlySpan<byte> bytes)
    {
        bytes.CopyTo(Platz(bytes.Length));
    }

    /// <summary>
    /// Reserviert die nächsten <paramref name="anzahl"/> Bytes und gibt sie zum Beschreiben zurück.</summary>
    public Span<byte> Platz(int anzahl)
    {
        if (anzahl > _puffer.Length - _laenge)
            Array.Resize(ref _puffer, Math.Max(_puffer.Length * 2, _laenge + anzahl));
        var platz = _puffer.AsSpan(_laenge, anzahl);
        _laenge += anzahl;
        return platz;
    }

    /// <summary>
    /// Unicode-Zeichenkette (UCS-2, 2 Bytes je Zeichen) ohne Längenpräfix.</summary>
    public void Unicode(string text)
    {
        Encoding.Unicode.GetBytes(text.AsSpan(), Platz(Encoding.Unicode.GetByteCount(text)));
    }

    /// <summary>Zeichenkette mit Längenpräfix (1 Byte Länge in Zeichen, dann Unicode).</summary>
    public void BText(string text)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(text.Length, BVarcharDeckel);
        // The length prefix counts characters, not bytes; at most 255, hence the check beforehand.
        Byte((byte)text.Length);
        Unicode(text);
    }

    /// <summary>Zeichenkette mit 2-Byte-Längenpräfix (Länge in Zeichen, dann Unicode).</summary>
    public void UsText(string text)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(text.Length, ushort.MaxValue);
        // Up to 65535 characters; the byte count is twice that.
        U16(text.Length);
        Unicode(text);
    }

    /// <summary>
    /// Schreibt <c>All_Headers</c> (MS-TDS 2.2.5.3) mit dem Transaktionsdeskriptor
    /// <paramref name="transaktion"/> (<see cref="TdsSitzung.Transaktion"/>).</summary>
    public void AllHeaders(long transaktion)
    {
        // 22 = 4 (total length) + 18 (transaction header: 4 length + 2 type + 8 descriptor + 4
        // request count).
        I32(AllHeadersLaenge);                                // Gesamtlänge
        I32(18);                                              // Länge des Transaktionskopfs
        U16(2);                                               // Kopftyp: Transaktionsdeskriptor
        I64(transaktion);
        // Always states one outstanding request, regardless of the counters in the session.
        I32(1);                                               // ausstehende Anfragen
    }
}
