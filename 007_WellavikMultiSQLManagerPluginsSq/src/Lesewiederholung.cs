using System;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.Data.Tds;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Das Lesen, das einen Deadlock überlebt: eine Lesung, die der Server als Deadlock-Opfer
/// abbricht, wird nach kurzem Zuwarten wiederholt.
/// </summary>
internal static class Lesewiederholung
{
    /// <summary>Ein Versuch und bis zu zwei Wiederholungen.</summary>
    internal const int MaxVersuche = 3;

    /// <summary>Ob die Ausnahme einen Deadlock meldet (Fehler 1205 oder die Meldung dazu).</summary>
    internal static bool IstDeadlock(Exception e)
    {
        if (e is not TdsException t)
        {
            return false;
        }

        for (int i = 0; i < t.Errors.Count; i++)
        {
            if (t.Errors[i].Number == 1205)
            {
                return true;
            }
        }

        // The message text is the fallback when no error carries number 1205.
        return t.Message.Contains("deadlock victim", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Die Lesung ausführen und einen Deadlock mit kurzem Zuwarten wiederholen. Eine Ausnahme,
    /// die kein Deadlock ist, und die des letzten Versuchs gehen durch.
    /// </summary>
    internal static async ValueTask<T> MitAsync<T>(Func<ValueTask<T>> aktion, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(aktion);

        for (int versuch = 1; ; versuch++)
        {
            try
            {
                // Each attempt calls aktion anew, so it must be safe to run again.
                return await aktion().ConfigureAwait(false);
            }
            catch (Exception e) when (versuch < MaxVersuche && IstDeadlock(e))
            {
                // The waits are 100 ms and then 200 ms. On the last attempt the filter is false,
                // so the deadlock is rethrown. A cancellation during the wait throws instead of
                // retrying.
                await Task.Delay(100 * versuch, ct).ConfigureAwait(false);
            }
        }
    }
}
