using System.Globalization;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>Die Bausteine der Serverkennung: die Schlüssel, die der SQL-Server-Zweig in sie einträgt, und das Lesen zurück.</summary>
internal static class SqlServerKennung
{
    /// <summary>Die Merkmale, die der Zweig ergänzt.</summary>
    internal const string EngineEditionSchluessel = "engine_edition";
    internal const string WellavikSqlSchluessel = "kuonensql";
    internal const string WellavikSqlFassungSchluessel = "kuonensql_fassung";
    internal const string ShowplanSchluessel = "kuonensql_showplan";

    /// <summary>
    /// Die Kennung aus dem Ergebnis einer Erkennung: der Servername, die Fassung, die Hauptfassung als Zahl und die
    /// genaue Ausgabe, dazu die Merkmale.
    /// </summary>
    internal static Serverkennung Neu(string produkt, string fassung, int hauptfassung, string?
        ausgabe, int? engineEdition, bool istWellavikSql, string? wellavikSqlFassung)
    {
        // Capacity three matches the most keys this method can write: edition, flag and dialect
        // version. The showplan key is never set here.
        var merkmale = new Dictionary<string, string>(3, StringComparer.Ordinal);
        if (engineEdition is not null)
        {
            // Stored as invariant text because the feature map holds only strings; the
            // EngineEdition extension parses it back with the same culture, so an unparsable value
            // reads as null.
            merkmale[EngineEditionSchluessel] = engineEdition.Value.ToString(CultureInfo.InvariantCulture);
        }
        if (istWellavikSql)
        {
            // Only the presence of this key counts for IstWellavikSql; the value "1" is never read.
            merkmale[WellavikSqlSchluessel] = "1";
            // The dialect version is recorded only together with the flag, so a version without
            // the flag can never appear.
            if (wellavikSqlFassung is not null)
            {
                merkmale[WellavikSqlFassungSchluessel] = wellavikSqlFassung;
            }
        }
        return new Serverkennung(produkt, fassung, hauptfassung, ausgabe, merkmale);
    }

    /// <summary>
    /// Read-side counterparts to Neu. A missing key yields false or null rather than an exception.
    /// </summary>
    extension(Serverkennung kennung)
    {
        /// <summary>Hinter der Kennung steckt WellavikSQL.</summary>
        internal bool IstWellavikSql =>
            kennung.Merkmale.ContainsKey(WellavikSqlSchluessel);

        /// <summary>Die Fassung des WellavikSQL-Dialekts.</summary>
        internal string? WellavikSqlFassung =>
            kennung.Merkmale.TryGetValue(WellavikSqlFassungSchluessel, out var wert) ? wert : null;

        /// <summary>Die EngineEdition des SQL Server, 3 Enterprise, 5 Azure SQL Database.</summary>
        internal int? EngineEdition =>
            kennung.Merkmale.TryGetValue(EngineEditionSchluessel, out var wert)
                && int.TryParse(wert, NumberStyles.Integer, CultureInfo.InvariantCulture, out var zahl)
                ? zahl
                : null;
    }
}
