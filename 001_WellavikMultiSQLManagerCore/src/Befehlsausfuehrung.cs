namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Löst einen einzelnen Befehl auf dem Weg auf, der von seinem <see cref="Befehlsziel">Ziel</see> bestimmt wird.
///
/// <para>
/// Bei einer <see cref="AbfrageZiel">Abfrage</see> wird deren Text unverändert übernommen. Ein
/// <see cref="SkriptAbfrageZiel">Skript</see> wird vom Server-Plugin aufgelöst.
/// </para>
/// </summary>
public static class Befehlsausfuehrung
{
    /// <summary>
    /// Liefert den Text, der anstelle des Befehls tatsächlich als Abfrage ausgesandt wird.
    /// </summary>
    /// <param name="plugin">Das Server-Plugin, das Skripte auflöst.</param>
    /// <param name="kontext">Die Sitzung, in der der Befehl aufgelöst wird.</param>
    /// <param name="knoten">Der Knoten, auf den sich der Befehl bezieht.</param>
    /// <param name="befehl">Der auszuführende Befehl; muss ein <see cref="AbfrageZiel">Abfrage</see>
    /// oder ein <see cref="SkriptAbfrageZiel">Skript mit Abfrageziel</see> sein.</param>
    /// <param name="ct">Abbruch der Auflösung.</param>
    /// <returns>Der auszusendende Abfragetext.</returns>
    /// <exception cref="InvalidOperationException">Der Befehl ist deaktiviert.</exception>
    /// <exception cref="ArgumentException">Der Befehl ist keine Abfrage.</exception>
    public static async ValueTask<string> LoeseAufAsync(
        IServerPlugin plugin,
        Sitzungskontext kontext,
        Knoten knoten,
        Befehl befehl,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(plugin);
        ArgumentNullException.ThrowIfNull(kontext);
        ArgumentNullException.ThrowIfNull(knoten);
        ArgumentNullException.ThrowIfNull(befehl);

        // Runs before the target is inspected, so an inactive command never reaches the plugin. A
        // null Grund leaves the message ending after the colon.
        if (!befehl.Aktiv)
            throw new InvalidOperationException(
                $"Der Befehl \"{befehl.Text}\" ist deaktiviert: {befehl.Grund}");

        // Only a plain query or a script with a query target is accepted. A null or any other
        // target throws ArgumentException. For a script, the plugin produces the text from the
        // session, the node and the script kind, so the command's own Text is never sent.
        return befehl.Ziel switch
        {
            AbfrageZiel abfrage => abfrage.Text,
            SkriptAbfrageZiel skript => await plugin
                .SkriptAsync(kontext, knoten, skript.Art, ct)
                .ConfigureAwait(false),

            _ => throw new ArgumentException(
                $"Das Ziel des Befehls \"{befehl.Text}\" ist keine Abfrage.", nameof(befehl)),
        };
    }
}
