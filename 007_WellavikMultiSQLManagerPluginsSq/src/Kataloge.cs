/*
 * Declares three internal enums with explicit values counting up from zero: eight catalog kinds,
 * three script phases and six table parts.
 */
namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

internal enum Katalog
{
    Tabellen = 0,
    Systemtabellen = 1,
    Sichten = 2,
    Synonyme = 3,
    Prozeduren = 4,
    Funktionen = 5,
    Typen = 6,
    Sequenzen = 7,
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
    Statistiken = 5,
}
