namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Beschreibt fachzugangsseitige Katalog- und Streamingoperationen, ohne in
/// Kern- oder gemeinsame Persistenzprojekte verbindungsspezifische Authentifizierung einzuziehen.
/// </summary>
public interface ISprachzugaenge
{
    /// <summary>
    /// Meldet gefundene fachliche Ereignisse, ohne offene Rückgabemengen vollständig vorzuladen.
    /// </summary>
    public IAsyncEnumerable<Laufereignis> SpracheAusfuehrenAsync(
        Sitzungskontext kontext,
        Verbindungsprofil profil,
        string? kennwort,
        Knoten zugang,
        string sprache,
        string text,
        Laufoptionen optionen,
        CancellationToken ct);

    /// <summary>
    /// Liefert den Katalog der Zielzugangssprache als JSON; ohne eigene Umsetzung ein leeres Objekt.
    /// </summary>
    public ValueTask<string?> SpracheKatalogAsync(
        Sitzungskontext kontext,
        Verbindungsprofil profil,
        string? kennwort,
        Knoten zugang,
        string sprache,
        string datenbank,
        CancellationToken ct)
    {
        // Implementations that do not override this return an empty JSON object rather than an
        // empty string, so callers can always parse the result. All arguments are ignored, and the
        // task completes synchronously.
        return ValueTask.FromResult("{}");
    }
}
