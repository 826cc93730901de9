using System.Buffers;
using System.Buffers.Binary;
using System.Text;

namespace Wellavik.Data.MySql.Protokoll;

/// <summary>
/// Wachstumsfähiger Puffer zum Anlegen von Nutzdaten-Paketen und Kodierungstexten.
/// </summary>
/// <remarks>
/// Der Puffer wird aus dem gemeinsamen <see cref="ArrayPool{T}"/> gemietet; reicht er nicht, wird ein
/// grösserer gemietet und der bisherige geleert zurückgegeben.
/// </remarks>
internal sealed class MySchreiber : IDisposable
{
    /// <summary>
    /// Rent may hand out a larger block than 256 bytes; only _laenge bytes of it are content.
    /// </summary>
    private byte[] _puffer = ArrayPool<byte>.Shared.Rent(256);
    private int _laenge;

    /// <summary>
    /// Inhalt ohne Kopie.
    /// </summary>
    public ReadOnlyMemory<byte> Inhalt => _puffer.AsMemory(0, _laenge);

    /// <summary>
    /// Anzahl geschriebener Bytes.
    /// </summary>
    public int Laenge => _laenge;

    /// <summary>
    /// Schreibt ein Byte hinten an.
    /// </summary>
    public MySchreiber Byte(byte wert)
    {
        Platz(1);
        _puffer[_laenge++] = wert;
        return this;
    }

    /// <summary>
    /// Schreibt einen 16-Bit-Wert ohne Vorzeichen in Little Endian, wie der Server es erwartet.
    /// </summary>
    public MySchreiber UInt16(ushort wert)
    {
        Platz(2);
        BinaryPrimitives.WriteUInt16LittleEndian(_puffer.AsSpan(_laenge), wert);
        _laenge += 2;
        return this;
    }

    /// <summary>
    /// Schreibt einen 32-Bit-Wert ohne Vorzeichen in Little Endian.
    /// </summary>
    public MySchreiber UInt32(uint wert)
    {
        Platz(4);
        BinaryPrimitives.WriteUInt32LittleEndian(_puffer.AsSpan(_laenge), wert);
        _laenge += 4;
        return this;
    }

    /// <summary>
    /// Schreibt einen 64-Bit-Wert ohne Vorzeichen in Little Endian, wie der Server es erwartet.
    /// </summary>
    public MySchreiber UInt64(ulong wert)
    {
        Platz(8);
        BinaryPrimitives.WriteUInt64LittleEndian(_puffer.AsSpan(_laenge), wert);
        _laenge += 8;
        return this;
    }

    /// <summary>
    /// Setzt <paramref name="bits"/> in das bereits geschriebene Byte an <paramref name="stelle"/>.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="stelle"/> ist kein geschriebenes Byte.</exception>
    public void Setze(int stelle, byte bits)
    {
        // The uint cast rejects negative positions in the same comparison: -1 becomes 4294967295,
        // which is never below _laenge.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual((uint)stelle, (uint)_laenge, nameof(stelle));
        // The bits are ORed in, so bits already set in that byte are kept.
        _puffer[stelle] |= bits;
    }

    /// <summary>
    /// Schreibt <paramref name="anzahl"/> Nullbytes.
    /// </summary>
    public MySchreiber Nullen(int anzahl)
    {
        Platz(anzahl);
        _puffer.AsSpan(_laenge, anzahl).Clear();
        _laenge += anzahl;
        return this;
    }

    /// <summary>
    /// Schreibt die Bytes ungeändert.
    /// </summary>
    public MySchreiber Bytes(ReadOnlySpan<byte> bytes)
    {
        Platz(bytes.Length);
        bytes.CopyTo(_puffer.AsSpan(_laenge));
        _laenge += bytes.Length;
        return this;
    }

    /// <summary>
    /// Schreibt eine längenkodierte Ganzzahl.
    /// </summary>
    public MySchreiber LaengeKodiert(ulong wert)
    {
        // Values below 251 take one byte. Values from 251 to 65535 take prefix 252 plus two bytes;
        // for example 300 becomes FC 2C 01.
        if (wert < 251UL)
        {
            return Byte((byte)wert);
        }

        if (wert <= 0xFFFF)
        {
            return Byte(252).UInt16((ushort)wert);
        }

        // Three-byte form, little endian: 70000 (0x011170) becomes FD 70 11 01.
        if (wert <= 0xFFFFFF)
        {
            _ = Byte(253);
            Platz(3);
            _puffer[_laenge++] = (byte)wert;
            _puffer[_laenge++] = (byte)(wert >> 8);
            _puffer[_laenge++] = (byte)(wert >> 16);
            return this;
        }

        // Everything above 0xFFFFFF takes prefix 254 plus eight bytes.
        _ = Byte(254);
        Platz(8);
        BinaryPrimitives.WriteUInt64LittleEndian(_puffer.AsSpan(_laenge), wert);
        _laenge += 8;
        return this;
    }

    /// <summary>
    /// Schreibt die Bytes, denen eine <see cref="LaengeKodiert(ulong)"/> vorangestellt wird.
    /// </summary>
    public MySchreiber BytesLaengeKodiert(ReadOnlySpan<byte> bytes)
    {
        return LaengeKodiert((ulong)bytes.Length).Bytes(bytes);
    }

    /// <summary>
    /// Schreibt einen Text im Format <see cref="LaengeKodiert(ulong)"/>.
    /// </summary>
    public MySchreiber TextLaengeKodiert(string text)
    {
        // The prefix counts UTF-8 bytes, not characters: "ä" is one character but a prefix of 2.
        var byteZahl = Encoding.UTF8.GetByteCount(text);
        _ = LaengeKodiert((ulong)byteZahl);
        Platz(byteZahl);
        _laenge += Encoding.UTF8.GetBytes(text.AsSpan(), _puffer.AsSpan(_laenge));
        return this;
    }

    /// <summary>
    /// Schreibt einen Text mit nachfolgendem Nullbyte; an den Server darf er das Nullzeichen nicht enthalten.
    /// </summary>
    public MySchreiber TextMitNull(string text)
    {
        // An embedded null would end the text early on the server side, so it is refused before
        // anything is written.
        return text.Contains('\0', StringComparison.Ordinal) ? throw new ArgumentException("Ein Text an den Server darf kein Nullzeichen enthalten.", nameof(text)) : Text(text).Byte(0);
    }

    /// <summary>
    /// Schreibt einen Text ohne das übliche Nullbyte.
    /// </summary>
    public MySchreiber Text(string text)
    {
        var byteZahl = Encoding.UTF8.GetByteCount(text);
        Platz(byteZahl);
        _laenge += Encoding.UTF8.GetBytes(text.AsSpan(), _puffer.AsSpan(_laenge));
        return this;
    }

    /// <summary>
    /// Leert den Puffer, behält den Block aber.
    /// </summary>
    public void Leere()
    {
        // Only the written part is cleared; the capacity stays for reuse.
        _puffer.AsSpan(0, _laenge)
            .Clear();
        _laenge = 0;
    }

    private void Platz(int anzahl)
    {
        if (_puffer.Length - _laenge >= anzahl)
        {
            return;
        }

        // Computed as long so that _laenge + anzahl cannot overflow int before the limit check.
        var benötigt = (long)_laenge + anzahl;
        if (benötigt > Array.MaxLength)
        {
            throw new InvalidOperationException("Das Paket wäre grösser als ein Array fassen kann.");
        }

        // Grows to double the current size, capped at Array.MaxLength, but never to less than is
        // needed: with 250 of 256 bytes used, a request for 20 rents 512.
        var mehr = ArrayPool<byte>.Shared.Rent((int)Math.Max(benötigt, Math.Min((long)_puffer.Length * 2, Array.MaxLength)));
        _puffer.AsSpan(0, _laenge).CopyTo(mehr);
        // The old block is cleared on return so that earlier packet bytes are not left in the
        // shared pool.
        ArrayPool<byte>.Shared.Return(_puffer, true);
        _puffer = mehr;
    }

    /// <summary>
    /// Leert den Puffer und gibt den Block an den Pool zurück.
    /// </summary>
    public void Dispose()
    {
        // Leere already cleared the written bytes, so Return below skips clearing.
        Leere();
        var block = _puffer;
        // After Dispose the buffer is empty, so a second Dispose returns nothing and no block goes
        // back to the pool twice.
        _puffer = [];

        if (block.Length > 0)
            ArrayPool<byte>.Shared.Return(block, false);
    }
}
