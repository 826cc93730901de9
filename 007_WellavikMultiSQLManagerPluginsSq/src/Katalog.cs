/*
 * Declares eight internal enum values numbered 0 to 7; reordering them renumbers them.
 */
namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

internal enum Katalog
{
    Tabellen,
    Systemtabellen,
    Sichten,
    Synonyme,
    Prozeduren,
    Funktionen,
    Typen,
    Sequenzen
}
