using System.Buffers.Binary;
using System.Text;

namespace Wellavik.TdsStandIn;

/// <summary>Ein wachsender Schreibpuffer (Little-Endian, Texte in UTF-16).</summary>
internal class Puffer
{
    private byte[] _daten = new byte[8192];
    private int _laenge;

    public int Laenge => _laenge;
    public ReadOnlySpan<byte> Inhalt => _daten.AsSpan(0, _laenge);

    public Span<byte> Platz(int anzahl)
    {
        if (_laenge + anzahl > _daten.Length) Array.Resize(ref _daten, Math.Max(_daten.Length * 2, _laenge + anzahl));
        var platz = _daten.AsSpan(_laenge, anzahl);
        _laenge += anzahl;
        return platz;
    }

    public void Byte(byte wert) => Platz(1)[0] = wert;
    public void U16(int wert) => BinaryPrimitives.WriteUInt16LittleEndian(Platz(2), (ushort)wert);
    public void I32(int wert) => BinaryPrimitives.WriteInt32LittleEndian(Platz(4), wert);
    public void I64(long wert) => BinaryPrimitives.WriteInt64LittleEndian(Platz(8), wert);
    public void U64(ulong wert) => BinaryPrimitives.WriteUInt64LittleEndian(Platz(8), wert);
    public void Bytes(ReadOnlySpan<byte> bytes) => bytes.CopyTo(Platz(bytes.Length));
    public void Unicode(string text) => Encoding.Unicode.GetBytes(text, Platz(text.Length * 2));

    /// <summary>B_VARCHAR: Zeichenzahl in einem Byte, dann UTF-16.</summary>
    public void BText(string text)
    {
        // A text over 255 characters is cut here without an error, because B_VARCHAR holds its
        // character count in one byte; UsText likewise cuts at 65535.
        if (text.Length > 255) text = text[..255];
        Byte((byte)text.Length);
        Unicode(text);
    }

    /// <summary>US_VARCHAR: Zeichenzahl in zwei Byte, dann UTF-16.</summary>
    public void UsText(string text)
    {
        if (text.Length > 65535) text = text[..65535];
        U16(text.Length);
        Unicode(text);
    }

    public void Leere() => _laenge = 0;

    /// <summary>Nimmt die vordersten Bytes heraus.</summary>
    public void Entferne(int anzahl)
    {
        Buffer.BlockCopy(_daten, anzahl, _daten, 0, _laenge - anzahl);
        _laenge -= anzahl;
    }
}

/// <summary>Liest eine Anfrage Byte für Byte (Little-Endian).</summary>
internal sealed class Leser(byte[] daten, int stelle = 0)
{
    public int Stelle = stelle;
    public byte[] Daten => daten;
    public int Rest => daten.Length - Stelle;

    public byte Byte() { Pruefe(1); return daten[Stelle++]; }
    public ushort U16() { Pruefe(2); var w = BinaryPrimitives.ReadUInt16LittleEndian(daten.AsSpan(Stelle)); Stelle += 2; return w; }
    public short I16() => (short)U16();
    public int I32() { Pruefe(4); var w = BinaryPrimitives.ReadInt32LittleEndian(daten.AsSpan(Stelle)); Stelle += 4; return w; }
    public long I64() { Pruefe(8); var w = BinaryPrimitives.ReadInt64LittleEndian(daten.AsSpan(Stelle)); Stelle += 8; return w; }
    public ulong U64() => (ulong)I64();

    public ReadOnlySpan<byte> Bytes(int anzahl)
    {
        Pruefe(anzahl);
        var teil = daten.AsSpan(Stelle, anzahl);
        Stelle += anzahl;
        return teil;
    }

    public string Unicode(int zeichen) => Encoding.Unicode.GetString(Bytes(zeichen * 2));

    private void Pruefe(int anzahl)
    {
        if (anzahl < 0 || anzahl > daten.Length - Stelle) throw new Protokollfehler("die Nachricht ist kürzer als angegeben");
    }
}

/// <summary>Eine Nachricht, die der Ersatz nicht lesen kann: die Verbindung wird geschlossen.</summary>
internal sealed class Protokollfehler(string text) : Exception(text);
