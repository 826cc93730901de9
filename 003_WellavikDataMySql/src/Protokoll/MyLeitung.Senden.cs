/*
 * Frames and sends MySQL packets. HaengeBefehlAn appends commands with sequence number zero to a
 * list, in the form MerkeVorab stores. SendeAsync splits the caller's payload into pieces of at
 * most Hoechstlaenge and writes the stored commands ahead of the first piece. Each header is
 * stamped with the running _folge through SchreibeKopf. StarteTlsAsync swaps _strom to an
 * SslStream over the raw stream, so all later reads and writes go through TLS.
 */
using System.Buffers;
using System.Net.Security;

namespace Wellavik.Data.MySql.Protokoll;

internal sealed partial class MyLeitung
{
    /// <summary>Einen Befehl mit Kopf und Folgenummer null an eine Liste hängen.</summary>
    public static void HaengeBefehlAn(List<byte> ziel, ReadOnlySpan<byte> inhalt)
    {
        // Three little-endian length bytes: 300 bytes gives 0x2C 0x01 0x00, then the sequence
        // byte.
        var laenge = inhalt.Length;
        ziel.Add((byte)laenge);
        ziel.Add((byte)(laenge >> 8));
        ziel.Add((byte)(laenge >> 16));
        ziel.Add(0);

        foreach (var b in inhalt)
        {
            ziel.Add(b);
        }
    }

    /// <summary>Ob weder ungelesene Bytes noch vorausgeschickte Befehle oder deren Antworten offen sind.</summary>
    public bool Leer => _ende == _anfang && _vorab is null && _vorabAntworten == 0;

    public bool VorabOffen => _vorabAntworten > 0;

    /// <summary>Ein fertiges Paket senden; die vorausgeschickten Befehle gehen vor dem ersten.</summary>
    public async ValueTask SendeAsync(ReadOnlyMemory<byte> inhalt, CancellationToken abbruch)
    {
        var vorab = _vorab;
        _vorab = null; // die _vorabAntworten bleiben für LiesPaketAsync.
        var stelle = 0;
        int teil;

        do
        {
            // The loop repeats while a piece has full length. A 0xffffff-byte payload is sent as
            // 0xffffff plus an empty piece, and an empty payload as one empty packet.
            teil = Math.Min(inhalt.Length - stelle, Hoechstlaenge);
            var ersteVorab = vorab?.Length ?? 0;

            // Kleine Stücke samt den vorausgeschickten Befehlen in einem einzigen Schreibaufruf.
            if (teil <= Sammelgrenze)
            {
                // The rented array covers the commands sent ahead, the header and the piece.
                var paket = ArrayPool<byte>.Shared.Rent(ersteVorab + teil + 4);

                try
                {
                    vorab?.CopyTo(paket, 0);
                    vorab = null; // die Befehle nur mit dem ersten Stück
                    SchreibeKopf(paket.AsSpan(ersteVorab), teil);
                    inhalt.Span.Slice(stelle, teil).CopyTo(paket.AsSpan(ersteVorab + 4));
                    await _strom.WriteAsync(
                        paket.AsMemory(0, ersteVorab + teil + 4), abbruch).ConfigureAwait(false);
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(paket, clearArray: true);
                }
            }
            else
            {
                // Large pieces are written without copying: the commands sent ahead, then a 4-byte
                // header, then a slice of the caller's memory.
                if (vorab is not null)
                {
                    await _strom.WriteAsync(vorab, abbruch).ConfigureAwait(false);
                    vorab = null;
                }

                var kopf = new byte[4];
                SchreibeKopf(kopf, teil);
                await _strom.WriteAsync(kopf, abbruch).ConfigureAwait(false);
                await _strom.WriteAsync(inhalt.Slice(stelle, teil), abbruch).ConfigureAwait(false);
            }

            stelle += teil;
        } while (teil == Hoechstlaenge);

        // Flushed once, after every piece has been written.
        await _strom.FlushAsync(abbruch).ConfigureAwait(false);
    }

    private void SchreibeKopf(Span<byte> ziel, int laenge)
    {
        ziel[0] = (byte)laenge;
        ziel[1] = (byte)(laenge >> 8);
        ziel[2] = (byte)(laenge >> 16);
        // Each header takes the current number and then increments it; BeginneBefehl resets it to
        // zero.
        ziel[3] = _folge++;
    }

    /// <summary>Die TLS-Sitzung auf der Leitung beginnen.</summary>
    public async ValueTask StarteTlsAsync(
        string name, RemoteCertificateValidationCallback entscheide, CancellationToken abbruch)
    {
        // Plain bytes already buffered would be misread once the stream switches to TLS.
        if (_ende != _anfang)
        {
            throw MyFehler.Unlesbar(
                $"{_ende - _anfang} unverschlüsselte Bytes vor dem TLS-Handshake");
        }

        // The inner stream stays open here, so Dispose releases _roh separately.
        _tls = new SslStream(_roh, leaveInnerStreamOpen: true, entscheide);
        await _tls.AuthenticateAsClientAsync(
            new SslClientAuthenticationOptions { TargetHost = name }, abbruch).ConfigureAwait(false);
        // Switched only after the handshake succeeds.
        _strom = _tls;
    }
}
