namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Objektbezug eines Ressourcen-Explorer-Knotens; nicht zutreffende Felder
/// bleiben <c>null</c>.
/// </summary>
public sealed record Objektname(
    string? Datenbank, string? Schema = null, string? Name = "", string? Eltern = null);

/// <summary>
/// Ein Knoten des Ressourcen-Explorers.
/// </summary>
public sealed record Knoten(
    Knotenart Art,
    string Kennung,
    string Anzeigename,
    Objektname? Objekt = null,
    bool HatKinder = true,
    string? Untertitel = null,
    IReadOnlyDictionary<string, string>? Merkmale = null)
{
    /// <summary>Merkschlüssel eigener Sitzungen.</summary>
    public const string MerkmalEigen = "eigen";

    /// <summary>Merkschlüssel des Symbols.</summary>
    public const string MerkmalSymbol = "symbol";

    /// <summary>
    /// Merkschlüssel der Anmeldezeit.
    /// </summary>
    public const string MerkmalAnmeldezeit = "anmeldezeit";

    /// <summary>
    /// Knoten eines Prozesses einer Sitzung; optional als eigene Sitzung markiert
    /// und mit Anmeldezeit (<see cref="MerkmalAnmeldezeit"/>).
    /// </summary>
    public static Knoten Prozess(int sitzung, bool eigen = false, string? anmeldezeit = null)
    {
        // Sessions are numbered from 1, so 0 and negative numbers are rejected.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(sitzung, 0);
        // Invariant culture keeps the digits the same in every locale. For example, 57 gives
        // Kennung "prozess:57", Anzeigename "57" and Name "57".
        var kennung = sitzung.ToString(System.Globalization.CultureInfo.InvariantCulture);
        Dictionary<string, string>? merkmale = null;
        // Merkmale stays null when neither mark applies.
        if (eigen || anmeldezeit is not null)
        {
            merkmale = new Dictionary<string, string>(2, StringComparer.Ordinal);
            if (eigen) merkmale[MerkmalEigen] = "1";
            if (anmeldezeit is not null) merkmale[MerkmalAnmeldezeit] = anmeldezeit;
        }
        // Database and schema are always null for a process node, and it never has children.
        return new Knoten(Knotenart.Prozess, "prozess:" + kennung, kennung,
                          new Objektname(null, null, kennung), HatKinder: false,
                          Merkmale: merkmale);
    }
}
