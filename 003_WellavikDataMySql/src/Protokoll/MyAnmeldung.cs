/*
 * Logs a client in to a MySQL-protocol server over a MyLeitung, either on a new connection
 * (VerbindeAsync) or on an open one (WechsleAsync). The connect path reads the server greeting,
 * intersects capability flags, may send an SSLRequest and start TLS, and then sends the
 * HandshakeResponse. SchleifeAsync then drives a bounded packet loop through AuthSwitchRequest and
 * caching_sha2_password AuthMoreData until OK or an error. One MySchreiber is shared by all steps
 * of a login, and SendeAsync empties it after every send, so each packet must be written
 * completely just before it is sent. The OK packet is kept in _ok so WechsleAsync can hand it to
 * the session, and every password-derived byte array is zeroed right after it is copied into the
 * writer.
 */
using System;
using System.Buffers;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.Data.Gemeinsam;

namespace Wellavik.Data.MySql.Protokoll;

/// <summary>Die Anmeldung am Server: Verbindung samt TLS, das Anmeldeverfahren samt
/// AuthSwitchRequest und, bei caching_sha2_password über eine unverschlüsselte Leitung, RSA.</summary>
internal sealed class MyAnmeldung
{
    /// <summary>utf8mb4_general_ci, die der Treiber ankündigt.</summary>
    public const byte Sortierung = 45;

    /// <summary>
    /// Caps the packets SchleifeAsync reads in one login; a server that keeps sending AuthMoreData
    /// or switch requests fails after eight reads with an unreadable-packet error.
    /// </summary>
    private const int Paketdeckel = 8;
    /// <summary>Höchstgrösse der Schlüsseldatei in Byte.</summary>
    public const int Schluesseldeckel = 64 * 1024;

    /// <summary>Die Länge der Zufallsdaten von client_ed25519.</summary>
    private const int Ed25519Nonce = 32;

    /// <summary>Bitte um den öffentlichen Schlüssel des Servers.</summary>
    private const byte SchluesselBitte = 2;

    /// <summary>
    /// The connection settings, read afresh at each step for user, password, database, SslMode and
    /// the RSA key options.
    /// </summary>
    private readonly MySqlConnectionStringBuilder _e;
    private readonly TimeProvider _zeit;
    private readonly CancellationToken _abbruch;
    /// <summary>
    /// Read once in the constructor; every Frist() builds a new deadline from these seconds, so
    /// each connect, read, send and TLS step gets its own window rather than sharing one.
    /// </summary>
    private readonly int _sekunden;

    // Das OK-Paket der letzten Anmeldung.
    private MyOk _ok;

    public MyAnmeldung(MySqlConnectionStringBuilder einstellungen, TimeProvider zeit, CancellationToken abbruch)
    {
        _e = einstellungen;
        _zeit = zeit;
        _abbruch = abbruch;
        _sekunden = einstellungen.ConnectionTimeout;
    }

    /// <summary>Die schon bekannte Adresse des Servers oder null.</summary>
    public IPEndPoint? Ziel { get; init; }

    /// <summary>Baut Verbindung, Handshake, SSL und Anmeldung auf; trennt bei einem Fehler.</summary>
    public async ValueTask<(MyLeitung, MySitzung)> VerbindeAsync(int deckel)
    {
        MyLeitung leitung;
        // This deadline covers only opening the socket and is disposed before the greeting is
        // read.
        using (var frist = Frist())
        {
            leitung = await MyLeitung.VerbindeAsync(_e.Server, _e.Port, Ziel, frist.Token).ConfigureAwait(false);
        }
        try
        {
            // The packet limit is set before the first read and is also announced to the server in
            // the SSLRequest and the HandshakeResponse.
            leitung.Paketdeckel = deckel;
            // Called once before the greeting; the SSLRequest, the HandshakeResponse and all later
            // login packets continue in this same exchange.
            leitung.BeginneBefehl();
            await LiesAsync(leitung).ConfigureAwait(false);
            var inhalt = leitung.Inhalt;
            // The server may answer a new connection with an error packet instead of a greeting;
            // it is turned into an exception before any greeting parsing.
            if (inhalt.Length > 0 && inhalt[0] == MyKommandos.Fehler)
                throw MyPakete.LiesFehler(inhalt);
            var handshake = MyHandshake.Lies(inhalt);
            var faehigkeiten = Faehigkeiten(handshake.Faehigkeiten);
            using var schreiber = new MySchreiber();
            // With SslMode None no TLS is attempted at all; a lower mode on a server without
            // CLIENT_SSL continues unencrypted, and only modes at or above Required throw.
            if (_e.SslMode != MySqlSslMode.None)
            {
                if ((handshake.Faehigkeiten & MyFaehigkeit.Ssl) != 0)
                {
                    faehigkeiten |= MyFaehigkeit.Ssl;
                    // The SSLRequest is the 32-byte prefix of the HandshakeResponse (4 flag bytes,
                    // 4 limit bytes, 1 collation byte, 23 zero bytes), sent in the clear before
                    // TLS starts.
                    schreiber.UInt32((uint)faehigkeiten).UInt32((uint)deckel).Byte(Sortierung).Nullen(23);
                    await SendeAsync(leitung, schreiber).ConfigureAwait(false);
                    using (var tlsFrist = Frist())
                    {
                        // The certificate callback forwards the configured SslMode to Entscheide,
                        // and the TLS handshake gets a deadline of its own.
                        await leitung.StarteTlsAsync(
                            _e.Server, MyLeitung.Rueckruf((zertifikat, fehler) => Entscheide(_e.SslMode, zertifikat, fehler)),
                            tlsFrist.Token).ConfigureAwait(false);
                    }
                }
                else if (_e.SslMode >= MySqlSslMode.Required)
                    throw new MySqlException($"Der Server bietet kein TLS an (ohne CLIENT_SSL), SslMode={_e.SslMode} verlangt es.");
            }
            // The flags passed on still contain Ssl when TLS was started, so the full
            // HandshakeResponse repeats what the SSLRequest announced.
            var verfahren = await AnmeldenAsync(
                leitung, schreiber, handshake, faehigkeiten, deckel).ConfigureAwait(false);
            // The method stored here is the one the loop ended with, which may differ from the
            // greeting's after an AuthSwitchRequest.
            var sitzung = new MySitzung(handshake, faehigkeiten, verfahren, _e.Database);
            return (leitung, sitzung);
        }
        catch
        {
            // On any failure, cancellation included, the line is disposed before rethrowing, so
            // the caller receives a line only on success.
            leitung.Dispose();
            throw;
        }
    }

    /// <summary>Meldet die Verbindung ab: ein einzelnes 0x01-Byte, dann die Leitung trennen.</summary>
    public static async Task SendeQuitAsync(MyLeitung leitung)
    {
        // A fixed five-second window, independent of ConnectionTimeout and of the cancellation
        // token, so quitting works even after the login's token was cancelled.
        using var frist = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            // COM_QUIT is a new command, so a new exchange is started before the single byte goes
            // out.
            leitung.BeginneBefehl();
            await leitung.SendeAsync(new byte[] { MyKommandos.Quit }, frist.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException
                                  or OperationCanceledException or NotSupportedException)
        {
            // Schon zu: nichts mehr abzumelden.
        }
    }

    /// <summary>Der synchrone Weg: dieselbe COM_QUIT-Verabschiedung, blockierend und mit
    /// derselben Frist von fünf Sekunden.</summary>
    public static void SendeQuit(MyLeitung leitung)
    {
        using var frist = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            leitung.BeginneBefehl();
            // Blocks on the asynchronous send, with the same exception filter as SendeQuitAsync.
            leitung.SendeAsync(new byte[] { MyKommandos.Quit }, frist.Token).AsTask().GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException
                                  or OperationCanceledException or NotSupportedException)
        {
            // Nichts mehr abzumelden: wie auf dem asynchronen Weg.
        }
    }

    /// <summary>Die Fähigkeiten, die der Treiber wünscht und der Server anbietet, beschränkt auf
    /// die unteren 32 Bit.</summary>
    private MyFaehigkeit Faehigkeiten(MyFaehigkeit server)
    {
        // The flags this driver wants on every login; the settings below add optional ones.
        var wunsch = MyFaehigkeit.LangesKennwort | MyFaehigkeit.LangeFlags | MyFaehigkeit.Protokoll41
                   | MyFaehigkeit.Transaktionen | MyFaehigkeit.SichereAnmeldung
                   | MyFaehigkeit.MehrfachErgebnisse | MyFaehigkeit.VorbereitetMehrfach
                   | MyFaehigkeit.Anmeldeverfahren | MyFaehigkeit.Verbindungsmerkmale
                   | MyFaehigkeit.AnmeldedatenLaengeKodiert | MyFaehigkeit.Sitzungsverfolgung
                   | MyFaehigkeit.OhneEof;
        // With UseAffectedRows off, CLIENT_FOUND_ROWS is requested, so UPDATE reports matched rows
        // rather than changed rows.
        if (!_e.UseAffectedRows) wunsch |= MyFaehigkeit.GefundeneZeilen;
        // The database flag is set only when a name is configured, and AnmeldenAsync writes the
        // name only when this flag survives negotiation.
        if (_e.Database.Length > 0) wunsch |= MyFaehigkeit.MitDatenbank;
        if (_e.AllowMultiStatements) wunsch |= MyFaehigkeit.MehrfachAnweisungen;
        if (_e.AllowLoadLocalInfile) wunsch |= MyFaehigkeit.LokaleDateien;
        // Only flags both sides share remain, and the mask drops everything above bit 31 because
        // the flags are written as a UInt32.
        return wunsch & server & (MyFaehigkeit)0xFFFFFFFF;
    }

    /// <summary>Entscheidet je SslMode, ob das Zertifikat des Servers gilt.</summary>
    internal static bool Entscheide(
        MySqlSslMode modus, X509Certificate? zertifikat, SslPolicyErrors fehler)
    {
        // VerifyCA clears the name-mismatch bit before checking; for example, a certificate with a
        // valid chain but for another host arrives as RemoteCertificateNameMismatch, becomes None,
        // and only the chain check decides. VerifyFull passes all errors on.
        return modus switch
        {
            // VerifyCA prüft die Kette, aber nicht den Namen.
            MySqlSslMode.VerifyCA => Tlsaufbau.Gueltig(
                zertifikat, fehler & ~SslPolicyErrors.RemoteCertificateNameMismatch, true, null, null),
            // VerifyFull prüft Kette und Namen.
            MySqlSslMode.VerifyFull => Tlsaufbau.Gueltig(
                zertifikat, fehler, true, null, null),
            // Die übrigen Modi verschlüsseln, ohne das Zertifikat zu prüfen.
            _ => true,
        };
    }

    /// <summary>Meldet auf einer offenen Verbindung neu an (COM_CHANGE_USER).</summary>
    public async ValueTask WechsleAsync(MyLeitung leitung, MySitzung sitzung)
    {
        // The method, scramble and flags come from the session, so the original greeting's
        // scramble is used for the change-user answer.
        var verfahren = sitzung.Anmeldeverfahren;
        var scramble = sitzung.Handshake.Scramble;
        var faehigkeiten = sitzung.Faehigkeiten;
        var antwort = Erste(verfahren, scramble, leitung);
        using var schreiber = new MySchreiber();
        try
        {
            // COM_CHANGE_USER is written here with a one-byte length, so an answer above 255
            // bytes, such as a long clear-text password, is rejected before anything is sent.
            if (antwort.Length > byte.MaxValue)
                throw new MySqlException("Die Antwort des Anmeldeverfahrens ist für COM_CHANGE_USER zu lang.");
            schreiber.Byte(MyKommandos.BenutzerWechseln).TextMitNull(_e.UserID)
                     .Byte((byte)antwort.Length).Bytes(antwort).TextMitNull(_e.Database)
                     .UInt16(Sortierung);
            if ((faehigkeiten & MyFaehigkeit.Anmeldeverfahren) != 0) schreiber.TextMitNull(verfahren);
            if ((faehigkeiten & MyFaehigkeit.Verbindungsmerkmale) != 0) Merkmale(schreiber);
        }
        finally { CryptographicOperations.ZeroMemory(antwort); }
        // COM_CHANGE_USER is a new command on an open line and needs its own exchange.
        leitung.BeginneBefehl();
        await SendeAsync(leitung, schreiber).ConfigureAwait(false);
        // The same loop as the first login handles switches and AuthMoreData; on return, _ok holds
        // the new OK packet.
        await SchleifeAsync(leitung, schreiber, verfahren, scramble, faehigkeiten).ConfigureAwait(false);
        sitzung.Merke(_ok);
        sitzung.Datenbank = _e.Database;
    }

    /// <summary>Sendet die HandshakeResponse und führt die Anmeldung bis OK oder Fehler.</summary>
    private async ValueTask<string> AnmeldenAsync(
        MyLeitung leitung, MySchreiber schreiber, MyHandshake handshake, MyFaehigkeit faehigkeiten, int deckel)
    {
        // The greeting's method may be replaced below, and the method actually used is the one
        // returned from the loop.
        var verfahren = handshake.Verfahren;
        var scramble = handshake.Scramble;
        // Ein unbekanntes Verfahren des Servers: mit mysql_native_password beginnen.
        if (verfahren is not ("mysql_native_password" or "caching_sha2_password" or "client_ed25519"
                              or "mysql_clear_password"))
            verfahren = "mysql_native_password";
        var antwort = Erste(verfahren, scramble, leitung);
        try
        {
            // Same 32-byte prefix as the SSLRequest, followed by the user name with a trailing
            // zero.
            schreiber.UInt32((uint)faehigkeiten).UInt32((uint)deckel).Byte(Sortierung).Nullen(23)
                     .TextMitNull(_e.UserID);
            // Length-encoded when that flag was negotiated; otherwise a single length byte
            // precedes the answer.
            if ((faehigkeiten & MyFaehigkeit.AnmeldedatenLaengeKodiert) != 0)
                schreiber.BytesLaengeKodiert(antwort);
            else
                schreiber.Byte((byte)antwort.Length).Bytes(antwort);
            if ((faehigkeiten & MyFaehigkeit.MitDatenbank) != 0) schreiber.TextMitNull(_e.Database);
            // The method name is written whichever flags were negotiated.
            schreiber.TextMitNull(verfahren);
            if ((faehigkeiten & MyFaehigkeit.Verbindungsmerkmale) != 0) Merkmale(schreiber);
        }
        finally { CryptographicOperations.ZeroMemory(antwort); }
        // The writer was emptied after the SSLRequest, so this sends only the HandshakeResponse.
        await SendeAsync(leitung, schreiber).ConfigureAwait(false);
        return await SchleifeAsync(leitung, schreiber, verfahren, scramble, faehigkeiten).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads at most Paketdeckel packets; stand tracks what may come next, and gewechselt records
    /// that one AuthSwitchRequest was already obeyed. Returns the method in effect when OK arrives.
    /// </summary>
    private async ValueTask<string> SchleifeAsync(
        MyLeitung leitung, MySchreiber schreiber, string verfahren, byte[] scramble, MyFaehigkeit faehigkeiten)
    {
        var stand = Stand.Antwort;
        var gewechselt = false;
        for (var anzahl = 0; anzahl < Paketdeckel; anzahl++)
        {
            await LiesAsync(leitung).ConfigureAwait(false);
            var inhalt = leitung.Inhalt;
            if (inhalt.Length == 0) throw MyFehler.Unlesbar("ein leeres Paket in der Anmeldung");
            var kennung = inhalt[0];
            // Checked before the switch, so every packet identifier not handled below has already
            // thrown; error packets always pass.
            PruefeFolge(stand, gewechselt, verfahren, kennung);
            switch (kennung)
            {
                case MyKommandos.Ok:
                    // The OK packet is parsed with the negotiated flags and kept in _ok for
                    // WechsleAsync.
                    _ok = MyPakete.LiesOk(inhalt, faehigkeiten);
                    return verfahren;
                case MyKommandos.Fehler:
                    throw MyPakete.LiesFehler(inhalt);
                case MyPakete.MehrDaten:
                    // The leading identifier byte is cut off before the data is handed on.
                    stand = await MehrDatenAsync(leitung, schreiber, stand, scramble, inhalt[1..].ToArray()).ConfigureAwait(false);
                    break;
                case MyPakete.KennungVerfahrenswechsel:
                    (verfahren, scramble) = LiesWechsel(inhalt);
                    gewechselt = true;
                    var antwort = Erste(verfahren, scramble, leitung);
                    try { schreiber.Bytes(antwort); }
                    finally { CryptographicOperations.ZeroMemory(antwort); }
                    await SendeAsync(leitung, schreiber).ConfigureAwait(false);
                    // After a switch, the new method starts from the first state again.
                    stand = Stand.Antwort;
                    break;
            }
        }
        throw MyFehler.Unlesbar($"mehr als {Paketdeckel} Pakete in der Anmeldung");
    }

    /// <summary>Prüft, ob das Paket im jeweiligen Stand der Anmeldung erlaubt ist; ein unerwartetes
    /// Paket oder ein zweiter Verfahrenswechsel wirft.</summary>
    private static void PruefeFolge(
        Stand stand, bool gewechselt, string verfahren, byte kennung)
    {
        // An error packet is accepted in every state so that the loop can throw the server's own
        // error.
        if (kennung == MyKommandos.Fehler) return;
        // Example: after the fast-path byte the state is Schnellweg, so a further AuthMoreData
        // yields the confirmed-fast-path message, while an OK maps to null. In Antwort a switch
        // passes only once, and AuthMoreData only under caching_sha2_password.
        var fehler = (stand, kennung) switch
        {
            (Stand.SchluesselErbeten, MyPakete.MehrDaten) => null,
            (Stand.SchluesselErbeten, var _) => "nach der Bitte um den öffentlichen Schlüssel; erwartet war AuthMoreData mit dem Schlüssel",
            (_, MyKommandos.Ok) => null,
            (Stand.Antwort, MyPakete.KennungVerfahrenswechsel) when gewechselt => "nach einem schon befolgten AuthSwitchRequest (Schleife)",
            (Stand.Antwort, MyPakete.KennungVerfahrenswechsel) => null,
            (_, MyPakete.KennungVerfahrenswechsel) => $"mitten im Verfahren {verfahren} (Verfahrenswechsel)",
            (Stand.Schnellweg, MyPakete.MehrDaten) => "nach dem bestätigten Schnellweg (0x03); erwartet war nur noch OK",
            (Stand.Abschluss, MyPakete.MehrDaten) => "nach dem gesendeten Kennwort; erwartet war nur noch OK",
            (Stand.Antwort, MyPakete.MehrDaten) when verfahren == "caching_sha2_password" => null,
            (Stand.Antwort, MyPakete.MehrDaten) => $"beim Verfahren {verfahren}, das keine weiteren Daten kennt",
            _ => $"ein Paket mit dem Kennbyte 0x{kennung:X2}",
        };
        // The message is prefixed with the packet's name when the identifier is OK, AuthMoreData
        // or AuthSwitchRequest.
        if (fehler is not null)
            throw MyFehler.Unlesbar(
                (kennung == MyKommandos.Ok ? "OK "
                 : kennung == MyPakete.MehrDaten ? "AuthMoreData "
                 : kennung == MyPakete.KennungVerfahrenswechsel ? "AuthSwitchRequest " : "")
                + fehler + " in der Anmeldung");
    }

    /// <summary>Eine Fortsetzung mit AuthMoreData: der öffentliche Schlüssel nach der Bitte oder
    /// die Antwort von caching_sha2_password (Schnell- oder Vollweg).</summary>
    private async ValueTask<Stand> MehrDatenAsync(
        MyLeitung leitung, MySchreiber schreiber, Stand stand, byte[] scramble, byte[] daten)
    {
        // After the key request, the data is the server's public key as text; the password is
        // RSA-encrypted with the scramble, and only OK may follow.
        if (stand == Stand.SchluesselErbeten)
        {
            var schluessel = Encoding.ASCII.GetString(daten);
            await SendeKennwortAsync(leitung, schreiber, MyVerfahren.Rsa(
                Kennwort(), scramble, schluessel, "vom Server")).ConfigureAwait(false);
            return Stand.Abschluss;
        }
        // Otherwise caching_sha2_password sends exactly one status byte.
        if (daten.Length != 1)
            throw MyFehler.Unlesbar($"AuthMoreData von caching_sha2_password mit {daten.Length} Byte statt einem");
        switch (daten[0])
        {
            case MyVerfahren.SchnellwegEin:
                // Schnellweg: es folgt nur noch OK oder Fehler.
                return Stand.Schnellweg;
            // The full password is needed; the choices are tried in order: encrypted line, then
            // plain text, then key file, then key request, then an error without sending anything.
            case MyVerfahren.VollwegFolgt:
                if (leitung.Verschluesselt)
                {
                    await SendeKennwortAsync(leitung, schreiber, MyVerfahren.Klartext(Kennwort())).ConfigureAwait(false);
                    return Stand.Abschluss;
                }
                if (_e.ServerRsaPublicKeyFile.Length > 0)
                {
                    var schluessel = LadeSchluessel(_e.ServerRsaPublicKeyFile);
                    await SendeKennwortAsync(leitung, schreiber, MyVerfahren.Rsa(
                        Kennwort(), scramble, schluessel, $"Datei \"{_e.ServerRsaPublicKeyFile}\"")).ConfigureAwait(false);
                    return Stand.Abschluss;
                }
                if (_e.AllowPublicKeyRetrieval)
                {
                    // The one-byte request for the server's key; state SchluesselErbeten makes the
                    // next packet have to be AuthMoreData.
                    schreiber.Byte(SchluesselBitte);
                    await SendeAsync(leitung, schreiber).ConfigureAwait(false);
                    return Stand.SchluesselErbeten;
                }
                throw new MySqlException(
                    "Die Anmeldung mit caching_sha2_password verlangt das Kennwort ganz: dafür braucht es "
                    + "eine verschlüsselte Leitung (SslMode), den öffentlichen Schlüssel des Servers in "
                    + "Server RSA Public Key File oder Allow Public Key Retrieval=true. Das Kennwort wurde "
                    + "nicht gesendet.");
            default:
                throw MyFehler.Unlesbar(
                    $"AuthMoreData von caching_sha2_password mit dem Byte 0x{daten[0]:X2} (erwartet 0x03 oder 0x04)");
        }
    }

    /// <summary>Sendet die Kennwortantwort und tilgt sie nach dem Schreiben aus dem Speicher.</summary>
    private async ValueTask SendeKennwortAsync(MyLeitung leitung, MySchreiber schreiber, byte[] daten)
    {
        // The caller's array is zeroed as soon as it is copied, even if writing throws.
        try { schreiber.Bytes(daten); }
        finally { CryptographicOperations.ZeroMemory(daten); }
        await SendeAsync(leitung, schreiber).ConfigureAwait(false);
    }

    /// <summary>Die erste Antwort des Anmeldeverfahrens; wirft bei einem unbekannten Verfahren.</summary>
    private byte[] Erste(string verfahren, byte[] scramble, MyLeitung leitung)
    {
        if (verfahren == "mysql_native_password") return MyVerfahren.Nativ(_e.Password, scramble);
        if (verfahren == "caching_sha2_password") return MyVerfahren.CachingSha2(_e.Password, scramble);
        if (verfahren == "client_ed25519") return MyVerfahren.Ed25519MariaDb(_e.Password, scramble);
        // Das Klartext-Verfahren verlangt die verschlüsselte Leitung (nach dem TLS-Händedruck).
        if (verfahren == "mysql_clear_password")
        {
            // Clear text is sent only over an encrypted line; otherwise the login stops before the
            // password leaves.
            if (leitung.Verschluesselt) return MyVerfahren.Klartext(_e.Password);
            throw new MySqlException(
                "Der Server verlangt das Kennwort im Klartext (mysql_clear_password) über eine "
                + "unverschlüsselte Leitung; das geht nur mit TLS (SslMode). Das Kennwort wurde nicht gesendet.");
        }
        throw new MySqlException($"Das Anmeldeverfahren \"{verfahren}\" unterstützt der Treiber nicht "
                                 + "(bekannt: mysql_native_password, caching_sha2_password, "
                                 + "client_ed25519, mysql_clear_password).");
    }

    /// <summary>Liest einen AuthSwitchRequest: den Namen des Verfahrens und seine Zufallsdaten.</summary>
    private static (string, byte[]) LiesWechsel(ReadOnlySpan<byte> inhalt)
    {
        // A switch packet of only the identifier byte names no method and is rejected.
        if (inhalt.Length == 1)
            throw new MySqlException(
                "Der Server verlangt das veraltete Anmeldeverfahren mysql_old_password (AuthSwitchRequest "
                + "ohne Namen); der Treiber unterstützt es nicht.");
        var leser = new MyLeser(inhalt, "AuthSwitchRequest");
        leser.Byte(); // die Kennung
        // The method name is read up to its zero byte, at most 128 bytes.
        var verfahren = leser.TextBisNull(128);
        var daten = leser.RestBytes();
        // Ein abschliessendes Nullbyte gehört nicht zu den Zufallsdaten; bei client_ed25519 nur,
        // wenn es über die Länge der Zufallsdaten hinausgeht.
        if (verfahren is "mysql_native_password" or "caching_sha2_password"
            && daten.Length > 0 && daten[^1] == 0) daten = daten[..^1];
        else if (verfahren == "client_ed25519" && daten.Length == Ed25519Nonce + 1 && daten[^1] == 0)
            daten = daten[..^1];
        return (verfahren, daten.ToArray());
    }

    /// <summary>Die Verbindungsmerkmale (CONNECT_ATTRS) als längenkodierter Block: Name und Fassung
    /// des Treibers, dazu program_name, falls gesetzt.</summary>
    private void Merkmale(MySchreiber schreiber)
    {
        // The attributes are collected in their own writer so that the whole block can be written
        // with its total length in front.
        using var sammlung = new MySchreiber();
        sammlung.TextLaengeKodiert("_client_name").TextLaengeKodiert("Wellavik.Data.MySql");
        // Die Fassung der Assembly; ohne Angabe "0".
        sammlung.TextLaengeKodiert("_client_version").TextLaengeKodiert(typeof(MyAnmeldung).Assembly.GetName().Version?.ToString() ?? "0");
        if (_e.ApplicationName.Length > 0)
            sammlung.TextLaengeKodiert("program_name").TextLaengeKodiert(_e.ApplicationName);
        schreiber.BytesLaengeKodiert(sammlung.Inhalt.Span);
    }

    /// <summary>Das Kennwort zur Anmeldung.</summary>
    private string Kennwort() => _e.Password;

    /// <summary>Liest den öffentlichen Schlüssel aus der Datei; eine Datei über
    /// <see cref="Schluesseldeckel"/> Byte oder eine unlesbare Datei wirft.</summary>
    private static string LadeSchluessel(string pfad)
    {
        try
        {
            using var strom = new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Rent may return a larger array; only the gelesen bytes are decoded, and the array
            // goes back to the pool in finally.
            var puffer = ArrayPool<byte>.Shared.Rent(Schluesseldeckel + 1);
            try
            {
                var gelesen = Deckel.LiesGedeckelt(strom, puffer, Schluesseldeckel);
                if (!Deckel.Passt(gelesen, Schluesseldeckel))
                    throw new MySqlException(
                        $"Server RSA Public Key File: die Datei \"{pfad}\" ist grösser als "
                        + $"{Schluesseldeckel / 1024} KB und kein öffentlicher Schlüssel.");
                // The key file is decoded as ASCII text, matching how a key sent by the server is
                // decoded.
                return Encoding.ASCII.GetString(puffer, 0, gelesen);
            }
            finally { ArrayPool<byte>.Shared.Return(puffer); }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                  or ArgumentException or NotSupportedException)
        {
            throw new MySqlException(
                $"Server RSA Public Key File: die Datei \"{pfad}\" lässt sich nicht lesen ({e.Message}).", e);
        }
    }

    /// <summary>
    /// Each call starts a fresh deadline from the connection timeout together with the caller's
    /// cancellation token.
    /// </summary>
    private Wartefrist Frist() => new(_sekunden, _zeit, _abbruch);

    /// <summary>
    /// The writer is emptied in finally, so after a failed send the next packet still starts empty.
    /// </summary>
    private async ValueTask SendeAsync(MyLeitung leitung, MySchreiber schreiber)
    {
        try
        {
            using var frist = Frist();
            await leitung.SendeAsync(schreiber.Inhalt, frist.Token).ConfigureAwait(false);
        }
        finally { schreiber.Leere(); }
    }

    /// <summary>
    /// The packet read is left in leitung.Inhalt, where callers pick it up right after this
    /// returns.
    /// </summary>
    private async ValueTask LiesAsync(MyLeitung leitung)
    {
        using var frist = Frist();
        await leitung.LiesPaketAsync(frist.Token).ConfigureAwait(false);
    }

    /// <summary>Der Stand der Anmeldung, an dem sich entscheidet, welches Paket als nächstes
    /// erlaubt ist.</summary>
    private enum Stand { Antwort, Schnellweg, SchluesselErbeten, Abschluss }
}
