namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Gruppierungs- oder Rechenart je Spalte im Entwurf der Abfrage — gruppieren,
/// zaehlen, summieren, Minimum, Maximum oder Mittelwert.
/// </summary>
public enum Gruppierung
{
    /// <summary>Unveraendert lassen.</summary>
    Keine,
    /// <summary>GROUP BY auf dieser Spalte.</summary>
    GruppierenNach,
    /// <summary>COUNT(*) bzw. COUNT(Spalte).</summary>
    Anzahl,
    /// <summary>SUM(Spalte).</summary>
    Summe,
    /// <summary>MIN(Spalte).</summary>
    Minimum,
    /// <summary>MAX(Spalte).</summary>
    Maximum,
    /// <summary>AVG(Spalte).</summary>
    Mittelwert,
}
