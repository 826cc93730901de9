namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Art eines Eingabefelds im Dialog der Eigenschaften (ADR-0010).
/// </summary>
public enum Feldart
{
    /// <summary>
    /// Nurlesen is its own field kind, beside the editable kinds.
    /// </summary>
    Text,
    Zahl,
    Wahrheit,
    Auswahl,
    Kennwort,
    Raster,
    Nurlesen,
}
