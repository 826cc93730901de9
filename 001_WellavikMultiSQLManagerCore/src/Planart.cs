namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Art eines Ausfuehrungsplans (ADR-0012).
/// </summary>
public enum Planart
{
    /// <summary>Geschaetzter Plan — die Kostenschaetzung ohne Ausfuehrung.</summary>
    Geschaetzt,
    /// <summary>Tatsaechlicher Plan — Messwert wird mitgeliefert.</summary>
    Tatsaechlich,
}
