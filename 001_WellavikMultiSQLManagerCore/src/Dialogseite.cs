namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Eine Seite des modalen Eingabedialogs: je Bearbeitungsumfang eine Seite mit Registerreiter,
/// hier die aus der Rasterereignis-Gesamtmenge gebildeten Bearbeitungseinheiten — ihre Felder,
/// schreibgeschützt, leer bis zur Ausführung in Buffer. Die Felder sind Kopien der vorgelegten
/// Parameterfelder.
/// </summary>
public sealed record Dialogseite(string Kennung, string Titel, IReadOnlyList<Dialogfeld> Felder);
