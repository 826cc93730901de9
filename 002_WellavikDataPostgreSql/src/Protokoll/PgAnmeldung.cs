using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Wellavik.Data.Gemeinsam;

namespace Wellavik.Data.PostgreSql.Protokoll;

// Die Anmeldung auf dem Anschluss: SSLRequest, StartupMessage, die Anmeldung
// und der CancelRequest. Der Tlsaufbau kommt aus dem Gemeinsam, der
// SCRAM-Beweis aus PgScram, der Abbruchschlüssel aus dem BackendKeyData in
// PgSitzung. SCRAM-SHA-256 prüft die Signatur im AuthenticationSASLFinal,
// bevor die Anmeldung als gelungen gilt.
internal sealed class PgAnmeldung
{
    // Die Anfragen der Anmeldung tragen 80877103 und die des Abbruchs
    // 80877102 im Feld der Protokollfassung; SSLRequest hat kein
    // Parameterpaar, nach ihm beginnt die TLS-Aushandlung auf denselben Bytes
    // (protocol-auth.md §7).
    public const int SslCode = 80877103;
    /// <summary>
    /// Both codes take the place of the protocol version, so the server recognizes these requests
    /// by that field alone.
    /// </summary>
    public const int AbbruchCode = 80877102;

    // Die Fassung 3.0 wird angeboten (protocol-auth.md §1).
    public const int Protokoll30 = 196608;

    // Höchstzahl der Nachrichten bis AuthenticationOk und bis ReadyForQuery.
    public const int NachrichtenDeckel = 100000;

    // Höchstzahl der SASL-Mechanismen und der Optionen im
    // NegotiateProtocolVersion.
    private const int MechanismenDeckel = 64;

    private readonly PgConnectionStringBuilder _e;
    private readonly TimeProvider _zeit;
    private readonly Action<PgNotice> _melde;
    private readonly CancellationToken _abbruch;
    private readonly int _sekunden;

    public PgAnmeldung(
        PgConnectionStringBuilder einstellungen,
        TimeProvider zeit,
        Action<PgNotice> melde,
        CancellationToken abbruch)
    {
        _e = einstellungen;
        _zeit = zeit;
        _melde = melde;
        _abbruch = abbruch;
        _sekunden = einstellungen.Timeout;
    }

    // Der gesamte Aufbau: der Anschluss mit seiner Wartefrist, der
    // SSLRequest mit der TLS-Aushandlung, die StartupMessage, die Anmeldung,
    // BackendKeyData und NegotiateProtocolVersion, der Schluss bei
    // ReadyForQuery und die Kennung des Servers.
    public async ValueTask<(PgLeitung Leitung, PgSitzung Sitzung)> VerbindeAsync(int deckel)
    {
        PgLeitung leitung;
        // The timeout covers only the TCP connect; each later step opens its own Frist.
        using (var frist = Frist())
            leitung = await PgLeitung.VerbindeAsync(_e.Host, _e.Port, frist.Token).ConfigureAwait(false);

        // From here on any failure disposes the connection before rethrowing, so a half-opened
        // socket never leaks to the caller.
        try
        {
            leitung.Nachrichtendeckel = deckel;
            using var schreiber = new PgSchreiber();

            if (_e.SslMode != PgSslMode.Disable)
                await VerschluesselnAsync(leitung, schreiber).ConfigureAwait(false);

            // Ohne Benutzernamen gilt der Benutzer dieses Rechners.
            var benutzer = _e.Username.Length > 0
                ? _e.Username : Environment.UserName;
            // The startup packet must follow TLS setup; sent before it, the settings and user name
            // would cross in plain text.
            await SendeAsync(leitung, StartPaket(schreiber, benutzer, _e))
                .ConfigureAwait(false);

            var sitzung = new PgSitzung();
            await AnmeldenAsync(leitung, schreiber, sitzung, benutzer).ConfigureAwait(false);
            await BisBereitAsync(leitung, sitzung).ConfigureAwait(false);

            // The server identity is read only after ReadyForQuery, once queries are possible.
            await PgKennung.ErkenneAsync(
                leitung, sitzung, _sekunden, _zeit, _melde,
                _e.IncludeErrorDetail, _abbruch).ConfigureAwait(false);
            return (leitung, sitzung);
        }
        catch
        {
            leitung.Dispose();
            throw;
        }
    }

    // Der CancelRequest (protocol-flow.md §12; protocol-auth.md §7): eigener
    // Anschluss, bei Bedarf verschlüsselt, danach das Warten auf den Abbau
    // des Anschlusses. Der Server antwortet nichts und schließt als erster;
    // Fehler beim Warten darauf werden darum übergangen.
    public async ValueTask AbbrechenAsync(int prozess, byte[] geheimnis)
    {
        PgLeitung leitung;
        using (var frist = Frist())
            leitung = await PgLeitung.VerbindeAsync(
                _e.Host, _e.Port, frist.Token).ConfigureAwait(false);

        using (leitung)
        using (var schreiber = new PgSchreiber())
        {
            if (_e.SslMode != PgSslMode.Disable)
                await VerschluesselnAsync(leitung, schreiber).ConfigureAwait(false);

            schreiber.BeginneOhneTyp()
                .Int32(AbbruchCode)
                .Int32(prozess)
                .Bytes(geheimnis)
                .Ende();
            await SendeAsync(leitung, schreiber).ConfigureAwait(false);

            // The server sends nothing back and closes first; waiting for that close keeps the
            // request from being cut off by our own close.
            try
            {
                // A separate deadline here, so a server that never closes ends the wait after
                // Timeout seconds.
                using var frist = Frist();
                await leitung.WarteAufEndeAsync(frist.Token).ConfigureAwait(false);
            }
            catch (Exception fehler) when (fehler is IOException
                                                or SocketException
                                                or OperationCanceledException)
            {
            }
        }
    }

    // Unverlangt und unbeantwortet (protocol-flow.md §13): höchstens fünf
    // Sekunden; Fehler beim Senden werden übergangen.
    public static void SendeTerminate(PgLeitung leitung)
    {
        using var schreiber = new PgSchreiber();
        schreiber.Beginne(PgNachricht.Terminate).Ende();
        // A fixed five seconds, independent of Timeout and the caller's token, because Terminate
        // is sent while closing and must not hang the close.
        using var frist = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            // Runs synchronously so it can be called from a synchronous Dispose path.
            leitung.SendeAsync(schreiber.Inhalt, frist.Token)
                .AsTask().GetAwaiter().GetResult();
        }
        catch (Exception fehler) when (fehler is IOException
                                            or SocketException
                                            or ObjectDisposedException
                                            or OperationCanceledException
                                            or NotSupportedException)
        {
        }
    }

    private Wartefrist Frist() => new(_sekunden, _zeit, _abbruch);

    private async ValueTask SendeAsync(PgLeitung leitung, PgSchreiber schreiber)
    {
        try
        {
            using var frist = Frist();
            await leitung.SendeAsync(schreiber.Inhalt, frist.Token).ConfigureAwait(false);
        }
        finally
        {
            // Im Fehlerfall sind die aufgeschriebenen Bytes schon auf der
            // Leitung oder unbrauchbar; der Schreiber packt von vorn.
            schreiber.Leere();
        }
    }

    // Je Nachricht eine Wartefrist: Die Frist liegt zwischen den
    // Nachrichten, nicht über dem gesamten Anmelden.
    private async ValueTask<byte> LiesAsync(PgLeitung leitung)
    {
        using var frist = Frist();
        return await leitung.LiesNachrichtAsync(frist.Token).ConfigureAwait(false);
    }

    // SSLRequest und die Antwort des Servers (protocol-auth.md §7): N
    // bedeutet kein TLS; ab SSL Mode=Require ist das ein Fehler, darunter
    // geht es im Klartext weiter. S leitet den TLS-Aufbau ein.
    private async ValueTask VerschluesselnAsync(
        PgLeitung leitung, PgSchreiber schreiber)
    {
        schreiber.BeginneOhneTyp().Int32(PgAnmeldung.SslCode).Ende();
        await SendeAsync(leitung, schreiber).ConfigureAwait(false);

        byte antwort;
        using (var frist = Frist())
            antwort = await leitung.LiesByteAsync(frist.Token).ConfigureAwait(false);

        switch (antwort)
        {
            case (byte)'S':
                using (var frist = Frist())
                    await leitung.StarteTlsAsync(
                        _e.Host, Entscheide, frist.Token).ConfigureAwait(false);
                return;
            case (byte)'N':
                // Relies on the enum order: Require and every mode above it (VerifyCA, VerifyFull)
                // need TLS; lower modes continue in plain text.
                if (_e.SslMode >= PgSslMode.Require)
                    throw new PgException(
                        "Der Server bietet kein TLS an (Antwort N auf SSLRequest), " +
                        $"SSL Mode={_e.SslMode} verlangt es.");
                return;
            // Any byte other than S or N, including an error message start, ends the connect,
            // since the following bytes cannot be framed.
            default:
                throw new PgException(
                    $"Der Server hat auf SSLRequest mit dem Byte 0x{antwort:X2} " +
                    "geantwortet statt mit S oder N.");
        }
    }

    // Die Prüfung des Serverzertifikats: VerifyCA verlangt eine gültige
    // Kette ohne Namensprüfung, VerifyFull dazu den passenden Rechnernamen;
    // sonst wird geprüft, solange Trust Server Certificate nicht gesetzt ist.
    private bool Entscheide(
        byte[] der, X509Certificate? zertifikat, System.Net.Security.SslPolicyErrors fehler) =>
        _e.SslMode switch
        {
            PgSslMode.VerifyCA => Tlsaufbau.Gueltig(
                zertifikat,
                fehler & ~System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch,
                true),
            PgSslMode.VerifyFull => Tlsaufbau.Gueltig(
                zertifikat, fehler, true),
            _ => Tlsaufbau.Gueltig(zertifikat, fehler, !_e.TrustServerCertificate),
        };

    // Die StartupMessage (protocol-auth.md §1): die Länge im Kopf, die
    // Fassungszahl 196608, dann Name und Wert mit je einem Nullbyte bis zum
    // Leerfeld. user zuerst, danach die Laufzeitparameter aus der
    // Verbindungszeichenfolge.
    private static PgSchreiber StartPaket(
        PgSchreiber schreiber, string benutzer, PgConnectionStringBuilder e)
    {
        // The version field 196608 is 3 << 16, major 3 and minor 0. There is no type byte; only
        // the length precedes it.
        schreiber.BeginneOhneTyp().Int32(Protokoll30).Text("user").Text(benutzer);
        // Empty settings are left out so the server applies its own defaults.
        if (e.Database.Length > 0)
            schreiber.Text("database").Text(e.Database);
        if (e.ApplicationName.Length > 0)
            schreiber.Text("application_name").Text(e.ApplicationName);

        // UTF8 je Verbindung: Der Server übersetzt beim Senden in diese
        // Kodierung; DateStyle ISO, IntervalStyle postgres und
        // extra_float_digits 3 halten die Textfassungen der Werte eindeutig.
        schreiber.Text("client_encoding").Text("UTF8")
                 .Text("DateStyle").Text("ISO");
        schreiber.Text("IntervalStyle").Text("postgres")
                 .Text("extra_float_digits").Text("3");

        if (e.SearchPath.Length > 0)
            schreiber.Text("search_path").Text(e.SearchPath);

        // The final zero byte closes the name/value list; without it the server keeps reading
        // parameters.
        schreiber.Byte(0).Ende();
        return schreiber;
    }

    // Die Anmeldung (protocol-auth.md §2): es wird geantwortet, was der
    // Server verlangt, bis AuthenticationOk. SCRAM-SHA-256 und
    // SCRAM-SHA-256-PLUS verlangen vorher die geprüfte Signatur des Servers;
    // Klartext und MD5 haben diese Prüfung nicht.
    private async ValueTask AnmeldenAsync(
        PgLeitung leitung,
        PgSchreiber schreiber,
        PgSitzung sitzung,
        string benutzer)
    {
        PgScram? scram = null;
        Stand stand = Stand.Anfang;

        // The loop only ends with Ok or an exception; the cap stops a server that streams notices
        // forever.
        for (int anzahl = 0; ; anzahl++)
        {
            if (anzahl > NachrichtenDeckel)
                throw PgFehler.Unlesbar(
                    $"mehr als {NachrichtenDeckel} Nachrichten ohne AuthenticationOk");

            byte typ = await LiesAsync(leitung).ConfigureAwait(false);
            switch (typ)
            {
                case (byte)'E':
                    throw new PgException(
                        PgFelder.Lies(leitung.Inhalt, typ, _e.IncludeErrorDetail));

                case (byte)'N':
                    _melde(new PgNotice(
                        PgFelder.Lies(leitung.Inhalt, typ, _e.IncludeErrorDetail)));
                    break;

                case PgNachricht.NegotiateProtocolVersion:
                    LiesVerhandlung(leitung.Inhalt);
                    break;

                case (byte)'R':
                    {
                        var leser = new PgLeser(leitung.Inhalt, typ);
                        int verfahren = leser.Int32();
                        // The order is checked before dispatch, so a handler never runs in the
                        // wrong state, e.g. code 12 with scram still null.
                        PruefeFolge(stand, verfahren);
                        switch (verfahren)
                        {
                            case 0:  // AuthenticationOk (protocol-auth.md §2)
                                leser.PruefeEnde();
                                // A SCRAM exchange that reached Ok without a verified server
                                // signature is rejected, so a server that never proved knowledge
                                // of the password cannot complete the login.
                                if (scram is { Bestaetigt: false })
                                    throw OhneSignatur();

                                // Zulassen ohne Anmeldung muss Require Auth
                                // mit None erlauben.
                                if (sitzung.Anmeldeverfahren == "keine"
                                    && !_e.Erlaubt("None"))
                                    throw new PgException(
                                        "Der Server hat ohne Anmeldung zugelassen; " +
                                        $"Require Auth={_e.RequireAuth} verlangt " +
                                        "ein Verfahren.");
                                // Reaching Ok by any method other than SCRAM-SHA-256-PLUS,
                                // including without login at all, fails under Channel
                                // Binding=Require.
                                if (_e.ChannelBinding == PgChannelBinding.Require
                                    && sitzung.Anmeldeverfahren != "SCRAM-SHA-256-PLUS")
                                    throw OhneBindung(
                                        "der Server hat ohne Anmeldung zugelassen");
                                return;

                            case 3:  // CleartextPassword: eine p-Nachricht
                                leser.PruefeEnde();
                                // The binding and Require Auth checks come before Kennwort() so a
                                // refused method never reads or sends the password.
                                PruefeBindung("das Kennwort im Klartext");
                                PruefeErlaubt("Password", "Das Kennwort im Klartext");
                                // Plain text may cross an unencrypted connection only when SSL
                                // Mode is Disable and Require Auth names Password explicitly; a
                                // server answering N under Prefer or Allow therefore cannot draw
                                // the password out in plain text.
                                if (!leitung.Verschluesselt
                                    && (_e.SslMode != PgSslMode.Disable
                                        || !_e.AusdruecklichErlaubt("Password")))
                                    throw new PgException(
                                        "Der Server verlangt das Kennwort im Klartext über " +
                                        "eine unverschlüsselte Leitung; das geht nur mit " +
                                        "SSL Mode=Disable und Require Auth=Password.");
                                schreiber.Beginne(PgNachricht.PasswordMessage)
                                         .Text(Kennwort())
                                         .Ende();
                                stand = Stand.KennwortGesendet;
                                sitzung.Anmeldeverfahren = "Klartext";
                                await SendeAsync(leitung, schreiber)
                                    .ConfigureAwait(false);
                                break;

                            case 5:  // MD5Password: "md5" plus md5(hex(md5(Kennwort + Benutzer)) + Salt)
                                    {
                                        // Exactly four salt bytes; PruefeEnde then rejects any
                                        // trailing data.
                                        var salz = leser.Bytes(4).ToArray();
                                        leser.PruefeEnde();
                                        PruefeBindung("MD5");
                                        PruefeErlaubt("MD5", "MD5");
                                        schreiber.Beginne(PgNachricht.PasswordMessage)
                                                 .Text(Md5(Kennwort(), benutzer, salz))
                                                 .Ende();
                                        stand = Stand.KennwortGesendet;
                                        sitzung.Anmeldeverfahren = "MD5";
                                        await SendeAsync(leitung, schreiber)
                                            .ConfigureAwait(false);
                                        break;
                                    }

                            case 10:  // AuthenticationSASL: die Mechanismenliste
                                {
                                    scram = BeginneSasl(
                                        ref leser, leitung, sitzung, out var mechanismus);
                                    // The SASLInitialResponse carries the mechanism name
                                    // null-terminated and then the length of the first message as
                                    // Int32.
                                    var ersteNachricht = scram.ErsteNachricht();
                                    // SASLInitialResponse (protocol-auth.md §2): der
                                    // gewählte Name nullterminiert, Länge, erste Nachricht.
                                    schreiber.Beginne(PgNachricht.PasswordMessage)
                                             .Text(mechanismus)
                                             .Int32(ersteNachricht.Length)
                                             .Bytes(ersteNachricht)
                                             .Ende();
                                    stand = Stand.SaslBegonnen;
                                    await SendeAsync(leitung, schreiber)
                                        .ConfigureAwait(false);
                                    break;
                                }

                            case 11:  // AuthenticationSASLContinue: die Challenge
                                    {
                                        byte[] antwort;
                                        // Computing the proof may take time for a high iteration
                                        // count, hence its own deadline.
                                        using (var frist = Frist())
                                            antwort = scram.Antwort(leser.RestBytes(), frist.Token);
                                        schreiber.Beginne(PgNachricht.PasswordMessage)
                                                 .Bytes(antwort)
                                                 .Ende();
                                        stand = Stand.SaslWeiter;
                                        await SendeAsync(leitung, schreiber)
                                            .ConfigureAwait(false);
                                        break;
                                    }

                            case 12:  // AuthenticationSASLFinal: die Signatur des Servers
                                // PruefeSchluss is expected to throw on a wrong signature; only
                                // after it returns is the state advanced.
                                scram.PruefeSchluss(leser.RestBytes());
                                stand = Stand.SaslGeprueft;
                                // Der Gegenbeweis steht; es fehlt nur noch
                                // AuthenticationOk.
                                break;

                            default:
                                throw new PgException(
                                    $"Das Anmeldeverfahren {Verfahrensname(verfahren)} " +
                                    $"(Authentication {verfahren}) unterstützt der Treiber nicht.");
                        }
                        break;
                    }

                default:
                    throw PgFehler.Unlesbar(
                        $"unerwartete Nachricht '{(char)typ}' während der Anmeldung");
            }
        }
    }

    // Die Wahl des Anmeldeverfahrens: alle angebotenen Namen, gegen Require
    // Auth geprüft; danach SCRAM-SHA-256-PLUS, wenn Channel Binding nicht
    // Disable ist, der Server es anbietet und die Leitung mit Zertifikat
    // verschlüsselt ist, sonst SCRAM-SHA-256; ein Fehler bei Require ohne
    // Bindung (protocol-auth.md §2).
    private PgScram BeginneSasl(
        ref PgLeser leser,
        PgLeitung leitung,
        PgSitzung sitzung,
        out string mechanismus)
    {
        bool plus = false, einfach = false;
        var alle = new StringBuilder();
        for (int anzahl = 0; ; anzahl++)
        {
            // Counting starts at zero and checks before reading, so up to 65 names are accepted
            // before the cap triggers.
            if (anzahl > MechanismenDeckel)
                throw PgFehler.Unlesbar($"mehr als {MechanismenDeckel} SASL-Mechanismen");

            // An empty name ends the list; each name is capped at 256 bytes.
            var name = leser.Text(256);
            if (name.Length == 0)
                break;
            plus |= name == "SCRAM-SHA-256-PLUS";
            einfach |= name == "SCRAM-SHA-256";
            alle.Append(alle.Length > 0 ? ", " : "").Append(name);
        }
        leser.PruefeEnde();
        // An empty list means the server offered SASL but named nothing to choose.
        if (alle.Length == 0)
            throw PgFehler.Unlesbar("AuthenticationSASL ohne Mechanismus");

        // Require Auth is checked with the same name for both SCRAM variants.
        PruefeErlaubt("ScramSHA256", "SCRAM-SHA-256");

        // Gebunden wird nur über TLS mit bekanntem Serverzertifikat; ohne
        // Bindung bricht Channel Binding=Require ab.
        bool bindbar = _e.ChannelBinding != PgChannelBinding.Disable
                       && plus
                       && leitung.Verschluesselt
                       && leitung.ServerZertifikat != null;
        // This check runs before any password leaves the client, so Channel Binding=Require never
        // sends a secret over an unbound exchange.
        if (!bindbar && _e.ChannelBinding == PgChannelBinding.Require)
            throw OhneBindung(
                !leitung.Verschluesselt
                    ? "die Leitung ist nicht verschlüsselt"
                    : "der Server bietet kein SCRAM-SHA-256-PLUS an " +
                      $"(nur {alle})");
        // SCRAM-SHA-256 is the fallback only when the server lists it; a list holding only unknown
        // names fails here.
        if (!bindbar && !einfach)
            throw new PgException(
                $"Der Server bietet nur die SASL-Mechanismen {alle} an; " +
                "der Treiber kann SCRAM-SHA-256 und SCRAM-SHA-256-PLUS."
            );

        // The chosen name is recorded before the exchange so the check at Ok knows whether binding
        // took place.
        mechanismus = bindbar ? "SCRAM-SHA-256-PLUS" : "SCRAM-SHA-256";
        sitzung.Anmeldeverfahren = mechanismus;
        return new PgScram(
            Kennwort(),
            bindbar,
            leitung.Verschluesselt && _e.ChannelBinding != PgChannelBinding.Disable,
            leitung.ServerZertifikat,
            null,
            "*");
    }

    // Die Reihenfolge der Ablaufschritte: am Anfang jede Anfrage außer
    // Continue und Final, nach SASL nur Continue, danach nur Final, nach dem
    // Kennwort oder nach Final nur noch Ok. Ein Ok mitten in SCRAM kommt ohne
    // Signatur; jede andere Reihenfolge ist unlesbar.
    private static void PruefeFolge(Stand stand, int code)
    {
        // After KennwortGesendet or SaslGeprueft only code 0 passes; a second challenge after a
        // sent password is therefore refused rather than answered again.
        bool erlaubt = stand switch
        {
            Stand.Anfang => code is not (11 or 12),
            Stand.SaslBegonnen => code == 11,
            Stand.SaslWeiter => code == 12,
            _ => code == 0,
        };
        if (erlaubt)
            return;

        // An Ok arriving mid-SCRAM is reported as a missing signature rather than as an unreadable
        // order, because that is what it means for the client.
        if (code == 0 && stand is Stand.SaslBegonnen or Stand.SaslWeiter)
            throw OhneSignatur();
        string wo = stand switch
        {
            Stand.Anfang => "ohne vorheriges AuthenticationSASL",
            Stand.KennwortGesendet =>
                "nach dem gesendeten Kennwort; erwartet war nur noch AuthenticationOk",
            Stand.SaslBegonnen =>
                "nach AuthenticationSASL; erwartet war genau ein AuthenticationSASLContinue",
            Stand.SaslWeiter =>
                "nach AuthenticationSASLContinue; erwartet war genau ein AuthenticationSASLFinal",
            _ => "nach AuthenticationSASLFinal; erwartet war nur noch AuthenticationOk",
        };
        throw PgFehler.Unlesbar($"Authentication {code} ({Nachrichtname(code)}) {wo}");
    }

    // Der Server lässt zu, ohne seine Signatur zu schicken -- er hat nicht
    // bewiesen, dass er das Kennwort kennt.
    private static PgException OhneSignatur() =>
        new(
            "Die Anmeldung mit SCRAM-SHA-256 ist gescheitert: Der Server hat " +
            "zugelassen, ohne seine Signatur zu schicken; sie fehlt, er hat " +
            "nicht bewiesen, dass er das Kennwort kennt."
        );

    private static PgException OhneBindung(string grund) =>
        new(
            $"Channel Binding=Require verlangt SCRAM-SHA-256-PLUS über TLS, " +
            $"aber {grund}; das Kennwort wurde nicht gesendet.");

    private void PruefeBindung(string verfahren)
    {
        if (_e.ChannelBinding == PgChannelBinding.Require)
            throw OhneBindung($"der Server verlangt {verfahren}");
    }

    // Der Name der Anmeldearten für den Befund.
    private static string Nachrichtname(int code) => code switch
    {
        0 => "Ok",
        3 => "CleartextPassword",
        5 => "MD5Password",
        10 => "SASL",
        11 => "SASLContinue",
        12 => "SASLFinal",
        _ => Verfahrensname(code),
    };

    // Bis ReadyForQuery: BackendKeyData, ParameterStatus, dazwischen Notice
    // und NegotiateProtocolVersion; ein Fehler hier ist eine gescheiterte
    // Anmeldung.
    private async ValueTask BisBereitAsync(PgLeitung leitung, PgSitzung sitzung)
    {
        for (int anzahl = 0; ; anzahl++)
        {
            if (anzahl > NachrichtenDeckel)
                throw PgFehler.Unlesbar(
                    $"mehr als {NachrichtenDeckel} Nachrichten ohne ReadyForQuery");

            byte typ = await LiesAsync(leitung).ConfigureAwait(false);
            switch (typ)
            {
                // ParameterStatus, BackendKeyData and ReadyForQuery may come in any order before
                // Z; only Z ends the loop.
                case (byte)'S':
                    sitzung.LiesParameter(leitung.Inhalt);
                    break;

                case (byte)'K':
                    sitzung.LiesSchluessel(leitung.Inhalt);
                    break;

                case (byte)'Z':
                    // ReadyForQuery is the only way out; the transaction state it carries is
                    // stored in the session.
                    sitzung.LiesBereit(leitung.Inhalt);
                    return;

                case (byte)'E':
                    throw new PgException(
                        PgFelder.Lies(leitung.Inhalt, typ, _e.IncludeErrorDetail));

                case (byte)'N':
                    _melde(new PgNotice(
                        PgFelder.Lies(leitung.Inhalt, typ, _e.IncludeErrorDetail)));
                    break;

                case PgNachricht.NegotiateProtocolVersion:
                    LiesVerhandlung(leitung.Inhalt);
                    break;

                default:
                    throw PgFehler.Unlesbar(
                        $"unerwartete Nachricht '{(char)typ}' vor ReadyForQuery");
            }
        }
    }

    // NegotiateProtocolVersion: neueste Fassung und Zahl der nicht erkannten
    // Optionen, dann deren Namen.
    private static void LiesVerhandlung(ReadOnlySpan<byte> inhalt)
    {
        var leser = new PgLeser(inhalt, PgNachricht.NegotiateProtocolVersion);
        // Die neueste unterstützte Fassung wird übergangen.
        leser.Int32();
        // The count is bounded by the same cap as mechanisms; a negative or huge count is treated
        // as corrupt rather than allocated.
        int optionen = leser.Int32();
        if (optionen < 0 || optionen > MechanismenDeckel)
            throw PgFehler.Unlesbar($"NegotiateProtocolVersion mit {optionen} Optionen");
        for (int i = 0; i < optionen; i++)
            leser.Text(256);
        leser.PruefeEnde();
    }

    private void PruefeErlaubt(string name, string anzeige)
    {
        if (!_e.Erlaubt(name))
            throw new PgException(
                $"Der Server verlangt die Anmeldung mit {anzeige}; " +
                $"Require Auth={_e.RequireAuth} lässt sie nicht zu.");
    }

    private string Kennwort()
    {
        // An empty password is refused only when a method actually asks for one, so trust logins
        // work without it.
        if (_e.Password.Length <= 0)
            throw new PgException(
                "Der Server verlangt ein Kennwort, die Verbindungszeichenfolge " +
                "nennt keines (Password).");
        return _e.Password;
    }

    // Die vom Protokoll vorgegebene Antwort auf MD5Password.
    private static string Md5(string kennwort, string benutzer, byte[] salz)
    {
        // Example of the result shape: the inner hash is 32 lowercase hex chars, and the returned
        // string is "md5" plus 32 hex chars, 35 in all.
        var innen = Convert.ToHexStringLower(
            System.Security.Cryptography.MD5.HashData(
                Encoding.UTF8.GetBytes(kennwort + benutzer)));
        return "md5" + Convert.ToHexStringLower(
            System.Security.Cryptography.MD5.HashData(
                Encoding.ASCII.GetBytes(innen).Concat(salz).ToArray()));
    }

    // Der Name einer nicht unterstützten Anmeldeart, damit der Befund das
    // Verfahren nennt; die Nummern sind die von protocol-auth.md §2.
    private static string Verfahrensname(int code) => code switch
    {
        2 => "KerberosV5",
        6 => "SCMCredential",
        7 => "GSS",
        8 => "GSSContinue",
        9 => "SSPI",
        _ => $"Nummer {code}",
    };

    // Wo die Anmeldung steht, damit eine falsche Nachricht gemeldet wird.
    private enum Stand
    {
        /// <summary>
        /// Start state: any request except SASLContinue and SASLFinal is allowed.
        /// </summary>
        Anfang,
        KennwortGesendet,
        SaslBegonnen,
        SaslWeiter,
        /// <summary>
        /// Signature verified; only Ok may follow.
        /// </summary>
        SaslGeprueft,
    }
}
