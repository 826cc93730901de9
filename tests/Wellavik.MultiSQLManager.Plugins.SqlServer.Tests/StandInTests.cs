using Wellavik.Data.Tds;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer.Tests;

/// <summary>
/// Die Aufträge des Plugins gegen den TDS-Stellvertreter (stubs/Wellavik.TdsStandIn, gestartet von
/// .ci/dienste/tds.sh; er reicht das SQL an SQLite weiter). Ohne dessen Umgebungsvariablen scheitern die Tests.
/// </summary>
public class StandInTests
{
    private static string Umgebung(string name)
        => Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException($"{name} fehlt: der TDS-Stellvertreter läuft nicht (.ci/dienste/tds.sh).");

    private static readonly SqlServerPlugin Plugin = new();

    /// <summary>Ein Profil mit SQL-Anmeldung auf den Stellvertreter; er kann kein TLS.</summary>
    private static Verbindungsprofil Profil() => new("p", "Stellvertreter", "sqlserver",
        $"{Umgebung("WELLAVIK_TDS_HOST")},{Umgebung("WELLAVIK_TDS_PORT")}", "", Umgebung("WELLAVIK_TDS_USER"),
        Anmeldeart.Kennwort, new Dictionary<string, string> { ["Encrypt"] = "Optional", ["Pooling"] = "false", ["Connect Timeout"] = "10" });

    /// <summary>Öffnet und erkennt die Verbindung, wie das Programm es tut.</summary>
    private static ValueTask<Serververbindung> OeffneAsync()
        => Serververbindung.OeffneAsync(Plugin, Profil(), Umgebung("WELLAVIK_TDS_PASSWORD"), CancellationToken.None);

    [Fact]
    public async Task Skript_mit_GO_laeuft_durch_den_Abfragelauf()
    {
        await using var verbindung = await OeffneAsync();
        // Die Erkennung lief gegen den Stellvertreter: Fassung 16, kein msdb, kein Ledger.
        Assert.Equal(16, verbindung.Faehigkeiten.Server.Hauptfassung);
        Assert.Equal("msdb.dbo.sysjobs ist nicht lesbar", verbindung.Faehigkeiten.Gruende[Faehigkeit.AgentJobs]);
        Assert.Equal("sys.database_ledger_transactions ist nicht vorhanden", verbindung.Faehigkeiten.Gruende[Faehigkeit.Ledger]);
        const string skript = "SELECT 1 AS a;\nGO\n\nTHROW 50001, 'kaputt', 1;\nGO\nSELECT 2 AS b;";
        var ereignisse = new List<Laufereignis>();
        await foreach (var e in Abfragelauf.AusfuehrenAsync(Plugin, verbindung.Kontext, skript,
                           new Laufoptionen(100, 1000, true, 10, 100), CancellationToken.None))
            ereignisse.Add(e);

        Assert.Equal([1, 4, 6], ereignisse.OfType<StapelBegonnen>().Select(s => s.Startzeile));
        var mengen = ereignisse.OfType<Ergebnismenge>().ToList();
        Assert.Equal(2, mengen.Count);
        Assert.Equal("a", mengen[0].Spalten[0].Name);
        Assert.Equal(2L, Convert.ToInt64(mengen[1].Zeilen[0][0]));
        // Der Fehler des zweiten Stapels steht mit seiner Nummer auf der Skriptzeile des THROW.
        var fehler = Assert.Single(ereignisse.OfType<Meldungsereignis>(), m => m.Meldung.IstFehler);
        Assert.Equal(50001, fehler.Meldung.Nummer);
        Assert.Equal(4, fehler.ZeileImSkript);
        Assert.Equal([false, true, false], ereignisse.OfType<StapelBeendet>().Select(s => s.Fehlgeschlagen));
        Assert.Equal(1, Assert.IsType<LaufBeendet>(ereignisse[^1]).Fehler);
    }

    [Fact]
    public async Task Fehlernummer_der_Ausnahme()
    {
        await using var verbindung = await OeffneAsync();
        await using var befehl = verbindung.Verbindung.CreateCommand();
        befehl.CommandText = "THROW 50002, 'nein', 1;";
        var ausnahme = await Assert.ThrowsAsync<TdsException>(() => befehl.ExecuteNonQueryAsync());
        Assert.True(Plugin.TraegtNummer(ausnahme, 50002));
        Assert.False(Plugin.TraegtNummer(ausnahme, 50003));
        Assert.False(Plugin.TraegtNummer(new InvalidOperationException("x"), 50002));
    }
}
