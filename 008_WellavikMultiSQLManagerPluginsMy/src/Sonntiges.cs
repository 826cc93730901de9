/*
 * Declares six internal enumerations for the MySQL plugin namespace, with no explicit values, so
 * each member's number is its position counting from 0.
 */
#region Nutzung
#region Einbindungen
using System.Data.Common;
using System.Text.Json;
using Wellavik.Data;
using Wellavik.MultiSQLManager;
#endregion
#endregion
namespace Wellavik.MultiSQLManager.Plugins.MySql;
internal enum Klauselart
{
    Zeichensatz,
    Kollation,
    Generiert,
    Null,
    NichtNull,
    Unsichtbar,
    Vorgabe,
    BeiAenderung,
    AutoInkrement,
    /// <summary>
    /// Kommentar is 9, so Sonst is 10.
    /// </summary>
    Kommentar,
    Sonst
}
internal enum Myobjektart
{
    Server,
    Datenbank,
    Tabelle,
    Prozedur,
    Funktion
}
internal enum Katalog
{
    Tabellen,
    Sichten,
    Prozeduren,
    Funktionen,
    /// <summary>
    /// Trigger appears in three enums with different numbers: 4 here, 3 in Tabellenteil and 1 in
    /// Programmart. Converting between these enums by number would therefore pick a different
    /// member.
    /// </summary>
    Trigger,
    Ereignisse,
    Sequenzen
}
internal enum Tabellenteil
{
    Spalten,
    Schluessel,
    Einschraenkungen,
    Trigger,
    Indizes
}
internal enum Programmart
{
    Routine,
    Trigger,
    Ereignis
}
internal enum Skriptphase
{
    /// <summary>
    /// Anlegen is 0, so it is also the value of a Skriptphase field that has not been set.
    /// </summary>
    Anlegen,
    Einschraenkend,
    Erweiternd
}
