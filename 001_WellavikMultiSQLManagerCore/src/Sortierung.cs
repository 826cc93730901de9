namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Richtung einer Sortierspalte.
/// </summary>
public enum Sortierung
{
    /// <summary>
    /// Keine comes first, so it is the default value of a Sortierung.
    /// </summary>
    Keine,
    Aufsteigend,
    Absteigend,
}
