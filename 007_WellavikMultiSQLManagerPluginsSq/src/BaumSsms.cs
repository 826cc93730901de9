/*
 * Builds the child nodes and context-menu commands for the server-level tree areas: security,
 * server objects, replication and management. KinderAsync dispatches on the parent node's Kennung.
 * Fixed folder identifiers return static folder lists. Others run a catalog query through Liste,
 * Pools, Ereignissitzungen or Protokolle, which all go through Lade, so a database error yields an
 * empty list. Identifiers created here, such as "rgpool:<id>", "adm/rg/groups/<id>" and
 * "xesession:…", are parsed again by the default branches of KinderAsync and Bereich, so their
 * prefixes must stay in step. The command methods append mostly disabled commands, each with a
 * reason and a section number, to a list the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Die Server-Bäume des Studios: Sicherheit, Serverobjekte, Replikation, Verwaltung und ihre Ordner,
/// samt den Befehlen der Kontextmenüs.
/// </summary>
internal static class BaumSsms
{
    /// <summary>
    /// Recomputed on every access from BaumKataloge.AbfrageDeckel to cap the rows of each listing;
    /// a cap of 500 would give "SELECT TOP (500) ". The trailing space lets callers append the
    /// column list directly.
    /// </summary>
    private static string Zeilen => "SELECT TOP (" + BaumKataloge.AbfrageDeckel.ToString(
        CultureInfo.InvariantCulture) + ") ";

    /// <summary>Grund aller Dienstbefehle.</summary>
    internal const string GrundDienst = "Den Dienst des Servers steuert das Studio nicht (das geht im "
        + "SQL Server-Konfigurations-Manager).";

    /// <summary>Grund aller Replikationsbefehle.</summary>
    internal const string GrundReplikation = "Das Studio verwaltet die Replikation nicht.";

    /// <summary>Ein Ordnerknoten.</summary>
    internal static Knoten Ordner(string kennung, string name, bool kinder = true)
        => new(Knotenart.Bereichsordner, kennung, name, null, kinder);

    /// <summary>Ein Objektknoten mit dem Symbol als Merkmal.</summary>
    internal static Knoten Objekt(string kennung, string name, string symbol, bool kinder = false,
        Dictionary<string, string>? merkmale = null)
    {
        // A dictionary passed in by the caller is not copied: it gets the "symbol" key written
        // into it and becomes the node's attribute map.
        var m = merkmale ?? new Dictionary<string, string>(1, StringComparer.Ordinal);
        m["symbol"] = symbol;
        // Only the name part of the Objektname is set; the other three parts stay null because
        // these server-level objects belong to no database or schema.
        return new Knoten(Knotenart.Bereichsobjekt, kennung, name,
            new Objektname(null, null, name, null), kinder, null, m);
    }

    // Sicherheit
    internal static IEnumerable<Knoten> SicherheitOrdner() => new Knoten[]
    {
        Ordner("sec/credentials", "Anmeldeinformationen"),
        Ordner("sec/cryptoproviders", "Kryptografieanbieter"),
        Ordner("sec/audits", "Überwachungen"),
        Ordner("sec/auditspecs", "Serverüberwachungsspezifikationen"),
    };

    // Serverobjekte > Endpunkte: zuerst die Systemendpunkte, dann die benutzerdefinierten je Art
    internal static List<Knoten> EndpunktOrdner()
    {
        // The system endpoint folder is added first so it appears above the user-defined kind
        // folders.
        var liste = new List<Knoten> { Ordner("srvobj/endpoints/system", "Systemendpunkte") };
        // The trailing slash makes identifiers such as "srvobj/endpoints/user/TSQL" with exactly
        // four segments, which is the form the default branch of KinderAsync expects.
        liste.AddRange(Arten("srvobj/endpoints/user/"));
        return liste;
    }

    /// <summary>
    /// The suffixes must equal sys.endpoints type_desc values, because the default branch of
    /// KinderAsync puts them into the endpoint filter.
    /// </summary>
    private static IEnumerable<Knoten> Arten(string praefix) => new Knoten[]
    {
        Ordner(praefix + "DATABASE_MIRRORING", "Datenbankspiegelung"),
        Ordner(praefix + "SERVICE_BROKER", "Service Broker"),
        Ordner(praefix + "TSQL", "TSQL"),
    };

    // Replikation je Instanz, zwei feste Ordner
    internal static List<Knoten> ReplikationOrdner() => new()
    {
        Ordner("repl/publications", "Lokale Veröffentlichungen", false),
        Ordner("repl/subscriptions", "Lokale Abonnements", false),
    };

    // Verwaltung
    internal static List<Knoten> VerwaltungKinder() => new()
    {
        Ordner("adm/policy", "Richtlinienverwaltung"),
        Ordner("adm/rg", "Resource Governor"),
        Ordner("adm/xevents", "Erweiterte Ereignisse"),
        Ordner("adm/maintplans", "Wartungspläne"),
        Ordner("adm/logs", "SQL Server-Protokolle"),
        Objekt("adm/dbmail", "Datenbank-E-Mail", "Zugang"),
        Objekt("adm/dtc", "Distributed Transaction Coordinator", "Einstellung"),
    };

    /// <summary>
    /// Returns the children of a tree node by matching its Kennung. Static folders need no query,
    /// catalog folders run one capped query each, and any unknown identifier ends in an empty list.
    /// Queries run on the session's connection, and database errors become empty lists through
    /// Lade.
    /// </summary>
    internal static async ValueTask<IReadOnlyList<Knoten>> KinderAsync(
        Sitzungskontext k, Knoten eltern, CancellationToken ct)
    {
        var db = k.Verbindung;
        switch (eltern.Kennung)
        {
            // sys.credentials
            case "sec/credentials":
                // Columns after the name are assigned in order to the listed attribute names, so
                // credential_identity becomes "identitaet". The node id is "credential:" plus
                // Kennungsteil of the name.
                return await Liste(db, Zeilen + "c.name, c.credential_identity " +
                    "FROM sys.credentials AS c ORDER BY c.name",
                    "credential:", "Anmeldung", ["identitaet"], ct).ConfigureAwait(false);

            // sys.cryptographic_providers
            case "sec/cryptoproviders":
                // dll_path goes to "pfad" and is_enabled to "aktiv"; Liste turns the boolean into
                // "1" or "0".
                return await Liste(db, Zeilen + "p.name, p.dll_path, p.is_enabled " +
                    "FROM sys.cryptographic_providers AS p ORDER BY p.name",
                    "cryptoprovider:", "Schluessel", ["pfad", "aktiv"], ct).ConfigureAwait(false);

            // sys.server_audits
            case "sec/audits":
                return await Liste(db, Zeilen + "a.name, a.type_desc, a.is_state_enabled " +
                    "FROM sys.server_audits AS a ORDER BY a.name",
                    "audit:", "Einstellung", ["typ", "aktiv"], ct).ConfigureAwait(false);

            // sys.server_audit_specifications
            case "sec/auditspecs":
                return await Liste(db, Zeilen + "s.name, s.is_state_enabled " +
                    "FROM sys.server_audit_specifications AS s ORDER BY s.name",
                    "auditspec:", "Einstellung", ["aktiv"], ct).ConfigureAwait(false);

            // Systemendpunkte: je Art ein Ordner
            case "srvobj/endpoints/system":
            {
                // System endpoints get the same three kind folders as user endpoints, only under
                // the "system/" prefix.
                var liste = new List<Knoten>();
                liste.AddRange(Arten("srvobj/endpoints/system/"));
                return liste;
            }

            // Verbindungsserver > Anbieter: die OLE DB-Provider des Servers
            case "srvobj/linkedservers/providers":
                // A procedure call takes no TOP, so this listing is not capped. merkmalSpalten
                // reads "beschreibung" from column 2 instead of the default column 1.
                return await Liste(db, "EXEC master.dbo.xp_enum_oledb_providers", "provider:", "Zugang",
                    ["beschreibung"], ct, merkmalSpalten: [2]).ConfigureAwait(false);

            // Richtlinienverwaltung: drei statische Ordner
            case "adm/policy":
                // Fixed subfolders; their identifiers are handled by the cases that follow.
                return new[]
                {
                    Ordner("adm/policy/policies", "Richtlinien"),
                    Ordner("adm/policy/conditions", "Bedingungen"),
                    Ordner("adm/policy/facets", "Facets"),
                };

            // msdb.dbo.syspolicy_policies
            case "adm/policy/policies":
                return await Liste(db, Zeilen + "p.name, p.is_enabled " +
                    "FROM msdb.dbo.syspolicy_policies AS p ORDER BY p.name",
                    "policy:", "Einstellung", ["aktiv"], ct).ConfigureAwait(false);

            // syspolicy_conditions.facet ist der Facet-Name
            case "adm/policy/conditions":
                return await Liste(db, Zeilen + "c.name, c.facet " +
                    "FROM msdb.dbo.syspolicy_conditions AS c ORDER BY c.name",
                    "condition:", "Einstellung", ["facet"], ct).ConfigureAwait(false);

            // msdb.dbo.syspolicy_management_facets
            case "adm/policy/facets":
                return await Liste(db, Zeilen + "f.name FROM msdb.dbo.syspolicy_management_facets AS f " +
                    "ORDER BY f.name", "facet:", "Einstellung", [], ct).ConfigureAwait(false);

            // Resource Governor: zwei statische Ordner
            case "adm/rg":
                return new[]
                {
                    Ordner("adm/rg/pools", "Ressourcenpools"),
                    Ordner("adm/rg/external", "Externe Ressourcenpools"),
                };

            // Ressourcenpools: zuerst der Ordner der Systempools, dann die benutzerdefinierten Pools
            case "adm/rg/pools":
            {
                // The system pools get their own folder, placed before the user-defined pools that
                // Pools returns for pool_id > 2.
                var system = Ordner("adm/rg/pools/system", "Systemressourcenpools");
                var pools = await Pools(db, false, ct).ConfigureAwait(false);
                return [system, .. pools];
            }

            case "adm/rg/pools/system":
                // Lists only the pools with pool_id <= 2, the complement of the user pool listing
                // above.
                return await Pools(db, true, ct).ConfigureAwait(false);

            // sys.resource_governor_external_resource_pools
            case "adm/rg/external":
                return await Liste(db, Zeilen + "p.name FROM " +
                    "sys.resource_governor_external_resource_pools AS p ORDER BY p.name",
                    "rgextpool:", "Einstellungsgruppe", [], ct).ConfigureAwait(false);

            // Erweiterte Ereignisse: ein Ordner Sitzungen
            case "adm/xevents":
                return new[] { Ordner("adm/xevents/sessions", "Sitzungen") };

            // sys.server_event_sessions mit ihrem Zustand aus sys.dm_xe_sessions
            case "adm/xevents/sessions":
                // Runs its own query because each row also carries the running state.
                return await Ereignissitzungen(db, ct).ConfigureAwait(false);

            // msdb.dbo.sysmaintplan_plans
            case "adm/maintplans":
                return await Liste(db, Zeilen + "p.name, p.create_date " +
                    "FROM msdb.dbo.sysmaintplan_plans AS p ORDER BY p.name",
                    "maintplan:", "Job", ["erstellt"], ct).ConfigureAwait(false);

            // Die Fehlerprotokolle des Servers
            case "adm/logs":
                // sp_enumerrorlogs returns a row per log, which Protokolle turns into named nodes.
                return await Protokolle(db, ct).ConfigureAwait(false);

            // Identifiers matching no fixed case are checked by prefix. For "rgpool:5", the child
            // is the folder "adm/rg/groups/5". That folder is then parsed with NumberStyles.None,
            // so only plain digits are accepted, and it lists the workload groups where g.pool_id
            // = 5 with ids starting "rggroup:5:". A value such as "-1" or "abc" fails the parse
            // and falls through to the empty list.
            default:
            {
                // Serverobjekte > Endpunkte > <Systemendpunkte/Benutzerdefinierte Endpunkte> > <Art>
                if (eltern.Kennung.StartsWith("srvobj/endpoints/", StringComparison.Ordinal))
                {
                    // For example "srvobj/endpoints/system/TSQL" splits into four parts: "srvobj",
                    // "endpoints", "system" and "TSQL".
                    string[] teile = eltern.Kennung.Split('/');
                    // The pattern lets only the three fixed kind words through, and only these
                    // ever reach the SQL text below.
                    if (teile.Length == 4 && teile[3] is "DATABASE_MIRRORING" or "SERVICE_BROKER" or "TSQL")
                    {
                        // Any side other than "system" is treated as user-defined in the filter
                        // below.
                        string seite = teile[2];
                        string art = teile[3];
                        // Ids below 65536 count as system endpoints and the rest as user-defined,
                        // so "system/TSQL" filters with "e.endpoint_id < 65536 AND e.type_desc =
                        // N'TSQL'".
                        return await BaumServerobjekte.LadeEndpunkteAsync(db,
                            (seite == "system" ? "e.endpoint_id < 65536" : "e.endpoint_id >= 65536")
                            + " AND e.type_desc = N'" + art + "'", ct).ConfigureAwait(false);
                    }
                }

                // Ein Ressourcenpool enthält den Ordner seiner Arbeitsauslastungsgruppen
                if (eltern.Kennung.StartsWith("rgpool:", StringComparison.Ordinal))
                    return new[] { Ordner("adm/rg/groups/" + eltern.Kennung["rgpool:".Length..],
                        "Arbeitsauslastungsgruppen") };

                // "adm/rg/groups/<pool_id>": die Arbeitsauslastungsgruppen des Pools
                if (eltern.Kennung.StartsWith("adm/rg/groups/", StringComparison.Ordinal)
                    && int.TryParse(eltern.Kennung["adm/rg/groups/".Length..],
                        NumberStyles.None, CultureInfo.InvariantCulture, out int pool))
                    return await Liste(db, Zeilen + "g.name FROM sys.resource_governor_workload_groups "
                        + "AS g WHERE g.pool_id = " + pool.ToString(CultureInfo.InvariantCulture)
                        + " ORDER BY g.name", "rggroup:" + pool.ToString(CultureInfo.InvariantCulture) + ":",
                        "Einstellung", [], ct).ConfigureAwait(false);

                // This also covers the replication folders, which are created with kinder set to
                // false.
                return [];
            }
        }
    }

    /// <summary>
    /// The system flag picks the pool_id range: "&lt;= 2" for system pools, "&gt; 2" for user
    /// pools. Rows without a numeric id or with an empty name are skipped. Each pool becomes an
    /// expandable "rgpool:&lt;id&gt;" node, which KinderAsync then expands into its workload group
    /// folder.
    /// </summary>
    private static async ValueTask<List<Knoten>> Pools(DbConnection v, bool system, CancellationToken ct)
    {
        string text = Zeilen + "p.pool_id, p.name FROM sys.resource_governor_resource_pools AS p "
            + "WHERE p.pool_id " + (system ? "<= 2" : "> 2") + " ORDER BY p.name";
        return await Lade(v, text, (l, n) =>
        {
            // A missing or non-numeric id drops the row, since the id is what the node identifier
            // is built from.
            long? id = Leserhilfen.Zahl(l, 0, n);
            if (!id.HasValue) return null;
            string? name = Leserhilfen.Text(l, 1, n, 512);
            return name is { Length: > 0 }
                ? Objekt("rgpool:" + id.Value.ToString(CultureInfo.InvariantCulture), name,
                    "Einstellungsgruppe", kinder: true)
                : null;
        }, ct).ConfigureAwait(false);
    }

    // sys.server_event_sessions mit dem Zustand gestartet/beendet: das Symbol zeigt, ob die Sitzung läuft
    private static async ValueTask<List<Knoten>> Ereignissitzungen(DbConnection v, CancellationToken ct)
    {
        // Uses its own fixed TOP instead of Zeilen. The second column is 1 when a row with the
        // same name exists in sys.dm_xe_sessions and 0 otherwise, thanks to the LEFT JOIN.
        const string text = """
            SELECT TOP (100001) s.name, CASE WHEN x.name IS NULL THEN 0 ELSE 1 END
            FROM sys.server_event_sessions AS s
            LEFT JOIN sys.dm_xe_sessions AS x ON x.name = s.name
            ORDER BY s.name
            """;
        return await Lade(v, text, (l, n) =>
        {
            string? name = Leserhilfen.Text(l, 0, n, 512);
            if (name is null or not { Length: > 0 }) return null;
            // A null value compares unequal to 1, so an unreadable state counts as not running.
            bool laeuft = Leserhilfen.Zahl(l, 1, n) == 1;
            // The "zustand" attribute is what Bereich later reads to decide whether start or stop
            // is offered, so its values must match the check there.
            return Objekt("xesession:" + BaumKataloge.Kennungsteil(name),
                name, laeuft ? "laeuft" : "profiler",
                merkmale: new(2, StringComparer.Ordinal)
                    { ["zustand"] = laeuft ? "Gestartet" : "Beendet" });
        }, ct).ConfigureAwait(false);
    }

    // Die Fehlerprotokolle: Nr. 0 ist das aktuelle, die übrigen sind Archive
    private static async ValueTask<List<Knoten>> Protokolle(DbConnection v, CancellationToken ct)
    {
        // Column 0 is the log number and column 1 a date, read as a plain invariant-culture
        // string.
        return await Lade(v, "EXEC master.dbo.sp_enumerrorlogs", (l, n) =>
        {
            // A row without a number is skipped.
            long? nr = Leserhilfen.Zahl(l, 0, n);
            if (nr is null) return null;
            // The n > 1 guard protects a result that has only one column.
            string? datum = n > 1 && !l.IsDBNull(1)
                ? Convert.ToString(l.GetValue(1), CultureInfo.InvariantCulture) : null;
            // Number 0 gives "Aktuell", and with a date "Aktuell - <date>". Number 3 without a
            // date gives "Archiv Nr. 3".
            string name = (nr == 0 ? "Aktuell" : "Archiv Nr. "
                + nr.Value.ToString(CultureInfo.InvariantCulture))
                + (string.IsNullOrEmpty(datum) ? string.Empty : " - " + datum);
            // The identifier uses the number, not the display name, so it stays stable whatever
            // date text is shown.
            return Objekt("errorlog:" + nr.Value.ToString(CultureInfo.InvariantCulture),
                name, "Sicherungseintrag");
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Generic row mapper for most listings. The name comes from nameSpalte, and attribute i comes
    /// from column i+1 unless merkmalSpalten gives explicit positions. In that case it needs at
    /// least one entry per attribute name.
    /// </summary>
    private static ValueTask<List<Knoten>> Liste(DbConnection v, string text, string praefix,
        string symbol, string[] merkmale, CancellationToken ct, int nameSpalte = 0,
        int[]? merkmalSpalten = null) => Lade(v, text, (l, n) =>
    {
        var n1 = Leserhilfen.Text(l, nameSpalte, n, 512);
        // Rows with a null or empty name produce no node.
        if (n1 is null or not { Length: > 0 }) return null;
        var m = new Dictionary<string, string>(merkmale.Length + 1, StringComparer.Ordinal);
        for (int i = 0; i < merkmale.Length; i++)
        {
            int spalte = merkmalSpalten is null ? i + 1 : merkmalSpalten[i];
            // A column at or beyond n, or a DBNull value, leaves that attribute out instead of
            // failing.
            if (spalte >= n || l.IsDBNull(spalte)) continue;
            // Under the invariant culture a boolean converts to "True" or "False", which the step
            // below maps to "1" or "0". Values longer than 64 characters keep only their first 64,
            // and empty strings are not stored.
            string? merkmal = Convert.ToString(l.GetValue(spalte), CultureInfo.InvariantCulture);
            // Wahrheitswerte werden zu "1"/"0", lange Werte gekürzt.
            if (merkmal is { Length: > 0 })
                m[merkmale[i]] = merkmal == "True" ? "1" : merkmal == "False" ? "0"
                    : merkmal.Length > 64
                        ? merkmal[..64] : merkmal;
        }
        // Nodes with equal names would get equal identifiers, since the id is the prefix plus
        // Kennungsteil of the name.
        return Objekt(praefix + BaumKataloge.Kennungsteil(n1), n1, symbol, merkmale: m);
    }, ct);

    // Wie BaumKataloge.LadeAsync, aber ein Datenbankfehler ergibt eine leere Liste.
    private static async ValueTask<List<Knoten>> Lade(DbConnection v, string text,
        Func<System.Data.Common.DbDataReader, int, Knoten?> zeile, CancellationToken ct)
    {
        // Only DbException is caught; any other exception reaches the caller.
        try { return await BaumKataloge.LadeAsync(v, text, null, zeile, ct).ConfigureAwait(false); }
        catch (DbException)
        {
            // If the token was cancelled, the error surfaces as a cancellation instead of being
            // hidden as an empty list.
            ct.ThrowIfCancellationRequested();
            return [];
        }
    }

    // Ein abgeschalteter Befehl mit Begründung
    private static Befehl Aus(string kennung, string text, string grund, int abschnitt)
        => Befehlsbau.Aus(kennung, text, new DialogZiel(Dialogart.Eigenschaften), grund)
            with { Abschnitt = abschnitt };

    /// <summary>
    /// Appends the always-disabled "Berichte" command to the given section; most menus here end
    /// with it.
    /// </summary>
    private static void Berichte(List<Befehl> liste, int abschnitt)
        => liste.Add(Aus("berichte", "Berichte", "Das Studio kann das (noch) nicht.", abschnitt));

    /// <summary>
    /// Appends a disabled "Eigenschaften" entry to the given section.
    /// </summary>
    private static void Eigenschaften(List<Befehl> liste, int abschnitt)
        => liste.Add(Aus("dialog.eigenschaften", "Eigenschaften", "Dialog folgt", abschnitt));

    /// <summary>
    /// Server context menu: the five service commands in section 10, policies and facets in 11,
    /// PowerShell in 12 and reports in 13. All are disabled.
    /// </summary>
    internal static void Server(List<Befehl> liste)
    {
        foreach (var (kennung, text) in new[]
        {
            ("dienst.starten", "Starten"), ("dienst.beenden", "Beenden"),
            ("dienst.anhalten", "Anhalten"), ("dienst.fortsetzen", "Fortsetzen"),
            ("dienst.neustart", "Neu starten")
        })
            liste.Add(Aus(kennung, text, GrundDienst, 10));
        // Richtlinien and Facets share section 11 and carry the same reason text.
        liste.Add(Aus("richtlinien", "Richtlinien", "Das Studio kann das (noch) nicht.", 11));
        liste.Add(Aus("facets", "Facets", "Das Studio kann das (noch) nicht.", 11));
        liste.Add(Aus("powershell", "PowerShell starten",
            "Die Oberfläche des Studios startet keine PowerShell.", 12));
        Berichte(liste, 13);
    }

    /// <summary>
    /// New login and new server role stay disabled; their reason points to the Anmeldungen and
    /// Serverrollen folders themselves.
    /// </summary>
    internal static void Sicherheit(List<Befehl> liste)
    {
        liste.Add(Aus("neu.anmeldung", "Neu > Anmeldung…",
            "Neu im Ordner selbst (Rechtsklick auf Anmeldungen bzw. Serverrollen).", 1));
        liste.Add(Aus("neu.serverrolle", "Neu > Serverrolle…",
            "Neu im Ordner selbst (Rechtsklick auf Anmeldungen bzw. Serverrollen).", 1));
        // The four "Neu > …" entries for the security subfolders all go into section 1.
        foreach (var (kennung, text) in new[]
        {
            ("neu.anmeldeinformation", "Anmeldeinformationen…"),
            ("neu.kryptografieanbieter", "Kryptografieanbieter…"),
            ("neu.ueberwachung", "Überwachung…"),
            ("neu.ueberwachungsspezifikation", "Serverüberwachungsspezifikation…"),
        })
            liste.Add(Aus(kennung, "Neu > " + text, "Das Studio kann das (noch) nicht.", 1));
        Berichte(liste, 2);
    }

    /// <summary>
    /// Server objects menu: two disabled "Neu" entries in section 1, then reports in section 2.
    /// </summary>
    internal static void Serverobjekte(List<Befehl> liste)
    {
        foreach (var (kennung, text) in new[]
        {
            ("neu.sicherungsmedium", "Neu > Sicherungsmedium…"),
            ("neu.verbindungsserver", "Neu > Verbindungsserver…"),
        })
            liste.Add(Aus(kennung, text, "Das Studio kann das (noch) nicht.", 1));
        Berichte(liste, 2);
    }

    /// <summary>
    /// Every replication command carries GrundReplikation as its reason and is spread over sections
    /// 1 to 3, with reports in section 4.
    /// </summary>
    internal static void Replikation(List<Befehl> liste)
    {
        liste.Add(Aus("repl.verteilung", "Verteilung konfigurieren…", GrundReplikation, 1));
        liste.Add(Aus("repl.monitor", "Replikationsmonitor starten", GrundReplikation, 2));
        liste.Add(Aus("repl.skripts", "Skripts generieren…", GrundReplikation, 2));
        liste.Add(Aus("repl.kennwoerter", "Replikationskennwörter aktualisieren…", GrundReplikation, 2));
        liste.Add(Aus("repl.neu.veroeffentlichung", "Neu > Veröffentlichung…", GrundReplikation, 3));
        liste.Add(Aus("repl.neu.oracle", "Neu > Oracle-Veröffentlichung…", GrundReplikation, 3));
        liste.Add(Aus("repl.neu.abonnements", "Neu > Abonnements…", GrundReplikation, 3));
        Berichte(liste, 4);
    }

    // SQL Server-Agent: Neu, Multiserververwaltung und die Dienstbefehle
    internal static void Agent(List<Befehl> liste)
    {
        // The five "Neu > …" agent entries and the multiserver entry share section 1.
        foreach (var (kennung, text) in new[]
        {
            ("agent.neu.auftrag", "Auftrag…"), ("agent.neu.warnung", "Warnung…"),
            ("agent.neu.operator", "Operator…"), ("agent.neu.proxy", "Proxy…"),
            ("agent.neu.zeitplan", "Zeitplan…"),
        })
            liste.Add(Aus(kennung, "Neu > " + text, "Das Studio kann das (noch) nicht.", 1));
        liste.Add(Aus("agent.multiserver", "Multiserververwaltung",
            "Das Studio kann das (noch) nicht.", 1));
        // The agent service commands reuse GrundDienst in section 2.
        liste.Add(Aus("agent.dienst.starten", "Starten", GrundDienst, 2));
        liste.Add(Aus("agent.dienst.beenden", "Beenden", GrundDienst, 2));
        liste.Add(Aus("agent.dienst.neustart", "Neu starten", GrundDienst, 2));
        liste.Add(Aus("powershell", "PowerShell starten",
            "Die Oberfläche des Studios startet keine PowerShell.", 3));
        Berichte(liste, 4);
        Eigenschaften(liste, 5);
    }

    // Die Befehle der Knoten in diesem Bereich
    internal static void Bereich(Knoten knoten, List<Befehl> liste)
    {
        // Fixed identifiers are matched first. In the default branch the prefixes are tried in
        // order: "xesession:", "rgpool:", "adm/rg/groups/" and "rggroup:". Any other node gets
        // only the reports entry.
        switch (knoten.Kennung)
        {
            // The publications menu reuses the replication command identifiers with other labels
            // and sections than Replikation.
            case "repl/publications":
                liste.Add(Aus("repl.neu.veroeffentlichung", "Neue Veröffentlichung…", GrundReplikation, 1));
                liste.Add(Aus("repl.neu.oracle", "Neue Oracle-Veröffentlichung…", GrundReplikation, 1));
                liste.Add(Aus("repl.monitor", "Replikationsmonitor starten", GrundReplikation, 2));
                liste.Add(Aus("repl.skripts", "Skripts generieren…", GrundReplikation, 2));
                liste.Add(Aus("repl.verteilung", "Verteilung konfigurieren…", GrundReplikation, 3));
                Berichte(liste, 4);
                break;
            case "repl/subscriptions":
                liste.Add(Aus("repl.neu.abonnements", "Neue Abonnements…", GrundReplikation, 1));
                liste.Add(Aus("repl.monitor", "Replikationsmonitor starten", GrundReplikation, 2));
                liste.Add(Aus("repl.skripts", "Skripts generieren…", GrundReplikation, 2));
                Berichte(liste, 3);
                break;
            case "adm/logs":
                liste.Add(Aus("logs.konfigurieren", "Konfigurieren", "Das Studio kann das (noch) nicht.", 1));
                liste.Add(Aus("logs.sicht", "Sicht", "Das Studio kann das (noch) nicht.", 1));
                Berichte(liste, 2);
                break;
            case "adm/xevents/sessions":
                liste.Add(Aus("xe.neu", "Neue Sitzung…", "Das Studio kann das (noch) nicht.", 1));
                Berichte(liste, 2);
                break;
            // Datenbank-E-Mail: konfigurieren, Test, Protokoll
            case "adm/dbmail":
                liste.Add(Aus("dbmail.konfigurieren", "Datenbank-E-Mail konfigurieren",
                    "Das Studio kann das (noch) nicht.", 1));
                liste.Add(Aus("dbmail.test", "Test-E-Mail senden…",
                    "Das Studio kann das (noch) nicht.", 1));
                liste.Add(Aus("dbmail.protokoll", "Datenbank-E-Mail-Protokoll anzeigen",
                    "Das Studio kann das (noch) nicht.", 1));
                Berichte(liste, 2);
                break;
            default:
                // A session node with an empty object name fails this test and ends with the
                // reports entry alone.
                if (knoten.Kennung.StartsWith("xesession:", StringComparison.Ordinal)
                    && knoten.Objekt?.Name is { Length: > 0 } sitzung)
                {
                    // Reads the state that Ereignissitzungen stored; missing attributes give null,
                    // which counts as not running.
                    bool laeuft = knoten.Merkmale?.GetValueOrDefault("zustand") == "Gestartet";
                    // The session name passes through TsqlText.Klammer before it goes into the
                    // statement text.
                    string klammer = TsqlText.Klammer(sitzung);
                    // Exactly one of start and stop is runnable. For a stopped session, start
                    // carries "ALTER EVENT SESSION <name> ON SERVER STATE = START;" and stop is
                    // disabled with "Die Sitzung läuft nicht.".
                    liste.Add(laeuft
                        ? Aus("xe.starten", "Sitzung starten", "Die Sitzung läuft schon.", 1)
                        : new Befehl("xe.starten", "Sitzung starten", new AbfrageZiel(
                            "ALTER EVENT SESSION " + klammer + " ON SERVER STATE = START;")));
                    // The mirror case: a running session can be stopped, while its start entry
                    // above is disabled.
                    liste.Add(laeuft
                        ? new Befehl("xe.beenden", "Sitzung beenden", new AbfrageZiel(
                            "ALTER EVENT SESSION " + klammer + " ON SERVER STATE = STOP;"))
                        : Aus("xe.beenden", "Sitzung beenden", "Die Sitzung läuft nicht.", 1));
                    // Live data is always disabled; only the reason changes with the state.
                    liste.Add(Aus("xe.livedaten", "Livedaten ansehen",
                        laeuft ? "Livedaten zeigt der Profiler (XEvent Profiler)."
                            : "Die Sitzung läuft nicht.", 2));
                    liste.Add(Aus("xe.neu", "Neue Sitzung…", "Das Studio kann das (noch) nicht.", 3));
                    liste.Add(Aus("xe.exportieren", "Sitzung exportieren…", "Das Studio kann das (noch) nicht.", 3));
                    liste.Add(Aus("xe.skript", "Skript für Sitzung als",
                        "Das Studio kann das (noch) nicht.", 4));
                    liste.Add(Aus("powershell", "PowerShell starten",
                        "Die Oberfläche des Studios startet keine PowerShell.", 5));
                    Berichte(liste, 6);
                    liste.Add(Aus("loeschen", "Löschen", "Das Studio kann das (noch) nicht.", 7));
                    Eigenschaften(liste, 8);
                    break;
                }
                // Ressourcenpool
                if (knoten.Kennung.StartsWith("rgpool:", StringComparison.Ordinal))
                {
                    // Resource pool menu: scripting in section 1, policies and facets in 2, then
                    // reports and properties.
                    liste.Add(Aus("skript.rgpool", "Skripterstellung des Ressourcenpools als",
                        "Das Studio kann das (noch) nicht.", 1));
                    liste.Add(Aus("richtlinien", "Richtlinien", "Das Studio kann das (noch) nicht.", 2));
                    liste.Add(Aus("facets", "Facets", "Das Studio kann das (noch) nicht.", 2));
                    Berichte(liste, 3);
                    Eigenschaften(liste, 4);
                    break;
                }
                // Ordner der Arbeitsauslastungsgruppen
                if (knoten.Kennung.StartsWith("adm/rg/groups/", StringComparison.Ordinal))
                {
                    // The workload group folder offers a new group in section 1.
                    liste.Add(Aus("rg.neu.gruppe", "Neue Arbeitsauslastungsgruppe…",
                        "Das Studio kann das (noch) nicht.", 1));
                    Berichte(liste, 2);
                    Eigenschaften(liste, 3);
                    break;
                }
                // A single workload group offers the same "new group" command as its folder, plus
                // scripting, delete and properties.
                if (knoten.Kennung.StartsWith("rggroup:", StringComparison.Ordinal))
                {
                    liste.Add(Aus("rg.neu.gruppe", "Neue Arbeitsauslastungsgruppe…",
                        "Das Studio kann das (noch) nicht.", 1));
                    liste.Add(Aus("skript.rggroup", "Skripterstellung der Arbeitsauslastungsgruppe als",
                        "Das Studio kann das (noch) nicht.", 2));
                    liste.Add(Aus("richtlinien", "Richtlinien", "Das Studio kann das (noch) nicht.", 3));
                    liste.Add(Aus("facets", "Facets", "Das Studio kann das (noch) nicht.", 3));
                    Berichte(liste, 4);
                    liste.Add(Aus("loeschen", "Löschen", "Das Studio kann das (noch) nicht.", 5));
                    Eigenschaften(liste, 6);
                    break;
                }
                // The fallback for every other node in this area.
                Berichte(liste, 1);
                break;
        }
    }
}
