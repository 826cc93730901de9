/*
 * Exercises the plugin's optional interfaces, each reached by casting the plugin. It covers table
 * editing through the core's Tabellenbau, catalog and foreign-key lookup, query options turned
 * into a session script, estimated and actual plans, the profiler reading another connection, and
 * renaming a column, index and table. Where a test changes data, it checks the outcome with its
 * own query against the server.
 */
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql.Tests;

public class WerkzeugeTests
{
    [Fact]
    public async Task Tabellenbearbeitung_ueber_Tabellenbau()
    {
        await using var v = await Server.OeffneAsync("pm_bearbeiten", "CREATE TABLE t (id INT PRIMARY KEY, n VARCHAR(10), b VARBINARY(4));");
        // The cast throws if the plugin lacks the interface, which fails the test.
        var plugin = (ITabellenbearbeitung)v.Plugin;
        var knoten = await Server.PfadAsync(v, "Datenbanken", "pm_bearbeiten", "Tabellen", "t");
        var spalten = await plugin.SpaltenAsync(v.Kontext, knoten, default);
        Assert.Equal(["id", "n", "b"], spalten.Select(s => s.Name));
        // Row statements are only built for tables Tabellenbau accepts; the reason it gives is
        // discarded here.
        Assert.True(Tabellenbau.Bearbeitbar(spalten, out _));
        var name = plugin.Tabellenname(knoten);
        Assert.Equal("`pm_bearbeiten`.`t`", name);
        var d = plugin.Dialekt;
        // The quote and backslash in n test quoting through the dialect, and "0xABCD" is passed as
        // text for the binary column; the HEX check below expects the bytes AB CD, not those
        // characters.
        await Server.LaufAsync(v, Tabellenbau.Einfuegen(d, name, spalten, new Dictionary<string, string> { ["id"] = "1", ["n"] = "a'b\\c", ["b"] = "0xABCD" }), ohneFehler: true);
        // The first dictionary picks the row by key and the second holds only the changed column,
        // so b must keep its value.
        await Server.LaufAsync(v, Tabellenbau.Aendern(d, name, spalten, new Dictionary<string, string> { ["id"] = "1" }, new Dictionary<string, string> { ["n"] = "neu" }), ohneFehler: true);
        Assert.Equal("neu|ABCD", await Server.WertAsync(v, "SELECT CONCAT(n, '|', HEX(b)) FROM t WHERE id = 1"));
        await Server.LaufAsync(v, Tabellenbau.Loeschen(d, name, spalten, new Dictionary<string, string> { ["id"] = "1" }), ohneFehler: true);
        Assert.Equal(0L, Convert.ToInt64(await Server.WertAsync(v, "SELECT COUNT(*) FROM t")));
    }

    [Fact]
    public async Task Katalog_und_Fremdschluessel()
    {
        await using var v = await Server.OeffneAsync("pm_katalog", BaumTests.Aufbau);
        var katalog = (IKatalog)v.Plugin;
        var spalten = await katalog.KatalogAsync(v.Kontext, default);
        // The catalog gives the bare type name int for k_id.
        Assert.Contains(new Katalogspalte("pm_katalog", "t", "k_id", "int"), spalten);
        var routinen = await katalog.RoutinenAsync(v.Kontext, default);
        // Order() makes the check independent of the order in which routines come back.
        Assert.Equal(["fu", "pr"], routinen.Select(r => r.Name).Order());
        var fk = Assert.Single(await ((IFremdschluessel)v.Plugin).FremdschluesselAsync(v.Kontext,
            await Server.PfadAsync(v, "Datenbanken", "pm_katalog", "Tabellen", "t"), default));
        // The one-column key points from t.k_id to k.id in the same schema.
        Assert.Equal(("fk_k", "k_id", "pm_katalog", "k", "id"), (fk.Name, fk.Spalten.Single(), fk.Zielschema, fk.Zieltabelle, fk.Zielspalten.Single()));
    }

    [Fact]
    public async Task Abfrageoptionen_und_ihr_Skript()
    {
        await using var v = await Server.OeffneAsync();
        var optionen = (IAbfrageoptionen)v.Plugin;
        Assert.Contains(optionen.Abfrageoptionen(v.Kontext), o => o.Schluessel == "sql_select_limit" && o.Art == Optionsart.Zahl);
        // ISOLATION is given with a space, while the server reports READ-COMMITTED with a hyphen;
        // autocommit is set but not checked.
        var skript = optionen.Skript(v.Kontext, new Dictionary<string, string> { ["sql_select_limit"] = "5", ["ISOLATION"] = "READ COMMITTED", ["autocommit"] = "1" });
        await Server.LaufAsync(v, skript, ohneFehler: true);
        Assert.Equal("5|READ-COMMITTED", await Server.WertAsync(v, "SELECT CONCAT(@@SESSION.sql_select_limit, '|', @@SESSION.tx_isolation)"));
    }

    [Fact]
    public async Task Ausfuehrungsplan()
    {
        await using var v = await Server.OeffneAsync("pm_plan", BaumTests.Aufbau);
        foreach (var art in new[] { Planart.Geschaetzt, Planart.Tatsaechlich })
        {
            var e = new List<Laufereignis>();
            // PlanAsync yields run events; exactly one must be a PlanErmittelt whose root operator
            // is SELECT, for both plan kinds.
            await foreach (var x in Abfragelauf.PlanAsync(v.Plugin, v.Kontext, "SELECT * FROM t JOIN k ON k.id = t.k_id", art, Laufoptionen.Vorgabe, default))
                e.Add(x);
            var plan = Assert.Single(e.OfType<PlanErmittelt>()).Plan;
            Assert.NotNull(plan);
            Assert.Equal("SELECT", plan.Wurzel.Operator);
        }
        // Analysing without running is refused with the reason.
        Assert.Contains("kein Analysieren", ((IAusfuehrungsplan)v.Plugin).PlanGrund(v.Kontext, Planart.Analysieren));
    }

    [Fact]
    public async Task Profiler_starten_lesen_anhalten()
    {
        await using var v = await Server.OeffneAsync();
        var profiler = (IProfiler)v.Plugin;
        Assert.NotEmpty(profiler.Profilerbeschreibung(v.Kontext).Arten);
        // The statement to profile runs on this second connection, not on the one that starts the
        // profiler.
        await using var andere = await Server.OeffneAsync();
        var lauf = await profiler.StarteProfilerAsync(v.Kontext, new Profileroptionen([], "", "", "", null, ""), default);
        try
        {
            // Not awaited yet: the one-second SLEEP keeps the statement running while the loop
            // reads.
            var abfrage = Server.LaufAsync(andere, "SELECT 'profiliert', SLEEP(1)");
            var ereignisse = new List<Profilerereignis>();
            // The sampler sees the statement while it runs and reports it once it is gone.
            for (var i = 0; i < 20 && !ereignisse.Any(e => e.Text?.Contains("profiliert") == true); i++)
            {
                // Up to 20 reads 200 ms apart, about four seconds, stopping once an event text
                // contains the marker.
                await Task.Delay(200);
                ereignisse.AddRange(await lauf.LiesAsync(default));
            }
            await abfrage;
            Assert.Contains(ereignisse, e => e.Text?.Contains("profiliert") == true);
        }
        finally
        {
            // Disposing the run stops the profiler even when an assertion above fails.
            await lauf.DisposeAsync();
        }
    }

    [Fact]
    public async Task Umbenennen()
    {
        await using var v = await Server.OeffneAsync("pm_umbenennen", "CREATE TABLE t (a INT, INDEX ix (a));");
        var u = (IUmbenennen)v.Plugin;
        var spalte = await Server.PfadAsync(v, "Datenbanken", "pm_umbenennen", "Tabellen", "t", "Spalten", "a");
        // A null reason means renaming is allowed for the column.
        Assert.Null(u.UmbenennenGrund(v.Kontext, spalte));
        // The result's AusfuehrbarerText is run, renaming column a to b.
        await Server.LaufAsync(v, (await u.UmbenennenAsync(v.Kontext, spalte, "b", default)).AusfuehrbarerText, ohneFehler: true);
        var index = await Server.PfadAsync(v, "Datenbanken", "pm_umbenennen", "Tabellen", "t", "Indizes", "ix");
        await Server.LaufAsync(v, (await u.UmbenennenAsync(v.Kontext, index, "ix2", default)).AusfuehrbarerText, ohneFehler: true);
        var tabelle = await Server.PfadAsync(v, "Datenbanken", "pm_umbenennen", "Tabellen", "t");
        // Core offers the command through Umbenennung; a database cannot be renamed.
        Assert.True(Umbenennung.Befehl(v.Plugin, v.Kontext, tabelle)!.Aktiv);
        // A non-null reason refuses renaming the database.
        Assert.NotNull(u.UmbenennenGrund(v.Kontext, await Server.PfadAsync(v, "Datenbanken", "pm_umbenennen")));
        await Server.LaufAsync(v, (await u.UmbenennenAsync(v.Kontext, tabelle, "t2", default)).AusfuehrbarerText, ohneFehler: true);
        // The single STATISTICS row must show index ix2 on column b of table t2, so all three
        // renames took effect.
        Assert.Equal("t2.b.ix2", await Server.WertAsync(v, "SELECT CONCAT(TABLE_NAME, '.', COLUMN_NAME, '.', INDEX_NAME) FROM information_schema.STATISTICS WHERE TABLE_SCHEMA = 'pm_umbenennen'"));
        // Renaming to the current name returns the shared Unveraendert instance instead of a
        // script.
        Assert.Same(Umbenennung.Unveraendert, await u.UmbenennenAsync(v.Kontext, await Server.PfadAsync(v, "Datenbanken", "pm_umbenennen", "Tabellen", "t2"), "t2", default));
    }
}
