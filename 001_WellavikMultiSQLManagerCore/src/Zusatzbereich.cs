namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Ein Bereich der Zusatzlogik und sein Aktivzustand.
/// </summary>
/// <param name="Kennung">Die Kennung des Bereichs.</param>
/// <param name="Anzeigename">
/// Der Name, der in der Serverfähigkeiten-Ansicht angezeigt wird.
/// </param>
/// <param name="Aktiv">Ob der Bereich aktiv ist.</param>
/// <param name="Grund">
/// Der Grund, warum der Bereich nicht aktiv ist. Bei aktiven Bereichen
/// <see langword="null"/>.
/// </param>
public sealed record Zusatzbereich(
    string Kennung,
    string Anzeigename,
    bool Aktiv,
    string? Grund);
