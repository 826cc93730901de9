namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Eine Seite des modalen Eingabedialogs (§4.4.3c): je Bearbeitungsumfang eine Seite mit Registerreiter,
/// hier die aus der Rasterereignis-Gesamtmenge gebildeten Bearbeitungseinheiten (§4.2 Nr. 6,
/// Pflichtenheft Anhang A4) — ihre Felder, schreibgeschützt, leer bis zur Ausführung in Buffer
/// (KONTINUITAET.md D77). Die Felder sind Kopien der vorgelegten Parameterfelder (§4.4.3).
/// </summary>
public sealed record Dialogseite(string Kennung, string Titel, IReadOnlyList<Dialogfeld> Felder);
