/*
 * Declares integer-backed enumerations for catalog groups, PostgreSQL object kinds, schema scopes,
 * script phases and table parts; each member carries an explicit value starting at zero.
 */
namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

internal enum Katalog
{
	Tabellen = 0,
	Sichten = 1,
	Prozeduren = 2,
	Funktionen = 3,
	Typen = 4,
	Sequenzen = 5,
}

internal enum Pgobjektart
{
	Datenbank = 0,
	Schema = 1,
	Tabelle = 2,
	Sequenz = 3,
	Routine = 4,
	Typ = 5,
}

internal enum Schemabereich
{
	Benutzer = 0,
	System = 1,
	Eines = 2,
}

internal enum Skriptphase
{
	Anlegen = 0,
	Einschraenkend = 1,
	Erweiternd = 2,
}

internal enum Tabellenteil
{
	Spalten = 0,
	Schluessel = 1,
	Einschraenkungen = 2,
	Trigger = 3,
	Indizes = 4,
}
