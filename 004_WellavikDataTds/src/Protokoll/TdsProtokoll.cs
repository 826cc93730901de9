/*
 * Two helpers for the TDS client live here. TdsCursor reads little-endian values from a borrowed
 * byte span; a read past the end sets Fehlt and quietly yields empty or zero, so a parser can run
 * to the end and check truncation once. TdsEntra fetches OAuth tokens from Entra ID for three
 * flows: service principal, password and device code. Each flow first builds its address with
 * Endpunkt and its scope with Bereich, both of which throw on values they reject. It then posts a
 * form through PostAsync, which caps the response size and parses it as JSON, and turns the reply
 * into a token or an exception with Token or Abgelehnt.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using Wellavik.Data.Gemeinsam;

namespace Wellavik.Data.Tds.Protokoll;

// Lesezeiger über einer Bytefolge (Little Endian). Reicht ein Abruf über das Ende, ist Fehlt gesetzt,
// und alle weiteren Abrufe liefern Leeres bzw. 0.
internal ref struct TdsCursor
{
    /// <summary>
    /// The cursor only borrows the caller's memory, so it cannot outlive that span. Teil and Plp
    /// slice it, and slicing a span copies nothing.
    /// </summary>
    private readonly ReadOnlySpan<byte> _daten;
    public int Stelle { get; private set; }   // bisher gelesene Bytes
    public bool Fehlt { get; private set; }   // mindestens ein Abruf reichte über das Ende; ab da liefern alle Abrufe nichts

    public TdsCursor(ReadOnlySpan<byte> daten)
    {
        _daten = daten;
    }

    public readonly int Rest => _daten.Length - Stelle;

    // die ganze Folge
    public readonly ReadOnlySpan<byte> Daten => _daten;

    // Die nächsten anzahl Bytes; leer, wenn nicht genug kommen
    public ReadOnlySpan<byte> Bytes(int anzahl)
    {
        // Once Fehlt is set, reads return empty without moving Stelle. A truncated buffer then
        // yields a run of zeros rather than values read from the wrong position.
        if (Fehlt)
            return default;
        // A negative length throws only while the data is still intact; after a shortfall, the
        // Fehlt check above returns first.
        if (anzahl < 0)
            throw TdsFehler.Unlesbar("negative Länge");
        // Comparing with the bytes left avoids overflowing Stelle + anzahl. Example: with 10 bytes
        // and Stelle at 8, asking for 3 gives 3 > 2, so Fehlt is set and Stelle stays at 8.
        if (anzahl > _daten.Length - Stelle)
        {
            Fehlt = true;
            return default;
        }
        var teil = _daten.Slice(Stelle, anzahl);
        Stelle += anzahl;
        return teil;
    }

    /// <summary>
    /// Skipping still sets Fehlt on an overrun, exactly like a read.
    /// </summary>
    public void Weiter(int anzahl) => Bytes(anzahl);                  // überspringen

    // Die nächsten anzahl Bytes als eigener Zeiger
    public TdsCursor Teil(int anzahl) => new(Bytes(anzahl));

    /// <summary>
    /// Each of these reads a fixed size above zero, so an empty span can only mean a shortfall, and
    /// 0 is returned in that case.
    /// </summary>
    public byte Byte() => Bytes(1) is { IsEmpty: false } bytes ? bytes[0] : (byte)0;
    public ushort U16() => Bytes(2) is { IsEmpty: false } bytes ? BinaryPrimitives.ReadUInt16LittleEndian(bytes) : (ushort)0;
    public int I32() => Bytes(4) is { IsEmpty: false } bytes ? BinaryPrimitives.ReadInt32LittleEndian(bytes) : 0;
    public long I64() => Bytes(8) is { IsEmpty: false } bytes ? BinaryPrimitives.ReadInt64LittleEndian(bytes) : 0;
    public ulong U64() => Bytes(8) is { IsEmpty: false } bytes ? BinaryPrimitives.ReadUInt64LittleEndian(bytes) : 0;

    // Vier-Byte-Länge als vorzeichenbehaftete Zahl; negativ ist unlesbar
    public int I32Laenge()
    {
        // After a shortfall, I32 gives 0 and Fehlt is true, so nothing throws here. Math.Max keeps
        // the result at zero or above either way.
        var wert = I32();
        if (!Fehlt && wert < 0)
            throw TdsFehler.Unlesbar("negative Länge");
        return Math.Max(wert, 0);
    }

    /// <summary>
    /// The character count is doubled to get UTF-16 bytes. A count of 0 reads an empty span and
    /// returns string.Empty, and a negative count throws inside Bytes.
    /// </summary>
    public string Unicode(int zeichen) => Bytes(zeichen * 2) is { IsEmpty: false } bytes ? Encoding.Unicode.GetString(bytes) : string.Empty;

    // PLP-Wert ([MS-TDS] 2.2.5.2.3): 8 Byte Gesamtlänge, dann Stücke mit 4-Byte-Länge bis zu einem Stück der Länge 0.
    // PLP_NULL (Gesamtlänge ulong.MaxValue) und abgeschnittene Werte ergeben null.
    public byte[]? Plp()
    {
        // The 8-byte total is only tested for PLP_NULL. The array size comes from adding up the
        // chunk lengths that follow.
        var gesamt = U64();
        if (Fehlt || gesamt == ulong.MaxValue)
            return null;      // PLP_NULL oder abgeschnitten
        // anfang marks the first chunk header, so the second pass reads back exactly the range the
        // first pass checked, zero terminator included.
        var anfang = Stelle;
        var summe = 0;
        // Example: chunks of 3 and 2 bytes, then 0, take 4+3+4+2+4 = 17 bytes and give summe 5. If
        // a length read falls short, it returns 0 with Fehlt set, which ends the loop.
        for (var laenge = I32Laenge(); laenge > 0 && !Fehlt; laenge = I32Laenge())
        {
            Weiter(laenge);
            summe += laenge;
        }
        if (Fehlt)
            return null;      // abgeschnitten
        // The first pass only measures, so the result array can be allocated once at its exact
        // size; the second pass copies 3 bytes to offset 0 and 2 bytes to offset 3.
        var bytes = new byte[summe];
        var ziel = 0;
        // This range has already been walked without a shortfall, so the second cursor cannot run
        // out.
        var zweiterLauf = new TdsCursor(_daten[anfang..Stelle]);
        for (var laenge = zweiterLauf.I32Laenge(); laenge > 0; laenge = zweiterLauf.I32Laenge())
        {
            zweiterLauf.Bytes(laenge).CopyTo(bytes.AsSpan(ziel));
            ziel += laenge;
        }
        return bytes;
    }

    // Prüft eine Bedingung; eine schon abgeschnittene Folge wirft nicht
    public readonly void Pruefe(bool gut, string grund)
    {
        // A check on truncated data is skipped, so missing bytes are not reported as a format
        // error caused by the zeros read after the shortfall.
        if (!Fehlt && !gut)
            throw TdsFehler.Unlesbar(grund);
    }
}

// Token-Abruf bei Entra ID (OAuth 2.0) für die Anmeldung bei Azure SQL: Dienstprinzipal, Kennwort und Gerätecode.
internal sealed class TdsEntra
{
    /// <summary>
    /// Sent as client_id in the password and device-code flows; the service-principal flow sends
    /// the caller's ID instead.
    /// </summary>
    public const string ClientId = "00000000-0000-0000-0000-000000000000";   // öffentliche Client-Anwendung
    private const string GeraeteGrant = "urn:ietf:params:oauth:grant-type:device_code";
    /// <summary>
    /// PostAsync rents its buffer one byte larger than this cap.
    /// </summary>
    private const int AntwortDeckel = 1024 * 1024;          // grösste angenommene Token-Antwort
    /// <summary>
    /// Limits polling independently of expires_in: with the smallest interval of 1 second and the
    /// largest lifetime of 3600 seconds, up to 3600 polls would otherwise be possible.
    /// </summary>
    private const int MaxAbfragen = 400;                     // höchstens so viele Abfragen beim Gerätecode

    /// <summary>
    /// This class never disposes the client, so a client passed in stays owned by whoever created
    /// it.
    /// </summary>
    private readonly HttpClient _http;

    // Anmeldeserver von Entra ID, an die Geheimnisse geschickt werden dürfen
    private static readonly string[] ErlaubteRechner = ["login.windows.net", "login.microsoftonline.com", "login.microsoftonline.us", "login.chinacloudapi.cn",
                                                   "login.partner.microsoftonline.cn", "login.microsoftonline.de", "sts.windows.net"];
    /// <summary>
    /// ErlaubteRessource accepts a host that equals one of these names or is a subdomain of one.
    /// </summary>
    private static readonly string[] ErlaubteRessourcen = ["database.windows.net", "database.usgovcloudapi.net", "database.chinacloudapi.cn", "database.cloudapi.de",
                                                     "fabric.microsoft.com"];   // Azure SQL in den souveränen Wolken und Fabric

    // erlaubte Zeichen im Mandanten-Segment der STSURL
    private static readonly SearchValues<char> MandantZeichen = SearchValues.Create(
        "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789.-_");

    // gemeinsamer HttpClient ohne Umleitungen und ohne eigene Frist
    private static readonly Lazy<HttpClient> Gemeinsam = new(() => new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan });

    /// <summary>
    /// The shared client is created on first use and then serves every instance built with this
    /// constructor.
    /// </summary>
    public TdsEntra() : this(Gemeinsam.Value)
    { }

    // Wartet zwischen den Abfragen beim Gerätecode (austauschbar).
    public Func<TimeSpan, CancellationToken, Task> Warte { get; init; } = (dauer, abbruch) => Task.Delay(dauer, abbruch);

    public TdsEntra(HttpClient http)
    {
        _http = http;
    }

    // Ersetzt den Anmeldeserver; die STSURL liefert dann nur noch den Mandanten.
    public Uri? Basis { get; init; }

    // Dienstprinzipal: Client-ID und Secret (client_credentials).
    public async Task<TdsAuthenticationToken> DienstprinzipalAsync(string stsUrl, string spn, string clientId, string secret, CancellationToken abbruch)
    {
        // Endpunkt and Bereich run while the arguments are evaluated, before PostAsync, so a
        // rejected host or SPN throws before the secret leaves the process.
        using var antwort = await PostAsync(Endpunkt(stsUrl, "token"), new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials",
            ["client_id"] = clientId,
            ["client_secret"] = secret,
            ["scope"] = Bereich(spn),
        }, abbruch).ConfigureAwait(false);
        // Token throws for any status other than 200.
        return Token(antwort);
    }

    // Benutzername und Kennwort (password grant).
    public async Task<TdsAuthenticationToken> KennwortAsync(string stsUrl, string spn, string benutzer, string kennwort, CancellationToken abbruch)
    {
        using var antwort = await PostAsync(Endpunkt(stsUrl, "token"), new Dictionary<string, string>
        {
            ["grant_type"] = "password",
            ["client_id"] = ClientId,
            ["username"] = benutzer,
            ["password"] = kennwort,
            ["scope"] = Bereich(spn),
        }, abbruch).ConfigureAwait(false);
        return Token(antwort);
    }

    // Gerätecode (RFC 8628): Code anzeigen, dann abfragen, bis der Benutzer sich angemeldet hat,
    // die Anmeldung abgelehnt wird oder die Frist abläuft.
    public async Task<TdsAuthenticationToken> GeraetecodeAsync(string stsUrl, string spn, Func<TdsDeviceCodeInfo, CancellationToken, Task> anzeige, CancellationToken abbruch)
    {
        // Computed once and reused for every poll.
        var tokenAdresse = Endpunkt(stsUrl, "token");
        using var codeAntwort = await PostAsync(Endpunkt(stsUrl, "devicecode"), new Dictionary<string, string>
        {
            ["client_id"] = ClientId,
            ["scope"] = Bereich(spn),
        }, abbruch).ConfigureAwait(false);

        // This reply carries a device code, not an access_token, so its status is checked here
        // instead of going through Token.
        if (codeAntwort.Status != HttpStatusCode.OK)
            throw Abgelehnt(codeAntwort);

        var wurzel = codeAntwort.Json.RootElement;
        var geraet = Text(wurzel, "device_code");
        var benutzerCode = Text(wurzel, "user_code");
        var pruefAdresse = Text(wurzel, "verification_uri");
        // The server's message is preferred, cut to its first line and at most 300 characters;
        // otherwise one is built from the address and the code.
        var hinweis = wurzel.TryGetProperty("message", out var meldung) && meldung.ValueKind == JsonValueKind.String
            ? Kuerze(meldung.GetString()!) : $"{pruefAdresse}: {benutzerCode}";
        // Example: expires_in 10 becomes 30, a missing value becomes 900, and interval 0 becomes
        // 1.
        var laeuftAb = Math.Clamp(Zahl(wurzel, "expires_in", 900), 30, 3600);   // Gültigkeit des Codes in Sekunden
        var intervall = Math.Clamp(Zahl(wurzel, "interval", 5), 1, 60);         // Abstand der Abfragen in Sekunden

        if (geraet.Length == 0 || benutzerCode.Length == 0 || !pruefAdresse.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            throw new TdsException("Entra ID hat keinen brauchbaren Gerätecode genannt (device_code, user_code oder verification_uri fehlen oder die Adresse ist nicht https).");

        // The display callback is awaited before polling starts. ExpiresOn uses the clamped
        // lifetime.
        await anzeige(new TdsDeviceCodeInfo
        {
            UserCode = benutzerCode,
            VerificationUrl = pruefAdresse,
            Message = hinweis,
            ExpiresOn = DateTimeOffset.UtcNow.AddSeconds(laeuftAb),
        }, abbruch).ConfigureAwait(false);

        // vergangen adds up only the planned waits, not the time spent on HTTP calls. With a
        // lifetime of 900 and an interval of 5, at most 180 polls run; after a slow_down the
        // interval is larger, so fewer polls fit.
        var vergangen = 0;
        for (var i = 0; i < MaxAbfragen && vergangen + intervall <= laeuftAb; i++)
        {
            vergangen += intervall;
            await Warte(TimeSpan.FromSeconds(intervall), abbruch).ConfigureAwait(false);
            using var antwort = await PostAsync(tokenAdresse, new Dictionary<string, string>
            {
                ["grant_type"] = GeraeteGrant,
                ["client_id"] = ClientId,
                ["device_code"] = geraet,
            }, abbruch).ConfigureAwait(false);
            if (antwort.Status == HttpStatusCode.OK)
                return Token(antwort);

            // The error code is read only from an object root. Any other body gives an empty code
            // and ends in Abgelehnt.
            var fehler = antwort.Json.RootElement.ValueKind == JsonValueKind.Object
                ? Text(antwort.Json.RootElement, "error") : string.Empty;
            if (fehler == "authorization_pending")
                continue;                               // noch nicht angemeldet: weiter abfragen
            if (fehler == "slow_down")
            {
                // Example: 5 becomes 10, and the interval never exceeds 60.
                intervall = Math.Min(intervall + 5, 60);  // RFC 8628, 3.5: Abstand um 5 Sekunden verlängern
                continue;
            }
            throw Abgelehnt(antwort);                   // authorization_declined, expired_token, …
        }
        // Reached when either the poll limit or the code's lifetime runs out before a token
        // arrives.
        throw new TdsException("Die Anmeldung mit Gerätecode ist abgelaufen: der Benutzer hat sich nicht rechtzeitig angemeldet.");
    }

    // Token- oder Gerätecode-Endpunkt zum Mandanten aus der STSURL; nur bekannte Anmeldeserver über https,
    // ausser Basis ist gesetzt.
    internal Uri Endpunkt(string stsUrl, string endpunkt)
    {
        // Only an absolute address is accepted; one with user info or a query string is refused.
        if (!Uri.TryCreate(stsUrl, UriKind.Absolute, out var sts) || sts.UserInfo.Length > 0 || sts.Query.Length > 0)
            throw new TdsException("Der Server nennt keine brauchbare Adresse für die Anmeldung bei Entra ID (STSURL).");
        // The tenant is the first path segment: from a path like /mytenant/extra only mytenant is
        // kept. The allowed characters keep it from adding path parts.
        var segmente = sts.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var mandant = segmente.Length > 0 ? segmente[0] : string.Empty;
        if (mandant.Length is > 256 or 0 || mandant.AsSpan().ContainsAnyExcept(MandantZeichen))
            throw new TdsException("Die STSURL des Servers nennt keinen gültigen Mandanten.");
        // Example: /mytenant/oauth2/v2.0/token.
        var pfad = "/" + mandant + "/oauth2/v2.0/" + endpunkt;
        // With Basis set, the scheme and host checks are skipped and only the tenant comes from
        // the STSURL. The leading slash replaces whatever path Basis has.
        if (Basis != null)
            return new Uri(Basis, pfad);
        if (sts.Scheme != Uri.UriSchemeHttps || !Array.Exists(ErlaubteRechner, r => r.Equals(sts.Host, StringComparison.OrdinalIgnoreCase)))
            throw new TdsException($"Die STSURL des Servers zeigt auf {sts.Host}, keinen bekannten Anmeldeserver von Entra ID über https; das Secret wird dorthin nicht geschickt.");
        // Built only from scheme, host and port, so nothing else from the STSURL is carried over.
        // A port of -1 means the default https port.
        return new UriBuilder(Uri.UriSchemeHttps, sts.Host, sts.IsDefaultPort ? -1 : sts.Port, pfad).Uri;
    }

    // Scope aus dem SPN des Servers: nur https-Adressen erlaubter Azure-SQL-Ressourcen.
    internal static string Bereich(string spn)
    {
        if (spn.Length is > 512            // Länge begrenzt
            || spn.AsSpan().ContainsAnyInRange('\0', ' ')              // Leer- und Steuerzeichen
            || spn.AsSpan().ContainsAnyInRange('\u007F', '\u009F')      // weitere Steuerzeichen
            || !Uri.TryCreate(spn, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || uri.UserInfo.Length > 0
            || !ErlaubteRessource(uri.Host))
            throw new TdsException("Der Server nennt keinen brauchbaren Dienstnamen (SPN) für den Token: erwartet wird eine https-Adresse eines Azure-SQL-Dienstes (database.windows.net und die souveränen Entsprechungen, Fabric) ohne Leer- und Steuerzeichen; für andere Ressourcen holt nur der AccessTokenCallback einen Token.");
        return spn.EndsWith('/') ? spn + ".default" : spn + "/.default";
    }

    private static bool ErlaubteRessource(string host)
    {
        // The suffix includes the leading dot, so srv.database.windows.net matches while
        // xdatabase.windows.net does not.
        foreach (var ressource in ErlaubteRessourcen)
            if (host.Equals(ressource, StringComparison.OrdinalIgnoreCase)
                || host.EndsWith("." + ressource, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    // POST als Formular; die Antwort darf höchstens AntwortDeckel Bytes gross sein und muss JSON sein.
    private async Task<Antwort> PostAsync(Uri adresse, Dictionary<string, string> felder, CancellationToken abbruch)
    {
        using var anfrage = new HttpRequestMessage(HttpMethod.Post, adresse) { Content = new FormUrlEncodedContent(felder) };
        anfrage.Headers.TryAddWithoutValidation("Accept", "application/json");
        HttpResponseMessage antwort;
        try
        {
            // Only the headers are awaited here, so the body is read solely through the capped
            // reader below. Only HttpRequestException is wrapped; cancellation passes through
            // unchanged.
            antwort = await _http.SendAsync(anfrage, HttpCompletionOption.ResponseHeadersRead, abbruch).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new TdsException($"Der Token-Abruf bei {adresse.Host} ist gescheitert ({ex.HttpRequestError}).", ex);
        }
        using (antwort)
        {
            await using var strom = await antwort.Content.ReadAsStreamAsync(abbruch).ConfigureAwait(false);
            var puffer = ArrayPool<byte>.Shared.Rent(AntwortDeckel + 1);
            try
            {
                var stand = await Deckel.LiesGedeckeltAsync(strom, puffer, AntwortDeckel, abbruch).ConfigureAwait(false);
                // Deckel.Passt judges from the byte count whether the body stayed within the cap.
                if (!Deckel.Passt(stand, AntwortDeckel))
                    throw new TdsException($"Die Antwort von {adresse.Host} ist grösser als {AntwortDeckel / 1024} KB.");
                try
                {
                    // Error replies are parsed as well, because Token and Abgelehnt read error
                    // fields from them. Parsing finishes before the finally block clears and
                    // returns the buffer.
                    return new Antwort(antwort.StatusCode, JsonDocument.Parse(new MemoryStream(puffer, 0, stand, writable: false)));
                }
                catch (JsonException)
                {
                    throw new TdsException($"Die Antwort von {adresse.Host} ist kein JSON (Status {(int)antwort.StatusCode}).");
                }
            }
            finally
            {
                // Clearing the buffer removes the token or error text before the pool hands the
                // array out again.
                ArrayPool<byte>.Shared.Return(puffer, clearArray: true);
            }
        }
    }

    private static TdsException Abgelehnt(Antwort antwort)
    {
        var wurzel = antwort.Json.RootElement;
        // Both fields are read only from an object root, so any other JSON value gives empty text.
        var fehlercode = wurzel.ValueKind == JsonValueKind.Object ? Text(wurzel, "error") : string.Empty;
        var beschreibung = wurzel.ValueKind == JsonValueKind.Object ? Text(wurzel, "error_description") : string.Empty;
        // Example: HTTP 400 with error invalid_grant and a description reads "(HTTP 400,
        // invalid_grant): …", each part cut by Kuerze.
        return new TdsException($"Entra ID hat den Token nicht ausgestellt (HTTP {(int)antwort.Status}, {(fehlercode.Length > 0 ? Kuerze(fehlercode) : "ohne Fehlercode")}){(beschreibung.Length > 0 ? ": " + Kuerze(beschreibung) : string.Empty)}");
    }

    // Token aus einer Antwort; wirft, wenn sie abgelehnt ist oder keinen access_token trägt
    private static TdsAuthenticationToken Token(Antwort antwort)
    {
        if (antwort.Status != HttpStatusCode.OK)
            throw Abgelehnt(antwort);
        var wurzel = antwort.Json.RootElement;
        var token = wurzel.ValueKind == JsonValueKind.Object ? Text(wurzel, "access_token") : string.Empty;
        if (token.Length == 0)
            throw new TdsException("Entra ID hat keinen Token (access_token) geliefert.");
        // Example: a missing expires_in gives 3600 seconds, the string "5000" is parsed, a
        // negative value becomes 0, and anything above 86400 is capped.
        return new TdsAuthenticationToken(token, DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(Zahl(wurzel, "expires_in", 3600), 0, 86400)));   // höchstens 24 Stunden
    }

    // Zeichenfolgen-Eigenschaft oder leer
    private static string Text(JsonElement objekt, string name) =>
        objekt.ValueKind == JsonValueKind.Object && objekt.TryGetProperty(name, out var wert) && wert.ValueKind == JsonValueKind.String
            ? wert.GetString() ?? string.Empty
            : string.Empty;

    // Zahl als Zahl oder als Zeichenfolge, sonst vorgabe
    private static int Zahl(JsonElement objekt, string name, int vorgabe) =>
        objekt.ValueKind != JsonValueKind.Object || !objekt.TryGetProperty(name, out var wert)
            ? vorgabe
            : wert.ValueKind switch
            {
                JsonValueKind.String when int.TryParse(wert.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out var zahl) => zahl,
                JsonValueKind.Number when wert.TryGetInt32(out var zahl) => zahl,
                _ => vorgabe,
            };

    // erste Zeile, höchstens 300 Zeichen
    private static string Kuerze(string text)
    {
        // Cuts the text at the first CR or LF, whichever comes first.
        var zeile = text.AsSpan().IndexOfAny('\r', '\n');
        if (zeile >= 0)
            text = text[..zeile];
        return text.Length > 300 ? text[..300] : text;
    }

    // Status und JSON einer Antwort
    private sealed record Antwort(HttpStatusCode Status, JsonDocument Json) : IDisposable
    {
        /// <summary>
        /// Every caller holds an Antwort in a using declaration, so the JSON document is released
        /// once Token or Abgelehnt has read it.
        /// </summary>
        public void Dispose() => Json.Dispose();
    }
}
