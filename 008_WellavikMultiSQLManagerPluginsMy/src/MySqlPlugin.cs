/*
 * Connects the MySQL driver to the manager: it creates connections, detects capabilities, builds
 * and reads execution plans, starts the profiler, forwards server warnings, maps errors to script
 * lines and checks the session after a run. Designer scripts need a fixed order of calls on one
 * thread. TeileInStapel sets the thread-static t_designerLauf when the text mentions
 * @msm_designer_sql_mode. MeldungenAbonnieren consumes that flag and records the connection in
 * _designerLaeufe. PruefeNachLaufAsync then removes the entry and restores the session's sql_mode
 * if the variable is still set. The same pass also reports a transaction the script left open.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;
using Wellavik.Data.MySql;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
///     Bindung von <c>Wellavik.Data.MySql</c> an den Manager: Verbindung, Erkennen, Stapel,
///     Meldungen, Baum, Skripte.
/// </summary>
public sealed partial class MySqlPlugin :
    IServerPlugin,
    IFehlernummern,
    IZeilenzuordnung,
    IZustandspruefung,
    IAusnahmemeldung,
    IFehlerverhalten,
    ITabellenbearbeitung,
    IFremdschluessel,
    IKatalog,
    IAusfuehrungsplan,
    IProfiler,
    IAbfrageoptionen,
    IUmbenennen
{
    /// <summary>
    /// A single static descriptor shared by every instance; the default port comes from
    /// Profilabbildung.Standardport.
    /// </summary>
    private static readonly PluginInfo InfoWert = new(
        "mysql",
        "MySQL / MariaDB",
        "Wellavik.Data.MySql",
        Profilabbildung.Standardport,
        "SQL");

    /// <summary>
    ///     Vorgeschlagene Profiloptionen für ein neues Profil (SSL-Prüfung scharf).
    /// </summary>
    public static IReadOnlyDictionary<string, string> NeueProfiloptionen { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["SslMode"] = "VerifyFull"
        };

    /// <summary>
    ///     Zeitgeber für die Skripterzeugung (TimeProvider, damit Tests die Uhr ersetzen).
    /// </summary>
    private readonly TimeProvider _zeit;

    /// <summary>
    ///     Verbindungen, auf denen ein Designer-Skript lief und deren sql_mode nach dem Lauf
    ///     zurückzuholen ist.
    /// </summary>
    private readonly ConditionalWeakTable<DbConnection, object> _designerLaeufe = new();

    /// <summary>
    ///     Wird beim Anwenden geänderter Dialoge weitergereicht.
    /// </summary>
    internal bool StandPruefen { get; init; } = true;
    /// <summary>
    /// Each thread has its own copy of this flag, so TeileInStapel and the following
    /// MeldungenAbonnieren must run on the same thread for the connection to be recorded.
    /// </summary>
    [ThreadStatic]
    private static bool t_designerLauf;

    /// <summary>Liest die Zeit aus der Betriebssystemuhr, wie jeder produktive Einsatz.</summary>
    public MySqlPlugin() : this(TimeProvider.System)
    {
    }

    /// <summary>Baut das Plugin mit einem anderen Zeitgeber (zu Prüfzwecken).</summary>
    public MySqlPlugin(TimeProvider zeit)
    {
        // A null clock is rejected here, so _zeit is never null when SkriptAsync passes it to
        // Skripte.ErzeugeAsync.
        ArgumentNullException.ThrowIfNull(zeit);
        _zeit = zeit;
    }

    /// <inheritdoc />
    public PluginInfo Info => InfoWert;

    /// <inheritdoc />
    public SqlDialekt Dialekt => Tabellenbearbeitung.Dialekt;

    /// <inheritdoc />
    public bool BeiFehlerWeiter => false;

    /// <inheritdoc />
    public DbConnection ErzeugeVerbindung(Verbindungsprofil profil, string kennwort)
    {
        // The connection string comes from the profile plus the password; the connection is only
        // constructed here and is not opened.
        var text = Profilabbildung.Baue(profil, kennwort).ConnectionString;
        var verbindung = new MySqlConnection(text);
        // The new connection is registered with EigeneSitzungen before it is handed to the caller.
        EigeneSitzungen.Beobachte(verbindung);
        return verbindung;
    }

    /// <inheritdoc />
    public System.Threading.Tasks.ValueTask<Faehigkeiten> ErkenneAsync(
        DbConnection verbindung,
        CancellationToken ct)
        => Erkennung.ErkenneAsync(verbindung, ct);

    /// <inheritdoc />
    public string? ProfilerGrund(Sitzungskontext kontext)
        => null;

    /// <inheritdoc />
    public Profilerbeschreibung Profilerbeschreibung(Sitzungskontext kontext)
        => new(
            MyProfiler.Arten,
            true,
            "Mit performance_schema (Verbraucher events_statements_history) genau je Anweisung, "
            + "sonst Stichproben aus information_schema.PROCESSLIST bei jedem Abruf (Dauer auf die "
            + "Sekunde geschätzt). Fremde Sitzungen braucht das Recht PROCESS.");

    /// <inheritdoc />
    public ValueTask<IProfilerlauf> StarteProfilerAsync(
        Sitzungskontext kontext,
        Profileroptionen optionen,
        CancellationToken ct)
    {
        // The profiler gets only the context's connection; optionen are not used.
        ArgumentNullException.ThrowIfNull(kontext);
        return MyProfiler.StarteAsync(kontext.Verbindung, ct);
    }

    /// <inheritdoc />
    public IReadOnlyList<Abfrageoption> Abfrageoptionen(Sitzungskontext kontext)
    {
        // The option list depends only on whether the detected server is MariaDB.
        ArgumentNullException.ThrowIfNull(kontext);
        return MyOptionen.Liste(kontext.Faehigkeiten.Server.IstMariaDb);
    }

    /// <inheritdoc />
    public string? PlanGrund(Sitzungskontext kontext, Planart art)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        // Analysing without running is never supported here, whatever the server version.
        if (art == Planart.Analysieren) return
            "Dieser Server kennt kein Analysieren ohne Ausführung; der geschätzte "
            + "Ausführungsplan prüft die Anweisungen, die er erklären kann.";
        // Only the actual plan is tied to a server version; every other plan type gets null here,
        // which means it is allowed.
        if (art != Planart.Tatsaechlich) return null;
        var stand = kontext.Faehigkeiten.Server;
        // Servers flagged IstWellavikSql never get a version reason.
        if (stand.IstWellavikSql) return null;
        // The thresholds match the versions named in typ. Example on MySQL: a Fassungsnummer of
        // 80017 is below 80018 and yields the reason, while 80018 yields null.
        var ab = stand.IstMariaDb ? 100100 : 80018;
        var befehl = stand.IstMariaDb ? "ANALYZE FORMAT=JSON" : "EXPLAIN ANALYZE";
        var typ = stand.IstMariaDb ? "MariaDB 10.1" : "MySQL 8.0.18";
        // A version number of 0 or less counts as unknown, and the plan is then allowed.
        var fassung = stand.Fassungsnummer;
        return fassung > 0 && fassung < ab
            ? $"Den tatsächlichen Plan ({befehl}) gibt es ab {typ}; der geschätzte Plan geht."
            : null;
    }

    /// <inheritdoc />
    public Planlauf Plane(Sitzungskontext kontext, string text, Planart art)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        ArgumentNullException.ThrowIfNull(text);
        // The estimated plan always uses EXPLAIN FORMAT=JSON. The actual plan uses ANALYZE
        // FORMAT=JSON on MariaDB and EXPLAIN ANALYZE elsewhere. The trailing space separates the
        // prefix from the statement text.
        var koerper = art == Planart.Geschaetzt
            ? "EXPLAIN FORMAT=JSON "
            : (kontext.Faehigkeiten.Server.IstMariaDb ? "ANALYZE FORMAT=JSON " : "EXPLAIN ANALYZE ");
        // halt collects the batches to execute; wiederholt collects the trimmed original text of
        // each prefixed statement, in the same order.
        var halt = new List<Stapel>();
        var wiederholt = new List<string>();
        foreach (var stapel in Stapelbau.Teile(text))
        {
            // Batches with zero or negative repetitions are kept unchanged and are not classified.
            if (stapel.Wiederholungen <= 0)
            {
                halt.Add(stapel);
                continue;
            }
            var ziel = Planbau.Anweisungsart(stapel.Text);
            // A batch is prefixed if Myplan considers its statement type explainable, or if its
            // text starts with '(' whatever its type. Example: "(SELECT 1)" becomes "EXPLAIN
            // FORMAT=JSON (SELECT 1)" for an estimated plan.
            if (Myplan.Erklaerbar(ziel) || stapel.Text.StartsWith('('))
            {
                halt.Add(stapel with { Text = koerper + stapel.Text });
                wiederholt.Add(stapel.Text.Trim());
            }
            else if (art == Planart.Tatsaechlich || ziel is "USE" or "SET")
            {
                // Statements that cannot be explained still run unchanged for an actual plan. For
                // an estimated plan only USE and SET are kept, and all other statements are
                // dropped and not executed.
                halt.Add(stapel);
            }
        }
        // The second list of the result is always empty here.
        return new Planlauf(halt, [], wiederholt);
    }

    /// <inheritdoc />
    public IReadOnlyList<Ausfuehrungsplan>? LiesPlan(Ergebnismenge menge, Planart art)
    {
        ArgumentNullException.ThrowIfNull(menge);
        // Only a result with exactly one column named EXPLAIN or ANALYZE and at least one row is
        // treated as a plan; anything else yields null.
        if (menge.Spalten.Count != 1 || menge.Spalten[0].Name is not ("EXPLAIN" or "ANALYZE")
            || menge.Zeilen.Count == 0) return null;
        var teile = new List<Ausfuehrungsplan>();
        foreach (var zeile in menge.Zeilen)
        {
            // JSON-Plan ({) oder Baumplan (->), jeweils nach führenden Leerzeichen.
            if (zeile[0] is string kette && kette.TrimStart() is ['{', ..] or ['-', '>', ..])
                teile.AddRange(Myplan.Lies(kette));
        }
        // If no row began with a plan, the result is null rather than an empty list.
        return teile.Count == 0 ? null : teile;
    }

    /// <inheritdoc />
    public IDisposable MeldungenAbonnieren(DbConnection verbindung, Action<Meldung> ziel)
    {
        ArgumentNullException.ThrowIfNull(verbindung);
        ArgumentNullException.ThrowIfNull(ziel);
        // Designer-Skript (Flag aus TeileInStapel): die Verbindung merken, damit der sql_mode
        // nach dem Lauf zurückgeholt wird.
        if (t_designerLauf)
        {
            // The flag is cleared so that only this subscription takes it. The table holds the
            // connection weakly and the value only marks the entry, so the entry disappears if the
            // connection is collected.
            t_designerLauf = false;
            _designerLaeufe.AddOrUpdate(verbindung, "@msm_designer_sql_mode");
        }
        // The designer entry is recorded before the driver check, but only a MySqlConnection gets
        // warnings forwarded; any other connection gets the shared no-op subscription.
        return verbindung is not MySqlConnection my
            ? KeinAbo.Instanz
            : new MeldungsAbo(my, ziel);
    }

    /// <inheritdoc />
    public bool TraegtNummer(Exception ausnahme, int nummer)
        => ausnahme is MySqlException { IsServerError: true } schwer && schwer.Number == nummer;

    /// <inheritdoc />
    public bool TraegtSqlstate(Exception ausnahme, string sqlstate)
        => ausnahme is MySqlException { IsServerError: true } schwer
           && string.Equals(schwer.SqlState, sqlstate, StringComparison.Ordinal);

    /// <inheritdoc />
    public int ZeileImSkript(Stapel stapel, Meldung meldung)
    {
        ArgumentNullException.ThrowIfNull(stapel);
        ArgumentNullException.ThrowIfNull(meldung);
        if (meldung.Zeile <= 0) return stapel.Startzeile;
        // Zeile zählt innerhalb des Stapels und wird auf dessen Zeilenzahl begrenzt.
        var stapelgroesse = stapel.Text.AsSpan().Count('\n') + 1;
        return stapel.Startzeile + Math.Min(meldung.Zeile, stapelgroesse) - 1;
    }

    /// <inheritdoc />
    public Meldung? MeldungAus(Stapel stapel, Exception ausnahme)
    {
        ArgumentNullException.ThrowIfNull(stapel);
        // Only server-side MySqlExceptions become messages; client-side errors and other
        // exceptions give null.
        return ausnahme is MySqlException { IsServerError: true } schwer
            ? Mymeldungen.AusFehler(schwer)
            : null;
    }

    /// <inheritdoc />
    public async ValueTask<string?> PruefeNachLaufAsync(DbConnection verbindung, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(verbindung);
        // Closed or non-MySQL connections are not checked, and any designer entry for them stays
        // in the table.
        if (verbindung is not MySqlConnection my || verbindung.State != System.Data.ConnectionState.Open)
        {
            return null;
        }
        string? zurueck = null;
        if (_designerLaeufe.TryGetValue(verbindung, out _))
        {
            // The entry is removed before the restore, so a restore that fails is not tried again
            // on the next run.
            _designerLaeufe.Remove(verbindung);
            zurueck = await SqlModeZurueckAsync(my, ct).ConfigureAwait(false);
        }
        // The open-transaction notice is read from the driver's session status bits, without a
        // round trip to the server.
        var offen = (my.Sitzung.Status & Wellavik.Data.MySql.Protokoll.MyStatus.InTransaktion) != 0
            ? "Das Skript hat eine Transaktion offen gelassen. Die Verbindung bleibt in ihr; "
            + "schliessen Sie sie mit COMMIT oder ROLLBACK ab (DDL bestätigt sie implizit)."
            : null;
        // If both notices exist they are joined with one space. If only one exists it is returned
        // alone, and if neither exists the result is null.
        return zurueck switch
        {
            { } a when offen is not null => $"{a} {offen}",
            { } a => a,
            _ => offen,
        };
    }

    /// <summary>
    ///     Setzt den sql_mode der Sitzung auf den Wert zurück, den ein Designer-Skript in
    ///     @msm_designer_sql_mode gemerkt hat, sofern dieser noch gesetzt ist.
    /// </summary>
    private static async ValueTask<string?> SqlModeZurueckAsync(MySqlConnection my, CancellationToken ct)
    {
        await using (var befehl = my.CreateCommand())
        {
            // The remembered value is read first. If it is NULL, nothing is changed and no notice
            // is returned.
            befehl.CommandText = "SELECT @msm_designer_sql_mode";
            var wert = await befehl.ExecuteScalarAsync(ct).ConfigureAwait(false);
            if (wert is null or DBNull) return null; // nichts gemerkt
        }
        // The order matters: sql_mode is restored first, then the variable is cleared, so a later
        // check finds NULL and does not restore it again.
        foreach (var schritt in new[]
                 { "SET @@SESSION.sql_mode = @msm_designer_sql_mode", "SET @msm_designer_sql_mode = NULL" })
        {
            await using var befehl = my.CreateCommand();
            befehl.CommandText = schritt;
            await befehl.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        return "Das Skript des Designers brach vor seinem Ende ab; sql_mode der Sitzung ist wieder "
               + "der Wert von vorher (STRICT_ALL_TABLES galt nur für das Skript).";
    }
}
