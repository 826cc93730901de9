using System.Data.Common;
using System.Globalization;
using System.Text;
using Wellavik.Data.Gemeinsam;
using Wellavik.Data.PostgreSql.Protokoll;

namespace Wellavik.Data.PostgreSql;

/// <summary>
/// Der Verbindungspool einer Verbindungszeichenfolge. Das Gerüst dazu kommt aus <see cref="Pool{TAnschluss}"/>;
/// hier bleibt, eine Verbindung zu PostgreSQL mit den Einstellungen des Pools aufzubauen.
/// </summary>
internal sealed class PgPool : Pool<PgAnschluss>
{
    /// <summary><see cref="PgAnschluss.VerbindeAsync"/> mit den Einstellungen des Pools.</summary>
    private readonly struct Anmeldung : IPoolanmeldung<PgAnschluss>
    {
        /// <summary>
        /// Held as a struct so each pool request carries its settings without an extra allocation
        /// for the wrapper.
        /// </summary>
        private readonly PgConnectionStringBuilder _einstellungen;
        private readonly TimeProvider _zeit;
        private readonly Action<PgNotice> _melde;
        private readonly int _deckel;

        /// <summary>
        /// The deckel value is not interpreted here; it is only passed through to VerbindeAsync.
        /// </summary>
        public Anmeldung(PgConnectionStringBuilder einstellungen, TimeProvider zeit, Action<PgNotice> melde, int deckel)
        {
            _einstellungen = einstellungen;
            _zeit = zeit;
            _melde = melde;
            _deckel = deckel;
        }

        /// <summary>
        /// Background connections get a no-op receiver, so server messages from warming up the pool
        /// reach no caller's handler.
        /// </summary>
        public Task<PgAnschluss> MeldeAnAsync(int poolstand, bool hintergrund, CancellationToken frist)
            // Eine im Hintergrund aufgebaute Verbindung hat niemanden, dem sie Meldungen anzeigen könnte; eine, die für ihren
            // Aufrufer knüpft, schon.
            => PgAnschluss.VerbindeAsync(_einstellungen, _zeit, hintergrund ? _ => { } : _melde, _deckel, poolstand, frist);
    }

    /// <summary>Die Einstellungen des Pools.</summary>
    private readonly PgConnectionStringBuilder _einstellungen;

    /// <summary>
    /// The pool rules are derived once from the settings and fixed for the pool's lifetime.
    /// </summary>
    private PgPool(string schluessel, PgConnectionStringBuilder einstellungen, TimeProvider zeit)
        : base(schluessel, Regeln(einstellungen), zeit)
    {
        _einstellungen = einstellungen;
    }

    /// <summary>Der Poolschlüssel zu einer Verbindungszeichenfolge.</summary>
    /// <param name="zeichenfolge">Die Verbindungszeichenfolge.</param>
    /// <param name="zusatz">Bei einer Datenquelle der Zusatz, der ihren Pool von jedem anderen abgrenzt.</param>
    /// <returns>Der Schlüssel.</returns>
    internal static string Schluessel(string zeichenfolge, string? zusatz = null)
    {
        // The string is parsed again here, so different spellings and orders of the same settings
        // give the same key.
        var e = new PgConnectionStringBuilder(zeichenfolge);
        // The password is taken out of the readable key text and enters only as a derived
        // fingerprint appended at the end.
        string? kennwort = e.Password;
        // Removed before the key names are listed, so the password never appears in plain form in
        // the key.
        e.Remove("Password");

        // Alphabetisch, ohne Unterscheidung der Groß- und Kleinschreibung.
        var namen = new List<string>(e.Count);
        foreach (string name in e.Keys)
            namen.Add(name);
        // Ignoring case in the sort matches the builder's case-insensitive keywords.
        namen.Sort(StringComparer.OrdinalIgnoreCase);
        var schluessel = new StringBuilder();
        foreach (string name in namen)
            DbConnectionStringBuilder.AppendKeyValuePair(schluessel, name, Convert.ToString(e[name], CultureInfo.InvariantCulture) ?? string.Empty);

        // The separators and fingerprint keep connections with different passwords in separate
        // pools.
        string merkmal = Poolschluessel.Kennwortmerkmal(kennwort);
        // A data source's zusatz gives it its own pool. Without zusatz, connections with the same
        // string share one.
        return schluessel.Append('\0').Append(merkmal).Append(zusatz is null ? string.Empty : "\0" + zusatz).ToString();
    }

    /// <summary>Der Pool dieses Schlüssels, angelegt aus der Zeichenfolge, falls er noch nicht besteht.</summary>
    /// <param name="schluessel">Der Poolschlüssel.</param>
    /// <param name="zeichenfolge">Die Verbindungszeichenfolge.</param>
    /// <param name="zeit">Der Zeitgeber.</param>
    /// <returns>Der Pool.</returns>
    public static PgPool Fuer(string schluessel, string zeichenfolge, TimeProvider zeit)
        => Hole<PgPool, (string Zeichenfolge, TimeProvider Zeit)>(schluessel, (zeichenfolge, zeit), (k, a) => new PgPool(k, new PgConnectionStringBuilder(a.Zeichenfolge), a.Zeit));

    /// <summary>Der Pool dieses Schlüssels, falls es ihn gibt – ohne ihn anzulegen.</summary>
    /// <param name="schluessel">Der Schlüssel.</param>
    /// <returns>Der Pool oder <see langword="null"/>.</returns>
    internal static new PgPool? Finde(string schluessel) => (PgPool?)FindeSchluessel(schluessel);

    /// <summary>Nimmt eine Verbindung aus dem Pool oder baut sie nötigenfalls.</summary>
    /// <param name="zeit">Der Zeitgeber der Verbindung.</param>
    /// <param name="melde">Empfänger der Meldungen des Servers für die Verbindung, die für ihren Aufrufer aufgebaut wird.</param>
    /// <param name="deckel">Wird beim Aufbau der Verbindung durchgereicht.</param>
    /// <param name="frist">Wie lange auf eine freie Verbindung gewartet wird.</param>
    /// <param name="aufrufer">Zum Abbrechen durch den Aufrufer.</param>
    /// <returns>Die Verbindung.</returns>
    /// <exception cref="PgException">Der Pool ist erschöpft und in der Frist wird keine Verbindung frei.</exception>
    public Task<PgAnschluss?> NimmAsync(TimeProvider zeit, Action<PgNotice> melde, int deckel, CancellationToken frist, CancellationToken aufrufer)
        => NimmAsync(new Anmeldung(_einstellungen, zeit, melde, deckel), frist, aufrufer);

    /// <summary>Die Meldung im Fall eines erschöpften Pools.</summary>
    protected override Exception ErschoepftFehler()
        => new PgException(
            $"Der Pool ist erschöpft: alle {_einstellungen.MaxPoolSize} Verbindungen (Maximum Pool Size) sind belegt, und innerhalb von {_einstellungen.Timeout} Sekunden (Timeout) wurde keine frei.",
            new TimeoutException("Das Warten auf eine freie Verbindung im Pool ist abgelaufen."));

    /// <summary>
    /// ConnectionIdleLifetime is in seconds and is passed as milliseconds: 300 s becomes 300000.
    /// </summary>
    private static Poolregeln Regeln(PgConnectionStringBuilder e)
        => new(e.MinPoolSize, e.MaxPoolSize, 0L, e.Timeout, true, e.ConnectionIdleLifetime * 1000L);
}
