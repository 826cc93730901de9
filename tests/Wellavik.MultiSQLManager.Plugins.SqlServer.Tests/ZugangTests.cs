/*
 * Tests how the plugin reaches a further language access. A fake SQLite connection answers the
 * access-status query with the port of a local TCP listener. The plugin then runs a Redis command
 * and reads a key catalog over that listener. The listener serves two client connections,
 * answering each command word with a fixed RESP reply, and the test waits for it before checking
 * the collected result set and the catalog JSON.
 */
using System.Data.Common;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer.Tests;

/// <summary>Ein weiterer Zugang eines WellavikSQL gegen einen Redis-Hörer, den der Test selbst startet.</summary>
public class ZugangTests
{
    /// <summary>SQLite, die den Aufruf von sp_kuonensql_zugang mit dem Stand des Redis-Zugangs beantwortet.</summary>
    private sealed class Zugangsstand(int port) : SqliteConnection("Data Source=:memory:")
    {
        /// <summary>
        /// Every command made on this connection is a Stand, so the plugin's status query is
        /// rewritten before SQLite ever sees it.
        /// </summary>
        protected override DbCommand CreateDbCommand() => new Stand(port) { Connection = this };

        private sealed class Stand(int port) : SqliteCommand
        {
            public override string CommandText
            {
                get => base.CommandText;
                // Only this exact text is replaced. It becomes a single row (laeuft 1, the
                // listener port, tls 0), and that row exists only when the bound @d is 'redis'.
                // Any other dialect gets no row, and every other text passes through unchanged.
                set => base.CommandText = value == "EXEC sp_kuonensql_zugang @dialekt = @d"
                    ? $"SELECT 1 AS laeuft, {port} AS port, 0 AS tls WHERE @d = 'redis'" : value;
            }
        }
    }

    [Fact]
    public async Task Redis_Befehl_und_Katalog_ueber_den_Zugang()
    {
        using var hoerer = new TcpListener(IPAddress.Loopback, 0);
        hoerer.Start();
        // Port 0 lets the system pick a free port, which is read back after Start and handed to
        // the fake status query.
        var port = ((IPEndPoint)hoerer.LocalEndpoint).Port;
        // Je Befehl eine Antwort; ein Befehl, den der Hörer nicht kennt (etwa AUTH: Redis hat keine Anmeldung), ist ein Fehler.
        async Task BedieneAsync(TcpClient gast)
        {
            using var _ = gast;
            var strom = gast.GetStream();
            var puffer = new byte[256];
            // A read of 0 bytes means the client closed, which ends the loop and disposes it. Each
            // read is taken as one whole command: splitting a RESP array such as
            // "*1\r\n$4\r\nPING\r\n" on CRLF puts the command word at index 2.
            for (int n; (n = await strom.ReadAsync(puffer)) > 0;)
                await strom.WriteAsync(Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(puffer, 0, n).Split("\r\n")[2] switch
                {
                    "PING" => "+PONG\r\n",
                    "SCAN" => "*2\r\n$1\r\n0\r\n*1\r\n$5\r\nkunde\r\n",
                    "TYPE" => "+hash\r\n",
                    var wort => "-ERR " + wort + "\r\n",
                }));
        }
        var redis = Task.Run(async () =>
        {
            // Two accepts are served, one for each of the plugin calls below.
            for (var i = 0; i < 2; i++)
                await BedieneAsync(await hoerer.AcceptTcpClientAsync());
        });

        await using var verbindung = new Zugangsstand(port);
        await verbindung.OpenAsync();
        // The capabilities are built by hand with major version 17 and no features, instead of
        // being detected over the fake connection.
        var kontext = new Sitzungskontext(verbindung, new Faehigkeiten(
            SqlServerKennung.Neu("WellavikSQL", "17.0.1", 17, "", null, true, null), Faehigkeit.Keine, new Dictionary<Faehigkeit, string>(), []));
        var profil = new Verbindungsprofil("p", "P", "sqlserver", "127.0.0.1,1433", "", "anna", Anmeldeart.Kennwort, new Dictionary<string, string>());
        var zugang = new Knoten(Knotenart.Zugang, "ext/redis", "Redis", null, true, null,
            new Dictionary<string, string> { ["dialekt"] = "redis", ["aktiv"] = "1" });
        var ereignisse = new List<Laufereignis>();
        await foreach (var e in new SqlServerPlugin().SpracheAusfuehrenAsync(kontext, profil, "geheim", zugang, "redis", "PING",
                           new Laufoptionen(10, 100, true, 10, 10)))
            ereignisse.Add(e);
        var katalog = await new SqlServerPlugin().SpracheKatalogAsync(kontext, profil, "geheim", zugang, "redis", null);
        // WaitAsync throws a TimeoutException after ten seconds if the listener has not finished,
        // and rethrows any error from it.
        await redis.WaitAsync(TimeSpan.FromSeconds(10));

        var menge = Assert.Single(ereignisse.OfType<Ergebnismenge>());
        Assert.Equal(["wert"], menge.Spalten.Select(s => s.Name));
        Assert.Equal("PONG", menge.Zeilen[0][0]);
        Assert.Equal(0, Assert.IsType<LaufBeendet>(ereignisse[^1]).Fehler);
        // The catalog pairs the single key from the SCAN reply with the type from the TYPE reply.
        Assert.Equal("""{"schluessel":[{"name":"kunde","typ":"hash"}]}""", katalog);
    }
}
