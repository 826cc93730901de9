using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Prueft den Zustand der Verbindung nach einem Lauf.
/// </summary>
public interface IZustandspruefung
{
    /// <summary>
    /// Checks the connection after a run, returning a text.
    /// </summary>
    ValueTask<string> PruefeNachLaufAsync(DbConnection verbindung, CancellationToken ct);
}
