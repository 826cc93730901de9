/*
 * Opens the PostgreSQL plugin's dialogs on the shared test server of the Server collection and
 * applies them: server settings, database limits, read-only object properties, logins and roles,
 * the table designer and the activity monitor. Most tests read a field, pick a value that differs
 * from it, apply it through s.AnwendenAsync, and then reopen the dialog or query the catalog to
 * see the change took effect. Designer tests change the column grid with Raster, take the script
 * from the plugin and run its AusfuehrbarerText through s.LaufeAsync. Read-only dialogs must give
 * an empty script when unchanged and an ArgumentException on any change.
 */
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql.Tests;

/// <summary>Jede Dialogart geöffnet und angewandt; das Änderungsskript läuft auf dem Server.</summary>
[Collection(nameof(Server))]
public sealed class Dialoge(Server s)
{
    /// <summary>
    /// Single throws when the page or field is missing or appears twice, so a changed dialog layout
    /// fails here rather than yielding a wrong value.
    /// </summary>
    private static string Wert(Dialogmodell m, string seite, string feld) =>
        m.Seiten.Single(x => x.Kennung == seite).Felder.Single(f => f.Kennung == feld).Wert;

    [Fact]
    public async Task ServereigenschaftenAlterSystem()
    {
        var server = await s.KnotenAsync();
        var alt = Wert(await s.Plugin.DialogAsync(s.Kontext, server, Dialogart.Eigenschaften, default), "aendern", "work_mem");
        // Toggling between two values means the new value differs from the current one on every
        // run, so the script always has something to change.
        var neu = alt == "8192" ? "4096" : "8192";
        var skript = await s.AnwendenAsync(s.Kontext, server, Dialogart.Eigenschaften, ("aendern", "work_mem", neu));
        Assert.Contains("ALTER SYSTEM SET work_mem", skript.Text);
        // pg_reload_conf() wirkt erst später; was ALTER SYSTEM geschrieben hat, zeigt pg_file_settings sofort.
        var datei = (await s.LaufeAsync("SELECT setting FROM pg_catalog.pg_file_settings WHERE name = 'work_mem' ORDER BY seqno DESC LIMIT 1;"))
            .OfType<Ergebnismenge>().Single().Zeilen;
        // The query's LIMIT 1 keeps only the entry with the highest seqno, and Assert.Single also
        // requires that such a row exists.
        Assert.Equal(neu, Assert.Single(datei)[0]);
    }

    [Fact]
    public async Task DatenbankeigenschaftenVerbindungsgrenze()
    {
        var db = await s.KnotenAsync("Datenbanken", "wellavik");
        var alt = Wert(await s.Plugin.DialogAsync(s.Kontext, db, Dialogart.Eigenschaften, default), "optionen", "verbindungsgrenze");
        // In PostgreSQL -1 means no connection limit. Toggling against 50 makes every run a real
        // change.
        var neu = alt == "-1" ? "50" : "-1";
        var skript = await s.AnwendenAsync(s.Kontext, db, Dialogart.Eigenschaften, ("optionen", "verbindungsgrenze", neu));
        Assert.Contains("CONNECTION LIMIT " + neu, skript.Text);
        // The dialog is opened again, so the value comes from the server and not from the model
        // just applied.
        Assert.Equal(neu, Wert(await s.Plugin.DialogAsync(s.Kontext, db, Dialogart.Eigenschaften, default), "optionen", "verbindungsgrenze"));
    }

    [Theory]
    [InlineData("Tabelle", "Tabellen", "plug.kunde")]
    [InlineData("Sicht", "Sichten", "plug.kundensicht")]
    [InlineData("Sequenz", "Programmierbarkeit", "Sequenzen", "plug.zaehler")]
    public async Task ObjekteigenschaftenNurLesbar(string art, params string[] pfad)
    {
        // The remaining path parts come from InlineData; the sequence needs two of them.
        var tabelle = await s.KnotenAsync(["Datenbanken", "wellavik", .. pfad]);
        var befehl = s.Plugin.Befehle(s.Kontext, tabelle).Single(b => b.Kennung == "dialog.eigenschaften");
        // The dialog kind is taken from the node's own properties command. The cast fails if that
        // command does not target a dialog.
        var modell = await s.Plugin.DialogAsync(s.Kontext, tabelle, ((DialogZiel)befehl.Ziel).Art, default);
        Assert.Equal(art, Wert(modell, "allgemein", "art"));
        Assert.StartsWith(art, modell.Titel);
        // Applying without a change must give an empty script.
        Assert.True((await s.AnwendenAsync(s.Kontext, tabelle, Dialogart.Eigenschaften)).Leer);
        var fehler = await Assert.ThrowsAsync<ArgumentException>(async () =>
            await s.AnwendenAsync(s.Kontext, tabelle, Dialogart.Eigenschaften, ("allgemein", "besitzer", "plug_leser")));
        Assert.Contains("nur lesbar", fehler.Message);
    }

    [Fact]
    public async Task NeueAnmeldungUndRolleneigenschaften()
    {
        // Each tuple is page, field and value, so three changes go into one model.
        var skript = await s.AnwendenAsync(s.Kontext, await s.KnotenAsync("Sicherheit", "Anmeldungen"), Dialogart.Neu,
            ("allgemein", "name", "plug_neu"), ("allgemein", "kennwort", "geheim-1"), ("serverrollen", "rolle:plug_leser", "1"));
        Assert.Contains("CREATE ROLE", skript.Text);
        var anmeldung = await s.KnotenAsync("Sicherheit", "Anmeldungen", "plug_neu");
        // Reopening the new login's properties reads its membership back from the server: the
        // plug_leser field must be "1".
        Assert.Equal("1", Wert(await s.Plugin.DialogAsync(s.Kontext, anmeldung, Dialogart.Eigenschaften, default), "serverrollen", "rolle:plug_leser"));

        var rolle = await s.KnotenAsync("Sicherheit", "Rollen", "plug_leser");
        var alt = Wert(await s.Plugin.DialogAsync(s.Kontext, rolle, Dialogart.Eigenschaften, default), "allgemein", "erben");
        var neu = alt == "1" ? "0" : "1";
        // "INHERIT" also matches "NOINHERIT", so the check holds whichever way the toggle goes.
        Assert.Contains("INHERIT", (await s.AnwendenAsync(s.Kontext, rolle, Dialogart.Eigenschaften, ("allgemein", "erben", neu))).Text);
        Assert.Equal(neu, Wert(await s.Plugin.DialogAsync(s.Kontext, rolle, Dialogart.Eigenschaften, default), "allgemein", "erben"));
    }

    [Fact]
    public async Task TabellendesignerNeuUndEntwerfen()
    {
        var kontext = s.Kontext;
        Assert.True(kontext.Faehigkeiten.Hat(Faehigkeit.Tabellendesigner));
        var ordner = await s.KnotenAsync("Datenbanken", "wellavik", "Tabellen");
        var neu = await s.Plugin.DialogAsync(kontext, ordner, Dialogart.Neu, default);
        // Cells are read by position: 0 is the name and 1 the type. Cell 4 holds "ALWAYS", the
        // same cell that turns id into an identity column in TabellendesignerBehaeltWerte.
        neu = Raster(Server.Setze(Server.Setze(neu, "tabelle", "schema", "public"), "tabelle", "name", "plug_neu"),
            "spalten", "spalten", [["nr", "integer", "0", null, "ALWAYS", null, null], ["text", "text", "1", "'x'", null, null, null]]);
        neu = Raster(Server.Setze(neu, "primaerschluessel", "name", "plug_neu_pk"), "primaerschluessel", "spalten", [["nr"]]);
        var skript = await s.Plugin.AnwendenAsync(kontext, neu, default);
        Assert.Contains("CREATE TABLE \"public\".\"plug_neu\"", skript.Text);
        // The designer script is run here explicitly, through its executable text.
        await s.LaufeAsync(skript.AusfuehrbarerText);

        var tabelle = await s.KnotenAsync("Datenbanken", "wellavik", "Tabellen", "public.plug_neu");
        var entwurf = await s.Plugin.DialogAsync(kontext, tabelle, Dialogart.Entwerfen, default);
        // The column grid is the first field of the first page. Its rows are kept, and one row is
        // appended below.
        var spalten = entwurf.Seiten[0].Felder[0];
        entwurf = Raster(entwurf, "spalten", "spalten", [.. spalten.Rasterzeilen!, ["neu", "bigint", "1", null, null, null, null]]);
        skript = await s.Plugin.AnwendenAsync(kontext, entwurf, default);
        Assert.Contains("ADD COLUMN", skript.Text);
        await s.LaufeAsync(skript.AusfuehrbarerText);
        // nr, text and the added neu make three columns.
        Assert.Equal(3, (await s.LaufeAsync("SELECT * FROM public.plug_neu;")).OfType<Ergebnismenge>().Single().Spalten.Count);

        // Neuaufbau (neue Reihenfolge) einer Tabelle mit serial-Spalte, die nicht dem Ausführenden gehört.
        await s.LaufeAsync("ALTER TABLE public.plug_neu ADD COLUMN lfd serial;\nALTER TABLE public.plug_neu OWNER TO plug_leser;");
        entwurf = await s.Plugin.DialogAsync(kontext, tabelle, Dialogart.Entwerfen, default);
        // Reversing the rows changes the column order, which ALTER TABLE cannot do in PostgreSQL,
        // so the script must rebuild the table.
        entwurf = Raster(entwurf, "spalten", "spalten", [.. entwurf.Seiten[0].Felder[0].Rasterzeilen!.Reverse()]);
        skript = await s.Plugin.AnwendenAsync(kontext, entwurf, default);
        Assert.Contains("DROP TABLE", skript.Text);
        await s.LaufeAsync(skript.AusfuehrbarerText);
    }

    [Fact]
    public async Task TabellendesignerBehaeltWerte()
    {
        // summe is generated, so the rows (1,2,3) and (2,4,5) hold 6 and 20.
        await s.LaufeAsync("DROP TABLE IF EXISTS public.plug_werte;\nCREATE TABLE public.plug_werte (id int PRIMARY KEY, preis int, menge int, summe int GENERATED ALWAYS AS (preis * menge) STORED);\nINSERT INTO public.plug_werte VALUES (1, 2, 3), (2, 4, 5);");
        var tabelle = await s.KnotenAsync("Datenbanken", "wellavik", "Tabellen", "public.plug_werte");
        // Aus id wird eine Identitätsspalte (kleinste Änderung): sie zählt hinter den vorhandenen Werten weiter.
        await EntwerfenAsync(tabelle, "id", 4, "ALWAYS");
        // The new row takes id 3 from the identity, after the existing 1 and 2, and summe is 1*1 =
        // 1.
        await s.LaufeAsync("INSERT INTO public.plug_werte (preis, menge) VALUES (1, 1);");
        // Aus summe wird eine gewöhnliche Spalte (Neuaufbau): sie behält ihre Werte.
        await EntwerfenAsync(tabelle, "summe", 5, null);
        var zeilen = (await s.LaufeAsync("SELECT summe FROM public.plug_werte ORDER BY id;")).OfType<Ergebnismenge>().Single().Zeilen;
        // 6 and 20 show that the rebuild kept the generated values as plain data.
        Assert.Equal([6, 20, 1], zeilen.Select(z => Convert.ToInt32(z[0])));
    }

    /// <summary>Setzt im Entwurf eine Zelle einer Spalte und führt das Änderungsskript aus.</summary>
    private async Task EntwerfenAsync(Knoten tabelle, string spalte, int zelle, string? wert)
    {
        var entwurf = await s.Plugin.DialogAsync(s.Kontext, tabelle, Dialogart.Entwerfen, default);
        // Only the row whose first cell names the column changes, and only at index zelle; every
        // other row and cell is passed on as it was.
        entwurf = Raster(entwurf, "spalten", "spalten",
            [.. entwurf.Seiten[0].Felder[0].Rasterzeilen!.Select(z => z[0] != spalte ? z : [.. z.Select((x, i) => i == zelle ? wert : x)])]);
        // The script is run, so every call leaves the table changed for the next step.
        await s.LaufeAsync((await s.Plugin.AnwendenAsync(s.Kontext, entwurf, default)).AusfuehrbarerText);
    }

    [Fact]
    public async Task AktivitaetsmonitorNurAnzeige()
    {
        var server = await s.KnotenAsync();
        var modell = await s.Plugin.DialogAsync(s.Kontext, server, Dialogart.Aktivitaet, default);
        // The monitor's own-session field must appear in the text of the session list.
        Assert.Contains(Wert(modell, "prozesse", "eigene_sitzung"), Wert(modell, "prozesse", "sitzungen"));
        Assert.True((await s.Plugin.AnwendenAsync(s.Kontext, modell, default)).Leer);
        await Assert.ThrowsAsync<ArgumentException>(async () =>
            await s.Plugin.AnwendenAsync(s.Kontext, Raster(modell, "prozesse", "sitzungen", []), default));
    }

    [Fact]
    public async Task ProzessBeendenAusDemAktivitaetsmonitor()
    {
        // A second connection of its own gives a session that can be terminated without touching
        // s.
        await using var zweite = await Serververbindung.OeffneAsync(s.Plugin, Server.Profil(), Server.Variable("WELLAVIK_PG_PASSWORD"), default);
        await using var befehl = zweite.Verbindung.CreateCommand();
        befehl.CommandText = "SELECT pg_backend_pid()";
        var pid = Convert.ToInt32(await befehl.ExecuteScalarAsync());
        var modell = await s.Plugin.DialogAsync(s.Kontext, await s.KnotenAsync(), Dialogart.Aktivitaet, default);
        // The row whose first cell is that pid; Single fails if the monitor does not list the
        // session.
        var zeile = modell.Seiten[0].Felder.Single(f => f.Kennung == "sitzungen").Rasterzeilen!.Single(z => z[0] == pid.ToString());
        // Der Knoten, den der Manager aus der Zeile des Monitors baut (Sitzung und Anmeldezeit).
        var prozess = Knoten.Prozess(pid, false, zeile[5]);
        var beenden = s.Plugin.Befehle(s.Kontext, prozess).Single(b => b.Kennung == "prozess.beenden");
        // When the command is inactive, Grund becomes the failure message.
        Assert.True(beenden.Aktiv, beenden.Grund);
        var skript = await s.Plugin.SkriptAsync(s.Kontext, prozess, ((SkriptZiel)beenden.Ziel).Art, default);
        Assert.Contains("pg_terminate_backend", skript);
        await s.LaufeAsync(skript);
        // The second connection was terminated, so its next command must throw.
        await Assert.ThrowsAnyAsync<Exception>(async () => await befehl.ExecuteScalarAsync());
        // Die eigene Sitzung beendet der Befehl nicht.
        var eigen = Knoten.Prozess(int.Parse(modell.Seiten[0].Felder[0].Wert), true, zeile[5]);
        Assert.False(s.Plugin.Befehle(s.Kontext, eigen).Single(b => b.Kennung == "prozess.beenden").Aktiv);
    }

    /// <summary>
    /// Replaces only the rows of the named field through MitRasterzeilen; when no page or field
    /// matches, the model comes back with the same content.
    /// </summary>
    private static Dialogmodell Raster(Dialogmodell m, string seite, string feld, IReadOnlyList<IReadOnlyList<string?>> zeilen) => m with
    {
        Seiten = m.Seiten.Select(x => x.Kennung != seite ? x : x with
        {
            Felder = x.Felder.Select(f => f.Kennung == feld ? f.MitRasterzeilen(zeilen) : f).ToList(),
        }).ToList(),
    };
}
