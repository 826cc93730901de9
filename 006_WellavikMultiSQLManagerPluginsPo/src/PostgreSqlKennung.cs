using System.Globalization;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>
/// Schlüssel und Auswertungen der Merkmale einer PostgreSQL-Serverkennung.
/// </summary>
internal static class PostgreSqlKennung
{
    /// <summary>Fassungsnummer des Servers.</summary>
    internal const string FassungsnummerSchluessel = "server_version_num";

    /// <summary>Merkmal, ob der Server als WellavikSQL gilt („1“).</summary>
    internal const string WellavikSqlSchluessel = "ist_kuonensql";

    /// <summary>
    /// Role attributes of the current user, as named in pg_roles.
    /// </summary>
    internal const string SuperuserSchluessel = "superuser";

    internal const string CreateRoleSchluessel = "createrole";

    internal const string CreateDbSchluessel = "createdb";

    /// <summary>
    /// Ob der Benutzer <c>CREATE DATABASE</c> ausführen darf.
    /// </summary>
    internal const string DatenbankCreateSchluessel = "datenbank_create";

    /// <summary>Kommagetrennte Kennungen der bereitgestellten Erweiterungen.</summary>
    internal const string ErweiterungenSchluessel = "erweiterungen";

    /// <summary>
    /// A C# extension block, so these members can be read like properties of Serverkennung.
    /// </summary>
    extension(Serverkennung kennung)
    {
        /// <summary>Ob das Merkmal <see cref="WellavikSqlSchluessel"/> gesetzt ist.</summary>
        internal bool IstWellavikSql =>
            kennung.Merkmale.TryGetValue(WellavikSqlSchluessel, out string? wert) && wert == "1";

        /// <summary>Die Fassungsnummer des Servers, oder 0, wenn sie fehlt.</summary>
        internal int Fassungsnummer =>
            kennung.Merkmale.TryGetValue(FassungsnummerSchluessel, out string? wert)
            && int.TryParse(wert, NumberStyles.None, CultureInfo.InvariantCulture, out int nr) ? nr : 0;
    }
}
