/*
 * Builds a SQL Server restore script from a dialog but does not run it. ErzeugeAsync fills the
 * dialog: it loads a database's backup history, picks a backup set, proposes a target name and
 * lists the set's files with default paths. The proposed target is a database already in
 * RESTORING, or else the first free name. AnwendenAsync checks the returned model against
 * Spezifikation and reads the source again, from msdb by set number or from a file header. It then
 * applies the REPLACE, STOPAT and MOVE rules per backup type, checks path collisions and passes
 * everything to BaueSkript. All queries go through LiesZeilenAsync, which caps rows and columns.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

// Der Dialog "Wiederherstellen": liest die gewählte Sicherung aus dem Sicherungsverlauf (msdb) oder aus dem Kopf einer Sicherungsdatei
// (RESTORE HEADERONLY, FILELISTONLY), prüft die Eingaben des Dialogs und baut daraus das RESTORE-Skript samt Hinweisen. Das Skript wird
// hier nicht ausgeführt.
internal static class Wiederherstellung
{
    // Der Zeilendeckel der gelesenen Ergebnisse (zugleich die größte zulässige Position).
    internal const int MaxZeilen = 1000;

    // Die Breite, bis zu der eine Ergebniszeile gelesen wird.
    private const int MaxSpalten = 256;

    // Die Kennungen der Feldgruppe Quelle (allgemein.quelle).
    internal const string QuelleVerlauf = "Verlauf";
    /// <summary>
    /// Both identifiers also make up QuellenListe, the choices of the source field; ErzeugeAsync
    /// preselects Datei when it finds no set number.
    /// </summary>
    internal const string QuelleDatei = "Datei";

    // Der Hinweis, wenn die Zieldatenbank schon existiert.
    internal const string HinweisWechselNachMaster = "Das Skript wechselt nach master; eine Verbindung, die in der Zieldatenbank steht, blockiert die Wiederherstellung.";

    // Die Geräte eines Satzes aus dem Sicherungsverlauf (Reihenfolge der Stränge).
    internal const string GeraeteAbfrage = "SELECT f.physical_device_name, f.device_type FROM msdb.dbo.backupmediafamily AS f WHERE f.media_set_id = @m AND f.mirror = 0 ORDER BY f.family_sequence_number";

    // Die Standardpfade: jede Datei dahin, wohin sie die Einstellung des Zielknotens legt. Die Nummern folgen der Datendateien- und der
    // Protokolldateiliste, für sich gezählt.
    internal static IReadOnlyList<string> StandardPfade(IReadOnlyList<Sicherungsdatei> dateien, string ziel, Instanz instanz)
    {
        // The file-safe target name is the stem of every default file name, and data and log files
        // are counted separately. Example for target "Verkauf" and files D, D, L, L: Verkauf.mdf,
        // Verkauf_1.ndf, Verkauf_log.ldf, Verkauf_log2.ldf.
        var name = Dateiname(ziel);
        var pfade = new List<string>(dateien.Count);
        var daten = 0;
        var protokoll = 0;
        foreach (var datei in dateien)
        {
            // The result has one path per file, in the same order, because Verschiebungen and
            // ErzeugeAsync pair dateien[i] with pfade[i]. A file whose type is neither D nor L
            // goes under the data path as the stem, an underscore and its file-safe logical name.
            pfade.Add(datei.Art switch
            {
                "D" => instanz.DatenPfad(name + (daten++ == 0 ? ".mdf" : "_" + (daten - 1).ToString(CultureInfo.InvariantCulture) + ".ndf")),
                "L" => instanz.ProtokollPfad(++protokoll == 1 ? name + "_log.ldf" : name + "_log" + protokoll.ToString(CultureInfo.InvariantCulture) + ".ldf"),
                _ => instanz.DatenPfad(name + "_" + Dateiname(datei.Logisch)),
            });
        }
        return pfade;
    }

    // Ein Dateiname aus dem Datenbanknamen: die Steuerzeichen und die in Windows-Dateinamen verbotenen Zeichen werden Unterstriche.
    private static string Dateiname(string name)
    {
        // Characters are copied one by one, so the result is as long as the input; for example
        // "a/b:c" becomes "a_b_c". An empty name gives an empty string.
        var bau = new StringBuilder(name.Length);
        foreach (var zeichen in name)
        {
            bau.Append (zeichen is '\\' or '/' or ':' or '*' or '?' or '"' or '<' or '>' or '|' || char.IsControl(zeichen) ? '_' : zeichen);
        }
        return bau.ToString();
    }

    // Die MOVE-Zuweisungen der Sicherung (Reihenfolge der Dateien). Das Raster ist unverändert oder leer → die Standardpfade;
    // das Raster ist geändert → die Zeilen des Rasters (nur der neue Pfad zählt). Ein leerer neuer Pfad lässt die Datei im ursprünglichen Pfad.
    internal static List<(string Logisch, string Ziel)> Verschiebungen(IReadOnlyList<Sicherungsdatei> dateien, string ziel, Instanz instanz, Dialogfeld rasterFeld)
    {
        var verschiebungen = new List<(string Logisch, string Ziel)>(dateien.Count);
        // Rows are read with as many columns as DateiKopf has. Column 0 is the logical name and
        // column 2 the new path; the original path and type columns are ignored.
        var zeilen = Sicherheit.Zeilen(rasterFeld, DateiKopf.Length, false);
        // Unverändert oder leer: die Standardziele in der Reihenfolge der Sicherung.
        if (!Sicherheit.RasterGeaendert (rasterFeld) || zeilen.Count == 0)
        {
            // In this branch the list follows the order of the backup's files, and each file gets
            // the default path with the same index.
            var standard = StandardPfade(dateien, ziel, instanz);
            for (var i = 0; i < dateien.Count; i++)
            {
                verschiebungen.Add((dateien[i].Logisch, standard[i]));
            }
            return verschiebungen;
        }
        // From here the grid was edited, so every row is checked against the backup's logical
        // names. Names compare case-sensitively (ordinal), but new paths compare ignoring case, so
        // two rows whose paths differ only in case count as the same path.
        var logisch = new HashSet<string>(StringComparer.Ordinal);
        foreach (var datei in dateien)
        {
            logisch.Add (datei.Logisch);
        }
        var genannt = new HashSet<string>(StringComparer.Ordinal);
        var pfade = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The result follows the grid's row order and leaves out rows with an empty new path, so
        // it can hold fewer entries than the backup has files; RESTORE keeps those files at the
        // path stored in the backup.
        foreach (var zeile in zeilen)
        {
            var name = zeile[0] ?? string.Empty;
            if (!logisch.Contains (name))
            {
                throw Dialoge.Feldfehler("dateien", "nennt die Datei \"" + Dialoge.Kuerze(name) + "\", die es in der Sicherung nicht gibt.");
            }
            if (!genannt.Add (name))
            {
                throw Dialoge.Feldfehler("dateien", "nennt die Datei \"" + Dialoge.Kuerze(name) + "\" mehrfach.");
            }
            if (!string.IsNullOrWhiteSpace(zeile[2]))
            {
                // Sicherung.Pfad checks and normalizes the path for the field "dateien"; the
                // uniqueness check runs on its result, not on the raw cell.
                var neu = Sicherung.Pfad("dateien", zeile[2]);
                if (!pfade.Add (neu))
                {
                    throw Dialoge.Feldfehler("dateien", "nennt den Pfad \"" + Dialoge.Kuerze(neu) + "\" für mehr als eine Datei.");
                }
                verschiebungen.Add((name, neu));
            }
            // Ein leerer neuer Pfad: die Datei bleibt, wo sie war.
        }
        // Deleting a grid row is not the same as leaving its new path empty: every file of the
        // backup must still appear once, or the grid is rejected.
        foreach (var datei in dateien)
        {
            if (!genannt.Contains (datei.Logisch))
            {
                throw Dialoge.Feldfehler("dateien", "nennt die Datei \"" + Dialoge.Kuerze(datei.Logisch) + "\" der Sicherung nicht (ein leerer neuer Pfad lässt sie, wo sie war).");
            }
        }
        return verschiebungen;
    }

    // Das Skript: USE [master], dann RESTORE DATABASE oder RESTORE LOG von allen Geräten mit WITH FILE, bei einer vollständigen Sicherung
    // die MOVE-Zuweisungen und REPLACE, bei einem Protokoll STOPAT, dazu RECOVERY oder NORECOVERY und STATS = 10.
    // Hinweise: ersetzt eine vorhandene Datenbank, Systemdatenbanken, NORECOVERY, Wechsel nach master, eigenes Dateiformat.
    internal static Aenderungsskript BaueSkript(string ziel, Quelle quelle, IReadOnlyList<(string Logisch, string Ziel)> verschiebungen, bool ersetzen,
        bool keineWiederherstellung, DateTime? zeitpunkt, bool zielExistiert, bool wellavikSql)
    {
        // The script first switches to master so that the session itself is not using the target
        // database. Each statement ends with a GO line and CRLF line ends.
        var bau = new StringBuilder("USE [master]").Append("\r\n").Append("GO\r\n");
        // Type L (log) becomes RESTORE LOG, while D (full) and I (differential) both become
        // RESTORE DATABASE. The target is bracket-quoted and each device path is written as a
        // string literal, so neither enters the script as raw text.
        bau.Append(quelle.Typ == 'L' ? "RESTORE LOG " : "RESTORE DATABASE ").Append(TsqlText.Klammer(ziel)).Append(" FROM ");
        // Every device of a striped set is listed in order and separated by commas, so two devices
        // give FROM DISK = first, DISK = second.
        for (var i = 0; i < quelle.Geraete.Count; i++)
        {
            bau.Append(i == 0 ? string.Empty : ", ").Append("DISK = ").Append(TsqlText.Literal (quelle.Geraete[i]));
        }
        // WITH FILE picks the backup set inside the media by its position, which comes from the
        // msdb history or from the dialog's position field.
        bau.Append(" WITH FILE = ").Append(quelle.Position.ToString(CultureInfo.InvariantCulture));
        // MOVE and REPLACE are written only for a full backup. For a differential or log source
        // AnwendenAsync passes an empty move list and has already refused REPLACE.
        if (quelle.Typ == 'D')
        {
            foreach (var (logisch, zielPfad) in verschiebungen)
            {
                bau.Append(", MOVE ").Append(TsqlText.Literal (logisch)).Append(" TO ").Append(TsqlText.Literal (zielPfad));
            }
            if (ersetzen)
            {
                bau.Append(", REPLACE");
            }
        }
        // STOPAT is written only for a log restore. The time is formatted with the invariant
        // culture as yyyy-MM-ddTHH:mm:ss, so seconds always appear, even when the input gave only
        // minutes.
        if (quelle.Typ == 'L' && zeitpunkt.HasValue)
        {
            bau.Append(", STOPAT = ").Append(TsqlText.Literal(zeitpunkt.Value.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)));
        }
        // STATS = 10 makes the server report progress in steps of ten percent.
        bau.Append(keineWiederherstellung ? ", NORECOVERY" : ", RECOVERY").Append(", STATS = 10").Append("\r\n").Append("GO\r\n");
        // Each note is checked on its own, so several can apply: an existing msdb target restored
        // from a full backup with REPLACE and NORECOVERY gets at least four notes.
        var hinweise = new List<string>(4);
        var klammer = TsqlText.Klammer(ziel);
        if (quelle.Typ == 'D' && zielExistiert && ersetzen)
        {
            hinweise.Add("REPLACE überschreibt die vorhandene Datenbank " + klammer + " samt ihren Daten.");
        }
        // These name checks ignore case, so "MSDB" and "Model" also get the system database notes.
        // AnwendenAsync never passes master or tempdb, because Zielname rejects them.
        if (string.Equals(ziel, "msdb", StringComparison.OrdinalIgnoreCase))
        {
            hinweise.Add(klammer + " ist eine Systemdatenbank: msdb enthält den Sicherungsverlauf und die Aufträge des Agent; RESTORE ersetzt beides durch den Stand der Sicherung (auch den Verlauf, aus dem dieser Dialog liest).");
        }
        if (string.Equals(ziel, "model", StringComparison.OrdinalIgnoreCase))
        {
            hinweise.Add(klammer + " ist eine Systemdatenbank: model ist die Vorlage jeder neuen Datenbank; RESTORE ändert, womit künftige Datenbanken beginnen.");
        }
        if (keineWiederherstellung)
        {
            hinweise.Add("NORECOVERY: Die Datenbank " + klammer + " bleibt im Zustand RESTORING, bis eine weitere Sicherung eingespielt oder RESTORE DATABASE " + klammer + " WITH RECOVERY ausgeführt wird.");
        }
        // The switch to master is noted whenever the target exists, whatever the backup type.
        if (zielExistiert)
        {
            hinweise.Add(HinweisWechselNachMaster);
        }
        if (wellavikSql)
        {
            hinweise.Add("Das Dateiformat von WellavikSQL ist ein eigenes: Eine .bak-Datei lässt sich nur am selben WellavikSQL-Server wiederherstellen und nicht mit SQL Server austauschen.");
        }
        return new Aenderungsskript(bau.ToString(), hinweise);
    }

    // Der Zeitpunkt des Protokolls: leer = kein STOPAT; eine Angabe setzt STOPAT (frühestens 1753-01-01).
    internal static DateTime? Zeitpunkt(Dialogfeld feld)
    {
        // An empty or whitespace-only value means no STOPAT, and AnwendenAsync then accepts the
        // field for any backup type.
        if (string.IsNullOrWhiteSpace(feld.Wert))
        {
            return null;
        }
        // The trimmed value must match one of ZeitFormate exactly: a space or a T between date and
        // time, with seconds optional. The result has no time zone (DateTimeStyles.None), and
        // values before FruehesterZeitpunkt are rejected like unparseable ones.
        if (DateTime.TryParseExact(feld.Wert.Trim(), ZeitFormate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var wert) && wert >= FruehesterZeitpunkt)
        {
            return wert;
        }
        throw Dialoge.Feldfehler(feld.Kennung, "braucht einen Zeitpunkt der Form 2026-10-10 12:30:45 (frühestens 1753-01-01).");
    }

    // Der erste freie Name fürs Ziel einer Wiederherstellung unter diesem Namen: der Name selbst, sonst der Name + _wh, dann _wh2, _wh3 usw.
    private static async ValueTask<string> FreierNameAsync(DbConnection verbindung, string name, CancellationToken ct)
    {
        // At most 100 candidates are tried. Attempt 1 is the name itself, attempt 2 adds _wh,
        // attempt 3 adds _wh2, and so on up to _wh99 at attempt 100. A name longer than 100
        // characters is cut to 100 before the suffix is added.
        for (var versuch = 1; versuch <= 100; versuch++)
        {
            var kandidat = versuch == 1
                ? name
                : (name.Length > 100 ? name[..100] : name) + "_wh" + (versuch == 2 ? string.Empty : (versuch - 1).ToString(CultureInfo.InvariantCulture));
            // Each candidate is looked up in sys.databases as a parameter, one query per attempt.
            // A candidate counts as taken only when the returned name equals it ignoring case.
            var zeile = await Dialoge.LiesZeileAsync(verbindung, "SELECT d.name FROM sys.databases AS d WHERE d.name = @n", new[] { ("@n", kandidat) }, ct).ConfigureAwait(false);
            if (zeile is null || !string.Equals(Skripte.Text(Dialoge.Wert(zeile, "name"), 512), kandidat, StringComparison.OrdinalIgnoreCase))
            {
                return kandidat;
            }
        }
        // Reached only when all 100 candidates are taken.
        throw new InvalidOperationException("Für \"" + Dialoge.Kuerze(name) + "\" findet der Dialog keinen freien Namen für die Zieldatenbank.");
    }

    // Der Name einer Datenbank im Zustand RESTORING, die zu diesem Namen gehört: der Name selbst oder ein _wh-Name mit Nummer;
    // null, wenn es keine gibt oder die Abfrage scheitert.
    private static async ValueTask<string?> WiederherstellendeAsync(DbConnection verbindung, string stamm, CancellationToken ct)
    {
        // Returning such a name makes ErzeugeAsync propose a database still in RESTORING, for
        // example after a NORECOVERY script from this dialog, instead of a new free name.
        List<Dictionary<string, object?>> zeilen;
        try
        {
            // Die neueste zuerst.
            zeilen = await LiesZeilenAsync (verbindung, "SELECT d.database_id, d.name FROM sys.databases AS d WHERE d.state_desc = N'RESTORING' ORDER BY d.database_id DESC", System.Array.Empty<(string, object?)>(), ct).ConfigureAwait (false);
        }
        catch (DbException)
        {
            // A failed query gives null, and the caller then falls back to FreierNameAsync; a
            // failure caused by cancellation is rethrown as cancellation instead.
            ct.ThrowIfCancellationRequested();
            return null;
        }
        // The stem is cut to 100 characters the same way FreierNameAsync cuts the name, so _wh
        // names made for long names still match.
        var muster = stamm.Length > 100 ? stamm[..100] : stamm;
        // Rows come newest first by database_id, so when several matching databases are RESTORING,
        // the most recently created one is returned.
        foreach (var zeile in zeilen)
        {
            // Names that are null or empty after Skripte.Text are skipped.
            var name = Skripte.Text(Dialoge.Wert (zeile, "name"), 512);
            if (name is null || name.Length == 0)
            {
                continue;
            }
            // Der Name selbst.
            if (string.Equals (name, stamm, StringComparison.OrdinalIgnoreCase))
            {
                return name;
            }
            // Ein _wh-Name, gefolgt höchstens von Ziffern.
            if (name.StartsWith (muster + "_wh", StringComparison.OrdinalIgnoreCase) && name.AsSpan(muster.Length + 3).IndexOfAnyExceptInRange ('0', '9') < 0)
            {
                // After the _wh suffix the rest must be empty or digits only, which is when
                // IndexOfAnyExceptInRange returns -1. For stem "Verkauf", Verkauf_wh and
                // Verkauf_wh12 match, but Verkauf_whx and Verkauf_wh1a do not.
                return name;
            }
        }
        return null;
    }

    // Die Nummer des Satzes aus den Merkmalen des Knotens (backup_set_id), null, wenn keine da ist.
    private static long? Nummer(Knoten eintrag)
    {
        var merkmale = eintrag.Merkmale;
        // NumberStyles.None accepts plain digits only. A value with a sign, spaces or separators
        // therefore gives null, just like a missing key or missing Merkmale.
        return merkmale is null || !long.TryParse(merkmale.GetValueOrDefault("backup_set_id"), NumberStyles.None, CultureInfo.InvariantCulture, out var wert) ? null : wert;
    }

    // Der Dialog für eine Datenbank oder einen Eintrag des Sicherungsverlaufs: Quelle ist der Eintrag selbst, sonst die neueste
    // vollständige Sicherung der Datenbank im Verlauf, ohne sie eine Datei. Ziel ist eine Datenbank, die schon wiederhergestellt wird,
    // sonst der erste freie Name. Das Dateiraster zeigt die Dateien der Sicherung mit ihren Standardpfaden.
    internal static async ValueTask<Dialogmodell> ErzeugeAsync(Sitzungskontext k, Knoten knoten, CancellationToken ct)
    {
        // Cancellation and the restore capability are checked before any database access.
        ct.ThrowIfCancellationRequested();
        Sicherheit.Verlange(k, Faehigkeit.Wiederherstellung);
        // A node of another kind, or one whose object names no database or an empty one, is
        // rejected.
        if (knoten.Art is not (Knotenart.Datenbank or Knotenart.Sicherungseintrag) || knoten.Objekt?.Datenbank is not { Length: > 0 } db)
        {
            throw new ArgumentException($"Der Knoten \"{knoten.Kennung}\" ({knoten.Art}) nennt keine Datenbank; wiederherstellen lässt sich eine Datenbank oder ein Eintrag des Sicherungsverlaufs.", nameof(knoten));
        }
        var verlauf = await Sicherung.LadeVerlaufAsync(k.Verbindung, db, ct).ConfigureAwait(false);
        // For a history entry node, that entry itself is the source. For a database node it is the
        // first entry of the loaded history whose typ is D. If none qualifies or its set id cannot
        // be parsed, nummer stays null and the dialog falls back to a file source.
        var eintrag = knoten.Art == Knotenart.Sicherungseintrag ? knoten : verlauf.Find(e => e.Merkmale?.GetValueOrDefault("typ") == "D");
        var nummer = eintrag is null ? null : Nummer(eintrag);
        // Each history entry gives one grid row with the columns of VerlaufKopf; missing values
        // become empty strings, and the size is divided by 1024 before Dialoge.MegabyteText
        // formats it.
        var verlaufZeilen = verlauf.Select(e => (IReadOnlyList<string>)
        [
            e.Merkmale?.GetValueOrDefault("backup_set_id") ?? string.Empty,
            Sicherung.ArtName(e.Merkmale?.GetValueOrDefault("typ")),
            e.Merkmale?.GetValueOrDefault("beginn") ?? string.Empty,
            long.TryParse(e.Merkmale?.GetValueOrDefault("groesse"), NumberStyles.None, CultureInfo.InvariantCulture, out var groesse) ? Dialoge.MegabyteText(groesse / 1024) : string.Empty,
            e.Merkmale?.GetValueOrDefault("datei") ?? string.Empty,
        ]).ToList();
        // The target proposal is computed once and serves both as the field value and as the stem
        // of the default file paths.
        var ziel = await WiederherstellendeAsync(k.Verbindung, db, ct).ConfigureAwait(false)
            ?? await FreierNameAsync(k.Verbindung, db, ct).ConfigureAwait(false);
        var dateiZeilen = new List<IReadOnlyList<string>>();
        string quellhinweis;
        if (nummer is { } satz)
        {
            try
            {
                // If reading the set, its files or the instance settings fails, the three caught
                // exception kinds become a note on the Dateien page and the dialog still opens.
                var quelle = await LeseSatzAsync(k.Verbindung, satz, ct).ConfigureAwait(false);
                // The file grid is filled only for a full backup. For a differential or log set it
                // stays empty, in line with AnwendenAsync rejecting grid changes for those types.
                if (quelle.Typ == 'D')
                {
                    var dateien = await LeseDateienAsync(k.Verbindung, quelle, ct).ConfigureAwait(false);
                    var pfade = StandardPfade(dateien, ziel, await Instanz.LiesAsync(k.Verbindung, ct).ConfigureAwait(false));
                    for (var i = 0; i < dateien.Count; i++)
                    {
                        // The row columns follow DateiKopf: logical name, original path, proposed
                        // new path, file type.
                        dateiZeilen.Add([dateien[i].Logisch, dateien[i].Ursprung, pfade[i], dateien[i].Art]);
                    }
                }
                quellhinweis = "Satz " + satz.ToString(CultureInfo.InvariantCulture) + " aus dem Sicherungsverlauf.";
            }
            catch (Exception fehler) when (fehler is InvalidOperationException or ArgumentException or DbException)
            {
                // A cancellation that arrived as one of the caught exceptions is rethrown rather
                // than turned into a note.
                ct.ThrowIfCancellationRequested();
                quellhinweis = "Die Sicherung lässt sich nicht lesen: " + Dialoge.Kuerze(fehler.Message);
            }
        }
        else
        {
            quellhinweis = "Der Sicherungsverlauf nennt keine vollständige Sicherung; wählen Sie eine Datei.";
        }
        // Both grids are serialized with Dialogfeld.RasterText and also passed on as row lists.
        var verlaufText = Dialogfeld.RasterText(verlaufZeilen);
        var dateiText = Dialogfeld.RasterText(dateiZeilen);
        var eintragText = nummer?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        // The page and field identifiers here must match Spezifikation and the Pflicht calls in
        // AnwendenAsync. The position field allows 1 to MaxZeilen, the same range Zahl enforces,
        // and the history grid is locked.
        return new Dialogmodell(Dialogart.Wiederherstellen, "Datenbank wiederherstellen – " + db, knoten, new[]
        {
            new Dialogseite("allgemein", "Allgemein", new[]
            {
                Dialoge.Lesen("datenbank", "Datenbank", db),
                Dialoge.Auswahl("quelle", "Quelle", nummer is null ? QuelleDatei : QuelleVerlauf, QuellenListe),
                Dialoge.Textfeld("verlaufseintrag", "Satz aus dem Sicherungsverlauf", eintragText),
                Dialoge.Textfeld("datei", "Sicherungsdatei", string.Empty),
                new Dialogfeld("position", "Position in der Datei", Feldart.Zahl, "1", "1", Minimum: 1, Maximum: MaxZeilen),
                Dialoge.Textfeld("zieldatenbank", "Zieldatenbank", ziel, pflicht: true),
                new Dialogfeld("verlauf", "Sicherungsverlauf", Feldart.Raster, verlaufText, verlaufText, Gesperrt: true,
                    Rasterspalten: VerlaufKopf, Rasterzeilen: verlaufZeilen),
            }),
            new Dialogseite("dateien", "Dateien", new[]
            {
                new Dialogfeld("dateien", "Dateien", Feldart.Raster, dateiText, dateiText, Rasterspalten: DateiKopf, Rasterzeilen: dateiZeilen),
                Dialoge.Lesen("quellhinweis", "Quelle", quellhinweis),
            }),
            new Dialogseite("optionen", "Optionen", new[]
            {
                Dialoge.Schalter("ersetzen", "Vorhandene Datenbank überschreiben (REPLACE)", "0"),
                Dialoge.Auswahl("zustand", "Zustand nach der Wiederherstellung", "RECOVERY", ZustandListe),
                Dialoge.Textfeld("zeitpunkt", "Zeitpunkt (STOPAT)", string.Empty),
                Dialoge.Lesen("hinweis", "Hinweis", HinweisWechselNachMaster),
            }),
        });
    }

    // Prüft den Dialog und baut das Skript der Wiederherstellung.
    internal static async ValueTask<Aenderungsskript> AnwendenAsync(Sitzungskontext k, Dialogmodell m, CancellationToken ct)
    {
        // Every value is read again from the returned model, and the source is loaded from the
        // server again; apart from the field values, nothing computed by ErzeugeAsync is reused.
        ct.ThrowIfCancellationRequested();
        Sicherheit.Verlange(k, Faehigkeit.Wiederherstellung);
        // The model must still carry its node, and that node must be a database or a history
        // entry.
        var bezug = m.Bezug ?? throw new ArgumentException("Dem Dialogmodell fehlt der Bezug (Knoten).", nameof(m));
        if (bezug.Art is not (Knotenart.Datenbank or Knotenart.Sicherungseintrag))
        {
            throw new ArgumentException($"Das Dialogmodell bezieht sich auf {bezug.Art}; wiederherstellen lässt sich eine Datenbank oder ein Eintrag des Sicherungsverlaufs.", nameof(m));
        }
        // Dialoge.Pruefe checks the model against Spezifikation, and the read-only database field
        // must still equal the node's database.
        var felder = Dialoge.Pruefe(m, Spezifikation);
        Dialoge.Gleich(felder, "allgemein", "datenbank", bezug.Objekt?.Datenbank);
        // All fields are read and checked before the server is asked for the source, so a
        // malformed option fails without a query.
        var ziel = Zielname(Pflicht(felder, "allgemein", "zieldatenbank").Wert);
        var art = Dialoge.AusListe(Pflicht(felder, "allgemein", "quelle"), QuellenListe);
        // The position is checked even for a history source, although there the set's own position
        // from msdb is used.
        var position = Zahl(Pflicht(felder, "allgemein", "position"), MaxZeilen);
        var ersetzen = Dialoge.Wahrheit(Pflicht(felder, "optionen", "ersetzen"));
        var keineWiederherstellung = Dialoge.AusListe(Pflicht(felder, "optionen", "zustand"), ZustandListe) == "NORECOVERY";
        var zeitpunkt = Zeitpunkt(Pflicht(felder, "optionen", "zeitpunkt"));
        var rasterFeld = Pflicht(felder, "dateien", "dateien");
        Quelle quelle;
        // A history source needs a positive integer of plain digits as its set number. A file
        // source has its path normalized by Sicherung.Pfad, and its set is found by position in
        // the file header.
        if (art == QuelleVerlauf)
        {
            if (!long.TryParse(Pflicht(felder, "allgemein", "verlaufseintrag").Wert, NumberStyles.None, CultureInfo.InvariantCulture, out var nummer) || nummer <= 0)
            {
                throw Dialoge.Feldfehler("verlaufseintrag", "braucht die Nummer eines Satzes aus dem Sicherungsverlauf (eine positive ganze Zahl).");
            }
            quelle = await LeseSatzAsync(k.Verbindung, nummer, ct).ConfigureAwait(false);
        }
        else
        {
            var datei = Sicherung.Pfad("datei", Pflicht(felder, "allgemein", "datei").Wert);
            quelle = await LeseKopfAsync(k.Verbindung, datei, position, ct).ConfigureAwait(false);
        }
        // Existence is checked with the same case-insensitive name comparison as in
        // FreierNameAsync.
        var vorhanden = await Dialoge.LiesZeileAsync(k.Verbindung, "SELECT d.name FROM sys.databases AS d WHERE d.name = @n", new[] { ("@n", ziel) }, ct).ConfigureAwait(false);
        var zielExistiert = vorhanden is not null && string.Equals(Skripte.Text(Dialoge.Wert(vorhanden, "name"), 512), ziel, StringComparison.OrdinalIgnoreCase);
        // The rules by type: a full restore onto an existing target needs REPLACE, REPLACE is
        // refused for differential and log, and STOPAT is refused unless the source is a log. A
        // differential or log restore onto an existing database passes without REPLACE.
        if (zielExistiert && quelle.Typ == 'D' && !ersetzen)
        {
            throw Dialoge.Feldfehler("ersetzen", "braucht ein Ja: Die Zieldatenbank " + TsqlText.Klammer(ziel) + " existiert; wählen Sie Ersetzen (REPLACE) oder einen anderen Namen.");
        }
        if (quelle.Typ != 'D' && ersetzen)
        {
            throw Dialoge.Feldfehler("ersetzen", "gilt nur für vollständige Sicherungen (REPLACE gibt es bei RESTORE LOG und bei einer differenziellen Sicherung nicht).");
        }
        if (quelle.Typ != 'L' && zeitpunkt.HasValue)
        {
            throw Dialoge.Feldfehler("zeitpunkt", "gilt nur für Protokollsicherungen (STOPAT gibt es nur bei RESTORE LOG).");
        }
        var verschiebungen = new List<(string Logisch, string Ziel)>();
        // Only a full backup gets MOVE assignments. Its file list is read again for the chosen
        // source, and the new paths are checked against files of other databases.
        if (quelle.Typ == 'D')
        {
            var dateien = await LeseDateienAsync(k.Verbindung, quelle, ct).ConfigureAwait(false);
            var instanz = await Instanz.LiesAsync(k.Verbindung, ct).ConfigureAwait(false);
            verschiebungen = Verschiebungen(dateien, ziel, instanz, rasterFeld);
            await PruefeKollisionAsync(k.Verbindung, ziel, verschiebungen, ct).ConfigureAwait(false);
        }
        else if (Sicherheit.RasterGeaendert(rasterFeld))
        {
            // For a differential or log source the file grid must stay unchanged, because no MOVE
            // is written for it.
            throw Dialoge.Feldfehler("dateien", "gilt nur für vollständige Sicherungen (eine differenzielle Sicherung und ein Protokoll kennen kein MOVE).");
        }
        // The server flag from the session capabilities decides whether the WellavikSQL format
        // note is added.
        return BaueSkript(ziel, quelle, verschiebungen, ersetzen, keineWiederherstellung, zeitpunkt, zielExistiert, k.Faehigkeiten.Server.IstWellavikSql);
    }

    // Ein neuer Pfad, den schon eine andere Datenbank benutzt, wird abgewiesen.
    private static async ValueTask PruefeKollisionAsync(DbConnection verbindung, string ziel, List<(string Logisch, string Ziel)> verschiebungen, CancellationToken ct)
    {
        // With no moves there is no path to check, and the IN list below would otherwise be empty.
        if (verschiebungen.Count == 0)
        {
            return;
        }
        // The paths are inlined into an IN list as literals via TsqlText.Literal; only the target
        // name is passed as a parameter.
        var liste = new StringBuilder();
        foreach (var (_, pfad) in verschiebungen)
        {
            liste.Append(liste.Length == 0 ? string.Empty : ", ").Append(TsqlText.Literal(pfad));
        }
        // Files of the target database itself are excluded, so replacing a database over its own
        // files is not reported as a collision. If the target does not exist, DB_ID gives NULL and
        // ISNULL turns it into -1.
        var abfrage = "SELECT d.name AS datenbank, mf.physical_name FROM sys.master_files AS mf JOIN sys.databases AS d ON d.database_id = mf.database_id WHERE mf.database_id <> ISNULL(DB_ID(@z), -1) AND mf.physical_name IN (" + liste.ToString() + ")";
        foreach (var zeile in await LiesZeilenAsync(verbindung, abfrage, new[] { ("@z", (object?)ziel) }, ct).ConfigureAwait(false))
        {
            // Returned paths are compared with the requested ones ignoring case; the first match
            // aborts with the name of the database that uses the file.
            var belegt = Skripte.Text(Dialoge.Wert(zeile, "physical_name"), 260);
            if (belegt is null)
            {
                continue;
            }
            foreach (var (_, pfad) in verschiebungen)
            {
                if (string.Equals(pfad, belegt, StringComparison.OrdinalIgnoreCase))
                {
                    throw Dialoge.Feldfehler("dateien", $"nennt den Pfad \"{Dialoge.Kuerze(pfad)}\", den die Datenbank \"{Dialoge.Kuerze(Skripte.Text(Dialoge.Wert(zeile, "datenbank"), 512) ?? "?")}\" benutzt.");
                }
            }
        }
    }

    // Der Name der Zieldatenbank; master und tempdb lassen sich nicht wiederherstellen.
    private static string Zielname(string name)
    {
        // Sicherheit.PruefeName checks the name for the field. After that, master and tempdb are
        // rejected in any letter case, while msdb and model pass and get notes in BaueSkript.
        var geprueft = Sicherheit.PruefeName("zieldatenbank", name);
        if (!geprueft.Equals("master", StringComparison.OrdinalIgnoreCase) && !geprueft.Equals("tempdb", StringComparison.OrdinalIgnoreCase))
        {
            return geprueft;
        }
        throw Dialoge.Feldfehler("zieldatenbank", "nennt " + geprueft + "; diese Datenbank lässt sich hier nicht wiederherstellen.");
    }

    private static Dialogfeld Pflicht(Dialoge.Felder felder, string seite, string feld)
    {
        // Every field AnwendenAsync reads goes through this lookup, and a missing field means the
        // model does not have the shape ErzeugeAsync builds.
        return felder.Hole(seite, feld) ?? throw Dialoge.Feldfehler(feld, "fehlt auf der Seite \"" + seite + "\": das Dialogmodell stammt nicht vom Plugin.");
    }

    private static int Zahl(Dialogfeld feld, int maximum)
    {
        // NumberStyles.None accepts digits only, so with maximum MaxZeilen the values "0", "-1",
        // "+3" and "1001" are all rejected.
        if (!int.TryParse(feld.Wert, NumberStyles.None, CultureInfo.InvariantCulture, out var wert) || wert < 1 || wert > maximum)
        {
            throw Dialoge.Feldfehler(feld.Kennung, "braucht eine ganze Zahl von 1 bis " + maximum.ToString(CultureInfo.InvariantCulture) + ".");
        }
        return wert;
    }

    private static char TypVonBuchstabe(string? typ) => typ switch
    {
        "D" => 'D',
        "I" => 'I',
        "L" => 'L',
        _ => '?',
    };

    // Die gewählte Sicherung aus dem Sicherungsverlauf: ihr type, ihre Geräte (device_type 2 = DISK, 102 = ein Sicherungsmedium
    // auf Platte) und ihre Position im Mediensatz.
    private static async ValueTask<Quelle> LeseSatzAsync(DbConnection verbindung, long nummer, CancellationToken ct)
    {
        // The set is looked up by backup_set_id as a parameter, and only the first returned row is
        // used.
        var satz = await LiesZeilenAsync(verbindung, "SELECT s.database_name, s.type, s.position, s.media_set_id FROM msdb.dbo.backupset AS s WHERE s.backup_set_id = @id", new[] { ("@id", (object?)nummer) }, ct).ConfigureAwait(false);
        if (satz.Count == 0)
        {
            throw new InvalidOperationException("Den Satz " + nummer.ToString(CultureInfo.InvariantCulture) + " gibt es im Sicherungsverlauf nicht (mehr).");
        }
        var zeile = satz[0];
        var typ = TypVonBuchstabe(Skripte.Text(Dialoge.Wert(zeile, "type"), 8)?.Trim());
        if (typ == '?')
        {
            throw Dialoge.Feldfehler("verlaufseintrag", "nennt einen Satz, der weder vollständig noch differenziell noch ein Protokoll ist; solche Sicherungen stellt der Dialog nicht wieder her.");
        }
        // A missing or out-of-range position falls back to 1, the first set on the media.
        var position = (int)(Skripte.Zahl(Dialoge.Wert(zeile, "position")) is { } p && p is >= 1 and <= 2147483647 ? p : 1);
        // Without a media_set_id the device query runs with 0; if it then finds no devices, the
        // error after the loop follows.
        var medien = Skripte.Zahl(Dialoge.Wert(zeile, "media_set_id")) ?? 0;
        var geraete = new List<string>();
        // Devices come in family order and appear in that order in the script. One device that is
        // not on disk rejects the whole set.
        foreach (var gerät in await LiesZeilenAsync(verbindung, GeraeteAbfrage, new[] { ("@m", (object?)medien) }, ct).ConfigureAwait(false))
        {
            if (Skripte.Zahl(Dialoge.Wert(gerät, "device_type")) is not (2 or 102))
            {
                // Kein Gerät auf Platte: der Dialog stellt nur Sicherungen aus Dateien wieder her.
                throw Dialoge.Feldfehler("verlaufseintrag", "nennt einen Satz, der nicht auf einer Datei liegt; der Dialog stellt nur Sicherungen aus Dateien wieder her.");
            }
            // Each device path goes through Sicherung.Pfad for the field verlaufseintrag, so a
            // rejected path is reported on that field.
            geraete.Add (Sicherung.Pfad("verlaufseintrag", Skripte.Text(Dialoge.Wert(gerät, "physical_device_name"), 260)));
        }
        if (geraete.Count == 0)
        {
            throw new InvalidOperationException("Zum Satz " + nummer.ToString(CultureInfo.InvariantCulture) + " nennt der Sicherungsverlauf keine Datei.");
        }
        // The database name stored with the set is carried along in Quelle.
        return new Quelle(geraete, position, typ, Skripte.Text(Dialoge.Wert(zeile, "database_name"), 512));
    }

    // Der gewählte Satz aus dem Kopf einer Datei (BackupType 1 = vollständig, 5 = differenziell, 2 = Protokoll).
    private static async ValueTask<Quelle> LeseKopfAsync(DbConnection verbindung, string datei, int position, CancellationToken ct)
    {
        List<Dictionary<string, object?>> zeilen;
        try
        {
            // HEADERONLY lists every set in the file; the file path is inlined as a string
            // literal.
            zeilen = await LiesZeilenAsync(verbindung, "RESTORE HEADERONLY FROM DISK = " + TsqlText.Literal(datei), System.Array.Empty<(string, object?)>(), ct).ConfigureAwait(false);
        }
        catch (DbException fehler)
        {
            // A database error is wrapped as InvalidOperationException unless cancellation caused
            // it, in which case cancellation is rethrown.
            ct.ThrowIfCancellationRequested();
            throw new InvalidOperationException("Die Sicherungsdatei lässt sich nicht lesen: " + Dialoge.Kuerze(fehler.Message), fehler);
        }
        // The row whose Position equals the requested one is chosen, and its BackupType is mapped
        // to the same letters as the history types.
        foreach (var zeile in zeilen)
        {
            if (Skripte.Zahl(Dialoge.Wert(zeile, "Position")) == position)
            {
                var typ = Skripte.Zahl(Dialoge.Wert(zeile, "BackupType")) switch
                {
                    1 => 'D',
                    5 => 'I',
                    2 => 'L',
                    _ => '?',
                };
                if (typ == '?')
                {
                    throw Dialoge.Feldfehler("position", "nennt einen Satz, der weder vollständig noch differenziell noch ein Protokoll ist; solche Sicherungen stellt der Dialog nicht wieder her.");
                }
                return new Quelle(new[] { datei }, position, typ, Skripte.Text(Dialoge.Wert(zeile, "DatabaseName"), 512));
            }
        }
        // For example, a file with 3 sets and position 5 ends here, and the message reports the 3
        // sets.
        throw Dialoge.Feldfehler("position", "nennt eine Position, die es in der Datei nicht gibt (sie enthält " + zeilen.Count.ToString(CultureInfo.InvariantCulture) + " Sicherungssätze).");
    }

    // Steuerzeichen im Text?
    private static bool HatSteuerzeichen(string text)
    {
        // Any character for which char.IsControl is true, such as a tab or a line break, counts.
        foreach (var zeichen in text)
        {
            if (char.IsControl(zeichen))
            {
                return true;
            }
        }
        return false;
    }

    // Die Dateiliste der Quelle (mit WITH FILE): die logischen Namen für die MOVE-Zuweisungen.
    private static async ValueTask<List<Sicherungsdatei>> LeseDateienAsync(DbConnection verbindung, Quelle quelle, CancellationToken ct)
    {
        // The statement repeats the FROM and WITH FILE part of BaueSkript, so the file list
        // belongs to exactly the set the script restores.
        var medien = new StringBuilder("RESTORE FILELISTONLY FROM ");
        for (var i = 0; i < quelle.Geraete.Count; i++)
        {
            medien.Append(i == 0 ? string.Empty : ", ").Append("DISK = ").Append(TsqlText.Literal (quelle.Geraete[i]));
        }
        medien.Append(" WITH FILE = ").Append(quelle.Position.ToString(CultureInfo.InvariantCulture));
        List<Dictionary<string, object?>> zeilen;
        try
        {
            zeilen = await LiesZeilenAsync (verbindung, medien.ToString(), System.Array.Empty<(string, object?)>(), ct).ConfigureAwait (false);
        }
        catch (DbException fehler)
        {
            ct.ThrowIfCancellationRequested();
            throw new InvalidOperationException("Die Sicherung lässt sich nicht lesen: " + Dialoge.Kuerze(fehler.Message), fehler);
        }
        var dateien = new List<Sicherungsdatei>(zeilen.Count);
        foreach (var zeile in zeilen)
        {
            // A null from Skripte.Text counts as invalid, like an empty name or one with a control
            // character, and one bad name rejects the whole list.
            var logisch = Skripte.Text(Dialoge.Wert(zeile, "LogicalName"), 512);
            // Eine Datei ohne gültigen Namen (leer, zu lang oder mit Steuerzeichen) wird abgewiesen.
            if (logisch is null || logisch.Length == 0 || HatSteuerzeichen(logisch))
            {
                throw new InvalidOperationException("Die Sicherung nennt eine Datei ohne gültigen logischen Namen (leer, zu lang oder mit Steuerzeichen).");
            }
            // A missing physical name or type becomes an empty string. The type is trimmed, and
            // StandardPfade later uses it to choose between the data and log default paths.
            dateien.Add(new Sicherungsdatei(logisch, Skripte.Text(Dialoge.Wert(zeile, "PhysicalName"), 260) ?? string.Empty, Skripte.Text(Dialoge.Wert(zeile, "Type"), 8)?.Trim() ?? string.Empty));
        }
        // An empty file list is an error, so callers always receive at least one file.
        if (dateien.Count <= 0)
        {
            throw new InvalidOperationException("Die Sicherung nennt keine Datei.");
        }
        return dateien;
    }

    // Liest höchstens MaxZeilen Zeilen mit je höchstens MaxSpalten Spalten.
    private static async ValueTask<List<Dictionary<string, object?>>> LiesZeilenAsync(DbConnection verbindung, string text, (string Name, object? Wert)[] parameter, CancellationToken ct)
    {
        // The command is disposed when the method returns, and each parameter is added by name
        // with its given value.
        await using var befehl = verbindung.CreateCommand();
        befehl.CommandText = text;
        foreach (var (name, wert) in parameter)
        {
            var parameterobjekt = befehl.CreateParameter();
            parameterobjekt.ParameterName = name;
            parameterobjekt.Value = wert;
            befehl.Parameters.Add(parameterobjekt);
        }
        var zeilen = new List<Dictionary<string, object?>>();
        await using (var leser = await befehl.ExecuteReaderAsync (ct).ConfigureAwait (false))
        {
            // A statement without a result set gives an empty list.
            if (leser.FieldCount == 0)
            {
                return zeilen;
            }
            // Example: a result with 300 columns gives dictionaries of the first 256, and reading
            // stops after 1000 rows even if more remain.
            var spalten = System.Math.Min(leser.FieldCount, MaxSpalten);
            while (zeilen.Count < MaxZeilen && await leser.ReadAsync (ct).ConfigureAwait (false))
            {
                // Keys ignore case, so "position" finds the Position column. For duplicate column
                // names only the first is kept, unnamed columns are skipped, and DBNull becomes
                // null.
                var zeile = new Dictionary<string, object?>(spalten, StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < spalten; i++)
                {
                    var name = leser.GetName(i);
                    if (name.Length > 0 && !zeile.ContainsKey (name))
                    {
                        zeile[name] = leser.IsDBNull(i) ? null : leser.GetValue(i);
                    }
                }
                zeilen.Add(zeile);
            }
        }
        return zeilen;
    }

    private static readonly string[] QuellenListe = { QuelleVerlauf, QuelleDatei };
    private static readonly string[] ZustandListe = { "RECOVERY", "NORECOVERY" };
    /// <summary>
    /// DateiKopf sets the grid's column order: Verschiebungen reads indexes 0 and 2 and takes the
    /// column count from its length.
    /// </summary>
    private static readonly string[] DateiKopf = { "Logischer Name", "Ursprünglicher Pfad", "Neuer Pfad", "Art" };
    private static readonly string[] VerlaufKopf = { "Nr", "Art", "Beginn", "Größe (MB)", "Datei" };
    /// <summary>
    /// Seconds are optional, and date and time may be separated by a space or a T; any other layout
    /// fails TryParseExact.
    /// </summary>
    private static readonly string[] ZeitFormate = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm" };
    /// <summary>
    /// Zeitpunkt rejects values earlier than this.
    /// </summary>
    private static readonly DateTime FruehesterZeitpunkt = new(1753, 1, 1, 0, 0, 0, DateTimeKind.Unspecified);

    /// <summary>
    /// The page and field layout that Dialoge.Pruefe checks the returned model against; it must
    /// list the same identifiers ErzeugeAsync creates.
    /// </summary>
    private static readonly Dialoge.Spezifikation Spezifikation = new Dialoge.Spezifikation()
        .Seite("allgemein",
            ("datenbank", Feldart.Nurlesen),
            ("quelle", Feldart.Auswahl),
            ("verlaufseintrag", Feldart.Text),
            ("datei", Feldart.Text),
            ("position", Feldart.Zahl),
            ("zieldatenbank", Feldart.Text),
            ("verlauf", Feldart.Raster))
        .Seite("dateien",
            ("dateien", Feldart.Raster),
            ("quellhinweis", Feldart.Nurlesen))
        .Seite("optionen",
            ("ersetzen", Feldart.Wahrheit),
            ("zustand", Feldart.Auswahl),
            ("zeitpunkt", Feldart.Text),
            ("hinweis", Feldart.Nurlesen));
}
