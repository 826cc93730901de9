using System.Collections.Generic;
using Wellavik.Data.MySql;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <param name="Fassung">
/// <para>
/// Die gemeldete Fassung des Servers.
/// </para>
/// </param>
/// <param name="Kommentar">
/// <para>
/// Der Fassungskommentar, null wenn nicht ermittelbar.
/// </para>
/// </param>
/// <param name="LowerCaseTableNames">
/// <para>
/// Der Wert von lower_case_table_names.
/// </para>
/// </param>
/// <param name="SqlMode">
/// <para>
/// Der Wert von sql_mode.
/// </para>
/// </param>
/// <param name="Ereignisplaner">
/// <para>
/// Der Wert von event_scheduler.
/// </para>
/// </param>
/// <param name="Rechte">
/// <para>
/// Die erkannten Serverrechte.
/// </para>
/// </param>
/// <param name="SchemaRechte">
/// <para>
/// Die erkannten Rechte auf Schemaebene.
/// </para>
/// </param>
/// <summary>
/// <para>
/// Die Angaben, die die Erkennungsabfrage liefert.
/// </para>
/// </summary>
internal readonly record struct Erkennungseingaben(string Fassung, string Kommentar,
                                                   bool IstMariaDb, bool IstWellavikSql,
                                                   string LowerCaseTableNames, string SqlMode,
                                                   string Benutzer, string Ereignisplaner,
                                                   IReadOnlyList<string> Rechte, IReadOnlyList<string> SchemaRechte);
