/*
 * Exercises the PostgreSQL plugin's side interfaces against a live server shared through the
 * Server collection fixture: table editing, catalog and routines, query options, execution plans,
 * profiler, renaming, foreign keys and maintenance commands. Each test casts s.Plugin to the
 * interface it checks and passes s.Kontext as the session. s.KnotenAsync finds object-tree nodes
 * by their display path, and s.LaufeAsync runs SQL. Because all tests share one server and its
 * plug schema, tests that change a setting, search_path, a column name or a row put it back
 * afterwards.
 */
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql.Tests;

/// <summary>Die Nebenschnittstellen des Plugins gegen den echten Server.</summary>
[Collection(nameof(Server))]
public sealed class Zugaenge(Server s)
{
    /// <summary>
    /// Finds the plug.auftrag table node by its path in the object tree; the foreign key and
    /// maintenance tests start from it.
    /// </summary>
    private Task<Knoten> Auftrag() => s.KnotenAsync("Datenbanken", "wellavik", "Tabellen", "plug.auftrag");

    [Fact]
    public async Task TabellenbearbeitungSpaltenUndDialekt()
    {
        ITabellenbearbeitung bearbeitung = s.Plugin;
        var tabelle = await s.KnotenAsync("Datenbanken", "wellavik", "Tabellen", "plug.kunde");
        // The test expects id then name, with id marked as key and name as not nullable.
        var spalten = await bearbeitung.SpaltenAsync(s.Kontext, tabelle, default);
        Assert.Equal(["id", "name"], spalten.Select(x => x.Name));
        Assert.True(spalten[0].Schluessel);
        Assert.False(spalten[1].NullZulassen);
        var name = bearbeitung.Tabellenname(tabelle);
        // Schema and table are quoted separately, so Core can place the name directly into the SQL
        // it builds.
        Assert.Equal("\"plug\".\"kunde\"", name);
        // Core baut aus dem Dialekt die Änderungen der Tabellenbearbeitung; sie laufen auf dem Server.
        await s.LaufeAsync(Tabellenbau.Einfuegen(bearbeitung.Dialekt, name, spalten,
            new Dictionary<string, string> { ["id"] = "90", ["name"] = "O'Neil" }) + ";");
        // Aendern takes the key values that locate row 90 apart from the new values. The insert
        // above only succeeds if the dialect escapes the quote in O'Neil.
        await s.LaufeAsync(Tabellenbau.Aendern(bearbeitung.Dialekt, name, spalten,
            new Dictionary<string, string> { ["id"] = "90" }, new Dictionary<string, string> { ["name"] = "Otto" }) + ";");
        var zeilen = (await s.LaufeAsync("SELECT name FROM plug.kunde WHERE id = 90;")).OfType<Ergebnismenge>().Single().Zeilen;
        Assert.Equal("Otto", Assert.Single(zeilen)[0]);
        // Deletes row 90 by its key so plug.kunde is left with its earlier contents.
        await s.LaufeAsync(Tabellenbau.Loeschen(bearbeitung.Dialekt, name, spalten, new Dictionary<string, string> { ["id"] = "90" }) + ";");
    }

    [Fact]
    public async Task KatalogUndRoutinen()
    {
        IKatalog katalog = s.Plugin;
        // Contains compares with Equals, so schema, table, column and type must all match.
        Assert.Contains(new Katalogspalte("plug", "kunde", "name", "text"), await katalog.KatalogAsync(s.Kontext, default));
        // Exactly one routine plug.doppelt must be listed; it returns integer and takes one
        // parameter.
        var doppelt = Assert.Single(await katalog.RoutinenAsync(s.Kontext, default), r => r.Schema == "plug" && r.Name == "doppelt");
        Assert.Equal("integer", doppelt.Rueckgabe);
        Assert.Single(doppelt.Parameter);
    }

    [Fact]
    public async Task AbfrageoptionenUndIhrSkript()
    {
        IAbfrageoptionen optionen = s.Plugin;
        // The isolation level must be offered as a choice (Auswahl) among fixed values.
        Assert.Contains(optionen.Abfrageoptionen(s.Kontext), o => o.Schluessel == "default_transaction_isolation" && o.Art == Optionsart.Auswahl);
        var skript = optionen.Skript(s.Kontext, new Dictionary<string, string>
        {
            ["default_transaction_isolation"] = "serializable",
            ["default_transaction_read_only"] = "1",
        });
        try
        {
            await s.LaufeAsync(skript);
            var zeile = (await s.LaufeAsync("SELECT current_setting('default_transaction_isolation'), current_setting('default_transaction_read_only');"))
                .OfType<Ergebnismenge>().Single().Zeilen[0];
            // current_setting reports the read-only flag, given as "1", as "on".
            Assert.Equal(["serializable", "on"], zeile);
        }
        finally
        {
            // RESET runs in finally so that, even after a failed assertion, later statements
            // through s.LaufeAsync do not run serializable and read-only.
            await s.LaufeAsync("RESET default_transaction_isolation; RESET default_transaction_read_only;");
        }
        // Ein Wert außerhalb der Auswahl wird abgelehnt, bevor SQL entsteht.
        Assert.Throws<ArgumentException>(() => optionen.Skript(s.Kontext, new Dictionary<string, string> { ["default_transaction_isolation"] = "x'; DROP" }));
    }

    [Theory]
    [InlineData(Planart.Geschaetzt)]
    [InlineData(Planart.Tatsaechlich)]
    public async Task Ausfuehrungsplan(Planart art)
    {
        var plaene = new List<PlanErmittelt>();
        // The batch sets search_path first so that the unqualified kunde resolves. Only the SELECT
        // yields a plan, and its statement text comes back without the trailing semicolon.
        await foreach (var e in Abfragelauf.PlanAsync(s.Plugin, s.Kontext, "SET search_path = plug;\nSELECT * FROM kunde WHERE id = 1;", art, Laufoptionen.Vorgabe, default))
            if (e is PlanErmittelt p)
                plaene.Add(p);
        // The SET from the plan batch is undone here so the schema path does not carry over to
        // later statements.
        await s.LaufeAsync("RESET search_path;");
        var plan = Assert.Single(plaene).Plan!;
        Assert.Equal("SELECT * FROM kunde WHERE id = 1", plan.Anweisung);
        Assert.Equal("json", plan.Format);
        var knoten = plan.Wurzel;
        // Following the first child at each level reaches the leaf, which is the scan over kunde.
        while (knoten.Kinder.Count > 0)
            knoten = knoten.Kinder[0];
        Assert.Contains("kunde", knoten.Objekt);
        // Nur der gemessene Plan (EXPLAIN ANALYZE) kennt die tatsächlichen Zeilen.
        Assert.Equal(art == Planart.Tatsaechlich, knoten.ZeilenTatsaechlich is not null);
    }

    [Fact]
    public async Task ProfilerStartenLesenAnhalten()
    {
        IProfiler profiler = s.Plugin;
        // A null reason means the profiler is available on this server.
        Assert.Null(profiler.ProfilerGrund(s.Kontext));
        Assert.Contains(profiler.Profilerbeschreibung(s.Kontext).Arten, a => a.Kennung == "anmeldung");
        var lauf = await profiler.StarteProfilerAsync(s.Kontext, new Profileroptionen([], "", "", "", null, ""), default);
        await using (lauf)
        {
            // This first read takes whatever is already pending, so the next read covers what the
            // new connection causes.
            await lauf.LiesAsync(default);
            // A second connection of its own, opened from the same profile and password, produces
            // the session the profiler should report.
            await using var zweite = await Serververbindung.OeffneAsync(s.Plugin, Server.Profil(), Server.Variable("WELLAVIK_PG_PASSWORD"), default);
            await using var befehl = zweite.Verbindung.CreateCommand();
            befehl.CommandText = "SELECT pg_backend_pid()";
            // The backend pid of that connection is the value the profiler events carry as
            // Sitzung.
            var pid = Convert.ToInt64(await befehl.ExecuteScalarAsync());
            // Eine neue Sitzung meldet sich an; kommt die Verbindung aus dem Pool, zeigt sich ihre neue Abfrage.
            var ereignisse = await lauf.LiesAsync(default);
            Assert.Contains(ereignisse, e => e.Sitzung == pid && e.Ereignis is "anmeldung" or "abfrage_begonnen" or "abfrage_beendet");
        }
    }

    [Fact]
    public async Task UmbenennenUeberCore()
    {
        var spalte = await s.KnotenAsync("Datenbanken", "wellavik", "Tabellen", "plug.auftrag", "Spalten", "betrag");
        // Core's rename command must be active for a column node.
        var befehl = Umbenennung.Befehl(s.Plugin, s.Kontext, spalte);
        Assert.True(befehl is { Aktiv: true });
        var umbenennen = (IUmbenennen)s.Plugin;
        // UmbenennenAsync only builds the script; the test runs its AusfuehrbarerText itself.
        var skript = await umbenennen.UmbenennenAsync(s.Kontext, spalte, "summe", default);
        Assert.Contains("RENAME COLUMN", skript.Text);
        await s.LaufeAsync(skript.AusfuehrbarerText);
        try
        {
            Assert.Contains(await s.Plugin.KinderAsync(s.Kontext, await s.KnotenAsync("Datenbanken", "wellavik", "Tabellen", "plug.auftrag", "Spalten"), default),
                k => k.Anzeigename == "summe");
        }
        finally
        {
            // Renaming back in finally keeps the column betrag for the other tests, even if the
            // check above fails.
            await s.LaufeAsync("ALTER TABLE plug.auftrag RENAME COLUMN summe TO betrag;");
        }
        // Länger als 63 Bytes kennt PostgreSQL keinen Namen.
        await Assert.ThrowsAsync<ArgumentException>(async () => await umbenennen.UmbenennenAsync(s.Kontext, spalte, new string('x', 64), default));
    }

    [Fact]
    public async Task Fremdschluessel()
    {
        // plug.auftrag must have exactly one foreign key, from kunde to plug.kunde(id), named by
        // PostgreSQL's default table_column_fkey pattern.
        var fk = Assert.Single(await ((IFremdschluessel)s.Plugin).FremdschluesselAsync(s.Kontext, await Auftrag(), default));
        Assert.Equal(("auftrag_kunde_fkey", "plug", "kunde"), (fk.Name, fk.Zielschema, fk.Zieltabelle));
        Assert.Equal(["kunde"], fk.Spalten);
        Assert.Equal(["id"], fk.Zielspalten);
    }

    [Fact]
    public async Task WartungsbefehleLaufen()
    {
        string[] db = ["Datenbanken", "wellavik"];
        // Maintenance commands are checked at three levels: the database, the table plug.auftrag
        // and its index auftrag_betrag.
        foreach (var knoten in new[] { await s.KnotenAsync(db), await Auftrag(), await s.KnotenAsync([.. db, "Tabellen", "plug.auftrag", "Indizes", "auftrag_betrag"]) })
        {
            // Only commands whose Kennung starts with "wartung." count, and each level must offer
            // at least one.
            var wartung = s.Plugin.Befehle(s.Kontext, knoten).Where(b => b.Kennung.StartsWith("wartung.")).ToList();
            Assert.NotEmpty(wartung);
            foreach (var befehl in wartung)
            {
                // Each command must be active, with its Grund as the failure text. Its Ziel is an
                // AbfrageZiel whose SQL must run on the server without error.
                Assert.True(befehl.Aktiv, befehl.Grund);
                await s.LaufeAsync(((AbfrageZiel)befehl.Ziel).Text);
            }
        }
    }
}
