namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>
/// Die Katalogart.
/// </summary>
internal enum Katalog
{
	/// <summary>
	/// Members take values from 0 in declaration order, so inserting one shifts the values of those
	/// after it.
	/// </summary>
	Tabellen,
	Sichten,
	/// <summary>
	/// Procedures and functions are separate kinds here, while Pgobjektart joins them as Routine.
	/// </summary>
	Prozeduren,
	Funktionen,
	Typen,
	Sequenzen
}


/// <summary>
/// Die Art eines Objekts im Cluster-Katalog.
/// </summary>
internal enum Pgobjektart
{
	Datenbank,
	Schema,
	Tabelle,
	Sequenz,
	/// <summary>
	/// Eine Routine, also Funktion oder Prozedur.
	/// </summary>
	Routine,
	Typ
}


/// <summary>
/// Der Bereich der Schemas.
/// </summary>
internal enum Schemabereich
{
	/// <summary>
	/// Nur die Schemas des Benutzers.
	/// </summary>
	Benutzer,

	/// <summary>
	/// Nur die mitgelieferten Schemas.
	/// </summary>
	System,

	/// <summary>
	/// Nur ein einzelnes Schema.
	/// </summary>
	Eines
}


/// <summary>
/// Die Teile einer Tabelle im Skript.
/// </summary>
internal enum Tabellenteil
{
	Spalten,
	Schluessel,
	Einschraenkungen,
	Trigger,
	Indizes
}


/// <summary>
/// Die Phase eines Skripts.
/// </summary>
internal enum Skriptphase
{
	Anlegen,
	Einschraenkend,
	Erweiternd
}
