using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Wellavik.Data.Gemeinsam;

namespace Wellavik.Data.MySql.Protokoll;

/// <summary>
/// Eine Leitung zum Server: der Paketrahmen über dem TCP-Strom – Längenkopf, Folgenummer, Aufteilung in Pakete bis 16 MB, Empfangspuffer und vorangeschickte Befehle.
/// <para>
/// Auf Wunsch wird dieselbe Leitung auf TLS umgeschaltet; danach laufen Senden und Empfangen über den verschlüsselten Kanal.
/// </para>
/// </summary>
internal sealed class MyLeitung : IDisposable
{
    /// <summary>
    /// Die Paket-Höchstlänge des Protokolls, bei der die Neuaufteilung einsetzt.
    /// </summary>
    public const int Hoechstlaenge = 0xFFFFFF;

    private const int Grundpuffer = 16 * 1024;
    private const int Schrumpfgrenze = 1024 * 1024;
    private const int Sammelgrenze = 64 * 1024;

    private readonly Stream _roh;
    private SslStream? _tls;
    private Stream _strom;

    private byte[] _puffer = ArrayPool<byte>.Shared.Rent(Grundpuffer);
    private int _anfang;
    private int _ende;
    private int _inhaltStart;
    private int _inhalt;

    private byte[]? _zusammen;
    private bool _ausZusammen;
    private byte _folge;

    // vorangeschickte Befehle auf eigenen Bytes, damit der Aufrufer seinen Puffer weiterverwenden kann.
    private byte[]? _vorab;
    private int _vorabAntworten;
    private IMyVorabpruefung? _vorabPruefung;

    // das Paketmass, voreingestellt auf 256 MB.
    private int _deckel = 256 * 1024 * 1024;

    public MyLeitung(Stream roh)
    {
        _roh = roh;
        _strom = roh;
    }

    /// <summary>
    /// Baut die TCP-Verbindung auf – an den Rechnernamen oder an ein aufgelöstes Ziel – ohne Nagle-Verzögerung, und merkt Gegenstelle und eigene Adresse.
    /// </summary>
    public static async ValueTask<MyLeitung> VerbindeAsync(string rechner, int port, IPEndPoint? ziel, CancellationToken abbruch)
    {
        var buchse = ziel is null
            ? new Socket(SocketType.Stream, ProtocolType.Tcp)
            : new Socket(ziel.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        buchse.NoDelay = true;
        try
        {
            if (ziel is null) await buchse.ConnectAsync(rechner, port, abbruch).ConfigureAwait(false);
            else await buchse.ConnectAsync(ziel, abbruch).ConfigureAwait(false);
            return new MyLeitung(new NetworkStream(buchse, ownsSocket: true))
            {
                Gegenstelle = Ohne6(buchse.RemoteEndPoint as IPEndPoint),
                Eigene = Ohne6(buchse.LocalEndPoint as IPEndPoint),
            };
        }
        catch
        {
            // The socket is closed on failure or cancellation, since no MyLeitung yet owns it.
            buchse.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Die grösste zulässige Länge eines empfangenen Pakets; geprüft wird jeder ankommende Paketkopf.
    /// </summary>
    public int Paketdeckel
    {
        get => _deckel;
        // Clamped to 0..1 GB; a value of 0 admits only empty packets.
        set => _deckel = Math.Clamp(value, 0, 1024 * 1024 * 1024);
    }

    /// <summary>
    /// Rechnet eine IPv4-in-IPv6-Adresse (<c>::ffff:x.x.x.x</c>) auf die IPv4-Adresse zurück, sonst unverändert.
    /// </summary>
    private static IPEndPoint? Ohne6(IPEndPoint? punkt) =>
        punkt is not null && punkt.Address.IsIPv4MappedToIPv6 ? new IPEndPoint(punkt.Address.MapToIPv4(), punkt.Port) : punkt;

    /// <summary>
    /// Die Adresse der Gegenstelle, ohne IPv4-in-IPv6-Form.
    /// </summary>
    public IPEndPoint? Gegenstelle { get; private init; }

    /// <summary>
    /// Die eigene Adresse, ohne IPv4-in-IPv6-Form.
    /// </summary>
    public IPEndPoint? Eigene { get; private init; }

    /// <summary>
    /// Länge des Empfangspuffers.
    /// </summary>
    internal int Puffergroesse => _puffer.Length;

    /// <summary>
    /// Ob die Leitung auf TLS umgeschaltet wurde.
    /// </summary>
    public bool Verschluesselt => _tls is not null;

    /// <summary>
    /// Die nächste Folgenummer.
    /// </summary>
    public byte Folge => _folge;

    /// <summary>
    /// Der zuletzt gelesene Paketinhalt – gültig, bis das nächste Paket gelesen wird.
    /// </summary>
    public ReadOnlySpan<byte> Inhalt => _ausZusammen ? _zusammen.AsSpan(0, _inhalt) : _puffer.AsSpan(_inhaltStart, _inhalt);

    /// <summary>
    /// Der Anfang eines ausgehenden Befehls: die Folgenummer beginnt bei null.
    /// </summary>
    public void BeginneBefehl() => _folge = 0;

    /// <summary>
    /// Prüft, ob keine ungelesenen Leitungsbytes von einer früheren Antwort stehenbleiben.
    /// </summary>
    public void PruefeFrei()
    {
        if (_ende != _anfang)
            throw MyFehler.Unlesbar((_ende - _anfang) + " ungelesene Bytes einer früheren Antwort vor einem neuen Befehl");
    }

    /// <summary>
    /// Merkt Befehle, die dem nächsten Befehl vorangeschickt werden, die Zahl ihrer Antworten und die Prüfung dieser Antworten.
    /// </summary>
    public void MerkeVorab(ReadOnlySpan<byte> befehle, int anzahl, IMyVorabpruefung? pruefung)
    {
        _vorab = befehle.ToArray();
        _vorabAntworten = anzahl;
        _vorabPruefung = pruefung;
    }

    /// <summary>
    /// Hängt einen Befehl mit Paketkopf (Länge, Folgenummer null) an eine Byteliste.
    /// </summary>
    public static void HaengeBefehlAn(List<byte> ziel, ReadOnlySpan<byte> inhalt)
    {
        // Length written as 3 bytes little-endian; only the low 24 bits are kept, so the content
        // must be shorter than 0xFFFFFF.
        ziel.Add((byte)inhalt.Length);
        ziel.Add((byte)(inhalt.Length >> 8));
        ziel.Add((byte)(inhalt.Length >> 16));
        ziel.Add(0);
        foreach (var b in inhalt) ziel.Add(b);
    }

    /// <summary>
    /// Ob weder ungelesene Leitungsbytes noch vorangeschickte Befehle und noch ausstehende Antworten stehen.
    /// </summary>
    public bool Leer => _ende == _anfang && _vorab is null && _vorabAntworten == 0;

    /// <summary>
    /// Ob vorangeschickte Befehle noch auf ihre Antworten warten.
    /// </summary>
    public bool VorabOffen => _vorabAntworten > 0;

    /// <summary>
    /// Sendet einen Befehl – ab <see cref="Hoechstlaenge"/> in mehrere Pakete geteilt; gemerkte vorangeschickte Befehle gehen ihm voran.
    /// </summary>
    public async ValueTask SendeAsync(ReadOnlyMemory<byte> inhalt, CancellationToken abbruch)
    {
        // vorangeschickte Befehle gehen dem ersten Paket des Inhalts voran.
        var vorab = _vorab;
        // Cleared before sending so the same prefix is never sent twice, even if a write fails.
        _vorab = null;
        var stelle = 0;
        int teil;
        do
        {
            teil = Math.Min(inhalt.Length - stelle, Hoechstlaenge);
            var laenge = vorab?.Length ?? 0;
            // Large parts are written from the caller's memory without copying; small ones are
            // copied so prefix, header and body leave in one write.
            if (teil <= Sammelgrenze)
            {
                // Vorspann, Kopf und Inhalt in einem Schreibvorgang – TCP_NODELAY liesse sonst einen kleinen Vorspann als eigenes Paket laufen.
                var stueck = ArrayPool<byte>.Shared.Rent(laenge + teil + 4);
                try
                {
                    vorab?.CopyTo(stueck, 0);
                    // The prefix is cleared after the first part so it precedes only the first
                    // packet of the command.
                    vorab = null;
                    SchreibeKopf(stueck.AsSpan(laenge), teil);
                    inhalt.Span.Slice(stelle, teil).CopyTo(stueck.AsSpan(laenge + 4));
                    await _strom.WriteAsync(stueck.AsMemory(0, laenge + teil + 4), abbruch).ConfigureAwait(false);
                }
                finally { ArrayPool<byte>.Shared.Return(stueck, true); }
            }
            else
            {
                if (vorab is not null) await _strom.WriteAsync(vorab, abbruch).ConfigureAwait(false);
                vorab = null;
                var kopf = new byte[4];
                SchreibeKopf(kopf, teil);
                await _strom.WriteAsync(kopf, abbruch).ConfigureAwait(false);
                await _strom.WriteAsync(inhalt.Slice(stelle, teil), abbruch).ConfigureAwait(false);
            }
            stelle += teil;
        }
        while (teil >= Hoechstlaenge);
        await _strom.FlushAsync(abbruch).ConfigureAwait(false);
    }

    private void SchreibeKopf(Span<byte> ziel, int laenge)
    {
        ziel[0] = (byte)laenge;
        ziel[1] = (byte)(laenge >> 8);
        ziel[2] = (byte)(laenge >> 16);
        ziel[3] = _folge++;
    }

    /// <summary>
    /// Schaltet die Leitung auf TLS um; im Empfangspuffer dürfen dabei keine unverschlüsselten Bytes stehen.
    /// </summary>
    public async ValueTask StarteTlsAsync(string name, RemoteCertificateValidationCallback entscheide, CancellationToken abbruch)
    {
        // Bytes already buffered were received before the handshake and would be mixed into the
        // encrypted stream.
        if (_ende != _anfang) throw MyFehler.Unlesbar((_ende - _anfang) + " unverschlüsselte Bytes vor dem TLS-Handshake");
        // The inner stream stays open so _roh is disposed only once, in Dispose.
        _tls = new SslStream(_roh, leaveInnerStreamOpen: true, entscheide);
        await _tls.AuthenticateAsClientAsync(
                new SslClientAuthenticationOptions { TargetHost = name },
                abbruch)
            .ConfigureAwait(false);
        _strom = _tls;
    }

    /// <summary>
    /// Liest das nächste Paket, mehrteilige Pakete zusammengesetzt; vorher werden die Antworten vorangeschickter Befehle gelesen und geprüft. Der Inhalt steht in <see cref="Inhalt"/>, bis das nächste Paket gelesen wird.
    /// </summary>
    public async ValueTask<int> LiesPaketAsync(CancellationToken abbruch)
    {
        if (_vorabAntworten > 0) await LiesVorabAsync(abbruch).ConfigureAwait(false);
        return await LiesEinPaketAsync(abbruch).ConfigureAwait(false);
    }

    /// <summary>
    /// Liest die Antworten der vorangeschickten Befehle – jede mit der Folgenummer 1 – und übergibt sie der Vorabprüfung; danach gilt wieder die vorige Folgenummer.
    /// </summary>
    private async ValueTask LiesVorabAsync(CancellationToken abbruch)
    {
        // Replies to prefixed commands each restart at sequence 1; the sequence number of the
        // current command is put back afterwards.
        var nachher = _folge;
        var pruefung = _vorabPruefung;
        var anzahl = _vorabAntworten;
        // Cleared before reading so a failed read or check does not leave replies counted as
        // outstanding.
        _vorabAntworten = 0;
        _vorabPruefung = null;
        for (var i = 0; i < anzahl; i++)
        {
            _folge = 1;
            await LiesEinPaketAsync(abbruch).ConfigureAwait(false);
            // Inhalt is valid only until the next read, so the check must consume it here.
            pruefung?.Pruefe(Inhalt, i);
        }
        _folge = nachher;
    }

    private async ValueTask<int> LiesEinPaketAsync(CancellationToken abbruch)
    {
        _ausZusammen = false;
        await FuelleAsync(4, abbruch).ConfigureAwait(false);
        var laenge = PruefeKopf(0);
        await FuelleAsync(4 + laenge, abbruch).ConfigureAwait(false);
        // A length below 0xFFFFFF is a complete packet, read in place in the receive buffer;
        // exactly 0xFFFFFF means more parts follow.
        if (laenge < Hoechstlaenge)
        {
            Nimm(laenge);
            return laenge;
        }
        var gesamt = 0;
        for (; ; )
        {
            Haenge(ref gesamt, laenge);
            // The chain ends at the first part shorter than 0xFFFFFF, which may be zero bytes long
            // when the total is an exact multiple.
            if (laenge < Hoechstlaenge) break;
            await FuelleAsync(4, abbruch).ConfigureAwait(false);
            // Each part's header is checked against the running total, so the cap applies to the
            // whole joined packet, not to single parts.
            laenge = PruefeKopf(gesamt);
            await FuelleAsync(4 + laenge, abbruch).ConfigureAwait(false);
        }
        _ausZusammen = true;
        _inhalt = gesamt;
        return gesamt;
    }

    /// <summary>
    /// Nimmt das nächste Paket, sofern es ganz im Empfangspuffer liegt, ohne von der Leitung zu lesen.
    /// </summary>
    public bool VersuchePaket()
    {
        // offene Antworten vorangeschickter Befehle liest nur LiesPaketAsync.
        if (_vorabAntworten > 0) return false;
        var vorhanden = _ende - _anfang;
        if (vorhanden < 4) return false;
        var laenge = _puffer[_anfang] | (_puffer[_anfang + 1] << 8) | (_puffer[_anfang + 2] << 16);
        // Multi-part packets and incomplete ones are left to LiesPaketAsync; here only a complete
        // single packet already buffered is taken.
        if (laenge >= Hoechstlaenge || vorhanden < 4 + laenge) return false;
        // The header is still checked so the sequence number advances just as when reading from
        // the wire.
        PruefeKopf(0);
        _ausZusammen = false;
        Nimm(laenge);
        return true;
    }

    private int PruefeKopf(int bisher)
    {
        var laenge = _puffer[_anfang] | (_puffer[_anfang + 1] << 8) | (_puffer[_anfang + 2] << 16);
        var folge = _puffer[_anfang + 3];
        if (folge != _folge) throw MyFehler.Unlesbar("das Paket trägt die Folgenummer " + folge + ", erwartet war " + _folge);
        if (!Deckel.Passt((long)bisher + laenge, _deckel))
            throw MyFehler.Unlesbar("das Paket ist mit " + ((long)bisher + laenge) + " Byte länger als der Deckel von " + _deckel + " Byte");
        _folge++;
        return laenge;
    }

    private void Nimm(int laenge)
    {
        _inhaltStart = _anfang + 4;
        _inhalt = laenge;
        _anfang = _inhaltStart + laenge;
    }

    private void Haenge(ref int gesamt, int laenge)
    {
        var neu = gesamt + laenge;
        if (_zusammen is null || _zusammen.Length < neu)
        {
            // The join buffer is reused across packets and replaced only when too small, keeping
            // the bytes already joined.
            var eine = ArrayPool<byte>.Shared.Rent(Math.Max(neu, Grundpuffer));
            if (_zusammen is not null)
            {
                _zusammen.AsSpan(0, gesamt).CopyTo(eine);
                ArrayPool<byte>.Shared.Return(_zusammen, true);
            }
            _zusammen = eine;
        }
        _puffer.AsSpan(_anfang + 4, laenge).CopyTo(_zusammen.AsSpan(gesamt));
        _anfang += 4 + laenge;
        gesamt = neu;
    }

    private async ValueTask FuelleAsync(int noetig, CancellationToken abbruch)
    {
        var vorhanden = _ende - _anfang;
        if (vorhanden >= noetig) return;
        // ein grosser Empfangspuffer schrumpft auf das Grundmass, sobald die restlichen und die benötigten Bytes hineinpassen.
        if (_puffer.Length > Schrumpfgrenze && vorhanden <= Grundpuffer && noetig <= Grundpuffer)
        {
            var eine = ArrayPool<byte>.Shared.Rent(Grundpuffer);
            _puffer.AsSpan(_anfang, vorhanden).CopyTo(eine);
            ArrayPool<byte>.Shared.Return(_puffer, true);
            _puffer = eine;
            _anfang = 0;
            _ende = vorhanden;
        }
        else if (_anfang > 0)
        {
            // Compacting moves the unread bytes to the front, so the header always sits at _anfang
            // and _ende counts from zero; the loop below then needs only _ende < noetig.
            _puffer.AsSpan(_anfang, vorhanden).CopyTo(_puffer);
            _anfang = 0;
            _ende = vorhanden;
        }
        while (_ende < noetig)
        {
            if (_ende == _puffer.Length)
            {
                // Grows only when the buffer is full, to the smaller of what is needed and a
                // doubling capped at one maximal packet plus its 4-byte header, so one packet
                // never forces a buffer beyond 0xFFFFFF + 4.
                var groesser = ArrayPool<byte>.Shared.Rent(Math.Min(noetig, Deckel.Verdopple(_puffer.Length, Hoechstlaenge + 4)));
                _puffer.AsSpan(0, _ende).CopyTo(groesser);
                ArrayPool<byte>.Shared.Return(_puffer, true);
                _puffer = groesser;
            }
            var gelesen = await _strom.ReadAsync(_puffer.AsMemory(_ende, _puffer.Length - _ende), abbruch).ConfigureAwait(false);
            // A read of zero bytes means the peer closed; fewer than 4 buffered bytes means no
            // packet header had arrived yet.
            if (gelesen == 0)
                throw new EndOfStreamException(_ende < 4
                    ? "Der Server hat die Verbindung geschlossen."
                    : "Der Server hat die Verbindung mitten in einem Paket geschlossen.");
            _ende += gelesen;
        }
    }

    /// <summary>
    /// Macht aus einer Entscheidung über Serverzertifikat und Prüffehler den Rückruf für die TLS-Prüfung.
    /// </summary>
    public static RemoteCertificateValidationCallback Rueckruf(Func<X509Certificate, SslPolicyErrors, bool> entscheide) =>
        (_, zertifikat, _, fehler) => entscheide(zertifikat!, fehler);

    public void Dispose()
    {
        _tls?.Dispose();
        _roh.Dispose();
        var r = _puffer;
        // Emptying the buffer before returning it means a later use after Dispose finds no data
        // instead of an array owned by the pool.
        _puffer = System.Array.Empty<byte>();
        _anfang = _ende = _inhalt = _inhaltStart = 0;
        if (r.Length > 0) ArrayPool<byte>.Shared.Return(r, true);
        var z = _zusammen;
        if (z is not null) { _zusammen = null; ArrayPool<byte>.Shared.Return(z, true); }
    }
}
