/*
 * Checks against a live server that a statement running in a foreign session can be cancelled and
 * the session then ended through the plugin. A second connection, opened directly with the driver,
 * sleeps in a background task. The test polls the activity dialog's process grid until that
 * session's row shows the SLEEP. It then builds a process node from the id and login time, runs
 * the resolved cancel command and expects the sleep to fail. Finally it runs the end script and
 * checks that the process list no longer holds the id.
 */
using Wellavik.Data.MySql;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql.Tests;

public class AktivitaetTests
{
    [Fact]
    public async Task Prozess_abbrechen_und_beenden()
    {
        await using var v = await Server.OeffneAsync();
        // The session to stop is not one of the manager's own, which the plugin refuses to touch.
        await using var fremd = new MySqlConnection(Server.Zeichenfolge());
        await fremd.OpenAsync();
        var schlaf = Task.Run(async () =>
        {
            await using var befehl = fremd.CreateCommand();
            befehl.CommandText = "SELECT SLEEP(20)";
            return await befehl.ExecuteScalarAsync();
        });
        // ServerThread is the driver's id for this connection; it is compared as text with the
        // grid's first column.
        var id = fremd.ServerThread.ToString();
        string?[]? zeile = null;
        // Up to 50 polls 100 ms apart give the row about five seconds to appear; the loop stops at
        // the first match.
        for (var i = 0; i < 50 && zeile is null; i++)
        {
            await Task.Delay(100);
            var m = await v.Plugin.DialogAsync(v.Kontext, (await v.Plugin.KinderAsync(v.Kontext, null, default))[0], Dialogart.Aktivitaet, default);
            var raster = m.Seiten.Single(s => s.Kennung == "prozesse").Felder.Single(f => f.Kennung == "sitzungen");
            zeile = Dialogfeld.RasterAusText(raster.Wert).FirstOrDefault(z => z[0] == id && z[8]?.Contains("SLEEP") == true)?.ToArray();
        }
        Assert.NotNull(zeile);
        var prozess = Knoten.Prozess(int.Parse(id), anmeldezeit: zeile[7]);
        var befehle = v.Plugin.Befehle(v.Kontext, prozess);
        var abbrechen = Assert.Single(befehle, b => b.Kennung == "prozess.abbrechen");
        Assert.True(abbrechen.Aktiv, abbrechen.Grund);
        await Server.LaufAsync(v, await Befehlsausfuehrung.LoeseAufAsync(v.Plugin, v.Kontext, prozess, abbrechen, default), ohneFehler: true);
        var unterbrochen = await Assert.ThrowsAsync<MySqlException>(() => schlaf.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(1317, unterbrochen.Number);
        await Server.LaufAsync(v, await v.Plugin.SkriptAsync(v.Kontext, prozess, Skriptart.Beenden, default), ohneFehler: true);
        Assert.Equal(0L, Convert.ToInt64(await Server.WertAsync(v, "SELECT COUNT(*) FROM information_schema.PROCESSLIST WHERE ID = " + id)));
    }
}
