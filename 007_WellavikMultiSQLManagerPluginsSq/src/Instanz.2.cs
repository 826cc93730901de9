using System.Data.Common;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Standard-Speicherorte der Instanz.
/// </summary>
/// <param name="daten">Standard-Ablageort der Datendateien.</param>
/// <param name="protokoll">Standard-Ablageort der Protokolldateien.</param>
/// <param name="sicherung">Standard-Ablageort der Sicherungen.</param>
internal sealed class Instanz(string daten, string protokoll, string sicherung)
{
    private readonly string _daten = daten;
    private readonly string _protokoll = protokoll;
    private readonly string _sicherung = sicherung;

    /// <summary>
    /// Liest die Standard-Speicherorte; fehlt einer, gilt der Ordner der
    /// ersten Datendatei von master.
    /// </summary>
    internal static async ValueTask<Instanz> LiesAsync(DbConnection verbindung, CancellationToken ct)
    {
        string? daten = null;
        string? protokoll = null;
        string? sicherung = null;

        // SERVERPROPERTY answers NULL for a default path that is not set, so each of the three
        // values is checked on its own.
        var zeile = await Dialoge.LiesZeileAsync(verbindung,
            "SELECT CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS nvarchar(512)) AS daten, " +
            "CAST(SERVERPROPERTY('InstanceDefaultLogPath') AS nvarchar(512)) AS protokoll, " +
            "CAST(SERVERPROPERTY('InstanceDefaultBackupPath') AS nvarchar(512)) AS sicherung",
            [], ct).ConfigureAwait(false);

        if (zeile is not null)
        {
            // Blank and whitespace-only paths count as missing, so the fallback below can still
            // fill them; a text longer than 259 characters counts as missing as well.
            daten = Leer(Skripte.Text(Dialoge.Wert(zeile, "daten"), 259));
            protokoll = Leer(Skripte.Text(Dialoge.Wert(zeile, "protokoll"), 259));
            sicherung = Leer(Skripte.Text(Dialoge.Wert(zeile, "sicherung"), 259));
        }

        // The second query only runs when at least one path is still missing, and it fills only
        // those; paths read above stay as they are.
        if (daten is null || protokoll is null || sicherung is null)
        {
            // database_id 1 with file_id 1 is the primary data file of master, whose folder stands
            // in for any missing default path.
            var master = await Dialoge.LiesZeileAsync(verbindung,
                "SELECT TOP (1) f.physical_name AS pfad FROM sys.master_files AS f " +
                "WHERE f.database_id = 1 AND f.file_id = 1",
                [], ct).ConfigureAwait(false);

            if (master is not null)
            {
                var pfad = Skripte.Text(Dialoge.Wert(master, "pfad"), 259);

                if (pfad is not null)
                {
                    var verzeichnis = Verzeichnis(pfad);

                    // A file name with no folder in front leaves the missing paths null, and the
                    // path methods then return the bare file name.
                    if (verzeichnis is not null)
                    {
                        daten ??= verzeichnis;
                        protokoll ??= verzeichnis;
                        sicherung ??= verzeichnis;
                    }
                }
            }
        }

        return new Instanz(daten, protokoll, sicherung);
    }

    private static string? Leer(string? text)
    {
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    /// <summary>
    /// Der Ordner einer Datei in demselben Dateisystem.
    /// </summary>
    internal static string? Verzeichnis(string pfad)
    {
        // Both separators are looked for, because the server may run on a file system that uses
        // either one.
        var schnitt = pfad.AsSpan().LastIndexOfAny('\\', '/');
        // A separator at index 0 (for example "/x") gives null rather than an empty folder.
        return schnitt <= 0 ? null : pfad[..schnitt];
    }

    /// <summary>
    /// Hängt einen Dateinamen an einen Ordner, mit dem Trenner des Systems.
    /// </summary>
    internal static string Kombiniere(string? verzeichnis, string datei)
    {
        if (string.IsNullOrEmpty(verzeichnis))
        {
            return datei;
        }

        // No separator is added when the folder already ends in one; otherwise the folder's own
        // style is kept, so "D:\Sich" gives "D:\Sich\a.bak" and "/var/opt" gives "/var/opt/a.bak".
        char? trenner = verzeichnis[^1] is '\\' or '/'
            ? null
            : (verzeichnis.Contains('\\', StringComparison.Ordinal) ? '\\' : '/');

        return trenner is null ? verzeichnis + datei : $"{verzeichnis}{trenner}{datei}";
    }

    /// <summary>
    /// Ein Dateiname im Sicherungsordner des Servers.
    /// </summary>
    internal string SicherungPfad(string datei)
    {
        return Kombiniere(_sicherung, datei);
    }

    /// <summary>
    /// Ein Dateiname im Datenordner des Servers.
    /// </summary>
    internal string DatenPfad(string datei)
    {
        return Kombiniere(_daten, datei);
    }

    /// <summary>
    /// Ein Dateiname im Protokollordner des Servers.
    /// </summary>
    internal string ProtokollPfad(string datei)
    {
        return Kombiniere(_protokoll, datei);
    }
}
