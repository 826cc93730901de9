// Steht für SQL Server ein (stand-in for SQL Server): ein kleiner TDS-Server auf 127.0.0.1 für die Tests
// des TDS-Treibers (004, Wellavik.Data.Tds), weil auf diesen Rechnern kein SQL Server läuft. Geschrieben aus
// dem, was der Treiber sendet und liest: PRELOGIN (ohne Verschlüsselung), LOGIN7 gegen Benutzer und Kennwort
// vom Start, SQL-Stapel und sp_executesql-RPCs an eine SQLite-Datenbank im Speicher (eine je Verbindung),
// Ergebnisse als COLMETADATA/ROW/DONE, Fehler als ERROR, ATTENTION, Transaktionsanfragen und Massenkopie.
// Für das SQL-Server-Plugin (007) beantwortet er, was es beim Verbinden, an der Wurzel des Baums und nach jedem Lauf
// fragt (SERVERPROPERTY, @@VERSION, @@SPID, @@TRANCOUNT, SUSER_SNAME, Rechte, OBJECT_ID, SCHEMA_ID, sys.configurations),
// N'…' und PRINT (Funktionen.cs). Anderes T-SQL, das SQLite nicht versteht, schlägt mit einem Fehler fehl.
// Aufruf: Wellavik.TdsStandIn PORT BENUTZER KENNWORT
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Wellavik.TdsStandIn;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (args.Length != 3 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("Aufruf: Wellavik.TdsStandIn PORT BENUTZER KENNWORT");
            return 2;
        }
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var horcher = new TcpListener(IPAddress.Loopback, port);
        horcher.Start();
        Console.WriteLine($"TDS-Ersatz für SQL Server horcht auf 127.0.0.1:{port}");
        while (true)
        {
            var buchse = await horcher.AcceptSocketAsync();
            buchse.NoDelay = true;
            _ = Task.Run(() => new Sitzung(buchse, args[1], args[2]).LaufeAsync());
        }
    }
}
