/*
 * Checks the commands the plugin offers for tree nodes. The cases are the full ordered list for a
 * table, a back-up command shown disabled with a reason, and an event-disable query that really
 * changes the event's status. Four maintenance commands must each run and return a result set
 * naming the table.
 */
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql.Tests;

public class BefehleTests
{
    /// <summary>
    /// Resolves the slash-separated path from the server node and requires exactly one command with
    /// the given id; Assert.Single fails on none as well as on duplicates.
    /// </summary>
    private static async Task<Befehl> BefehlAsync(Serververbindung v, string pfad, string kennung)
        => Assert.Single(v.Plugin.Befehle(v.Kontext, await Server.PfadAsync(v, pfad.Split('/'))), b => b.Kennung == kennung);

    [Fact]
    public async Task Befehle_eines_Knotens()
    {
        // The database is rebuilt with BaumTests.Aufbau, so table t has keys, an index, a check
        // and a trigger.
        await using var v = await Server.OeffneAsync("pm_befehle", BaumTests.Aufbau);
        var tabelle = v.Plugin.Befehle(v.Kontext, await Server.PfadAsync(v, "Datenbanken", "pm_befehle", "Tabellen", "t"));
        Assert.Equal(["abfrage.top1000", "abfrage.bearbeiten200", "dialog.entwerfen", "skript.erstellen", "skript.loeschen",
            "skript.loeschenunderstellen", "skript.auswaehlen", "skript.einfuegen", "skript.aktualisieren", "skript.entfernen",
            "wartung.analyze", "wartung.check", "wartung.optimize", "wartung.repair", "dialog.eigenschaften", "aktualisieren"],
            tabelle.Select(b => b.Kennung));
        // The id is passed as the message, so a failure names the disabled command.
        Assert.All(tabelle, b => Assert.True(b.Aktiv, b.Kennung));
        // Back-up and restore are shown dimmed, with the reason from the detection.
        var sichern = await BefehlAsync(v, "Datenbanken/pm_befehle", "dialog.sichern");
        Assert.False(sichern.Aktiv);
        Assert.Contains("mysqldump", sichern.Grund);
        // Disabling an event runs as a query; the stopped event scheduler (the server's default) only adds a note.
        var aus = await BefehlAsync(v, "Datenbanken/pm_befehle/Ereignisse/ev", "ereignis.deaktivieren");
        Assert.True(aus.Aktiv, aus.Grund);
        Assert.Contains("Der Ereignisplaner läuft nicht", ((AbfrageZiel)aus.Ziel).Text);
        // The query text runs as is, note included, and must raise no error.
        await Server.LaufAsync(v, ((AbfrageZiel)aus.Ziel).Text, ohneFehler: true);
        Assert.Equal("DISABLED", await Server.WertAsync(v, "SELECT STATUS FROM information_schema.EVENTS WHERE EVENT_SCHEMA = 'pm_befehle' AND EVENT_NAME = 'ev'"));
    }

    [Fact]
    public async Task Wartungsbefehle_laufen()
    {
        // Each command is resolved against the MyISAM table w, and its single result set must
        // start with the schema-qualified name.
        await using var v = await Server.OeffneAsync("pm_wartung", "CREATE TABLE w (a INT) ENGINE=MyISAM;");
        var w = await Server.PfadAsync(v, "Datenbanken", "pm_wartung", "Tabellen", "w");
        foreach (var kennung in new[] { "wartung.analyze", "wartung.check", "wartung.optimize", "wartung.repair" })
        {
            var b = await BefehlAsync(v, "Datenbanken/pm_wartung/Tabellen/w", kennung);
            // LoeseAufAsync turns the command's target into runnable text for this node.
            var text = await Befehlsausfuehrung.LoeseAufAsync(v.Plugin, v.Kontext, w, b, default);
            var menge = (await Server.LaufAsync(v, text, ohneFehler: true)).OfType<Ergebnismenge>().Single();
            Assert.Equal("pm_wartung.w", menge.Zeilen[0][0]);
        }
    }
}
