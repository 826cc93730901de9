namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Die Fähigkeiten eines Datenbankservers.
/// </summary>
/// <param name="Server">Der angesprochene Datenbankserver.</param>
/// <param name="Vorhanden">
/// Die Fähigkeiten, die der Datenbankserver erfüllt (siehe
/// <see cref="Faehigkeit"/>).
/// </param>
/// <param name="Gruende">
/// Die nicht vorhandenen Fähigkeiten und der Grund dafür. Je Fähigkeit ein Eintrag.
/// </param>
/// <param name="Zusatz">
/// Die Bereiche der Zusatzlogik mit ihrem Aktivzustand.
/// </param>
public sealed record Faehigkeiten(
    Serverkennung Server,
    Faehigkeit Vorhanden,
    IReadOnlyDictionary<Faehigkeit, string> Gruende,
    IReadOnlyList<Zusatzbereich> Zusatz)
{
    /// <summary>
    /// Gibt es die gefragte Fähigkeit?
    /// </summary>
    public bool Hat(Faehigkeit f) => (Vorhanden & f) == f;
}
