/*
 * Reads MySQL-specific facts from the string map Merkmale of a Serverkennung through extension
 * properties, with the constants naming the map keys.
 */
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>Kennung einer mit dem MySQL-Gegenstück befragten Verbindung.</summary>
internal static class MySqlKennung
{
    /// <summary>
    /// These are keys into Serverkennung.Merkmale; the extension members below read only the
    /// version, MariaDB and WellavikSQL entries.
    /// </summary>
    internal const string FassungsnummerSchluessel = "fassungsnummer";
    internal const string MariaDbSchluessel = "ist_mariadb";
    internal const string WellavikSqlSchluessel = "ist_kuonensql";
    internal const string LowerCaseSchluessel = "lower_case_table_names";
    internal const string SqlModeSchluessel = "sql_mode";
    internal const string BenutzerSchluessel = "aktueller_benutzer";
    internal const string EreignisplanerSchluessel = "event_scheduler";
    internal const string RechteSchluessel = "rechte";
    internal const string SchemaRechteSchluessel = "rechte_schema";

    /// <summary>
    /// The properties in this block appear as members of Serverkennung and hold no state of their
    /// own.
    /// </summary>
    extension(Serverkennung kennung)
    {
        /// <summary>Mit WellavikSQL geöffnet.</summary>
        internal bool IstWellavikSql =>
            kennung.Merkmale.TryGetValue(WellavikSqlSchluessel, out string? wert) && wert == "1";

        /// <summary>Die Verbindung antwortet als MariaDB.</summary>
        internal bool IstMariaDb =>
            kennung.Merkmale.TryGetValue(MariaDbSchluessel, out string? wert) && wert == "1";

        /// <summary>Die Fassung aus der Kennung; 0, wo sie nicht gelesen wurde.</summary>
        internal int Fassungsnummer =>
            kennung.Merkmale.TryGetValue(FassungsnummerSchluessel, out string? wert)
            && int.TryParse(wert, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int n)
                ? n
                : 0;
    }
}
