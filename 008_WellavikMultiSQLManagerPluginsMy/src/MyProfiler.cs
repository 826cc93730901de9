/*
 * Turns MySQL server activity into shared profiler events by one of two routes, chosen once in
 * StarteAsync. When performance_schema is on and the statements-history consumer is enabled,
 * VerlaufLauf polls the Verlauf query and passes each row not yet seen through Ereignis. Rows are
 * tracked per thread by event id. Otherwise ListenLauf polls the Prozessliste query, maps each row
 * through Abbilde and hands the batch to one reused Stichprobenvergleich. Both routes take their
 * reference time from the server's NOW(6), read through Zeit, and use the local UTC clock when
 * that value is missing.
 */
using System.Data.Common;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>Betriebsbeobachtung für MySQL.
/// <para>Ist <c>performance_schema</c> eingeschaltet und läuft der Verbraucher
/// <c>events_statements_history</c>, wird der Verlauf abgeschlossener Anweisungen
/// mit Dauer gelesen.</para>
/// <para>Sonst werden Stichproben der Prozessliste genommen und von
/// <see cref="Wellavik.MultiSQLManager.Core.Stichprobenvergleich"/> aus dem Abstand
/// zweier Stichproben gedeutet.</para></summary>
internal static class MyProfiler
{
    /// <summary>Die Prozessliste ohne die eigene Sitzung und ohne Hintergrund-Threads.</summary>
    internal const string Prozessliste =
        """SELECT ID, USER, HOST, DB, COMMAND, TIME, STATE, INFO, NOW(6) FROM information_schema.PROCESSLIST WHERE ID <> CONNECTION_ID() AND COMMAND NOT IN ('Daemon', 'Binlog Dump', 'Binlog Dump GTID') AND USER NOT IN ('event_scheduler', 'system user') LIMIT 10000""";

    /// <summary>Der Verlauf abgeschlossener Anweisungen mit Dauer.</summary>
    internal const string Verlauf =
        """SELECT h.THREAD_ID, h.EVENT_ID, h.SQL_TEXT, h.TIMER_START, h.TIMER_WAIT, h.ROWS_SENT, h.ROWS_EXAMINED, h.ROWS_AFFECTED, h.ERRORS, h.MYSQL_ERRNO, h.MESSAGE_TEXT, h.CURRENT_SCHEMA, t.PROCESSLIST_ID, t.PROCESSLIST_USER, t.PROCESSLIST_HOST, (SELECT c.TIMER_START FROM performance_schema.events_statements_current c JOIN performance_schema.threads o ON o.THREAD_ID = c.THREAD_ID WHERE o.PROCESSLIST_ID = CONNECTION_ID() LIMIT 1), NOW(6) FROM performance_schema.events_statements_history h JOIN performance_schema.threads t ON t.THREAD_ID = h.THREAD_ID WHERE h.END_EVENT_ID IS NOT NULL AND h.SQL_TEXT IS NOT NULL AND (t.PROCESSLIST_ID IS NULL OR t.PROCESSLIST_ID <> CONNECTION_ID()) ORDER BY h.THREAD_ID, h.EVENT_ID LIMIT 10000""";

    /// <summary>Eine Zeile der Prozessliste in eine gemeinsame Stichprobe.</summary>
    internal static Stichprobe Abbilde(object?[] w)
    {
        // Column 8 is NOW(6). The server clock is the reference, so derived times line up with
        // TIME, which is also counted on the server.
        DateTimeOffset jetzt = Zeit(w[8]) ?? DateTimeOffset.UtcNow;
        string befehl = Text(4) ?? "";
        // TIME is whole seconds in the current command. Unparsable, infinite or negative values
        // count as 0, so the derived instant equals the sample time.
        double sekunden = double.TryParse(Text(5), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double t2) && double.IsFinite(t2) && t2 >= 0 ? t2 : 0;

        // Only Query and Execute threads count as active. Every other command, Sleep included, is
        // reported as not running a statement.
        bool aktiv = befehl == "Query" || befehl == "Execute";
        string? zustand = Text(6);
        // A lock wait is reported only for active threads whose STATE contains "lock" in any
        // letter case, and the state text itself becomes the wait description.
        string? warte = aktiv && zustand is not null && zustand.Contains("lock", StringComparison.OrdinalIgnoreCase) ? zustand : null;
        // Example: NOW(6) 12:00:10 with TIME 4 gives 12:00:06. That instant is passed as the start
        // for an active row, or as the idle-since time for a Sleep row. INFO is kept only for
        // active rows.
        return new Stichprobe(
            Convert.ToInt64(w[0], System.Globalization.CultureInfo.InvariantCulture),
            Text(3),
            Text(1),
            null,
            Text(2),
            aktiv ? jetzt.AddSeconds(-sekunden) : null,
            befehl == "Sleep" ? jetzt.AddSeconds(-sekunden) : null,
            aktiv,
            aktiv ? Text(7) : null,
            warte);

        // Null, DBNull and empty text all become null, so optional fields never carry empty
        // strings.
        string? Text(int i) =>
            w[i] is not null && w[i] is not DBNull
                ? Convert.ToString(w[i], System.Globalization.CultureInfo.InvariantCulture) is { Length: > 0 } id ? id : null
                : null;
    }

    /// <summary>Eine Zeile des Verlaufs in ein gemeinsames Ereignis.</summary>
    internal static Profilerereignis Ereignis(object?[] w)
    {
        // Column 16 is the server NOW(6), read by the same query as the history row.
        DateTimeOffset serverJetzt = Zeit(w[16]) ?? DateTimeOffset.UtcNow;
        DateTimeOffset jetzt = serverJetzt;
        // Column 3 is the TIMER_START of the history row and column 15 is the TIMER_START of this
        // connection's own running statement. Both use the same picosecond timer, so their
        // difference is how long ago the event started. If either is missing, or the own timer is
        // earlier, the server time is kept.
        if (Ziffern(3) is double start && Ziffern(15) is double ende && ende >= start)
        {
            // Dividing picoseconds by 1e9 gives milliseconds. For example, a gap of 2.5e12 ps is
            // 2500 ms, so the event is dated 2.5 s before the server time.
            double millisekunden = (ende - start) / 1e9;
            // The age is capped at 3650 days in milliseconds, which keeps a huge gap from pushing
            // AddMilliseconds beyond the DateTimeOffset range.
            const double Hoechstalter = 3_650d * 86_400_000d;
            jetzt = serverJetzt.AddMilliseconds(-Math.Min(millisekunden, Hoechstalter));
        }
        // ERRORS above 0 marks a failure. The outcome text then joins MYSQL_ERRNO and
        // MESSAGE_TEXT; otherwise it is "OK".
        bool fehler = Ganzzahl(8) is > 0;
        // ROWS_SENT is used when positive, otherwise ROWS_AFFECTED. ROWS_EXAMINED is passed
        // separately.
        long? zeilen = Ganzzahl(5) is > 0 ? Ganzzahl(5) : Ganzzahl(7);
        // TIMER_WAIT is converted from picoseconds to milliseconds in the same way. THREAD_ID and
        // EVENT_ID travel as extra name-value pairs.
        return new Profilerereignis(
            "abfrage_beendet",
            jetzt,
            Ganzzahl(12),
            Einfach(11),
            Einfach(13),
            null,
            Einfach(14),
            Einfach(2),
            Ziffern(4) is double timerWait ? timerWait / 1e9 : null,
            null,
            Ganzzahl(6),
            null,
            zeilen,
            fehler ? $"Fehler {Einfach(9)}: " + Einfach(10) : "OK",
            [
                new("THREAD_ID", Einfach(0) ?? ""),
                new("EVENT_ID", Einfach(1) ?? "")
            ]);

        string? Einfach(int i) =>
            w[i] is not null && w[i] is not DBNull
                ? Convert.ToString(w[i], System.Globalization.CultureInfo.InvariantCulture) is { Length: > 0 } id ? id : null
                : null;

        // Null or non-numeric columns give null instead of throwing, and infinities are rejected
        // as well.
        double? Ziffern(int i) =>
            double.TryParse(Einfach(i), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double t) && double.IsFinite(t)
                ? t
                : null;

        long? Ganzzahl(int i) =>
            long.TryParse(Einfach(i), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long n)
                ? n
                : null;
    }

    /// <summary>Liest einen Zeitwert: ein <see cref="DateTime"/> gilt als UTC,
    /// Text wird invariant und ohne Versatz als UTC gelesen.</summary>
    internal static DateTimeOffset? Zeit(object? w)
    {
        // A DateTime is relabelled as UTC whatever its Kind, without shifting its value. Text
        // without an offset is read as UTC. Any other type, null or unparsable text gives null.
        switch (w)
        {
            case DateTimeOffset o:
                return o;
            case DateTime z:
                return new DateTimeOffset(DateTime.SpecifyKind(z, DateTimeKind.Utc));
            case string t when DateTimeOffset.TryParse(t, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset z2):
                return z2;
        }
        return null;
    }

    /// <summary>Prüft, ob <c>performance_schema</c> an ist und der Verbraucher
    /// <c>events_statements_history</c> läuft: dann der Verlauf mit Dauer,
    /// sonst die Stichproben der Prozessliste.</summary>
    internal static async ValueTask<IProfilerlauf> StarteAsync(DbConnection v, System.Threading.CancellationToken ct)
    {
        bool mitSchema = false;
        // One command is reused for both checks. A DbException falls back to the process list,
        // while other exceptions, including cancellation, propagate.
        try
        {
            await using DbCommand prüf = v.CreateCommand();
            prüf.CommandText = "SELECT @@performance_schema";
            // The scalar is compared as text, so only "1" passes; null or any other value leaves
            // the fallback in place.
            if (Convert.ToString(await prüf.ExecuteScalarAsync(ct).ConfigureAwait(false), System.Globalization.CultureInfo.InvariantCulture) == "1")
            {
                prüf.CommandText = "SELECT ENABLED FROM performance_schema.setup_consumers WHERE NAME = 'events_statements_history'";
                object? zeile = await prüf.ExecuteScalarAsync(ct).ConfigureAwait(false);
                // The consumer must report ENABLED as "YES"; a missing row gives null and fails
                // the check.
                mitSchema = Convert.ToString(zeile, System.Globalization.CultureInfo.InvariantCulture) == "YES";
            }
        }
        catch (DbException)
        {
            mitSchema = false;
        }

        // The reader keeps the connection and issues every later query on it.
        return mitSchema ? new VerlaufLauf(v) : new ListenLauf(v);
    }

    /// <summary>
    /// The event kinds this plugin reports. "abfrage_beendet" is the key Ereignis emits, and the
    /// descriptions note which kinds only the sampling route produces.
    /// </summary>
    internal static readonly IReadOnlyList<Profilerereignisart> Arten =
    [
        new("abfrage_begonnen", "Abfrage begonnen", false,
            "Eine Sitzung beginnt eine Anweisung (nur aus Stichproben der Prozessliste)."),
        new("abfrage_beendet", "Abfrage beendet", true,
            "Eine Anweisung ist fertig, mit Dauer (aus performance_schema genau, sonst geschätzt)."),
        new("anmeldung", "Anmeldung", true,
            "Eine neue Sitzung (nur aus Stichproben)."),
        new("abmeldung", "Abmeldung", true,
            "Eine Sitzung ist weg (nur aus Stichproben)."),
        new("warten", "Warten auf Sperre", true,
            "Eine laufende Anweisung wartet auf eine Sperre (Zustand der Prozessliste).")
    ];

    /// <summary>Seit der letzten Abfrage neue Abschlüsse –
    /// der Verlauf läuft unverändert weiter.</summary>
    private sealed class VerlaufLauf(DbConnection v) : IProfilerlauf
    {
        /// <summary>
        /// Highest EVENT_ID seen per THREAD_ID. A row is new when its thread is unknown or its id
        /// is higher than the stored one.
        /// </summary>
        private readonly Dictionary<long, long> _letzte = new();
        /// <summary>
        /// The first read only fills the marks, so history already on the server when profiling
        /// starts is not reported.
        /// </summary>
        private bool _erster = true;
        private DbConnection _v = v;

        /// <summary>Im Bericht genannt, was gewirkt hat.</summary>
        public string Name => "performance_schema.events_statements_history";

        /// <summary>Die seit der letzten Abfrage neuen Abschlüsse; die erste Abfrage merkt sich nur den Stand.</summary>
        public async ValueTask<System.Collections.Generic.IReadOnlyList<Profilerereignis>> LiesAsync(System.Threading.CancellationToken ct)
        {
            var liste = new List<Profilerereignis>();
            await using DbCommand befehl = _v.CreateCommand();
            befehl.CommandText = MyProfiler.Verlauf;
            await using DbDataReader leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
            // The 17 slots match the 17 columns of Verlauf in order.
            var w = new object?[17];
            while (await leser.ReadAsync(ct).ConfigureAwait(false))
            {
                leser.GetValues(w);
                long thread = Convert.ToInt64(w[0], System.Globalization.CultureInfo.InvariantCulture);
                long ereignis = Convert.ToInt64(w[1], System.Globalization.CultureInfo.InvariantCulture);
                // For an unknown thread alt is 0, so Math.Max below simply stores the new id.
                if (!_letzte.TryGetValue(thread, out long alt) || ereignis > alt)
                {
                    _letzte[thread] = Math.Max(ereignis, alt);
                    // At most 5000 events are returned per read, but the mark still advances for
                    // every new row.
                    if (!_erster && liste.Count < 5_000)
                        liste.Add(MyProfiler.Ereignis(w));
                }
            }
            // The flag is cleared only after a complete read; if the read throws, the next call
            // again just records marks.
            _erster = false;
            return liste;
        }

        /// <summary>
        /// Nothing is released, and the connection is not closed here.
        /// </summary>
        public ValueTask DisposeAsync() => default;
    }

    /// <summary>Zwei aufeinanderfolgende Stichproben; die gemeinsame Deutung.</summary>
    private sealed class ListenLauf(DbConnection v) : IProfilerlauf
    {
        /// <summary>
        /// The single comparer instance is reused across every read of this reader.
        /// </summary>
        private readonly Stichprobenvergleich _vergleich = new();
        private DbConnection _v = v;

        /// <summary>Im Bericht genannt, was gewirkt hat.</summary>
        public string Name => "Stichproben aus information_schema.PROCESSLIST";

        /// <summary>Holt eine neue Prozessliste und deutet sie aus dem Abstand zur vorherigen.</summary>
        public async ValueTask<System.Collections.Generic.IReadOnlyList<Profilerereignis>> LiesAsync(System.Threading.CancellationToken ct)
        {
            var proben = new List<Stichprobe>();
            DateTimeOffset? jetzt = null;
            await using DbCommand befehl = _v.CreateCommand();
            befehl.CommandText = MyProfiler.Prozessliste;
            await using DbDataReader leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
            // Nine slots match the Prozessliste columns. Abbilde builds a new Stichprobe from them
            // before the next GetValues overwrites the array.
            var w = new object?[9];
            while (await leser.ReadAsync(ct).ConfigureAwait(false))
            {
                leser.GetValues(w);
                proben.Add(MyProfiler.Abbilde(w));
                // The first row's NOW(6) is the sample time. An empty list leaves it null, so the
                // local UTC clock is used.
                jetzt ??= MyProfiler.Zeit(w[8]);
            }
            return _vergleich.Vergleiche(proben, jetzt ?? DateTimeOffset.UtcNow);
        }

        public ValueTask DisposeAsync() => default;
    }
}
