namespace Wellavik.MultiSQLManager.Core;

/// <summary>Eine Spalte des Abfrageentwurfs: welche Spalte es ist, unter welchem Namen sie ausgegeben wird, ob ausgegeben wird, ob und wie nach ihr geordnet wird, der Filter, der auf sie angewendet wird, und ihre Gruppierung.</summary>
public sealed record Entwurfspalte(string Spalte, string Alias, bool Ausgabe, Sortierung Sortierung, int Sortierfolge, string Filter, Gruppierung Gruppierung);
