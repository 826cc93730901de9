namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Abstrakte Beschreibung eines Dialogs, unabhängig von der Darstellung: die
/// Art, der Titel, der Bezugsknoten und die Seitenfolge.
/// </summary>
public sealed record Dialogmodell(
    Dialogart Art,
    string Titel,
    Knoten Bezug,
    IReadOnlyList<Dialogseite> Seiten);
