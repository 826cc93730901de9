/*
 * Builds the read-only activity monitor for a server node and the one script it can produce, a
 * guarded KILL of a single session. ErzeugeAsync checks the capability, then runs the own-session,
 * process, wait-type and expensive-query queries one after another on the context's connection.
 * RasterAsync and a per-row mapper turn each result set into a locked grid, and a fourth GraphQL
 * page is added only when the server reports that area. Anwenden takes such a model back only if
 * no field changed, and it yields an empty script. Befehle and SkriptAsync share Nummer and
 * Sperre, so a missing, out-of-range or own session number both disables the command and refuses
 * the script. Query and error text passes through Anzeigetext, which hides anything that may
 * contain a password.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using Wellavik.MultiSQLManager.Core;
using Wellavik.Data.Tds;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>Der Aktivitätsmonitor des SQL-Server-Reiters: Prozesse, Ressourcenwartezeiten und
/// aufwändige Abfragen als rein lesende Rasterfelder, GraphQL-Anfragen als vierte Seite und das
/// Beenden eines Prozesses als einziger Eingriff.</summary>
internal static class Aktivitaet
{
    /// <summary>
    /// Header order must match the thirteen values ProzessZeile returns, which follow the SELECT
    /// column order of ProzesseAbfrage.
    /// </summary>
    private static readonly string[] ProzessSpalten = ["Sitzungs-ID", "Benutzer", "Anmeldung", "Datenbank",
        "Status", "Befehl", "Anwendung", "Wartezeit (ms)", "Wartetyp", "Blockiert von", "Speicher (KB)",
        "Host", "Angemeldet seit"];

    private static readonly string[] WartezeitSpalten = ["Wartetyp", "Wartende Aufgaben", "Wartezeit (ms)",
        "Ressourcenwartezeit (ms)", "Signalwartezeit (ms)"];

    private static readonly string[] AbfrageSpalten = ["Abfrage", "Ausführungen", "CPU gesamt (µs)",
        "CPU je Ausführung (µs)", "Dauer gesamt (µs)", "Logische Lesevorgänge", "Physische Lesevorgänge",
        "Letzte Ausführung"];

    private static readonly string[] AnfrageSpalten = ["Anfrage", "Sitzung", "Anmeldung", "Datenbank", "Art",
        "Operation", "Text", "Status", "Beginn", "Ende", "Dauer (ms)", "Zeilen", "Fehler"];

    /// <summary>
    /// Wait types excluded from the wait statistics. This field must stay above WartezeitenAbfrage:
    /// static initializers run in textual order, and BaueWartezeiten would otherwise read a null
    /// array.
    /// </summary>
    private static readonly string[] Leerlauf =
    [
        "SLEEP_TASK", "SLEEP_SYSTEMTASK", "SLEEP_BPOOL_FLUSH", "SLEEP_DBSTARTUP", "SLEEP_DCOMSTARTUP",
        "SLEEP_MASTERDBREADY", "SLEEP_MASTERMDREADY", "SLEEP_MASTERUPGRADED", "SLEEP_MSDBSTARTUP",
        "SLEEP_TEMPDBSTARTUP", "LAZYWRITER_SLEEP", "SQLTRACE_BUFFER_FLUSH", "SQLTRACE_INCREMENTAL_FLUSH_SLEEP",
        "SQLTRACE_WAIT_ENTRIES", "BROKER_EVENTHANDLER", "BROKER_RECEIVE_WAITFOR", "BROKER_TASK_STOP",
        "BROKER_TO_FLUSH", "BROKER_TRANSMITTER", "CHECKPOINT_QUEUE", "CLR_AUTO_EVENT", "CLR_MANUAL_EVENT",
        "CLR_SEMAPHORE", "DIRTY_PAGE_POLL", "DISPATCHER_QUEUE_SEMAPHORE", "FT_IFTS_SCHEDULER_IDLE_WAIT",
        "FT_IFTSHC_MUTEX", "HADR_CLUSAPI_CALL", "HADR_FILESTREAM_IOMGR_IOCOMPLETION",
        "HADR_LOGCAPTURE_WAIT", "HADR_NOTIFICATION_DEQUEUE", "HADR_TIMER_TASK", "HADR_WORK_QUEUE",
        "KSOURCE_WAKEUP", "LOGMGR_QUEUE", "ONDEMAND_TASK_QUEUE", "PARALLEL_REDO_DRAIN_WORKER",
        "PARALLEL_REDO_LOG_CACHE", "PARALLEL_REDO_TRAN_LIST", "PARALLEL_REDO_WORKER_SYNC",
        "PARALLEL_REDO_WORKER_WAIT_WORK", "PWAIT_ALL_COMPONENTS_INITIALIZED", "REQUEST_FOR_DEADLOCK_SEARCH",
        "RESOURCE_QUEUE", "SERVER_IDLE_CHECK", "SNI_HTTP_ACCEPT", "SOS_WORK_DISPATCHER",
        "SP_SERVER_DIAGNOSTICS_SLEEP", "WAIT_FOR_RESULTS", "WAITFOR", "WAITFOR_TASKSHUTDOWN",
        "XE_DISPATCHER_JOIN", "XE_DISPATCHER_WAIT", "XE_LIVE_TARGET_TVF", "XE_TIMER_EVENT",
    ];

    /// <summary>
    /// Builds the wait query once, at type initialization, with a NOT IN list of every Leerlauf
    /// entry plus two LIKE prefixes, ordered by total wait time.
    /// </summary>
    private static string BaueWartezeiten()
    {
        var text = new StringBuilder(2048);
        // The fourth column is derived as resource wait = total wait minus signal wait. For
        // example, 900 ms total with 300 ms signal gives 600 ms.
        text.Append("SELECT TOP (10) w.wait_type, w.waiting_tasks_count, w.wait_time_ms, w.wait_time_ms - w.signal_wait_time_ms, w.signal_wait_time_ms FROM sys.dm_os_wait_stats AS w WHERE w.wait_type NOT IN (");
        for (var i = 0; i < Leerlauf.Length; i++)
        {
            if (i > 0)
            {
                text.Append(", ");
            }

            // Each entry goes through TsqlText.Literal rather than being pasted between quotes, so
            // the list is built from proper T-SQL literals.
            text.Append(TsqlText.Literal(Leerlauf[i]));
        }

        text.Append(") AND w.wait_type NOT LIKE N'QDS%' AND w.wait_type NOT LIKE N'WAIT_XTP%' ORDER BY w.wait_time_ms DESC");
        return text.ToString();
    }

    /// <summary>
    /// The LEFT JOIN keeps idle sessions that have no current request; their request columns come
    /// back null. COALESCE prefers the request's database and status when one is running.
    /// memory_usage is cast to bigint before multiplying by 8 so the KB value is computed in
    /// bigint. Style 126 into varchar(23) yields the yyyy-MM-ddTHH:mm:ss.fff shape that
    /// IstZeitpunkt accepts.
    /// </summary>
    internal static string ProzesseAbfrage { get; } = "SELECT TOP (1000) s.session_id, s.original_login_name, s.login_name, DB_NAME(COALESCE(r.database_id, s.database_id)), COALESCE(r.status, s.status), r.command, s.program_name, r.wait_time, r.wait_type, r.blocking_session_id, CAST(s.memory_usage AS bigint) * 8, s.host_name, CONVERT(varchar(23), s.login_time, 126) FROM sys.dm_exec_sessions AS s LEFT JOIN sys.dm_exec_requests AS r ON r.session_id = s.session_id WHERE s.is_user_process = 1 ORDER BY s.session_id";

    /// <summary>
    /// Evaluated after Leerlauf has been initialized; see the note on that field.
    /// </summary>
    internal static string WartezeitenAbfrage { get; } = BaueWartezeiten();

    /// <summary>Die aufwändigsten Abfragen seit dem Anstoß des Servers.</summary>
    internal static string AbfragenAbfrage { get; } = $"SELECT TOP (20) SUBSTRING(t.text, 1, {MaxTextLesen.ToString(CultureInfo.InvariantCulture)}), q.execution_count, q.total_worker_time, q.total_worker_time / NULLIF(q.execution_count, 0), q.total_elapsed_time, q.total_logical_reads, q.total_physical_reads, q.last_execution_time FROM sys.dm_exec_query_stats AS q CROSS APPLY sys.dm_exec_sql_text(q.sql_handle) AS t ORDER BY q.total_worker_time DESC";

    /// <summary>
    /// Both the request text and the error text are cut server-side to MaxTextLesen characters, so
    /// at most 4000 characters per value cross the wire before Anzeigetext trims further.
    /// </summary>
    internal static string GraphQlAbfrage { get; } = $"SELECT TOP (100) a.anfrage_id, a.sitzung_id, a.anmeldename, a.datenbank, a.art, a.operation, SUBSTRING(a.text, 1, {MaxTextLesen.ToString(CultureInfo.InvariantCulture)}), a.status, a.beginn, a.ende, a.dauer_ms, a.zeilen, SUBSTRING(a.fehler, 1, {MaxTextLesen.ToString(CultureInfo.InvariantCulture)}) FROM graphql.anfragen AS a ORDER BY a.beginn DESC";

    /// <summary>Ein Textstummel wird ausgeblendet, kann er ein Kennwort enthalten.</summary>
    private static readonly string[] GeheimWoerter =
    [
        "passw", "passphrase", "kennwort", "pwd", "secret", "geheim", "login", "approle", "openrowset",
        "opendatasource", "credential", "certificate", "master key", "symmetric key", "signature",
        "/decrypt", "cert", "asymkey", "xp_cmdshell", "/user:",
    ];

    /// <returns>Ob der Text etwas einschließt, das ein Kennwort sein kann.</returns>
    internal static bool KannKennwortEnthalten(string text)
    {
        // Plain case-insensitive substring test. Any occurrence counts, even inside longer words,
        // so a text mentioning "cert" or "login" anywhere is hidden as well.
        foreach (var wort in GeheimWoerter)
        {
            if (text.Contains(wort, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // „-P" trägt bei osql das Kennwort; in einer Wortmitte zählt es nicht.
        for (var ort = text.IndexOf("-P", StringComparison.Ordinal); ort >= 0; ort = text.IndexOf("-P", ort + 2, StringComparison.Ordinal))
        {
            // The search is ordinal and case-sensitive, so only an upper-case P counts. "osql
            // -Pabc" matches because of the space before the dash, "x-P" does not, and a text
            // starting with "-P" matches at position 0.
            if (ort == 0 || char.IsWhiteSpace(text[ort - 1]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only positive session numbers are shown. Zero, negative and null values all give null, so an
    /// unblocked session shows an empty cell.
    /// </summary>
    internal static string? BlockiertVon(long? wert) =>
        wert is > 0 ? wert.Value.ToString(CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// Read limit for long text columns, kept larger than MaxText so the password check in
    /// Anzeigetext sees more than the part that is finally displayed.
    /// </summary>
    private const int MaxTextLesen = 4000;

    private const int MaxName = 256;

    /// <summary>
    /// Upper bound for session numbers accepted by Nummer and cited in the SkriptAsync error
    /// message.
    /// </summary>
    private const int MaxSitzung = 32767;

    /// <summary>Die Prozesse, Ressourcenwartezeiten, aufwändigen Abfragen (und, falls vorhanden, die
    /// GraphQL-Anfragen) als rein lesende Rasterfelder.</summary>
    internal static async ValueTask<Dialogmodell> ErzeugeAsync(Sitzungskontext kontext, Knoten knoten, CancellationToken ct)
    {
        // The capability check and the node-kind check both run before any query is sent.
        Sicherheit.Verlange(kontext, Faehigkeit.Aktivitaet);
        if (knoten.Art != Knotenart.Server)
        {
            throw new NotSupportedException($"Für {knoten.Art} gibt es den Aktivitätsmonitor nicht.");
        }

        // A failed @@SPID lookup yields null instead of an exception. The following grids each
        // catch their own query errors too, so one failing view does not stop the others.
        var eigene = await EigeneSitzungAsync(kontext.Verbindung, ct).ConfigureAwait(false);
        var prozesse = await RasterAsync(kontext.Verbindung, "sitzungen", "Prozesse",
            ProzessSpalten, ProzesseAbfrage, MaxProzesse, ProzessZeile, ct).ConfigureAwait(false);
        var wartezeiten = await RasterAsync(kontext.Verbindung, "wartetypen", "Ressourcenwartezeiten",
            WartezeitSpalten, WartezeitenAbfrage, 10, WartezeitZeile, ct).ConfigureAwait(false);
        var abfragen = await RasterAsync(kontext.Verbindung, "abfragen", "Aufwändige Abfragen",
            AbfrageSpalten, AbfragenAbfrage, 20, AbfrageZeile, ct).ConfigureAwait(false);

        var seiten = new List<Dialogseite>(4)
        {
            new("prozesse", "Prozesse", new Dialogfeld[]
            {
                Dialoge.Lesen("eigene_sitzung", "Eigene Sitzung", eigene),
                prozesse,
            }),
            new("wartezeiten", "Ressourcenwartezeiten", new Dialogfeld[] { wartezeiten }),
            new("abfragen", "Aufwändige Abfragen", new Dialogfeld[] { abfragen }),
        };

        // The GraphQL page is added only for an Wellavik server that has a "graphql" area. Without
        // one, graphql.anfragen is never queried.
        if (HatGraphQl(kontext.Faehigkeiten))
        {
            // MaxAnfragen matches the TOP (100) of GraphQlAbfrage, so the client-side limit and
            // the server-side limit agree.
            var anfragen = await RasterAsync(kontext.Verbindung, "anfragen", "GraphQL-Anfragen",
                AnfrageSpalten, GraphQlAbfrage, MaxAnfragen, AnfrageZeile, ct).ConfigureAwait(false);
            seiten.Add(new("graphql", "GraphQL-Anfragen", new Dialogfeld[] { anfragen }));
        }

        return new Dialogmodell(Dialogart.Aktivitaet, "Aktivitätsmonitor", knoten, seiten);
    }

    /// <summary>Es gibt nichts zu ändern: ein geändertes Feld wird abgewiesen, das Ergebnis ist ein leeres Skript.</summary>
    internal static Aenderungsskript Anwenden(Dialogmodell modell)
    {
        // Validation order is a reference first, then a server node, then unchanged fields. Only
        // after all three pass is the empty script returned.
        var knoten = modell.Bezug ?? throw new ArgumentException("Dem Dialogmodell fehlt der Bezug (Knoten).", nameof(modell));
        if (knoten.Art != Knotenart.Server)
        {
            throw new ArgumentException($"Das Dialogmodell bezieht sich auf {knoten.Art}; der Aktivitätsmonitor gehört zum Server.", nameof(modell));
        }

        // Pruefe checks the model against Spezifikation, which lists the graphql page as well.
        // PruefeUnveraendert then throws a field error for the first field marked as changed.
        PruefeUnveraendert(Dialoge.Pruefe(modell, Spezifikation));

        return Dialoge.Leer;
    }

    internal static void PruefeUnveraendert(Dialoge.Felder felder)
    {
        foreach (var feld in felder.Alle)
        {
            if (feld.Value.Geaendert)
            {
                throw Dialoge.Feldfehler(
                    feld.Value.Kennung, "dient nur der Anzeige und lässt sich nicht ändern.");
            }
        }
    }

    /// <summary>
    /// Both conditions are needed: the server must report itself as the Wellavik kind, and one of
    /// its additional areas must have the exact, case-sensitive identifier "graphql".
    /// </summary>
    private static bool HatGraphQl(Faehigkeiten faehigkeiten) =>
        faehigkeiten.Server.IstWellavikSql
        && faehigkeiten.Zusatz.Any(bereich => string.Equals(bereich.Kennung, "graphql", StringComparison.Ordinal));

    /// <summary>Die Sitzungsnummer der eigenen Anmeldung — <c>null</c>, wenn die Abfrage fehlschlägt.</summary>
    private static async ValueTask<string?> EigeneSitzungAsync(DbConnection verbindung, CancellationToken ct)
    {
        try
        {
            await using var befehl = verbindung.CreateCommand();
            befehl.CommandText = "SELECT @@SPID";
            var wert = await befehl.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // The scalar is normalized through Int64 to invariant digits. A null or DBNull result
            // gives null, which the read-only field then shows as empty.
            return wert is null or DBNull ? null : Convert.ToInt64(wert, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        }
        catch (Exception ausnahme) when (IstAbfragefehler(ausnahme))
        {
            // If the token was cancelled, a query error caused by that cancellation is rethrown as
            // cancellation rather than being swallowed as a missing value.
            ct.ThrowIfCancellationRequested();
            return null;
        }
    }

    /// <summary>
    /// The set of exceptions treated as a failed query. Anything else, including cancellation,
    /// propagates to the caller.
    /// </summary>
    private static bool IstAbfragefehler(Exception e) =>
        e is DbException or InvalidOperationException or FormatException or InvalidCastException or OverflowException;

    /// <summary>Führt eine Verwaltungsabfrage aus und übersetzt jede Zeile; schlägt sie fehl, zeigt das Rasterfeld
    /// den Grund, statt den Dialog zu kippen.</summary>
    private static async ValueTask<Dialogfeld> RasterAsync(DbConnection verbindung, string kennung, string beschriftung,
        string[] spalten, string abfrage, int max, Func<DbDataReader, int, string?[]> zeile, CancellationToken ct)
    {
        var zeilen = new List<IReadOnlyList<string?>>();
        try
        {
            await using var befehl = verbindung.CreateCommand();
            befehl.CommandText = abfrage;
            await using var leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
            // A reader with no columns reads no rows at all. The max check stops reading early,
            // for example after 10 wait rows, even if the server returns more.
            var breite = leser.FieldCount;
            while (breite > 0 && zeilen.Count < max && await leser.ReadAsync(ct).ConfigureAwait(false))
            {
                zeilen.Add(zeile(leser, breite));
            }
        }
        catch (Exception ausnahme) when (IstAbfragefehler(ausnahme))
        {
            // As in EigeneSitzungAsync, cancellation wins over the error grid. Otherwise the grid
            // is returned empty and its Grund carries the shortened server message.
            ct.ThrowIfCancellationRequested();
            return RasterFeld(kennung, beschriftung, spalten, [],
                "Die Abfrage scheiterte (für diese Seite braucht es meist das Recht VIEW SERVER STATE): " + Dialoge.Kuerze(ausnahme.Message));
        }

        return RasterFeld(kennung, beschriftung, spalten, zeilen, null);
    }

    private static Dialogfeld RasterFeld(string kennung, string beschriftung, string[] spalten,
        IReadOnlyList<IReadOnlyList<string?>> zeilen, string? grund)
    {
        var text = Dialogfeld.RasterText(zeilen);
        // The same text is passed as both original and current value and the field is locked, so
        // an untouched grid compares as unchanged in Anwenden.
        return new(kennung, beschriftung, Feldart.Raster, text, text)
        {
            Rasterspalten = spalten,
            Rasterzeilen = zeilen,
            Gesperrt = true,
            Grund = grund,
        };
    }

    /// <summary>Der <c>bigint</c>-Wert als lesbare Zahl, sonst keine Angabe.</summary>
    private static string? Z(DbDataReader l, int spalte, int n) =>
        Leserhilfen.Zahl(l, spalte, n) is { } wert ? wert.ToString(CultureInfo.InvariantCulture) : null;

    /// <summary>Der gekürzte, um Nullwerte bereinigte Textwert.</summary>
    private static string? T(DbDataReader l, int spalte, int n) => Leserhilfen.TextGekuerzt(l, spalte, n, MaxName);

    /// <summary>
    /// Columns 0, 7 and 10 are numbers, and column 9 goes through BlockiertVon. Every other column
    /// is text cut to MaxName.
    /// </summary>
    private static string?[] ProzessZeile(DbDataReader l, int n) =>
    [
        Z(l, 0, n), T(l, 1, n), T(l, 2, n), T(l, 3, n), T(l, 4, n), T(l, 5, n), T(l, 6, n),
        Z(l, 7, n), T(l, 8, n), BlockiertVon(Leserhilfen.Zahl(l, 9, n)), Z(l, 10, n), T(l, 11, n), T(l, 12, n),
    ];

    private static string?[] WartezeitZeile(DbDataReader l, int n) =>
    [
        T(l, 0, n), Z(l, 1, n), Z(l, 2, n), Z(l, 3, n), Z(l, 4, n),
    ];

    /// <summary>
    /// The query text is read up to MaxTextLesen without shortening, so Anzeigetext can scan all of
    /// it for password words before trimming to MaxText.
    /// </summary>
    private static string?[] AbfrageZeile(DbDataReader l, int n) =>
    [
        Anzeigetext(Leserhilfen.TextGekuerzt(l, 0, n, MaxTextLesen, kuerze: false)),
        Z(l, 1, n), Z(l, 2, n), Z(l, 3, n), Z(l, 4, n), Z(l, 5, n), Z(l, 6, n),
        Leserhilfen.Datum(l, 7, n),
    ];

    /// <summary>
    /// Columns 6 and 12, the request text and the error text, both go through Anzeigetext, so
    /// either one can be replaced by the hiding notice.
    /// </summary>
    private static string?[] AnfrageZeile(DbDataReader l, int n) =>
    [
        T(l, 0, n), T(l, 1, n), T(l, 2, n), T(l, 3, n), T(l, 4, n), T(l, 5, n),
        Anzeigetext(Leserhilfen.TextGekuerzt(l, 6, n, MaxTextLesen, kuerze: false)),
        T(l, 7, n), Leserhilfen.Datum(l, 8, n), Leserhilfen.Datum(l, 9, n),
        Z(l, 10, n), Z(l, 11, n),
        Anzeigetext(Leserhilfen.TextGekuerzt(l, 12, n, MaxTextLesen, kuerze: false)),
    ];

    internal const int MaxText = 1000;

    internal const string TextAusgeblendet = "-- Der Text ist ausgeblendet: er enthält möglicherweise ein Kennwort.";

    /// <returns>Der gekürzte Text für das Raster; kann er ein Kennwort enthalten, nur der Hinweis darauf.</returns>
    internal static string? Anzeigetext(string? text)
    {
        if (text is null)
        {
            return null;
        }

        if (KannKennwortEnthalten(text))
        {
            return TextAusgeblendet;
        }

        if (text.Length <= MaxText)
        {
            return text;
        }

        // The result is kept within MaxText characters including the ellipsis. A 1500-character
        // text becomes its first 999 characters plus "…". If character 998 is a high surrogate,
        // only 998 are kept, so a surrogate pair is never split.
        var ende = MaxText - 1;
        if (char.IsHighSurrogate(text[ende - 1]))
        {
            ende--;
        }

        return string.Concat(text.AsSpan(0, ende), "…".AsSpan());
    }

    private static int? Nummer(Knoten knoten)
    {
        var name = knoten.Objekt?.Name;
        // NumberStyles.None rejects signs and whitespace, and the length limit of 5 keeps parsing
        // to digit strings. For example, "52" gives 52, while "0", "40000" and " 52" all give
        // null.
        return name is { Length: > 0 and <= 5 }
            && int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out var nummer)
            && nummer is >= 1 and <= MaxSitzung
            ? nummer
            : null;
    }

    private static string? Sperre(Sitzungskontext kontext, Knoten knoten, int nummer)
    {
        // The session counts as the administrator's own when the node's "eigen" attribute is
        // exactly "1", or when a TdsConnection reports the same server process id.
        var eigen = knoten.Merkmale is { } merkmale
            && merkmale.TryGetValue("eigen", out var wert)
            && string.Equals(wert, "1", StringComparison.Ordinal);
        if (eigen || (kontext.Verbindung is TdsConnection tds && tds.ServerProcessId == nummer))
        {
            return "Das ist die eigene Sitzung des Verwalters (Sitzung " + nummer.ToString(CultureInfo.InvariantCulture) + "); die eigene Sitzung lässt sich nicht beenden.";
        }

        return null;
    }

    internal static void Befehle(Sitzungskontext kontext, Knoten knoten, List<Befehl> liste)
    {
        var ziel = new SkriptZiel(Skriptart.Beenden);
        var beenden = Befehlsbau.Mit(kontext.Faehigkeiten, Faehigkeit.SitzungBeenden, "prozess.beenden", "Prozess beenden", ziel);
        if (beenden.Aktiv)
        {
            // Checks run only while the command is still active after the capability check. A
            // disabled command is rebuilt with the same identifier and text but carries the
            // reason.
            string? grund = Nummer(knoten) is { } nummer
                ? Sperre(kontext, knoten, nummer)
                : "Der Knoten nennt keine gültige Sitzungsnummer.";
            if (grund is not null)
            {
                beenden = Befehlsbau.Aus(beenden.Kennung, beenden.Text, ziel, grund);
            }
        }

        // The command is added in every case, active or disabled, so the menu always lists it.
        liste.Add(beenden);
    }

    internal static ValueTask<string> SkriptAsync(Sitzungskontext kontext, Knoten objekt, Skriptart art, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (art != Skriptart.Beenden)
        {
            throw new NotSupportedException($"Für {objekt.Art} gibt es kein Skript der Art {art}.");
        }

        // SkriptAsync repeats the checks that Befehle uses for display: capability, a valid number
        // and not the own session. A request arriving without the menu is therefore refused in the
        // same way.
        Sicherheit.Verlange(kontext, Faehigkeit.SitzungBeenden);
        if (Nummer(objekt) is not { } nummer)
        {
            throw new ArgumentException($"Dem Knoten \"{objekt.Kennung}\" fehlt eine gültige Sitzungsnummer (1 bis {MaxSitzung.ToString(CultureInfo.InvariantCulture)}).", nameof(objekt));
        }

        if (Sperre(kontext, objekt, nummer) is { } sperre)
        {
            throw new InvalidOperationException(sperre);
        }

        string? anmeldezeit = null;
        if (objekt.Merkmale is { } merkmale && merkmale.TryGetValue("anmeldezeit", out var roh))
        {
            // The attribute is validated before it is embedded in the script, so only the fixed
            // date-time shape can reach the CAST in KillText.
            if (!IstZeitpunkt(roh))
            {
                throw new ArgumentException($"Das Merkmal \"anmeldezeit\" des Knotens \"{objekt.Kennung}\" ist kein Zeitpunkt (yyyy-MM-ddTHH:mm:ss.fff).", nameof(objekt));
            }

            anmeldezeit = roh;
        }

        // No query is run here, so a completed ValueTask is returned directly.
        return ValueTask.FromResult(KillText(nummer, anmeldezeit));
    }

    /// <summary>Das <c>KILL</c>, ausgeführt nur, solange die Sitzung noch dieselbe ist — dieselbe Nummer und,
    /// wenn bekannt, dieselbe Startzeit (<c>sys.dm_exec_sessions.login_time</c>); sonst endet der Stapel mit
    /// einem Fehler der Schwere 16.</summary>
    internal static string KillText(int nummer, string? anmeldezeit)
    {
        var id = nummer.ToString(CultureInfo.InvariantCulture);
        // Without a login time, only the number and is_user_process guard the KILL. With it, a
        // session that reused the same number after the original logged off fails the test. For
        // example, KillText(52, null) yields an IF EXISTS on session_id = 52, then KILL 52, else
        // RAISERROR with severity 16.
        var anmeldeBedingung = anmeldezeit is null ? string.Empty : " AND login_time = CAST(" + TsqlText.Literal(anmeldezeit) + " AS datetime)";
        return "IF EXISTS (SELECT 1 FROM sys.dm_exec_sessions WHERE session_id = " + id + " AND is_user_process = 1" + anmeldeBedingung + ")\r\n"
            + "    KILL " + id + "\r\n"
            + "ELSE RAISERROR(N'Die Sitzung " + id + " ist nicht mehr dieselbe oder nicht sichtbar; nichts beendet.', 16, 1)\r\n";
    }

    /// <summary>Ob der Text ein Zeitpunkt der ISO-Form ist: Datum, Zeit und bis zu drei Nachkommastellen.</summary>
    private static bool IstZeitpunkt(string text)
    {
        // Accepted lengths are 19, without a fraction, and 21 to 23, with one to three fraction
        // digits.
        if (text.Length is < 19 or > 23)
        {
            return false;
        }

        for (var i = 0; i < text.Length; i++)
        {
            var erwartet = i switch
            {
                4 or 7 => '-',
                10 => 'T',
                13 or 16 => ':',
                19 => '.',
                _ => '0',
            };
            if (erwartet == '0' ? !char.IsAsciiDigit(text[i]) : text[i] != erwartet)
            {
                return false;
            }
        }

        // Length 20 would be a trailing dot with no digits after it, so it is rejected after the
        // per-position checks pass.
        return text.Length != 20;
    }

    /// <summary>
    /// Fields that Pruefe expects per page. Identifiers and kinds must match those used in
    /// ErzeugeAsync and RasterFeld, where the grids are built as Raster and the own session as a
    /// read-only field.
    /// </summary>
    private static readonly Dialoge.Spezifikation Spezifikation = new Dialoge.Spezifikation()
        .Seite("prozesse", ("eigene_sitzung", Feldart.Nurlesen), ("sitzungen", Feldart.Raster))
        .Seite("wartezeiten", ("wartetypen", Feldart.Raster))
        .Seite("abfragen", ("abfragen", Feldart.Raster))
        .Seite("graphql", ("anfragen", Feldart.Raster));

    /// <summary>
    /// Client-side row limits that mirror the TOP values in ProzesseAbfrage and GraphQlAbfrage.
    /// </summary>
    private const int MaxProzesse = 1000, MaxAnfragen = 100;
}
