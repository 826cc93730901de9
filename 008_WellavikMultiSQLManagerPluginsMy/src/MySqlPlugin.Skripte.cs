/*
 * Routes table editing and catalog queries to Tabellenbearbeitung, and builds the query-options
 * script through MyOptionen. Both that script and the option list in the main part choose their
 * content by the MariaDB flag of the detected server.
 */
using System.Data.Common;
using Wellavik.MultiSQLManager.Core;
using Wellavik.Data.MySql;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

public sealed partial class MySqlPlugin
{
    /// <inheritdoc />
    public string Tabellenname(Knoten tabelle)
        => Tabellenbearbeitung.Tabellenname(tabelle);

    /// <inheritdoc />
    public ValueTask<IReadOnlyList<Tabellenspalte>> SpaltenAsync(
        Sitzungskontext kontext,
        Knoten tabelle,
        CancellationToken ct)
        => Tabellenbearbeitung.SpaltenAsync(kontext, tabelle, ct);

    /// <inheritdoc />
    public ValueTask<IReadOnlyList<Fremdschluessel>> FremdschluesselAsync(
        Sitzungskontext kontext,
        Knoten tabelle,
        CancellationToken ct)
        => Tabellenbearbeitung.FremdschluesselAsync(kontext, tabelle, ct);

    /// <inheritdoc />
    public ValueTask<IReadOnlyList<Katalogspalte>> KatalogAsync(
        Sitzungskontext kontext,
        CancellationToken ct)
        => Tabellenbearbeitung.KatalogAsync(kontext, ct);

    /// <inheritdoc />
    public ValueTask<IReadOnlyList<Katalogroutine>> RoutinenAsync(
        Sitzungskontext kontext,
        CancellationToken ct)
        => Tabellenbearbeitung.RoutinenAsync(kontext, ct);

    /// <inheritdoc />
    public string Skript(Sitzungskontext kontext, IReadOnlyDictionary<string, string> werte)
    {
        // Only kontext is checked here, because its Faehigkeiten.Server supplies the MariaDB flag;
        // werte is passed on to MyOptionen.Skript unchecked.
        ArgumentNullException.ThrowIfNull(kontext);
        return MyOptionen.Skript(kontext.Faehigkeiten.Server.IstMariaDb, werte);
    }
}
