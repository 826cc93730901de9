/*
 * Reads a byte stream line by line for the records declared alongside it. Lines are split at '\n',
 * and a trailing '\r' is removed. Each line is decoded as UTF-8, and empty lines are skipped.
 * Bytes are taken from a fixed read buffer and appended to a growing line array. A line longer
 * than the limit is reported only as too long; its content is dropped rather than kept in memory.
 */
using Wellavik.Global.Licensing;
using Wellavik.MultiSQLManager.Core;
using Wellavik.MultiSQLManager.Plugins.SqlServer;
using System.Buffers;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Wellavik.MultiSQLManager.Dienst;

/// <summary>Das Ergebnis eines Dialogs mit seinem Modell.</summary>
internal sealed record Dialogergebnis(string Dialog, Dialogmodell Modell);

/// <summary>Das Ergebnis einer Anwendung mit Skript, Text und Hinweisen.</summary>
internal sealed record Anwendeergebnis(string? Skript, string Text, IReadOnlyList<string> Hinweise, bool Leer);

/// <summary>Die Spalten einer Tabelle und ob sie bearbeitbar ist.</summary>
internal sealed record Tabellenergebnis(
    IReadOnlyList<Tabellenspalte> Spalten,
    bool Bearbeitbar,
    string Grund,
    string Name);

/// <summary>Die Spalten und Routinen eines Katalogs.</summary>
internal sealed record Katalogergebnis(
    IReadOnlyList<Katalogspalte> Spalten,
    IReadOnlyList<Katalogroutine> Routinen);

/// <summary>Das Ergebnis eines Laufs.</summary>
internal sealed record Laufergebnis(string Lauf);

/// <summary>Eine gelesene Zeile ohne Zeilenende und die Angabe, ob sie zu lang war.</summary>
internal readonly record struct GeleseneZeile(string? Text, bool ZuLang);

/// <summary>Liest einen Datenstrom zeilenweise und markiert zu lange Zeilen, statt sie im Speicher zu halten.</summary>
internal sealed class Zeilenleser
{
    /// <summary>
    /// Default limit of 16 MiB per line, counted in bytes before decoding.
    /// </summary>
    public const int Standardlaenge = 16 * 1024 * 1024;

    private readonly Stream _strom;
    private readonly int _maximaleLaenge;
    private readonly byte[] _puffer = new byte[64 * 1024];
    /// <summary>
    /// _anfang and _ende bound the unconsumed bytes of _puffer; when they are equal, the buffer
    /// must be refilled.
    /// </summary>
    private int _anfang;
    private int _ende;
    private byte[] _zeile = new byte[4096];
    private int _zeilenlaenge;
    /// <summary>
    /// Set once the current line exceeds the limit; from then on its bytes are discarded until the
    /// next line ending.
    /// </summary>
    private bool _zuLang;

    public Zeilenleser(Stream strom, int maximaleLaenge)
    {
        _strom = strom;
        _maximaleLaenge = maximaleLaenge;
    }

    /// <summary>Die nächste Zeile des Datenstroms, ohne Zeilenende.</summary>
    public async ValueTask<GeleseneZeile?> LiesAsync(CancellationToken ct)
    {
        while (true)
        {
            if (_anfang == _ende)
            {
                _anfang = 0;
                _ende = await _strom.ReadAsync(_puffer, ct).ConfigureAwait(false);
                if (_ende == 0)
                {
                    // At end of stream, the unfinished last line is returned; null here means no
                    // further lines.
                    return Schliesse();
                }
            }
            var bereich = _puffer.AsSpan(_anfang, _ende - _anfang);
            var zeilenende = bereich.IndexOf((byte)'\n');
            var teil = zeilenende < 0 ? bereich : bereich[..zeilenende];
            Haenge(teil);
            // Advances past the '\n' as well, so it never becomes part of the next line.
            _anfang += zeilenende < 0 ? bereich.Length : zeilenende + 1;
            if (zeilenende >= 0)
            {
                var zeile = Schliesse();
                // An empty line yields null and is skipped, so the loop reads on instead of
                // returning.
                if (zeile is not null)
                {
                    return zeile.Value;
                }
            }
        }
    }

    private void Haenge(ReadOnlySpan<byte> teil)
    {
        if (_zuLang)
        {
            return;
        }
        // The extra byte admits a line of exactly the maximum followed by a trailing '\r'.
        if (_zeilenlaenge + teil.Length > _maximaleLaenge + 1)
        {
            _zuLang = true;
            _zeilenlaenge = 0;
            return;
        }
        if (_zeilenlaenge + teil.Length > _zeile.Length)
        {
            // Doubles the array, but at least to the needed size, and never beyond max+1. For
            // example, 3000 stored bytes plus 2000 new ones in a 4096-byte array give 8192.
            Array.Resize(ref _zeile, Math.Min(Math.Max(_zeile.Length * 2, _zeilenlaenge + teil.Length), _maximaleLaenge + 1));
        }
        teil.CopyTo(_zeile.AsSpan(_zeilenlaenge));
        _zeilenlaenge += teil.Length;
    }

    private GeleseneZeile? Schliesse()
    {
        if (_zuLang)
        {
            _zuLang = false;
            return new GeleseneZeile(null, true);
        }
        var laenge = _zeilenlaenge;
        _zeilenlaenge = 0;
        if (laenge > 0 && _zeile[laenge - 1] == (byte)'\r')
        {
            laenge--;
        }
        // Without a trailing '\r', max+1 bytes can remain here, which is still over the limit.
        if (laenge > _maximaleLaenge)
        {
            return new GeleseneZeile(null, true);
        }
        return laenge == 0 ? null : new GeleseneZeile(Encoding.UTF8.GetString(_zeile, 0, laenge), false);
    }
}
