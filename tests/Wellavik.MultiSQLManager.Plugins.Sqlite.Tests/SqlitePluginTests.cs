/*
 * Tests the SQLite plugin end to end against a temporary database file with one table, index,
 * trigger and view and two rows, opened through Serververbindung as Core does. The tests run
 * scripts through Abfragelauf, walk the object tree through KinderAsync, resolve commands and
 * generate scripts, then compare events, texts and errors exactly. xUnit makes a new instance for
 * each test, so InitializeAsync and DisposeAsync give every test its own file and connection.
 */
using Microsoft.Data.Sqlite;
using Wellavik.MultiSQLManager.Core;
using Wellavik.MultiSQLManager.Plugins.Sqlite;

namespace Wellavik.MultiSQLManager.Plugins.Sqlite.Tests;

/// <summary>Die Aufgaben des SQLite-Plugins, über Serververbindung und Abfragelauf wie Core es einbindet.</summary>
public sealed class SqlitePluginTests : IAsyncLifetime
{
    /// <summary>
    /// The GUID in the name keeps test instances that run in parallel from sharing one file.
    /// </summary>
    private readonly string _datei = Path.Combine(Path.GetTempPath(), $"wellavik-sqlite-{Guid.NewGuid():N}.db");
    private Serververbindung _v = null!;

    /// <summary>
    /// SQLite has no login, so the profile uses Anmeldeart.Keine and an empty user, and the file
    /// path takes the place of the server.
    /// </summary>
    private static Verbindungsprofil Profil(string datei, Dictionary<string, string>? optionen = null) =>
        new("p", "Test", "sqlite", datei, "", "", Anmeldeart.Keine, optionen ?? new Dictionary<string, string>());

    public async Task InitializeAsync()
    {
        // The braces close this setup connection before the plugin opens its own connection to the
        // finished schema.
        await using (var anlegen = new SqliteConnection("Data Source=" + _datei))
        {
            await anlegen.OpenAsync();
            await using var befehl = anlegen.CreateCommand();
            befehl.CommandText = """
                CREATE TABLE kunde (id INTEGER PRIMARY KEY, name TEXT NOT NULL);
                CREATE INDEX ix_kunde_name ON kunde (name);
                CREATE TRIGGER tr_kunde AFTER INSERT ON kunde BEGIN SELECT 1; END;
                CREATE VIEW v_kunde AS SELECT name FROM kunde;
                INSERT INTO kunde (name) VALUES ('Ada'), ('Bea');
                """;
            await befehl.ExecuteNonQueryAsync();
        }
        // The password is null because the profile needs no login.
        _v = await Serververbindung.OeffneAsync(new SqlitePlugin(), Profil(_datei), null, CancellationToken.None);
    }

    public async Task DisposeAsync()
    {
        await _v.DisposeAsync();
        // Pooled connections can keep the file handle after disposal; clearing all pools releases
        // them so File.Delete can remove the file.
        SqliteConnection.ClearAllPools();
        File.Delete(_datei);
    }

    private Task<List<Laufereignis>> LaufAsync(string text) =>
        Abfragelauf.AusfuehrenAsync(_v.Plugin, _v.Kontext, text, Laufoptionen.Vorgabe, CancellationToken.None).ToListAsync().AsTask();

    private static Knoten Tabelle(string name) => new(Knotenart.Tabelle, "tabelle:" + name, name, new Objektname("main", null, name));

    [Fact]
    public void Verbinden_erkennt_SQLite_und_seine_Fassung()
    {
        Assert.Equal("SQLite", _v.Faehigkeiten.Server.Produkt);
        // Fassung must equal the provider's ServerVersion, the SQLite library version, whose major
        // part is 3.
        Assert.Equal(((SqliteConnection)_v.Verbindung).ServerVersion, _v.Faehigkeiten.Server.Fassung);
        Assert.Equal(3, _v.Faehigkeiten.Server.Hauptfassung);
    }

    [Theory]
    [InlineData("/gibt/es/nicht/x.db", null, "unable to open")]
    [InlineData(null, "Password", "Kennwort")]
    [InlineData(null, "Data Source", "Feld Server")]
    public async Task Falsche_Datei_oder_Optionen_werden_als_Verbindungsfehler_gemeldet(string? datei, string? schluessel, string teil)
    {
        // The three cases are a path in a missing directory, which SQLite itself rejects with
        // "unable to open", and a Password option and a Data Source option, which are refused with
        // messages containing "Kennwort" and "Feld Server".
        var optionen = schluessel is null ? null : new Dictionary<string, string> { [schluessel] = "anders.db" };
        var fehler = await Assert.ThrowsAsync<Verbindungsfehler>(async () =>
            await Serververbindung.OeffneAsync(new SqlitePlugin(), Profil(datei ?? _datei, optionen), null, CancellationToken.None));
        Assert.Contains(teil, fehler.Message);
    }

    [Fact]
    public async Task Scheitert_das_Erkennen_ist_die_Verbindung_wieder_geschlossen()
    {
        // Eine Datei, die keine Datenbank ist, lässt sich öffnen; erst die Abfrage des Erkennens scheitert.
        var datei = Path.GetTempFileName();
        File.WriteAllText(datei, new string('x', 4096));
        // Pooling is switched off because a pool may hold the descriptor open by design, which
        // would defeat the descriptor check below.
        var fehler = await Assert.ThrowsAsync<Verbindungsfehler>(async () =>
            await Serververbindung.OeffneAsync(new SqlitePlugin(), Profil(datei, new() { ["Pooling"] = "False" }), null, CancellationToken.None));
        Assert.Contains("not a database", fehler.Message);
        // Ohne Pool hielte eine nicht geschlossene Verbindung die Datei offen (/proc/self/fd).
        Assert.DoesNotContain(new DirectoryInfo("/proc/self/fd").GetFileSystemInfos(), f => f.LinkTarget == datei);
        File.Delete(datei);
    }

    [Fact]
    public async Task Verwaltung_begrenzt_die_Zahl_der_Verbindungen()
    {
        // Registering the same plugin a second time throws InvalidOperationException.
        var register = new PluginRegister();
        register.Registriere(new SqlitePlugin());
        Assert.Throws<InvalidOperationException>(() => register.Registriere(new SqlitePlugin()));
        // hoechstens: 1 allows one open connection, so the second VerbindeAsync fails and its
        // message carries the count.
        await using var verwaltung = new Verbindungsverwaltung(register, hoechstens: 1);
        var offen = await verwaltung.VerbindeAsync(Profil(_datei), null, CancellationToken.None);
        var fehler = await Assert.ThrowsAsync<Verbindungsfehler>(async () => await verwaltung.VerbindeAsync(Profil(_datei), null, CancellationToken.None));
        Assert.Equal("Es sind schon 1 Verbindungen offen.", fehler.Message);
        // TrenneAsync returns true for a known identifier and closes the underlying connection.
        // Afterwards SperreAsync on that identifier fails, and the next connection is called v2,
        // so an identifier is not handed out again.
        Assert.True(await verwaltung.TrenneAsync(offen.Kennung));
        Assert.Equal(System.Data.ConnectionState.Closed, offen.Verbindung.Verbindung.State);
        await Assert.ThrowsAsync<Verbindungsfehler>(async () => await verwaltung.SperreAsync(offen.Kennung, CancellationToken.None));
        // Nach dem Trennen ist der Platz wieder frei.
        Assert.Equal("v2", (await verwaltung.VerbindeAsync(Profil(_datei), null, CancellationToken.None)).Kennung);
    }

    [Fact]
    public async Task Lauf_kuerzt_auf_die_Grenzen_und_haelt_nach_einem_Fehler_an()
    {
        // As the assertions show, these options keep one row, cut values to four characters and
        // stop after an error. 'abcdef' becomes "abcd…", and blob 0102030405 becomes "0x01…". The
        // table has 2 rows, so ZeilenGesamt is 2 and Abgeschnitten is true.
        var ereignisse = await Abfragelauf.AusfuehrenAsync(_v.Plugin, _v.Kontext,
            "SELECT 'abcdef', x'0102030405' FROM kunde;\nSELECT * FROM fehlt;\nSELECT 1;", new Laufoptionen(1, 4, false, null, 10), CancellationToken.None).ToListAsync();
        var menge = Assert.Single(ereignisse.OfType<Ergebnismenge>());
        Assert.Equal((1, 2L, true), (menge.Zeilen.Count, menge.ZeilenGesamt, menge.Abgeschnitten));
        Assert.Equal(["abcd…", "0x01…"], menge.Zeilen[0]);
        // Ohne Weiterlaufen nach einem Fehler endet der Lauf mit dem zweiten Stapel.
        Assert.Equal(2, ereignisse.OfType<StapelBegonnen>().Count());
        Assert.Equal(1, Assert.IsType<LaufBeendet>(ereignisse[^1]).Fehler);
    }

    [Fact]
    public async Task Skript_mit_mehreren_Anweisungen_liefert_jede_Ergebnismenge()
    {
        // The three statements run as three batches. The UPDATE yields one ZeilenBetroffen of 2
        // rows, and each SELECT yields one result set; count(*) comes back as long 2.
        var ereignisse = await LaufAsync("UPDATE kunde SET name = name || '!';\nSELECT name FROM kunde ORDER BY id;\nSELECT count(*) AS n FROM kunde;");
        var mengen = ereignisse.OfType<Ergebnismenge>().ToList();
        Assert.Equal(2, mengen.Count);
        Assert.Equal(["Ada!", "Bea!"], mengen[0].Zeilen.Select(z => (string)z[0]!));
        Assert.Equal(2L, mengen[1].Zeilen[0][0]);
        Assert.Equal(2, Assert.Single(ereignisse.OfType<ZeilenBetroffen>()).Anzahl);
        Assert.Equal(0, Assert.IsType<LaufBeendet>(ereignisse[^1]).Fehler);

        // A trigger body's semicolons end no statement; an error points at its statement's line.
        var fehlgeschlagen = await LaufAsync("CREATE TRIGGER t2 AFTER DELETE ON kunde BEGIN SELECT ';'; SELECT 2; END;\n\n  SELECT * FROM fehlt; SELECT 3");
        Assert.Equal([1, 3, 3], fehlgeschlagen.OfType<StapelBegonnen>().Select(s => s.Startzeile));
        var meldung = Assert.Single(fehlgeschlagen.OfType<Meldungsereignis>());
        Assert.True(meldung.Meldung.IstFehler);
        Assert.Equal(3, meldung.ZeileImSkript);
        Assert.Equal(1, Assert.IsType<LaufBeendet>(fehlgeschlagen[^1]).Fehler);
    }

    [Fact]
    public async Task Baum_zeigt_Tabellen_Sichten_Spalten_Indizes_und_Trigger()
    {
        // Passing null asks for the root, and each returned node is fed back in to get its
        // children.
        async Task<IReadOnlyList<Knoten>> Kinder(Knoten? k) => await _v.Plugin.KinderAsync(_v.Kontext, k, CancellationToken.None);
        var wurzel = await Kinder(null);
        // The root holds only the table and view folders, in that order. A view gets column and
        // trigger folders but no index folder.
        Assert.Equal([Knotenart.Tabellenordner, Knotenart.Sichtenordner], wurzel.Select(k => k.Art));
        var tabelle = Assert.Single(await Kinder(wurzel[0]));
        Assert.Equal("kunde", tabelle.Anzeigename);
        var ordner = await Kinder(tabelle);
        Assert.Equal([Knotenart.Spaltenordner, Knotenart.Indexordner, Knotenart.Triggerordner], ordner.Select(k => k.Art));
        // Each column node carries its name as Anzeigename and its declared type as Untertitel.
        Assert.Equal(["id INTEGER", "name TEXT"], (await Kinder(ordner[0])).Select(k => k.Anzeigename + " " + k.Untertitel));
        Assert.Equal("ix_kunde_name", Assert.Single(await Kinder(ordner[1])).Anzeigename);
        Assert.Equal("tr_kunde", Assert.Single(await Kinder(ordner[2])).Anzeigename);
        var sicht = Assert.Single(await Kinder(wurzel[1]));
        Assert.Equal([Knotenart.Spaltenordner, Knotenart.Triggerordner], (await Kinder(sicht)).Select(k => k.Art));
    }

    [Fact]
    public async Task Befehle_einer_Tabelle_fuehren_zu_ausfuehrbaren_ersten_Zeilen()
    {
        var befehle = _v.Plugin.Befehle(_v.Kontext, Tabelle("kunde"));
        Assert.Equal(["abfrage.top1000", "skript.erstellen", "skript.loeschen", "skript.loeschenunderstellen",
            "skript.auswaehlen", "skript.einfuegen", "skript.aktualisieren", "skript.entfernen", "aktualisieren"], befehle.Select(b => b.Kennung));
        // LoeseAufAsync turns the first command, abfrage.top1000, into SQL that runs and returns
        // both rows.
        var text = await Befehlsausfuehrung.LoeseAufAsync(_v.Plugin, _v.Kontext, Tabelle("kunde"), befehle[0], CancellationToken.None);
        Assert.Equal(2, Assert.Single((await LaufAsync(text)).OfType<Ergebnismenge>()).Zeilen.Count);
        Assert.DoesNotContain(_v.Plugin.Befehle(_v.Kontext, new Knoten(Knotenart.Sicht, "s", "v_kunde", new Objektname("main", null, "v_kunde"))),
            b => b.Kennung == "skript.aendern");
    }

    /// <summary>
    /// Erstellen returns the stored CREATE text exactly as written in InitializeAsync. Drop forms
    /// quote the name and add IF EXISTS. Placeholders such as &lt;id, INTEGER,&gt; carry a column's
    /// name and type for the user to fill in.
    /// </summary>
    [Theory]
    [InlineData(Knotenart.Tabelle, "kunde", Skriptart.Erstellen, "CREATE TABLE kunde (id INTEGER PRIMARY KEY, name TEXT NOT NULL);\n")]
    [InlineData(Knotenart.Tabelle, "kunde", Skriptart.Loeschen, "DROP TABLE IF EXISTS \"kunde\";\n")]
    [InlineData(Knotenart.Index, "ix_kunde_name", Skriptart.LoeschenUndErstellen, "DROP INDEX IF EXISTS \"ix_kunde_name\";\nCREATE INDEX ix_kunde_name ON kunde (name);\n")]
    [InlineData(Knotenart.Tabelle, "kunde", Skriptart.Auswaehlen, "SELECT \"id\"\n      ,\"name\"\n  FROM \"kunde\";\n")]
    [InlineData(Knotenart.Sicht, "v_kunde", Skriptart.ErsteZeilen, "SELECT \"name\"\n  FROM \"v_kunde\"\n LIMIT 1000;\n")]
    [InlineData(Knotenart.Tabelle, "kunde", Skriptart.Einfuegen, "INSERT INTO \"kunde\"\n           (\"id\"\n           ,\"name\")\n     VALUES\n           (<id, INTEGER,>\n           ,<name, TEXT,>);\n")]
    [InlineData(Knotenart.Tabelle, "kunde", Skriptart.Aktualisieren, "UPDATE \"kunde\"\n   SET \"id\" = <id, INTEGER,>\n      ,\"name\" = <name, TEXT,>\n WHERE <Suchbedingungen,,>;\n")]
    [InlineData(Knotenart.Tabelle, "kunde", Skriptart.Entfernen, "DELETE FROM \"kunde\"\n      WHERE <Suchbedingungen,,>;\n")]
    public async Task Jede_Skriptart_ergibt_ihren_Text(Knotenart art, string name, Skriptart skript, string erwartet)
    {
        // Key and display name are both the object name, in schema main.
        var knoten = new Knoten(art, name, name, new Objektname("main", null, name));
        Assert.Equal(erwartet, await _v.Plugin.SkriptAsync(_v.Kontext, knoten, skript, CancellationToken.None));
    }

    [Fact]
    public async Task Skript_eines_verschwundenen_Objekts_und_ein_Dialog_sind_Fehler()
    {
        // A table missing from the database makes Erstellen throw instead of returning empty text.
        await Assert.ThrowsAsync<InvalidOperationException>(async () =>
            await _v.Plugin.SkriptAsync(_v.Kontext, Tabelle("fehlt"), Skriptart.Erstellen, CancellationToken.None));
        var fehler = await Assert.ThrowsAsync<NotSupportedException>(async () =>
            await _v.Plugin.DialogAsync(_v.Kontext, Tabelle("kunde"), Dialogart.Eigenschaften, CancellationToken.None));
        Assert.Equal("Das SQLite-Plugin bietet keine Dialoge an.", fehler.Message);
    }
}
