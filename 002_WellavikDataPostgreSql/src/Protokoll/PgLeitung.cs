using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net.Sockets;

namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>
/// Buffered PostgreSQL connection. _anfang.._ende is received but unconsumed data; Inhalt points
/// into the same buffer, so it is valid only until the next read.
/// </summary>
internal sealed class PgLeitung : IDisposable
{
    private const int Grundpuffer = 16384;
    private const int Schrumpfgrenze = 1 << 20;              // nach einer 1 MB-Spitze zurück auf Grund
    private readonly Stream _roh;
    private SslStream? _tls;
    private Stream _strom;
    /// <summary>
    /// Rented from the shared pool; FuelleAsync may swap it for a larger array, and Dispose returns
    /// it cleared.
    /// </summary>
    private byte[] _puffer = ArrayPool<byte>.Shared.Rent(Grundpuffer);
    private int _anfang;
    private int _ende;
    private int _inhaltStart;
    private int _inhalt;
    private readonly byte[] _kopf = new byte[1];
    /// <summary>
    /// Default ceiling of 256 MB per message body; the setter clamps it to 0..1 GB.
    /// </summary>
    private int _deckel = 256 * 1024 * 1024;

    public PgLeitung(Stream roh)
    {
        _roh = roh;
        _strom = roh;
    }

    public static async ValueTask<PgLeitung> VerbindeAsync(string rechner, int port, CancellationToken abbruch)
    {
        // NoDelay because each SendeAsync flushes a complete batch of messages, so small packets
        // should go out at once.
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(rechner, port, abbruch).ConfigureAwait(false);
            return new PgLeitung(new NetworkStream(socket, ownsSocket: true));
        }
        catch
        {
            // On a failed or cancelled connect the socket would otherwise stay open; after success
            // the NetworkStream owns it.
            socket.Dispose();
            throw;
        }
    }

    /// <summary>Der höchste Inhalt einer einzelnen Nachricht, den die Verbindung annimmt.
    /// Der Wert ist eine <b>technische Schwelle</b>, kein beschriebenes Maß.</summary>
    public int Nachrichtendeckel { get => _deckel; set => _deckel = Math.Clamp(value, 0, 1024 * 1024 * 1024); }

    public bool Verschluesselt => _tls is not null;

    /// <summary>Das Zertifikat des Servers, wie er es im TLS-Handschlag vorzeigt — für SCRAM-SHA-256-PLUS.
    /// Die Kanalbindung hängt vollständig am Inhalt, ein anderes Zertifikat heißt eine andere Bindung
    /// (RFC 5802 §6). null ohne verhandeltes TLS.</summary>
    public byte[]? ServerZertifikat { get; private set; }

    /// <summary>Der Inhalt der zuletzt gelesenen Nachricht. Nur bis zum nächsten Lesen gültig.</summary>
    public ReadOnlySpan<byte> Inhalt => _puffer.AsSpan(_inhaltStart, _inhalt);

    public async ValueTask SendeAsync(ReadOnlyMemory<byte> bytes, CancellationToken abbruch)
    {
        await _strom.WriteAsync(bytes, abbruch).ConfigureAwait(false);
        await _strom.FlushAsync(abbruch).ConfigureAwait(false);
    }

    /// <summary>Das erste Byte der Antwort auf SSLRequest. Nur auf einer unverschlüsselten
    /// Verbindung, und nur bevor etwas darauf gelesen wurde: PostgreSQL schickt kein TLS ungefragt, wer
    /// mehr zu lesen übrig hat, hat die Stelle verfehlt.</summary>
    public async ValueTask<byte> LiesByteAsync(CancellationToken abbruch)
    {
        // Buffered bytes at this point mean more than the single answer byte has arrived, which is
        // out of order here.
        if (_ende != _anfang)
        {
            throw new InvalidOperationException(
                "Vor der Antwort auf SSLRequest darf nichts empfangen sein.");
        }
        // Reads straight from the stream and bypasses the buffer, so no TLS handshake bytes that
        // follow get swallowed into it.
        await _strom.ReadExactlyAsync(_kopf.AsMemory(0, 1), abbruch).ConfigureAwait(false);
        return _kopf[0];
    }

    /// <summary>Liest den Strom bis zum Ende, höchstens 64 KB, und verwirft ihn. Genutzt, sobald der Server
    /// zurückweist oder die Verhandlung verwirft: danach kann nichts mehr richtig ankommen.</summary>
    public async ValueTask WarteAufEndeAsync(CancellationToken abbruch)
    {
        var rest = new byte[256];
        var gelesen = 0;
        // Stops after 64 KB so a server that keeps sending cannot hold this drain loop open
        // forever.
        while (gelesen < 65536)
        {
            var k = await _strom.ReadAsync(rest, abbruch).ConfigureAwait(false);
            if (k == 0)
            {
                break;
            }
            gelesen += k;
        }
    }

    /// <summary>TLS-Handschlag als Client. Der Zertifikatsprüfer <paramref name="entscheide"/> bekommt zusätzlich
    /// die Rohbytes des Zertifikats (RFC 5802 §6, Endpunkt-Hash). Danach schickt und liest die Leitung nur noch
    /// über den verschlüsselten Strom.</summary>
    public async ValueTask StarteTlsAsync(string name, Func<byte[], X509Certificate?, SslPolicyErrors, bool> entscheide, CancellationToken abbruch)
    {
        // leaveInnerStreamOpen keeps _roh alive for Dispose, which disposes it separately.
        _tls = new SslStream(_roh, leaveInnerStreamOpen: true, (_, zertifikat, _, fehler) =>
        {
            // Captured inside the callback because the raw DER bytes are needed later for the
            // SCRAM-PLUS endpoint hash.
            ServerZertifikat = zertifikat?.GetRawCertData();
            return entscheide(ServerZertifikat!, zertifikat, fehler);
        });
        await _tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = name,
        }, abbruch).ConfigureAwait(false);
        // Only after a successful handshake do all reads and writes switch to the encrypted
        // stream.
        _strom = _tls;
    }

    /// <summary>Die nächste Nachricht, wenn sie schon ganz im Puffer liegt.</summary>
    public bool VersucheNachricht(out byte typ)
    {
        typ = 0;
        // A header is 5 bytes: the type byte plus the big-endian Int32 length.
        if (_ende - _anfang < 5)
        {
            return false;
        }
        // Checks the length before the body is complete, so an oversized length is rejected before
        // any buffer growth.
        var inhalt = PruefeKopf();
        if (_ende - _anfang - 5 < inhalt)
        {
            return false;
        }
        typ = _puffer[_anfang];
        _inhaltStart = _anfang + 5;
        _inhalt = inhalt;
        // Consumes the whole message; the body stays in the buffer until the next fill.
        _anfang += 5 + inhalt;
        return true;
    }

    /// <summary>Liest die nächste Nachricht. Gibt das Typbyte zurück (<c>'Z'</c>…).</summary>
    public async ValueTask<byte> LiesNachrichtAsync(CancellationToken abbruch)
    {
        if (VersucheNachricht(out var typ))
        {
            return typ;
        }
        // First fill only the header so the length can be checked against the ceiling before
        // reading the body.
        await FuelleAsync(5, abbruch).ConfigureAwait(false);
        var inhalt = PruefeKopf();
        // Example: a sent length of 9 gives a body of 5, so 10 bytes are needed.
        await FuelleAsync(5 + inhalt, abbruch).ConfigureAwait(false);
        if (!VersucheNachricht(out typ))
        {
            throw new InvalidOperationException("Die Nachricht liegt nach dem Füllen nicht ganz im Puffer.");
        }
        return typ;
    }

    /// <summary>Misst den Kopf an der aktuellen Stelle: die Länge ist die gesendete Länge minus ihre 4 Bytes
    /// und muss in den Deckel passen. Wirft bei einer kaputten oder zu großen Länge.</summary>
    private int PruefeKopf()
    {
        var typ = _puffer[_anfang];
        var gesendet = BinaryPrimitives.ReadInt32BigEndian(_puffer.AsSpan(_anfang + 1));
        // The sent length counts its own 4 bytes, so anything below 4 is malformed.
        if (gesendet < 4)
        {
            throw PgFehler.Unlesbar($"die Nachricht '{(char)typ}' hat die Länge {gesendet}");
        }
        var inhalt = gesendet - 4;
        if (!Wellavik.Data.Gemeinsam.Deckel.Passt(inhalt, _deckel))
        {
            throw PgFehler.Unlesbar($"die Nachricht '{(char)typ}' ist mit {inhalt} Byte länger als der Deckel von {_deckel} Byte");
        }
        return inhalt;
    }

    private async ValueTask FuelleAsync(int noetig, CancellationToken abbruch)
    {
        var vorhanden = _ende - _anfang;
        if (vorhanden >= noetig)
        {
            return;
        }

        // Nach einer Spitze bliebe der große Puffer, bis die Leitung geht. Darum aus Grund neu anlegen
        // und das Vorhandene (höchstens Grund) an den Ursprung übernehmen.
        if (_puffer.Length > Schrumpfgrenze && vorhanden <= Grundpuffer && noetig <= Grundpuffer)
        {
            var neu = ArrayPool<byte>.Shared.Rent(Grundpuffer);
            _puffer.AsSpan(_anfang, vorhanden).CopyTo(neu);
            ArrayPool<byte>.Shared.Return(_puffer);
            _puffer = neu;
            _anfang = 0;
            _ende = vorhanden;
        }
        else if (_anfang > 0)
        {
            // Compacts to the start so the needed bytes fit without growing the buffer.
            _puffer.AsSpan(_anfang, vorhanden).CopyTo(_puffer);
            _anfang = 0;
            _ende = vorhanden;
        }
        // The previous Inhalt is invalid after the move, so it is reset.
        _inhalt = 0;
        _inhaltStart = 0;

        while (_ende < noetig)
        {
            if (_ende == _puffer.Length)
            {
                // Grows to at most the bytes needed, capped at 1 GB plus the 5-byte header, the
                // largest allowed message.
                var groesser = ArrayPool<byte>.Shared.Rent(Math.Min(noetig, Wellavik.Data.Gemeinsam.Deckel.Verdopple(_puffer.Length, 1024 * 1024 * 1024 + 5)));
                _puffer.AsSpan(0, _ende).CopyTo(groesser);
                ArrayPool<byte>.Shared.Return(_puffer);
                _puffer = groesser;
            }
            var gelesen = await _strom.ReadAsync(_puffer.AsMemory(_ende, _puffer.Length - _ende), abbruch).ConfigureAwait(false);
            if (gelesen == 0)
            {
                // Fewer than 5 bytes means the close came between messages, not partway through
                // one.
                throw new EndOfStreamException(_ende < 5
                    ? "Der Server hat die Verbindung geschlossen."
                    : $"Der Server hat die Verbindung mitten in der Nachricht '{(char)_puffer[0]}' geschlossen.");
            }
            _ende += gelesen;
        }
    }

    public void Dispose()
    {
        _tls?.Dispose();
        _roh.Dispose();
        var bytes = _puffer;
        _puffer = Array.Empty<byte>();
        // Ein späteres Lesen sähe sonst Vorhandenes und liefe gegen einen leeren Puffer.
        _anfang = _ende = _inhalt = _inhaltStart = 0;
        // Guards against a second Dispose returning the empty array to the pool.
        if (bytes.Length > 0)
        {
            ArrayPool<byte>.Shared.Return(bytes, clearArray: true);
        }
    }
}
