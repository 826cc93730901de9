namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Every member's number is set explicitly, so reordering the members does not change it.
/// </summary>
internal enum Katalog
{
    Tabellen = 0,
    Sichten = 1,
    Prozeduren = 2,
    Funktionen = 3,
    Trigger = 4,
    Ereignisse = 5,
    Sequenzen = 6,
}

internal enum Programmart
{
    Routine = 0,
    Trigger = 1,
    Ereignis = 2,
}

internal enum Tabellenteil
{
    Spalten = 0,
    Schluessel = 1,
    Einschraenkungen = 2,
    Trigger = 3,
    Indizes = 4,
}
