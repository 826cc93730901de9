using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Die Standardpfade einer Instanz: wohin Datendateien, Protokolle und Sicherungen kommen,
/// wenn kein anderer Ort genannt ist.
/// </summary>
internal sealed class Instanz
{
    private readonly string _daten;
    private readonly string _protokoll;
    private readonly string _sicherung;

    internal Instanz(string daten, string protokoll, string sicherung)
    {
        _daten = daten;
        _protokoll = protokoll;
        _sicherung = sicherung;
    }

    /// <summary>Die Standardpfade der Instanz; <see langword="null"/> wo der Server keinen nennt.</summary>
    internal static async ValueTask<Instanz> LiesAsync(DbConnection verbindung, CancellationToken ct)
    {
        string? daten = null;
        string? protokoll = null;
        string? sicherung = null;

        // Die Standardpfade nennt der Server selbst; was dort keinen Pfad ergab, stützt die
        // Masterdatei.
        Dictionary<string, object?>? zeile = await Dialoge.LiesZeileAsync(
            verbindung,
            "SELECT CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS nvarchar(512)) AS daten, "
                + "CAST(SERVERPROPERTY('InstanceDefaultLogPath') AS nvarchar(512)) AS protokoll, "
                + "CAST(SERVERPROPERTY('InstanceDefaultBackupPath') AS nvarchar(512)) AS sicherung",
            [], ct).ConfigureAwait(false);
        if (zeile is not null)
        {
            // Blank or whitespace-only values become null, so the master-file fallback below still
            // fills that path.
            daten = Leer(Skripte.Text(Dialoge.Wert(zeile, "daten"), 259));
            protokoll = Leer(Skripte.Text(Dialoge.Wert(zeile, "protokoll"), 259));
            sicherung = Leer(Skripte.Text(Dialoge.Wert(zeile, "sicherung"), 259));
        }

        // Das Verzeichnis der ersten Datei von master füllt, was noch fehlt.
        if (daten is null || protokoll is null || sicherung is null)
        {
            // Runs only while at least one path is missing. Database 1, file 1 is the first file
            // of master.
            Dictionary<string, object?>? datei = await Dialoge.LiesZeileAsync(
                verbindung,
                "SELECT TOP (1) f.physical_name AS pfad FROM sys.master_files AS f WHERE f.database_id = 1 AND f.file_id = 1",
                [], ct).ConfigureAwait(false);
            if (datei is not null)
            {
                string? pfad = Skripte.Text(Dialoge.Wert(datei, "pfad"), 259);
                string? verzeichnis = pfad is null ? null : Verzeichnis(pfad);
                if (verzeichnis is not null)
                {
                    // Only missing paths take the master directory; paths the server named are
                    // kept.
                    daten ??= verzeichnis;
                    protokoll ??= verzeichnis;
                    sicherung ??= verzeichnis;
                }
            }
        }

        // A path may still be null here if neither query gave one; Kombiniere then returns the
        // bare file name.
        return new Instanz(daten, protokoll, sicherung);
    }

    private static string? Leer(string? text) => string.IsNullOrWhiteSpace(text) ? null : text;

    /// <summary>Das Verzeichnis einer Datei; <see langword="null"/> ohne ein Verzeichniszeichen.</summary>
    internal static string? Verzeichnis(string pfad)
    {
        // A separator at index 0 also yields null rather than an empty directory. For example,
        // "C:\Data\master.mdf" gives "C:\Data".
        int ende = pfad.AsSpan().LastIndexOfAny('\\', '/');
        return ende <= 0 ? null : pfad[..ende];
    }

    /// <summary>Ein Dateiname im Verzeichnis — in dessen eigenem Stil.</summary>
    internal static string Kombiniere(string verzeichnis, string datei)
    {
        if (string.IsNullOrEmpty(verzeichnis))
        {
            return datei;
        }

        char ende = verzeichnis[^1];

        // Ein bestehendes Trennzeichen endet den Pfad schon.
        if (ende is '\\' or '/')
        {
            return verzeichnis + datei;
        }

        // Der Stil des Pfads selbst, nicht der des Host-Systems.
        char trenner = verzeichnis.Contains('\\', StringComparison.Ordinal) ? '\\' : '/';
        return verzeichnis + trenner + datei;
    }

    /// <summary>Eine Sicherungsdatei im Standardverzeichnis.</summary>
    internal string SicherungPfad(string datei) => Kombiniere(_sicherung, datei);

    /// <summary>Eine Datendatei im Standardverzeichnis.</summary>
    internal string DatenPfad(string datei) => Kombiniere(_daten, datei);

    /// <summary>Eine Protokolldatei im Standardverzeichnis.</summary>
    internal string ProtokollPfad(string datei) => Kombiniere(_protokoll, datei);
}
