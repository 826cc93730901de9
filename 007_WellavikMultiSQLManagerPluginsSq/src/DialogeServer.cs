/*
 * Builds and applies the server-level dialogs of the SQL Server plugin: a server dialog with
 * read-only properties, editable sys.configurations values and, on WellavikSQL, an access page per
 * dialect; a dialog for a single access; and a dialog for one row of sys.kuonensql_einstellungen.
 * The dialog builders read from the session's DbConnection and turn rows into Dialogfeld entries
 * keyed as in the matching Spezifikation. When a query fails or a procedure is absent, fields stay
 * empty or are locked with a reason. The apply methods never change the server themselves: they
 * re-read what they need, validate only changed fields and return an Aenderungsskript of
 * GO-separated T-SQL batches plus hints. Access and setting changes refuse with
 * NotSupportedException unless the server is WellavikSQL, while configuration changes work on a
 * plain SQL Server.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

// Die Einstellungen des Servers an SQL Servern: die serverweite Konfiguration (sys.configurations),
// dazu an einem WellavikSQL die Zugänge - der Hörer eines Dialekts lässt sich abschalten und sein Port
// stellen - und die Einstellungen aus sys.kuonensql_einstellungen.
internal static class DialogeServer
{
    // Was eine serverweite Einstellung bewirkt: sie gilt sofort und für jede Sitzung dieses Servers.
    internal const string HinweisServerweit =
        "Serverweite Einstellung: die Änderung gilt sofort für alle Sitzungen des Servers.";

    // Der Grund, aus dem sich Port und Zustand eines Zugangs hier nicht stellen lassen, wenn der
    // Server `sp_kuonensql_zugang` nicht kennt.
    internal const string GrundOhneZugangsprozedur =
        "Dieser WellavikSQL kennt sp_kuonensql_zugang noch nicht (sie kam mit WellavikSQL-Roadmap PR27.20a); " +
        "Port und Zustand eines Zugangs lassen sich darum nur beim Start des Servers festlegen.";

    // Die Seiten des Servers: die Eigenschaften (Name, Produkt, Fassung, Ausgabe, Plattform, Sortierung,
    // Prozessoren, Speicher), Sicherheit, dann Speicher, Prozessoren und Erweitert aus sys.configurations,
    // an einem WellavikSQL dazu die Zugänge. Eine Abfrage, die der Server nicht beantwortet, lässt ihre
    // Felder leer.
    internal static async ValueTask<Dialogmodell> ServerAsync(
        Sitzungskontext k, Knoten knoten, CancellationToken ct)
    {
        // Product, version, edition and the WellavikSQL flag come from the capabilities already
        // detected for the session; only name, collation, authentication mode, CPU count, memory
        // and host platform are queried here.
        var server = k.Faehigkeiten.Server;
        // Each of the three optional queries fails on its own, so a server that lacks
        // sys.dm_os_host_info still gets name, collation and system figures, and only the platform
        // field stays empty.
        var eigenschaften = await LiesOptionalAsync(k.Verbindung, """
            SELECT CAST(SERVERPROPERTY('ServerName') AS nvarchar(256)), CAST(SERVERPROPERTY('Collation') AS nvarchar(256)), CAST(SERVERPROPERTY('IsIntegratedSecurityOnly') AS int)
            """, ct).ConfigureAwait(false);
        var system = await LiesOptionalAsync(k.Verbindung, """
            SELECT cpu_count, physical_memory_kb FROM sys.dm_os_sys_info
            """, ct).ConfigureAwait(false);
        var host = await LiesOptionalAsync(k.Verbindung, """
            SELECT host_platform FROM sys.dm_os_host_info
            """, ct).ConfigureAwait(false);
        // Read here only for display; ServerAnwendenAsync reads the configuration again, so
        // validation uses the bounds that are current when the changes are applied.
        var konfiguration = await LiesKonfigurationAsync(k.Verbindung, ct).ConfigureAwait(false);
        // The cell indexes follow the column order of the SERVERPROPERTY query: 0 is the server
        // name, 1 the collation, 2 IsIntegratedSecurityOnly.
        var name = Skripte.Text(Dialoge.Zelle(eigenschaften, 0), 512);
        var integriert = Skripte.Zahl(Dialoge.Zelle(eigenschaften, 2));
        // physical_memory_kb is kept in KB here and converted to MB only when its field is built.
        var speicherKb = Skripte.Zahl(Dialoge.Zelle(system, 1));
        // The order of this list is the order of the Allgemein page, and its keys must stay in
        // step with the allgemein page of ServerSpezifikation.
        var allgemein = new List<Dialogfeld>
        {
            Dialoge.Lesen("name", "Name", name),
            Dialoge.Lesen("produkt", "Produkt", server.Produkt),
            Dialoge.Lesen("fassung", "Fassung", server.Fassung),
        };
        // The WellavikSQL version field is added only on WellavikSQL, but ServerSpezifikation lists
        // it either way.
        if (server.IstWellavikSql)
        {
            allgemein.Add(Dialoge.Lesen("kuonensql_fassung", "WellavikSQL-Fassung", server.WellavikSqlFassung));
        }

        allgemein.Add(Dialoge.Lesen("ausgabe", "Ausgabe", server.Ausgabe));
        allgemein.Add(Dialoge.Lesen("plattform", "Plattform", Skripte.Text(Dialoge.Zelle(host, 0), 512)));
        allgemein.Add(Dialoge.Lesen("sortierung", "Serversortierung",
            Skripte.Text(Dialoge.Zelle(eigenschaften, 1), 512)));
        // Cell 0 of the sys.dm_os_sys_info row is cpu_count and cell 1 is physical_memory_kb.
        allgemein.Add(Dialoge.Lesen("prozessoren", "Prozessoren",
            Skripte.Zahl(Dialoge.Zelle(system, 0))?.ToString(CultureInfo.InvariantCulture)));
        allgemein.Add(Dialoge.Lesen("speicher_mb", "Arbeitsspeicher (MB)",
            speicherKb is long kb ? (kb / 1024).ToString(CultureInfo.InvariantCulture) : null));
        // IsIntegratedSecurityOnly = 1 means Windows authentication only, any other number is
        // shown as mixed mode, and a missing value leaves the field empty.
        var modus = integriert is null ? null
            : integriert == 1 ? "Windows-Authentifizierung"
            : "SQL Server- und Windows-Authentifizierung";
        // The access page is requested only on WellavikSQL.
        var zugaenge = server.IstWellavikSql ? await ZugaengeSeiteAsync(k.Verbindung, ct).ConfigureAwait(false) : null;
        // The title prefers the server name from SERVERPROPERTY and falls back to the node's
        // display name; the access page is spread into the list only when it was built.
        return new Dialogmodell(Dialogart.Eigenschaften, $"Servereigenschaften – {name ?? knoten.Anzeigename}",
            knoten,
        [
            new("allgemein", "Allgemein", allgemein),
            new("sicherheit", "Sicherheit", [Dialoge.Lesen("anmeldemodus", "Serverauthentifizierung", modus)]),
            new("speicher", "Speicher",
            [
                Konfigurationsfeld("min_server_memory", "Minimaler Serverspeicher (MB)",
                    konfiguration, "min server memory (MB)"),
                Konfigurationsfeld("max_server_memory", "Maximaler Serverspeicher (MB)",
                    konfiguration, "max server memory (MB)"),
            ]),
            new("prozessoren", "Prozessoren",
            [
                Konfigurationsfeld("max_degree_of_parallelism", "Maximaler Grad an Parallelität",
                    konfiguration, "max degree of parallelism"),
            ]),
            new("erweitert", "Erweitert",
            [
                Konfigurationsfeld("cost_threshold_for_parallelism", "Kostenschwellenwert für Parallelität",
                    konfiguration, "cost threshold for parallelism"),
                Konfigurationsfeld("optimize_for_ad_hoc_workloads", "Für Ad-hoc-Arbeitslasten optimieren",
                    konfiguration, "optimize for ad hoc workloads", schalter: true),
                Konfigurationsfeld("clr_enabled", "CLR aktiviert", konfiguration, "clr enabled", schalter: true),
            ]),
            .. (zugaenge is null ? Array.Empty<Dialogseite>() : [zugaenge]),
        ]);
    }

    // Die Seite der Zugänge: je Dialekt, den 'sp_kuonensql_zugang' liefert, Aktiv, Port und Zustand;
    // ohne die Prozedur eine Seite, die den Grund nennt.
    internal static async ValueTask<Dialogseite> ZugaengeSeiteAsync(
        DbConnection v, CancellationToken ct, IReadOnlyList<string>? dialekte = null)
    {
        // Without the procedure the page holds a single read-only hint field, so none of the
        // per-dialect keys exist on it in that case.
        if (await HatZugangsprozedurAsync(v, ct).ConfigureAwait(false) == false)
        {
            return new Dialogseite("zugaenge", "Zugänge",
            [
                Dialoge.Lesen("zugang_hinweis", "Hinweis", GrundOhneZugangsprozedur),
            ]);
        }

        // Ordinal keys, one row per dialect; a dialect whose call throws a DbException ends up
        // with no fields at all.
        var zeilen = new Dictionary<string, IReadOnlyDictionary<string, object?>>(StringComparer.Ordinal);
        // A caller may pass its own list of dialects; otherwise the fixed Zugangsreihenfolge is
        // used.
        foreach (var dialekt in dialekte ?? Zugangsreihenfolge)
        {
            IReadOnlyDictionary<string, object?>? zeile;
            try
            {
                // The dialect is passed as a parameter instead of being spliced into the command
                // text.
                zeile = await Dialoge.LiesZeileAsync(v, """
                    EXEC sp_kuonensql_zugang @dialekt = @d
                    """, [("@d", dialekt)], ct).ConfigureAwait(false);
            }
            catch (DbException)
            {
                // Scheitert der Aufruf für einen Dialekt, fehlt nur dessen Zeile; die anderen werden
                // weiter gelesen.
                continue;
            }

            // A call that returns no row is left out just like one that failed.
            if (zeile is not null)
            {
                zeilen[dialekt] = zeile;
            }
        }

        // Each collected row expands into three fields through ZugangFelder, so two answering
        // dialects give a page of six fields.
        return new Dialogseite("zugaenge", "Zugänge", [.. zeilen.SelectMany(z => ZugangFelder(z.Key, z.Value))]);
    }

    // Die Felder eines Zugangs - Aktiv, Port und der Zustand als Text - aus der Zeile, die
    // 'sp_kuonensql_zugang' für `dialekt` liefert.
    internal static IEnumerable<Dialogfeld> ZugangFelder(string dialekt, IReadOnlyDictionary<string, object?> zeile)
    {
        // Bounds offered to the port field; ZugangSkript enforces the same range when the script
        // is built.
        const int PortMin = 1, PortMax = 65535;
        var name = Erkennung.ZugangName(dialekt);
        // A display name such as "Zugang X" loses its seven-character prefix; a missing name, or
        // one without that prefix, is replaced by the dialect key itself.
        name = name is not null && name.StartsWith("Zugang ", StringComparison.Ordinal) ? name[7..] : dialekt;
        // A missing or unreadable aktiv value is shown as "0", so the checkbox appears switched
        // off.
        var aktiv = Dialoge.Ja(Dialoge.Wert(zeile, "aktiv")) ?? "0";
        // A port of 0, a negative port or none at all gives an empty field rather than a number.
        var port = Skripte.Zahl(Dialoge.Wert(zeile, "port")) is > 0 and var p ? p.ToString(CultureInfo.InvariantCulture) : null;
        var laeuftPort = Skripte.Zahl(Dialoge.Wert(zeile, "port_laufend"));
        var mssql = dialekt == "mssql";
        // The T-SQL access is always locked; the KSQL access is locked only while it is active, so
        // a closed KSQL access can still be switched on. Example: ksql with aktiv "0" gives
        // pflicht false.
        var pflicht = IstPflichtzugang(dialekt) && (mssql || aktiv == "1");
        // The state text combines laeuft, the running port and the tls flag, for example "läuft
        // auf Port 5433 (TLS)"; when laeuft is not "1" it reads "geschlossen".
        var zustand = Dialoge.Ja(Dialoge.Wert(zeile, "laeuft")) == "1"
            ? "läuft auf Port " + laeuftPort.GetValueOrDefault().ToString(CultureInfo.InvariantCulture)
                + (Dialoge.Ja(Dialoge.Wert(zeile, "tls")) == "1" ? " (TLS)" : string.Empty)
            : "geschlossen";
        // A pending restart is appended to either state, for example "geschlossen, Neustart
        // nötig".
        if (Dialoge.Ja(Dialoge.Wert(zeile, "neustart_noetig")) == "1")
        {
            zustand += ", Neustart nötig";
        }

        // Value and original value start out equal; the key pattern zugang_<dialekt>_aktiv must
        // match the zugaenge page of ServerSpezifikation and the lookups in ServerAnwendenAsync.
        yield return new Dialogfeld(
            "zugang_" + dialekt + "_aktiv", name + " – aktiv", Feldart.Wahrheit,
            aktiv, aktiv, null, null, null, Gesperrt: pflicht, Grund: pflicht ? PflichtGrund(dialekt) : null);
        // The port stays editable even for a locked access; for mssql the reason text only warns
        // that a new port needs a restart.
        yield return new Dialogfeld(
            "zugang_" + dialekt + "_port", name + " – Port", Feldart.Zahl,
            port, port, null, Minimum: PortMin, Maximum: PortMax, Gesperrt: false,
            Grund: mssql ? "Ein neuer Port des T-SQL-Zugangs gilt erst nach dem Neustart des Servers." : null);
        yield return Dialoge.Lesen("zugang_" + dialekt + "_zustand", name + " – Zustand", zustand);
    }

    // Ein Feld einer Konfiguration mit dem Wert und den Grenzen, die der Server meldet; meldet der
    // Server die Konfiguration nicht, ist das Feld mit Grund gesperrt.
    private static Dialogfeld Konfigurationsfeld(
        string kennung, string beschriftung, Dictionary<string, Konfiguration> werte,
        string name, bool schalter = false)
    {
        // The name is missing either because sys.configurations has no such row or because the
        // whole configuration query failed and left the dictionary empty.
        if (werte.TryGetValue(name, out var wert) == false)
        {
            return new Dialogfeld(kennung, beschriftung, schalter ? Feldart.Wahrheit : Feldart.Zahl,
                null, null, null, null, null, Gesperrt: true,
                Grund: "Der Server meldet diese Konfiguration nicht (sys.configurations).");
        }

        // Switches carry the raw value ("0" or "1") and no bounds; numeric fields take the minimum
        // and maximum the server reports.
        return schalter
            ? new(kennung, beschriftung, Feldart.Wahrheit, wert.Wert, wert.Wert, null, null, null, Gesperrt: false)
            : new(kennung, beschriftung, Feldart.Zahl, wert.Wert, wert.Wert, null,
                wert.Minimum, wert.Maximum, Gesperrt: false);
    }

    // Das eine Skript für alle geänderten Einstellungen: je ein 'EXEC sys.sp_configure' mit dem
    // neuen Wert und danach ein 'RECONFIGURE WITH OVERRIDE'. Ist eine erweiterte Einstellung dabei,
    // wird `show advanced options` vorher eingeschaltet und zum Schluss wieder abgeschaltet.
    internal static string KonfigurationSkript(IReadOnlyList<(string Name, string Wert, bool Erweitert)> werte)
    {
        ArgumentNullException.ThrowIfNull(werte);
        var text = new StringBuilder();
        // A single advanced entry is enough to wrap the whole script in the show advanced options
        // toggle.
        var erweitert = werte.Any(w => w.Erweitert);
        if (erweitert)
        {
            // Turning the option on and running RECONFIGURE in the same batch makes the advanced
            // names visible to the sp_configure calls that follow.
            text.Append("EXEC sys.sp_configure N'show advanced options', N'1'  RECONFIGURE WITH OVERRIDE").Append("\r\n")
                .Append("GO\r\n");
        }

        // Names and values go through TsqlText.Literal, so they reach the server as string
        // literals, and each sp_configure call is its own GO batch.
        foreach (var (name, wert, _) in werte)
        {
            text.Append("EXEC sys.sp_configure ").Append(TsqlText.Literal(name)).Append(", ").Append(TsqlText.Literal(wert))
                .Append("\r\n")
                .Append("GO\r\n");
        }

        // One RECONFIGURE after all sp_configure calls applies every new value together. Example:
        // a single change flagged as advanced yields four batches: option on, the sp_configure
        // call, RECONFIGURE, option off.
        text.Append("RECONFIGURE WITH OVERRIDE").Append("\r\n")
            .Append("GO\r\n");

        if (erweitert)
        {
            // The option is switched back off only after RECONFIGURE, so the advanced values are
            // already in effect by then.
            text.Append("EXEC sys.sp_configure N'show advanced options', N'0'  RECONFIGURE WITH OVERRIDE").Append("\r\n")
                .Append("GO\r\n");
        }

        return text.ToString();
    }

    // Das Skript für die geänderten Felder: die Konfigurationen über KonfigurationSkript, danach je
    // geändertem Zugang ein Aufruf von 'sp_kuonensql_zugang'.
    internal static async ValueTask<Aenderungsskript> ServerAnwendenAsync(
        Sitzungskontext k, Dialoge.Felder felder, CancellationToken ct)
    {
        // Collects validated triples of sys.configurations name, normalised value and advanced
        // flag for KonfigurationSkript.
        var geaendert = new List<(string Name, string Wert, bool Erweitert)>();
        // Loaded lazily: the configuration query runs only when at least one configuration field
        // changed, and then only once.
        Dictionary<string, Konfiguration>? konfiguration = null;
        foreach (var (seite, kennung, name, schalter) in Konfigurationsfelder)
        {
            var feld = felder.Hole(seite, kennung);
            // Fields the dialog did not send or did not change are skipped, so an untouched
            // configuration is never rewritten.
            if (feld is null || !feld.Geaendert)
            {
                continue;
            }

            konfiguration ??= await LiesKonfigurationAsync(k.Verbindung, ct).ConfigureAwait(false);
            // A changed field whose configuration the server does not report is rejected instead
            // of being scripted without bounds.
            if (konfiguration.TryGetValue(name, out var fest) == false)
            {
                throw Dialoge.Feldfehler(kennung, "gehört zu einer Konfiguration, die der Server nicht meldet.");
            }

            // Leading and trailing spaces are dropped before either check.
            var wert = feld.Wert?.Trim();
            if (schalter)
            {
                // Switches accept four spellings for on and four for off and are normalised to "1"
                // or "0"; "yes" or an empty value fails.
                var an = wert is "1" or "true" or "True" or "ON";
                var aus = wert is "0" or "false" or "False" or "OFF";
                if (an == false && aus == false)
                {
                    throw Dialoge.Feldfehler(kennung, "braucht 1 oder 0.");
                }

                wert = an ? "1" : "0";
            }
            else if (wert is null || wert.Length > 20
                     || long.TryParse(wert, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n) == false
                     || n < fest.Minimum || n > fest.Maximum)
            {
                // Reached when the value is empty, longer than 20 characters, not a plain integer,
                // or outside a reported bound; a null bound skips its side, because comparing with
                // a null decimal is false. Example: with bounds 0 to 32767, "-1" and "4.5" both
                // fail.
                throw Dialoge.Feldfehler(kennung,
                    "braucht eine ganze Zahl von " + (fest.Minimum?.ToString(CultureInfo.InvariantCulture) ?? "?") + " bis "
                    + (fest.Maximum?.ToString(CultureInfo.InvariantCulture) ?? "?") + ".");
            }

            // The advanced flag comes from sys.configurations, not from the field table.
            geaendert.Add((name, wert, fest.Erweitert));
        }

        var zugaenge = new StringBuilder();
        // The server-wide hint always comes first; hints about closing accesses are added per
        // dialect.
        List<string> hinweise = [HinweisServerweit];
        // Only the dialects in Zugangsreihenfolge are examined, matching the keys that
        // ServerSpezifikation declares for the zugaenge page.
        foreach (var dialekt in Zugangsreihenfolge)
        {
            // A changed port with no value becomes an empty string, which ZugangSkript rejects,
            // rather than null, which would mean the port was not changed.
            var port = felder.Hole("zugaenge", "zugang_" + dialekt + "_port")?.Geaendert == true
                ? felder.Hole("zugaenge", "zugang_" + dialekt + "_port")!.Wert ?? string.Empty : null;
            var aktiv = felder.Hole("zugaenge", "zugang_" + dialekt + "_aktiv")?.Geaendert == true
                ? felder.Hole("zugaenge", "zugang_" + dialekt + "_aktiv")!.Wert : null;
            if (port is null && aktiv is null)
            {
                continue;
            }

            // The WellavikSQL check and the protection check run only for a dialect whose fields
            // changed. Configuration changes alone therefore also work on a plain SQL Server.
            NurMitWellavikSql(k);
            // The protection rule is checked against the submitted value before any script text is
            // built, so a forbidden change aborts the whole apply.
            PruefePflicht(dialekt, aktiv, "zugang_" + dialekt + "_aktiv");
            try
            {
                zugaenge.Append(ZugangSkript(dialekt, port, aktiv));
            }
            catch (ArgumentException) when (port is not null)
            {
                // An ArgumentException raised while a port was given is reported on this dialect's
                // own port key on the zugaenge page.
                throw Dialoge.Feldfehler("zugang_" + dialekt + "_port", "braucht eine Zahl von 1 bis 65535.");
            }

            // Only an explicit "0" adds the closing hint.
            if (aktiv == "0")
            {
                hinweise.Add("Der Zugang " + dialekt + " wird geschlossen; neue Verbindungen über ihn sind danach nicht mehr möglich.");
            }
        }

        // The procedure check comes after validation and runs only when an access call was built,
        // so configuration-only changes never query for it.
        if (zugaenge.Length > 0 && await HatZugangsprozedurAsync(k.Verbindung, ct).ConfigureAwait(false) == false)
        {
            throw Dialoge.Feldfehler("zugang_hinweis", "lässt sich nicht ändern: " + GrundOhneZugangsprozedur);
        }

        // Configuration batches come first, followed by the access calls in Zugangsreihenfolge
        // order.
        var text = (geaendert.Count == 0 ? string.Empty : KonfigurationSkript(geaendert)) + zugaenge;
        // An empty script returns Dialoge.Leer, so the hints are dropped when nothing changed.
        return text.Length == 0 ? Dialoge.Leer : new(text, hinweise);
    }

    // Die erste Zeile einer Abfrage; scheitert sie an diesem SQL Server, bleibt sie leer.
    private static async ValueTask<object?[]> LiesOptionalAsync(DbConnection v, string text, CancellationToken ct)
    {
        try
        {
            // Only the first row is used; a query that returns no rows also yields an empty array.
            var zeilen = await Skripte.LiesServerAsync(v, text, ct).ConfigureAwait(false);
            return zeilen.Count > 0 ? zeilen[0] : [];
        }
        catch (DbException)
        {
            // Only a DbException is absorbed here; cancellation and other exceptions still reach
            // the caller.
            return [];
        }
    }

    // Die bekannten Konfigurationen aus sys.configurations mit Wert, Minimum, Maximum und ob sie
    // erweitert sind. Eine Konfiguration, die der Server nicht liefert, fehlt im Ergebnis.
    private static async ValueTask<Dictionary<string, Konfiguration>> LiesKonfigurationAsync(
        DbConnection v, CancellationToken ct)
    {
        // Sized for the six known names; keys compare ordinally, so they must match the exact
        // spelling in Konfigurationen.
        var ergebnis = new Dictionary<string, Konfiguration>(Konfigurationen.Length, StringComparer.Ordinal);
        // The IN list is built from the fixed names as T-SQL literals, so no value from the dialog
        // reaches this query.
        var liste = string.Join(", ", Konfigurationen.Select(TsqlText.Literal));
        try
        {
            var zeilen = await Skripte.LiesServerAsync(v,
                "SELECT name, CAST(value AS bigint), CAST(minimum AS bigint), CAST(maximum AS bigint), "
                + "CAST(is_advanced AS int) FROM sys.configurations WHERE name IN (" + liste + ")", ct).ConfigureAwait(false);
            foreach (var z in zeilen)
            {
                var name = Skripte.Text(Dialoge.Zelle(z, 0), 512);
                if (name is not null)
                {
                    // The server casts the values to bigint; the current value is stored as
                    // invariant text for the field, while the bounds become decimals.
                    ergebnis[name] = new Konfiguration(
                        Skripte.Zahl(Dialoge.Zelle(z, 1))?.ToString(CultureInfo.InvariantCulture),
                        Skripte.Zahl(Dialoge.Zelle(z, 2)) is long minimum ? minimum : null,
                        Skripte.Zahl(Dialoge.Zelle(z, 3)) is long maximum ? maximum : null,
                        Skripte.Zahl(Dialoge.Zelle(z, 4)) == 1);
                }
            }
        }
        catch (DbException)
        {
            // Eine Abfrage, die dieser SQL Server nicht kennt, lässt das Ergebnis leer.
        }

        return ergebnis;
    }

    // Der Dialog einer Einstellung aus sys.kuonensql_einstellungen.
    internal static async ValueTask<Dialogmodell> EinstellungAsync(
        Sitzungskontext k, Knoten knoten, CancellationToken ct)
    {
        // The WellavikSQL check comes before the node is examined, so a plain SQL Server session
        // fails with NotSupportedException.
        NurMitWellavikSql(k);
        var (dialekt, name) = Schluessel(knoten);
        var zeile = await LiesEinstellungAsync(k, dialekt, name, ct).ConfigureAwait(false);
        return new Dialogmodell(Dialogart.Eigenschaften, "Einstellung – " + name, knoten, [EinstellungSeite(zeile)]);
    }

    private static void NurMitWellavikSql(Sitzungskontext k)
    {
        if (k.Faehigkeiten.Server.IstWellavikSql == false)
        {
            throw new NotSupportedException(
                "Die Einstellungen aus sys.kuonensql_einstellungen gibt es nur bei WellavikSQL.");
        }
    }

    // Dialekt und Name der Einstellung aus Objekt.Eltern und Objekt.Name des Knotens.
    private static (string Dialekt, string Name) Schluessel(Knoten knoten)
    {
        // Both the name and the parent must be non-empty; the parent holds the dialect of the
        // setting.
        if (knoten.Objekt is { Name.Length: > 0 } n && n.Eltern is { Length: > 0 })
        {
            return (n.Eltern, n.Name);
        }

        throw new ArgumentException(
            $"Dem Knoten \"{knoten.Kennung}\" ({knoten.Art}) fehlt der Name (Objekt.Name) oder der Dialekt (Objekt.Eltern).",
            nameof(knoten));
    }

    private static async ValueTask<Dictionary<string, object?>> LiesEinstellungAsync(
        Sitzungskontext k, string dialekt, string name, CancellationToken ct)
    {
        // The query is parameterised; a missing row becomes an InvalidOperationException whose
        // message passes dialect and name through Dialoge.Kuerze.
        return await Dialoge.LiesZeileAsync(k.Verbindung, """
            SELECT * FROM sys.kuonensql_einstellungen WHERE dialekt = @d AND name = @n
            """, [("@d", dialekt), ("@n", name)], ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException(
                $"Die Einstellung \"{Dialoge.Kuerze(name)}\" des Dialekts \"{Dialoge.Kuerze(dialekt)}\" gibt es nicht.");
    }

    // Zahltypen nach dem Typnamen der Einstellung: INT-Typen brauchen eine ganze Zahl, die anderen
    // dürfen einen Bruchteil haben.
    private static bool IstZahlTyp(string? typ) => typ is not null
        && (typ.Contains("INT", StringComparison.OrdinalIgnoreCase)
            || typ.Contains("DOUBLE", StringComparison.OrdinalIgnoreCase)
            || typ.Contains("FLOAT", StringComparison.OrdinalIgnoreCase)
            || typ.Contains("DECIMAL", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Matches any type name that contains INT, such as BIGINT or SMALLINT, so those types also
    /// require whole numbers.
    /// </summary>
    private static bool IstGanzzahlTyp(string? typ) => typ is not null
        && typ.Contains("INT", StringComparison.OrdinalIgnoreCase);

    private static decimal? Dezimal(object? wert)
    {
        // Parses a reported bound as an invariant decimal with an optional sign and point: "1.5"
        // gives 1.5, while "1,5" or "1e3" give null, which leaves that side unbounded.
        var text = Skripte.Text(wert, 64);
        return decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out var ergebnis) ? ergebnis : null;
    }

    /// <summary>
    /// Builds the setting page from one row of sys.kuonensql_einstellungen; its keys must match
    /// EinstellungSpezifikation.
    /// </summary>
    internal static Dialogseite EinstellungSeite(IReadOnlyDictionary<string, object?> zeile)
    {
        ArgumentNullException.ThrowIfNull(zeile);
        var name = Skripte.Text(Dialoge.Wert(zeile, "name"), 512) ?? string.Empty;
        var typ = Skripte.Text(Dialoge.Wert(zeile, "typ"), 64);
        // Secrecy is decided from the name alone; a secret hides both wert and vorgabe and turns
        // the value into a locked text field without bounds.
        var geheim = BaumErweiterung.IstGeheim(name);
        var nurLesen = Skripte.Ja(Dialoge.Wert(zeile, "nur_lesen"));
        // nur_global "1" is shown as Global, any other readable value as Sitzung, and an
        // unreadable value leaves Bereich empty.
        var global = Dialoge.Ja(Dialoge.Wert(zeile, "nur_global"));
        var zahl = IstZahlTyp(typ);
        var wert = geheim ? null : Skripte.Text(Dialoge.Wert(zeile, "wert"), 4000);
        // When a setting is both secret and read-only, the secrecy reason is the one shown.
        var grund = geheim ? "Der Wert einer geheimen Einstellung wird im Manager nicht angezeigt und nicht geändert."
            : nurLesen ? "Die Einstellung ist schreibgeschützt (nur_lesen = 1)." : null;
        return new Dialogseite("einstellung", "Einstellung",
        [
            Dialoge.Lesen("name", "Name", name),
            Dialoge.Lesen("dialekt", "Dialekt", Skripte.Text(Dialoge.Wert(zeile, "dialekt"), 64)),
            new(
                Kennung: "wert", Beschriftung: "Wert",
                Art: zahl && geheim == false ? Feldart.Zahl : Feldart.Text,
                Wert: wert, Ursprung: wert,
                Minimum: zahl && geheim == false ? Dezimal(Dialoge.Wert(zeile, "minimum")) : null,
                Maximum: zahl && geheim == false ? Dezimal(Dialoge.Wert(zeile, "maximum")) : null,
                Gesperrt: grund is not null, Grund: grund),
            Dialoge.Lesen("typ", "Typ", typ),
            Dialoge.Lesen("bereich", "Bereich", global is null ? null : global == "1" ? "Global" : "Sitzung"),
            Dialoge.Lesen("einheit", "Einheit", Skripte.Text(Dialoge.Wert(zeile, "einheit"), 64)),
            Dialoge.Lesen("vorgabe", "Vorgabe", geheim ? null : Skripte.Text(Dialoge.Wert(zeile, "vorgabe"), 4000)),
            Dialoge.Gesperrt("wirkung", "Wirkung",
                Dialoge.Ja(Dialoge.Wert(zeile, "wirkung")), "Vom Server vorgegeben.") with { Art = Feldart.Wahrheit },
        ]);
    }

    // Der neue Wert einer Einstellung über `sp_kuonensql_einstellung`: schreibgeschützte und geheime
    // Einstellungen lassen sich nicht ändern, Zahlen werden vorher gegen Typ und Grenzen geprüft.
    internal static async ValueTask<Aenderungsskript> AnwendenAsync(
        Sitzungskontext k, Knoten bezug, Dialoge.Felder felder, CancellationToken ct)
    {
        // Only the wert field of the einstellung page is considered; every other field on the page
        // is read-only.
        var feld = felder.Hole("einstellung", "wert");
        // The change check comes before the WellavikSQL check, so an unchanged dialog returns
        // Dialoge.Leer on any server.
        if (feld is null || feld.Geaendert == false)
        {
            return Dialoge.Leer;
        }

        NurMitWellavikSql(k);
        var (dialekt, name) = Schluessel(bezug);
        // The row is read again, so the read-only, secrecy and bound checks use the server's
        // current state rather than the values shown on the page.
        var zeile = await LiesEinstellungAsync(k, dialekt, name, ct).ConfigureAwait(false);
        if (Skripte.Ja(Dialoge.Wert(zeile, "nur_lesen")) == true)
        {
            throw Dialoge.Feldfehler(feld.Kennung, "ist schreibgeschützt (nur_lesen = 1) und lässt sich nicht ändern.");
        }

        if (BaumErweiterung.IstGeheim(name))
        {
            throw Dialoge.Feldfehler(feld.Kennung, "gehört zu einer geheimen Einstellung und lässt sich im Manager nicht ändern.");
        }

        // The 4000-character limit matches the length with which EinstellungSeite reads the value.
        var wert = feld.Wert;
        if (wert is not null && wert.Length > 4000)
        {
            throw Dialoge.Feldfehler(feld.Kennung,
                "darf höchstens " + 4000.ToString(CultureInfo.InvariantCulture) + " Zeichen haben.");
        }

        var typ = Skripte.Text(Dialoge.Wert(zeile, "typ"), 64);
        // Non-numeric types pass with only the length check.
        if (IstZahlTyp(typ))
        {
            PruefeZahl(feld, wert, typ, Dezimal(Dialoge.Wert(zeile, "minimum")), Dezimal(Dialoge.Wert(zeile, "maximum")));
        }

        // Only settings flagged nur_global = "1" get the server-wide hint.
        var hinweise = Dialoge.Ja(Dialoge.Wert(zeile, "nur_global")) == "1" ? (IReadOnlyList<string>)[HinweisServerweit] : [];
        return new Aenderungsskript(AufrufText(dialekt, name, wert), hinweise);
    }

    internal static string AufrufText(string dialekt, string name, string? wert) => $"""
        EXEC sp_kuonensql_einstellung @name = {TsqlText.Literal(dialekt + "." + name)}, @wert = {TsqlText.Literal(wert)}
        """ + "\r\n" + "GO" + "\r\n";

    // Die Prüfung einer Zahl vor dem Aufruf: INT-Typen bleiben ganz, und der Wert liegt innerhalb von
    // `minimum` und `maximum`, soweit der Server sie meldet.
    private static void PruefeZahl(Dialogfeld feld, string? wert, string typ, decimal? minimum, decimal? maximum)
    {
        // Surrounding spaces, thousands separators and exponents make the parse fail, and a text
        // longer than 64 characters is rejected outright.
        if (string.IsNullOrWhiteSpace(wert) || wert.Length > 64
            || decimal.TryParse(wert, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var zahl) == false)
        {
            throw Dialoge.Feldfehler(feld.Kennung, "braucht eine Zahl (Punkt als Komma).");
        }

        // Example: for type INT, "2.5" parses but Truncate gives 2, so it is rejected; "3.0"
        // passes because 3.0 equals 3.
        if (IstGanzzahlTyp(typ) && zahl != decimal.Truncate(zahl))
        {
            throw Dialoge.Feldfehler(feld.Kennung, "braucht eine ganze Zahl (Typ " + typ + ").");
        }

        // A bound the server did not report is skipped; both bounds are inclusive.
        if (minimum is { } untergrenze && zahl < untergrenze)
        {
            throw Dialoge.Feldfehler(feld.Kennung, "liegt unter dem Minimum " + untergrenze.ToString(CultureInfo.InvariantCulture) + ".");
        }

        if (maximum is { } obergrenze && zahl > obergrenze)
        {
            throw Dialoge.Feldfehler(feld.Kennung, "liegt über dem Maximum " + obergrenze.ToString(CultureInfo.InvariantCulture) + ".");
        }
    }

    // Ein Zugang, den der Manager nicht abschalten darf: der T-SQL-Zugang trägt die Verbindung, der
    // KSQL-Zugang gehört zum Kern von WellavikSQL.
    internal static bool IstPflichtzugang(string dialekt) => dialekt is "mssql" or "ksql";

    /// <summary>
    /// Every dialect other than mssql gets the KSQL text, so this is meant only for the two
    /// mandatory accesses.
    /// </summary>
    internal static string PflichtGrund(string dialekt) => dialekt == "mssql"
        ? "Der T-SQL-Zugang trägt diese Verbindung und lässt sich nicht abschalten."
        : "Der KSQL-Zugang gehört zum Kern von WellavikSQL und lässt sich nicht abschalten.";

    private static void PruefePflicht(string dialekt, string? aktiv, string feld)
    {
        // Only a changed aktiv value is checked: for mssql any submitted value fails, even "1";
        // for ksql only a value other than "1" fails.
        if (aktiv is not null && IstPflichtzugang(dialekt) && (dialekt == "mssql" || aktiv != "1"))
        {
            throw Dialoge.Feldfehler(feld, "lässt sich beim " + (dialekt == "mssql" ? "T-SQL" : "KSQL") + "-Zugang nicht abschalten.");
        }
    }

    // Der Dialog eines Zugangs: ohne `sp_kuonensql_zugang` nur mit gesperrten Feldern und dem Grund.
    internal static async ValueTask<Dialogmodell> ZugangAsync(Sitzungskontext k, Knoten knoten, CancellationToken ct)
    {
        NurMitWellavikSql(k);
        // The dialect comes from the node's Merkmale and must be one of the nine known dialects.
        var dialekt = Dialekt(knoten);
        // The node's own aktiv flag is the fallback for the page when the procedure is missing or
        // reports no aktiv value.
        var aktiv = knoten.Merkmale?.GetValueOrDefault("aktiv") == "1";
        Dictionary<string, object?>? zeile = null;
        // Without the procedure no call is attempted, and ZugangSeite receives null and builds its
        // locked page.
        if (await HatZugangsprozedurAsync(k.Verbindung, ct).ConfigureAwait(false))
        {
            zeile = await Dialoge.LiesZeileAsync(k.Verbindung, """
                EXEC sp_kuonensql_zugang @dialekt = @d
                """, [("@d", dialekt)], ct).ConfigureAwait(false);
        }

        return new Dialogmodell(Dialogart.Eigenschaften, "Zugang – " + knoten.Anzeigename, knoten,
            [ZugangSeite(dialekt, aktiv, zeile)]);
    }

    private static string Dialekt(Knoten knoten)
    {
        // The node must be an access node, and its dialekt feature must be in Dialekte; anything
        // else raises an ArgumentException that names the node.
        if (knoten.Art == Knotenart.Zugang
            && knoten.Merkmale?.GetValueOrDefault("dialekt") is { } d
            && Dialekte.Contains(d))
        {
            return d;
        }

        throw new ArgumentException(
            $"Der Knoten \"{knoten.Kennung}\" ({knoten.Art}) nennt keinen bekannten Dialekt eines Zugangs.",
            nameof(knoten));
    }

    // Ob der Server `sp_kuonensql_zugang` kennt; eine Abfrage, die scheitert, gilt als nein.
    private static async ValueTask<bool> HatZugangsprozedurAsync(DbConnection v, CancellationToken ct)
    {
        // OBJECT_ID yields NULL for a missing object, so the query answers 0 or 1; a failing query
        // leaves an empty row that does not count as 1.
        var zeilen = await LiesOptionalAsync(v, "SELECT CASE WHEN OBJECT_ID(N'sys.sp_kuonensql_zugang') IS NULL THEN 0 ELSE 1 END", ct).ConfigureAwait(false);
        return Skripte.Zahl(Dialoge.Zelle(zeilen, 0)) == 1;
    }

    internal static Dialogseite ZugangSeite(string dialekt, bool aktiv, IReadOnlyDictionary<string, object?>? zeile)
    {
        const int PortMin = 1, PortMax = 65535;
        if (zeile is null)
        {
            // Ohne die Prozedur zeigt die Seite Dialekt, Aktiv und Port, gesperrt mit dem Grund.
            return new Dialogseite("zugang", "Zugang",
            [
                Dialoge.Lesen("dialekt", "Dialekt", dialekt),
                new Dialogfeld(
                    "aktiv", "Aktiv", Feldart.Wahrheit,
                    aktiv ? "1" : "0", aktiv ? "1" : "0", null, null, null, Gesperrt: true, Grund: GrundOhneZugangsprozedur),
                new Dialogfeld(
                    "port", "Port", Feldart.Zahl, null, null, null,
                    Minimum: PortMin, Maximum: PortMax, Gesperrt: true, Grund: GrundOhneZugangsprozedur),
            ]);
        }

        // Unlike ZugangFelder, any reported port number is shown here, including 0.
        var port = Skripte.Zahl(Dialoge.Wert(zeile, "port")) is { } z ? z.ToString(CultureInfo.InvariantCulture) : null;
        var aktivText = Dialoge.Ja(Dialoge.Wert(zeile, "aktiv")) ?? (aktiv ? "1" : "0");
        var mssql = dialekt == "mssql";
        // Same locking rule as in ZugangFelder: mssql is always locked, and ksql only while its
        // aktiv value is "1".
        var pflicht = IstPflichtzugang(dialekt) && (mssql || aktivText == "1");
        return new Dialogseite("zugang", "Zugang",
        [
            Dialoge.Lesen("dialekt", "Dialekt", dialekt),
            new Dialogfeld(
                "aktiv", "Aktiv", Feldart.Wahrheit,
                aktivText, aktivText, null, null, null, Gesperrt: pflicht, Grund: pflicht ? PflichtGrund(dialekt) : null),
            new Dialogfeld(
                "port", "Port", Feldart.Zahl, port, port, null,
                Minimum: PortMin, Maximum: PortMax, Gesperrt: false,
                Grund: mssql
                    ? "Ein neuer Port des T-SQL-Zugangs gilt erst nach dem Neustart des Servers." : null),
            // Der Port, an dem der Hörer gerade hört; meldet der Server keinen, bleibt das Feld leer.
            Dialoge.Lesen("port_laufend", "Port (laufend)",
                Skripte.Zahl(Dialoge.Wert(zeile, "port_laufend")) is { } laeuft
                    ? laeuft.ToString(CultureInfo.InvariantCulture) : null),
            Dialoge.Lesen("laeuft", "Hörer offen", JaNein(Dialoge.Wert(zeile, "laeuft"))),
            Dialoge.Lesen("tls", "TLS", JaNein(Dialoge.Wert(zeile, "tls"))),
            Dialoge.Lesen("tls_pflicht", "TLS verlangt", JaNein(Dialoge.Wert(zeile, "tls_pflicht"))),
            Dialoge.Lesen("adresse", "Adresse", Skripte.Text(Dialoge.Wert(zeile, "adresse"), 64)),
            Dialoge.Lesen("neustart_noetig", "Neustart nötig", JaNein(Dialoge.Wert(zeile, "neustart_noetig"))),
        ]);
    }

    /// <summary>
    /// Turns the server's flag into Ja or Nein; a value that Dialoge.Ja cannot read leaves the
    /// field empty.
    /// </summary>
    private static string? JaNein(object? wert) => Dialoge.Ja(wert) switch
    {
        "1" => "Ja",
        "0" => "Nein",
        _ => null,
    };

    // Der Aufruf von `sp_kuonensql_zugang` mit dem neuen Port (1 bis 65535) und dem Zustand `aktiv`
    // (`1` oder `0`), soweit sie angegeben sind.
    internal static string ZugangSkript(string dialekt, string? port, string? aktiv)
    {
        // Unknown dialects are rejected before any text is built, so only the nine names in
        // Dialekte reach the call.
        if (Dialekte.Contains(dialekt) == false)
        {
            throw new ArgumentException(
                "Der Dialekt \"" + Dialoge.Kuerze(dialekt) + "\" hat keinen Zugang.",
                nameof(dialekt));
        }

        var text = new StringBuilder("EXEC sp_kuonensql_zugang @dialekt = ").Append(TsqlText.Literal(dialekt));
        if (port is not null)
        {
            var portZahl = 0;
            // NumberStyles.None allows digits only: "8080" passes, while "+80", " 80", "-1", ""
            // and "70000" fail; the length check caps the text at five characters first.
            var stehtFest = port.Length <= 5 && int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out portZahl)
                && portZahl is >= 1 and <= 65535;
            if (stehtFest == false)
            {
                throw Dialoge.Feldfehler("port", "braucht eine Zahl von 1 bis 65535.");
            }

            // The parsed number is written back, so "08080" is scripted as 8080.
            text.Append(", @port = ").Append(portZahl.ToString(CultureInfo.InvariantCulture));
        }

        if (aktiv is not null)
        {
            // Only "1" switches the access on; every other value is written as 0.
            text.Append(", @aktiv = " + (aktiv == "1" ? '1' : '0'));
        }

        // The call ends with GO, so it can follow other batches, as it does in
        // ServerAnwendenAsync.
        return text.Append("\r\n").Append("GO\r\n").ToString();
    }

    internal static async ValueTask<Aenderungsskript> ZugangAnwendenAsync(
        Sitzungskontext k, Knoten bezug, Dialoge.Felder felder, CancellationToken ct)
    {
        // The single-access page uses the plain keys port and aktiv rather than the
        // zugang_<dialekt>_ keys of the server dialog.
        var port = felder.Hole("zugang", "port")?.Geaendert == true
            ? felder.Hole("zugang", "port")!.Wert ?? string.Empty : null;
        var aktiv = felder.Hole("zugang", "aktiv")?.Geaendert == true
            ? felder.Hole("zugang", "aktiv")!.Wert : null;
        // When nothing changed, Dialoge.Leer is returned before any server check, so an untouched
        // dialog works on any server.
        if (port is null && aktiv is null)
        {
            return Dialoge.Leer;
        }

        NurMitWellavikSql(k);
        var dialekt = Dialekt(bezug);
        // Unlike the server dialog, the procedure is checked here before the protection rule, and
        // the error names the changed field, preferring port.
        if (await HatZugangsprozedurAsync(k.Verbindung, ct).ConfigureAwait(false) == false)
        {
            throw Dialoge.Feldfehler(port is not null ? "port" : "aktiv",
                "lässt sich nicht ändern: " + GrundOhneZugangsprozedur);
        }

        PruefePflicht(dialekt, aktiv, "aktiv");
        List<string> hinweise = [HinweisServerweit];
        if (aktiv == "0")
        {
            hinweise.Add("Der Zugang " + dialekt + " wird geschlossen; neue Verbindungen über ihn sind danach nicht mehr möglich.");
        }

        return new Aenderungsskript(ZugangSkript(dialekt, port, aktiv), hinweise);
    }

    /// <summary>
    /// The six sys.configurations names this class reads; they set the dictionary size and form the
    /// IN list of the configuration query.
    /// </summary>
    private static readonly string[] Konfigurationen =
    [
        "min server memory (MB)", "max server memory (MB)", "max degree of parallelism",
        "cost threshold for parallelism", "optimize for ad hoc workloads", "clr enabled",
    ];

    /// <summary>
    /// Fixed order used when reading the access page by default, when applying access changes and
    /// when declaring the zugaenge keys in ServerSpezifikation.
    /// </summary>
    internal static readonly string[] Zugangsreihenfolge =
        ["mssql", "ksql", "mariadb", "mysql", "postgresql", "redis", "graphql", "influx", "influx3"];

    /// <summary>
    /// Page and field keys must match the Kennungen built in ServerAsync, ZugaengeSeiteAsync and ZugangFelder.
    /// </summary>
    internal static Dialoge.Spezifikation ServerSpezifikation { get; } = new Dialoge.Spezifikation()
        .Seite("allgemein",
        [
            ("name", Feldart.Nurlesen), ("produkt", Feldart.Nurlesen), ("fassung", Feldart.Nurlesen),
            ("kuonensql_fassung", Feldart.Nurlesen), ("ausgabe", Feldart.Nurlesen), ("plattform", Feldart.Nurlesen),
            ("sortierung", Feldart.Nurlesen), ("prozessoren", Feldart.Nurlesen), ("speicher_mb", Feldart.Nurlesen),
        ])
        .Seite("sicherheit", [("anmeldemodus", Feldart.Nurlesen)])
        .Seite("speicher", [("min_server_memory", Feldart.Zahl), ("max_server_memory", Feldart.Zahl)])
        .Seite("prozessoren", [("max_degree_of_parallelism", Feldart.Zahl)])
        .Seite("erweitert",
        [
            ("cost_threshold_for_parallelism", Feldart.Zahl),
            ("optimize_for_ad_hoc_workloads", Feldart.Wahrheit),
            ("clr_enabled", Feldart.Wahrheit),
        ])
        .Seite("zugaenge", Zugangsreihenfolge.SelectMany(d => new (string, Feldart)[]
        {
            ("zugang_" + d + "_aktiv", Feldart.Wahrheit),
            ("zugang_" + d + "_port", Feldart.Zahl),
            ("zugang_" + d + "_zustand", Feldart.Nurlesen),
        }).Append(("zugang_hinweis", Feldart.Nurlesen)).ToArray());

    /// <summary>
    /// Maps each editable configuration field to its page, key and sys.configurations name;
    /// Schalter marks the switches that take 1 or 0. Pages and keys must agree with ServerAsync and
    /// ServerSpezifikation.
    /// </summary>
    private static readonly (string Seite, string Kennung, string Name, bool Schalter)[] Konfigurationsfelder =
    [
        ("speicher", "min_server_memory", "min server memory (MB)", false),
        ("speicher", "max_server_memory", "max server memory (MB)", false),
        ("prozessoren", "max_degree_of_parallelism", "max degree of parallelism", false),
        ("erweitert", "cost_threshold_for_parallelism", "cost threshold for parallelism", false),
        ("erweitert", "optimize_for_ad_hoc_workloads", "optimize for ad hoc workloads", true),
        ("erweitert", "clr_enabled", "clr enabled", true),
    ];

    /// <summary>
    /// Keys of the single-access page built by ZugangSeite; only aktiv and port are editable there.
    /// </summary>
    internal static Dialoge.Spezifikation ZugangSpezifikation { get; } = new Dialoge.Spezifikation()
        .Seite("zugang",
        [
            ("dialekt", Feldart.Nurlesen), ("aktiv", Feldart.Wahrheit), ("port", Feldart.Zahl),
            ("port_laufend", Feldart.Nurlesen), ("laeuft", Feldart.Nurlesen), ("tls", Feldart.Nurlesen),
            ("tls_pflicht", Feldart.Nurlesen), ("adresse", Feldart.Nurlesen), ("neustart_noetig", Feldart.Nurlesen),
        ]);

    /// <summary>
    /// Keys of the setting page built by EinstellungSeite; wert is declared as text, and its
    /// numeric checks run in PruefeZahl.
    /// </summary>
    internal static Dialoge.Spezifikation EinstellungSpezifikation { get; } = new Dialoge.Spezifikation()
        .Seite("einstellung",
        [
            ("name", Feldart.Nurlesen), ("dialekt", Feldart.Nurlesen), ("wert", Feldart.Text),
            ("typ", Feldart.Nurlesen), ("bereich", Feldart.Nurlesen), ("einheit", Feldart.Nurlesen),
            ("vorgabe", Feldart.Nurlesen), ("wirkung", Feldart.Wahrheit),
        ]);

    /// <summary>
    /// The same nine dialects as Zugangsreihenfolge, kept as an ordinal set for the membership
    /// checks in Dialekt and ZugangSkript.
    /// </summary>
    private static readonly HashSet<string> Dialekte = new(StringComparer.Ordinal)
    {
        "mssql", "mariadb", "mysql", "postgresql", "redis", "graphql", "ksql", "influx", "influx3",
    };

    /// <summary>
    /// A configuration as read from sys.configurations: the current value as text, the optional
    /// bounds and whether it is an advanced option.
    /// </summary>
    internal sealed record Konfiguration(string? Wert, decimal? Minimum, decimal? Maximum, bool Erweitert);
}
