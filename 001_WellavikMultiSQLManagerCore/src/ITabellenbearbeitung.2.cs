/*
 * Supplies what row editing needs for a table node: its columns, the SQL dialect and the table's
 * name as text.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Zeilen einer Tabelle bearbeiten.
/// </summary>
public interface ITabellenbearbeitung
{
    ValueTask<IReadOnlyList<Tabellenspalte>> SpaltenAsync(Sitzungskontext kontext, Knoten tabelle, CancellationToken ct);

    SqlDialekt Dialekt { get; }

    string Tabellenname(Knoten tabelle);
}
