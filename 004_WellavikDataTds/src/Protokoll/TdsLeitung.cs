using System.Buffers;
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Wellavik.Data.Gemeinsam;

namespace Wellavik.Data.Tds.Protokoll;

/// <summary>Die TDS-Leitung: Paketkopf, Nachrichtengrenzen, Puffer, Attention und der TLS-Wechsel in der Leitung.</summary>
internal sealed class TdsLeitung : IDisposable
{
    /// <summary>Obergrenze des Leitungspuffers und damit eines einzelnen Tokens.</summary>
    public const int Tokendeckel = 256 * 1024 * 1024; // 256 Mebibyte

    /// <summary>
    /// Soviele Pakete ohne ein einziges Nutzbyte werden hintereinander hingenommen; danach gilt die Antwort als unlesbar,
    /// statt dass <see cref="MehrAsync"/> endlos weiterliest.
    /// </summary>
    private const int LeerpaketDeckel = 1000;
    /// <summary>
    /// A buffer of 64 KiB is the starting size and the size a large buffer is reset to.
    /// </summary>
    private const int Grundpuffer = 64 * 1024;
    private const int Schrumpfgrenze = 1024 * 1024; // über ein Mebibyte eine einzelne große Antwort — danach wieder kleiner

    private readonly Stream _roh;
    private SslStream? _tls;
    private Stream _strom;
    private readonly SemaphoreSlim _schreibsperre = new(1, 1);
    private readonly byte[] _kopf = new byte[TdsHeader.HeaderSize];

    // Paketdaten der laufenden Nachricht
    private byte[] _puffer = new byte[Grundpuffer];
    private int _anfang, _ende, _restImPaket;
    private bool _letztesPaket = true;
    /// <summary>
    /// Default until negotiation; the setter clamps any value to 512..32767, e.g. 100000 becomes
    /// 32767.
    /// </summary>
    private int _paketgroesse = 4096;
    private int _aufeinanderFolgendeLeerpakete;

    /// <summary>Wie oft abgegeben wurde (<see cref="Abgeben"/>).</summary>
    private int _ausgabe;

    public TdsLeitung(Stream roh)
    {
        _roh = roh;
        _strom = roh;
    }

    public int Paketgroesse
    {
        get => _paketgroesse;
        set => _paketgroesse = System.Math.Clamp(value, 512, 32767);
    }

    /// <summary>Der Strom, über den die Pakete gehen, auch unter TLS.</summary>
    internal Stream Strom => _strom;

    /// <summary>Baut die TCP-Verbindung auf.</summary>
    public static async ValueTask<TdsLeitung> VerbindeAsync(string rechner, int port, CancellationToken abbruch)
    {
        // NoDelay stops small packets such as Attention from waiting behind Nagle batching.
        var buchse = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await buchse.ConnectAsync(rechner, port, abbruch).ConfigureAwait(false);
            // The NetworkStream owns the socket, so disposing the line closes the socket; on
            // failure the catch disposes it.
            return new TdsLeitung(new NetworkStream(buchse, ownsSocket: true));
        }
        catch { buchse.Dispose(); throw; }
    }

    /// <summary>
    /// Öffnet die Named Pipe des SQL Servers. Named Pipes gibt es nur unter Windows; für den lokalen Rechner (".")
    /// wird vorab geprüft, ob die Pipe existiert, statt dass der Aufbau bis zum Zeitlimit hängt.
    /// </summary>
    public static async ValueTask<TdsLeitung> VerbindePipeAsync(string server, string pfad, CancellationToken abbruch)
    {
        var name = @"\\" + server + @"\pipe\" + pfad;
        if (!OperatingSystem.IsWindows()) { throw new TdsException("Named Pipes zu SQL Server gibt es nur unter Windows (" + name + "); bitte TCP verwenden."); }
        // Only the local machine can be checked in advance; remote pipes are left to the
        // connection attempt.
        if (server == "." && !LokalePipeVorhanden(pfad))
        {
            throw new TdsException("Die Named Pipe " + name + " gibt es nicht. Der Server bietet keine Named Pipes an " +
                                   "(im SQL Server-Konfigurations-Manager unter „Protokolle für …“ „Named Pipes“ aktivieren und den Dienst neu starten), " +
                                   "oder der Instanzname stimmt nicht.");
        }
        // WriteThrough and Asynchronous let ConnectAsync and later writes honour the cancellation
        // token.
        var strom = new System.IO.Pipes.NamedPipeClientStream(server, pfad, System.IO.Pipes.PipeDirection.InOut,
                                                              System.IO.Pipes.PipeOptions.WriteThrough | System.IO.Pipes.PipeOptions.Asynchronous);
        try { await strom.ConnectAsync(abbruch).ConfigureAwait(false); return new TdsLeitung(strom); }
        catch { await strom.DisposeAsync().ConfigureAwait(false); throw; }
    }

    /// <summary>
    /// Bietet der lokale Rechner die Pipe <paramref name="pfad"/> an? Lässt sich das Pipe-Verzeichnis nicht lesen,
    /// gilt sie als vorhanden.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static bool LokalePipeVorhanden(string pfad)
    {
        var vollstaendig = @"\\.\pipe\" + pfad;
        try
        {
            // Names are compared without regard to case, the way Windows treats pipe names.
            foreach (var gemeldet in System.IO.Directory.EnumerateFiles(@"\\.\pipe\"))
            {
                if (gemeldet.Equals(vollstaendig, System.StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            return false;
        }
        catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
        {
            return true; // was hier schiefgeht, soll sich im Verbindungsaufbau zeigen, nicht hier
        }
    }

    /// <summary>Baut die TCP-Verbindung zu einer einzelnen IP-Adresse auf.</summary>
    public static async ValueTask<TdsLeitung> VerbindeAsync(IPAddress adresse, int port, CancellationToken abbruch)
    {
        var buchse = new Socket(adresse.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await buchse.ConnectAsync(adresse, port, abbruch).ConfigureAwait(false);
            return new TdsLeitung(new NetworkStream(buchse, ownsSocket: true));
        }
        catch { buchse.Dispose(); throw; }
    }

    // ---- TLS innerhalb der Leitung: nach PRELOGIN, innerhalb oder ohne TDS-Paketrahmen -------

    /// <summary>Das Serverzertifikat aus der TLS-Authentifizierung.</summary>
    internal byte[]? ServerZertifikat { get; private set; }

    /// <summary>
    /// Führt die TLS-Authentifizierung in TDS-Paketen eingehüllt durch (nach PRELOGIN) und schaltet danach
    /// den Strom auf TLS um.
    /// </summary>
    public async ValueTask StarteTlsAsync(string name, bool zertifikatPruefen, byte[]? erwartet, string? pruefname, CancellationToken abbruch)
    {
        // The wrapper puts handshake records into TDS packets; it writes to the raw stream, not
        // the current one.
        var huelle = new TdsTlsHandshakeStream(_roh);
        _tls = new SslStream(huelle, leaveInnerStreamOpen: true,
            Tlsaufbau.Rueckruf(zertifikatPruefen, erwartet, pruefname, der => ServerZertifikat = der));
        await _tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = name }, abbruch).ConfigureAwait(false);
        // After the handshake, TLS records go out without packet framing.
        huelle.WrapHandshake = false;
        _strom = _tls;
    }

    /// <summary>
    /// TLS für Encrypt=Strict (TDS 8.0) vor dem PRELOGIN: die Authentifizierung beginnt auf der blanken Leitung,
    /// und der Server muss <c>tds/8.0</c> per ALPN aushandeln.
    /// </summary>
    public async ValueTask StarteStrictTlsAsync(string name, bool zertifikatPruefen, byte[]? erwartet, string? pruefname, CancellationToken abbruch)
    {
        _tls = new SslStream(_roh, leaveInnerStreamOpen: true,
            Tlsaufbau.Rueckruf(zertifikatPruefen, erwartet, pruefname, der => ServerZertifikat = der));
        await _tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = name,
            ApplicationProtocols = [new System.Net.Security.SslApplicationProtocol("tds/8.0")],
        }, abbruch).ConfigureAwait(false);
        // Without tds/8.0 over ALPN the server is not speaking TDS 8, so the connection is refused
        // even though TLS succeeded.
        if (!_tls.NegotiatedApplicationProtocol.Protocol.Span.SequenceEqual("tds/8.0"u8))
        {
            throw new TdsException("Der Server hat das Protokoll tds/8.0 (ALPN) nicht ausgehandelt; er spricht kein TDS 8 (Encrypt=Strict).");
        }
        _strom = _tls;
    }

    /// <summary>Schaltet auf den blanken Strom zurück.</summary>
    public void TlsBeenden() => _strom = _roh;

    // ---- Senden --------------------------------------------------------

    /// <summary>Sendet eine Nachricht, zerlegt in Pakete der eingestellten Paketgröße.</summary>
    public async ValueTask SendeAsync(TdsMessageType art, ReadOnlyMemory<byte> nutzlast, bool zuruecksetzen, CancellationToken abbruch)
    {
        // The lock keeps the packets of one message together; Attention takes the same lock.
        await _schreibsperre.WaitAsync(abbruch).ConfigureAwait(false);
        try
        {
            var paket = Paketgroesse;
            // Payload per packet, e.g. 4096 minus the 8-byte header gives 4088.
            var nutz = paket - TdsHeader.HeaderSize;
            var anmietung = ArrayPool<byte>.Shared.Rent(paket);
            try
            {
                byte nummer = 1;
                int stelle = 0;
                // A do-loop so that an empty payload still sends one packet marked end of message.
                do
                {
                    var teil = System.Math.Min(nutz, nutzlast.Length - stelle);
                    var letzter = stelle + teil == nutzlast.Length;
                    // Only the first packet carries the reset flag; the packet number wraps as a
                    // byte.
                    new TdsHeader(art,
                        (byte)((letzter ? TdsHeader.StatusEndOfMessage : 0)
                             | (zuruecksetzen && nummer == 1 ? TdsHeader.StatusResetConnection : 0)),
                        (ushort)(TdsHeader.HeaderSize + teil), 0, nummer++, 0)
                        .Write(anmietung);
                    nutzlast.Span.Slice(stelle, teil).CopyTo(anmietung.AsSpan(TdsHeader.HeaderSize));
                    await _strom.WriteAsync(anmietung.AsMemory(0, TdsHeader.HeaderSize + teil), abbruch).ConfigureAwait(false);
                    stelle += teil;
                } while (stelle < nutzlast.Length);

                await _strom.FlushAsync(abbruch).ConfigureAwait(false);
            }
            finally { ArrayPool<byte>.Shared.Return(anmietung); }
        }
        finally { _schreibsperre.Release(); }
    }

    /// <summary>Sendet das Abbruchsignal (Attention) an den Server.</summary>
    public async ValueTask SendeAttentionAsync()
    {
        // An Attention packet is only a header, with end of message and no payload.
        var paket = new byte[TdsHeader.HeaderSize];
        new TdsHeader(TdsMessageType.Attention, TdsHeader.StatusEndOfMessage, TdsHeader.HeaderSize, 0, 1, 0).Write(paket);
        // No token here: the cancel signal must still go out after the caller has given up.
        await _schreibsperre.WaitAsync().ConfigureAwait(false);
        try { await _strom.WriteAsync(paket).ConfigureAwait(false); await _strom.FlushAsync().ConfigureAwait(false); }
        finally { _schreibsperre.Release(); }
    }

    /// <summary>Wie oft die Leitung abgegeben wurde.</summary>
    public int Ausgabe => System.Threading.Volatile.Read(in _ausgabe);

    public void Abgeben() => System.Threading.Interlocked.Increment(ref _ausgabe);

    /// <summary>Die Sitzungsnummer des Servers aus dem letzten empfangenen Paketkopf.</summary>
    public ushort LetzterSpid { get; private set; }

    /// <summary>
    /// Ist die Leitung ruhig: keine Nachricht läuft mehr und auf der Verbindung warten keine weiteren Daten?
    /// </summary>
    public bool Ruhig
    {
        get
        {
            // Unconsumed bytes or an unfinished packet mean the line is not idle.
            if (!_letztesPaket || _restImPaket != 0 || _anfang != _ende) { return false; }     // eine Nachricht läuft noch
            if (_roh is TdsSmpStrom sitzung) { return sitzung.Ruhig; }
            // If the socket is readable even though no reply is expected, data or a close is
            // pending, so the line is not idle.
            try { return _roh is not NetworkStream n || !n.Socket.Poll(0, System.Net.Sockets.SelectMode.SelectRead); }
            catch (System.Exception e) when (e is ObjectDisposedException or SocketException) { return false; } // die Buchse wurde aus einem anderen Strang geschlossen
        }
    }

    internal int Pufferbyte => _puffer.Length;

    // ---- Empfangen -------------------------------------------------------------------

    /// <summary>
    /// Beginnt eine neue Antwort. Ein Puffer über der Schrumpfgrenze wird durch einen in Grundgröße ersetzt;
    /// ohne das bliebe der Leitungspuffer auf Dauer so groß, wie die größte Antwort war.
    /// </summary>
    public void NeueAntwort()
    {
        // Only buffers over 1 MiB are replaced; smaller ones are reused.
        if (_puffer.Length > Schrumpfgrenze) { _puffer = new byte[Grundpuffer]; }
        _anfang = 0;
        _ende = 0;
        _restImPaket = 0;
        // False until a header says otherwise, so the first MehrAsync call reads a header.
        _letztesPaket = false;
        _aufeinanderFolgendeLeerpakete = 0;
    }

    /// <summary>Die bereits gelesenen, noch nicht verbrauchten Antwortdaten.</summary>
    public ReadOnlySpan<byte> Verfuegbar => _puffer.AsSpan(_anfang, _ende - _anfang);

    /// <summary>Verbraucht die vordersten <paramref name="anzahl"/> Bytes.</summary>
    public void Verbrauche(int anzahl) => _anfang += anzahl;

    /// <summary>Ist die Antwort vollständig bis zu ihrem letzten Paket eingelesen und verbraucht?</summary>
    public bool AntwortGanzGelesen => _restImPaket == 0 && _letztesPaket && _anfang == _ende;

    /// <summary>
    /// Liest weitere Nutzdaten der laufenden Antwort in den Puffer;
    /// <c>false</c>, wenn die Antwort vorbei ist.
    /// </summary>
    public async ValueTask<bool> MehrAsync(CancellationToken abbruch)
    {
        // Headers are read until a packet has payload; empty packets are counted up to the limit.
        while (_restImPaket == 0)
        {
            if (_letztesPaket) { return false; }

            await _strom.ReadExactlyAsync(_kopf, abbruch).ConfigureAwait(false);
            var kopf = TdsHeader.Read(_kopf);
            LetzterSpid = kopf.Spid;

            // Only tabular results and prelogin replies are accepted; anything else stops reading.
            if (kopf.MessageType is not (TdsMessageType.TabularResult or TdsMessageType.PreLogin))
            { throw TdsFehler.Unlesbar($"Paketkopf 0x{(byte)kopf.MessageType:X2} mit Länge {kopf.Length}"); }
            // A length shorter than the header would make the remaining count negative.
            if (kopf.Length < TdsHeader.HeaderSize) { throw TdsFehler.Unlesbar($"Paketkopf 0x{(byte)kopf.MessageType:X2} mit Länge {kopf.Length}"); }

            _restImPaket = kopf.Length - TdsHeader.HeaderSize;
            if (_restImPaket == 0)
            {
                if (++_aufeinanderFolgendeLeerpakete > LeerpaketDeckel)
                { throw TdsFehler.Unlesbar($"mehr als {LeerpaketDeckel} leere Pakete ohne Daten"); }
            }
            else { _aufeinanderFolgendeLeerpakete = 0; }
            _letztesPaket = kopf.IsEndOfMessage;
        }

        SchaffePlatz();
        // Reads never go past the current packet, so the next header is never taken as data.
        var gelesen = await _strom.ReadAsync(_puffer.AsMemory(_ende, System.Math.Min(_restImPaket, _puffer.Length - _ende)), abbruch).ConfigureAwait(false);
        // A zero read in the middle of a reply means the server closed the connection; this is
        // reported as an I/O error.
        if (gelesen == 0) { throw new IOException("Der Server hat die Verbindung mitten in der Antwort geschlossen."); }
        _ende += gelesen;
        _restImPaket -= gelesen;
        return true;
    }

    /// <summary>Liest die gesamte Antwort in einen eigenen Block.</summary>
    public async ValueTask<byte[]> GanzeAntwortAsync(int deckel, CancellationToken abbruch)
    {
        NeueAntwort();
        while (await MehrAsync(abbruch).ConfigureAwait(false))
        {
            // Checked after each read, so the data can exceed the limit by up to one read before
            // this throws.
            if (_ende - _anfang > deckel) { throw TdsFehler.Unlesbar($"Antwort über {deckel} Byte"); }
        }
        return Verfuegbar.ToArray();
    }

    /// <summary>Schafft Platz am Ende des Puffers, nötigenfalls nach vorn geschoben oder zuerst in einen größeren Block umgelegt.</summary>
    private void SchaffePlatz()
    {
        // Space after the end is enough; nothing needs moving.
        if (_ende < _puffer.Length) { return; }

        // Moving unconsumed data to the front comes before growing, so the buffer only grows when
        // one token fills it.
        if (_anfang > 0)
        {
            Buffer.BlockCopy(_puffer, _anfang, _puffer, 0, _ende - _anfang);
            _ende -= _anfang;
            _anfang = 0;
            return;
        }

        // Doubling stops at the 256 MiB token limit.
        if (_puffer.Length >= Tokendeckel) { throw TdsFehler.Unlesbar($"ein Token über {Tokendeckel >> 20} MB"); }
        System.Array.Resize(ref _puffer, Deckel.Verdopple(_puffer.Length, Tokendeckel));
    }

    public void Dispose()
    {
        // Disposal errors from the TLS layer are swallowed so the raw stream is still closed.
        try { _tls?.Dispose(); }
        catch (System.Exception e) when (e is IOException or ObjectDisposedException) { }
        try { _roh.Dispose(); } catch (System.Exception e) when (e is IOException or ObjectDisposedException) { }
    }
}
