/*
 * Builds, starts, polls and removes a SQL Server Extended Events session that collects chosen
 * event kinds into a ring_buffer target. StarteAsync reads its own session id, builds the CREATE
 * script via Skript, runs it and then starts the session, returning a Lauf. Each Lauf.LiesAsync
 * call fetches the whole ring_buffer XML, and Lies turns it into Profilerereignis records, keeping
 * only events whose sequence number exceeds the one stored in the Lauf's _letzte. DisposeAsync
 * stops and drops the session at most once, and later reads throw ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Profiler über Extended Events des SQL Servers: legt eine Ereignissitzung mit
/// einem ring_buffer an und liest deren Ereignisse aus.
/// </summary>
internal static partial class XeProfiler
{
    /// <summary>
    /// Used both as the ring_buffer's max_events_limit in the script and as the most events one
    /// Lies call returns.
    /// </summary>
    internal const int Pufferereignisse = 5000;

    /// <summary>
    /// Attached to every added event: event_sequence supplies the ordering number Lies relies on,
    /// and the others fill the session, database, user, application and host fields.
    /// </summary>
    private const string Aktionen =
        "package0.event_sequence, sqlserver.client_app_name, sqlserver.client_hostname, "
        + "sqlserver.database_name, sqlserver.session_id, sqlserver.username";

    /// <summary>
    /// Skript accepts only these Kennung values; the seven entries whose third argument is true are
    /// the kinds StarteAsync uses when none are chosen.
    /// </summary>
    internal static readonly IReadOnlyList<Profilerereignisart> Arten =
    [
        new Profilerereignisart("sql_batch_starting", "SQL:BatchStarting", false, "Ein Stapel beginnt."),
        new Profilerereignisart("sql_batch_completed", "SQL:BatchCompleted", true,
            "Ein Stapel ist fertig: Dauer, CPU, Lesevorgänge, Schreibvorgänge, Zeilen."),
        new Profilerereignisart("rpc_starting", "RPC:Starting", false,
            "Ein Prozeduraufruf (auch parametrisierte Abfragen) beginnt."),
        new Profilerereignisart("rpc_completed", "RPC:Completed", true, "Ein Prozeduraufruf ist fertig."),
        new Profilerereignisart("sql_statement_completed", "SQL:StmtCompleted", false,
            "Eine Anweisung eines Stapels ist fertig."),
        new Profilerereignisart("sp_statement_completed", "SP:StmtCompleted", false,
            "Eine Anweisung in einer Prozedur ist fertig."),
        new Profilerereignisart("module_end", "SP:Completed", false,
            "Eine Prozedur, Funktion oder ein Trigger ist fertig."),
        new Profilerereignisart("login", "Audit Login", true, "Eine Sitzung meldet sich an."),
        new Profilerereignisart("logout", "Audit Logout", true, "Eine Sitzung meldet sich ab."),
        new Profilerereignisart("existing_connection", "ExistingConnection", false,
            "Beim Start: jede schon offene Sitzung."),
        new Profilerereignisart("error_reported", "User Error Message", true, "Ein Fehler ab Schweregrad 11."),
        new Profilerereignisart("attention", "Attention", true, "Der Client bricht eine Abfrage ab."),
        new Profilerereignisart("xml_deadlock_report", "Deadlock graph", true, "Ein Deadlock mit dem Graphen als XML."),
    ];

    /// <summary>
    /// Das Anlegeskript der Ereignissitzung – je gewählter Ereignisart ein
    /// <c>ADD EVENT</c>, ohne die Ereignisse der eigenen Sitzung.
    /// </summary>
    internal static string Skript(string name, IReadOnlyList<string> arten, int eigeneSitzung)
    {
        // The name is concatenated into the SQL text, so only names matching msm_profiler_
        // followed by 1 to 32 lowercase hex digits get through.
        if (!Profilerereignisname().IsMatch(name))
        {
            throw new ArgumentException(
                "Der Name der Ereignissitzung „"
                + name
                + "“ ist ungültig.", nameof(name));
        }

        var skript = new StringBuilder();
        skript.Append("CREATE EVENT SESSION [").Append(name).Append("] ON SERVER");

        // erste decides the separator (no comma before the first ADD EVENT) and afterwards shows
        // whether any kind was written at all.
        bool erste = true;
        string praedikat;
        foreach (string art in arten)
        {
            // The kind is appended to the script verbatim, so it must equal one of the Kennung
            // values in Arten; the message shortens it with Planbau.Kuerze.
            if (!Arten.Any(a => a.Kennung == art))
            {
                throw new ArgumentException(
                    "Die Ereignisart „"
                    + Planbau.Kuerze(art)
                    + "“ ist unbekannt.", nameof(arten));
            }

            // Excludes the profiler's own session; with the invariant culture, eigeneSitzung 57
            // gives "[sqlserver].[session_id] <> (57)".
            praedikat = string.Create(
                CultureInfo.InvariantCulture,
                $"[sqlserver].[session_id] <> ({eigeneSitzung})");
            // error_reported is further limited to severity above 10, e.g. "[severity] > (10) AND
            // [sqlserver].[session_id] <> (57)".
            if (art == "error_reported")
            {
                praedikat =
                    "[severity] > (10) AND " + praedikat;
            }

            // For the single kind login and session 57 this writes "\r\nADD EVENT
            // sqlserver.login(ACTION(...) WHERE ([sqlserver].[session_id] <> (57)))".
            skript.Append(erste ? "\r\n" : ",\r\n")
                .Append("ADD EVENT sqlserver.")
                .Append(art)
                .Append("(ACTION(")
                .Append(Aktionen)
                .Append(") WHERE (")
                .Append(praedikat)
                .Append("))");
            erste = false;
        }

        // An empty arten leaves erste true, so a session without any event is rejected here.
        if (erste)
        {
            throw new ArgumentException(
                "Es ist keine Ereignisart gewählt.",
                nameof(arten));
        }

        // The buffer keeps at most Pufferereignisse events within 4096 KB.
        skript.Append(
            CultureInfo.InvariantCulture,
            $"\r\nADD TARGET package0.ring_buffer(SET max_events_limit = ({Pufferereignisse}), max_memory = (4096))");
        // A one-second dispatch latency makes events visible to polling quickly, single events may
        // be lost under load, and the session is not started again when the server starts.
        skript.Append(
            "\r\nWITH (MAX_DISPATCH_LATENCY = 1 SECONDS, EVENT_RETENTION_MODE"
            + " = ALLOW_SINGLE_EVENT_LOSS, STARTUP_STATE = OFF)");

        return skript.ToString();
    }

    /// <summary>
    /// Liest aus dem ring_buffer-Text einer Extended-Events-Sitzung die Ereignisse,
    /// deren Folgenummer größer als <paramref name="nach"/> ist.
    /// </summary>
    /// <param name="xml">Der ring_buffer-Text der Sitzung.</param>
    /// <param name="nach">Die zuletzt gelesene Folgenummer.</param>
    /// <param name="letzte">Die höchste gesehene Folgenummer.</param>
    /// <param name="eigeneSitzung">Die Sitzung, deren Ereignisse übergangen werden.</param>
    internal static IReadOnlyList<Profilerereignis> Lies(
        string xml,
        long nach,
        out long letzte,
        long? eigeneSitzung = null)
    {
        // letzte starts at nach, so an empty buffer, unreadable XML or a buffer without new events
        // leaves the caller's position unchanged.
        letzte = nach;
        var ereignisse = new List<Profilerereignis>();
        if (string.IsNullOrEmpty(xml))
        {
            return ereignisse;
        }

        // No DTD is processed and no external resource is resolved; whitespace and comments are
        // skipped.
        var einstellungen = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreWhitespace = true,
            IgnoreComments = true,
        };
        try
        {
            using XmlReader leser = XmlReader.Create(new StringReader(xml), einstellungen);
            leser.MoveToContent();
            // XNode.ReadFrom advances the reader past the element it consumes, so Read is called
            // only for skipped nodes; calling it after ReadFrom as well would skip the following
            // sibling.
            while (!leser.EOF)
            {
                // Only event elements directly under the root element (depth 1) are taken; every
                // other node is stepped over one at a time.
                if (leser.NodeType != XmlNodeType.Element
                    || leser.LocalName != "event"
                    || leser.Depth != 1)
                {
                    leser.Read();
                    continue;
                }

                if (XNode.ReadFrom(leser) is not XElement element)
                {
                    continue;
                }

                var gelesen = Ereignis(element);
                if (gelesen.Ereignis is not { } ereignis)
                {
                    continue;
                }

                long folgenummer = gelesen.Folgenummer;
                // The ring_buffer returns all retained events on every query, so events at or
                // below nach were already delivered by an earlier call.
                if (folgenummer <= nach)
                {
                    continue;
                }

                // letzte is raised before the cap and own-session checks, so the next call starts
                // after every event seen here, including ones not returned.
                letzte = Math.Max(letzte, folgenummer);
                if (ereignisse.Count >= Pufferereignisse)
                {
                    continue;
                }

                // Events whose parsed session_id equals eigeneSitzung are left out when a session
                // is given.
                if (eigeneSitzung is { } sitzung
                    && ereignis.Sitzung == sitzung)
                {
                    continue;
                }

                ereignisse.Add(ereignis);
            }
        }
        catch (XmlException)
        {
            // Ein leerer oder abgeschnittener ring_buffer liefert keine Ereignisse.
        }

        // After an XmlException, the events gathered up to that point are still returned, together
        // with the letzte reached so far.
        return ereignisse;
    }

    /// <summary>
    /// Turns one event element into a Profilerereignis plus its ordering number. data children are
    /// indexed by their name attribute as elements, action children by name with their value text;
    /// TryAdd keeps the first of duplicate names.
    /// </summary>
    private static (Profilerereignis? Ereignis,
        long Folgenummer) Ereignis(XElement x)
    {
        var daten = new Dictionary<string, XElement>(StringComparer.Ordinal);
        var aktionen = new Dictionary<string, string>(StringComparer.Ordinal);
        var eigenheiten = new List<Planeigenschaft>();
        foreach (XElement kind in x.Elements())
        {
            // A child without a name attribute is stored under the empty key.
            string feldname = (string?)kind.Attribute("name") ?? string.Empty;
            XElement? wert = kind.Element("value");
            if (kind.Name.LocalName == "data")
            {
                daten.TryAdd(feldname, kind);
            }
            else if (kind.Name.LocalName == "action")
            {
                aktionen.TryAdd(feldname, wert?.Value ?? string.Empty);
            }
        }

        string art = (string?)x.Attribute("name") ?? "?";
        // A missing or unparseable timestamp becomes the Unix epoch; AssumeUniversal reads a
        // timestamp without offset as UTC.
        DateTimeOffset zeitpunkt =
            DateTimeOffset.TryParse(
                (string?)x.Attribute("timestamp"),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out DateTimeOffset t)
            ? t
            : DateTimeOffset.UnixEpoch;
        // Without a numeric event_sequence action the UTC ticks of the timestamp serve as the
        // ordering number, e.g. 621355968000000000 for the epoch fallback.
        long folgenummer =
            long.TryParse(
                Aktion("event_sequence", aktionen),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out long s)
            ? s
            : zeitpunkt.UtcTicks;
        // The result field prefers its text child (the readable name) over the raw value.
        string? ergebnis =
            daten.TryGetValue("result", out XElement? ergebnisElement)
                ? ergebnisElement.Element("text")?.Value ?? ergebnisElement.Element("value")?.Value
                : null;

        // For error_reported the result is replaced, e.g. error_number 547 and severity 16 give
        // "Fehler 547, Schweregrad 16"; a missing number renders as empty.
        if (art == "error_reported")
        {
            ergebnis = string.Create(
                CultureInfo.InvariantCulture,
                $"Fehler {Ganzzahl("error_number", daten)}, Schweregrad {Ganzzahl("severity", daten)}");
        }

        // These fields feed dedicated properties and are left out of the extra list; xml_report is
        // not listed, so it appears both as text and among the extras.
        var eigeneFelder = new HashSet<string>(StringComparer.Ordinal)
        {
            "batch_text",
            "statement",
            "message",
            "duration",
            "cpu_time",
            "logical_reads",
            "writes",
            "row_count",
            "result",
        };

        // Every other data field with a value element becomes a Planeigenschaft: the text child if
        // present, otherwise the first child element's XML or the plain value, shortened with
        // Planbau.Kuerze.
        foreach ((string name, XElement element) in daten)
        {
            if (eigeneFelder.Contains(name))
            {
                continue;
            }

            XElement? wert = element.Element("value");
            if (wert is null)
            {
                continue;
            }

            eigenheiten.Add(new Planeigenschaft(
                name,
                Planbau.Kuerze(
                    element.Element("text")?.Value
                    ?? (wert.HasElements
                        ? wert.Elements().First().ToString()
                        : wert.Value))));
        }

        // The first non-null source wins; a present but empty value yields "" rather than null and
        // ends the chain there.
        string? text = Datenwert("batch_text", daten)
            ?? Datenwert("statement", daten)
            ?? Datenwert("message", daten)
            ?? Datenwert("xml_report", daten)
            ?? Aktion("sql_text", aktionen);

        return (new Profilerereignis(
            art,
            zeitpunkt,
            long.TryParse(Aktion("session_id", aktionen),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out long o)
                ? o
                : null,
            Aktion("database_name", aktionen),
            Aktion("username", aktionen)
                ?? Aktion("server_principal_name", aktionen),
            Aktion("client_app_name", aktionen),
            Aktion("client_hostname", aktionen),
            text,
            Kommazahl("duration", daten) is { } f ? f / 1000.0 : null,
            Kommazahl("cpu_time", daten) is { } q ? q / 1000.0 : null,
            Ganzzahl("logical_reads", daten),
            Ganzzahl("writes", daten),
            Ganzzahl("row_count", daten),
            ergebnis,
            eigenheiten), folgenummer);
    }

    /// <summary>
    /// Returns null when the field or its value element is missing, the plain text for a simple
    /// value, and the XML of the first child element when the value is nested, as with a deadlock
    /// graph.
    /// </summary>
    private static string? Datenwert(
        string name,
        Dictionary<string, XElement> daten)
    {
        if (!daten.TryGetValue(name, out XElement? karte))
        {
            return null;
        }

        XElement? wert = karte.Element("value");
        if (wert is null)
        {
            return null;
        }

        if (!wert.HasElements)
        {
            return wert.Value;
        }

        return wert.Elements().First().ToString();
    }

    /// <summary>
    /// Null for a missing or non-numeric value, and also for NaN and infinities.
    /// </summary>
    private static double? Kommazahl(
        string name,
        Dictionary<string, XElement> daten)
        => double.TryParse(
                Datenwert(name, daten),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double t)
            && double.IsFinite(t)
            ? t
            : null;

    /// <summary>
    /// Null for a missing value or one that is not a plain integer; "12.0" also gives null.
    /// </summary>
    private static long? Ganzzahl(
        string name,
        Dictionary<string, XElement> daten)
        => long.TryParse(
                Datenwert(name, daten),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out long t)
            ? t
            : null;

    /// <summary>
    /// An empty action text counts as absent, so the ?? fallbacks at the call sites apply.
    /// </summary>
    private static string? Aktion(
        string name,
        Dictionary<string, string> aktionen)
        => aktionen.TryGetValue(name, out string? t)
                && t.Length > 0
            ? t
            : null;

    /// <summary>
    /// Legt die Ereignissitzung an, startet sie und gibt den laufenden
    /// Profiler zurück. Ohne gewählte Arten gelten die voreingestellten.
    /// </summary>
    internal static async ValueTask<IProfilerlauf> StarteAsync(
        Sitzungskontext kontext,
        Profileroptionen optionen,
        CancellationToken ct)
    {
        // With no kinds chosen, the seven kinds marked Standard in Arten are used.
        IReadOnlyList<string> arten;
        if (optionen.Ereignisse.Count == 0)
        {
            arten = Arten
                .Where(a => a.Standard)
                .Select(a => a.Kennung)
                .ToList();
        }
        else
        {
            arten = optionen.Ereignisse;
        }
        DbConnection verbindung = kontext.Verbindung;
        // @@SPID is the session id of this connection, which also runs every later command and
        // poll, so its own queries are filtered out.
        object? spid =
            await SkalarAsync(verbindung, "SELECT @@SPID", ct)
                .ConfigureAwait(false);
        int eigene = Convert.ToInt32(
            spid,
            CultureInfo.InvariantCulture);

        // The "N" format yields 32 lowercase hex digits, and the first 12 make a name that passes
        // the check in Skript.
        string name = "msm_profiler_" + Guid.NewGuid().ToString("N")[..12];
        string skript = Skript(name, arten, eigene);
        await AusfuehrenAsync(
                verbindung,
                skript,
                ct)
            .ConfigureAwait(false);

        // The Lauf is built before START, so if starting fails, DisposeAsync can still stop and
        // drop the session that was just created.
        var lauf = new Lauf(
            verbindung,
            name,
            eigene);
        try
        {
            await AusfuehrenAsync(
                    verbindung,
                    "ALTER EVENT SESSION [" + name + "] ON SERVER STATE = START",
                    ct)
                .ConfigureAwait(false);
        }
        catch
        {
            // After cleanup, the original exception is rethrown.
            await lauf.DisposeAsync()
                .ConfigureAwait(false);

            throw;
        }

        return lauf;
    }

    private static async Task<object?> SkalarAsync(
        DbConnection verbindung,
        string text,
        CancellationToken ct)
    {
        await using DbCommand befehl = verbindung.CreateCommand();
        befehl.CommandText = text;
        return await befehl
            .ExecuteScalarAsync(ct)
            .ConfigureAwait(false);
    }

    private static async Task AusfuehrenAsync(
        DbConnection verbindung,
        string text,
        CancellationToken ct)
    {
        await using DbCommand befehl = verbindung.CreateCommand();
        befehl.CommandText = text;
        // Every statement run this way may take up to 30 seconds.
        befehl.CommandTimeout = 30;
        await befehl
            .ExecuteNonQueryAsync(ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Allows 1 to 32 lowercase hex digits after the prefix; generated names use 12.
    /// </summary>
    [GeneratedRegex(@"^msm_profiler_[0-9a-f]{1,32}$", RegexOptions.CultureInvariant)]
    private static partial Regex Profilerereignisname();

    /// <summary>
    /// A running session on one connection: _letzte carries the last sequence number between
    /// LiesAsync calls, and _beendet is 0 while running and 1 once disposed.
    /// </summary>
    private sealed class Lauf
        : IProfilerlauf, IAsyncDisposable
    {
        private readonly DbConnection verbindung;
        private readonly string name;
        private readonly int eigeneSitzung;
        private long _letzte;
        private int _beendet;

        internal Lauf(DbConnection verbindung, string name, int eigene)
        {
            this.verbindung = verbindung;
            this.name = name;
            eigeneSitzung = eigene;
        }

        public string Name => name;

        public async ValueTask<IReadOnlyList<Profilerereignis>>
            LiesAsync(CancellationToken ct)
        {
            // Reading after DisposeAsync throws ObjectDisposedException.
            ObjectDisposedException.ThrowIf(Volatile.Read(in _beendet) != 0, this);
            // The name goes into an N'...' literal; a null or non-string result, for instance when
            // no such session exists, becomes an empty string, and Lies then returns nothing and
            // keeps the position.
            string xml = await SkalarAsync(
                    verbindung,
                    "SELECT CAST(t.target_data AS nvarchar(max)) "
                    + "FROM sys.dm_xe_session_targets AS t "
                    + "JOIN sys.dm_xe_sessions AS s ON s.address = t.event_session_address "
                    + "WHERE s.name = N'" + name + "' AND t.target_name = N'ring_buffer'",
                    ct)
                .ConfigureAwait(false) as string ?? string.Empty;
            var ereignisse = Lies(
                xml, _letzte, out long letzte, eigeneSitzung);
            // Stored so the next call skips every event up to this number.
            _letzte = letzte;
            return ereignisse;
        }

        public async ValueTask DisposeAsync()
        {
            // Interlocked.Exchange lets only the first of several, possibly concurrent, calls run
            // the cleanup.
            if (Interlocked.Exchange(ref _beendet, 1) != 0)
            {
                return;
            }

            IEnumerable<string> befehle = new[]
            {
                "ALTER EVENT SESSION [" + name + "] ON SERVER STATE = STOP",
                "DROP EVENT SESSION [" + name + "] ON SERVER",
            };
            // Each command is tried on its own with CancellationToken.None, so a failed STOP, e.g.
            // for a session that never started, still lets DROP run.
            foreach (string befehl in befehle)
            {
                try
                {
                    await AusfuehrenAsync(
                            verbindung,
                            befehl,
                            CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                when (ex is not OutOfMemoryException)
                {
                    // Fehler beim Aufräumen der Sitzung werden übergangen.
                }
            }
        }
    }
}
