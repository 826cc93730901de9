namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Die Art eines Optionen-Felds im Dialog der Eigenschaften (ADR-0010):
/// die Ansicht baut aus ihr ihr Eingabefeld, ohne die Plattform zu kennen.
/// </summary>
public enum Optionsart
{
    /// <summary>Ein Wahr-Falsch-Feld.</summary>
    Wahrheit,
    /// <summary>Ein Zahlenfeld.</summary>
    Zahl,
    /// <summary>Ein Auswahlfeld mit genau den hinterlegten Werten.</summary>
    Auswahl,
}
