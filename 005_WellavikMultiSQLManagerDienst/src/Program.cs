using System.Net;
using System.Net.Sockets;
using Wellavik.Global.Licensing;
using Wellavik.MultiSQLManager.Core;
using Wellavik.MultiSQLManager.Plugins.MySql;
using Wellavik.MultiSQLManager.Plugins.PostgreSql;
using Wellavik.MultiSQLManager.Plugins.Sqlite;
using Wellavik.MultiSQLManager.Plugins.SqlServer;

namespace Wellavik.MultiSQLManager.Dienst;

/// <summary>
/// Einstiegspunkt des Verwaltungsdienstes.
/// <para>
/// Argumente:
/// </para>
/// <list type="bullet">
///   <item><c>--tcp PORT</c>: lauscht auf <c>127.0.0.1:PORT</c> und bedient eine
///     Verbindung; Nachrichtenkanal zum Panel ist die TCP-Verbindung.</item>
///   <item><c>--profile DATEI</c>: Profildatei für die Sitzungen; Vorgabe ist die
///     Nutzerdatei unter <c>%APPDATA%\Wellavik.MultiSQLManager\profile.json</c>.</item>
/// </list>
/// <para>
/// Es werden alle beim Dienst vorhandenen Plugins registriert. Ohne <c>--tcp</c> laufen
/// Anfragen und Antworten über Standardein- und -ausgabe.
/// </para>
/// </summary>
internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        string? profile = null;
        int? tcpPort = null;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                // A trailing --profile without a file name matches no case and is reported as
                // unknown.
                case "--profile" when i + 1 < args.Length:
                    profile = args[++i];
                    break;
                // NumberStyles.None rejects signs, spaces and separators, and only ports 1 to
                // 65535 pass. A bad or missing value falls to default and ends with code 2.
                case "--tcp" when i + 1 < args.Length
                    && int.TryParse(args[i + 1],
                        System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var port)
                    && port is > 0 and < 65536:
                    tcpPort = port;
                    i++;
                    break;
                default:
                    await Console.Error.WriteLineAsync(
                        $"Unbekanntes Argument „{args[i]}“. Erlaubt: --profile <Datei>, --tcp <Port>.")
                        .ConfigureAwait(false);
                    return 2;
            }
        }
        profile ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Wellavik.MultiSQLManager", "profile.json");
        // Taken before Console.SetOut below, so this stream stays the real standard output for
        // protocol lines while Console.Out is redirected to stderr.
        var stdout = Console.OpenStandardOutput();
        // Alles, was nicht das Protokoll ist (Diagnosemeldungen von Treibern …) geht nach
        // stderr und erreicht den Viewer so nie als Antwortzeile.
        Console.SetOut(Console.Error);
        var register = new PluginRegister();
        foreach (IServerPlugin plugin in new IServerPlugin[]
                 { new SqlServerPlugin(), new PostgreSqlPlugin(), new MySqlPlugin(), new SqlitePlugin() })
        {
            // A plugin throwing LicenseRequiredException is left out with its message on stderr,
            // and the service runs with the others.
            try
            {
                register.Registriere(plugin);
            }
            catch (LicenseRequiredException ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
        }
        using var ende = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling the event keeps the process alive. The token then ends the loop, so the
            // service is disposed by its await using.
            e.Cancel = true;
            ende.Cancel();
        };
        await using var dienst = new Verwaltungsdienst(register, profile);
        try
        {
            if (tcpPort is { } portWert)
            {
                // TCP-Modus: der Listener steht noch vor dem ersten Annehmen — der
                // Viewer kann die Verbindung aufbauen, sobald er die Bereitmeldung liest.
                using var lauscher = new TcpListener(IPAddress.Loopback, portWert);
                // A backlog of 1 suits a service that accepts only one connection.
                lauscher.Start(backlog: 1);
                await Console.Error.WriteLineAsync($"Dienst wartet auf 127.0.0.1:{portWert} …")
                    .ConfigureAwait(false);
                using TcpClient verbindung = await lauscher.AcceptTcpClientAsync(ende.Token)
                    .ConfigureAwait(false);
                // Der Dienst bedient genau eine Verbindung; der Listener wird danach geschlossen.
                lauscher.Stop();
                await using NetworkStream ns = verbindung.GetStream();
                // The same stream serves as input and output. 16 * 1024 * 1024 = 16,777,216 bytes
                // is the longest accepted request line.
                await Dienstschleife.LaufeAsync(dienst, ns, ns,
                    Zeilenleser.Standardlaenge, ende.Token).ConfigureAwait(false);
            }
            else
            {
                // Stdio-Modus (Test-Harness, manueller Aufruf).
                await using Stream ein = Console.OpenStandardInput();
                await Dienstschleife.LaufeAsync(dienst, ein, stdout, Zeilenleser.Standardlaenge, ende.Token)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (IOException)
        {
            // Eine kaputte Leitung (Verbindung gerissen) ist kein Absturz des Dienstes:
            // die Sitzung endet sauber.
        }
        // Also reached after cancellation or a broken connection, so those end with code 0.
        return 0;
    }
}

internal sealed record PluginBeschreibung(string Kennung, string Anzeigename, int Standardport, string Abfragesprache);

internal sealed record Verbindungsergebnis(string Verbindung, string Produkt, string Fassung);
