/*
 * Tests the PostgreSQL plugin against a real server through the xunit collection named Server.
 * That class supplies the plugin, the open connection, its context and helpers to walk node paths
 * and run scripts. The tests read a sample database, wellavik, whose schema plug holds tables
 * kunde and auftrag, a view, a procedure, a function, a type and a sequence. They cover capability
 * detection, login failure, batch splitting and messages, the tree, commands and scripts per kind.
 * Because the connection is shared, the one test that leaves a transaction open rolls it back in
 * finally.
 */
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql.Tests;

/// <summary>Die Aufträge des Plugins, so wie Core es anbindet, gegen den echten Server.</summary>
[Collection(nameof(Server))]
public sealed class Auftraege(Server s)
{
    /// <summary>
    /// Display-name path from the server node to kunde; tables are shown with their schema prefix.
    /// </summary>
    private static readonly string[] Kunde = ["Datenbanken", "wellavik", "Tabellen", "plug.kunde"];

    [Fact]
    public void VerbindenUndErkennen()
    {
        var f = s.Verbindung.Faehigkeiten;
        Assert.Equal("PostgreSQL", f.Server.Produkt);
        Assert.True(f.Server.Hauptfassung >= 11);
        // Der Testbenutzer ist Superuser (initdb -U): Prozeduren ab 11 und fremde Sitzungen beenden.
        Assert.True(f.Hat(Faehigkeit.Prozeduren | Faehigkeit.SitzungBeenden | Faehigkeit.Tabellen | Faehigkeit.Anmeldungen));
        Assert.False(f.Hat(Faehigkeit.Verweigern));
        Assert.Contains("DENY", f.Gruende[Faehigkeit.Verweigern]);
    }

    [Fact]
    public async Task FalschesKennwortIstVerbindungsfehler()
    {
        // ThrowsAsync wants exactly Verbindungsfehler, so a driver exception passing through
        // unwrapped fails the test.
        await Assert.ThrowsAsync<Verbindungsfehler>(async () =>
            await Serververbindung.OeffneAsync(s.Plugin, Server.Profil(), "falsch", CancellationToken.None));
    }

    [Fact]
    public async Task SkriptlaufTeiltStapelUndMeldetHinweiseMitZeile()
    {
        var ereignisse = await s.LaufeAsync("VACUUM plug.kunde;\nDO $$BEGIN RAISE NOTICE 'hallo'; END$$;\nSELECT 2;");
        // VACUUM darf in keiner Transaktion laufen und bekommt seinen eigenen Stapel; der Rest ist einer.
        Assert.Equal([1, 2], ereignisse.OfType<StapelBegonnen>().Select(b => b.Startzeile));
        // Only SELECT 2 yields a result set; VACUUM and the DO block give none.
        Assert.Single(ereignisse.OfType<Ergebnismenge>());
        var hinweis = Assert.Single(ereignisse.OfType<Meldungsereignis>(), m => m.Meldung.Text.Contains("hallo"));
        Assert.False(hinweis.Meldung.IstFehler);
        Assert.Equal(2, hinweis.ZeileImSkript);
    }

    [Fact]
    public void StapelBleibtGanzWennDieLesartenDesRueckstrichsAbweichen()
    {
        // Ohne Flucht endet 'a\' am zweiten Hochkomma, mit Flucht nicht: die Grenzen sind unsicher, VACUUM bleibt im einen Stapel.
        Assert.Single(s.Plugin.TeileInStapel("SELECT 'a\\';\nVACUUM;"));
    }

    [Fact]
    public async Task FehlerWirdMeldungMitSqlstateUndOffeneTransaktionWirdGemeldet()
    {
        // After the error the shared connection is left in a failed transaction, hence the
        // ROLLBACK in finally.
        var ereignisse = await s.LaufAsync("BEGIN;\nSELECT 1;\nSELECT * FROM plug.gibtsnicht;");
        try
        {
            var fehler = Assert.Single(ereignisse.OfType<Meldungsereignis>(), m => m.Meldung.IstFehler);
            Assert.Equal("42P01", fehler.Meldung.Sqlstate);
            Assert.Equal(3, fehler.ZeileImSkript);
            // One error in the whole run.
            Assert.Equal(1, ereignisse.OfType<LaufBeendet>().Single().Fehler);
            // Die Zustandsprüfung nach dem Lauf meldet die gescheiterte Transaktion.
            Assert.Contains(ereignisse.OfType<Meldungsereignis>(), m => !m.Meldung.IstFehler && m.Meldung.Text.Contains("25P02"));
        }
        finally
        {
            await s.LaufeAsync("ROLLBACK;");
        }
    }

    [Fact]
    public async Task BaumJederEbene()
    {
        // Single: the root holds exactly one server node.
        var wurzel = (await s.Plugin.KinderAsync(s.Kontext, null, CancellationToken.None)).Single();
        Assert.Equal(Knotenart.Server, wurzel.Art);
        // Resolves the path through the fixture and lists that node's children; an empty path
        // gives the server node's children.
        async Task<IReadOnlyList<Knoten>> Kinder(params string[] pfad) =>
            await s.Plugin.KinderAsync(s.Kontext, await s.KnotenAsync(pfad), CancellationToken.None);
        string[] db = ["Datenbanken", "wellavik"];
        string[] schema = [.. db, "Schemas", "plug"];
        Assert.Equal([Knotenart.Datenbankordner, Knotenart.Sicherheitsordner], (await Kinder()).Select(k => k.Art));
        Assert.Contains(await Kinder("Datenbanken"), k => k.Art == Knotenart.Datenbank && k.Anzeigename == "wellavik");
        // System databases sit in their own subfolder under Datenbanken.
        Assert.Contains(await Kinder("Datenbanken", "Systemdatenbanken"), k => k.Anzeigename == "postgres");
        // Objects are reachable both from the database's own folders, as the Kunde path and the
        // system tables show, and from each schema under Schemas.
        Assert.Equal([Knotenart.Tabellenordner, Knotenart.Sichtenordner, Knotenart.Programmierbarkeitsordner, Knotenart.Schemaordner],
            (await Kinder(db)).Select(k => k.Art));
        Assert.Contains(await Kinder([.. db, "Schemas"]), k => k.Art == Knotenart.Schema && k.Anzeigename == "plug");
        // Equal, so the order auftrag before kunde is fixed.
        Assert.Equal(["plug.auftrag", "plug.kunde"], (await Kinder([.. schema, "Tabellen"])).Select(k => k.Anzeigename));
        Assert.Contains(await Kinder([.. db, "Tabellen", "Systemtabellen"]), k => k.Anzeigename == "pg_catalog.pg_class");
        Assert.Equal(["plug.kundensicht"], (await Kinder([.. schema, "Sichten"])).Select(k => k.Anzeigename));
        Assert.Equal(["plug.nichts()"], (await Kinder([.. schema, "Prozeduren"])).Select(k => k.Anzeigename));
        // Function and procedure names include the parameter list, which the paths in the theories
        // below must repeat exactly.
        Assert.Contains(await Kinder([.. schema, "Funktionen"]), k => k.Art == Knotenart.Funktion && k.Anzeigename == "plug.doppelt(x integer)");
        Assert.Equal(["plug.farbe"], (await Kinder([.. schema, "Typen"])).Select(k => k.Anzeigename));
        Assert.Contains(await Kinder([.. schema, "Sequenzen"]), k => k.Art == Knotenart.Sequenz && k.Anzeigename == "plug.zaehler");
        string[] kunde = [.. schema, "Tabellen", "plug.kunde"];
        Assert.Equal([Knotenart.Spaltenordner, Knotenart.Schluesselordner, Knotenart.Einschraenkungsordner, Knotenart.Triggerordner, Knotenart.Indexordner],
            (await Kinder(kunde)).Select(k => k.Art));
        var spalte = (await Kinder([.. kunde, "Spalten"]))[0];
        // Untertitel packs key, type and nullability in brackets.
        Assert.Equal((Knotenart.Spalte, "id", "(PK, integer, not null)"), (spalte.Art, spalte.Anzeigename, spalte.Untertitel));
        // The column's object names its table without schema.
        Assert.Equal("kunde", spalte.Objekt!.Eltern);
        Assert.Equal([(Knotenart.Schluessel, "kunde_pkey")], (await Kinder([.. kunde, "Schlüssel"])).Select(k => (k.Art, k.Anzeigename)));
        Assert.Equal([(Knotenart.Einschraenkung, "kunde_name_check")], (await Kinder([.. kunde, "Einschränkungen"])).Select(k => (k.Art, k.Anzeigename)));
        Assert.Equal([(Knotenart.Trigger, "kunde_trg")], (await Kinder([.. kunde, "Trigger"])).Select(k => (k.Art, k.Anzeigename)));
        // kunde_pkey is listed both as a key and as an index.
        Assert.Equal([(Knotenart.Index, "kunde_pkey")], (await Kinder([.. kunde, "Indizes"])).Select(k => (k.Art, k.Anzeigename)));
        Assert.Contains(await Kinder("Sicherheit", "Anmeldungen"), k => k.Art == Knotenart.Anmeldung && k.Anzeigename == "plug_anmeldung");
        Assert.Contains(await Kinder("Sicherheit", "Rollen"), k => k.Art == Knotenart.Rolle && k.Anzeigename == "plug_leser");
    }

    [Fact]
    public async Task BefehleEinesKnotens()
    {
        var tabelle = await s.KnotenAsync(Kunde);
        var befehle = s.Plugin.Befehle(s.Kontext, tabelle);
        var top = Assert.Single(befehle, b => b.Kennung == "abfrage.top1000");
        // The command's target is compared by equality with a freshly built SkriptAbfrageZiel for
        // the first-rows script.
        Assert.Equal(new SkriptAbfrageZiel(Skriptart.ErsteZeilen, true), top.Ziel);
        Assert.Equal(new SkriptAbfrageZiel(Skriptart.ZeilenBearbeiten, true), befehle.Single(b => b.Kennung == "abfrage.bearbeiten200").Ziel);
        Assert.Contains(befehle, b => b.Ziel is SkriptZiel { Art: Skriptart.Einfuegen } && b.Aktiv);
        // The last command in the list must be the refresh.
        Assert.IsType<AktualisierenZiel>(befehle[^1].Ziel);
        // Sichern braucht pg_dump: der Befehl steht da, aber gesperrt mit dem Grund der Erkennung.
        var sichern = s.Plugin.Befehle(s.Kontext, await s.KnotenAsync("Datenbanken", "wellavik")).Single(b => b.Kennung == "dialog.sichern");
        Assert.False(sichern.Aktiv);
        Assert.Contains("pg_dump", sichern.Grund);
    }

    [Theory]
    [InlineData(Skriptart.ErsteZeilen, "LIMIT 1000")]
    [InlineData(Skriptart.ZeilenBearbeiten, "LIMIT 200")]
    [InlineData(Skriptart.Auswaehlen, "SELECT")]
    [InlineData(Skriptart.Erstellen, "CREATE TABLE")]
    [InlineData(Skriptart.Loeschen, "DROP TABLE")]
    [InlineData(Skriptart.Einfuegen, "INSERT INTO")]
    [InlineData(Skriptart.Aktualisieren, "UPDATE")]
    [InlineData(Skriptart.Entfernen, "DELETE FROM")]
    public async Task SkriptJeArtEinerTabelle(Skriptart art, string erwartet)
    {
        var skript = await s.Plugin.SkriptAsync(s.Kontext, await s.KnotenAsync(Kunde), art, CancellationToken.None);
        Assert.Contains(erwartet, skript);
        // Only the reading kinds are run; each must return the two rows of kunde.
        if (art is Skriptart.ErsteZeilen or Skriptart.ZeilenBearbeiten or Skriptart.Auswaehlen)
            Assert.Equal(2, (await s.LaufeAsync(skript)).OfType<Ergebnismenge>().Single().Zeilen.Count);
    }

    [Theory]
    [InlineData(new[] { "Sichten", "plug.kundensicht" }, Skriptart.LoeschenUndErstellen)]
    [InlineData(new[] { "Sichten", "plug.kundensicht" }, Skriptart.Aendern)]
    [InlineData(new[] { "Programmierbarkeit", "Funktionen", "plug.doppelt(x integer)" }, Skriptart.LoeschenUndErstellen)]
    [InlineData(new[] { "Programmierbarkeit", "Prozeduren", "plug.nichts()" }, Skriptart.Aendern)]
    [InlineData(new[] { "Programmierbarkeit", "Sequenzen", "plug.zaehler" }, Skriptart.LoeschenUndErstellen)]
    [InlineData(new[] { "Programmierbarkeit", "Typen", "plug.farbe" }, Skriptart.LoeschenUndErstellen)]
    [InlineData(new[] { "Tabellen", "plug.auftrag", "Indizes", "auftrag_betrag" }, Skriptart.LoeschenUndErstellen)]
    [InlineData(new[] { "Tabellen", "plug.kunde", "Trigger", "kunde_trg" }, Skriptart.LoeschenUndErstellen)]
    [InlineData(new[] { "Programmierbarkeit", "Prozeduren", "plug.nichts()" }, Skriptart.Ausfuehren)]
    public async Task SkriptJeArtLaeuft(string[] pfad, Skriptart art)
    {
        // The theory paths start below the database, so each walk begins at Datenbanken/wellavik.
        var knoten = await s.KnotenAsync(["Datenbanken", "wellavik", .. pfad]);
        var skript = await s.Plugin.SkriptAsync(s.Kontext, knoten, art, CancellationToken.None);
        // The script is only run; the test passes when no exception escapes.
        await s.LaufeAsync(skript);
    }

    [Fact]
    public async Task FunktionsaufrufMitPlatzhaltern()
    {
        var knoten = await s.KnotenAsync("Datenbanken", "wellavik", "Programmierbarkeit", "Funktionen", "plug.doppelt(x integer)");
        var skript = await s.Plugin.SkriptAsync(s.Kontext, knoten, Skriptart.Ausfuehren, CancellationToken.None);
        // Parameters become placeholders of the form <name, type,>, and schema and function names
        // are double-quoted.
        Assert.Contains("SELECT \"plug\".\"doppelt\"(<x, integer,>);", skript);
    }
}
