/*
 * Drives the management service in process through Sitzung, whose ErgebnisAsync and FehlerAsync
 * pass a method name with JSON parameters and return the reply's result or error text, against an
 * SQLite profile holding a kunde table. Runs started with ausfuehren or plan report events that
 * LaufAsync collects up to laufBeendet. Requests are JSON lines with id, methode and parameter,
 * answered with the same id and ergebnis or fehler, as the TCP test shows on the wire. The tests
 * cover start arguments, plugins, profiles, connections, the object tree, commands, script runs
 * with limits and cancel, missing features, malformed requests and TCP mode in a separate process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Wellavik.MultiSQLManager.Dienst.Tests;

/// <summary>
/// Die Aufgaben des Dienstes, über Dienstschleife und Verwaltungsdienst wie Program sie verbindet,
/// auf SQLite. Was SQLite nicht anbietet (Dialoge, Umbenennen, Tabellenbearbeitung, Katalog,
/// Abfrageoptionen, Profiler, Zugangssprachen), wird als schlichter Fehler beantwortet.
/// </summary>
public sealed class DienstTests
{
    /// <summary>
    /// A table node for kunde in database main, passed back as knoten; the service takes nodes in
    /// the shape it sent them.
    /// </summary>
    private const string Tabelle = """{"art":"Tabelle","kennung":"tabelle:kunde","anzeigename":"kunde","objekt":{"datenbank":"main","name":"kunde"},"hatKinder":true}""";

    private static async Task<(Sitzung Sitzung, string Verbindung)> VerbundenAsync()
    {
        var s = new Sitzung();
        // VerbindeAsync returns the id of the new connection, which later requests name as
        // verbindung.
        return (s, await s.VerbindeAsync(s.Profil(), null));
    }

    /// <summary>Startet einen Lauf, der lange dauert, und wartet auf seine erste Ergebnismenge.</summary>
    private static async Task<string> LangerLaufAsync(Sitzung s, string v)
    {
        // 2000 copies of a statement counting a 100000-row recursion keep the run busy long enough
        // to act on it; each copy yields one result set.
        var langsam = string.Concat(Enumerable.Repeat("WITH RECURSIVE r(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM r LIMIT 100000) SELECT count(*) FROM r;\n", 2000));
        var lauf = (await s.ErgebnisAsync("ausfuehren", JsonSerializer.Serialize(new { verbindung = v, text = langsam }))).GetProperty("lauf").GetString()!;
        // Waiting for this run's first ergebnismenge makes sure the run has started before it is
        // cancelled or the service is shut down.
        await s.WarteAsync(z => z.TryGetProperty("lauf", out var l) && l.GetString() == lauf && z.GetProperty("ereignis").GetString() == "ergebnismenge");
        return lauf;
    }

    [Theory]
    [InlineData("--tcp", "0")]
    [InlineData("--tcp", "x")]
    [InlineData("--gibt-es-nicht")]
    [InlineData("--profile")]
    public async Task Start_mit_falschen_Argumenten_endet_mit_2(params string[] argumente)
    {
        // Invoking the entry point runs the program's start in process; 2 is the exit code for
        // port 0 or x, an unknown switch and --profile without its path.
        var ergebnis = await Task.Run(() => typeof(Verwaltungsdienst).Assembly.EntryPoint!.Invoke(null, [argumente]));
        Assert.Equal(2, (int)ergebnis!);
    }

    [Fact]
    public async Task Plugins_nennt_jedes_registrierte_Plugin()
    {
        await using var s = new Sitzung();
        var plugins = (await s.ErgebnisAsync("plugins")).EnumerateArray().ToList();
        // Ordering by StringComparer.Ordinal keeps the check independent of the order of
        // registration.
        Assert.Equal(["mysql", "postgresql", "sqlite", "sqlserver"], plugins.Select(p => p.GetProperty("kennung").GetString()).Order(StringComparer.Ordinal));
        var plugin = plugins.Single(p => p.GetProperty("kennung").GetString() == "sqlite");
        // The raw JSON pins the property names, their order and port 0 for SQLite.
        Assert.Equal("""{"kennung":"sqlite","anzeigename":"SQLite","standardport":0,"abfragesprache":"SQL"}""", plugin.GetRawText());
    }

    [Fact]
    public async Task Profile_werden_gespeichert_gelistet_ersetzt_und_geloescht()
    {
        await using var s = new Sitzung();
        Assert.Empty((await s.ErgebnisAsync("profile")).EnumerateArray());
        Assert.True((await s.ErgebnisAsync("profilSpeichern", $$"""{"profil":{{s.Profil()}}}""")).GetBoolean());
        // The second save has the same kennung demo and replaces the first, so one profile is
        // left, with the new server path.
        Assert.True((await s.ErgebnisAsync("profilSpeichern", $$"""{"profil":{{s.Profil("/anders.db")}}}""")).GetBoolean());
        var profil = Assert.Single((await s.ErgebnisAsync("profile")).EnumerateArray());
        Assert.Equal("/anders.db", profil.GetProperty("server").GetString());
        Assert.Contains("/anders.db", await File.ReadAllTextAsync(s.Profildatei));
        // Deleting returns true once and false when the profile is already gone; the file is then
        // rewritten as an empty JSON array.
        Assert.True((await s.ErgebnisAsync("profilLoeschen", """{"kennung":"demo"}""")).GetBoolean());
        Assert.False((await s.ErgebnisAsync("profilLoeschen", """{"kennung":"demo"}""")).GetBoolean());
        Assert.Equal("[]", await File.ReadAllTextAsync(s.Profildatei));
    }

    [Fact]
    public async Task Verbinden_und_Trennen_ein_Kennwort_oder_eine_falsche_Datei_sind_Fehler()
    {
        var (s, v) = await VerbundenAsync();
        await using var _ = s;
        // Connection ids count up per session: v1 first, then v2 for the next connect.
        Assert.Equal("v1", v);
        Assert.Equal("v2", (await s.ErgebnisAsync("verbinden", $$"""{"profil":{{s.Profil()}}}""")).GetProperty("verbindung").GetString());
        // A password on the SQLite profile is refused with a message about encryption, and a
        // missing file reports unable to open.
        Assert.Contains("encryption", await s.FehlerAsync("verbinden", $$"""{"profil":{{s.Profil()}},"kennwort":"geheim"}"""));
        Assert.Contains("unable to open", await s.FehlerAsync("verbinden", $$"""{"profil":{{s.Profil("/gibt/es/nicht.db")}}}"""));
        // trennen returns true for an open connection and false the second time; requests naming
        // the closed connection then fail.
        Assert.True((await s.ErgebnisAsync("trennen", """{"verbindung":"v1"}""")).GetBoolean());
        Assert.False((await s.ErgebnisAsync("trennen", """{"verbindung":"v1"}""")).GetBoolean());
        Assert.Equal("Die Verbindung „v1“ ist nicht offen.", await s.FehlerAsync("kinder", """{"verbindung":"v1"}"""));
    }

    [Fact]
    public async Task Baum_von_der_Wurzel_zur_Tabelle_mit_den_Knoten_wie_gesendet()
    {
        var (s, v) = await VerbundenAsync();
        await using var _ = s;
        var wurzel = (await s.ErgebnisAsync("kinder", $$"""{"verbindung":"{{v}}"}""")).EnumerateArray().ToList();
        // The root holds two folders, tables before views; passing the first back as knoten lists
        // the one table kunde.
        Assert.Equal(["Tabellenordner", "Sichtenordner"], wurzel.Select(k => k.GetProperty("art").GetString()));
        var tabellen = await s.ErgebnisAsync("kinder", $$"""{"verbindung":"{{v}}","knoten":{{wurzel[0].GetRawText()}}}""");
        Assert.Equal("kunde", Assert.Single(tabellen.EnumerateArray()).GetProperty("anzeigename").GetString());
    }

    [Fact]
    public async Task Befehle_Skript_und_Befehlstext_einer_Tabelle()
    {
        var (s, v) = await VerbundenAsync();
        await using var _ = s;
        var befehle = (await s.ErgebnisAsync("befehle", $$"""{"verbindung":"{{v}}","knoten":{{Tabelle}}}""")).EnumerateArray().ToList();
        // The first command on a table is the top-1000 query, and its raw JSON pins every field,
        // such as running at once with ausfuehren true.
        Assert.Equal("""{"kennung":"abfrage.top1000","text":"Erste 1000 Zeilen auswählen","aktiv":true,"grund":null,"ziel":"skriptAbfrage","skriptart":"ErsteZeilen","dialogart":null,"abfrage":null,"ausfuehren":true,"abschnitt":0,"sprache":null}""",
            befehle[0].GetRawText());
        // SQLite offers no renaming, so no rename command is added.
        Assert.DoesNotContain(befehle, b => b.GetProperty("ziel").GetString() == "umbenennen");
        Assert.StartsWith("CREATE TABLE kunde", (await s.ErgebnisAsync("skript", $$"""{"verbindung":"{{v}}","knoten":{{Tabelle}},"art":"Erstellen"}""")).GetString());
        // The query quotes the names, puts each further column on its own line after a comma and
        // ends with LIMIT 1000.
        Assert.Equal("SELECT \"id\"\n      ,\"name\"\n  FROM \"kunde\"\n LIMIT 1000;\n",
            (await s.ErgebnisAsync("befehlText", $$"""{"verbindung":"{{v}}","knoten":{{Tabelle}},"befehl":"abfrage.top1000"}""")).GetString());
        Assert.Equal("Den Befehl „x“ gibt es an diesem Knoten nicht.", await s.FehlerAsync("befehlText", $$"""{"verbindung":"{{v}}","knoten":{{Tabelle}},"befehl":"x"}"""));
        // skript.erstellen belongs to the node but yields a script, not a query, so befehlText
        // refuses it.
        Assert.Contains("keine Abfrage", await s.FehlerAsync("befehlText", $$"""{"verbindung":"{{v}}","knoten":{{Tabelle}},"befehl":"skript.erstellen"}"""));
    }

    [Fact]
    public async Task Skriptlauf_meldet_seine_Ereignisse_und_zuletzt_sein_Ende()
    {
        var (s, v) = await VerbundenAsync();
        await using var _ = s;
        // Two statements, an UPDATE and a SELECT, run with maxZeilenJeMenge 1, which caps each
        // result set at one row; as the session's first run its id is l1.
        var lauf = (await s.ErgebnisAsync("ausfuehren", $$$"""{"verbindung":"{{{v}}}","text":"UPDATE kunde SET id = id;\nSELECT id, name FROM kunde ORDER BY id;","optionen":{"maxZeilenJeMenge":1}}""")).GetProperty("lauf").GetString()!;
        Assert.Equal("l1", lauf);
        var ereignisse = await s.LaufAsync(lauf);
        // Each statement sits between stapelBegonnen and stapelBeendet, with zeilenBetroffen for
        // the UPDATE and ergebnismenge for the SELECT, and laufBeendet comes last.
        Assert.Equal(["stapelBegonnen", "zeilenBetroffen", "stapelBeendet", "stapelBegonnen", "ergebnismenge", "stapelBeendet", "laufBeendet"],
            ereignisse.Select(e => e.GetProperty("ereignis").GetString()));
        var menge = ereignisse[4];
        Assert.Equal("""[{"name":"id","datentyp":"INTEGER","zahl":true},{"name":"name","datentyp":"TEXT","zahl":false}]""", menge.GetProperty("spalten").GetRawText());
        // Cell values arrive as strings; only the row with Ada is sent, and abgeschnitten marks
        // the cut.
        Assert.Equal("""[["1","Ada"]]""", menge.GetProperty("zeilen").GetRawText());
        Assert.True(menge.GetProperty("abgeschnitten").GetBoolean());
        Assert.Equal(0, ereignisse[^1].GetProperty("fehler").GetInt32());
        // A cut text keeps its mark "…"; int.MaxValue (no limit) cuts nothing.
        async Task<string> Zelle(int grenze) => (await s.LaufAsync((await s.ErgebnisAsync("ausfuehren", $$$"""{"verbindung":"{{{v}}}","text":"SELECT 'Ada';","optionen":{"maxZeichenJeWert":{{{grenze}}}}}""")).GetProperty("lauf").GetString()!))
            .Single(e => e.GetProperty("ereignis").GetString() == "ergebnismenge").GetProperty("zeilen")[0][0].GetString()!;
        // A limit of 2 keeps the first two characters of Ada and adds the mark, giving Ad….
        Assert.Equal(("Ad…", "Ada"), (await Zelle(2), await Zelle(int.MaxValue)));

        var fehler = await s.LaufAsync((await s.ErgebnisAsync("ausfuehren", $$"""{"verbindung":"{{v}}","text":"SELECT 1;\nSELECT * FROM fehlt;"}""")).GetProperty("lauf").GetString()!);
        var meldung = Assert.Single(fehler, e => e.GetProperty("ereignis").GetString() == "meldungsereignis");
        Assert.True(meldung.GetProperty("meldung").GetProperty("istFehler").GetBoolean());
        Assert.Equal(2, meldung.GetProperty("zeileImSkript").GetInt32());
        Assert.Equal(1, fehler[^1].GetProperty("fehler").GetInt32());
        // Options of the wrong type or out of range get an error in place of a run id, and the
        // error names the option.
        Assert.Contains("maxMeldungen", await s.FehlerAsync("ausfuehren", $$$"""{"verbindung":"{{{v}}}","text":"SELECT 1","optionen":{"maxMeldungen":"viele"}}"""));
        Assert.Contains("MaxZeilenJeMenge", await s.FehlerAsync("ausfuehren", $$$"""{"verbindung":"{{{v}}}","text":"SELECT 1","optionen":{"maxZeilenJeMenge":-1}}"""));
    }

    [Fact]
    public async Task Ein_langer_Lauf_wird_abgebrochen()
    {
        var (s, v) = await VerbundenAsync();
        await using var _ = s;
        var lauf = await LangerLaufAsync(s, v);
        // abbrechen returns true for a running run and false for an unknown one such as l99.
        Assert.True((await s.ErgebnisAsync("abbrechen", $$"""{"lauf":"{{lauf}}"}""")).GetBoolean());
        var ende = (await s.LaufAsync(lauf))[^1];
        Assert.True(ende.GetProperty("abgebrochen").GetBoolean());
        Assert.False((await s.ErgebnisAsync("abbrechen", """{"lauf":"l99"}""")).GetBoolean());
        // The connection is free again after the cancelled run.
        Assert.Equal(2, (await s.ErgebnisAsync("kinder", $$"""{"verbindung":"{{v}}"}""")).GetArrayLength());
    }

    [Fact]
    public async Task Dispose_bricht_laufende_Laeufe_ab()
    {
        var (s, v) = await VerbundenAsync();
        await using var _ = s;
        var lauf = await LangerLaufAsync(s, v);
        // Shutting the service down during the long run must end that run as cancelled, as its
        // last event shows.
        await s.BeendeDienstAsync();
        Assert.True((await s.LaufAsync(lauf))[^1].GetProperty("abgebrochen").GetBoolean());
    }

    [Fact]
    public async Task Plan_ohne_Planer_endet_mit_einer_Meldung()
    {
        var (s, v) = await VerbundenAsync();
        await using var _ = s;
        // SQLite knows no plan, so the plan run sends a message as its first event and ends with
        // one error.
        var ereignisse = await s.LaufAsync((await s.ErgebnisAsync("plan", $$"""{"verbindung":"{{v}}","text":"SELECT 1","art":"Geschaetzt"}""")).GetProperty("lauf").GetString()!);
        Assert.Equal("Dieses Plugin kennt keinen Ausführungsplan.", ereignisse[0].GetProperty("meldung").GetProperty("text").GetString());
        Assert.Equal(1, ereignisse[^1].GetProperty("fehler").GetInt32());
    }

    [Theory]
    [InlineData("dialog", $$"""{"knoten":{{Tabelle}},"art":"Eigenschaften"}""", "Das SQLite-Plugin bietet keine Dialoge an.")]
    [InlineData("umbenennen", $$"""{"knoten":{{Tabelle}},"name":"k2"}""", "Das Plugin „SQLite“ bietet das Umbenennen nicht an.")]
    [InlineData("tabelle", $$"""{"knoten":{{Tabelle}}}""", "Das Plugin „SQLite“ bietet die Tabellenbearbeitung nicht an.")]
    [InlineData("zeileAendern", $$$"""{"knoten":{{{Tabelle}}},"schluessel":{"id":"1"},"werte":{"name":"x"}}""", "Das Plugin „SQLite“ bietet die Tabellenbearbeitung nicht an.")]
    [InlineData("entwurf", $$$"""{"knoten":{{{Tabelle}}},"entwurf":{"spalten":[],"gruppieren":false,"zeilen":null,"eindeutig":false}}""", "Das Plugin „SQLite“ bietet die Tabellenbearbeitung nicht an.")]
    [InlineData("katalog", "{}", "Das Plugin „SQLite“ bietet einen Katalog nicht an.")]
    [InlineData("optionen", "{}", "Das Plugin „SQLite“ bietet Abfrageoptionen nicht an.")]
    [InlineData("optionenSkript", """{"werte":{}}""", "Das Plugin „SQLite“ bietet Abfrageoptionen nicht an.")]
    [InlineData("profilerStarten", """{"optionen":{"ereignisse":[],"datenbank":"","benutzer":"","anwendung":"","mindestdauerMs":null,"textEnthaelt":""}}""", "Das Plugin „SQLite“ bietet einen Profiler nicht an.")]
    [InlineData("sprachabfrage", $$"""{"knoten":{{Tabelle}},"sprache":"x","text":"y"}""", "Das Plugin „SQLite“ bietet Zugangssprachen nicht an.")]
    [InlineData("sprachkatalog", $$"""{"knoten":{{Tabelle}},"sprache":"x"}""", "Das Plugin „SQLite“ bietet Zugangssprachen nicht an.")]
    public async Task Was_das_Plugin_nicht_anbietet_ist_ein_schlichter_Fehler(string methode, string parameter, string fehler)
    {
        var (s, v) = await VerbundenAsync();
        await using var _ = s;
        // Each parameter object is joined after the connection id: {} leaves a request with only
        // verbindung, any other object loses its opening brace and follows a comma.
        Assert.Equal(fehler, await s.FehlerAsync(methode, $"{{\"verbindung\":\"{v}\"" + (parameter == "{}" ? "}" : "," + parameter[1..])));
        // The service goes on answering.
        Assert.Equal(2, (await s.ErgebnisAsync("kinder", $$"""{"verbindung":"{{v}}"}""")).GetArrayLength());
    }

    [Fact]
    public async Task Anwenden_eines_unbekannten_Dialogs_ist_ein_Fehler()
    {
        await using var s = new Sitzung();
        Assert.Equal("Den Dialog „d1“ gibt es nicht (mehr).", await s.FehlerAsync("anwenden",
            $$$"""{"dialog":"d1","modell":{"art":"Eigenschaften","titel":"t","bezug":{{{Tabelle}}},"seiten":[]}}"""));
    }

    [Fact]
    public async Task Unlesbare_zu_lange_und_unvollstaendige_Zeilen_und_unbekannte_Methoden_sind_Fehler()
    {
        // maximaleZeile 100 sets the line limit, so the 101-character line is over by one.
        await using var s = new Sitzung(maximaleZeile: 100);
        // The first three lines cannot be tied to an id, so their errors come back with id null;
        // the fourth has id a but an array as parameter.
        await s.SendeAsync("kein json");
        await s.SendeAsync(new string('x', 101));
        await s.SendeAsync("""{"methode":"plugins"}""");
        await s.SendeAsync("""{"id":"a","methode":"plugins","parameter":[1]}""");
        var ohneId = new List<string>();
        for (var i = 0; i < 3; i++)
        {
            // The loop collects three different id-less errors rather than assuming the order of
            // the replies.
            var zeile = await s.WarteAsync(z => z.GetProperty("id").ValueKind == JsonValueKind.Null && !ohneId.Contains(z.GetProperty("fehler").GetString()!));
            ohneId.Add(zeile.GetProperty("fehler").GetString()!);
        }
        Assert.Contains(ohneId, f => f.StartsWith("Die Anfrage ist kein lesbares JSON"));
        Assert.Contains("Die Anfrage ist zu lang (mehr als 100 Byte) und wurde verworfen.", ohneId);
        Assert.Contains("Die Anfrage hat keine Kennung „id“ (Text oder Zahl).", ohneId);
        var falsch = await s.WarteAsync(z => z.GetProperty("id").ValueKind == JsonValueKind.String);
        Assert.Equal("""{"id":"a","fehler":"Die Parameter „parameter“ sind kein JSON-Objekt."}""", falsch.GetRawText());
        Assert.Equal("Die Methode „gibtEsNicht“ gibt es nicht.", await s.FehlerAsync("gibtEsNicht"));
        // After the bad lines the session still answers: an unknown method and a missing
        // verbindung each get a plain error.
        Assert.Equal("Der Parameter „verbindung“ fehlt.", await s.FehlerAsync("kinder"));
    }

    [Fact]
    public async Task Tcp_Modus_meldet_sich_bereit_und_bedient_eine_Verbindung()
    {
        // Binding to port 0 and stopping again yields a free port number to hand to the service.
        var frei = new TcpListener(IPAddress.Loopback, 0);
        frei.Start();
        var port = ((IPEndPoint)frei.LocalEndpoint).Port;
        frei.Stop();
        var profil = Path.Combine(Path.GetTempPath(), $"wellavik-profile-{Guid.NewGuid():N}.json");
        // The service runs as its own dotnet process with a new profile file in the temp folder,
        // and its output streams are redirected to be read here.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in new[] { typeof(Verwaltungsdienst).Assembly.Location, "--tcp", port.ToString(), "--profile", profil })
            start.ArgumentList.Add(a);
        using var prozess = Process.Start(start)!;
        try
        {
            using var frist = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // The first line on standard error announces readiness, so connecting after it avoids
            // racing the listener; the 30-second token bounds every wait.
            Assert.Equal($"Dienst wartet auf 127.0.0.1:{port} …", await prozess.StandardError.ReadLineAsync(frist.Token));
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, port, frist.Token);
            var strom = client.GetStream();
            await strom.WriteAsync(Encoding.UTF8.GetBytes("{\"id\":7,\"methode\":\"profile\"}\n"), frist.Token);
            using var leser = new StreamReader(strom);
            // The numeric id comes back as a number, and the new profile file yields an empty
            // list.
            Assert.Equal("""{"id":7,"ergebnis":[]}""", await leser.ReadLineAsync(frist.Token));
            // Closing the send side ends the service's input, after which it must exit with code
            // 0.
            client.Client.Shutdown(SocketShutdown.Send);
            await prozess.WaitForExitAsync(frist.Token);
            Assert.Equal(0, prozess.ExitCode);
        }
        finally
        {
            // The process is killed only if still running, so a failed assertion does not leave it
            // behind.
            if (!prozess.HasExited)
                prozess.Kill();
        }
    }
}
