using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Die Erkennung des Servers und die Ableitung seiner Fähigkeiten.
/// </summary>
internal static partial class Erkennung
{
    /// <summary>
    /// Die Abfrage der Kopfdaten.
    /// </summary>
    /// <remarks>
    /// Spaltenreihenfolge: Produktfassung, Hauptfassung, Ausgabe, Engine-Ausgabe, WellavikSQL-Kennung, die
    /// Versionszeichenkette, sysadmin, ALTER ANY CONNECTION, Leserecht auf das Auftragsverzeichnis,
    /// sys.database_ledger_transactions (Null, wenn die Sicht fehlt).
    /// </remarks>
    internal const string Abfrage = "SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)),\n       CAST(SERVERPROPERTY('ProductMajorVersion') AS nvarchar(128)),\n       CAST(SERVERPROPERTY('Edition') AS nvarchar(256)),\n       CAST(SERVERPROPERTY('EngineEdition') AS int),\n       CAST(SERVERPROPERTY('WellavikSqlVersion') AS nvarchar(128)),\n       CAST(@@VERSION AS nvarchar(1024)),\n       IS_SRVROLEMEMBER('sysadmin'),\n       HAS_PERMS_BY_NAME(NULL, NULL, 'ALTER ANY CONNECTION'),\n       HAS_PERMS_BY_NAME(N'msdb.dbo.sysjobs', N'OBJECT', N'SELECT'),\n       OBJECT_ID(N'sys.database_ledger_transactions')";

    private const int MaxDialekte = 64;
    private const int MaxGrund = 500;
    private const int MaxDialektname = 64;

    private const int MaxText = 256;

    internal const string ZugangAlle = "zugang:*";

    /// <summary>
    /// Die Fähigkeiten, die jeder Server mitbringt.
    /// </summary>
    private const Faehigkeit Immer = (Faehigkeit)34406399L;

    /// <summary>
    /// Der Spaltenname, unter dem der Server bei SET SHOWPLAN_XML ON den Plan liefert.
    /// </summary>
    internal const string Planspalte = "Microsoft SQL Server 2005 XML Showplan";

    /// <summary>
    /// Erkennt Server, Profil und Fähigkeiten über eine offene Verbindung.
    /// </summary>
    /// <param name="verbindung">Die offene Verbindung.</param>
    /// <param name="ct">Das Abbruchsignal.</param>
    /// <returns>Die Fähigkeiten.</returns>
    public static async ValueTask<Faehigkeiten> ErkenneAsync(DbConnection verbindung, CancellationToken ct)
    {
        // The steps run one after another on the same connection, so only one command is open on
        // it at a time.
        var server = await ErkenneServerAsync(verbindung, ct).ConfigureAwait(false);
        var eingaben = await FrageEingabenAsync(verbindung, ct).ConfigureAwait(false);
        var zusatz = await ErkenneZusatzAsync(verbindung, ct).ConfigureAwait(false);
        return Ableiten(server, eingaben, zusatz, hinweis: null);
    }

    /// <summary>
    /// Fragt, ob der Server den Plan über SET SHOWPLAN_XML liefert.
    /// </summary>
    /// <param name="verbindung">Die offene Verbindung.</param>
    /// <param name="ct">Das Abbruchsignal.</param>
    /// <returns>Wahr, wenn die Probe genau die Planspalte liefert.</returns>
    internal static async ValueTask<bool> KenntShowplanAsync(DbConnection verbindung, CancellationToken ct)
    {
        // Bei SET SHOWPLAN_XML ON wird eine folgende Abfrage nicht ausgeführt, sondern ihr Plan geliefert;
        // die Einstellung wird danach in jedem Fall zurückgesetzt.
        try
        {
            await using (var uebersichtserwerber = verbindung.CreateCommand())
            {
                uebersichtserwerber.CommandText = "SET SHOWPLAN_XML ON";
                await uebersichtserwerber.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            try
            {
                await using var probe = verbindung.CreateCommand();
                probe.CommandText = "SELECT 1 AS msm_planprobe";
                await using var leser = await probe.ExecuteReaderAsync(ct).ConfigureAwait(false);
                // In showplan mode the reply is exactly one column named Planspalte. Any other
                // shape means the SELECT really ran, so plans are not available this way.
                return leser.FieldCount == 1
                    && string.Equals(leser.GetName(0), Planspalte, StringComparison.Ordinal);
            }
            finally
            {
                // This runs even when the probe throws. Without it the connection would stay in
                // showplan mode, and every later query on it would return a plan instead of
                // executing. If switching off fails with a DbException, the outer catch turns it
                // into false.
                await using var ausschaltbefehl = verbindung.CreateCommand();
                ausschaltbefehl.CommandText = "SET SHOWPLAN_XML OFF";
                await ausschaltbefehl.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
        }
        catch (DbException)
        {
            return false;
        }
    }

    /// <summary>
    /// Urteilt aus den Zuständen der SQL-Server-Agent-Dienste, ob der Agent läuft.
    /// </summary>
    /// <param name="zustaende">Die gelesenen Zustände.</param>
    /// <returns>Null, wenn kein Zustand vorliegt; sonst, ob einer davon „Running“ ist.</returns>
    internal static bool? AgentLaeuftNach(IReadOnlyList<string> zustaende)
    {
        if (zustaende.Count == 0)
        {
            return null;
        }

        foreach (var zustand in zustaende)
        {
            if (string.Equals(zustand, "Running", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Fragt den Zustand des SQL-Server-Agenten ab; ist er nicht zu ermitteln, gilt er als laufend.
    /// </summary>
    /// <param name="verbindung">Die offene Verbindung.</param>
    /// <param name="ct">Das Abbruchsignal.</param>
    /// <returns>Wahr, wenn der Agent läuft oder sein Zustand unbekannt ist.</returns>
    internal static async ValueTask<bool> AgentLaeuftAsync(DbConnection verbindung, CancellationToken ct)
    {
        try
        {
            await using var befehl = verbindung.CreateCommand();
            befehl.CommandText = "SELECT status_desc FROM sys.dm_server_services "
                + "WHERE servicename LIKE N'SQL Server Agent%'";
            await using var leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
            var zustaende = new List<string>(4);
            const int Grenze = 16;
            // At most 16 rows are read. The FieldCount check keeps Leserhilfen.Text from being
            // asked for column 0 of a result without columns.
            for (int n = 0; n < Grenze && leser.FieldCount > 0 && await leser.ReadAsync(ct).ConfigureAwait(false); n++)
            {
                zustaende.Add(Leserhilfen.Text(leser, 0, leser.FieldCount, MaxDialektname)!);
            }

            // AgentLaeuftNach yields null only when no row came back. In that case this branch is
            // skipped and the method falls through to true.
            if (AgentLaeuftNach(zustaende) is { } urteil)
            {
                return urteil;
            }
        }
        catch (Exception ausnahme) when (IstErfragefehler(ausnahme))
        {
            // A DbException or InvalidOperationException can also come from a cancelled token.
            // Rethrowing here makes cancellation surface as cancellation and not as a silent
            // "running".
            ct.ThrowIfCancellationRequested();
        }

        // This is reached when there are no rows or when the query failed. An unknown agent state
        // counts as running, so job triggering stays offered rather than being withheld on a
        // guess.
        return true;
    }

    /// <summary>
    /// Urteilt aus zwei Kennungen und meldet die Fälle, in denen sie verschiedener Ansicht sind.
    /// </summary>
    /// <remarks>
    /// Abgewiesen wird ein Meinungsunterschied nie: Es genügt, dass eine der beiden Kennungen WellavikSQL meldet.
    /// </remarks>
    internal static (bool istWellavik, string? uneinheitlich) BestimmeWellavikSql(bool? vomTreiber, bool vonServerproperty)
    {
        bool istWellavik = vomTreiber == true || vonServerproperty;
        // A message is produced only when the driver gave an answer and it differs. A null from
        // the driver never causes one, and either side saying WellavikSQL is enough for istWellavik.
        string? uneinheitlich = vomTreiber is { } treiber && treiber != vonServerproperty
            ? $"Die Erkennung von WellavikSQL ist uneinheitlich: PRELOGIN meldet {(treiber
                ? "WellavikSQL"
                : "keinen WellavikSQL")}, SERVERPROPERTY('WellavikSqlVersion') ist {(vonServerproperty
                ? "gesetzt"
                : "NULL")}. Der Server wird als {(istWellavik
                ? "WellavikSQL"
                : "SQL Server")} behandelt."
            : null;
        return (istWellavik, uneinheitlich);
    }

    /// <summary>
    /// Liest die Hauptfassung als ganze Zahl: den Wert von <c>SERVERPROPERTY('ProductMajorVersion')</c>,
    /// und wo der fehlt, die Produktfassung bis zum ersten Punkt.
    /// </summary>
    internal static int Hauptfassung(string haupt, string? fassung)
    {
        // NumberStyles.None rejects signs and surrounding spaces, so "16" gives 16 but " 16" falls
        // through. The fallback turns a ProductVersion of "15.0.2000.5" into 15. A null or
        // unparsable version gives 0.
        if (int.TryParse(haupt, NumberStyles.None, CultureInfo.InvariantCulture, out var ganz))
        {
            return ganz;
        }

        if (fassung is null)
        {
            return 0;
        }

        var punkt = fassung.IndexOf('.', StringComparison.Ordinal);
        return int.TryParse(
            punkt < 0
                ? fassung.AsSpan()
                : fassung.AsSpan(0, punkt),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var vorPunkt)
            ? vorPunkt
            : 0;
    }

    private static string Produktname(bool istWellavik, int? engine)
    {
        if (istWellavik)
        {
            return "WellavikSQL";
        }

        // A null or unlisted EngineEdition is named Microsoft SQL Server.
        return engine switch
        {
            5 => "Azure SQL Database",
            8 => "Azure SQL Managed Instance",
            _ => "Microsoft SQL Server",
        };
    }

    /// <summary>
    /// Leitet die abgeleitete Fähigkeitsmenge ab.
    /// </summary>
    /// <param name="server">Die Serverkennung.</param>
    /// <param name="e">Die erhobenen Eingaben.</param>
    /// <param name="zusatz">Die Zusatzbereiche.</param>
    /// <param name="hinweis">Ein allgemeiner Hinweis oder <see langword="null"/>.</param>
    /// <returns>Die Fähigkeiten.</returns>
    internal static Faehigkeiten Ableiten(
        Serverkennung server,
        Erkennungseingaben e,
        IReadOnlyList<Zusatzbereich> zusatz,
        string? hinweis)
    {
        ArgumentNullException.ThrowIfNull(server);
        ArgumentNullException.ThrowIfNull(zusatz);

        // Every capability set starts from the fixed base set. The steps below only add flags,
        // they never remove any.
        Faehigkeit wo = Immer;
        var gruende = new Dictionary<Faehigkeit, string>();

        if (hinweis is not null)
        {
            gruende[Faehigkeit.Hinweis] = hinweis;
        }

        // EngineEdition 5 ist Azure SQL Database, 4 ist SQL Server Express.
        bool istAzureDb = server.EngineEdition == 5;
        bool istExpress = server.EngineEdition == 4;

        // Azure SQL Database gets neither backup nor restore. Every other engine edition,
        // including null, gets both.
        if (istAzureDb)
        {
            gruende[Faehigkeit.Sicherung] = "Azure SQL Database sichert selbst";
            gruende[Faehigkeit.Wiederherstellung] = "Azure SQL Database sichert selbst";
        }
        else
        {
            wo |= Faehigkeit.Sicherung | Faehigkeit.Wiederherstellung;
        }

        if (e.KannSitzungBeenden)
        {
            wo |= Faehigkeit.Trennen;
        }
        else
        {
            gruende[Faehigkeit.Trennen] = "Die Berechtigung ALTER ANY CONNECTION fehlt";
        }

        // Express is tested before Azure SQL Database. The two engine values exclude each other,
        // so the order only fixes which reason text appears.
        if (istExpress)
        {
            gruende[Faehigkeit.Auftrag] = "SQL Server Express hat keinen SQL Server Agent";
        }
        else if (istAzureDb)
        {
            gruende[Faehigkeit.Auftrag] = "Azure SQL Database hat keinen SQL Server Agent";
        }
        else if (!e.AgentLesbar)
        {
            gruende[Faehigkeit.Auftrag] = "msdb.dbo.sysjobs ist nicht lesbar";
        }
        else
        {
            wo |= Faehigkeit.Auftrag;
        }

        // The order matters: triggering is only possible where jobs themselves are available.
        if (wo.HasFlag(Faehigkeit.Auftrag))
        {
            if (e.AgentLaeuft)
            {
                wo |= Faehigkeit.AuftragAusloesung;
            }
            else
            {
                gruende[Faehigkeit.AuftragAusloesung] = "Der SQL Server Agent läuft nicht";
            }
        }
        else
        {
            // When Auftrag is missing, exactly one of the three branches above has already stored
            // its reason, so this indexer always finds a key. Triggering inherits that reason.
            // This step must therefore come after the Auftrag decision.
            gruende[Faehigkeit.AuftragAusloesung] = gruende[Faehigkeit.Auftrag];
        }

        // For example, Hauptfassung 16 gives no vector column and no JSON index, yet Ledger is
        // still possible. A Hauptfassung of 0 from a failed parse fails both checks.
        if (server.Hauptfassung >= 17)
        {
            wo |= Faehigkeit.Vektorspalte | Faehigkeit.JsonIndex;
        }
        else
        {
            const string Herkunft = "SQL Server 2025 (Fassung 17)";
            gruende[Faehigkeit.Vektorspalte] = $"Der Vektortyp gibt es ab {Herkunft}";
            gruende[Faehigkeit.JsonIndex] = $"Der JSON-Index gibt es ab {Herkunft}";
        }

        // Ledger needs both version 16 or later and the view being present. The version is tested
        // first, so an old server reports the version and not the missing view.
        if (server.Hauptfassung < 16)
        {
            gruende[Faehigkeit.Hauptbuch] = "Ledger gibt es ab SQL Server 2022 (Fassung 16)";
        }
        else if (!e.LedgerVorhanden)
        {
            gruende[Faehigkeit.Hauptbuch] = "sys.database_ledger_transactions ist nicht vorhanden";
        }
        else
        {
            wo |= Faehigkeit.Hauptbuch;
        }

        return new Faehigkeiten(server, wo, gruende, zusatz);
    }

    /// <summary>
    /// Stellt fest, welche Zusatzbereiche der Server mitbringt.
    /// </summary>
    /// <remarks>
    /// Die Zugänge stehen in sys.kuonensql_einstellungen; GraphQL und Redis werden an ihren Schemata erkannt.
    /// Scheitert eine Abfrage, erscheint der Bereich als nicht anwendbar mit dem Fehler als Grund.
    /// </remarks>
    internal static async ValueTask<IReadOnlyList<Zusatzbereich>> ErkenneZusatzAsync(
        DbConnection verbindung,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(verbindung);
        var liste = new List<Zusatzbereich>();
        string? einstellungenFehler = null;

        try
        {
            List<(string d, bool a)> dialekte = [];
            await using (var befehl = verbindung.CreateCommand())
            {
                befehl.CommandText = "SELECT DISTINCT dialekt, zugang_aktiv "
                    + "FROM sys.kuonensql_einstellungen ORDER BY dialekt";
                await using var leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
                // At most 128 rows are taken. Names that are null, empty or longer than
                // MaxDialektname are dropped.
                while (await leser.ReadAsync(ct).ConfigureAwait(false) && dialekte.Count < 128)
                {
                    var felder = leser.FieldCount;
                    var d = Leserhilfen.TextGekuerzt(leser, 0, felder, MaxText, ungekuerzt: false);
                    if (d is null)
                    {
                        continue;
                    }

                    if (d.Length is >= 1 and <= MaxDialektname)
                    {
                        dialekte.Add((d, Leserhilfen.Zahl(leser, 1, felder) is null or 0L is not true));
                    }
                }
            }

            var vergeben = new List<string>();
            foreach (var (d, a) in dialekte)
            {
                // DISTINCT works on the pair, so one dialect can appear twice with different
                // flags. Each name is listed once, and at most MaxDialekte names are listed.
                if (vergeben.Contains(d, StringComparer.Ordinal) || vergeben.Count >= MaxDialekte)
                {
                    continue;
                }

                vergeben.Add(d);
                var alsZugang = false;
                // A dialect counts as started if any of its rows carries the flag.
                foreach (var (gefunden, erwartet) in dialekte)
                {
                    alsZugang |= erwartet && string.Equals(gefunden, d, StringComparison.Ordinal);
                }

                liste.Add(new Zusatzbereich(
                    "zugang:" + d,
                    ZugangName(d),
                    alsZugang,
                    alsZugang ? null : "Der Zugang für " + d + " ist nicht gestartet (zugang_aktiv ist 0)."));
            }
        }
        catch (Exception ausnahme) when (IstErfragefehler(ausnahme))
        {
            ct.ThrowIfCancellationRequested();
            // The error is kept so that the final "einstellungen" entry is also marked as not
            // applicable.
            einstellungenFehler = Grund(ausnahme);
            liste.Add(new Zusatzbereich(
                ZugangAlle,
                "Zugänge",
                false,
                einstellungenFehler));
        }

        try
        {
            int? graphql = null;
            int? redis = null;
            await using (var befehl = verbindung.CreateCommand())
            {
                befehl.CommandText = "SELECT SCHEMA_ID(N'graphql'), SCHEMA_ID(N'redis')";
                await using var leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
                if (await leser.ReadAsync(ct).ConfigureAwait(false))
                {
                    var felder = leser.FieldCount;
                    // SCHEMA_ID gives NULL when the schema is absent. The clamp keeps the cast to
                    // int from overflowing.
                    graphql = Leserhilfen.Zahl(leser, 0, felder) is
                        { } graphqlId
                        ? (int)Math.Clamp(graphqlId, int.MinValue, int.MaxValue)
                        : null;
                    redis = Leserhilfen.Zahl(leser, 1, felder) is
                        { } redisId
                        ? (int)Math.Clamp(redisId, int.MinValue, int.MaxValue)
                        : null;
                }
            }

            if (graphql is { })
            {
                try
                {
                    await using var befehl = verbindung.CreateCommand();
                    befehl.CommandText = "SELECT COUNT(*) FROM graphql.endpunkte WHERE gestartet = 1";
                    var wert = await befehl.ExecuteScalarAsync(ct).ConfigureAwait(false);
                    // A null scalar counts as zero started endpoints.
                    var gestartet = Convert.ToInt64(wert ?? 0L, CultureInfo.InvariantCulture);
                    liste.Add(new Zusatzbereich(
                        "graphql",
                        "GraphQL",
                        gestartet > 0,
                        gestartet > 0 ? null : "Kein GraphQL-Endpunkt ist gestartet."));
                }
                catch (Exception ausnahme) when (IstErfragefehler(ausnahme))
                {
                    ct.ThrowIfCancellationRequested();
                    liste.Add(new Zusatzbereich("graphql", "GraphQL", false, Grund(ausnahme)));
                }
            }

            if (redis is { })
            {
                // Redis counts as available as soon as its schema exists. No further state is
                // queried.
                liste.Add(new Zusatzbereich("redis", "Redis", true, null));
            }
        }
        catch (Exception ausnahme) when (IstErfragefehler(ausnahme))
        {
            ct.ThrowIfCancellationRequested();
            var begruendung = Grund(ausnahme);
            // If the schema query fails, GraphQL and Redis are both listed with the same reason.
            liste.Add(new Zusatzbereich("graphql", "GraphQL", false, begruendung));
            liste.Add(new Zusatzbereich("redis", "Redis", false, begruendung));
        }

        // This entry is always appended last. It reflects only the settings query, not the GraphQL
        // or Redis checks.
        liste.Add(new Zusatzbereich(
            "einstellungen",
            "Einstellungen",
            einstellungenFehler is null,
            einstellungenFehler));
        return liste;
    }

    private static string ZugangName(string dialekt) => dialekt switch
    {
        "mssql" => "Zugang SQL Server (TDS)",
        "mariadb" => "Zugang MariaDB",
        "mysql" => "Zugang MySQL",
        "postgresql" => "Zugang PostgreSQL",
        _ => "Zugang " + dialekt,
    };

    /// <summary>
    /// Stellt fest, ob eine Ausnahme ein gewöhnlicher Abfragefehler ist.
    /// </summary>
    /// <param name="e">Die Ausnahme.</param>
    /// <returns>Wahr, wenn die Ausnahme aus der Abfrage oder ihrer Auswertung stammt.</returns>
    private static bool IstErfragefehler(Exception e)
        => e is DbException or InvalidOperationException or FormatException or InvalidCastException
            or OverflowException;

    private static string Grund(Exception e)
    {
        var text = "Die Abfrage scheiterte: " + e.Message;
        // The reason is cut to MaxGrund characters, which can split a word.
        return text.Length <= MaxGrund ? text : text[..MaxGrund];
    }

    /// <summary>
    /// Liefert die erste nicht leere Zeile des Textes.
    /// </summary>
    /// <param name="text">Der Text.</param>
    /// <returns>Die erste Zeile oder <see langword="null"/>.</returns>
    private static string? ErsteZeile(string? text)
    {
        if (text is null)
        {
            return null;
        }

        var rest = text.AsSpan();
        while (!rest.IsEmpty)
        {
            var ende = rest.IndexOf('\n');
            // Trim also removes a trailing '\r', so CRLF text works. Lines holding only whitespace
            // are skipped.
            var zeile = (ende < 0 ? rest : rest[..ende]).Trim();
            if (!zeile.IsEmpty)
            {
                return zeile.ToString();
            }

            // An empty span ends the loop after the last line when that line has no newline.
            rest = ende >= 0 ? rest[(ende + 1)..] : default;
        }

        return null;
    }
}
