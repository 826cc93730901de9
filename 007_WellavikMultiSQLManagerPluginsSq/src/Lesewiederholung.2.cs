using Wellavik.Data.Tds;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Bis zu drei Versuche, wenn eine Abfrage als Opfer einer Verklemmung abbricht.
/// </summary>
internal static class Lesewiederholung
{
    /// <summary>
    /// This counts all attempts, the first one included, so there are at most two waits.
    /// </summary>
    internal const int MaxVersuche = 3;

    /// <summary>
    /// Ist die Ausnahme die Meldung eines Verklemmungsopfers?
    /// </summary>
    internal static bool IstDeadlock(Exception e)
    {
        if (e is not TdsException tds)
        {
            return false;
        }

        foreach (var meldung in tds.Errors)
        {
            // 1205 is the error number that SQL Server raises for a deadlock victim; the text
            // check below is only a fallback.
            if (meldung.Number == 1205)
            {
                return true;
            }
        }

        return tds.Message.Contains("deadlock victim", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// <paramref name="aktion"/> wird bis zu drei Mal ausgeführt, wenn sie der
    /// Verklemmung geopfert wird, sonst fliegt die Ausnahme so durch, wie sie
    /// ist.
    /// </summary>
    internal static async ValueTask<T> MitAsync<T>(
        Func<ValueTask<T>> aktion, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(aktion);

        for (var versuch = 1; ; versuch++)
        {
            try
            {
                return await aktion().ConfigureAwait(false);
            }
            catch (Exception e) when (versuch < MaxVersuche && IstDeadlock(e))
            {
                // The wait grows with each attempt, 100 ms and then 200 ms; cancelling during the
                // wait throws instead of trying again.
                await Task.Delay(100 * versuch, ct).ConfigureAwait(false);
            }
        }
    }
}
