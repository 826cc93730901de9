namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Beschreibt einen Abfragevorschlag mit Text, Art und optionalem Detail.
/// </summary>
public sealed record Sqlvorschlag(string Text, Vorschlagsart Art, string? Detail);

/// <summary>
/// Fasst Vorschläge für die neu zu ersetzende letzte Tokenposition zusammen.
/// </summary>
public sealed record Sqlvorschlagsliste(
    int Start,
    IReadOnlyList<Sqlvorschlag> Eintraege);

/// <summary>
/// Beschreibt einen Objektkatalog aus Spalten und Routinen.
/// </summary>
public sealed record Sqlkatalog(
    IReadOnlyList<Katalogspalte> Spalten,
    IReadOnlyList<Katalogroutine> Routinen)
{
    /// <summary>Definiert einen Katalog ohne Objekte.</summary>
    public static Sqlkatalog Leer { get; } = new([], []);
}
