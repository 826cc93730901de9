using System.Buffers.Binary;
using System.Buffers;
using System.Text;

namespace Wellavik.Data.MySql.Protokoll;

/// <summary>Schreibpuffer fürs Senden: hängt Zahlen und Texte in der Kodierung von MySQL am Ende an; der Puffer stammt aus dem <see cref="ArrayPool{T}"/> und wächst bei Bedarf.</summary>
internal sealed class MySchreiber : IDisposable
{
	/// <summary>
	/// The buffer starts at 256 bytes and is replaced by a larger rented one when Platz finds too
	/// little room.
	/// </summary>
	private byte[] _puffer = ArrayPool<byte>.Shared.Rent(256);
	private int _laenge;

	/// <summary>Der bislang geschriebene Inhalt; der Bereich bleibt bis zur nächsten Schreibung oder <see cref="Leere"/> gültig.</summary>
	public ReadOnlyMemory<byte> Inhalt => _puffer.AsMemory(0, _laenge);
	/// <summary>Die Länge in Bytes.</summary>
	public int Laenge => _laenge;

	public MySchreiber Byte(byte wert)
	{
		Platz(1);
		_puffer[_laenge++] = wert;
		return this;
	}

	public MySchreiber UInt16(ushort wert)
	{
		Platz(2);
		BinaryPrimitives.WriteUInt16LittleEndian(_puffer.AsSpan(_laenge), wert);
		_laenge += 2;
		return this;
	}

	public MySchreiber UInt32(uint wert)
	{
		Platz(4);
		BinaryPrimitives.WriteUInt32LittleEndian(_puffer.AsSpan(_laenge), wert);
		_laenge += 4;
		return this;
	}

	public MySchreiber UInt64(ulong wert)
	{
		Platz(8);
		BinaryPrimitives.WriteUInt64LittleEndian(_puffer.AsSpan(_laenge), wert);
		_laenge += 8;
		return this;
	}

	/// <summary>Setzt Bits an einer bereits geschriebenen Stelle.</summary>
	public void Setze(int stelle, byte bits)
	{
		// The unsigned cast also rejects negative positions; only bytes already written may be
		// changed.
		ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual((uint)stelle, (uint)_laenge, nameof(stelle));
		_puffer[stelle] |= bits;
	}

	public MySchreiber Nullen(int anzahl)
	{
		Platz(anzahl);
		_puffer.AsSpan(_laenge, anzahl).Clear();
		_laenge += anzahl;
		return this;
	}

	public MySchreiber Bytes(ReadOnlySpan<byte> bytes)
	{
		Platz(bytes.Length);
		bytes.CopyTo(_puffer.AsSpan(_laenge));
		_laenge += bytes.Length;
		return this;
	}

	/// <summary>Ganze positive Länge in der Kodierung von MySQL (1, 3, 4 oder 9 Bytes).</summary>
	public MySchreiber LaengeKodiert(ulong wert)
	{
		// Values 251 to 254 are markers, so only values below 251 fit into a single byte.
		if (wert < 251) return Byte((byte)wert);
		if (wert <= 0xFFFF) return Byte(252).UInt16((ushort)wert);
		if (wert <= 0xFFFFFF)
		{
			Byte(253);
			// Three bytes, little-endian: for example 0x012345 is written as 253, 0x45, 0x23,
			// 0x01.
			Platz(3);
			_puffer[_laenge++] = (byte)wert;
			_puffer[_laenge++] = (byte)(wert >> 8);
			_puffer[_laenge++] = (byte)(wert >> 16);
			return this;
		}
		Byte(254);
		Platz(8);
		BinaryPrimitives.WriteUInt64LittleEndian(_puffer.AsSpan(_laenge), wert);
		_laenge += 8;
		return this;
	}

	/// <summary>Länge und Inhalt.</summary>
	public MySchreiber BytesLaengeKodiert(ReadOnlySpan<byte> bytes) => LaengeKodiert((uint)bytes.Length).Bytes(bytes);

	/// <summary>Längenkodierter UTF-8-Text; die Länge in Bytes wird vorab gezählt.</summary>
	public MySchreiber TextLaengeKodiert(string text)
	{
		var laenge = Encoding.UTF8.GetByteCount(text);
		LaengeKodiert((uint)laenge);
		Platz(laenge);
		// The byte count is taken first so the length prefix comes before the text and the space
		// is reserved in one go.
		_laenge += Encoding.UTF8.GetBytes(text, _puffer.AsSpan(_laenge));
		return this;
	}

	/// <summary>Text mit abschliessendem Nullzeichen.</summary>
	public MySchreiber TextMitNull(string text)
	{
		// A null character inside the text would end it early on the server side.
		if (text.Contains('\0', StringComparison.Ordinal)) throw new ArgumentException("Ein Text an den Server darf kein Nullzeichen enthalten.", nameof(text));
		return Text(text).Byte(0);
	}

	/// <summary>Text ohne Längenangabe (für Befehlstext und Namen mit festem Ende).</summary>
	public MySchreiber Text(string text)
	{
		var laenge = Encoding.UTF8.GetByteCount(text);
		Platz(laenge);
		_laenge += Encoding.UTF8.GetBytes(text, _puffer.AsSpan(_laenge));
		return this;
	}

	/// <summary>Löscht den geschriebenen Inhalt; der Puffer bleibt erhalten.</summary>
	public void Leere()
	{
		// Cleared so that pooled bytes keep no old packet content.
		_puffer.AsSpan(0, _laenge).Clear();
		_laenge = 0;
	}

	private void Platz(int anzahl)
	{
		if (_puffer.Length - _laenge >= anzahl) return;
		var noetig = (long)_laenge + anzahl;
		if (noetig > Array.MaxLength) throw new InvalidOperationException("Das Paket wäre grösser als ein Array fassen kann.");
		// Growth at least doubles, capped at Array.MaxLength; for example 256 bytes holding 250
		// that need 100 more grow to 512.
		var neu = ArrayPool<byte>.Shared.Rent((int)Math.Max(noetig, Math.Min((long)_puffer.Length * 2, Array.MaxLength)));
		_puffer.AsSpan(0, _laenge).CopyTo(neu);
		// The old array goes back cleared because it can hold sent data; on Dispose it was already
		// cleared by Leere.
		ArrayPool<byte>.Shared.Return(_puffer, clearArray: true);
		_puffer = neu;
	}

	public void Dispose()
	{
		Leere();
		var alt = _puffer;
		// After Dispose the buffer is empty, so a second Dispose returns nothing to the pool.
		_puffer = [];
		if (alt.Length > 0) ArrayPool<byte>.Shared.Return(alt, clearArray: false);
	}
}
