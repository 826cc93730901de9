/*
 * Reads one database's properties into a three-page dialog model and holds the shared data
 * AnwendenAsync relies on: the option table, the file grid columns with their cell indexes, and
 * size limits. DatenbankAsync loads the sys.databases row, the file list, the used pages and the
 * last full backup. OptionFeld turns each Optionen entry into a field, and Dateizeile turns each
 * file into a grid row. Dateizeile writes sizes in the text forms the parsing methods accept back,
 * such as "64 MB", "10 %" and "unbegrenzt". The two Spezifikation properties describe the same
 * pages and field kinds the models contain.
 */
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>Eigenschaftendialoge einer Datenbank und einer Tabelle.</summary>
internal static partial class DialogeDatenbank
{
    /// <summary>Die veränderbaren Optionen.</summary>
    private static readonly Option[] Optionen =
    [
        new("recovery", "Wiederherstellungsmodell", Feldart.Auswahl, "recovery_model_desc", "SET RECOVERY {0}", An: "ON", Aus: "OFF", Liste: ["FULL", "BULK_LOGGED", "SIMPLE"]),
        new("kompatibilitaet", "Kompatibilitätsstufe", Feldart.Auswahl, "compatibility_level", "SET COMPATIBILITY_LEVEL = {0}", An: "ON", Aus: "OFF"),
        new("sortierung", "Sortierung", Feldart.Text, "collation_name", "COLLATE {0}", An: "ON", Aus: "OFF"),
        new("auto_close", "AUTO_CLOSE", Feldart.Wahrheit, "is_auto_close_on", "SET AUTO_CLOSE {0}", An: "ON", Aus: "OFF"),
        new("auto_shrink", "AUTO_SHRINK", Feldart.Wahrheit, "is_auto_shrink_on", "SET AUTO_SHRINK {0}", An: "ON", Aus: "OFF"),
        new("auto_create_stats", "AUTO_CREATE_STATISTICS", Feldart.Wahrheit, "is_auto_create_stats_on", "SET AUTO_CREATE_STATISTICS {0}", An: "ON", Aus: "OFF"),
        new("auto_update_stats", "AUTO_UPDATE_STATISTICS", Feldart.Wahrheit, "is_auto_update_stats_on", "SET AUTO_UPDATE_STATISTICS {0}", An: "ON", Aus: "OFF"),
        new("read_only", "Datenbank schreibgeschützt (READ_ONLY)", Feldart.Wahrheit, "is_read_only", "SET {0}", An: "READ_ONLY", Aus: "READ_WRITE"),
        new("benutzerzugriff", "Benutzerzugriff", Feldart.Auswahl, "user_access_desc", "SET {0}", An: "ON", Aus: "OFF", Liste: ["MULTI_USER", "SINGLE_USER", "RESTRICTED_USER"]),
        new("seitenpruefung", "Seitenprüfung (PAGE_VERIFY)", Feldart.Auswahl, "page_verify_option_desc", "SET PAGE_VERIFY {0}", An: "ON", Aus: "OFF", Liste: ["NONE", "TORN_PAGE_DETECTION", "CHECKSUM"]),
        new("snapshot_isolation", "ALLOW_SNAPSHOT_ISOLATION", Feldart.Wahrheit, "snapshot_isolation_state", "SET ALLOW_SNAPSHOT_ISOLATION {0}", An: "ON", Aus: "OFF"),
        new("read_committed_snapshot", "READ_COMMITTED_SNAPSHOT", Feldart.Wahrheit, "is_read_committed_snapshot_on", "SET READ_COMMITTED_SNAPSHOT {0}", An: "ON", Aus: "OFF"),
        new("ansi_null_default", "ANSI_NULL_DEFAULT", Feldart.Wahrheit, "is_ansi_null_default_on", "SET ANSI_NULL_DEFAULT {0}", An: "ON", Aus: "OFF"),
        new("ansi_nulls", "ANSI_NULLS", Feldart.Wahrheit, "is_ansi_nulls_on", "SET ANSI_NULLS {0}", An: "ON", Aus: "OFF"),
        new("ansi_padding", "ANSI_PADDING", Feldart.Wahrheit, "is_ansi_padding_on", "SET ANSI_PADDING {0}", An: "ON", Aus: "OFF"),
        new("ansi_warnings", "ANSI_WARNINGS", Feldart.Wahrheit, "is_ansi_warnings_on", "SET ANSI_WARNINGS {0}", An: "ON", Aus: "OFF"),
        new("arithabort", "ARITHABORT", Feldart.Wahrheit, "is_arithabort_on", "SET ARITHABORT {0}", An: "ON", Aus: "OFF"),
        new("concat_null_yields_null", "CONCAT_NULL_YIELDS_NULL", Feldart.Wahrheit, "is_concat_null_yields_null_on", "SET CONCAT_NULL_YIELDS_NULL {0}", An: "ON", Aus: "OFF"),
        new("numeric_roundabort", "NUMERIC_ROUNDABORT", Feldart.Wahrheit, "is_numeric_roundabort_on", "SET NUMERIC_ROUNDABORT {0}", An: "ON", Aus: "OFF"),
        new("quoted_identifier", "QUOTED_IDENTIFIER", Feldart.Wahrheit, "is_quoted_identifier_on", "SET QUOTED_IDENTIFIER {0}", An: "ON", Aus: "OFF"),
        new("recursive_triggers", "RECURSIVE_TRIGGERS", Feldart.Wahrheit, "is_recursive_triggers_on", "SET RECURSIVE_TRIGGERS {0}", An: "ON", Aus: "OFF"),
        new("cursor_close_on_commit", "CURSOR_CLOSE_ON_COMMIT", Feldart.Wahrheit, "is_cursor_close_on_commit_on", "SET CURSOR_CLOSE_ON_COMMIT {0}", An: "ON", Aus: "OFF"),
    ];

    /// <summary>
    /// Every grid row must have exactly these seven cells; the Zelle constants index into them.
    /// </summary>
    internal static readonly string[] Dateispalten = ["Logischer Name", "Typ", "Dateigruppe", "Grösse (MB)", "Wachstum", "Max. Grösse", "Pfad"];

    /// <summary>
    /// Indexes 0 to 4 also match the first columns of DateienAbfrage (name, type, filegroup, size,
    /// growth), so the same constants read query rows. Query columns 5 to 7 are read by number.
    /// </summary>
    private const int ZelleName = 0, ZelleTyp = 1, ZelleGruppe = 2, ZelleGroesse = 3, ZelleWachstum = 4, ZelleMaximum = 5, ZellePfad = 6;

    /// <summary>Eine Datenbank hält höchstens so viele Dateien.</summary>
    private const int MaxDateien = 32_767;

    /// <summary>16 Terabyte je Datei.</summary>
    private const long MaxKilobyte = 16_777_216L * 1024;

    /// <summary>
    /// Applies to logical file names and the owner login.
    /// </summary>
    private const int MaxBezeichner = 128;

    /// <summary>
    /// The options page is derived from Optionen, so its keys and kinds always match the fields
    /// OptionFeld builds.
    /// </summary>
    internal static Dialoge.Spezifikation DatenbankSpezifikation { get; } = BaueDatenbankSpezifikation();
    /// <summary>
    /// Matches the fields TabelleAsync creates, all read-only.
    /// </summary>
    internal static Dialoge.Spezifikation TabelleSpezifikation { get; } = new Dialoge.Spezifikation()
        .Seite("allgemein", ("schema", Feldart.Nurlesen), ("name", Feldart.Nurlesen), ("erstellt", Feldart.Nurlesen), ("zeilen", Feldart.Nurlesen), ("datenraum_kb", Feldart.Nurlesen), ("indexraum_kb", Feldart.Nurlesen))
        .Seite("berechtigungen", ("hinweis", Feldart.Nurlesen));

    private static Dialoge.Spezifikation BaueDatenbankSpezifikation() => new Dialoge.Spezifikation()
        .Seite("allgemein", ("name", Feldart.Nurlesen), ("zustand", Feldart.Nurlesen), ("besitzer", Feldart.Nurlesen), ("erstellt", Feldart.Nurlesen), ("groesse_mb", Feldart.Nurlesen), ("platz_frei_mb", Feldart.Nurlesen), ("letzte_sicherung", Feldart.Nurlesen))
        .Seite("dateien", ("besitzer", Feldart.Text), ("dateien", Feldart.Raster))
        .Seite("optionen", [.. Optionen.Select(static o => (o.Kennung, o.Art))]);

    /// <summary>Der Name aus dem Ordnungsbaum; ohne ihn gibt es keine Datenbank.</summary>
    private static string Datenbankname(Knoten knoten) =>
        knoten.Objekt?.Datenbank is { Length: > 0 } db ? db : throw new ArgumentException($"Dem Knoten \"{knoten.Kennung}\" ({knoten.Art}) fehlt die Datenbank.", nameof(knoten));

    /// <summary>
    /// size, growth and max_size are in 8 KB pages, and growth is a percent when is_percent_growth
    /// is set. The LEFT JOIN keeps files without a filegroup, such as the log, with a null group.
    /// Rows come in file_id order.
    /// </summary>
    internal static string DateienAbfrage(string db) =>
        "SELECT f.name, f.type_desc, fg.name, f.size, f.growth, f.is_percent_growth," +
        " f.max_size, f.physical_name FROM " + TsqlText.Klammer(db) +
        ".sys.database_files AS f LEFT JOIN " + TsqlText.Klammer(db) +
        ".sys.filegroups AS fg ON fg.data_space_id = f.data_space_id ORDER BY f.file_id";

    /// <summary>
    /// Runs through the database's own sp_executesql, so FILEPROPERTY is evaluated in that database
    /// rather than the connection's current one. The inner query is passed as a literal.
    /// </summary>
    internal static string BelegtAbfrage(string db) =>
        "EXEC " + TsqlText.Klammer(db) + ".sys.sp_executesql " + TsqlText.Literal("SELECT f.name," +
        " FILEPROPERTY(f.name, N'SpaceUsed') FROM sys.database_files AS f");

    /// <summary>
    /// The four reads run one after another on the same connection. Only the sys.databases row is
    /// required, while used space and backup date may come back null.
    /// </summary>
    internal static async ValueTask<Dialogmodell> DatenbankAsync(Sitzungskontext k, Knoten knoten, CancellationToken ct)
    {
        var db = Datenbankname(knoten);
        // The name is passed as parameter @n, not spliced into the text.
        const string Kopf = "SELECT *, SUSER_SNAME(owner_sid) AS msm_besitzer FROM sys.databases WHERE name = @n";
        var zeile = await Dialoge.LiesZeileAsync(k.Verbindung, Kopf, [("@n", db)], ct).ConfigureAwait(false)
                    ?? throw new InvalidOperationException($"Die Datenbank \"{db}\" gibt es nicht.");
        var dateien = await Skripte.LiesAsync(k.Verbindung, db, DateienAbfrage(db), ct).ConfigureAwait(false);
        var belegt = await LiesBelegtAsync(k.Verbindung, db, ct).ConfigureAwait(false);
        var sicherung = await LiesSicherungAsync(k.Verbindung, db, ct).ConfigureAwait(false);

        long kilobyte = 0;
        var zeilen = new List<IReadOnlyList<string>>(dateien.Count);
        // Sums the size pages of all files; a file without a numeric size counts as 0.
        foreach (var r in dateien) { kilobyte += Skripte.Zahl(Dialoge.Zelle(r, ZelleGroesse)) ?? 0; zeilen.Add(Dateizeile(r)); }
        // Free space is total pages minus used pages, clamped at 0, times 8: 1280 total and 1000
        // used pages give 2240 KB. It stays null if used space could not be read.
        var frei = belegt is { } b ? Dialoge.MegabyteText(Math.Max(kilobyte - b, 0L) * 8) : null;
        var statt = Skripte.Text(Dialoge.Wert(zeile, "state_desc"), 64)!;
        var eigner = Skripte.Text(Dialoge.Wert(zeile, "msm_besitzer"), 512);

        var allgemein = new Dialogseite("allgemein", "Allgemein", [
            Dialoge.Lesen("name", "Name", db),
            Dialoge.Lesen("zustand", "Status", statt),
            Dialoge.Lesen("besitzer", "Besitzer", eigner),
            Dialoge.Lesen("erstellt", "Erstellt", Dialoge.Zeit(Dialoge.Wert(zeile, "create_date"))),
            Dialoge.Lesen("groesse_mb", "Grösse (MB)", Dialoge.MegabyteText(kilobyte * 8)),
            Dialoge.Lesen("platz_frei_mb", "Verfügbarer Platz (MB)", frei),
            Dialoge.Lesen("letzte_sicherung", "Letzte Datenbanksicherung", sicherung)]);
        // The same text is both the value and the origin, so RasterGeaendert reports no change
        // until the grid is edited.
        var raster = Wellavik.MultiSQLManager.Core.Dialogfeld.RasterText(zeilen);
        var dateiseite = new Dialogseite("dateien", "Dateien",
        [
            Dialoge.Textfeld("besitzer", "Besitzer", eigner, true),
            new("dateien", "Datenbankdateien", Feldart.Raster, raster, raster, null, null, null, false, false, null, Dateispalten, zeilen)]);
        var optionen = new List<Dialogfeld>(Optionen.Length);
        // One field per option, in table order.
        foreach (var o in Optionen) optionen.Add(OptionFeld(o, zeile, k.Faehigkeiten.Server.Hauptfassung));
        var seite = new Dialogseite("optionen", "Optionen", optionen);
        return new Dialogmodell(Dialogart.Eigenschaften, "Datenbankeigenschaften – " + db, knoten, [allgemein, dateiseite, seite]);
    }

    /// <summary>Eine Zeile aus <c>sys.databases</c> als Feld der Optionsseite.</summary>
    private static Dialogfeld OptionFeld(Option o, Dictionary<string, object?> zeile, int hauptfassung)
    {
        var wert = Dialoge.Wert(zeile, o.Spalte);
        switch (o.Art)
        {
            case Feldart.Wahrheit:
                // Bei ALLOW_SNAPSHOT_ISOLATION gelten die Zustände 1 und 2 als eingeschaltet.
                var ein = o.Kennung == "snapshot_isolation"
                    ? Skripte.Zahl(wert) is { } zustand ? (zustand is 1 or 2 ? "1" : "0") : null
                    : Dialoge.Ja(wert);
                return Dialoge.Schalter(o.Kennung, o.Beschriftung, ein);
            // A current level that is missing from the list for this server version is inserted
            // first, so the field can still show it.
            case Feldart.Auswahl when o.Kennung == "kompatibilitaet":
                var stufe = Skripte.Zahl(wert)?.ToString(System.Globalization.CultureInfo.InvariantCulture);
                var liste = new List<string>(Dialoge.Kompatibilitaetsstufen(hauptfassung));
                if (stufe is not null && !liste.Contains(stufe)) liste.Insert(0, stufe);
                return Dialoge.Auswahl(o.Kennung, o.Beschriftung, stufe, liste);
            case Feldart.Auswahl:
                // Fixed choices come from the option's Liste; the current value is cut to 64
                // characters by Skripte.Text.
                return Dialoge.Auswahl(o.Kennung, o.Beschriftung, Skripte.Text(wert, 64), o.Liste);
            default:
                // The text kind, the collation, is editable and limited to 512 characters on read.
                return Dialoge.Textfeld(o.Kennung, o.Beschriftung, Skripte.Text(wert, 512), false);
        }
    }

    /// <summary>Eine Datei aus <c>sys.database_files</c> als Rasterzeile.</summary>
    private static List<string> Dateizeile(object?[] r)
    {
        // Query columns 5, 6 and 7 are is_percent_growth, max_size and physical_name.
        var typ = Skripte.Text(Dialoge.Zelle(r, ZelleTyp), 64);
        var blatt = Skripte.Zahl(Dialoge.Zelle(r, ZelleGroesse));
        var wachstum = Skripte.Zahl(Dialoge.Zelle(r, ZelleWachstum));
        var prozent = Skripte.Ja(Dialoge.Zelle(r, 5));
        var maximum = Skripte.Zahl(Dialoge.Zelle(r, 6));
        // Growth is shown either as the raw percent plus " %" or as pages times 8 through
        // GroesseText. A negative max_size becomes "unbegrenzt". Null numbers leave their cell
        // null.
        return
        [
            Skripte.Text(Dialoge.Zelle(r, ZelleName), 512)!,
            typ!,
            Skripte.Text(Dialoge.Zelle(r, ZelleGruppe), 512)!,
            blatt is { } b ? Dialoge.MegabyteText(b * 8) : null,
            wachstum is not { } w ? null : prozent ? w.ToString(System.Globalization.CultureInfo.InvariantCulture) + " %" : GroesseText(w * 8),
            maximum is not { } m ? null : m < 0 ? "unbegrenzt" : GroesseText(m * 8),
            Skripte.Text(Dialoge.Zelle(r, 7), 4000)!
        ];
    }

    /// <summary>Ein Kilobyte-Wert in ganzen Megabyte, wenn er aufgeht, sonst in Kilobyte.</summary>
    internal static string GroesseText(long kilobyte) => kilobyte % 1024 == 0
        ? (kilobyte / 1024).ToString(System.Globalization.CultureInfo.InvariantCulture) + " MB"
        : kilobyte.ToString(System.Globalization.CultureInfo.InvariantCulture) + " KB";

    /// <summary>
    /// Der belegte Platz aller Dateien in Seiten; <c>null</c>, wenn er sich nicht lesen lässt.
    /// </summary>
    private static async ValueTask<long?> LiesBelegtAsync(System.Data.Common.DbConnection v, string db, CancellationToken ct)
    {
        try
        {
            // Sums FILEPROPERTY SpaceUsed over all files, in pages.
            var zeilen = await Skripte.LiesAsync(v, db, BelegtAbfrage(db), ct).ConfigureAwait(false);
            long seiten = 0;
            var bekannt = false;
            foreach (var r in zeilen)
                if (Skripte.Zahl(Dialoge.Zelle(r, 1)) is { } s) { seiten += s; bekannt = true; }
            // Null when no row returned a number, so a value of 0 means every number read was
            // zero.
            return bekannt ? seiten : null;
        }
        catch (System.Data.Common.DbException) { return null; }
    }

    /// <summary>Das Ende der letzten vollständigen Sicherung; <c>null</c>, wenn die Historie nicht lesbar ist.</summary>
    private static async ValueTask<string?> LiesSicherungAsync(System.Data.Common.DbConnection v, string db, CancellationToken ct)
    {
        try
        {
            // Type 'D' selects full database backups. MAX returns NULL when there are none.
            const string Abfrage = "SELECT MAX(b.backup_finish_date) AS letzte"
                + " FROM msdb.dbo.backupset AS b WHERE b.database_name = @n AND b.type = N'D'";
            var zeile = await Dialoge.LiesZeileAsync(v, Abfrage, [("@n", db)], ct).ConfigureAwait(false);
            // "Keine" means no full backup is recorded. Null means no row came back or the history
            // could not be read.
            return zeile is null ? null : Dialoge.Zeit(Dialoge.Wert(zeile, "letzte")) ?? "Keine";
        }
        catch (System.Data.Common.DbException) { return null; }
    }

    /// <summary>
    /// An and Aus default to ON and OFF; only read_only sets them to whole clauses. Liste is set
    /// only for choices with a fixed set of values.
    /// </summary>
    private sealed record Option(string Kennung, string Beschriftung, Feldart Art, string Spalte, string Anweisung, string An = "ON", string Aus = "OFF", string[]? Liste = null);
}
