using System.Data.Common;
using System.Globalization;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>
/// Eine Probe aus <c>pg_stat_activity</c>.
/// </summary>
internal static class PgProfiler
{
    /// <summary>Die Abfrage einer Probe: alle Clientsitzungen außer der eigenen, höchstens 10000.</summary>
    internal const string Abfrage =
        "SELECT pid, datname, usename, application_name, COALESCE(client_hostname, host(client_addr)), "
      + "query_start, state_change, state, wait_event_type, wait_event, query, clock_timestamp() "
      + "FROM pg_stat_activity "
      + "WHERE pid <> pg_backend_pid() AND backend_type = 'client backend' LIMIT 10000";

    /// <summary>
    /// Die Zeile als Probe.
    /// </summary>
    internal static Stichprobe Abbilde(object?[] werte)
    {
        // Index positions follow the column order of Abfrage; changing the query means changing
        // these indices.
        bool aktiv = Text(7) == "active";
        // Hängt eine laufende Abfrage an einer Sperre, meldet pg_stat_activity die Art der Ressource,
        // auf die gewartet wird.
        string? sperre = aktiv && Text(8) == "Lock" ? "Lock: " + Text(9) : null;
        return new Stichprobe(
            Sitzung: Convert.ToInt64(werte[0], CultureInfo.InvariantCulture),
            Datenbank: Text(1),
            Benutzer: Text(2),
            Anwendung: Text(3),
            Rechner: Text(4),
            Beginn: Zeit(werte[5]),
            Ende: aktiv ? null : Zeit(werte[6]),
            Aktiv: aktiv,
            Text: Text(10),
            Warten: sperre);

        // Der Text einer Spalte; leer oder NULL ergibt keinen Text.
        string? Text(int i)
        {
            // Values are converted with the invariant culture so that output does not depend on
            // the client's locale.
            return werte[i] is null or DBNull ? null : Convert.ToString(werte[i], CultureInfo.InvariantCulture) is { Length: > 0 } text ? text : null;
        }
    }

    /// <summary>Ein Zeitpunkt aus einem Zeitstempel des Servers.</summary>
    internal static DateTimeOffset? Zeit(object? wert)
    {
        switch (wert)
        {
            case DateTimeOffset zeitpunkt:
                return zeitpunkt;
            case DateTime ort:
                // An unspecified kind is taken as UTC rather than local time, because the value
                // comes from the server.
                DateTime utc = ort.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(ort, DateTimeKind.Utc) : ort.ToUniversalTime();
                return new DateTimeOffset(utc);
            // A string without an offset is read as UTC.
            case string text when DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset gelesen):
                return gelesen;
            default:
                return null;
        }
    }

    /// <summary>Ein Profilerlauf, der Proben aus <c>pg_stat_activity</c> vergleicht.</summary>
    internal sealed class Lauf : IProfilerlauf, IAsyncDisposable
    {
        private DbConnection verbindung;

        public Lauf(DbConnection verbindung)
        {
            this.verbindung = verbindung;
            _vergleich = new Stichprobenvergleich();
        }

        public string Name => "Stichproben aus pg_stat_activity";

        private readonly Stichprobenvergleich _vergleich;

        /// <summary>
        /// Eine Probe aus 'pg_stat_activity'.
        /// </summary>
        /// <remarks>
        /// Zeiten stammen vom Server.
        /// </remarks>
        public async ValueTask<IReadOnlyList<Profilerereignis>> LiesAsync(CancellationToken ct)
        {
            List<Stichprobe> proben = [];
            // Serverzeit der ersten Zeile; ohne Zeilen gilt die lokale Uhr.
            DateTimeOffset? jetzt = null;
            await using DbCommand befehl = verbindung.CreateCommand();
            befehl.CommandText = Abfrage;
            await using DbDataReader leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
            // Twelve slots, one for each column of Abfrage; the last one is the server's
            // clock_timestamp().
            object?[] werte = new object?[12];
            while (await leser.ReadAsync(ct).ConfigureAwait(false))
            {
                leser.GetValues(werte);
                proben.Add(Abbilde(werte));
                // Only the first row sets the time; every row sees the same clock_timestamp()
                // taken during the query.
                jetzt ??= Zeit(werte[11]);
            }
            return _vergleich.Vergleiche(proben, jetzt ?? DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// The connection is not closed here; disposing leaves it open for whoever passed it in.
        /// </summary>
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>Ereignisarten dieses Servers.</summary>
    internal static readonly IReadOnlyList<Profilerereignisart> Arten =
    [
        new("abfrage_begonnen", "Abfrage begonnen", Standard: false,
            "Eine Sitzung beginnt eine Abfrage (state = active, neuer query_start)."),
        new("abfrage_beendet", "Abfrage beendet", Standard: true,
            "Eine Abfrage ist fertig; die Dauer ist state_change minus query_start."),
        new("anmeldung", "Anmeldung", Standard: true, "Eine neue Clientsitzung."),
        new("abmeldung", "Abmeldung", Standard: true, "Eine Clientsitzung ist weg."),
        new("warten", "Warten auf Sperre", Standard: true,
            "Eine laufende Abfrage wartet auf eine Sperre (wait_event_type = Lock).")
    ];
}
