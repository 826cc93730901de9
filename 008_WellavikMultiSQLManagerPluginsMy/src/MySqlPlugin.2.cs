/*
 * Adapts MySQL and MariaDB to the manager's plugin interfaces, mostly by forwarding each call to a
 * helper class such as Tabellenbearbeitung, Stapelbau, MyProfiler, MyOptionen, Skripte or Baum.
 * Connections come from Profilabbildung.Baue, which turns a profile plus password into a driver
 * connection string. Plane and LiesPlan work as a pair: Plane prefixes statements with EXPLAIN or
 * ANALYZE, and LiesPlan reads the single-column results back. The only instance state is the time
 * provider, which reaches script generation through SkriptAsync.
 */
using System.Data.Common;
using Wellavik.Data.MySql;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Das Plugin für MySQL und MariaDB. Erkennung, Skripte, Ansichten, Fehler und Profiler liegen in
/// Geschwisterdateien.
/// </summary>
public sealed class MySqlPlugin : IServerPlugin, IFehlernummern, IZeilenzuordnung, IZustandspruefung,
    IAusnahmemeldung, IFehlerverhalten, ITabellenbearbeitung, IKatalog, IAusfuehrungsplan, IProfiler,
    IAbfrageoptionen
{
    /// <summary>
    /// Shared by every instance; the default port is Profilabbildung.Standardport (3306).
    /// </summary>
    private static readonly PluginInfo InfoWert = new(
        Id: "mysql",
        Anzeigename: "MySQL / MariaDB",
        TreiberId: "Wellavik.Data.MySql",
        Standardport: Profilabbildung.Standardport,
        Abfragesprache: "SQL");

    /// <summary>
    /// Backs NeueProfiloptionen: a new profile starts with SslMode=VerifyFull; the ordinal comparer
    /// makes key lookup case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, string> Vorschlag = new(StringComparer.Ordinal)
    {
        ["SslMode"] = "VerifyFull",
    };

    /// <summary>Der Zeitgeber der Skripte.</summary>
    private readonly TimeProvider _zeit;

    /// <summary>Die Bindung mit dem Systemzeitgeber.</summary>
    public MySqlPlugin() : this(TimeProvider.System)
    {
    }

    /// <summary>
    /// Die Bindung mit einem eigenen Zeitgeber.
    /// </summary>
    /// <param name="zeit">Der Zeitgeber.</param>
    /// <exception cref="ArgumentNullException">Es gibt keinen Zeitgeber.</exception>
    public MySqlPlugin(TimeProvider zeit)
    {
        // Checked here because _zeit is otherwise only read later, in the default branch of
        // SkriptAsync.
        ArgumentNullException.ThrowIfNull(zeit);
        _zeit = zeit;
    }

    // --- Kennung und Verbindung ------------------------------------------------------------------

    /// <inheritdoc />
    public PluginInfo Info => InfoWert;

    /// <inheritdoc />
    public SqlDialekt Dialekt => Tabellenbearbeitung.Dialekt;

    /// <inheritdoc />
    public ValueTask<IReadOnlyList<Tabellenspalte>> SpaltenAsync(Sitzungskontext kontext, Knoten tabelle, CancellationToken ct)
        => Tabellenbearbeitung.SpaltenAsync(kontext, tabelle, ct);

    /// <inheritdoc />
    public string Tabellenname(Knoten tabelle) => Tabellenbearbeitung.Tabellenname(tabelle);

    /// <inheritdoc />
    public ValueTask<IReadOnlyList<Katalogspalte>> KatalogAsync(Sitzungskontext kontext, CancellationToken ct)
        => Tabellenbearbeitung.KatalogAsync(kontext, ct);

    /// <inheritdoc />
    public ValueTask<IReadOnlyList<Katalogroutine>> RoutinenAsync(Sitzungskontext kontext, CancellationToken ct)
        => Tabellenbearbeitung.RoutinenAsync(kontext, ct);

    /// <inheritdoc />
    public bool BeiFehlerWeiter => false;

    /// <summary>
    /// Die Voreinträge für ein neues Profil von MySQL und MariaDB: TLS mit voller Prüfung des Zertifikats.
    /// </summary>
    public static IReadOnlyDictionary<string, string> NeueProfiloptionen => Vorschlag;

    /// <inheritdoc />
    public DbConnection ErzeugeVerbindung(Verbindungsprofil profil, string kennwort)
        => new MySqlConnection(Profilabbildung.Baue(profil, kennwort).ConnectionString);

    /// <inheritdoc />
    public ValueTask<Faehigkeiten> ErkenneAsync(DbConnection verbindung, CancellationToken ct)
        => Erkennung.ErkenneAsync(verbindung, ct);

    // --- Skriptaufteilung, Fehler und Zeilenzuordnung (Auswertung in Geschwisterdateien) --------

    /// <inheritdoc />
    public IReadOnlyList<Stapel> TeileInStapel(string text) => Stapelbau.Teile(text);

    /// <inheritdoc />
    public string? ProfilerGrund(Sitzungskontext kontext) => null;
    /// <inheritdoc />
    public Profilerbeschreibung? Profilerbeschreibung(Sitzungskontext kontext)
        => new(MyProfiler.Arten, true, "Mit performance_schema (Verbraucher events_statements_history) genau je Anweisung, sonst Stichproben aus information_schema.PROCESSLIST bei jedem Abruf (Dauer auf die Sekunde geschätzt). Fremde Sitzungen braucht das Recht PROCESS.");

    /// <inheritdoc />
    public ValueTask<IProfilerlauf?> StarteProfilerAsync(Sitzungskontext kontext, Profileroptionen optionen, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        // The profiler runs on the session's own connection.
        return MyProfiler.StarteAsync(kontext.Verbindung, ct);
    }

    /// <inheritdoc />
    public IReadOnlyList<Abfrageoption> Abfrageoptionen(Sitzungskontext kontext)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        // The MariaDB flag picks which option list is offered; Skript below uses the same flag so
        // options and generated script match.
        return MyOptionen.Liste(kontext.Faehigkeiten.Server.IstMariaDb);
    }

    /// <inheritdoc />
    public string Skript(Sitzungskontext kontext, IReadOnlyDictionary<string, string> werte)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        return MyOptionen.Skript(kontext.Faehigkeiten.Server.IstMariaDb, werte);
    }

    /// <inheritdoc />
    public string? PlanGrund(Sitzungskontext kontext, Planart art)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        // Only the actual plan depends on the server version; the estimated plan never gets a
        // reason.
        if (art != Planart.Tatsaechlich)
        {
            return null;
        }

        var server = kontext.Faehigkeiten.Server;
        // WellavikSql servers are not version-checked here, so they never get a reason.
        if (server.IstWellavikSql)
        {
            return null;
        }

        // The version number packs major, minor and patch in two-digit groups: MySQL 8.0.17 is
        // 80017, below 80018, so it gets the reason; MariaDB 10.1.0 is 100100 and passes. A value
        // of 0 or less means the version is unknown, and then no reason blocks the plan.
        var fassung = server.Fassungsnummer;
        return fassung <= 0 ? null
            : server.IstMariaDb
                ? fassung < 100100 ? "Den tatsächlichen Plan (ANALYZE FORMAT=JSON) gibt es ab MariaDB 10.1; der geschätzte Plan geht." : null
                : fassung < 80018 ? "Den tatsächlichen Plan (EXPLAIN ANALYZE) gibt es ab MySQL 8.0.18; der geschätzte Plan geht." : null;
    }

    /// <inheritdoc />
    public Planlauf Plane(Sitzungskontext kontext, string text, Planart art)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        ArgumentNullException.ThrowIfNull(text);
        // An estimated plan uses EXPLAIN FORMAT=JSON on both servers; an actual plan uses ANALYZE
        // FORMAT=JSON on MariaDB and EXPLAIN ANALYZE on MySQL. LiesPlan accepts the JSON ('{') and
        // tree ("->") output.
        var prefix = art == Planart.Geschaetzt ? "EXPLAIN FORMAT=JSON " : kontext.Faehigkeiten.Server.IstMariaDb ? "ANALYZE FORMAT=JSON " : "EXPLAIN ANALYZE ";
        var stapel = new List<Stapel>();
        var erklaert = new List<string>();
        foreach (var einer in Stapelbau.Teile(text))
        {
            // Batches with zero or negative Wiederholungen are kept as they are, never prefixed.
            if (einer.Wiederholungen <= 0)
            {
                stapel.Add(einer);
                continue;
            }
            var art_ = Planbau.Anweisungsart(einer.Text);
            // A statement that opens with '(' is treated as explainable, whatever its detected
            // statement type.
            if (Myplan.Erklaerbar(art_) || einer.Text.StartsWith('('))
            {
                // The prefixed copy runs, while erklaert keeps the trimmed original text in the
                // same order as the explained batches.
                stapel.Add(einer with { Text = prefix + einer.Text });
                erklaert.Add(einer.Text.Trim());
            }
            else if (art == Planart.Tatsaechlich || art_ is "USE" or "SET")
            {
                // For an actual plan, every other statement still runs unexplained. For an
                // estimated plan, only USE and SET are kept, so the database and variable context
                // still holds, and all other statements are dropped.
                stapel.Add(einer);
            }
        }
        return new Planlauf(stapel, [], erklaert);
    }

    /// <inheritdoc />
    public IReadOnlyList<Ausfuehrungsplan>? LiesPlan(Ergebnismenge menge, Planart art)
    {
        ArgumentNullException.ThrowIfNull(menge);
        // A plan result has exactly one column named EXPLAIN or ANALYZE and at least one row;
        // anything else returns null, so the result is not treated as a plan.
        if (menge.Spalten.Count != 1 || menge.Spalten[0].Name is not ("EXPLAIN" or "ANALYZE")
            || menge.Zeilen.Count == 0)
        {
            return null;
        }
        var plaene = new List<Ausfuehrungsplan>();
        foreach (var wert in menge.Zeilen)
        {
            // Non-string cells, such as database nulls, are skipped.
            if (wert[0] is not string zeile)
            {
                continue;
            }
            var kurz = zeile.AsSpan().TrimStart();
            // Only rows whose text, after leading whitespace, starts with JSON '{' or a tree line
            // "->" are parsed.
            if (!kurz.StartsWith('{') && !kurz.StartsWith("->", StringComparison.Ordinal))
            {
                continue;
            }
            plaene.AddRange(Myplan.Lies(zeile));
        }
        // Returns null rather than an empty list when no row produced a plan.
        return plaene.Count > 0 ? plaene : null;
    }

    /// <summary>
    /// Der leere Abonnent: die Rückgabe ist zuverlässig nutzbar, es gibt nur nichts zu melden.
    /// </summary>
    private sealed class KeinAbo : IDisposable
    {
        /// <summary>Der eine leere Abonnent.</summary>
        public static readonly KeinAbo Instanz = new();

        /// <inheritdoc />
        public void Dispose()
        {
        }
    }

    // --- Meldungsliste ---------------------------------------------------------------------------

    /// <summary>Der Abonnent der Treiberwarnungen einer Verbindung: Abmelden entkoppelt vom Ziel.</summary>
    private sealed class MeldungsAbo : IDisposable
    {
        private readonly MySqlConnection _verbindung;
        private readonly Action<Meldung> _ziel;
        /// <summary>
        /// 0 while the handler is attached, 1 once Dispose has run.
        /// </summary>
        private int _abbestellt;

        public MeldungsAbo(MySqlConnection verbindung, Action<Meldung> ziel)
        {
            _verbindung = verbindung;
            _ziel = ziel;
            // Subscribes at construction, so the handler is live from the moment the object is
            // returned.
            verbindung.InfoMessage += Empfange;
        }

        private void Empfange(object? sender, MySqlInfoMessageEventArgs e)
        {
            // Each entry of the event becomes its own message, in the order the driver lists them.
            foreach (var warnung in e.Errors)
            {
                _ziel(Mymeldungen.AusWarnung(warnung));
            }
        }

        public void Dispose()
        {
            // The atomic exchange lets only the first Dispose detach the handler, so repeated or
            // concurrent calls are harmless.
            if (Interlocked.Exchange(ref _abbestellt, 1) == 0)
            {
                _verbindung.InfoMessage -= Empfange;
            }
        }
    }

    /// <inheritdoc />
    public IDisposable MeldungenAbonnieren(DbConnection verbindung, Action<Meldung> ziel)
    {
        ArgumentNullException.ThrowIfNull(verbindung);
        ArgumentNullException.ThrowIfNull(ziel);
        // Other connection types get the shared no-op subscriber, so callers can always dispose
        // the result.
        return verbindung is MySqlConnection mys ? new MeldungsAbo(mys, ziel) : KeinAbo.Instanz;
    }

    /// <inheritdoc />
    public bool TraegtNummer(Exception ausnahme, int nummer)
        => ausnahme is MySqlException { IsServerError: true } mysql && mysql.Number == nummer;

    /// <inheritdoc />
    public bool TraegtSqlstate(Exception ausnahme, string sqlstate)
        => ausnahme is MySqlException { IsServerError: true } mysql
            && string.Equals(mysql.SqlState, sqlstate, StringComparison.Ordinal);

    /// <inheritdoc />
    public int ZeileImSkript(Stapel stapel, Meldung meldung)
    {
        ArgumentNullException.ThrowIfNull(stapel);
        ArgumentNullException.ThrowIfNull(meldung);
        // Without a usable line number (0 or less), the message points at the first line of the
        // batch.
        if (meldung.Zeile <= 0)
        {
            return stapel.Startzeile;
        }
        // The message line is read as 1-based within the batch and clamped to its line count.
        // Example: Startzeile 10, a text with two '\n' (3 lines) and Zeile 5 gives min(5,3)-1 = 2,
        // so 12.
        var zeilen = stapel.Text.AsSpan().Count('\n') + 1;
        var versatz = Math.Min(meldung.Zeile, zeilen) - 1;
        return stapel.Startzeile + versatz;
    }

    /// <inheritdoc />
    public Meldung? MeldungAus(Stapel stapel, Exception ausnahme)
    {
        ArgumentNullException.ThrowIfNull(stapel);
        // Only server-side errors become messages; client-side exceptions give null.
        return ausnahme is MySqlException { IsServerError: true } mysql ? Mymeldungen.AusFehler(mysql) : null;
    }

    /// <inheritdoc />
    public ValueTask<string?> PruefeNachLaufAsync(DbConnection verbindung, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(verbindung);
        // Non-MySQL or closed connections are not checked and report nothing.
        if (verbindung is not MySqlConnection mys || verbindung.State != System.Data.ConnectionState.Open)
        {
            return ValueTask.FromResult<string?>(null);
        }
        // Reads the session status the driver already holds, so no query runs and the result is
        // wrapped synchronously.
        return ValueTask.FromResult(mys.Sitzung.Status.HasFlag(MySqlStatus.InTransaction)
            ? "Das Skript hat eine Transaktion offen gelassen. Die Verbindung bleibt in ihr; schliessen Sie sie mit COMMIT oder ROLLBACK ab (DDL bestätigt sie implizit)."
            : null);
    }

    /// <inheritdoc />
    public ValueTask<IReadOnlyList<Knoten>> KinderAsync(Sitzungskontext kontext, Knoten eltern, CancellationToken ct)
        => Baum.KinderAsync(kontext, eltern, ct);

    /// <inheritdoc />
    public IReadOnlyList<Befehl> Befehle(Sitzungskontext kontext, Knoten knoten)
        => Befehlsbau.Fuer(kontext, knoten);

    /// <inheritdoc />
    public ValueTask<string> SkriptAsync(Sitzungskontext kontext, Knoten objekt, Skriptart art, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        ArgumentNullException.ThrowIfNull(objekt);
        // Ausfuehren on a table or view passes 1000 as the row limit; Aufrufen passes 200 and
        // applies only to tables. Every other combination goes to Skripte.ErzeugeAsync with the
        // plugin's time provider.
        return art switch
        {
            Skriptart.Ausfuehren when objekt.Art is Knotenart.Tabelle or Knotenart.Ansicht
                => SkripteObjekte.ErsteZeilenAsync(kontext, objekt, 1000, ct),
            Skriptart.Aufrufen when objekt.Art == Knotenart.Tabelle
                => SkripteObjekte.ErsteZeilenAsync(kontext, objekt, 200, ct),
            _ => Skripte.ErzeugeAsync(kontext, objekt, art, _zeit, ct),
        };
    }

    /// <inheritdoc />
    public ValueTask<Dialogmodell> DialogAsync(Sitzungskontext kontext, Knoten knoten, Dialogart art, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        ArgumentNullException.ThrowIfNull(knoten);
        // Only the server dialog on a server node exists. Any other combination throws
        // NotSupportedException synchronously from this call, not from the returned task.
        return knoten.Art != Knotenart.Server || art != Dialogart.Server
            ? throw new NotSupportedException($"Für {knoten.Art} gibt es bei MySQL und MariaDB noch keinen Dialog der Art {art}.")
            : DialogeServer.ServerAsync(kontext, knoten, ct);
    }

    /// <inheritdoc />
    public ValueTask<Aenderungsskript> AnwendenAsync(Sitzungskontext kontext, Dialogmodell geaendert, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        ArgumentNullException.ThrowIfNull(geaendert);
        // Same limit as DialogAsync: Bezug must be a server node and the dialog of server type.
        // Anwenden runs synchronously, and the MariaDB flag selects the dialect of the change
        // script.
        return geaendert.Bezug is not { Art: Knotenart.Server } || geaendert.Art != Dialogart.Server
            ? throw new NotSupportedException($"Den Dialog der Art {geaendert.Art} gibt es bei MySQL und MariaDB noch nicht.")
            : ValueTask.FromResult(DialogeServer.Anwenden(geaendert, kontext.Faehigkeiten.Server.IstMariaDb));
    }

}
