using Wellavik.Data.Gemeinsam;
using Wellavik.Data.Tds.Protokoll;

namespace Wellavik.Data.Tds;

/// <summary>
/// Anschlusspool je Zeichenfolge.
/// Anschlüsse verschiedener Zeichenfolgen verbinden sich mit unterschiedlichen Anmeldungen.
/// </summary>
internal sealed class TdsPool : Pool<TdsAnschluss>
{
    /// <summary>
    /// Meldung, wenn innerhalb des Zeitlimits kein Anschluss aus dem Pool frei wird.
    /// </summary>
    internal const string Erschoepft = "Zeitlimit abgelaufen. Das Zeitlimit wurde überschritten, bevor eine Verbindung aus dem Pool abgerufen wurde. "
        + "Dies ist möglicherweise aufgetreten, weil alle Verbindungen im Pool verwendet wurden und die maximale Poolgröße erreicht wurde.";

    private readonly TdsConnectionStringBuilder _einstellungen;

    private TdsPool(string zeichenfolge, TdsConnectionStringBuilder einstellungen, TimeProvider zeit)
        : base(zeichenfolge, Regeln(einstellungen), zeit)
    {
        _einstellungen = einstellungen;
    }

    /// <summary>
    /// Schlüssel des Pools einer Zeichenfolge. Bei der integrierten Anmeldung gehört die aktuelle Identität dazu.
    /// </summary>
    /// <param name="zusatz">
    /// Eigenschaften, die die Anmeldung über die Zeichenfolge hinaus bestimmen.
    /// </param>
    internal static string Schluessel(string zeichenfolge, bool integriert, string? zusatz = null)
        => zeichenfolge + (integriert ? "\0" + TdsIdentitaet.Aktuelle() : string.Empty)
            + (zusatz is null ? string.Empty : "\0" + zusatz);

    /// <summary>
    /// Der Pool der Anmeldung. <paramref name="zusatz"/> nimmt die Eigenschaften auf, die sie über die
    /// Zeichenfolge hinaus bestimmen.
    /// </summary>
    public static TdsPool Fuer(string zeichenfolge, bool integriert = false, string? zusatz = null, TimeProvider? zeit = null)
        => Hole(
            Schluessel(zeichenfolge, integriert, zusatz),
            (zeichenfolge, zeit),
            static (_, a) => new TdsPool(a.zeichenfolge, new(a.zeichenfolge), a.zeit ?? TimeProvider.System));

    /// <summary>
    /// Unlike Fuer, this never creates a pool and returns null when none exists.
    /// </summary>
    internal static TdsPool? Finde(string zeichenfolge, bool integriert = false, string? zusatz = null)
        => (TdsPool?)FindeSchluessel(Schluessel(zeichenfolge, integriert, zusatz));

    /// <summary>
    /// Nimmt einen Anschluss aus dem Pool oder meldet einen neuen an.
    /// </summary>
    public Task<TdsAnschluss> NimmAsync(Action<TdsError>? meldung, CancellationToken frist, CancellationToken aufrufer,
        TdsAnmeldeKontext? kontext = null)
        => NimmAsync(new Anmeldung(_einstellungen, meldung, kontext), frist, aufrufer);

    protected override Exception ErschoepftFehler() => new InvalidOperationException(Erschoepft);

    /// <summary>
    /// Poolregeln der Zeichenfolge. Bei der Anmeldung mit Gerätecode wird nicht im Voraus angemeldet.
    /// </summary>
    private static Poolregeln Regeln(TdsConnectionStringBuilder e)
        => new(e.MinPoolSize, e.MaxPoolSize, e.LoadBalanceTimeout * 1000L, e.ConnectTimeout,
            e.AuthenticationMethod != TdsAuthentication.ActiveDirectoryDeviceCodeFlow, 0L);

    /// <summary>
    /// Anmeldung eines neuen Anschlusses.
    /// </summary>
    private readonly struct Anmeldung(TdsConnectionStringBuilder einstellungen, Action<TdsError>? meldung, TdsAnmeldeKontext? kontext)
        : IPoolanmeldung<TdsAnschluss>
    {
        public Task<TdsAnschluss> MeldeAnAsync(int poolstand, bool hintergrund, CancellationToken frist)
            // Eine Anmeldung im Hintergrund gibt keine Meldungen weiter.
            => TdsAnschluss.VerbindeAsync(einstellungen, poolstand, hintergrund ? null : meldung, frist, kontext);
    }
}
