/*
 * Builds and caches MySQL connection pools, keyed by a canonical form of the connection string.
 * Schluessel sorts the settings by name, removes the password and appends only a marker derived
 * from it, plus an optional extra part. Fuer passes that key to the base class's Hole, along with
 * a factory that builds the pool from the connection string. NimmAsync hands the base pool an
 * Anmeldung, which opens a new MyAnschluss from the stored settings when the base pool requests
 * one.
 */
using System.Data.Common;
using System.Text;
using Wellavik.Data.Gemeinsam;
using Wellavik.Data.MySql.Protokoll;

namespace Wellavik.Data.MySql;

/// <summary>
/// Ein fester Poolschlüssel: alle Einstellungen der Zeichenfolge neu geschrieben (kanonisch),
/// und für das Kennwort nur der Merker (Regeln.md §4).
/// </summary>
internal sealed class MyPool : Pool<MyAnschluss> {
    /// <summary>
    /// Nie equals int.MaxValue times Millisekunden and serves as the idle limit when Connection
    /// Idle Timeout is 0.
    /// </summary>
    private const long Nie = 2147483647000,
        Millisekunden = 1000;
    private readonly MySqlConnectionStringBuilder _einstellungen;

    /// <summary>
    /// The pool rules are derived from the settings before the base constructor runs; the settings
    /// are kept for NimmAsync and the exhaustion message.
    /// </summary>
    private MyPool(
        string schluessel,
        MySqlConnectionStringBuilder einstellungen,
        TimeProvider zeit
    )
        : base(schluessel, Regeln(einstellungen), zeit) {
        _einstellungen = einstellungen;
    }

    /// <summary>Der Schlüssel zur Zeichenfolge.</summary>
    internal static string Schluessel(string zeichenfolge, string? zusatz = null) {
        MySqlConnectionStringBuilder einstellungen = new(zeichenfolge);
        string kennwort = einstellungen.Password;
        // The password is removed before the keys are collected, so its plain text never enters
        // the key.
        einstellungen.Remove(nameof(einstellungen.Password));
        List<string> schluessel = new(einstellungen.Count);
        foreach (string k in einstellungen.Keys) schluessel.Add(k);
        // Sorting makes the key independent of input order, so "Server=a;Port=1" and
        // "Port=1;Server=a" produce the same settings part.
        schluessel.Sort(StringComparer.OrdinalIgnoreCase);
        StringBuilder ergebnis = new();
        foreach (string k in schluessel)
            DbConnectionStringBuilder.AppendKeyValuePair(ergebnis, k, Convert.ToString(einstellungen[k], System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty);
        // Das Kennwort gehört zum Schlüssel – nicht in Klartext im Speicher, sondern nur sein
        // (geheimer) Merker: zwei Schlüssel mit
        // gleichem Kennwortmerker sind gleich.
        string kennwortmerker = Poolschluessel.Kennwortmerkmal(kennwort);
        // NUL characters separate settings, marker and extra part; a null extra adds nothing,
        // while an empty extra still adds a separator, so the two give different keys.
        return ergebnis.Append('\0').Append(kennwortmerker).Append(zusatz is null ? string.Empty : "\0" + zusatz)
            .ToString();
    }

    /// <summary>Der Pool zum Schlüssel: aus dem Verzeichnis oder neu.</summary>
    public static MyPool Fuer(string schluessel, string zeichenfolge, TimeProvider zeit) =>
        Hole(
            schluessel,
            (zeichenfolge, zeit),
            static (k, a) => new MyPool(k, new MySqlConnectionStringBuilder(a.zeichenfolge), a.zeit)
        );

    /// <summary>Nimmt einen Anschluss aus dem Pool.</summary>
    public Task<MyAnschluss> NimmAsync(TimeProvider zeit, int deckel, CancellationToken frist, CancellationToken aufrufer) =>
        NimmAsync(new Anmeldung(_einstellungen, zeit, deckel), frist, aufrufer);

    protected override Exception ErschoepftFehler() =>
        new MySqlException(
            $"Der Pool ist erschöpft: alle {_einstellungen.MaximumPoolSize} Verbindungen (Maximum Pool Size) sind belegt, und innerhalb von {_einstellungen.ConnectionTimeout} Sekunden (Connection Timeout) wurde keine frei.",
            new TimeoutException("Das Warten auf eine freie Verbindung im Pool ist abgelaufen.")
        );

    /// <summary>
    /// The idle timeout is converted from seconds to milliseconds, for example 180 becomes 180000;
    /// 0 yields Nie.
    /// </summary>
    private static Poolregeln Regeln(MySqlConnectionStringBuilder e) =>
        new(
            e.MinimumPoolSize,
            e.MaximumPoolSize,
            0,
            e.ConnectionTimeout,
            true,
            e.ConnectionIdleTimeout == 0 ? Nie : e.ConnectionIdleTimeout * Millisekunden
        );

    /// <summary>Die Anmeldung (trägt die Einstellungen, Regeln.md §4.2, §5.1).</summary>
    private readonly struct Anmeldung : IPoolanmeldung<MyAnschluss> {
        private readonly MySqlConnectionStringBuilder _einstellungen;
        private readonly TimeProvider _zeit;
        private readonly int _deckel;

        public Anmeldung(MySqlConnectionStringBuilder einstellungen, TimeProvider zeit, int deckel) {
            _einstellungen = einstellungen;
            _zeit = zeit;
            _deckel = deckel;
        }

        /// <summary>
        /// Forwards the stored settings, time provider, cap and current pool count to
        /// MyAnschluss.VerbindeAsync, bounded by the frist token.
        /// </summary>
        public Task<MyAnschluss> MeldeAnAsync(int poolstand, bool hintergrund, CancellationToken frist) =>
            MyAnschluss.VerbindeAsync(_einstellungen, _zeit, _deckel, poolstand, null, frist);
    }
}
