using System.Data.Common;
using Wellavik.Data.MySql;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

// Stapelbildung (siehe Stapelbau).

public sealed partial class MySqlPlugin
{
    /// <inheritdoc />
    public IReadOnlyList<Stapel> TeileInStapel(string text)
    {
        var stapel = Stapelbau.Teile(text);
        // Designer-Skripte merken sich den sql_mode in @msm_designer_sql_mode; das Flag gilt für
        // diesen Thread bis zum nächsten Abonnieren der Meldungen.
        t_designerLauf = text?.Contains("@msm_designer_sql_mode", StringComparison.Ordinal) == true;
        return stapel;
    }
}
