/*
 * Splits a byte stream into UTF-8 lines at '\n' and assembles each line from 64 KB reads into an
 * array that grows up to one byte over the limit. Overlong lines are reported without their
 * content, and empty lines are skipped. At end of stream the reader returns the pending line or
 * null.
 */
namespace Wellavik.MultiSQLManager.Dienst;

/// <summary>Liest Zeilen, ohne Daten ueber das erlaubte Maximum hinaus in den Speicher zu kopieren.</summary>
internal sealed class Zeilenleser
{
    private Stream _strom;
    private int _maximaleLaenge;
    public const int Standardlaenge = 16 * 1024 * 1024;

    private readonly byte[] _puffer;
    private int _anfang, _ende;
    private byte[] _zeile;
    private int _zeilenlaenge;
    private bool _zuLang;

    /// <summary>Erzeugt ein neues Objekt.</summary>
    public Zeilenleser(Stream strom, int maximaleLaenge)
    {
        _strom = strom;
        _maximaleLaenge = maximaleLaenge;
        _puffer = new byte[64 * 1024];
        _zeile = new byte[4096];
    }

    /// <summary>Liest die Werte asynchron.</summary>
    public async ValueTask<GeleseneZeile?> LiesAsync(CancellationToken ct)
    {
        while (true)
        {
            if (_anfang == _ende)
            {
                _anfang = 0;
                _ende = await _strom.ReadAsync(_puffer, ct).ConfigureAwait(false);
                // A read of 0 bytes means the stream has ended, so a final unterminated line is
                // still returned; otherwise the result is null.
                if (_ende == 0) return Schliesse();
            }

            var vorhanden = _puffer.AsSpan(_anfang, _ende - _anfang);
            var index = vorhanden.IndexOf((byte)'\n');
            var teil = index < 0 ? vorhanden : vorhanden[..index];
            Haenge(teil);
            _anfang += index < 0 ? vorhanden.Length : index + 1;
            if (index >= 0)
            {
                var zeile = Schliesse();
                if (zeile is not null) return zeile.Value;
            }
        }
    }

    /// <summary>Haenge.</summary>
    private void Haenge(ReadOnlySpan<byte> teil)
    {
        if (_zuLang) return;
        // The extra byte leaves room for a trailing '\r'. Once the limit is exceeded, the
        // collected bytes are dropped and the rest of the line is ignored until it ends.
        if (_zeilenlaenge + teil.Length > _maximaleLaenge + 1)
        {
            _zuLang = true;
            _zeilenlaenge = 0;
            return;
        }

        // The array grows by doubling, for example from 4096 to 8192 when 4000 stored bytes get
        // 200 more, but never beyond the maximum plus one.
        if (_zeilenlaenge + teil.Length > _zeile.Length)
            Array.Resize(ref _zeile, Math.Min(Math.Max(_zeile.Length * 2,
                _zeilenlaenge + teil.Length), _maximaleLaenge + 1));
        teil.CopyTo(_zeile.AsSpan(_zeilenlaenge));
        _zeilenlaenge += teil.Length;
    }

    /// <summary>Schliesse.</summary>
    private GeleseneZeile? Schliesse()
    {
        if (_zuLang)
        {
            _zuLang = false;
            return new GeleseneZeile(null, true);
        }

        var laenge = _zeilenlaenge;
        _zeilenlaenge = 0;
        // One '\r' is stripped for CRLF input before the length check, so a line of exactly the
        // maximum plus '\r' is accepted. Decoding only whole lines keeps multi-byte characters
        // intact when they are split across reads.
        if (laenge > 0 && _zeile[laenge - 1] == (byte)'\r') laenge--;
        if (laenge > _maximaleLaenge) return new GeleseneZeile(null, true);
        return laenge == 0
            ? null
            : new GeleseneZeile(System.Text.Encoding.UTF8.GetString(_zeile, 0, laenge), false);
    }
}
