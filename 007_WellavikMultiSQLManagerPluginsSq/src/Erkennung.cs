using System.Data.Common;
using System.Globalization;
using Wellavik.MultiSQLManager.Core;
using Wellavik.Data.Tds;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Erkennt, was der angemeldete SQL Server hergibt. Fehlt eine Fähigkeit, steht ihr Grund im Befund.
/// </summary>
internal static partial class Erkennung
{
    private const int MaxDialekte = 64, MaxGrund = 500, MaxDialektname = 64, MaxText = 256;

    internal const string ZugangAlle = "zugang:*";

    /// <summary>
    /// One row of eleven values. OBJECT_ID yields NULL where the ledger view does not exist.
    /// </summary>
    internal const string Abfrage =
        "SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)),\r\n" +
        "       CAST(SERVERPROPERTY('ProductMajorVersion') AS nvarchar(128)),\r\n" +
        "       CAST(SERVERPROPERTY('Edition') AS nvarchar(256)),\r\n" +
        "       CAST(SERVERPROPERTY('EngineEdition') AS int),\r\n" +
        "       CAST(SERVERPROPERTY('WellavikSqlVersion') AS nvarchar(128)),\r\n" +
        "       CAST(@@VERSION AS nvarchar(1024)),\r\n" +
        "       IS_SRVROLEMEMBER('sysadmin'),\r\n" +
        // HAS_PERMS_BY_NAME(NULL,NULL,...) prüft den Server, nicht eine Datenbank.
        "       HAS_PERMS_BY_NAME(NULL, NULL, 'ALTER ANY CONNECTION'),\r\n" +
        "       HAS_PERMS_BY_NAME(N'msdb.dbo.sysjobs', N'OBJECT', N'SELECT'),\r\n" +
        "       OBJECT_ID(N'sys.database_ledger_transactions'),\r\n" +
        // Nullbar: SQL Server Express hat den Agenten nicht.
        "       (SELECT CAST(c.value_in_use AS int) FROM sys.configurations AS c WHERE c.name = N'Agent XPs')";

    internal const string Planspalte = "Microsoft SQL Server 2005 XML Showplan";

    /// <summary>Die Sprachstufe von SQL Server 2025 (Fassung 17), die WellavikSQL mindestens
    /// erreicht. Vektortyp und JSON-Index gibt es erst ab dieser Stufe.</summary>
    internal const int WellavikSqlSprachstufe = 17;

    /// <summary>Kennt die Sitzung SHOWPLAN? Ein Nein ist ein Ergebnis, kein Fehler.</summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Auf allgemeine Ausnahmetypen nicht abfangen",
        Justification = "Berechtigungsfehler beim Abfragen sind hier keine Ausnahmen.")]
    internal static async ValueTask<bool> KenntShowplanAsync(DbConnection verbindung, CancellationToken ct)
    {
        try
        {
            await using (DbCommand b1 = verbindung.CreateCommand())
            {
                b1.CommandText = "SET SHOWPLAN_XML ON";
                await b1.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            bool gekannt;
            try
            {
                await using DbCommand b2 = verbindung.CreateCommand();
                b2.CommandText = "SELECT 1 AS msm_planprobe";
                await using DbDataReader leser = await b2.ExecuteReaderAsync(ct).ConfigureAwait(false);
                // Under SHOWPLAN_XML the SELECT is not executed; SQL Server returns a single
                // column named by Planspalte that holds the plan. So one column with exactly that
                // name proves the session can use SHOWPLAN.
                gekannt = leser.FieldCount == 1 && string.Equals(leser.GetName(0), Planspalte, StringComparison.Ordinal);
            }
            finally
            {
                // Runs even when the probe fails. Without it the session would keep returning
                // plans instead of results for every later statement.
                await using DbCommand b3 = verbindung.CreateCommand();
                b3.CommandText = "SET SHOWPLAN_XML OFF";
                await b3.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            return gekannt;
        }
        catch (DbException)
        {
            // Covers all three commands, including switching SHOWPLAN off. A failure there also
            // yields false, even if the probe itself succeeded.
            return false;
        }
    }

    internal static System.Nullable<bool> AgentLaeuftNach(IReadOnlyList<string> zustaende)
    {
        // Null ("not set up") is kept apart from false ("present but not running").
        if (zustaende.Count == 0)                            // der Agent ist nicht eingerichtet
            { return null; }
        foreach (string z in zustaende)
            { if (string.Equals(z, "Running", StringComparison.OrdinalIgnoreCase)) { return true; } }
        return false;
    }

    internal static async ValueTask<bool> AgentLaeuftAsync(DbConnection verbindung, CancellationToken ct)
    {
        try
        {
            await using DbCommand b = verbindung.CreateCommand();
            b.CommandText = "SELECT status_desc FROM sys.dm_server_services WHERE servicename LIKE N'SQL Server Agent%'";
            await using DbDataReader r = await b.ExecuteReaderAsync(ct).ConfigureAwait(false);
            List<string> zustaende = new(4);
            // Reads at most 16 rows. The FieldCount check avoids reading column 0 of a result that
            // has no columns.
            for (int i = 0; i < 16 && r.FieldCount > 0 && await r.ReadAsync(ct).ConfigureAwait(false); i++)
                { zustaende.Add(Leserhilfen.Text(r, 0, r.FieldCount, MaxDialektname)); }
            // No rows means the Agent is not set up. That null is treated as running, as is a
            // failed query below, so only an explicit non-Running status reports it as stopped.
            return AgentLaeuftNach(zustaende) ?? true;
        }
        catch (Exception e) when (IstErfragefehler(e))
            { ct.ThrowIfCancellationRequested(); return true; }   // ohne Auskunft gilt der Agent als laufend
    }

    internal static (bool IstWellavik, string? Hinweis) BestimmeWellavikSql(bool? vomTreiber, bool vonServerproperty)
    {
        // Either source suffices. Example: vomTreiber false with the property set gives true and a
        // hint; vomTreiber null never produces a hint.
        bool wert = vomTreiber == true || vonServerproperty;
        string? hinweis = vomTreiber is { } t && t != vonServerproperty
            ? $"Die Erkennung von WellavikSQL ist uneinheitlich: PRELOGIN meldet {(t ? "WellavikSQL" : "keinen WellavikSQL")}, SERVERPROPERTY('WellavikSqlVersion') ist {(vonServerproperty ? "gesetzt" : "NULL")}. Der Server wird als {(wert ? "WellavikSQL" : "SQL Server")} behandelt."
            : null;
        return (wert, hinweis);
    }

    /// <summary>Die Sprachstufe. WellavikSQL erreicht den 2025-Umfang auf jeden Fall, darüber
    /// hinaus das, was der Server selbst meldet.</summary>
    internal static int Hauptfassung(string haupt, string? fassung, bool istWellavik)
    {
        // Example: haupt "16" on WellavikSQL gives 17; haupt "18" stays 18.
        return istWellavik
            ? Math.Max(Hauptfassung(haupt, fassung), WellavikSqlSprachstufe)
            : Hauptfassung(haupt, fassung);
    }

    internal static int Hauptfassung(string haupt, string? fassung)
    {
        // NumberStyles.None rejects signs and whitespace. If haupt does not parse, the prefix of
        // ProductVersion is used: "15.0.2000.5" gives 15. Null or unparseable input gives 0, which
        // fails every version gate in Ableiten.
        if (int.TryParse(haupt, NumberStyles.None, CultureInfo.InvariantCulture, out int stufe))
            { return stufe; }
        if (fassung is null)
            { return 0; }
        int punkt = fassung.IndexOf('.', StringComparison.Ordinal);
        return int.TryParse(punkt < 0 ? fassung.AsSpan() : fassung.AsSpan(0, punkt), NumberStyles.None,
            CultureInfo.InvariantCulture, out int wert) ? wert : 0;
    }

    /// <summary>Der Produktname. Ein erkannter WellavikSQL geht dem Engine-Edition-Code vor.</summary>
    private static string? Produktname(bool istWellavik, int? engine) => istWellavik
        ? "WellavikSQL"
        : engine switch
        {
            5 => "Azure SQL Database",
            8 => "Azure SQL Managed Instance",
            _ => "Microsoft SQL Server",
        };

    /// <summary>
    /// Leitet aus der Kennung und den Eingaben ab, welche Fähigkeiten der Server anbietet,
    /// und begründet jede fehlende.
    /// </summary>
    internal static Faehigkeiten Ableiten(Serverkennung server, Erkennungseingaben e, IReadOnlyList<Zusatzbereich> zusatz, string? hinweis)
    {
        ArgumentNullException.ThrowIfNull(server);
        ArgumentNullException.ThrowIfNull(zusatz);
        Faehigkeit angeboten = Immer;
        Dictionary<Faehigkeit, string> begruendung = new();
        if (hinweis is not null)
            { begruendung[Faehigkeit.Keine] = hinweis; }

        // EngineEdition 5 is Azure SQL Database and 4 is Express.
        bool azure = server.EngineEdition == 5;
        bool express = server.EngineEdition == 4;
        if (azure) // Azure SQL Database sichert selbst
        {
            begruendung[Faehigkeit.Sicherung] = "Azure SQL Database sichert selbst";
            begruendung[Faehigkeit.Wiederherstellung] = "Azure SQL Database sichert selbst";
        }
        else
            { angeboten |= Faehigkeit.Sicherung | Faehigkeit.Wiederherstellung; }
        if (e.KannSitzungBeenden)
            { angeboten |= Faehigkeit.SitzungBeenden; }
        else
            { begruendung[Faehigkeit.SitzungBeenden] = "Die Berechtigung ALTER ANY CONNECTION fehlt"; }
        if (express)
            { begruendung[Faehigkeit.AgentJobs] = "SQL Server Express hat keinen SQL Server Agent"; }
        else if (azure)
            { begruendung[Faehigkeit.AgentJobs] = "Azure SQL Database hat keinen SQL Server Agent"; }
        else if (!e.AgentLesbar)
            { begruendung[Faehigkeit.AgentJobs] = "msdb.dbo.sysjobs ist nicht lesbar"; }
        else
            { angeboten |= Faehigkeit.AgentJobs; }
        // Ohne Aufgabenplanung gilt ihr Grund auch für den laufenden Agenten.
        if (((angeboten & Faehigkeit.AgentJobs) is not 0))
        {
            if (e.AgentLaeuft)
                { angeboten |= Faehigkeit.AgentLaeuft; }
            else
                { begruendung[Faehigkeit.AgentLaeuft] = "Der SQL Server Agent läuft nicht"; }
        }
        else
        {
            // Must follow the AgentJobs branch. Every branch that withholds it also stores
            // its reason, so this lookup finds a key.
            begruendung[Faehigkeit.AgentLaeuft] = begruendung[Faehigkeit.AgentJobs];
        }

        // Vektortyp und JSON-Index brauchen den 2025-Umfang; WellavikSQL erreicht ihn mit.
        if (server.Hauptfassung >= WellavikSqlSprachstufe)
            { angeboten |= Faehigkeit.Vektor | Faehigkeit.JsonIndex; }
        else
        {
            begruendung[Faehigkeit.Vektor] = "Der Vektortyp gibt es ab SQL Server 2025 (Fassung 17)";
            begruendung[Faehigkeit.JsonIndex] = "Der JSON-Index gibt es ab SQL Server 2025 (Fassung 17)";
        }

        // Ledger gibt es ab SQL Server 2022.
        if (server.Hauptfassung < 16)
            { begruendung[Faehigkeit.Ledger] = "Ledger gibt es ab SQL Server 2022 (Fassung 16)"; }
        else if (!e.LedgerVorhanden)
            { begruendung[Faehigkeit.Ledger] = "sys.database_ledger_transactions ist nicht vorhanden"; }
        else
            { angeboten |= Faehigkeit.Ledger; }

        return new Faehigkeiten(server, angeboten, begruendung, zusatz);
    }

    /// <summary>Liest die Zusatzbereiche des Servers: die Zugänge je Dialekt, GraphQL, Redis
    /// und die Einstellungen.</summary>
    /// <remarks>Ein Fehler einer einzelnen Abfrage (keine Berechtigung, Erweiterung nicht
    /// installiert) wird nicht nach oben gereicht; sein Grund steht im jeweiligen Bereich.</remarks>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Auf allgemeine Ausnahmetypen nicht abfangen",
        Justification = "Erkennung ist ein Anschein: der Grund steht im Status.")]
    internal static async ValueTask<IReadOnlyList<Zusatzbereich>> ErkenneZusatzAsync(DbConnection verbindung, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(verbindung);
        List<Zusatzbereich> liste = [];
        string? einstellungenFehler = null;
        try
        {
            // Die Zugänge aus den Einstellungen, je Dialekt mit dem Schalter zugang_aktiv.
            List<(string Dialekt, bool Laeuft)> dialekte = [];
            await using (DbCommand befehl = verbindung.CreateCommand())
            {
                // DISTINCT on the pair lets a dialect appear twice, once active and once not. That
                // is why up to 2 * MaxDialekte rows are read.
                befehl.CommandText = "SELECT DISTINCT dialekt, zugang_aktiv FROM sys.kuonensql_einstellungen ORDER BY dialekt";
                await using DbDataReader leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
                while (await leser.ReadAsync(ct).ConfigureAwait(false) && dialekte.Count < 2 * MaxDialekte)
                {
                    int breite = leser.FieldCount;
                    string? dialekt = Leserhilfen.TextGekuerzt(leser, 0, breite, MaxText, sauberziehen: false);
                    // Names are read up to MaxText characters and then dropped if longer than
                    // MaxDialektname. An over-long name is skipped rather than cut into a
                    // different one.
                    if (dialekt is { Length: > 0 and <= MaxDialektname })
                        { dialekte.Add((dialekt, Leserhilfen.Zahl(leser, 1, breite) is { } a && a != 0L)); }
                }
            }
            // Ein Zugang je Dialekt; er läuft, wenn eine seiner Zeilen zugang_aktiv gesetzt hat.
            List<string> dialektNamen = [];
            foreach ((string dialekt, _) in dialekte)
            {
                // Keeps the first occurrence of each name, with at most MaxDialekte zugang
                // entries.
                if (!dialektNamen.Contains(dialekt, StringComparer.Ordinal) && dialektNamen.Count < MaxDialekte)
                {
                    dialektNamen.Add(dialekt);
                    bool laeuft = dialekte.Exists(z => z.Laeuft && string.Equals(z.Dialekt, dialekt, StringComparison.Ordinal));
                    liste.Add(new Zusatzbereich("zugang:" + dialekt, ZugangName(dialekt), laeuft,
                        laeuft ? null : "Der Zugang für " + dialekt + " ist nicht gestartet (zugang_aktiv ist 0)."));
                }
            }
        }
        catch (Exception e) when (IstErfragefehler(e))
        {
            // A cancellation surfaced as a database or reader error is rethrown as cancellation
            // instead of becoming a finding.
            ct.ThrowIfCancellationRequested();
            einstellungenFehler = Grund(e);
            // One summary entry replaces the per-dialect entries when the settings cannot be read.
            // The procedure query below is then skipped too.
            liste.Add(new Zusatzbereich(ZugangAlle, "Zugänge", false, einstellungenFehler));
        }
        // Die Hörer, die die Einstellungen nicht führen, meldet sp_kuonensql_zugang; fehlt die
        // Prozedur, bleibt es bei den Zugängen aus den Einstellungen.
        if (einstellungenFehler is null)
        {
            try
            {
                await using DbCommand befehl = verbindung.CreateCommand();
                befehl.CommandText = "IF OBJECT_ID(N'sys.sp_kuonensql_zugang') IS NOT NULL EXEC sp_kuonensql_zugang";
                await using DbDataReader leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
                // The cap counts the entries already added from the settings.
                while (await leser.ReadAsync(ct).ConfigureAwait(false) && liste.Count < 2 * MaxDialekte)
                {
                    int breite = leser.FieldCount;
                    string? name = Leserhilfen.TextGekuerzt(leser, leser.GetOrdinal("dialekt"), breite, MaxText, sauberziehen: false);
                    // Only these four names are taken. The Kennung check also skips a repeated row
                    // for a name already added from the procedure's own output.
                    if (name is "redis" or "graphql" or "influx" or "influx3"
                        && !liste.Any(z => z.Kennung == "zugang:" + name))   // die Einstellungen führten ihn schon
                    {
                        bool laeuft = Leserhilfen.Zahl(leser, leser.GetOrdinal("laeuft"), breite) is { } b && b != 0L;
                        liste.Add(new Zusatzbereich("zugang:" + name, ZugangName(name), laeuft,
                            laeuft ? null : "Der Zugang " + ZugangName(name).Substring(7) + " ist nicht gestartet (Hörer zu)."));
                    }
                }
            }
            catch (Exception e) when (IstErfragefehler(e) || e is IndexOutOfRangeException)
            { ct.ThrowIfCancellationRequested(); }   // ohne die Prozedur fehlt nur die Auskunft
        }
        try
        {
            // Redis und GraphQL erkennt man an ihrem Schema.
            int? graphql = null, redis = null;
            await using (DbCommand befehl = verbindung.CreateCommand())
            {
                befehl.CommandText = "SELECT SCHEMA_ID(N'graphql'), SCHEMA_ID(N'redis')";
                await using DbDataReader leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
                if (await leser.ReadAsync(ct).ConfigureAwait(false))
                {
                    int breite = leser.FieldCount;
                    // SCHEMA_ID is NULL for a missing schema, which leaves null. Clamping before
                    // the cast keeps an out-of-range value from wrapping.
                    graphql = Leserhilfen.Zahl(leser, 0, breite) is { } a ? (int)Math.Clamp(a, int.MinValue, int.MaxValue) : null;
                    redis = Leserhilfen.Zahl(leser, 1, breite) is { } b ? (int)Math.Clamp(b, int.MinValue, int.MaxValue) : null;
                }
            }
            if (graphql is not null)
            {
                try
                {
                    long gestartet;
                    await using (DbCommand befehl = verbindung.CreateCommand())
                    {
                        befehl.CommandText = "SELECT COUNT(*) FROM graphql.endpunkte WHERE gestartet = 1";
                        object? wert = await befehl.ExecuteScalarAsync(ct).ConfigureAwait(false);
                        // A NULL scalar counts as zero started endpoints.
                        gestartet = Convert.ToInt64(wert ?? 0L, CultureInfo.InvariantCulture);
                    }
                    liste.Add(new Zusatzbereich("graphql", "GraphQL", gestartet > 0L, gestartet > 0L ? null : "Kein GraphQL-Endpunkt ist gestartet."));
                }
                catch (Exception e) when (IstErfragefehler(e))
                {
                    ct.ThrowIfCancellationRequested();
                    // Caught here so the Redis check below still runs.
                    liste.Add(new Zusatzbereich("graphql", "GraphQL", false, Grund(e)));   // Endpunkte konnten nicht geprüft werden
                }
            }
            // Redis: ist das Schema angelegt, gilt der Bereich als vorhanden.
            if (redis is not null)
                { liste.Add(new Zusatzbereich("redis", "Redis", true, null)); }
        }
        catch (Exception e) when (IstErfragefehler(e))
        {
            ct.ThrowIfCancellationRequested();
            string grund = Grund(e);
            // When the schema query itself fails, both areas report the same reason.
            liste.Add(new Zusatzbereich("graphql", "GraphQL", false, grund));
            liste.Add(new Zusatzbereich("redis", "Redis", false, grund));
        }
        // Always the last entry. It is available exactly when the settings query succeeded.
        liste.Add(new Zusatzbereich("einstellungen", "Einstellungen", einstellungenFehler is null, einstellungenFehler));
        return liste;
    }

    /// <summary>Der Anzeigename des Zugangs für einen Dialekt.</summary>
    internal static string ZugangName(string dialekt) => dialekt switch
    {
        "mssql" => "Zugang SQL Server (TDS)",
        "mariadb" => "Zugang MariaDB",
        "mysql" => "Zugang MySQL",
        "postgresql" => "Zugang PostgreSQL",
        "ksql" => "Zugang KSQL",
        "redis" => "Zugang Redis",
        "graphql" => "Zugang GraphQL",
        "influx" => "Zugang InfluxDB",
        "influx3" => "Zugang InfluxDB 3",
        _ => "Zugang " + dialekt,
    };

    /// <summary>
    /// Eine Ausnahme, die die Erkennung zu einem Befund abbaut: Datenbankfehler und die Fehler
    /// beim Lesen und Umwandeln der Werte. Alle anderen gehen durch.
    /// </summary>
    private static bool IstErfragefehler(System.Exception e) =>
        e is DbException or InvalidOperationException or FormatException or InvalidCastException or OverflowException;

    /// <summary>Der Grund einer gescheiterten Abfrage als Anzeigtext, gekürzt auf
    /// <see cref="MaxGrund"/> Zeichen.</summary>
    private static string Grund(System.Exception e)
    {
        string grund = "Die Abfrage scheiterte: " + e.Message;
        // Cut to at most MaxGrund characters, so a long driver message gives a 500-character
        // reason.
        return grund.Length <= MaxGrund ? grund : grund[..MaxGrund];
    }

    /// <summary>Erste Zeile eines Anzeigtexts ohne Randflecken; null bei leerem Text.</summary>
    private static string? ErsteZeile(string text)
    {
        ReadOnlySpan<char> rest = text.AsSpan();
        while (!rest.IsEmpty)
        {
            int ende = rest.IndexOf('\n');
            ReadOnlySpan<char> zeile = (ende < 0 ? rest : rest[..ende]).Trim();
            if (!zeile.IsEmpty)
                { return zeile.ToString(); }
            rest = ende < 0 ? [] : rest[(ende + 1)..];
        }
        return null;
    }
}
