using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Authentication;
using System.Security.Principal;
using System.Text;

using Wellavik.Data.Gemeinsam;

namespace Wellavik.Data.Tds.Protokoll;

/// <summary>Ein TDS-Anschluss: Leitung, Sitzung, laufende Antwort — und, bei MARS, die Zweige.</summary>
/// <remarks>Ohne MARS bleibt alles beim alten: ein Anschluss, ein Kanal. Mit MARS bedient der
/// Anschluss den Haupt-Kanal, und <see cref="NimmKanalAsync"/> stellt neue Zweige her, die bei
/// <see cref="GibKanal"/> wieder einsortiert werden.</remarks>
internal sealed class TdsAnschluss : IPoolleitung
{
    internal const int SspiRundenDeckel = 16;
    internal const int SspiTokenDeckel = 65535;

    internal const int ZugriffstokenDeckel = 64302;

    internal const int MaxFreieSitzungen = 8;

    private readonly Lock _kanalsperre = new();
    private readonly Stack<TdsKanal> _frei = new();
    private TdsKanal? _haupt;
    private int _ausgegeben;
    private bool _hauptUnruhig;

    public TdsAnschluss(TdsLeitung leitung, TdsSitzung sitzung, TdsAntwort antwort)
    {
        Leitung = leitung;
        Sitzung = sitzung;
        Antwort = antwort;
    }

    /// <summary>Die physische Leitung zum Server.</summary>
    public TdsLeitung Leitung { get; }

    /// <summary>Die Sitzung dieses Anschlusses.</summary>
    public TdsSitzung Sitzung { get; }

    /// <summary>Die Antwort des Haupt-Kanals.</summary>
    public TdsAntwort Antwort { get; }

    /// <summary>Der SMP-Strom bei MARS, sonst null.</summary>
    public TdsSmp? Smp { get; init; }

    /// <summary>Die Leitung des Haupt-Kanals im SMP-Strom bei MARS, sonst null.</summary>
    public TdsLeitung? HauptLeitung { get; init; }

    /// <summary>Ob der Anschluss mehrere Kanäle (MARS) trägt.</summary>
    public bool Mars => Smp is not null;

    /// <summary>Stellt den Anschluss her: Voranmeldung, (TLS im TDS-Strom,) Anmeldung, (MARS?).</summary>
    /// <remarks><para>Hat die Verbindungszeichenfolge einen Failover-Partner, so zielt der erste
    /// Anlauf auf den Hauptserver, bei einem weichenden Fehler (<see cref="WechselHilft"/>)
    /// auf den Partner — nur dies eine Mal. Den Partner benennt der Server selbst, mit der
    /// Anmeldebestätigung; er wird über <see cref="TdsFailover"/> gemerkt.</para>
    /// <para>Mit <paramref name="wiederanmeldung"/> — der Bestätigung, die ein früherer
    /// Anschluss desselben Pools zurücklegte — meldet der Re-Connect sich mit ihr wieder an
    /// (<see cref="TdsAnmeldung.Login7"/>).</para></remarks>
    public static async Task<TdsAnschluss> VerbindeAsync(TdsConnectionStringBuilder verb,
        int poolstand, Action<TdsError>? meldung, CancellationToken frist,
        TdsAnmeldeKontext? kontext = null, byte[]? wiederanmeldung = null)
    {
        kontext ??= TdsAnmeldeKontext.Standard;
        var quelle = verb.DataSource;
        var partner = TdsFailover.Partner(verb);
        // A partner that equals the data source, compared trimmed and ignoring case, counts as no
        // partner. There is then one attempt with the whole deadline and no fallback.
        if (partner is null || string.Equals(partner.Trim(), quelle.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return await VerbindeEinzelAsync(verb, quelle, true, poolstand, meldung, kontext, wiederanmeldung,
             frist).ConfigureAwait(false);
        }

        using var ersteFrist = CancellationTokenSource.CreateLinkedTokenSource(frist);
        // The linked source still stops on the caller's token. With ConnectTimeout=15 the primary
        // server gets 7.5 s. With 0 the first attempt gets no extra limit.
        if (verb.ConnectTimeout > 0)
        {
            // Die Hälfte der Connect-Spanne für den Hauptserver:
            ersteFrist.CancelAfter(TimeSpan.FromSeconds(verb.ConnectTimeout / 2d));
        }
        try
        {
            return await VerbindeEinzelAsync(verb, quelle, true, poolstand, meldung, kontext, wiederanmeldung,
             ersteFrist.Token).ConfigureAwait(false);
        }
        catch (Exception hauptfehler) when (!frist.IsCancellationRequested && WechselHilft(hauptfehler))
        {
            return await VerbindeEinzelAsync(verb, partner, false, poolstand, meldung, kontext, wiederanmeldung,
             frist).ConfigureAwait(false);
        }
    }

    /// <summary>Ob der Wechsel zum Partner den Fehler auffängt: ein Verbindungsfehler wohl;
    /// Ablehnungen der Anmeldung (18456/18488/18452/18451) nicht.</summary>
    private static bool WechselHilft(Exception fehler)
    {
        // && binds tighter than ||, so a TdsException switches when it is a connection error, or
        // when it has a server number above 0 that is not in KeinWechsel. Number 0 without the
        // connection flag does not switch, and exceptions of other types propagate unchanged.
        return fehler is TdsException tds
         ? tds.Verbindungsfehler || tds.Number > 0 && Array.IndexOf(KeinWechsel, tds.Number) < 0
         : fehler is OperationCanceledException or SocketException or IOException
          or AuthenticationException;
    }

    private static readonly int[] KeinWechsel = [18456, 18488, 18452, 18451];

    private static async Task<TdsAnschluss> VerbindeEinzelAsync(TdsConnectionStringBuilder verb,
        string datenquelle, bool istHaupt, int poolstand, Action<TdsError>? meldung,
        TdsAnmeldeKontext kontext, byte[]? wiederanmeldung, CancellationToken frist)
    {
        var pipe = TdsConnectionStringBuilder.Pipe(datenquelle);
        string rechner;
        int? port;
        string? instanz;
        if (pipe is { } p)
        {
            rechner = p.Rechner == "." ? "localhost" : p.Rechner; // „.“ ist in der Pipe-SPN unbekannt
            // A non-null port also skips the browser query below; the pipe path never connects by
            // this port.
            port = 1433; // der Name für die Session, nicht ein Verbindungsziel
            instanz = null;
        }
        else
        {
            (rechner, port, instanz) = TdsConnectionStringBuilder.Ziel(datenquelle);
        }
        var (weg, workflow) = TdsAnmeldeweg.Bestimme(verb, kontext);
        var foederiert = weg is TdsWeg.TokenImLogin or TdsWeg.TokenNachInfo;
        var strict = verb.Encrypt == TdsEncrypt.Strict;
        // Token sign-in forces encryption whatever Encrypt says.
        var verschluesseln = strict || verb.Encrypt == TdsEncrypt.Mandatory || foederiert;
        var zertFix = TdsZertifikat.LadeDer(verb.ServerCertificate);
        if (verb.HostNameInCertificate.Length > 0)
        {
            TdsZertifikat.PruefeName(verb.HostNameInCertificate);
        }

        // A pinned certificate is compared only when encryption is required.
        byte[]? erwartet = verschluesseln ? zertFix : null;
        var pruefname = verschluesseln && verb.HostNameInCertificate.Length > 0
         ? verb.HostNameInCertificate : null;
        // Strict checks the certificate even with TrustServerCertificate=true.
        var pruefen = strict || !verb.TrustServerCertificate;

        // 1. Die Leitung: ohne Port zuerst beim Browser fragen; dann TCP oder Pipe. Hat der Browser
        // schon die Adresse genannt, geht die Verbindung an sie.
        (IPAddress Ziel, int Port)? vomBrowser = null;
        if (port is null)
        {
            vomBrowser = await TdsBrowser.FrageAsync(rechner, instanz, BrowserFrist(verb.ConnectTimeout), frist)
             .ConfigureAwait(false);
            port = vomBrowser.Value.Port;
        }

        var leitung = pipe is { } pl
         ? await TdsLeitung.VerbindePipeAsync(pl.Rechner, pl.Name, frist).ConfigureAwait(false)
         : vomBrowser is { Ziel: { } ziel }
          ? await TdsLeitung.VerbindeAsync(ziel, port.Value, frist).ConfigureAwait(false)
          : await TdsLeitung.VerbindeAsync(rechner, port.Value, frist).ConfigureAwait(false);
        // „\\m\pipe\weg“ und „wirt,port“ — so die Zielzeile der Fehlermeldung
        var anzeige = pipe is { } pz ? $@"\\{pz.Rechner}\pipe\{pz.Name}" : $"{rechner},{port.Value}";
        ITdsSspi? sspi = null;
        TdsSmp? smp = null;
        // Any failure from here on disposes the SMP stream and the physical line. The SSPI context
        // is disposed in every case, because it serves only the handshake.
        try
        {
            var sitzung = new TdsSitzung
            {
                Meldung = meldung,
                Wiederherstellung = verb.ConnectRetryCount > 0 ? new() : null
            };
            if (strict)
            {
                // TLS vor der ersten TDS-Nachricht
                await leitung.StarteStrictTlsAsync(rechner, pruefen, erwartet, pruefname, frist).ConfigureAwait(false);
            }
            await leitung.SendeAsync(TdsMessageType.PreLogin, TdsAnmeldung.Voranmeldung(
                verschluesseln ? TdsAnmeldung.An : TdsAnmeldung.Aus, foederiert,
                verb.MultipleActiveResultSets), false, frist).ConfigureAwait(false);
            var voranmeldeAntwort = await leitung.GanzeAntwortAsync(4096, frist).ConfigureAwait(false);
            var vor = TdsAnmeldung.LiesVoranmeldungGanz(voranmeldeAntwort);
            var angebot = vor.Verschluesselung;
            sitzung.IstWellavikSql = vor.IstWellavikSql;
            if (strict)
            {
                // Der Kanal ist schon verschlüsselt.
                angebot = TdsAnmeldung.An;
            }
            else if (angebot == TdsAnmeldung.NichtUnterstuetzt) // keine Verschlüsselung angeboten
            {
                if (verschluesseln)
                {
                    // Ein Kanal ohne TLS geht hier nie (die Anmeldung trüge Kennwort und Token im Klartext).
                    throw new TdsException($"Der Server {anzeige} bietet keine Verschlüsselung an, die " +
                     "Verbindungszeichenfolge verlangt sie (Encrypt=true" + (foederiert && !strict && verb.Encrypt != TdsEncrypt.Mandatory
                         ? "; die Anmeldung mit Token verlangt sie immer" : string.Empty) + ").");
                }
            }
            else
            {
                if (verschluesseln && angebot == TdsAnmeldung.Aus)
                {
                    throw new TdsException($"Der Server {anzeige} bietet nur die Verschlüsselung der " +
                     "Anmeldung an, die Verbindungszeichenfolge verlangt Encrypt=true.");
                }
                // Mit TrustServerCertificate=true braucht das Zertifikat nicht zu passen.
                await leitung.StarteTlsAsync(rechner, pruefen & verschluesseln, erwartet, pruefname,
                 frist).ConfigureAwait(false);
            }
            // Verschlüsselt bleibt der Kanal nur, wo der Server Verschlüsselung zusagt (an oder verlangt).
            verschluesseln &= angebot is TdsAnmeldung.An or TdsAnmeldung.Pflicht;
            // A check counts only on an encrypted stream whose certificate was verified, or
            // matched against the pinned certificate.
            var geprueft = verschluesseln && (pruefen || erwartet is not null);

            // 2. Die Anmeldung
            byte[]? sspiTokenErstes = null;
            TdsFedAuthDaten? fed = null;
            var benutzer = string.Empty;
            var kennwort = string.Empty;
            switch (weg)
            {
                case TdsWeg.SqlKennwort:
                    benutzer = verb.UserID;
                    kennwort = verb.Password;
                    break;
                case TdsWeg.Windows:
                    // Der Dienstname (SPN) des Zieles; die SSPI-Fabrik kommt aus dem Anmeldekontext.
                    var spn = await TdsSspi.SpnAsync(rechner, port.Value, verb.ServerSpn,
                     kontext.FqdnAufloeser, frist).ConfigureAwait(false);
                    // A factory from the sign-in context takes priority over the built-in SSPI.
                    sspi = kontext.SspiFabrik is { } fabrik ? fabrik(spn) : new TdsSspi(spn);
                    sspiTokenErstes = sspi.Erstes();
                    if (sspiTokenErstes.Length > SspiTokenDeckel)
                    {
                        throw new TdsException("Das erste Token der Windows-Anmeldung ist grösser als " +
                         SspiTokenDeckel + " Byte.");
                    }
                    break;
                case TdsWeg.TokenImLogin:
                    // Option 1: der Token steht in der Anmeldung; Workflow 0
                    fed = new(1, 0,
                     vor.FedAuthErforderlich, Zugriffstoken(kontext.AccessToken), vor.Nonce);
                    break;
                case TdsWeg.TokenNachInfo:
                    // Option 2: der Token folgt nach FEDAUTHINFO
                    fed = new(2, workflow, vor.FedAuthErforderlich, null, null);
                    break;
            }
            // MARS only when both the connection string asks for it and the server's pre-login
            // reply allows it.
            var mars = verb.MultipleActiveResultSets && vor.Mars;
            await leitung.SendeAsync(TdsMessageType.Login7, TdsAnmeldung.Login7(rechner, benutzer,
                kennwort, verb.InitialCatalog, verb.ApplicationName, verb.PacketSize, sspiTokenErstes,
                fed, verb.ApplicationIntent == TdsApplicationIntent.ReadOnly,
                verb.SpaltenverschluesselungAn, sitzung.Wiederherstellung is null ? null :
                    wiederanmeldung ?? TdsWiederherstellung.ErsteAnmeldung),
             false, frist).ConfigureAwait(false);
            // Only the Login7 travels under TLS when just the login is encrypted. This must stay
            // after that send and before the first read of the reply.
            if (angebot == TdsAnmeldung.Aus)
            {
                leitung.TlsBeenden(); // ab hier sind die Bytes bloss
            }
            var antwort = new TdsAntwort(leitung, sitzung);
            antwort.Beginne();
            var runden = 0;
            var tokenGesendet = false;
            // Each round reads one whole reply. Errors come first, then LOGINACK, shown by a
            // non-empty server version, then an SSPI challenge or FEDAUTHINFO. Any other reply
            // ends the login.
            while (true)
            {
                await antwort.VerwerfeRestAsync(frist).ConfigureAwait(false);
                if (antwort.Fehler.Count > 0)
                {
                    throw new TdsException(antwort.Fehler.ToArray());
                }

                if (sitzung.ServerVersion.Length > 0)
                {
                    break; // LOGINACK
                }

                if (sspi is not null && antwort.Sspi is { } sspiTokenAnders)
                {
                    // At most SspiRundenDeckel challenge rounds after the first token, so a server
                    // that never finishes cannot keep the loop going.
                    if (++runden > SspiRundenDeckel)
                    {
                        throw new TdsException("Die Windows-Anmeldung hat nach " + SspiRundenDeckel +
                         " Runden kein Ende gefunden; der Server wird nicht weiter bedient.");
                    }
                    var antworttoken = sspi.Weiter(sspiTokenAnders);
                    if (antworttoken?.Length > SspiTokenDeckel)
                    {
                        throw new TdsException("Ein Token der Windows-Anmeldung ist grösser als " +
                         SspiTokenDeckel + " Byte.");
                    }
                    // An empty token is still sent while SSPI is not finished. Once finished, an
                    // empty token sends nothing; null (no answer needed) never does.
                    if (antworttoken is not null && (antworttoken.Length > 0 || !sspi.Fertig))
                    {
                        await leitung.SendeAsync(TdsNachricht.Sspi, antworttoken, false, frist).ConfigureAwait(false);
                    }
                    antwort.Beginne();
                    continue;
                }

                if (weg == TdsWeg.TokenNachInfo && antwort.FedAuthInfo is { } info)
                {
                    // FEDAUTHINFO is served only once per login.
                    if (tokenGesendet)
                    {
                        throw TdsFehler.Unlesbar("FEDAUTHINFO zum zweiten Mal");
                    }
                    var token = Zugriffstoken(await HoleTokenAsync(verb, datenquelle, kontext, info,
                     frist).ConfigureAwait(false));
                    await leitung.SendeAsync(TdsNachricht.FedAuth,
                     TdsAnmeldung.FedAuthToken(token, vor.Nonce), false, frist).ConfigureAwait(false);
                    tokenGesendet = true;
                    antwort.Beginne();
                    continue;
                }

                throw TdsFehler.Unlesbar("keine Anmeldebestätigung (LOGINACK)");
            }

            if (foederiert && !antwort.FeatureBestaetigt(2)) // FEDAUTH
            {
                throw new TdsException("Der Server hat die föderierte Anmeldung (FEDAUTH) in der " +
                 "Anmeldebestätigung nicht bestätigt.");
            }
            // Die Spaltenverschlüsselung gilt nur, wo der Server die Erweiterung bestätigt hat.
            sitzung.Spaltenverschluesselung =
                verb.SpaltenverschluesselungAn && antwort.FeatureBestaetigt(TdsSpaltenverschluesselung.Feature); // COLUMNENCRYPTION
            // Ohne bestätigte Wiederherstellung gibt es keinen Re-Connect mit der Sitzung.
            if (!antwort.FeatureBestaetigt(TdsWiederherstellung.Feature)) // SESSIONRECOVERY
            {
                sitzung.Wiederherstellung = null;
            }

            sitzung.ServerProzessId = leitung.LetzterSpid;
            sitzung.MerkeAnfang(); // nach jeder bestätigten Anmeldung von neuem

            // Den vom Hauptserver gemeldeten Partner merken.
            if (istHaupt && sitzung.FailoverPartner is { } gemeldet)
            {
                TdsFailover.Merke(verb, gemeldet, geprueft);
            }

            TdsLeitung? nebenleitung = null;
            if (mars)
            {
                // The SMP stream runs over the physical stream, or over the hook's wrapper of it,
                // and gets the line's Dispose as its close action. The main channel becomes the
                // first SMP session, and the reply reader is rebuilt on it. Leitung stays the
                // physical line.
                smp = new(kontext.SmpStromHaken?.Invoke(leitung.Strom) ?? leitung.Strom, leitung.Paketgroesse,
                 leitung.Dispose);
                nebenleitung = new(await smp.OeffneAsync(frist).ConfigureAwait(false))
                {
                    Paketgroesse = leitung.Paketgroesse
                };
                smp.Starte();
                antwort = new(nebenleitung, sitzung);
            }

            var ergebnis = new TdsAnschluss(leitung, sitzung, antwort)
            {
                Poolstand = poolstand,
                VerbundenMit = datenquelle,
                Smp = smp,
                HauptLeitung = nebenleitung
            };
            // Under MARS the main channel starts out as a free channel.
            ergebnis.StarteKanaele();
            return ergebnis;
        }
        catch
        {
            smp?.Dispose();
            leitung.Dispose();
            throw;
        }
        finally
        {
            sspi?.Dispose();
        }
    }

    private static async Task<string> HoleTokenAsync(TdsConnectionStringBuilder verb, string datenquelle,
        TdsAnmeldeKontext kontext, TdsFedAuthInfo info, CancellationToken frist)
    {
        if (string.IsNullOrEmpty(info.StsUrl) || string.IsNullOrEmpty(info.Spn))
        {
            throw new TdsException("Der Server hat Autorität und Ressource für den Token nicht genannt " +
             "(FEDAUTHINFO ohne STSURL oder SPN).");
        }
        TdsAuthenticationToken token;
        if (kontext.AccessTokenCallback is { } callback)
        {
            // ServerName is the data source actually reached, which is the partner's name when
            // failing over.
            token = await callback(new()
            {
                Resource = info.Spn,
                Authority = info.StsUrl,
                ServerName = datenquelle,
                DatabaseName = verb.InitialCatalog,
                UserId = verb.UserID,
                Authentication = verb.AuthenticationMethod,
                ConnectionTimeout = verb.ConnectTimeout
            }, frist).ConfigureAwait(false)
             ?? throw new TdsException("Der AccessTokenCallback hat keinen Token geliefert.");
        }
        else
        {
            var entra = kontext.Entra ?? new();
            using var entraFrist = CancellationTokenSource.CreateLinkedTokenSource(frist);
            // When ConnectTimeout is 0, fetching the token stops after
            // EntraFristOhneConnectTimeout (30 s by default). The device code flow waits for the
            // user and runs on the caller's token only.
            if (verb.ConnectTimeout == 0 && verb.AuthenticationMethod != TdsAuthentication.ActiveDirectoryDeviceCodeFlow)
            {
                entraFrist.CancelAfter(EntraFristOhneConnectTimeout);
            }
            token = verb.AuthenticationMethod switch
            {
                TdsAuthentication.ActiveDirectoryServicePrincipal =>
                 await entra.DienstprinzipalAsync(info.StsUrl, info.Spn, verb.UserID, verb.Password,
                  entraFrist.Token).ConfigureAwait(false),
                TdsAuthentication.ActiveDirectoryPassword =>
                 await entra.KennwortAsync(info.StsUrl, info.Spn, verb.UserID, verb.Password,
                  entraFrist.Token).ConfigureAwait(false),
                // Ohne DeviceCodeCallback geht der Hinweis auf die Konsole
                TdsAuthentication.ActiveDirectoryDeviceCodeFlow =>
                 await entra.GeraetecodeAsync(info.StsUrl, info.Spn,
                  kontext.DeviceCodeCallback ?? KonsolenHinweis, frist).ConfigureAwait(false),
                _ => throw new NotSupportedException("Authentication=" + verb.Authentication +
                 " braucht einen AccessTokenCallback.")
            };
        }
        return token.AccessToken;
    }

    /// <summary>Der Gerätecode-Hinweis auf der Konsole, wo kein Callback gesetzt ist.</summary>
    private static Task KonsolenHinweis(TdsDeviceCodeInfo info, CancellationToken abbruch)
    {
        Console.WriteLine(info.Message);
        return Task.CompletedTask;
    }

    /// <summary>Der Zugriffstoken als UTF-16 LE.</summary>
    private static byte[] Zugriffstoken(string token)
    {
        if (token.Length == 0)
        {
            throw new TdsException("Der Zugriffstoken ist leer.");
        }
        // The limit counts characters. In UTF-16 LE, 64302 characters become 128604 bytes.
        if (token.Length > ZugriffstokenDeckel)
        {
            throw new TdsException("Der Zugriffstoken ist länger als " + ZugriffstokenDeckel + " Zeichen.");
        }
        return Encoding.Unicode.GetBytes(token);
    }

    /// <summary>Die Frist des Token-Abrufs, wo die Verbindungszeichenfolge keine Connect-Frist
    /// nennt (nicht für den Gerätecode).</summary>
    internal static TimeSpan EntraFristOhneConnectTimeout
    {
        // Stored as ticks in a long so that Volatile can read and write it whole from any thread.
        get => TimeSpan.FromTicks(Volatile.Read(ref _entraFristTicks));
        set => Volatile.Write(ref _entraFristTicks, value.Ticks);
    }

    private static long _entraFristTicks = TimeSpan.FromSeconds(30).Ticks;

    /// <summary>Die Frist der Browser-Anfrage: die Hälfte der Connect-Spanne, ohne sie 15 s.</summary>
    private static TimeSpan BrowserFrist(int connectTimeout) =>
     TimeSpan.FromSeconds(connectTimeout > 0 ? connectTimeout / 2d : 15);

    /// <summary>Gibt einen Kanal aus (MARS: einen freien oder einen neuen Zweig); ohne MARS gibt's
    /// den Haupt-Kanal.</summary>
    public async ValueTask<TdsKanal> NimmKanalAsync(CancellationToken abbruch)
    {
        var smp = Smp;
        if (smp is null)
        {
            return Haupt; // ohne MARS bleibt's beim einen Kanal
        }

        using (_kanalsperre.EnterScope())
        {
            // Free channels are popped until a quiet one is found. A main channel that is not
            // quiet is only marked, which keeps Ruhig false for the rest of this connection. Other
            // channels that are not quiet are closed.
            while (_frei.TryPop(out var ledig))
            {
                if (ledig.Leitung.Ruhig)
                {
                    _ausgegeben++;
                    return ledig;
                }
                if (ledig == Haupt)
                {
                    _hauptUnruhig = true;
                }
                else
                {
                    ledig.Leitung.Dispose(); // gerissen/offen — nicht weiterreichen, nicht stehenlassen
                }
            }
            // Counted under the lock before the await, so Ruhig sees the channel as out while its
            // session is still opening. The catch below undoes the count if opening fails.
            _ausgegeben++;
        }

        try
        {
            var leitung = new TdsLeitung(await smp.OeffneAsync(abbruch).ConfigureAwait(false))
            {
                Paketgroesse = Haupt.Leitung.Paketgroesse
            };
            // Every branch shares the one session of this connection.
            return new TdsKanal(this, leitung, new(leitung, Sitzung));
        }
        catch
        {
            using (_kanalsperre.EnterScope())
            {
                _ausgegeben--;
            }
            throw;
        }
    }

    /// <summary>Gibt einen fertigen Kanal zurück;
    /// false heisst: der Haupt-Kanal ist nicht mehr ruhig, der Anschluss taugt nicht mehr.</summary>
    public bool GibKanal(TdsKanal kanal)
    {
        // Without MARS nothing is counted, so the return is always true.
        if (!Mars)
        {
            return true;
        }
        bool ruhig = kanal.Leitung.Ruhig;
        using (_kanalsperre.EnterScope())
        {
            _ausgegeben--;
            // The quiet main channel always goes back to the free stack. Other branches go back
            // only while fewer than MaxFreieSitzungen are free; the rest are closed.
            if (ruhig && (kanal == Haupt || _frei.Count < MaxFreieSitzungen))
            {
                _frei.Push(kanal);
                return true;
            }
        }
        // Only a main channel that is not quiet returns false; it is not closed here.
        if (kanal == Haupt)
        {
            return false;
        }
        kanal.Leitung.Dispose();
        return true;
    }

    // --- IPoolleitung ----------------------------------------------------------------------------

    /// <summary>Der Haupt-Kanal.</summary>
    public TdsKanal Haupt => _haupt ?? (_haupt = new TdsKanal(this, HauptLeitung ?? Leitung, Antwort));

    /// <summary>Legt unter MARS den Haupt-Kanal unter die freien Kanäle.</summary>
    internal void StarteKanaele()
    {
        if (Mars)
        {
            using (_kanalsperre.EnterScope())
            {
                _frei.Push(Haupt);
            }
        }
    }

    /// <summary>Ob der Anschluss ruhig ist: ohne MARS die Leitung; unter MARS zählen auch die
    /// ausgegebenen Kanäle, der SMP-Strom und die freien Kanäle.</summary>
    public bool Ruhig
    {
        get
        {
            var smp = Smp;
            if (smp is null)
            {
                return Leitung.Ruhig;
            }
            using (_kanalsperre.EnterScope())
            {
                // Under MARS the connection is quiet only when no channel is out, the main channel
                // was never found busy, the SMP stream is usable, and every free channel is quiet.
                if (_ausgegeben != 0 || _hauptUnruhig || !smp.Brauchbar)
                {
                    return false;
                }
                foreach (var kanal in _frei)
                {
                    if (!kanal.Leitung.Ruhig)
                    {
                        return false;
                    }
                }
                return true;
            }
        }
    }

    /// <summary>Ob der Anschluss abgebrochen ist: ohne MARS die Leitung, unter MARS der SMP-Strom.</summary>
    public bool Abgebrochen =>
     Smp is { } smp ? !smp.Brauchbar : !Leitung.Ruhig;

    /// <summary>Der Zeitpunkt der Herstellung (TickCount64).</summary>
    public long Geboren { get; } = Environment.TickCount64;

    /// <summary>Der Zeitpunkt der letzten Nutzung, vom Pool gesetzt.</summary>
    public long LetzteNutzung { get; set; }

    /// <summary>Der Stand des Pools bei der Herstellung.</summary>
    public int Poolstand { get; init; }

    /// <inheritdoc />
    void IPoolleitung.Zuruecksetzen()
    {
        Sitzung.Zurueckgeben();
    }

    /// <summary>Mit welcher Datenquelle der Anschluss verbunden wurde.</summary>
    public string VerbundenMit { get; init; } = string.Empty;

    public void Dispose()
    {
        // The SMP stream is closed before the physical line it runs over.
        Smp?.Dispose();
        Leitung.Dispose();
    }
}

/// <summary>Die Angaben für den Token-Abruf, wie sie der Server im FEDAUTHINFO nennt.</summary>
/// <param name="StsUrl">Die Autorität, gegen die der Token geholt wird.</param>
/// <param name="Spn">Der Dienstprinzipalsname des Zieles — die Ressource des Tokens.</param>
internal sealed record TdsFedAuthInfo(string StsUrl, string Spn);

/// <summary>Eine Ausgabe der gespeicherten Prozedur.</summary>
internal sealed record TdsAusgabe(int Stelle, string Name, object? Wert);
