/*
 * Declares six internal enum values, numbered 0 to 5 in declaration order.
 */
namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

internal enum Tabellenteil
{
    Spalten,
    Schluessel,
    Einschraenkungen,
    Trigger,
    Indizes,
    Statistiken
}
