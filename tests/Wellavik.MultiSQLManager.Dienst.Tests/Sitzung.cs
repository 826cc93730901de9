using System.IO.Pipelines;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Wellavik.MultiSQLManager.Core;
using Wellavik.MultiSQLManager.Plugins.MySql;
using Wellavik.MultiSQLManager.Plugins.PostgreSql;
using Wellavik.MultiSQLManager.Plugins.Sqlite;
using Wellavik.MultiSQLManager.Plugins.SqlServer;

namespace Wellavik.MultiSQLManager.Dienst.Tests;

/// <summary>
/// Ein Dienst wie Program ihn aufbaut (Register mit den vier Plugins, Verwaltungsdienst, Dienstschleife),
/// über zwei Pipes statt stdio, mit einer SQLite-Datei, die die Sitzung anlegt.
/// </summary>
internal sealed class Sitzung : IAsyncDisposable
{
    private static readonly TimeSpan Frist = TimeSpan.FromSeconds(20);
    private readonly Pipe _ein = new();
    private readonly Pipe _aus = new();
    private readonly CancellationTokenSource _ende = new();
    private readonly List<JsonElement> _zeilen = [];
    private readonly SemaphoreSlim _neu = new(0);
    private readonly Task _schleife;
    private readonly Task _leser;
    private int _id;

    public string Verzeichnis { get; } = Directory.CreateTempSubdirectory("wellavik-dienst-").FullName;
    public string Datei => Path.Combine(Verzeichnis, "daten.db");
    public string Profildatei => Path.Combine(Verzeichnis, "profile.json");
    public Verwaltungsdienst Dienst { get; }

    /// <summary>Ein Profil der Testdatei als JSON, wie der Kontext es schreibt.</summary>
    public string Profil(string? datei = null) => JsonSerializer.Serialize(new Verbindungsprofil("demo", "Demo", "sqlite",
        datei ?? Datei, "", "", Anmeldeart.Keine, new Dictionary<string, string>()), ProtokollJson.Default.Verbindungsprofil);

    /// <summary>Eine Variable, die ein Skript in .ci/dienste/ setzt; fehlt sie, scheitert der Test.</summary>
    public static string Variable(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } wert
        ? wert : throw new InvalidOperationException($"{name} fehlt: .ci/test.sh startet den Server.");

    /// <summary>
    /// Ein Profil des PostgreSQL aus .ci/dienste/postgres.sh: selbstsigniertes Zertifikat, ohne Pool.
    /// </summary>
    public static string PostgreSqlProfil() => JsonSerializer.Serialize(new Verbindungsprofil("pg", "PostgreSQL", "postgresql",
        Variable("WELLAVIK_PG_HOST") + ":" + Variable("WELLAVIK_PG_PORT"), Variable("WELLAVIK_PG_DATABASE"), Variable("WELLAVIK_PG_USER"),
        Anmeldeart.Kennwort, new Dictionary<string, string> { ["Trust Server Certificate"] = "true", ["Pooling"] = "false" }),
        ProtokollJson.Default.Verbindungsprofil);

    /// <summary>Ein Profil des MariaDB aus .ci/dienste/mariadb.sh, ohne Datenbank.</summary>
    public static string MariaDbProfil() => JsonSerializer.Serialize(new Verbindungsprofil("my", "MariaDB", "mysql",
        Variable("WELLAVIK_MY_HOST") + ":" + Variable("WELLAVIK_MY_PORT"), "", Variable("WELLAVIK_MY_USER"),
        Anmeldeart.Kennwort, new Dictionary<string, string>()), ProtokollJson.Default.Verbindungsprofil);

    /// <summary>Ein Profil des TDS-Stellvertreters aus .ci/dienste/tds.sh für das SQL-Server-Plugin.</summary>
    public static string TdsProfil() => JsonSerializer.Serialize(new Verbindungsprofil("tds", "SQL Server", "sqlserver",
        Variable("WELLAVIK_TDS_HOST") + "," + Variable("WELLAVIK_TDS_PORT"), "", Variable("WELLAVIK_TDS_USER"),
        Anmeldeart.Kennwort, new Dictionary<string, string>()), ProtokollJson.Default.Verbindungsprofil);

    public Sitzung(int maximaleZeile = Zeilenleser.Standardlaenge)
    {
        using (var anlegen = new SqliteConnection("Data Source=" + Datei + ";Pooling=False"))
        {
            anlegen.Open();
            using var befehl = anlegen.CreateCommand();
            befehl.CommandText = "CREATE TABLE kunde (id INTEGER PRIMARY KEY, name TEXT); INSERT INTO kunde (name) VALUES ('Ada'), (NULL);";
            befehl.ExecuteNonQuery();
        }
        var register = new PluginRegister();
        foreach (var plugin in new IServerPlugin[] { new SqlServerPlugin(), new PostgreSqlPlugin(), new MySqlPlugin(), new SqlitePlugin() })
            register.Registriere(plugin);
        Dienst = new Verwaltungsdienst(register, Profildatei);
        _schleife = Dienstschleife.LaufeAsync(Dienst, _ein.Reader.AsStream(), _aus.Writer.AsStream(), maximaleZeile, _ende.Token);
        _leser = Task.Run(async () =>
        {
            using var leser = new StreamReader(_aus.Reader.AsStream(), Encoding.UTF8);
            while (await leser.ReadLineAsync() is { } zeile)
            {
                lock (_zeilen)
                    _zeilen.Add(JsonDocument.Parse(zeile).RootElement.Clone());
                _neu.Release();
            }
        });
    }

    /// <summary>Sendet eine rohe Zeile.</summary>
    public async Task SendeAsync(string zeile) => await _ein.Writer.WriteAsync(Encoding.UTF8.GetBytes(zeile + "\n"));

    /// <summary>Stellt eine Anfrage und liefert die ganze Antwortzeile.</summary>
    public async Task<JsonElement> FrageAsync(string methode, string? parameter = null)
    {
        var id = Interlocked.Increment(ref _id);
        await SendeAsync($$"""{"id":{{id}},"methode":"{{methode}}"{{(parameter is null ? "" : ",\"parameter\":" + parameter)}}}""");
        return await WarteAsync(z => z.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.Number && i.GetInt32() == id);
    }

    /// <summary>Das Ergebnis einer Anfrage; eine Fehlerantwort lässt den Test scheitern.</summary>
    public async Task<JsonElement> ErgebnisAsync(string methode, string? parameter = null)
    {
        var antwort = await FrageAsync(methode, parameter);
        Assert.False(antwort.TryGetProperty("fehler", out var fehler), fehler.ToString());
        return antwort.GetProperty("ergebnis");
    }

    /// <summary>Der Fehlertext einer Anfrage; eine Antwort ohne Fehler lässt den Test scheitern.</summary>
    public async Task<string> FehlerAsync(string methode, string? parameter = null) =>
        (await FrageAsync(methode, parameter)).GetProperty("fehler").GetString()!;

    /// <summary>Die erste Zeile, auf die die Bedingung passt, gleich wann sie kam; höchstens 20 Sekunden.</summary>
    public async Task<JsonElement> WarteAsync(Func<JsonElement, bool> passt)
    {
        using var frist = new CancellationTokenSource(Frist);
        while (true)
        {
            lock (_zeilen)
                foreach (var zeile in _zeilen)
                    if (passt(zeile))
                        return zeile;
            await _neu.WaitAsync(frist.Token);
        }
    }

    /// <summary>Die Ereignisse eines Laufs bis einschließlich laufBeendet.</summary>
    public async Task<List<JsonElement>> LaufAsync(string lauf)
    {
        await WarteAsync(z => Ereignis(z, lauf) == "laufBeendet");
        lock (_zeilen)
            return _zeilen.Where(z => Ereignis(z, lauf) is not null).ToList();
    }

    /// <summary>Verbindet mit dem Profil und liefert die Kennung der Verbindung.</summary>
    public async Task<string> VerbindeAsync(string profil, string? kennwort) =>
        (await ErgebnisAsync("verbinden", JsonSerializer.Serialize(new { profil = JsonDocument.Parse(profil).RootElement, kennwort })))
            .GetProperty("verbindung").GetString()!;

    /// <summary>Führt den Text mit „ausfuehren“ aus; ein Fehler im Lauf lässt den Test scheitern.</summary>
    public async Task<List<JsonElement>> LaufeAsync(string verbindung, string text)
    {
        var ereignisse = await LaufAsync((await ErgebnisAsync("ausfuehren", JsonSerializer.Serialize(new { verbindung, text }))).GetProperty("lauf").GetString()!);
        Assert.True(ereignisse[^1].GetProperty("fehler").GetInt32() == 0, string.Join("\n", ereignisse.Select(e => e.GetRawText())));
        return ereignisse;
    }

    /// <summary>Was der Client von einem Anwendeergebnis ausführt: das Skript, ohne eins den Text.</summary>
    public static string Ausfuehrbar(JsonElement anwendeergebnis) =>
        anwendeergebnis.GetProperty("skript").GetString() ?? anwendeergebnis.GetProperty("text").GetString()!;

    /// <summary>Der erste Wert der ersten Ergebnismenge des Textes.</summary>
    public async Task<string?> WertAsync(string verbindung, string text) =>
        (await LaufeAsync(verbindung, text)).First(e => e.GetProperty("ereignis").GetString() == "ergebnismenge").GetProperty("zeilen")[0][0].GetString();

    /// <summary>Geht den Baum von der (ersten) Wurzel entlang der Anzeigenamen hinab; der Knoten so, wie er kam.</summary>
    public async Task<string> KnotenAsync(string verbindung, params string[] pfad)
    {
        var knoten = (await ErgebnisAsync("kinder", $$"""{"verbindung":"{{verbindung}}"}"""))[0];
        foreach (var name in pfad)
        {
            var kinder = (await ErgebnisAsync("kinder", $$"""{"verbindung":"{{verbindung}}","knoten":{{knoten.GetRawText()}}}""")).EnumerateArray().ToList();
            knoten = kinder.FirstOrDefault(k => k.GetProperty("anzeigename").GetString() == name);
            Assert.True(knoten.ValueKind == JsonValueKind.Object, $"„{name}“ fehlt: " + string.Join(", ", kinder.Select(k => k.GetProperty("anzeigename").GetString())));
        }
        return knoten.GetRawText();
    }

    private static string? Ereignis(JsonElement z, string lauf) =>
        z.TryGetProperty("lauf", out var l) && l.GetString() == lauf ? z.GetProperty("ereignis").GetString() : null;

    private bool _dienstBeendet;

    /// <summary>Beendet den Dienst, während die Schleife noch läuft und seine letzten Zeilen sendet.</summary>
    public async Task BeendeDienstAsync()
    {
        _dienstBeendet = true;
        await Dienst.DisposeAsync();
    }

    public async ValueTask DisposeAsync()
    {
        if (!_dienstBeendet)
            await Dienst.DisposeAsync();
        await _ein.Writer.CompleteAsync();
        await _schleife.WaitAsync(Frist);
        await _aus.Writer.CompleteAsync();
        await _leser.WaitAsync(Frist);
        _ende.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(Verzeichnis, true);
    }
}
