namespace Wellavik.MultiSQLManager.Core;

/// <summary>Eine Spalte einer Tabelle: ihr Name, der Datentyp der Datenbank, ob NULL zugelassen ist, ob sie dem Schlüssel der Tabelle angehört und ob sie sich ändern lässt.</summary>
public sealed record Tabellenspalte(string Name, string Datentyp, bool NullZulassen, bool Schluessel, bool Schreibbar);
