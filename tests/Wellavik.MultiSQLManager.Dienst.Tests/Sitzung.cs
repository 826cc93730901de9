using System.IO.Pipelines;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Wellavik.MultiSQLManager.Core;
using Wellavik.MultiSQLManager.Plugins.Sqlite;

namespace Wellavik.MultiSQLManager.Dienst.Tests;

/// <summary>
/// Ein Dienst wie Program ihn aufbaut (Register, Verwaltungsdienst, Dienstschleife), über zwei Pipes
/// statt stdio, mit dem SQLite-Plugin und einer SQLite-Datei, die die Sitzung anlegt.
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
        register.Registriere(new SqlitePlugin());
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
