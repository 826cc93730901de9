/*
 * Builds a Serverkennung for SQL Server by packing optional traits as strings into its Merkmale
 * dictionary, and reads them back through extension members. Neu writes the engine edition and
 * Wellavik SQL markers, and the getters parse those entries so callers can gate features by server
 * version.
 */
using System.Globalization;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

internal static class SqlServerKennung
{
    internal const string EngineEditionSchluessel = "engine_edition";
    internal const string WellavikSqlSchluessel = "kuonensql";
    internal const string WellavikSqlFassungSchluessel = "kuonensql_fassung";
    internal const string ShowplanSchluessel = "kuonensql_showplan";
    internal const string AgentXpsSchluessel = "agent_xps";

    internal static readonly Version ErsterMitNeuaufbau = new(1, 21, 5, 0);
    internal static readonly Version ErsterMitLivestatistik = new(1, 21, 11, 0);

    internal static Serverkennung Neu(string produkt, string fassung, int hauptfassung, string ausgabe, int? engineEdition, bool istWellavikSql, string? wellavikSqlFassung)
    {
        var merkmale = new Dictionary<string, string>(3, StringComparer.Ordinal);
        // Stored as invariant-culture text; EngineEdition parses it back and yields null when the
        // key is absent or not an integer.
        if (engineEdition is not null) merkmale[EngineEditionSchluessel] = engineEdition.Value.ToString(CultureInfo.InvariantCulture);
        if (istWellavikSql)
        {
            merkmale[WellavikSqlSchluessel] = "1";
            // The version is recorded only for Wellavik SQL servers.
            if (wellavikSqlFassung is not null) merkmale[WellavikSqlFassungSchluessel] = wellavikSqlFassung;
        }
        return new Serverkennung(produkt, fassung, hauptfassung, ausgabe, merkmale);
    }

    extension(Serverkennung kennung)
    {
        internal bool IstWellavikSql => kennung.Merkmale.ContainsKey(WellavikSqlSchluessel);

        internal string? WellavikSqlFassung => kennung.Merkmale.TryGetValue(WellavikSqlFassungSchluessel, out var f) ? f : null;

        internal bool TraegtNeuaufbau => kennung.WellavikSqlAb(ErsterMitNeuaufbau);

        // True only when the entry is exactly "0"; a missing key means not off, and Neu never
        // writes this key.
        internal bool AgentXpsAus => kennung.Merkmale.TryGetValue(AgentXpsSchluessel, out var v) && v == "0";

        internal int? EngineEdition =>
            kennung.Merkmale.TryGetValue(EngineEditionSchluessel, out var s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    internal static bool WellavikSqlAb(this Serverkennung kennung, Version erste) =>
        !kennung.IstWellavikSql || (Version.TryParse(kennung.WellavikSqlFassung, out var v) && v >= erste);
}
