/*
 * Tests the MySQL plugin's dialogs against the MariaDB test server: server variables, database
 * collation, the table designer, dependency hints and users and roles. Each test opens a dialog
 * model for a path of display names and changes fields with Setze, which returns copies built with
 * `with`. The plugin then turns the model into a change script. AnwendenAsync runs that script
 * through the core query run and fails on any error message. Results are checked by reading
 * information_schema or the mysql system tables with Server.WertAsync.
 */
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql.Tests;

public class DialogeTests
{
    /// <summary>Setzt ein Feld des Modells, wie der Client es ändert; ein Raster bekommt seine Zeilen.</summary>
    private static Dialogmodell Setze(Dialogmodell m, string seite, string feld, string? wert = null, string?[][]? zeilen = null)
        => m with
        {
            Seiten = m.Seiten.Select(s => s.Kennung != seite ? s : s with
            {
                Felder = s.Felder.Select(f => f.Kennung != feld ? f : zeilen is null ? f with { Wert = wert! }
                    : f with { Rasterzeilen = zeilen, Wert = Dialogfeld.RasterText(zeilen) }).ToArray(),
            }).ToArray(),
        };

    /// <summary>
    /// An empty path gives no names, so Server.PfadAsync stops at the first root node, the server
    /// itself. Otherwise the path is split on '/', so "Datenbanken/x/Tabellen" walks down three
    /// levels.
    /// </summary>
    private static async Task<Dialogmodell> OeffneAsync(Serververbindung v, string pfad, Dialogart art)
        => await v.Plugin.DialogAsync(v.Kontext, await Server.PfadAsync(v, pfad.Length == 0 ? [] : pfad.Split('/')), art, default);

    /// <summary>Wendet das Modell an und lässt das Änderungsskript über den Abfragelauf laufen.</summary>
    private static async Task<Aenderungsskript> AnwendenAsync(Serververbindung v, Dialogmodell m)
    {
        var skript = await v.Plugin.AnwendenAsync(v.Kontext, m, default);
        // Error messages are collected rather than thrown, so every failing statement of the
        // script is reported.
        var fehler = new List<string>();
        await foreach (var e in Abfragelauf.AusfuehrenAsync(v.Plugin, v.Kontext, skript, Laufoptionen.Vorgabe, default))
            if (e is Meldungsereignis { Meldung.IstFehler: true } f) fehler.Add(f.Meldung.Text);
        // When it fails, Assert.Empty shows the collected texts, which names the failing
        // statements in the test output.
        Assert.Empty(fehler);
        // The script is returned so callers can check its text as well, as Servereigenschaften and
        // the designer test do.
        return skript;
    }

    [Fact]
    public async Task Servereigenschaften()
    {
        // With no database name the connection goes to the server node, whose properties dialog
        // holds the global variables.
        await using var v = await Server.OeffneAsync();
        var m = await OeffneAsync(v, "", Dialogart.Eigenschaften);
        // This reads from m, the model as first opened. Setze returns copies, so these stay the
        // values from before the change and are used for the restore in finally.
        string Alt(string feld) => m.Seiten.Single(s => s.Kennung == "aendern").Felder.Single(f => f.Kennung == feld).Wert!;
        try
        {
            // Both fields change in one model, so a single script sets both globals.
            var skript = await AnwendenAsync(v, Setze(Setze(m, "aendern", "max_connections", "163"), "aendern", "long_query_time", "2.5"));
            Assert.Contains("SET GLOBAL", skript.Text);
            // The server shows long_query_time with six decimals, so 2.5 reads back as 2.500000.
            Assert.Equal("163|2.500000", await Server.WertAsync(v, "SELECT CONCAT(@@GLOBAL.max_connections, '|', @@GLOBAL.long_query_time)"));
        }
        finally
        {
            // SET GLOBAL outlives this connection, so the old values are written back even when an
            // assertion above failed.
            await Server.LaufAsync(v, $"SET GLOBAL max_connections = {Alt("max_connections")};\nSET GLOBAL long_query_time = {Alt("long_query_time")};");
        }
    }

    [Fact]
    public async Task Datenbank_Tabelle_Sicht_Aktivitaet()
    {
        await using var v = await Server.OeffneAsync("pm_dialog_db", BaumTests.Aufbau);
        var m = await OeffneAsync(v, "Datenbanken/pm_dialog_db", Dialogart.Eigenschaften);
        // The database was just dropped and created again, so each run changes the collation of a
        // fresh database.
        await AnwendenAsync(v, Setze(m, "allgemein", "kollation", "latin1_bin"));
        Assert.Equal("latin1_bin", await Server.WertAsync(v, "SELECT DEFAULT_COLLATION_NAME FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = 'pm_dialog_db'"));
        // Table, view and activity dialogs only show: unchanged they give an empty script, a changed
        // value is refused.
        foreach (var (pfad, art) in new[] { ("Datenbanken/pm_dialog_db/Tabellen/t", Dialogart.Eigenschaften),
                     ("Datenbanken/pm_dialog_db/Sichten/sv", Dialogart.Eigenschaften), ("", Dialogart.Aktivitaet) })
        {
            // An empty path with Dialogart.Aktivitaet opens the activity dialog of the server
            // node.
            m = await OeffneAsync(v, pfad, art);
            Assert.Equal("", (await v.Plugin.AnwendenAsync(v.Kontext, m, default)).Text);
            var seite = m.Seiten[0];
            // The first field of the first page gets "anders", and the plugin must refuse it with
            // an ArgumentException instead of building a script.
            await Assert.ThrowsAsync<ArgumentException>(async () =>
                await v.Plugin.AnwendenAsync(v.Kontext, Setze(m, seite.Kennung, seite.Felder[0].Kennung, "anders"), default));
        }
    }

    [Fact]
    public async Task Designer_neu_und_entwerfen()
    {
        await using var v = await Server.OeffneAsync("pm_designer", "CREATE TABLE k (id INT PRIMARY KEY);");
        var m = await OeffneAsync(v, "Datenbanken/pm_designer/Tabellen", Dialogart.Neu);
        m = Setze(m, "tabelle", "name", "neu");
        // Raster cells are read by position. The checks below show cell 0 as the column name, cell
        // 1 as the type and cell 5 as the comment.
        m = Setze(m, "spalten", "spalten", zeilen: [["id", "int", "0", null, "1", null, ""], ["text", "varchar(20)", "1", null, "0", "Notiz", ""]]);
        // The key page lists the key columns by name, one row per column.
        m = Setze(m, "primaerschluessel", "spalten", zeilen: [["id"]]);
        await AnwendenAsync(v, m);
        Assert.Equal("Notiz", await Server.WertAsync(v, "SELECT COLUMN_COMMENT FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = 'pm_designer' AND TABLE_NAME = 'neu' AND COLUMN_NAME = 'text'"));

        m = await OeffneAsync(v, "Datenbanken/pm_designer/Tabellen/k", Dialogart.Entwerfen);
        // The whole column list is replaced: id is kept and b is new, so the script must contain
        // an ADD COLUMN for b.
        m = Setze(m, "spalten", "spalten", zeilen: [["id", "int(11)", "0", null, "0", null, "1"], ["b", "varchar(5)", "1", null, "0", null, ""]]);
        var skript = await AnwendenAsync(v, m);
        Assert.Contains("ADD COLUMN `b`", skript.Text);
        Assert.Equal("varchar(5)", await Server.WertAsync(v, "SELECT COLUMN_TYPE FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = 'pm_designer' AND TABLE_NAME = 'k' AND COLUMN_NAME = 'b'"));
    }

    [Fact]
    public async Task Designer_nennt_Abhaengige_einer_umbenannten_Spalte()
    {
        await using var v = await Server.OeffneAsync("pm_abhaengig",
            "CREATE TABLE k (id INT PRIMARY KEY, x INT, INDEX ix_x (x));\nCREATE TABLE r (kid INT, CONSTRAINT fk_r FOREIGN KEY (kid) REFERENCES k (id));\nCREATE VIEW kv AS SELECT id FROM k;\nCREATE VIEW kn AS SELECT 1 AS idx FROM k;");
        var m = await OeffneAsync(v, "Datenbanken/pm_abhaengig/Tabellen/k", Dialogart.Entwerfen);
        // The list holds only ident, so compared with table k, id is replaced and x is gone. Both
        // count as changed columns.
        m = Setze(m, "spalten", "spalten", zeilen: [["ident", "int(11)", "0", null, "0", null, "1"]]);
        m = Setze(m, "primaerschluessel", "spalten", zeilen: [["ident"]]);
        // Only the hints are read; the script is not run, so table k keeps its columns.
        var hinweise = (await v.Plugin.AnwendenAsync(v.Kontext, m, default)).Hinweise;
        Assert.Contains(hinweise, h => h.StartsWith("Die Sicht \"kv\""));
        // A view that reads the table but none of its changed columns is no dependant.
        Assert.DoesNotContain(hinweise, h => h.StartsWith("Die Sicht \"kn\""));
        // fk_r references k (id), so it depends on a changed column.
        Assert.Contains(hinweise, h => h.StartsWith("Der Fremdschlüssel \"fk_r\""));
        // ix_x indexes x, which the new column list leaves out.
        Assert.Contains(hinweise, h => h.StartsWith("Der Index \"ix_x\""));
    }

    [Fact]
    public async Task Benutzer_und_Rollen()
    {
        // Users and roles are server-wide rather than inside the test database, so they are
        // dropped first and the CREATE statements can succeed on every run.
        await using var v = await Server.OeffneAsync("pm_dialog_sec",
            "DROP USER IF EXISTS 'pm_d_nutzer'@'%';\nDROP ROLE IF EXISTS pm_d_rolle;\nDROP ROLE IF EXISTS pm_d_rolle2;\nCREATE ROLE pm_d_rolle;\n");
        var m = await OeffneAsync(v, "Sicherheit/Rollen", Dialogart.Neu);
        await AnwendenAsync(v, Setze(m, "allgemein", "name", "pm_d_rolle2"));
        // MariaDB stores roles in mysql.user with is_role = 'Y'.
        Assert.Equal("Y", await Server.WertAsync(v, "SELECT is_role FROM mysql.user WHERE User = 'pm_d_rolle2'"));
        m = await OeffneAsync(v, "Sicherheit/Benutzer", Dialogart.Neu);
        m = Setze(m, "allgemein", "name", "pm_d_nutzer");
        m = Setze(m, "allgemein", "kennwort", "Kennwort-12345!");
        // Each role membership is a field named "rolle:" followed by the role name; "1" selects
        // it.
        m = Setze(m, "serverrollen", "rolle:pm_d_rolle", "1");
        await AnwendenAsync(v, m);
        Assert.Equal(1L, Convert.ToInt64(await Server.WertAsync(v, "SELECT COUNT(*) FROM mysql.roles_mapping WHERE User = 'pm_d_nutzer' AND Role = 'pm_d_rolle'")));
        // The user node's display name is user@host, here with the host %.
        m = await OeffneAsync(v, "Sicherheit/Benutzer/pm_d_nutzer@%", Dialogart.Eigenschaften);
        await AnwendenAsync(v, Setze(m, "allgemein", "verbindungsgrenze", "7"));
        Assert.Equal(7L, Convert.ToInt64(await Server.WertAsync(v, "SELECT max_user_connections FROM mysql.user WHERE User = 'pm_d_nutzer'")));
        m = await OeffneAsync(v, "Sicherheit/Rollen/pm_d_rolle2", Dialogart.Eigenschaften);
        // The existing member rows are read back from the field's text, so appending a row adds
        // pm_d_nutzer without removing anyone.
        var mitglieder = Dialogfeld.RasterAusText(m.Seiten.Single(s => s.Kennung == "mitglieder").Felder.Single(f => f.Kennung == "mitglieder").Wert);
        // A member row holds the user and the host.
        await AnwendenAsync(v, Setze(m, "mitglieder", "mitglieder", zeilen: [.. mitglieder.Select(z => z.ToArray()), ["pm_d_nutzer", "%"]]));
        Assert.Equal(1L, Convert.ToInt64(await Server.WertAsync(v, "SELECT COUNT(*) FROM mysql.roles_mapping WHERE User = 'pm_d_nutzer' AND Role = 'pm_d_rolle2'")));

        // Wer mysql.user nicht lesen darf, sieht die Rollen gesperrt und kann den Dialog doch anwenden.
        await using var eingeschraenkt = await Server.OeffneEingeschraenktAsync();
        m = await OeffneAsync(eingeschraenkt, "Sicherheit/Benutzer", Dialogart.Neu);
        // This user cannot read mysql.user, so the role list comes locked.
        Assert.True(m.Seiten.Single(s => s.Kennung == "serverrollen").Felder.Single(f => f.Kennung == "rollen").Gesperrt);
        // Only the name is set; the locked role field still lets the plugin build a CREATE USER
        // script.
        var skript = await eingeschraenkt.Plugin.AnwendenAsync(eingeschraenkt.Kontext, Setze(m, "allgemein", "name", "pm_d_ohne"), default);
        Assert.Contains("CREATE USER", skript.Text);
    }
}
