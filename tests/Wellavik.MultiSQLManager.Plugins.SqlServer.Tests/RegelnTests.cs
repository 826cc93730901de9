/*
 * Checks rules of the SQL Server plugin that work without a server: building and refusing
 * connection options, profile hints, GO batch splitting, mapping messages to script lines, T-SQL
 * quoting, and the SET, rename, restore, kill and agent job scripts. It also covers showplan
 * parsing, capability detection, commands and child folders per node, dialog refusals and the
 * extra access languages. One SqlServerPlugin instance serves all tests. Profil and Kontext build
 * a fixed profile and a session context; each test chooses the context's capabilities and reasons.
 */
using Wellavik.Data.Tds;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer.Tests;

/// <summary>Die Regeln des Plugins, die ohne Server gehen.</summary>
public class RegelnTests
{
    private static readonly SqlServerPlugin Plugin = new();

    /// <summary>
    /// The address db1 carries no port, the database is Verkauf and the user is anna. optionen
    /// supplies the extra connection options that BaueZeichenfolge checks.
    /// </summary>
    private static Verbindungsprofil Profil(Anmeldeart art = Anmeldeart.Kennwort, Dictionary<string, string>? optionen = null)
        => new("p", "P", "sqlserver", "db1", "Verkauf", "anna", art, optionen ?? []);

    /// <summary>
    /// Reports a fixed SQL Server 16 Developer Edition. vorhanden sets the capability flags, and
    /// gruende gives the texts shown for capabilities that are missing.
    /// </summary>
    private static Sitzungskontext Kontext(Faehigkeit vorhanden = Faehigkeit.Keine, Dictionary<Faehigkeit, string>? gruende = null)
        => new(new TdsConnection(), new Faehigkeiten(new Serverkennung("Microsoft SQL Server", "16.0.1000.6", 16, "Developer Edition"),
            vorhanden, gruende ?? [], []));

    [Fact]
    public void Verbindungszeichenfolge_aus_dem_Profil()
    {
        // Parsing the produced string again shows the values the driver will read from it.
        var zeichenfolge = new TdsConnectionStringBuilder(Plugin.ErzeugeVerbindung(Profil(), "geheim").ConnectionString);
        // Ohne Port in der Adresse gilt der Standardport 1433.
        Assert.Equal("db1,1433", zeichenfolge.DataSource);
        Assert.Equal("Verkauf", zeichenfolge.InitialCatalog);
        Assert.Equal("anna", zeichenfolge.UserID);
        Assert.Equal("geheim", zeichenfolge.Password);
        Assert.False(zeichenfolge.IntegratedSecurity);
        Assert.Equal("Wellavik.Data.Tds", Plugin.Info.TreiberInvariante);

        // Under Windows login, user and password are left empty even though a password is passed,
        // and integrated security is switched on.
        var windows = SqlServerPlugin.BaueZeichenfolge(Profil(Anmeldeart.Windows), "geheim");
        Assert.True(windows.IntegratedSecurity);
        Assert.Equal("", windows.UserID);
        Assert.Equal("", windows.Password);
    }

    /// <summary>
    /// Options that the profile itself controls (Password, Server, and User ID under Windows login)
    /// are refused with ArgumentException. So are a failover partner, Persist Security Info, a
    /// different Authentication and a non-numeric Connect Timeout.
    /// </summary>
    [Theory]
    [InlineData(Anmeldeart.Kennwort, "Password", "x")]
    [InlineData(Anmeldeart.Kennwort, "Server", "anderer")]
    [InlineData(Anmeldeart.Kennwort, "Failover Partner", "zweiter")]
    [InlineData(Anmeldeart.Kennwort, "Persist Security Info", "true")]
    [InlineData(Anmeldeart.Kennwort, "Authentication", "ActiveDirectoryPassword")]
    [InlineData(Anmeldeart.Windows, "User ID", "anna")]
    [InlineData(Anmeldeart.Kennwort, "Connect Timeout", "bald")]
    public void Verbindungszeichenfolge_lehnt_Optionen_ab(Anmeldeart art, string schluessel, string wert)
        => Assert.Throws<ArgumentException>(() => SqlServerPlugin.BaueZeichenfolge(Profil(art, new() { [schluessel] = wert }), "geheim"));

    [Fact]
    public void Hinweise_zu_einem_unsicheren_Profil()
    {
        // Optional encryption with a trusted certificate gives two hints; Strict with
        // TrustServerCertificate=false gives none.
        Assert.Equal(2, SqlServerPlugin.HinweiseZumProfil(Profil(optionen: new() { ["Encrypt"] = "Optional", ["Trust_Server_Certificate"] = "yes" })).Count);
        Assert.Empty(SqlServerPlugin.HinweiseZumProfil(Profil(optionen: new() { ["Encrypt"] = "Strict", ["TrustServerCertificate"] = "false" })));
    }

    [Fact]
    public void Stapel_an_GO_getrennt()
    {
        // The eleven lines are traced in the assertions below; GO counts only when it stands at
        // the start of its own line, in any letter case.
        const string text = "SELECT 1\nGO\n\nSELECT 'a\nGO\n'\ngo 3\n/* GO */ SELECT 2\nGO x\nGOTO ende\nGO 0";
        var stapel = Plugin.TeileInStapel(text);
        Assert.Equal(4, stapel.Count);
        Assert.Equal(new Stapel("SELECT 1", 1, 1), stapel[0]);
        // Das GO in der Zeichenkette trennt nicht; "go 3" wiederholt den Stapel dreimal.
        Assert.Equal(new Stapel("SELECT 'a\nGO\n'", 4, 3), stapel[1]);
        // A GO inside a block comment that shares its line with code does not split.
        Assert.Equal(new Stapel("/* GO */ SELECT 2", 8, 1), stapel[2]);
        // Ein falsches GO wird ein Eintrag mit der Meldung und 0 Wiederholungen; GO 0 lässt den Stapel davor fallen.
        Assert.Equal(9, stapel[3].Startzeile);
        Assert.Equal(0, stapel[3].Wiederholungen);
        Assert.StartsWith("Falsche Syntax", stapel[3].Text);
    }

    [Fact]
    public void Meldung_auf_die_Skriptzeile()
    {
        var stapel = new Stapel("CREATE PROCEDURE dbo.rechne AS\nSELECT 1/0", 10, 1);
        Meldung M(int zeile, string prozedur) => new("x", 8134, 16, 1, zeile, prozedur, true);
        Assert.Equal(11, Plugin.ZeileImSkript(stapel, M(2, "rechne")));
        // Eine Prozedur, die dieser Stapel nicht anlegt, zeigt auf den Stapelanfang.
        Assert.Equal(10, Plugin.ZeileImSkript(stapel, M(5, "andere")));
        Assert.Equal(12, Plugin.ZeileImSkript(stapel, M(3, "")));
        Assert.Equal(10, Plugin.ZeileImSkript(stapel, M(0, "")));
    }

    [Fact]
    public void TSQL_Klammern_und_Literale()
    {
        // Klammer doubles a closing bracket inside the name. Literal makes an N'…' literal with
        // doubled quotes and turns null into NULL. Dreiteilig leaves out an empty schema.
        // Namensteile splits only at dots outside brackets and keeps the empty part of "..".
        Assert.Equal("[a]]b]", TsqlText.Klammer("a]b"));
        Assert.Equal("N'O''Brien'", TsqlText.Literal("O'Brien"));
        Assert.Equal("NULL", TsqlText.Literal(null));
        Assert.Equal("[db].[t]", TsqlText.Dreiteilig("db", "", "t"));
        Assert.Equal(["srv", "", "dbo", "t.x"], TsqlText.Namensteile("srv..dbo.[t.x]"));
    }

    [Fact]
    public void Abfrageoptionen_und_ihr_SET_Skript()
    {
        var kontext = Kontext();
        // XACT_ABORT is offered as a true/false option.
        Assert.Contains(Plugin.Abfrageoptionen(kontext), o => o.Schluessel == "XACT_ABORT" && o.Art == Optionsart.Wahrheit);
        var skript = Plugin.Skript(kontext, new Dictionary<string, string>
        {
            ["NOEXEC"] = "1", ["NOCOUNT"] = "1", ["PARSEONLY"] = "0", ["LOCK_TIMEOUT"] = "-1",
        });
        // The output keeps the plugin's own order, not the dictionary's. PARSEONLY stands alone in
        // the first batch, NOCOUNT and LOCK_TIMEOUT share the next, and NOEXEC ON comes last,
        // because SQL Server does not execute statements that follow it. "1" and "0" become ON and
        // OFF, and the number is passed as is.
        Assert.Equal("SET PARSEONLY OFF;\r\nGO\r\nSET NOCOUNT ON;\r\nSET LOCK_TIMEOUT -1;\r\nGO\r\nSET NOEXEC ON;\r\n", skript);
        // No options give an empty script, and an unknown key is refused.
        Assert.Equal("", Plugin.Skript(kontext, new Dictionary<string, string>()));
        Assert.Throws<ArgumentException>(() => Plugin.Skript(kontext, new Dictionary<string, string> { ["GIBTESNICHT"] = "1" }));
    }

    [Fact]
    public async Task Umbenennen_eines_Index()
    {
        var kontext = Kontext();
        // The index node names database Verkauf, schema dbo, index ix_alt and its table Kunde as
        // the parent.
        var index = new Knoten(Knotenart.Index, "ix", "ix_alt", new Objektname("Verkauf", "dbo", "ix_alt", "Kunde"), false);
        Assert.Null(Plugin.UmbenennenGrund(kontext, index));
        var skript = await Plugin.UmbenennenAsync(kontext, index, "ix_neu");
        // The script switches to the index's database first, then calls sp_rename with the
        // bracketed schema.table.index path and the INDEX type.
        Assert.Equal("USE [Verkauf]\r\nGO\r\nEXECUTE sp_rename N'[dbo].[Kunde].[ix_alt]', N'ix_neu', N'INDEX';\r\n", skript.Text);
        // Giving the current name returns the shared Unveraendert instance instead of a script.
        Assert.Same(Umbenennung.Unveraendert, await Plugin.UmbenennenAsync(kontext, index, "ix_alt"));
        // Ohne Elternobjekt nennt der Knoten sein Objekt nicht vollständig.
        Assert.NotNull(Plugin.UmbenennenGrund(kontext, index with { Objekt = new Objektname("Verkauf", "dbo", "ix_alt") }));
    }

    /// <summary>
    /// An estimated showplan with a nested loops join over an index seek and a key lookup, at a
    /// statement cost of 0.25.
    /// </summary>
    private const string Plan = """
        <ShowPlanXML xmlns="http://schemas.microsoft.com/sqlserver/2004/07/showplan" Version="1.6">
          <BatchSequence><Batch><Statements>
            <StmtSimple StatementText="SELECT * FROM t WHERE id = 1" StatementType="SELECT" StatementSubTreeCost="0.25" StatementEstRows="1">
              <QueryPlan CachedPlanSize="16">
                <RelOp NodeId="0" PhysicalOp="Nested Loops" LogicalOp="Inner Join" EstimateRows="1" EstimatedTotalSubtreeCost="0.25">
                  <NestedLoops>
                    <RelOp NodeId="1" PhysicalOp="Index Seek" LogicalOp="Index Seek" EstimateRows="1" EstimatedTotalSubtreeCost="0.1">
                      <IndexScan><Object Database="[db]" Schema="[dbo]" Table="[t]" Index="[pk_t]" /></IndexScan>
                    </RelOp>
                    <RelOp NodeId="2" PhysicalOp="Key Lookup" LogicalOp="Key Lookup" EstimateRows="1" EstimatedTotalSubtreeCost="0.1">
                      <IndexScan><Object Database="[db]" Schema="[dbo]" Table="[t]" Index="[pk_t]" /></IndexScan>
                    </RelOp>
                  </NestedLoops>
                </RelOp>
              </QueryPlan>
            </StmtSimple>
          </Statements></Batch></BatchSequence>
        </ShowPlanXML>
        """;

    /// <summary>
    /// Wraps the XML as a one-row result with a single xml column, carrying the column name SQL
    /// Server gives its XML showplan.
    /// </summary>
    private static Ergebnismenge Planmenge(string xml)
        => new(1, [new Ergebnisspalte("Microsoft SQL Server 2005 XML Showplan", "xml", typeof(string))], [[xml]], 1, false);

    [Fact]
    public void Showplan_wird_gelesen()
    {
        var plan = Assert.Single(Plugin.LiesPlan(Planmenge(Plan), Planart.Geschaetzt));
        Assert.Null(plan.Fehler);
        Assert.Equal("SELECT * FROM t WHERE id = 1", plan.Anweisung);
        // Kosten is read from StatementSubTreeCost.
        Assert.Equal(0.25, plan.Kosten);
        // The root stands above RelOp 0, so the join is its only child, and the seek and lookup
        // are the join's children in document order.
        var join = Assert.Single(plan.Wurzel.Kinder!);
        Assert.Equal(["Index Seek", "Key Lookup"], join.Kinder!.Select(k => k.Operator));
        // Der Server schreibt Ascending als xs:boolean, also "false" für eine absteigende Spalte.
        var sortiert = Assert.Single(Plugin.LiesPlan(Planmenge("""
            <ShowPlanXML xmlns="http://schemas.microsoft.com/sqlserver/2004/07/showplan"><BatchSequence><Batch><Statements>
              <StmtSimple StatementText="SELECT * FROM t ORDER BY id DESC" StatementType="SELECT"><QueryPlan>
                <RelOp NodeId="0" PhysicalOp="Sort" LogicalOp="Sort"><Sort><OrderBy>
                  <OrderByColumn Ascending="false"><ColumnReference Column="id" /></OrderByColumn>
                </OrderBy></Sort></RelOp>
              </QueryPlan></StmtSimple></Statements></Batch></BatchSequence></ShowPlanXML>
            """), Planart.Geschaetzt));
        // Column and direction are joined into the one value of the Sortierreihenfolge property.
        Assert.Contains(new Planeigenschaft("Sortierreihenfolge", "id Absteigend"), Assert.Single(sortiert.Wurzel.Kinder!).Eigenschaften);

        // Malformed XML does not throw; the entry carries Fehler and keeps the raw text.
        var kaputt = Assert.Single(Plugin.LiesPlan(Planmenge("<ShowPlanXML"), Planart.Geschaetzt));
        Assert.NotNull(kaputt.Fehler);
        Assert.Equal("<ShowPlanXML", kaputt.Rohtext);
    }

    [Fact]
    public void Wiederherstellungsskript_aus_den_Sicherungsdaten()
    {
        // Two backup files, backup set 2 and type 'D' give RESTORE DATABASE with FILE = 2. Each
        // logical file is moved to its path, ersetzen adds REPLACE, and keineWiederherstellung
        // adds NORECOVERY.
        var skript = Wiederherstellung.BaueSkript("Verkauf_wh", new Quelle(["/sich/a.bak", "/sich/b.bak"], 2, 'D', "Verkauf"),
            [("daten", "/d/Verkauf_wh.mdf"), ("protokoll", "/d/Verkauf_wh_log.ldf")], ersetzen: true,
            keineWiederherstellung: true, zeitpunkt: null, zielExistiert: true, wellavikSql: false);
        Assert.Equal("USE [master]\r\nGO\r\nRESTORE DATABASE [Verkauf_wh] FROM DISK = N'/sich/a.bak', DISK = N'/sich/b.bak' WITH FILE = 2, "
            + "MOVE N'daten' TO N'/d/Verkauf_wh.mdf', MOVE N'protokoll' TO N'/d/Verkauf_wh_log.ldf', REPLACE, NORECOVERY, STATS = 10\r\nGO\r\n",
            skript.Text);
        Assert.Equal(3, skript.Hinweise.Count);

        // Ein Protokoll bekommt STOPAT, aber weder MOVE noch REPLACE.
        var log = Wiederherstellung.BaueSkript("Verkauf", new Quelle(["/sich/l.trn"], 1, 'L', "Verkauf"), [("daten", "/x")], true,
            false, new DateTime(2026, 10, 10, 12, 30, 45), false, false);
        // Type 'L' gives RESTORE LOG. The time becomes an ISO 8601 literal at whole seconds, and
        // because keineWiederherstellung is false the log restore ends with RECOVERY.
        Assert.Contains("RESTORE LOG [Verkauf] FROM DISK = N'/sich/l.trn' WITH FILE = 1, STOPAT = N'2026-10-10T12:30:45', RECOVERY", log.Text);
        Assert.Empty(log.Hinweise);
    }

    [Fact]
    public async Task Prozess_beenden_als_Skript()
    {
        // The session node keeps its login time in the feature anmeldezeit, and the kill script
        // uses it.
        var kontext = Kontext(Faehigkeit.SitzungBeenden);
        var prozess = new Knoten(Knotenart.Prozess, "p57", "57", new Objektname(null, null, "57"), false, null,
            new Dictionary<string, string> { ["anmeldezeit"] = "2026-12-14T05:00:00.123" });
        var skript = await Plugin.SkriptAsync(kontext, prozess, Skriptart.Beenden);
        // KILL runs only if a user session with id 57 still exists with that exact login time. A
        // later session that reuses id 57 has a different login time and is left alone.
        Assert.StartsWith("IF EXISTS (SELECT 1 FROM sys.dm_exec_sessions WHERE session_id = 57 AND is_user_process = 1 "
            + "AND login_time = CAST(N'2026-12-14T05:00:00.123' AS datetime))\r\n    KILL 57\r\n", skript);
        Assert.True(Plugin.Befehle(kontext, prozess).Single(b => b.Kennung == "prozess.beenden").Aktiv);
        // Die eigene Sitzung lässt sich nicht beenden: der Befehl ist aus, das Skript wird verweigert.
        var eigen = prozess with { Merkmale = new Dictionary<string, string> { ["eigen"] = "1" } };
        Assert.False(Plugin.Befehle(kontext, eigen).Single(b => b.Kennung == "prozess.beenden").Aktiv);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Plugin.SkriptAsync(kontext, eigen, Skriptart.Beenden).AsTask());
    }

    [Fact]
    public void Auftragsskript_aus_den_Auftragsdaten()
    {
        var schritt = new Agent.SchrittDaten(2, "Laden", "TSQL", "EXEC dbo.lade N'x'", 0, null, 0, 1, 0, 2, 0, "Verkauf", null, 0, 0, 0, null);
        // The job name holds a quote, so the test can check that names are doubled inside N'…'
        // literals.
        var skript = Agent.ErstellenText(new Agent.JobDaten("Nacht'lauf", true, null, "Wartung", null, 0, 0, 0, 0, 0, [schritt], []), TimeProvider.System);
        // Eine fehlende Kategorie wird angelegt; Namen und Befehl stehen als Literale im Skript.
        Assert.Contains("FROM msdb.dbo.syscategories WHERE name=N'Wartung' AND category_class=1)", skript);
        Assert.Contains("msdb.dbo.sp_add_job @job_name=N'Nacht''lauf',", skript);
        Assert.Contains("@step_name=N'Laden', @step_id=2,", skript);
        Assert.Contains("@command=N'EXEC dbo.lade N''x''', @database_name=N'Verkauf', @flags=0", skript);
        // The job starts at the id of its one step, 2.
        Assert.Contains("@start_step_id = 2", skript);
        // Jeder Aufruf springt bei einem Fehler zum Zurücksetzen der einen Transaktion.
        Assert.Equal(5, skript.Split("GOTO QuitWithRollback").Length - 1);
    }

    [Fact]
    public void Faehigkeiten_aus_Kennung_und_Rechten()
    {
        var express = SqlServerKennung.Neu("Microsoft SQL Server", "16.0.1000.6", 16, "Express Edition", 4, false, null);
        var f = Erkennung.Ableiten(express, new Erkennungseingaben(true, true, true, false), [], null);
        // Express Edition gets no agent jobs, and the reason recorded for AgentJobs is the same
        // text as for AgentLaeuft.
        Assert.False(f.Hat(Faehigkeit.AgentJobs));
        Assert.Equal(f.Gruende[Faehigkeit.AgentJobs], f.Gruende[Faehigkeit.AgentLaeuft]);
        Assert.True(f.Hat(Faehigkeit.Sicherung | Faehigkeit.SitzungBeenden | Faehigkeit.Ledger | Faehigkeit.Tabellen));
        Assert.False(f.Hat(Faehigkeit.Vektor));

        // WellavikSQL erreicht die Sprachstufe 17 auch mit einer kleineren Hauptfassung.
        Assert.Equal(17, Erkennung.Hauptfassung("16", "16.0.1", istWellavik: true));
        Assert.Equal(15, Erkennung.Hauptfassung("", "15.0.2000.5"));
        // The serverproperty detection alone still yields WellavikSQL, and a hint comes with it.
        var (wellavik, hinweis) = Erkennung.BestimmeWellavikSql(vomTreiber: false, vonServerproperty: true);
        Assert.True(wellavik);
        Assert.NotNull(hinweis);
    }

    [Fact]
    public void Befehle_je_Knoten()
    {
        // The table capability is present. The designer capability is missing, with its reason
        // text.
        var kontext = Kontext(Faehigkeit.Tabellen, new() { [Faehigkeit.Tabellendesigner] = "Kein Designer hier" });
        var tabelle = new Knoten(Knotenart.Tabelle, "t", "t", new Objektname("db", "dbo", "t"));
        var befehle = Plugin.Befehle(kontext, tabelle);
        Assert.True(befehle.Single(b => b.Kennung == "abfrage.top1000").Aktiv);
        var entwerfen = befehle.Single(b => b.Kennung == "dialog.entwerfen");
        Assert.False(entwerfen.Aktiv);
        // A disabled command carries the context's reason for the missing capability as its Grund.
        Assert.Equal("Kein Designer hier", entwerfen.Grund);
        // Refresh is always the last command of the table's list.
        Assert.Equal("aktualisieren", befehle[^1].Kennung);

        // Der Zugang bietet seine Sprachen an, abgeschaltet, solange er nicht läuft.
        var zugang = new Knoten(Knotenart.Zugang, "ext/influx", "Influx", null, true, null,
            new Dictionary<string, string> { ["dialekt"] = "influx", ["aktiv"] = "0" });
        // An access node with dialect influx offers sprache.influxql and sprache.flux in that
        // order, all disabled while aktiv is "0".
        var sprachen = Plugin.Befehle(kontext, zugang).Where(b => b.Kennung.StartsWith("sprache.", StringComparison.Ordinal)).ToList();
        Assert.Equal(["sprache.influxql", "sprache.flux"], sprachen.Select(b => b.Kennung));
        Assert.All(sprachen, b => Assert.False(b.Aktiv));
    }

    [Fact]
    public async Task Teile_einer_Tabelle_als_Ordner()
    {
        var kontext = Kontext(Faehigkeit.Tabellen | Faehigkeit.Trigger);
        var ordner = await Plugin.KinderAsync(kontext, new Knoten(Knotenart.Tabelle, "t", "t", new Objektname("db", "dbo", "t"), true));
        // With the Tabellen and Trigger capabilities, an expandable table lists four folders, with
        // triggers last.
        Assert.Equal([Knotenart.Spaltenordner, Knotenart.Schluesselordner, Knotenart.Einschraenkungsordner, Knotenart.Triggerordner],
            ordner.Select(o => o.Art));
        // Der Triggerordner bietet keine Skripte eines Triggers an, nur das Aktualisieren.
        Assert.Equal(["aktualisieren"], Plugin.Befehle(kontext, ordner[3]).Select(b => b.Kennung));
    }

    [Fact]
    public async Task Loeschen_und_Neue_Datenbank_gehen_an_ihre_Dialoge()
    {
        // Der Löschdialog lehnt eine Sicht ohne Datenbank ab, ehe er den Server fragt.
        var sicht = new Knoten(Knotenart.Sicht, "v", "v", null);
        // The view node has no Objektname, so the delete dialog throws ArgumentException without a
        // server call.
        var ohneName = await Assert.ThrowsAsync<ArgumentException>(() => Plugin.DialogAsync(Kontext(Faehigkeit.Sichten), sicht, Dialogart.Loeschen).AsTask());
        Assert.Contains("fehlt Datenbank, Schema oder Name", ohneName.Message);
        // Neue Datenbank verlangt die Fähigkeit Datenbanken und nennt ihren Grund.
        var ordner = new Knoten(Knotenart.Datenbankordner, "dbs", "Datenbanken", null, true);
        // With the Datenbanken capability missing, the "new" dialog throws NotSupportedException,
        // and its message is exactly the context's reason.
        var verweigert = await Assert.ThrowsAsync<NotSupportedException>(() => Plugin.DialogAsync(
            Kontext(Faehigkeit.Keine, new() { [Faehigkeit.Datenbanken] = "Nur lesen" }), ordner, Dialogart.Neu).AsTask());
        Assert.Equal("Nur lesen", verweigert.Message);
    }

    [Theory]
    [InlineData("tcp:host\\SQL,1433", "host")]
    [InlineData("(local)", "127.0.0.1")]
    [InlineData("[::1],1433", "::1")]
    public void Rechner_eines_weiteren_Zugangs(string server, string rechner)
        => Assert.Equal(rechner, Zugangssprachen.Rechner(server));

    [Fact]
    public async Task Sprachzugang_meldet_seine_Stoerung_als_Lauf()
    {
        // Ein SQL Server ohne WellavikSQL hat keine weiteren Zugänge: der Lauf meldet das als Fehler seines einen Stapels.
        var zugang = new Knoten(Knotenart.Zugang, "ext/redis", "Redis", null, true, null,
            new Dictionary<string, string> { ["dialekt"] = "redis", ["aktiv"] = "1" });
        var ereignisse = new List<Laufereignis>();
        await foreach (var e in Plugin.SpracheAusfuehrenAsync(Kontext(), Profil(), "geheim", zugang, "redis", "PING",
                           new Laufoptionen(10, 100, true, 10, 10)))
            ereignisse.Add(e);
        // The failure arrives in the normal event order: batch begun, one error message numbered
        // 50000, batch ended as failed, then the run ended with one error.
        Assert.IsType<StapelBegonnen>(ereignisse[0]);
        var fehler = Assert.IsType<Meldungsereignis>(ereignisse[1]).Meldung;
        Assert.Equal((50000, true, "Weitere Zugänge hat nur WellavikSQL."), (fehler.Nummer, fehler.IstFehler, fehler.Text));
        Assert.True(Assert.IsType<StapelBeendet>(ereignisse[2]).Fehlgeschlagen);
        Assert.Equal(1, Assert.IsType<LaufBeendet>(ereignisse[3]).Fehler);
    }

    [Fact]
    public void Zugangsmenge_wird_auf_die_Grenzen_gekuerzt()
    {
        // Values longer than five characters are cut with an ellipsis, so "abcdefgh" becomes
        // "abcde…", and null stays null.
        var menge = Zugangssprachen.Menge(new Wellavik.Data.Zugaenge.Ergebnismenge(["schluessel", "wert"],
            [["a", "abcdefgh"], ["b", null], ["c", "x"]]), new Laufoptionen(2, 5, true, null, 10));
        Assert.Equal(["schluessel", "wert"], menge.Spalten.Select(s => s.Name));
        Assert.Equal(["a", "abcde…"], menge.Zeilen[0]);
        Assert.Equal(["b", null], menge.Zeilen[1]);
        // ZeilenGesamt keeps the full count of three source rows, and Abgeschnitten marks that the
        // result was cut.
        Assert.Equal(3, menge.ZeilenGesamt);
        Assert.True(menge.Abgeschnitten);
    }
}
