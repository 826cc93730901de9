using System.Data;
using System.Data.Common;
using System.Runtime.CompilerServices;
using Wellavik.Data.PostgreSql;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>
/// Das Plugin, das PostgreSQL an den Manager anbindet. Neben <see cref="Wellavik.MultiSQLManager.Core.IServerPlugin" />
/// bedient es die Nebenschnittstellen <see cref="IFehlernummern" />, <see cref="IZeilenzuordnung" />,
/// <see cref="IZustandspruefung" />, <see cref="IAusnahmemeldung" />, <see cref="ITabellenbearbeitung" />,
/// <see cref="IKatalog" />, <see cref="IAbfrageoptionen" />, <see cref="IAusfuehrungsplan" />, <see cref="IProfiler" />,
/// <see cref="IUmbenennen" /> und <see cref="IFremdschluessel" />.</summary>
public sealed class PostgreSqlPlugin : IServerPlugin, IFehlernummern, IZeilenzuordnung, IZustandspruefung, IAusnahmemeldung, ITabellenbearbeitung, IKatalog, IAusfuehrungsplan, IProfiler, IAbfrageoptionen, IUmbenennen, IFremdschluessel
{
    /// <summary>
    /// Default port 5432 in the plugin info matches Profilabbildung.Standardport, which is used
    /// when the Server field names no port.
    /// </summary>
    private static readonly PluginInfo InfoWert = new("postgresql", "PostgreSQL", "Wellavik.Data.PostgreSql", Profilabbildung.Standardport, "SQL");

    /// <summary>
    /// Kept only so it can be handed to Skripte.ErzeugeAsync; the fixed-time constructor lets
    /// generated scripts be reproduced.
    /// </summary>
    private readonly TimeProvider _zeit;

    /// <summary>
    /// Die Positionen, unter denen der Treiber die Hinweise meldet: ein schwacher Verweis, damit ein
    /// weggeworfener Hinweis nicht im Speicher bleibt.</summary>
    private readonly ConditionalWeakTable<Meldung, StrongBox<int>> _positionen = new();

    /// <summary>
    /// Das Gesicht des Dialekts, aus dem die gemeinsame Tabellenbearbeitung ihre Bausteine holt.</summary>
    public SqlDialekt Dialekt => Tabellenbearbeitung.Dialekt;

    /// <summary>
    /// Ob beim Anwenden eines geänderten Dialogs der Ist-Zustand gegen den Stand geprüft wird:
    /// <see langword="true" /> im Betrieb.</summary>
    internal bool StandPruefen { get; init; } = true;

    /// <summary>Legt das Plugin mit der Systemzeit an.</summary>
    public PostgreSqlPlugin() : this(TimeProvider.System) { }

    /// <summary>
    /// Legt das Plugin mit dem übergebenen Zeitgeber an; der Zeitgeber geht in die erzeugten Skripte.</summary>
    public PostgreSqlPlugin(TimeProvider zeit)
    {
        ArgumentNullException.ThrowIfNull(zeit);
        _zeit = zeit;
    }

    /// <inheritdoc />
    public PluginInfo Info => InfoWert;

    /// <summary>Liest die Spalten einer Tabelle aus dem Katalog.</summary>
    public ValueTask<IReadOnlyList<Tabellenspalte>> SpaltenAsync(Sitzungskontext kontext, Knoten tabelle, CancellationToken ct)
        => Tabellenbearbeitung.SpaltenAsync(kontext, tabelle, ct);

    /// <summary>Baut den Namen einer Tabelle.</summary>
    public string Tabellenname(Knoten tabelle) => Tabellenbearbeitung.Tabellenname(tabelle);

    /// <summary>Liest die Fremdschlüssel einer Tabelle.</summary>
    public ValueTask<IReadOnlyList<Fremdschluessel>> FremdschluesselAsync(Sitzungskontext kontext, Knoten tabelle, CancellationToken ct)
        => Tabellenbearbeitung.FremdschluesselAsync(kontext, tabelle, ct);

    /// <summary>Warum sich der Knoten nicht umbenennen lässt; <see langword="null" />, wenn er es lässt.</summary>
    public string? UmbenennenGrund(Sitzungskontext kontext, Knoten knoten) => Umbenennen.Grund(kontext, knoten);

    /// <summary>Das Skript, das den Knoten umbenennt.</summary>
    public ValueTask<Aenderungsskript> UmbenennenAsync(Sitzungskontext kontext, Knoten knoten, string neuerName, CancellationToken ct)
        => Umbenennen.SkriptAsync(kontext, knoten, neuerName, ct);

    /// <summary>Liest den Katalog des Servers.</summary>
    public ValueTask<IReadOnlyList<Katalogspalte>> KatalogAsync(Sitzungskontext kontext, CancellationToken ct)
        => Tabellenbearbeitung.KatalogAsync(kontext, ct);

    /// <summary>
    /// Liest die Funktionen und Prozeduren des Servers.
    /// </summary>
    public ValueTask<IReadOnlyList<Katalogroutine>> RoutinenAsync(Sitzungskontext kontext, CancellationToken ct)
        => Tabellenbearbeitung.RoutinenAsync(kontext, ct);

    /// <inheritdoc />
    public System.Data.Common.DbConnection ErzeugeVerbindung(Verbindungsprofil profil, string kennwort)
        => new PgConnection(Profilabbildung.Baue(profil, kennwort).ConnectionString);

    /// <inheritdoc />
    public ValueTask<Faehigkeiten> ErkenneAsync(System.Data.Common.DbConnection verbindung, CancellationToken ct)
        => Erkennung.ErkenneAsync(verbindung, ct);

    /// <inheritdoc />
    public IReadOnlyList<Stapel> TeileInStapel(string text)
        => Stapelbau.Teile(text);

    /// <summary>
    /// Der Profiler steht auf PostgreSQL stets zur Verfügung: es gibt keinen Grund dagegen.</summary>
    public string? ProfilerGrund(Sitzungskontext kontext) => null;

    /// <inheritdoc />
    /// <remarks>
    /// Die Stichprobe belegt nur, was gerade stattfindet.
    /// </remarks>
    public Profilerbeschreibung Profilerbeschreibung(Sitzungskontext kontext) => new(
        PgProfiler.Arten,
        true,
        "Stichproben aus pg_stat_activity bei jedem Abruf: eine Abfrage, die zwischen zwei Abrufen beginnt und endet, erscheint nur, wenn sie die letzte ihrer Sitzung ist. Fremde Texte braucht das Recht pg_read_all_stats.");

    /// <inheritdoc />
    public ValueTask<IProfilerlauf> StarteProfilerAsync(Sitzungskontext kontext, Profileroptionen optionen, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        return ValueTask.FromResult<IProfilerlauf>(new PgProfiler.Lauf(kontext.Verbindung));
    }

    /// <summary>
    /// Der Katalog der Abfrageoptionen des Servers.
    /// </summary>
    public IReadOnlyList<Abfrageoption> Abfrageoptionen(Sitzungskontext kontext) => PgOptionen.Liste;

    /// <inheritdoc />
    public string Skript(Sitzungskontext kontext, IReadOnlyDictionary<string, string> werte) => PgOptionen.Skript(werte);

    /// <summary>
    /// Der Ausführungsplan steht auf PostgreSQL stets zur Verfügung: es gibt keinen Grund dagegen.
    /// </summary>
    public string? PlanGrund(Sitzungskontext kontext, Planart art) => null;

    /// <summary>
    /// Baut die Stapel, die den Plan liefern: für jede erklärbare Anweisung einen
    /// <c>EXPLAIN (FORMAT JSON)</c>-Stapel, beim Messen mit <c>ANALYZE</c>. Die übrigen Anweisungen laufen
    /// beim Messen unverändert mit, Sitzungsanweisungen immer.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// Der Text ist zu lang oder hat zu viele Anweisungen.</exception>
    public Planlauf Plane(Sitzungskontext kontext, string text, Planart art)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Grenzen returns null when the text is too long or has too many statements; that case
        // ends the whole plan with an exception rather than a partial plan.
        var grenzen = Wellavik.Data.PostgreSql.Protokoll.PgAnweisungen.Grenzen(text, false);
        if (grenzen is null)
        {
            throw new InvalidOperationException(
                "Der Text ist zu lang oder hat zu viele Anweisungen für einen Ausführungsplan.");
        }
        var plaene = new List<Stapel>();
        var anweisungen = new List<string>();
        string vorsatz = art == Planart.Geschaetzt ? "EXPLAIN (FORMAT JSON) " : "EXPLAIN (ANALYZE, FORMAT JSON) ";
        foreach ((int _, int start, int ende) in grenzen)
        {
            // A negative start marks a range without statement text of its own; it yields neither
            // a plan nor a batch.
            if (start < 0)
            {
                continue;
            }
            // Der Ausschnitt ohne das abschliessende Semikolon.
            string anweisung = text[start..ende].TrimEnd();
            // EXPLAIN takes exactly one statement, so a trailing semicolon is cut off; "SELECT 1
            // ;" becomes "SELECT 1".
            if (anweisung.EndsWith(';'))
            {
                anweisung = anweisung[..^1].TrimEnd();
            }
            // Each batch keeps the line of its statement in the whole text, so server messages map
            // back to the script.
            int zeile = Pgplan.Zeile(text, start);
            string art0 = Wellavik.MultiSQLManager.Core.Planbau.Anweisungsart(anweisung);
            // Eine Anweisung in Klammern gilt als Abfrage.
            bool erklaerbar = Pgplan.Erklaerbar(art0) || anweisung.StartsWith('(');
            // The statement without the prefix is recorded in the same order as its EXPLAIN batch,
            // so plan and statement can be matched by position.
            if (erklaerbar)
            {
                plaene.Add(new Stapel(vorsatz + anweisung, zeile, 1));
                anweisungen.Add(anweisung);
            }
            // Beim Messen laufen die nicht erklärbaren Anweisungen mit, Sitzungsanweisungen immer.
            else if (art == Planart.Tatsaechlich || Pgplan.Sitzungsanweisung(art0))
            {
                plaene.Add(new Stapel(anweisung, zeile, 1));
            }
        }
        // The second list stays empty: no batch has to run after the plans.
        return new Planlauf(plaene, Array.Empty<Stapel>(), anweisungen);
    }

    /// <summary>
    /// Liest die Pläne aus der JSON-Antwort: die einzige Spalte muss <c>QUERY PLAN</c> heißen, sonst ist
    /// die Antwort kein Plan und die Rückgabe <see langword="null" />.
    /// </summary>
    public IReadOnlyList<Ausfuehrungsplan>? LiesPlan(Ergebnismenge menge, Planart art)
    {
        ArgumentNullException.ThrowIfNull(menge);
        // Any other result shape, such as rows from a statement that ran alongside, is not treated
        // as a plan.
        if (menge.Spalten.Count != 1 || !string.Equals(menge.Spalten[0].Name, "QUERY PLAN", StringComparison.Ordinal))
        {
            return null;
        }
        var ergebnis = new List<Ausfuehrungsplan>();
        foreach (object?[] zeile in menge.Zeilen)
        {
            // Eine Zeile, die kein Text ist, wird übergangen.
            if (zeile[0] is string json)
            {
                ergebnis.AddRange(Pgplan.Lies(json));
            }
        }
        return ergebnis;
    }

    /// <inheritdoc />
    /// <remarks>
    /// Jeder Hinweis des Treibers geht als Meldung an das Ziel; seine Fundstelle im Text wird für
    /// <see cref="ZeileImSkript" /> gemerkt. Das Ziel bleibt abonniert, bis der Abonnent es abbestellt. Ist die
    /// Verbindung keine PostgreSQL-Verbindung, ist die Rückgabe ein leeres Abo.
    /// </remarks>
    public IDisposable MeldungenAbonnieren(DbConnection verbindung, Action<Meldung> ziel)
    {
        ArgumentNullException.ThrowIfNull(verbindung);
        ArgumentNullException.ThrowIfNull(ziel);
        // Only the PostgreSQL connection raises notices; for any other connection the caller still
        // gets something it can dispose.
        if (verbindung is not PgConnection pg)
        {
            return KeinAbo.Instanz;
        }
        // The shared table is handed over so that ZeileImSkript can later find the position of
        // each notice.
        return new MeldungsAbo(pg, ziel, _positionen);
    }

    /// <summary>
    /// PostgreSQL kennt keine numerischen Fehlernummern: keine Ausnahme trägt eine.
    /// </summary>
    public bool TraegtNummer(Exception ausnahme, int nummer) => false;

    /// <summary>Ob die Ausnahme ein Fehler des Servers mit genau dieser SQLSTATE ist.</summary>
    public bool TraegtSqlstate(Exception ausnahme, string sqlstate)
        => ausnahme is PgException pg && pg.IsServerError && string.Equals(pg.SqlState, sqlstate, StringComparison.Ordinal);

    /// <summary>
    /// Ordnet die Zeile einer Meldung in den Skripttext ein. Einer Meldung mit gemerkter Fundstelle wird die
    /// Zeile aus der Position berechnet; sonst gilt die Zeile der Meldung.
    /// </summary>
    public int ZeileImSkript(Stapel stapel, Meldung meldung)
    {
        ArgumentNullException.ThrowIfNull(stapel);
        ArgumentNullException.ThrowIfNull(meldung);
        // The table only holds notices with a position greater than 0; everything else uses the
        // line the message carries.
        int zeile = _positionen.TryGetValue(meldung, out StrongBox<int>? position)
            ? Pgmeldungen.ZeileAusPosition(stapel.Text, position.Value)
            : meldung.Zeile;
        // The line inside the batch starts at 1, so line 1 maps to Startzeile. A value of 0 or
        // less falls back to the first line of the batch.
        return zeile > 0 ? stapel.Startzeile + zeile - 1 : stapel.Startzeile;
    }

    /// <summary>Macht aus einem Fehler des Servers eine Meldung; andere Ausnahmen ergeben keine.</summary>
    public Meldung? MeldungAus(Stapel stapel, Exception ausnahme)
    {
        ArgumentNullException.ThrowIfNull(stapel);
        // Failures that are not server errors (network, cancellation) produce no message and are
        // left to the caller.
        return ausnahme is PgException pg && pg.IsServerError ? Pgmeldungen.AusFehler(stapel.Text, pg) : null;
    }

    /// <summary>
    /// Prüft nach dem Lauf, ob eine Transaktion offen blieb. PostgreSQL sagt es im Transaktionszustand:
    /// <c>T</c> ist eine offene, <c>E</c> eine gescheiterte Transaktion, in der der Server bis zum
    /// <c>ROLLBACK</c> jeden Befehl ablehnt.
    /// </summary>
    public ValueTask<string?> PruefeNachLaufAsync(DbConnection verbindung, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(verbindung);
        // A closed connection or another driver cannot be checked; null means there is nothing to
        // report.
        if (verbindung is not PgConnection pg || pg.State != ConnectionState.Open)
        {
            return ValueTask.FromResult<string?>(null);
        }
        // Every other state, including idle, produces no warning.
        string? grund = pg.Sitzung.Transaktionszustand switch
        {
            'T' => "Das Skript hat eine Transaktion offen gelassen. Die Verbindung bleibt in ihr; schliessen Sie sie mit COMMIT oder ROLLBACK ab.",
            'E' => "Das Skript hat eine gescheiterte Transaktion offen gelassen: bis zum ROLLBACK lehnt der Server jeden weiteren Befehl ab (25P02).",
            _ => null,
        };
        return ValueTask.FromResult(grund);
    }

    /// <summary>
    /// Die Kinder eines Knotens im Objektbaum.
    /// </summary>
    public ValueTask<IReadOnlyList<Knoten>> KinderAsync(Sitzungskontext kontext, Knoten eltern, CancellationToken ct)
        => Baum.KinderAsync(kontext, eltern, ct);

    /// <inheritdoc />
    public IReadOnlyList<Befehl> Befehle(Sitzungskontext kontext, Knoten knoten)
        => Befehlsbau.Fuer(kontext, knoten);

    /// <summary>
    /// Ein Skript zu einem Knoten des Katalogs.
    /// </summary>
    public ValueTask<string> SkriptAsync(Sitzungskontext kontext, Knoten objekt, Skriptart art, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        ArgumentNullException.ThrowIfNull(objekt);
        // The activity node builds its script itself for every script kind, before the general
        // selection runs.
        if (objekt.Art == Knotenart.Prozess)
        {
            // Der Aktivitätsknoten hat sein eigenes Skript.
            return Aktivitaet.SkriptAsync(kontext, objekt, art, ct);
        }
        return art switch
        {
            // Die ersten 1000 Zeilen einer Tabelle oder Sicht.
            Skriptart.ErsteZeilen when objekt.Art is Knotenart.Tabelle or Knotenart.Sicht
                => SkripteTabelle.ErsteZeilenAsync(kontext, objekt, 1000, ct),
            // Die ersten 200 Zeilen einer Tabelle.
            Skriptart.ZeilenBearbeiten when objekt.Art == Knotenart.Tabelle
                => SkripteTabelle.ErsteZeilenAsync(kontext, objekt, 200, ct),
            _ => Skripte.ErzeugeAsync(kontext, objekt, art, _zeit, ct),
        };
    }

    /// <summary>Erzeugt das Modell eines Dialogs zu einem Knoten.</summary>
    public ValueTask<Dialogmodell> DialogAsync(Sitzungskontext kontext, Knoten knoten, Dialogart art, CancellationToken ct)
        => Dialoge.ErzeugeAsync(kontext, knoten, art, ct);

    /// <summary>Baut aus einem geänderten Dialog das Änderungsskript.</summary>
    public ValueTask<Aenderungsskript> AnwendenAsync(Sitzungskontext kontext, Dialogmodell geaendert, CancellationToken ct)
        => Dialoge.AnwendenAsync(kontext, geaendert, StandPruefen, ct);

    /// <summary>Reicht die Hinweise einer Verbindung an ein Ziel weiter, bis es abbestellt wird.</summary>
    private sealed class MeldungsAbo : IDisposable
    {
        private readonly PgConnection _verbindung;
        private readonly Action<Meldung> _ziel;
        private readonly ConditionalWeakTable<Meldung, StrongBox<int>> _positionen;
        /// <summary>
        /// 0 means subscribed, 1 means unsubscribed; Interlocked makes sure repeated or concurrent
        /// Dispose calls remove the handler only once.
        /// </summary>
        private int _abbestellt;

        public MeldungsAbo(PgConnection verbindung, Action<Meldung> ziel, ConditionalWeakTable<Meldung, StrongBox<int>> positionen)
        {
            _verbindung = verbindung;
            _ziel = ziel;
            _positionen = positionen;
            // The event holds the subscription, and through it the target, alive until Dispose
            // runs.
            verbindung.Notice += Empfange;
        }

        private void Empfange(object? sender, PgNoticeEventArgs e)
        {
            Meldung meldung = Pgmeldungen.AusNotice(e.Notice);
            // A position of 0 means the notice refers to no place in the text; nothing is stored
            // for it.
            if (e.Notice.Position > 0)
            {
                // The position is stored before the target sees the message, so a ZeileImSkript
                // call from inside the target already finds it.
                _positionen.AddOrUpdate(meldung, new StrongBox<int>(e.Notice.Position));
            }
            _ziel(meldung);
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _abbestellt, 1) == 0)
            {
                _verbindung.Notice -= Empfange;
            }
        }
    }

    /// <summary>Das leere Abo für Verbindungen, die keine Hinweise liefern.</summary>
    private sealed class KeinAbo : IDisposable
    {
        /// <summary>
        /// Holds no state, so one shared instance is enough.
        /// </summary>
        public static readonly KeinAbo Instanz = new();

        public void Dispose()
        {
        }
    }
}
