/*
 * Integration tests that drive the service through the Sitzung helper, which sends protocol lines
 * to it and reads its replies, against live PostgreSQL, MariaDB and TDS servers whose hosts and
 * credentials come from environment variables. Most tests connect, build their own schema or
 * database by running SQL, and then request tree nodes, scripts, plans or profiler events. They
 * check the results, often by running a returned script on the server and reading a value back.
 * Tree nodes are passed back to the service as the raw JSON the service sent.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Wellavik.MultiSQLManager.Dienst.Tests;

/// <summary>
/// Die Aufgaben des Dienstes, die SQLite nicht anbietet, auf dem PostgreSQL aus .ci/dienste/postgres.sh;
/// jeder Test in einem eigenen Schema dienst_*.
/// </summary>
public sealed class PostgreSqlDienstTests
{
    /// <summary>Eine Sitzung mit einer Verbindung und einem frisch angelegten Schema.</summary>
    private static async Task<(Sitzung Sitzung, string Verbindung)> VerbundenAsync(string schema, string aufbau)
    {
        // The session is not disposed here; the caller takes ownership and releases it with await
        // using.
        var s = new Sitzung();
        var v = await s.VerbindeAsync(Sitzung.PostgreSqlProfil(), Sitzung.Variable("WELLAVIK_PG_PASSWORD"));
        // Dropping the schema first gives every rerun an empty schema, and search_path makes the
        // unqualified names in aufbau land in it. The whole text is one run, and LaufeAsync fails
        // the test if that run ends with an error.
        await s.LaufeAsync(v, $"DROP SCHEMA IF EXISTS {schema} CASCADE;\nCREATE SCHEMA {schema};\nSET search_path = {schema};\n{aufbau}");
        return (s, v);
    }

    /// <summary>
    /// Walks Datenbanken → the configured database → Tabellen → the schema-qualified name (for
    /// example "dienst_umbenennen.t") and returns that node as raw JSON, ready to embed in request
    /// parameters.
    /// </summary>
    private static Task<string> TabelleAsync(Sitzung s, string v, string name) =>
        s.KnotenAsync(v, "Datenbanken", Sitzung.Variable("WELLAVIK_PG_DATABASE"), "Tabellen", name);

    [Fact]
    public async Task Verbinden_nennt_den_Server_ein_falsches_Kennwort_ist_ein_Fehler()
    {
        await using var s = new Sitzung();
        // In a $$ raw string, {{…}} interpolates and single braces stay literal JSON. The profile
        // is embedded as an object, not as a string.
        var ergebnis = await s.ErgebnisAsync("verbinden", $$"""{"profil":{{Sitzung.PostgreSqlProfil()}},"kennwort":"{{Sitzung.Variable("WELLAVIK_PG_PASSWORD")}}"}""");
        Assert.Equal("PostgreSQL", ergebnis.GetProperty("produkt").GetString());
        // The failed attempt runs in the same session as the successful one, so the next check can
        // show that connection v1 survives it.
        Assert.Contains("password authentication failed", await s.FehlerAsync("verbinden", $$"""{"profil":{{Sitzung.PostgreSqlProfil()}},"kennwort":"falsch"}"""));
        // The open connection stays usable after the failed attempt.
        Assert.Single((await s.ErgebnisAsync("kinder", """{"verbindung":"v1"}""")).EnumerateArray());
    }

    [Fact]
    public async Task Umbenennen_liefert_ein_Skript_das_die_Tabelle_umbenennt()
    {
        var (s, v) = await VerbundenAsync("dienst_umbenennen", "CREATE TABLE t (id int);");
        await using var _ = s;
        var t = await TabelleAsync(s, v, "dienst_umbenennen.t");
        // Renaming the table to the name it already has ("t") yields a result marked leer.
        Assert.True((await s.ErgebnisAsync("umbenennen", $$"""{"verbindung":"{{v}}","knoten":{{t}},"name":"t"}""")).GetProperty("leer").GetBoolean());
        var ergebnis = await s.ErgebnisAsync("umbenennen", $$"""{"verbindung":"{{v}}","knoten":{{t}},"name":"t2"}""");
        Assert.Contains("RENAME TO", ergebnis.GetProperty("text").GetString());
        // Ausfuehrbar runs the skript property and falls back to the text when there is no script.
        await s.LaufeAsync(v, Sitzung.Ausfuehrbar(ergebnis));
        // string_agg over every table in the schema returns exactly "t2" only if t is gone and no
        // other table exists.
        Assert.Equal("t2", await s.WertAsync(v, "SELECT string_agg(tablename, ',') FROM pg_tables WHERE schemaname = 'dienst_umbenennen';"));
    }

    [Fact]
    public async Task Tabelle_und_Zeilenanweisungen_die_auf_dem_Server_laufen()
    {
        var (s, v) = await VerbundenAsync("dienst_tabelle", "CREATE TABLE t (id int PRIMARY KEY, name text);");
        await using var _ = s;
        var t = await TabelleAsync(s, v, "dienst_tabelle.t");
        var tabelle = await s.ErgebnisAsync("tabelle", $$"""{"verbindung":"{{v}}","knoten":{{t}}}""");
        // The columns come back in declaration order.
        Assert.Equal(["id", "name"], tabelle.GetProperty("spalten").EnumerateArray().Select(x => x.GetProperty("name").GetString()));
        Assert.True(tabelle.GetProperty("bearbeitbar").GetBoolean());
        // The reported name is the quoted, schema-qualified identifier.
        Assert.Equal("\"dienst_tabelle\".\"t\"", tabelle.GetProperty("name").GetString());

        // Asks the service for a row statement built from a key object and a values object, both
        // mapping column to string. It runs that statement on the server and returns the text so
        // the exact SQL can be compared.
        async Task<string> Anweisung(string methode, string schluessel, string werte)
        {
            var text = (await s.ErgebnisAsync(methode, $$"""{"verbindung":"{{v}}","knoten":{{t}},"schluessel":{{schluessel}},"werte":{{werte}}}""")).GetString()!;
            await s.LaufeAsync(v, text);
            return text;
        }
        // An insert needs no key. The apostrophe in the value checks that literal quoting survives
        // the round trip through the server.
        await Anweisung("zeileEinfuegen", "{}", """{"id":"7","name":"O'Neil"}""");
        Assert.Equal("O'Neil", await s.WertAsync(v, "SELECT name FROM dienst_tabelle.t WHERE id = 7;"));
        // Values are rendered as quoted literals cast to the column type, and the key becomes the
        // WHERE clause; the clauses are separated by newlines.
        Assert.Equal("UPDATE \"dienst_tabelle\".\"t\"\nSET \"name\" = 'Otto'::text\nWHERE \"id\" = '7'::integer", await Anweisung("zeileAendern", """{"id":"7"}""", """{"name":"Otto"}"""));
        Assert.Equal("Otto", await s.WertAsync(v, "SELECT name FROM dienst_tabelle.t WHERE id = 7;"));
        Assert.Equal("DELETE FROM \"dienst_tabelle\".\"t\"\nWHERE \"id\" = '7'::integer", await Anweisung("zeileLoeschen", """{"id":"7"}""", "{}"));
        Assert.Equal("0", await s.WertAsync(v, "SELECT count(*) FROM dienst_tabelle.t;"));
    }

    [Fact]
    public async Task Entwurf_wird_eine_Auswahl_die_laeuft()
    {
        var (s, v) = await VerbundenAsync("dienst_entwurf", "CREATE TABLE t (id int PRIMARY KEY, name text);\nINSERT INTO t VALUES (1, 'Anna'), (2, 'Berta');");
        await using var _ = s;
        var t = await TabelleAsync(s, v, "dienst_entwurf.t");
        // $$$ is needed because the nested JSON ends in "}}}", which a $$ string would read as
        // interpolation. The design sorts name descending and keeps one row: of Anna and Berta,
        // descending order puts Berta first, so the limit of 1 leaves ["Berta"].
        var text = (await s.ErgebnisAsync("entwurf", $$$"""{"verbindung":"{{{v}}}","knoten":{{{t}}},"entwurf":{"spalten":[{"spalte":"name","alias":"","ausgabe":true,"sortierung":"Absteigend","sortierfolge":1,"filter":"","gruppierung":"Keine"}],"gruppieren":false,"zeilen":1,"eindeutig":false}}""")).GetString()!;
        // Single also requires that the run produced exactly one result set.
        var menge = (await s.LaufeAsync(v, text)).Single(e => e.GetProperty("ereignis").GetString() == "ergebnismenge");
        Assert.Equal("""[["Berta"]]""", menge.GetProperty("zeilen").GetRawText());
    }

    [Fact]
    public async Task Katalog_nennt_Spalten_und_Routinen()
    {
        // doppelt takes and returns int, which the catalog is expected to report as "integer".
        var (s, v) = await VerbundenAsync("dienst_katalog", "CREATE TABLE t (name text);\nCREATE FUNCTION doppelt(x int) RETURNS int LANGUAGE sql AS 'SELECT x * 2';");
        await using var _ = s;
        var katalog = await s.ErgebnisAsync("katalog", $$"""{"verbindung":"{{v}}"}""");
        // The match compares raw JSON text, so it depends on the property order as well as the
        // values.
        Assert.Contains(katalog.GetProperty("spalten").EnumerateArray(), k => k.GetRawText() == """{"schema":"dienst_katalog","tabelle":"t","spalte":"name","datentyp":"text"}""");
        // Only routines in this test's schema are considered, because the server may hold others.
        // Single fails if there are zero or several.
        var routine = Assert.Single(katalog.GetProperty("routinen").EnumerateArray(), r => r.GetProperty("schema").GetString() == "dienst_katalog");
        Assert.Equal(("doppelt", "integer"), (routine.GetProperty("name").GetString(), routine.GetProperty("rueckgabe").GetString()));
    }

    [Fact]
    public async Task Profiler_meldet_die_Abfrage_einer_anderen_Sitzung_und_wird_abgebrochen()
    {
        await using var s = new Sitzung();
        // Two connections are needed: v1 carries the profiler and v2 runs the query to be
        // observed.
        var v1 = await s.VerbindeAsync(Sitzung.PostgreSqlProfil(), Sitzung.Variable("WELLAVIK_PG_PASSWORD"));
        var v2 = await s.VerbindeAsync(Sitzung.PostgreSqlProfil(), Sitzung.Variable("WELLAVIK_PG_PASSWORD"));
        // The backend pid of v2 is what the profiler event must report as its session.
        var pid = await s.WertAsync(v2, "SELECT pg_backend_pid();");
        // The empty filters and the null minimum duration leave only textEnthaelt, so only the
        // marked statement should be reported.
        var lauf = (await s.ErgebnisAsync("profilerStarten", $$$"""{"verbindung":"{{{v1}}}","optionen":{"ereignisse":[],"datenbank":"","benutzer":"","anwendung":"","mindestdauerMs":null,"textEnthaelt":"dienst_profiliert"}}"""))
            .GetProperty("lauf").GetString()!;
        // pg_sleep keeps the statement active for two seconds, which gives the profiler time to
        // see it. The run has finished when this returns, so the event may already be buffered.
        await s.LaufeAsync(v2, "SELECT 'dienst_profiliert', pg_sleep(2);");
        // WarteAsync scans every line received so far as well as later ones, so the event is found
        // however early it arrived. Matching on lauf keeps out events from other runs.
        var meldung = await s.WarteAsync(z => z.TryGetProperty("lauf", out var l) && l.GetString() == lauf && z.GetProperty("ereignis").GetString() == "profiler");
        var ereignis = meldung.GetProperty("ereignisse")[0];
        Assert.Contains("dienst_profiliert", ereignis.GetProperty("text").GetString());
        // The profiler reports the pid as a number, and WertAsync returned it as text, hence
        // ToString.
        Assert.Equal(pid, ereignis.GetProperty("sitzung").GetInt64().ToString());
        Assert.True((await s.ErgebnisAsync("abbrechen", $$"""{"lauf":"{{lauf}}"}""")).GetBoolean());
        // LaufAsync waits for laufBeendet, so [^1] is the end event of the profiler run.
        var ende = (await s.LaufAsync(lauf))[^1];
        // A cancelled profiler run ends without an error and with abgebrochen set.
        Assert.Equal((0, true), (ende.GetProperty("fehler").GetInt32(), ende.GetProperty("abgebrochen").GetBoolean()));
    }
}

/// <summary>
/// Die Aufgaben des Dienstes, die SQLite nicht anbietet, auf dem MariaDB aus .ci/dienste/mariadb.sh;
/// jeder Test in einer eigenen Datenbank dienst_*.
/// </summary>
public sealed class MariaDbDienstTests
{
    /// <summary>Eine Sitzung mit einer Verbindung, die in einer frisch angelegten Datenbank steht.</summary>
    private static async Task<(Sitzung Sitzung, string Verbindung)> VerbundenAsync(string datenbank, string aufbau)
    {
        var s = new Sitzung();
        var v = await s.VerbindeAsync(Sitzung.MariaDbProfil(), Sitzung.Variable("WELLAVIK_MY_PASSWORD"));
        // USE makes the connection's later statements, including aufbau, run in the new database.
        await s.LaufeAsync(v, $"DROP DATABASE IF EXISTS {datenbank};\nCREATE DATABASE {datenbank};\nUSE {datenbank};\n{aufbau}");
        return (s, v);
    }

    [Fact]
    public async Task Dialog_und_Anwenden_liefern_ein_Skript_das_die_Datenbank_aendert()
    {
        // Setting a known collation lets the test assert the dialog's starting value before
        // changing it.
        var (s, v) = await VerbundenAsync("dienst_dialog", "ALTER DATABASE dienst_dialog CHARACTER SET latin1 COLLATE latin1_swedish_ci;");
        await using var _ = s;
        // Database nodes sit directly under Datenbanken here, unlike the PostgreSQL path, which
        // names the configured database.
        var datenbank = await s.KnotenAsync(v, "Datenbanken", "dienst_dialog");
        var dialog = await s.ErgebnisAsync("dialog", $$"""{"verbindung":"{{v}}","knoten":{{datenbank}},"art":"Eigenschaften"}""");
        // The client changes one field of the model it received and sends the model back.
        var modell = JsonNode.Parse(dialog.GetProperty("modell").GetRawText())!;
        // Navigates seiten → the page with kennung "allgemein" → felder → the field "kollation".
        // Each Single fails if the entry is missing or appears twice.
        var feld = modell["seiten"]!.AsArray().Single(x => (string?)x!["kennung"] == "allgemein")!["felder"]!.AsArray().Single(f => (string?)f!["kennung"] == "kollation")!;
        Assert.Equal("latin1_swedish_ci", (string?)feld["wert"]);
        feld["wert"] = "latin1_bin";
        // The dialog is addressed by the id from the dialog response, and the edited model is sent
        // back whole.
        var ergebnis = await s.ErgebnisAsync("anwenden", $$"""{"dialog":"{{dialog.GetProperty("dialog").GetString()}}","modell":{{modell.ToJsonString()}}}""");
        // Because one field changed, the result is not empty.
        Assert.False(ergebnis.GetProperty("leer").GetBoolean());
        await s.LaufeAsync(v, Sitzung.Ausfuehrbar(ergebnis));
        // Reading information_schema confirms that the script changed the database itself.
        Assert.Equal("latin1_bin", await s.WertAsync(v, "SELECT DEFAULT_COLLATION_NAME FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = 'dienst_dialog'"));

        // A new account's dialog holds fields without a value (null), which go out and come back as received.
        var neu = await s.ErgebnisAsync("dialog", $$"""{"verbindung":"{{v}}","knoten":{{await s.KnotenAsync(v, "Sicherheit", "Benutzer")}},"art":"Neu"}""");
        var konto = JsonNode.Parse(neu.GetProperty("modell").GetRawText())!;
        var name = konto["seiten"]![0]!["felder"]!.AsArray().Single(f => (string?)f!["kennung"] == "name")!;
        Assert.Null((string?)name["wert"]);
        name["wert"] = "dienst_neu";
        // The script is only inspected, not run, so no account is created.
        Assert.Contains("CREATE USER", Sitzung.Ausfuehrbar(await s.ErgebnisAsync("anwenden", $$"""{"dialog":"{{neu.GetProperty("dialog").GetString()}}","modell":{{konto.ToJsonString()}}}""")));
    }

    [Fact]
    public async Task Abfrageoptionen_und_ihr_Skript_gelten_in_der_Sitzung()
    {
        await using var s = new Sitzung();
        var v = await s.VerbindeAsync(Sitzung.MariaDbProfil(), Sitzung.Variable("WELLAVIK_MY_PASSWORD"));
        var optionen = await s.ErgebnisAsync("optionen", $$"""{"verbindung":"{{v}}"}""");
        // sql_select_limit must be offered as a numeric option.
        Assert.Contains(optionen.EnumerateArray(), o => o.GetProperty("schluessel").GetString() == "sql_select_limit" && o.GetProperty("art").GetString() == "Zahl");
        var skript = (await s.ErgebnisAsync("optionenSkript", $$$"""{"verbindung":"{{{v}}}","werte":{"sql_select_limit":"5"}}""")).GetString()!;
        await s.LaufeAsync(v, skript);
        // Reading the session variable on the same connection shows that the script applied to
        // that session.
        Assert.Equal("5", await s.WertAsync(v, "SELECT @@SESSION.sql_select_limit"));
    }

    [Fact]
    public async Task Plan_meldet_den_ermittelten_Plan()
    {
        // Procedure p returns a single column named EXPLAIN whose value is not valid JSON, which
        // gives the second half of the test a plan it cannot parse.
        var (s, v) = await VerbundenAsync("dienst_plan", "CREATE TABLE t (id INT PRIMARY KEY);\nCREATE PROCEDURE p() SELECT '{kaputt' AS `EXPLAIN`;");
        await using var _ = s;
        var lauf = (await s.ErgebnisAsync("plan", $$"""{"verbindung":"{{v}}","text":"SELECT * FROM t WHERE id = 1","art":"Geschaetzt"}""")).GetProperty("lauf").GetString()!;
        var ereignisse = await s.LaufAsync(lauf);
        var plan = Assert.Single(ereignisse, e => e.GetProperty("ereignis").GetString() == "planErmittelt").GetProperty("plan");
        Assert.Equal("SELECT * FROM t WHERE id = 1", plan.GetProperty("anweisung").GetString());
        // The root of the plan tree for a single-row lookup has the operator SELECT.
        Assert.Equal("SELECT", plan.GetProperty("wurzel").GetProperty("operator").GetString());
        Assert.Equal(0, ereignisse[^1].GetProperty("fehler").GetInt32());

        // A plan the plugin cannot read goes out without a tree, with the reason.
        var kaputt = await s.LaufAsync((await s.ErgebnisAsync("plan", $$"""{"verbindung":"{{v}}","text":"CALL p()","art":"Tatsaechlich"}""")).GetProperty("lauf").GetString()!);
        // Even for an unreadable plan, exactly one planErmittelt event is sent.
        var ohneBaum = Assert.Single(kaputt, e => e.GetProperty("ereignis").GetString() == "planErmittelt").GetProperty("plan");
        Assert.Equal(JsonValueKind.Null, ohneBaum.GetProperty("wurzel").ValueKind);
        Assert.StartsWith("Der Plan ist kein gültiges EXPLAIN-JSON", ohneBaum.GetProperty("fehler").GetString());
    }
}

/// <summary>Der Dienst mit dem SQL-Server-Plugin auf dem TDS-Stellvertreter aus .ci/dienste/tds.sh.</summary>
public sealed class SqlServerDienstTests
{
    [Fact]
    public async Task Verbinden_Baum_Skript_mit_Meldungen_und_offener_Transaktion()
    {
        await using var s = new Sitzung();
        // The TDS profile joins host and port with a comma, where the other profiles use a colon.
        var ergebnis = await s.ErgebnisAsync("verbinden", $$"""{"profil":{{Sitzung.TdsProfil()}},"kennwort":"{{Sitzung.Variable("WELLAVIK_TDS_PASSWORD")}}"}""");
        Assert.Equal("Microsoft SQL Server", ergebnis.GetProperty("produkt").GetString());
        Assert.Equal("16.0.1000.0", ergebnis.GetProperty("fassung").GetString());
        var v = ergebnis.GetProperty("verbindung").GetString()!;
        // A connection has exactly one root node, and its subtitle ends with "– " followed by the
        // login user.
        var wurzel = Assert.Single((await s.ErgebnisAsync("kinder", $$"""{"verbindung":"{{v}}"}""")).EnumerateArray());
        Assert.EndsWith("– " + Sitzung.Variable("WELLAVIK_TDS_USER"), wurzel.GetProperty("untertitel").GetString());
        // Children are requested by sending the root node back exactly as received.
        var ordner = await s.ErgebnisAsync("kinder", $$"""{"verbindung":"{{v}}","knoten":{{wurzel.GetRawText()}}}""");
        Assert.Contains(ordner.EnumerateArray(), k => k.GetProperty("anzeigename").GetString() == "Datenbanken");

        // GO splits the script into two batches. The first creates t, prints, opens a transaction
        // and inserts. The second throws error 51000 while that transaction is still open.
        const string skript = "CREATE TABLE t (id int);\nPRINT N'angelegt';\nBEGIN TRANSACTION;\nINSERT INTO t VALUES (1);\nGO\nTHROW 51000, N'kaputt', 1;";
        var lauf = (await s.ErgebnisAsync("ausfuehren", JsonSerializer.Serialize(new { verbindung = v, text = skript }))).GetProperty("lauf").GetString()!;
        var ereignisse = await s.LaufAsync(lauf);
        // One stapelBegonnen event per batch, two in total.
        Assert.Equal(2, ereignisse.Count(e => e.GetProperty("ereignis").GetString() == "stapelBegonnen"));
        var meldungen = ereignisse.Where(e => e.GetProperty("ereignis").GetString() == "meldungsereignis").Select(e => e.GetProperty("meldung")).ToList();
        // The messages arrive in order: the PRINT text, then the thrown error.
        Assert.Equal(["angelegt", "kaputt"], meldungen.Take(2).Select(m => m.GetProperty("text").GetString()));
        Assert.Equal(51000, meldungen[1].GetProperty("nummer").GetInt32());
        Assert.True(meldungen[1].GetProperty("istFehler").GetBoolean());
        // A third message reports the transaction left open, at @@TRANCOUNT = 1.
        Assert.Contains("@@TRANCOUNT = 1", meldungen[2].GetProperty("text").GetString());
        // The run's fehler count is 1, from the THROW.
        Assert.Equal(1, ereignisse[^1].GetProperty("fehler").GetInt32());
        // Disconnecting the connection returns true.
        Assert.True((await s.ErgebnisAsync("trennen", $$"""{"verbindung":"{{v}}"}""")).GetBoolean());
    }
}
