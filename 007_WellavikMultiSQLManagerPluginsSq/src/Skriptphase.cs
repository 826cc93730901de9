/*
 * Declares three internal enum values, numbered 0 to 2 in declaration order.
 */
namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

internal enum Skriptphase
{
    Anlegen,
    Einschraenkend,
    Erweiternd
}
