/*
 * Turns an edited database properties dialog into an ALTER DATABASE script plus a list of
 * warnings. AnwendenAsync collects the changed option fields and formats each one through
 * OptionWert. It hands the file grid to DateiAnweisungen, which validates every row and builds
 * MODIFY FILE and ADD FILE statements through ModifyAnweisung and AddAnweisung. Size, growth and
 * maximum cells are parsed into kilobytes by TryGroesse, ParseMaximum, ParseWachstum and
 * TryEinheit, and SizeSql writes them back as T-SQL sizes. Current file sizes are fetched from the
 * server only when a size cell changed, so a file that has grown since the dialog opened is never
 * requested smaller.
 */
using System.Globalization;
using System.Text;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

internal static partial class DialogeDatenbank
{
    /// <summary>
    /// Statements go into separate lists and are emitted in a fixed order: READ_WRITE first, then
    /// file statements, then the other options, then the owner change, and READ_ONLY last. Each
    /// statement gets its own GO line. Any invalid field throws through Dialoge.Feldfehler before a
    /// script is returned.
    /// </summary>
    internal static async ValueTask<Aenderungsskript> AnwendenAsync(Sitzungskontext k, Knoten bezug, Dialoge.Felder felder, CancellationToken ct)
    {
        var db = Datenbankname(bezug);
        var kopf = "ALTER DATABASE " + TsqlText.Klammer(db) + " ";
        var hinweise = new List<string>();
        var dateien = new List<string>();
        // The grid is handled only when its text differs from the state at opening. Current sizes
        // are queried only if a size cell changed, and they stay null if that query fails.
        if (felder.Hole("dateien", "dateien") is { } raster && RasterGeaendert(raster))
        {
            var aktuell = GroessenGeaendert(raster) ? await AktuelleGroessenAsync(k.Verbindung, db, ct).ConfigureAwait(false) : null;
            DateiAnweisungen(raster, kopf, dateien, hinweise, aktuell);
        }
        var datenbank = new List<string>(1);
        var datei = new List<string>();
        var zuletzt = new List<string>(1);
        foreach (var o in Optionen)
        {
            // Only fields that report Geaendert produce a statement. The option's Anweisung
            // template receives the formatted value, e.g. "SET RECOVERY {0}" with SIMPLE gives
            // "SET RECOVERY SIMPLE".
            if (felder.Hole("optionen", o.Kennung) is not { Geaendert: true } feld) continue;
            var anweisung = kopf + string.Format(CultureInfo.InvariantCulture, o.Anweisung, OptionWert(o, feld, k.Faehigkeiten.Server.Hauptfassung));
            // READ_ONLY kommt zuletzt, READ_WRITE vor allen anderen Umstellungen.
            if (o.Kennung == "read_only") (Dialoge.Wahrheit(feld) ? zuletzt : datenbank).Add(anweisung);
            else { datei.Add(anweisung); Hinweis(o, feld, hinweise); }
        }
        string? eigner = null;
        // The owner must have 1 to MaxBezeichner characters; an empty or whitespace-only name is
        // rejected.
        if (felder.Hole("dateien", "besitzer") is { Geaendert: true } besitz)
        {
            if (string.IsNullOrWhiteSpace(besitz.Wert) || besitz.Wert.Length > MaxBezeichner) throw Dialoge.Feldfehler(besitz.Kennung, $"braucht den Namen einer Anmeldung mit 1 bis {MaxBezeichner} Zeichen.");
            eigner = "ALTER AUTHORIZATION ON DATABASE::" + TsqlText.Klammer(db) + " TO " + TsqlText.Klammer(besitz.Wert);
        }
        var text = new StringBuilder();
        foreach (var reihe in new[] { datenbank, dateien, datei })
            foreach (var s in reihe) text.Append(s).Append("\r\n").Append("GO\r\n");
        if (eigner is not null) text.Append(eigner).Append("\r\n").Append("GO\r\n");
        foreach (var s in zuletzt) text.Append(s).Append("\r\n").Append("GO\r\n");
        // If there are neither statements nor warnings, the caller gets Dialoge.Leer. Warnings
        // alone still yield a result with empty text, e.g. when a requested size is kept because
        // the file is already larger.
        return text.Length == 0 && hinweise.Count == 0 ? Dialoge.Leer : new Aenderungsskript(text.ToString(), hinweise);
    }

    /// <summary>Ob das Raster vom Stand beim Öffnen des Dialogs abweicht.</summary>
    private static bool RasterGeaendert(Dialogfeld feld) =>
        !string.Equals(feld.Rasterzeilen is { } zeilen ? Dialogfeld.RasterText(zeilen) : feld.Wert ?? string.Empty, feld.Ursprung ?? string.Empty, StringComparison.Ordinal);

    /// <summary>Ob eine Grösse von der Vorlage abweicht.</summary>
    private static bool GroessenGeaendert(Dialogfeld feld)
    {
        // Rows are paired by logical name, ignoring case, and only the size cell counts: a changed
        // growth or maximum does not trigger the server query. Rows with the wrong cell count are
        // skipped here; DateiAnweisungen rejects them afterwards.
        var vorher = Dialogfeld.RasterAusText(feld.Ursprung);
        foreach (var z in feld.Rasterzeilen ?? Wellavik.MultiSQLManager.Core.Dialogfeld.RasterAusText(feld.Wert))
            foreach (var v in vorher)
                if (z.Count == Dateispalten.Length && v.Count == Dateispalten.Length
                    && string.Equals(z[ZelleName], v[ZelleName], StringComparison.OrdinalIgnoreCase)
                    && ZelleGeaendert(z, v, ZelleGroesse)) return true;
        // Also false when no old and new row share a name, e.g. when only new files were added.
        return false;
    }

    /// <summary>Die Dateigrössen des Servers; <c>sys.database_files</c> zählt Seiten von 8 Kilobyte.</summary>
    private static async ValueTask<Dictionary<string, long>?> AktuelleGroessenAsync(System.Data.Common.DbConnection v, string db, CancellationToken ct)
    {
        List<object?[]> zeilen;
        // Database, invalid-state and not-supported errors yield null. ModifyAnweisung then
        // compares only against the size at opening.
        try { zeilen = await Skripte.LiesAsync(v, db, DateienAbfrage(db), ct).ConfigureAwait(false); }
        catch (Exception e) when (e is System.Data.Common.DbException or InvalidOperationException or NotSupportedException) { return null; }
        var groessen = new Dictionary<string, long>(zeilen.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var r in zeilen)
            if (Skripte.Text(Dialoge.Zelle(r, ZelleName), 512) is { } name && Skripte.Zahl(Dialoge.Zelle(r, ZelleGroesse)) is { } blatt) groessen[name] = blatt * 8;
        return groessen;
    }

    /// <summary>
    /// Boolean options take the option's An or Aus text. The compatibility level is checked against
    /// the list for the server's major version, and other choices against the option's Liste, both
    /// through Dialoge.AusListe. The remaining text kind, the collation, must pass IstSortierung.
    /// </summary>
    private static string OptionWert(Option o, Dialogfeld feld, int hauptfassung) => o.Art switch
    {
        Feldart.Wahrheit => Dialoge.Wahrheit(feld) ? o.An : o.Aus,
        Feldart.Auswahl when o.Kennung == "kompatibilitaet" => Dialoge.AusListe(feld, Dialoge.Kompatibilitaetsstufen(hauptfassung)),
        Feldart.Auswahl => Dialoge.AusListe(feld, o.Liste!),
        _ => feld.Wert is { } name && IstSortierung(name) ? name : throw Dialoge.Feldfehler(feld.Kennung, "braucht den Namen einer Sortierung (Buchstaben, Ziffern und Unterstrich, höchstens 128 Zeichen)."),
    };

    private static bool IstSortierung(string name)
    {
        // Only ASCII letters, digits and underscore, 1 to 128 characters: Latin1_General_CI_AS
        // passes, while a name containing a space or hyphen fails.
        if (name.Length is 0 or > 128) return false;
        foreach (var z in name)
            if (z is not ((>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or '_' or (>= '0' and <= '9'))) return false;
        return true;
    }

    private static void Hinweis(Option o, Dialogfeld feld, List<string> hinweise)
    {
        // Warnings are added alongside the option's statement. MULTI_USER and any option not
        // listed here add none.
        switch (o.Kennung)
        {
            case "sortierung":
                hinweise.Add("Die Sortierung der Datenbank ändern verlangt ausschliesslichen Zugriff und gilt nur für neue Spalten; vorhandene Spalten behalten ihre Sortierung.");
                break;
            case "read_committed_snapshot":
                hinweise.Add("READ_COMMITTED_SNAPSHOT lässt sich nur ändern, wenn keine andere Verbindung die Datenbank nutzt.");
                break;
            case "benutzerzugriff" when feld.Wert is "SINGLE_USER" or "RESTRICTED_USER":
                hinweise.Add("Mit SINGLE_USER oder RESTRICTED_USER sperrt die Datenbank weitere Verbindungen aus; die Verbindung, die das Skript ausführt, sollte nicht in der Datenbank stehen.");
                break;
        }
    }

    /// <summary>
    /// Die Dateien vergleichen sich nach dem logischen Namen. Name, Typ, Dateigruppe und Pfad
    /// einer vorhandenen Datei dürfen sich nicht ändern, und keine Datei darf fehlen.
    /// </summary>
    private static void DateiAnweisungen(Dialogfeld feld, string kopf, List<string> anweisungen, List<string> hinweise, Dictionary<string, long>? aktuell)
    {
        // The opening state always comes from Ursprung; the edited rows come from Rasterzeilen
        // when set, otherwise they are parsed from Wert.
        var alt = Dialogfeld.RasterAusText(feld.Ursprung);
        var neu = feld.Rasterzeilen ?? Wellavik.MultiSQLManager.Core.Dialogfeld.RasterAusText(feld.Wert);
        // The limit applies to both the old and the new grid, before any row is looked at.
        if (neu.Count > MaxDateien || alt.Count > MaxDateien)
            throw Dialoge.Feldfehler(feld.Kennung, "darf höchstens " + MaxDateien.ToString(CultureInfo.InvariantCulture) + " Dateien enthalten.");
        var vorher = new Dictionary<string, IReadOnlyList<string>>(alt.Count, StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < alt.Count; i++)
        {
            // Old rows must also have the full cell count. A row with a null name is not indexed,
            // so it cannot be matched or missed later.
            DateiZellenPruefen(feld, alt[i], i);
            if (alt[i][ZelleName] is { } name) vorher[name] = alt[i];
        }
        var behalten = new HashSet<string>(neu.Count, StringComparer.OrdinalIgnoreCase);
        var neue = new List<string>();
        for (var i = 0; i < neu.Count; i++)
        {
            var zeile = neu[i];
            DateiZellenPruefen(feld, zeile, i);
            // A logical name needs 1 to 128 non-blank characters. The message counts rows from 1.
            if (zeile[ZelleName] is not { } name || string.IsNullOrWhiteSpace(name) || name.Length > MaxBezeichner) throw Dialoge.Feldfehler(feld.Kennung, $"braucht in Zeile {i + 1} einen logischen Namen mit 1 bis 128 Zeichen.");
            // Duplicates are detected ignoring case, so "Data" and "data" in two rows collide.
            if (!behalten.Add(name)) throw Dialoge.Feldfehler(feld.Kennung, $"nennt den logischen Namen \"{Dialoge.Kuerze(name)}\" mehrfach.");
            // An existing file is found ignoring case, but its identity cells are compared
            // ordinally. Renaming "Data" to "data", or changing the case of its path, is therefore
            // rejected. A change in size, growth or maximum produces a MODIFY FILE, passing the
            // current server size when it is known.
            if (vorher.TryGetValue(name, out var davor))
            {
                if (ZelleGeaendert(zeile, davor, ZelleName) || ZelleGeaendert(zeile, davor, ZelleTyp) || ZelleGeaendert(zeile, davor, ZelleGruppe) || ZelleGeaendert(zeile, davor, ZellePfad))
                    throw Dialoge.Feldfehler(feld.Kennung, $"darf Name, Typ, Dateigruppe und Pfad der vorhandenen Datei \"{Dialoge.Kuerze(name)}\" nicht ändern.");
                if (ZelleGeaendert(zeile, davor, ZelleGroesse) || ZelleGeaendert(zeile, davor, ZelleWachstum) || ZelleGeaendert(zeile, davor, ZelleMaximum))
                    ModifyAnweisung(feld, kopf, zeile, davor, anweisungen, hinweise, aktuell is null || !aktuell.TryGetValue(name, out var ist) ? null : ist);
            }
            else neue.Add(AddAnweisung(feld, kopf, zeile));
        }
        // Every file from the opening state must still be in the grid.
        foreach (var name in vorher.Keys)
            if (!behalten.Contains(name)) throw Dialoge.Feldfehler(feld.Kennung, $"darf die Datei \"{Dialoge.Kuerze(name)}\" nicht entfernen: dafür gibt es hier kein Skript.");
        // ADD FILE statements are appended after all MODIFY FILE statements, whatever their
        // position in the grid.
        anweisungen.AddRange(neue);
    }

    private static void DateiZellenPruefen(Dialogfeld feld, IReadOnlyList<string> zeile, int index)
    {
        if (zeile.Count != Dateispalten.Length) throw Dialoge.Feldfehler(feld.Kennung, $"hat in Zeile {index + 1} {zeile.Count.ToString(CultureInfo.InvariantCulture)} statt {Dateispalten.Length.ToString(CultureInfo.InvariantCulture)} Zellen.");
    }

    /// <summary>
    /// Null and empty count as equal; anything else is compared ordinally, so case matters.
    /// </summary>
    private static bool ZelleGeaendert(IReadOnlyList<string> neu, IReadOnlyList<string> alt, int zelle) =>
        !string.Equals(neu[zelle] ?? string.Empty, alt[zelle] ?? string.Empty, StringComparison.Ordinal);

    // Eine Grösse ohne Einheit gilt als Megabyte.
    private static void ModifyAnweisung(Dialogfeld feld, string kopf, IReadOnlyList<string> neu, IReadOnlyList<string> alt, List<string> anweisungen, List<string> hinweise, long? aktuellKb)
    {
        var name = neu[ZelleName];
        var teile = new List<string>(3);
        // The old size cell may not parse; then davorKb is null and the rule against shrinking
        // below the old value is skipped. Example: old "100" gives 102400 KB and new "150" gives
        // 153600 KB, so SIZE = 150MB is added, unless the server reports more than 153600 KB.
        var davorKb = TryGroesse(alt[ZelleGroesse]);
        long? groesseKb = davorKb;
        if (ZelleGeaendert(neu, alt, ZelleGroesse))
        {
            groesseKb = ParseGroesse(feld, neu[ZelleGroesse], "Grösse");
            if (davorKb is { } v0 && groesseKb < v0) throw Dialoge.Feldfehler(feld.Kennung, $"kann die Datei \"{Dialoge.Kuerze(name)}\" nicht verkleinern (das geht nur mit DBCC SHRINKFILE).");
            // When the server file is already larger, a warning is added and no SIZE clause is
            // written. The current size then serves as the base for the maximum check.
            if (aktuellKb is { } ist && groesseKb < ist)
            {
                hinweise.Add($"Die Datei \"{Dialoge.Kuerze(name)}\" ist inzwischen {GroesseText(ist)} gross; die gewünschte Grösse {GroesseText(groesseKb.Value)} ist kleiner und wird nicht gesetzt (Verkleinern geht nur mit DBCC SHRINKFILE).");
                groesseKb = ist;
            }
            else if (groesseKb != davorKb) teile.Add("SIZE = " + SizeSql(groesseKb.Value));
        }
        // MAXSIZE is written whenever its cell changed; null from ParseMaximum becomes UNLIMITED.
        // It must not be below the new, old or current size, whichever groesseKb holds.
        if (ZelleGeaendert(neu, alt, ZelleMaximum))
        {
            var maximum = ParseMaximum(feld, neu[ZelleMaximum]);
            if (maximum is { } m && groesseKb is { } v) { if (m < v) throw Dialoge.Feldfehler(feld.Kennung, $"nennt für die Datei \"{Dialoge.Kuerze(name)}\" ein Maximum unter der Grösse."); }
            teile.Add("MAXSIZE = " + (maximum is { } mx ? SizeSql(mx) : "UNLIMITED"));
        }
        if (ZelleGeaendert(neu, alt, ZelleWachstum)) teile.Add("FILEGROWTH = " + ParseWachstum(feld, neu[ZelleWachstum]));
        // If only a size was changed and that size was kept at the current value, teile is empty
        // and no statement is added.
        if (teile.Count > 0) anweisungen.Add(kopf + "MODIFY FILE (NAME = " + TsqlText.Literal(name) + ", " + string.Join(", ", teile) + ")");
    }

    private static string AddAnweisung(Dialogfeld feld, string kopf, IReadOnlyList<string> zeile)
    {
        var name = zeile[ZelleName];
        var typ = zeile[ZelleTyp];
        // The type check is case-sensitive, so "rows" or "log" is rejected.
        if (typ != "ROWS" && typ != "LOG") throw Dialoge.Feldfehler(feld.Kennung, $"erlaubt für die neue Datei \"{Dialoge.Kuerze(name)}\" nur den Typ ROWS oder LOG.");
        if (zeile[ZellePfad] is not { } pfad || string.IsNullOrWhiteSpace(pfad) || pfad.Length > 4000 || ContainsControl(pfad)) throw Dialoge.Feldfehler(feld.Kennung, $"braucht für die neue Datei \"{Dialoge.Kuerze(name)}\" einen Pfad (ohne Steuerzeichen, höchstens 4000 Zeichen).");
        var gruppe = zeile[ZelleGruppe];
        if (gruppe is { Length: > 128 }) throw Dialoge.Feldfehler(feld.Kennung, "nennt eine zu lange Dateigruppe.");
        // A filegroup is rejected on a LOG file; on a ROWS file it is optional.
        if (typ == "LOG" && !string.IsNullOrEmpty(gruppe)) throw Dialoge.Feldfehler(feld.Kennung, $"darf für die Protokolldatei \"{Dialoge.Kuerze(name)}\" keine Dateigruppe nennen.");
        var groesseKb = ParseGroesse(feld, zeile[ZelleGroesse], "Grösse");
        var maximum = ParseMaximum(feld, zeile[ZelleMaximum]);
        // If the maximum is null, the file is UNLIMITED and no comparison with the size is made.
        if (maximum is { } m && m < groesseKb) throw Dialoge.Feldfehler(feld.Kennung, $"nennt für die neue Datei \"{Dialoge.Kuerze(name)}\" ein Maximum unter der Grösse.");
        var anweisung = new StringBuilder(kopf);
        // Produces e.g. "ADD FILE (NAME = ..., FILENAME = ..., SIZE = 100MB, MAXSIZE = UNLIMITED,
        // FILEGROWTH = 64MB)" after the ALTER DATABASE head. For ROWS files, TO FILEGROUP may
        // follow.
        anweisung.Append(typ == "LOG" ? "ADD LOG FILE (" : "ADD FILE (").Append("NAME = ").Append(TsqlText.Literal(name))
            .Append(", FILENAME = ").Append(TsqlText.Literal(pfad)).Append(", SIZE = ").Append(SizeSql(groesseKb))
            .Append(", MAXSIZE = ").Append(maximum is { } g ? SizeSql(g) : "UNLIMITED").Append(", FILEGROWTH = ").Append(ParseWachstum(feld, zeile[ZelleWachstum])).Append(')');
        if (typ == "ROWS" && !string.IsNullOrEmpty(gruppe)) anweisung.Append(" TO FILEGROUP ").Append(TsqlText.Klammer(gruppe));
        return anweisung.ToString();
    }

    /// <summary>
    /// char.IsControl also matches tab, CR and LF.
    /// </summary>
    private static bool ContainsControl(string text) { foreach (var c in text) if (char.IsControl(c)) return true; return false; }

    /// <summary>Ein Kilobyte-Wert in der feinsten aufgehenden Einheit — ganze Megabyte als MB.</summary>
    internal static string SizeSql(long kilobyte) => kilobyte % 1024 == 0
        ? (kilobyte / 1024).ToString(CultureInfo.InvariantCulture) + "MB"
        : kilobyte.ToString(CultureInfo.InvariantCulture) + "KB";

    /// <summary>Eine Angabe aus dem Raster — ohne Einheit Megabyte — in Kilobyte, ohne zu werfen.</summary>
    private static long? TryGroesse(string? zelle)
    {
        // Accepts only digits with an optional decimal point: no sign, surrounding spaces or unit.
        // "1.5" gives 1536 KB, while "1,5" and "100 MB" give null. Values above 16,777,216 MB also
        // give null.
        if (zelle is not { Length: > 0 and <= 64 } || !decimal.TryParse(zelle, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var megabyte) || megabyte > 16_777_216m) return null;
        var kilobyte = megabyte * 1024;
        // The kilobyte value is rounded, and anything above MaxKilobyte gives null.
        return kilobyte >= 0 && kilobyte <= MaxKilobyte ? (long)decimal.Round(kilobyte) : null;
    }

    /// <summary>
    /// Zero is rejected, so a size must be at least one rounded kilobyte.
    /// </summary>
    private static long ParseGroesse(Dialogfeld feld, string zelle, string was) => TryGroesse(zelle) is { } k and > 0 ? k : throw Dialoge.Feldfehler(feld.Kennung,
        "braucht als " + was + " eine Zahl in Megabyte über 0 und höchstens 16 Terabyte (Punkt als Komma).");

    private static string ParseWachstum(Dialogfeld feld, string zelle)
    {
        // The cell needs a unit: "10%" or "10 %" are percent, "64 MB" is 65536 KB, while "64"
        // alone is rejected.
        if (!TryEinheit(zelle, out var zahl, out var einheit)) throw Dialoge.Feldfehler(feld.Kennung, "braucht als Wachstum eine Zahl mit Einheit (KB, MB, GB, TB oder %).");
        // Percent must be a whole number from 0 to 100; "12.5%" is rejected.
        if (einheit == "%")
            return zahl is < 0 or > 100 || zahl != decimal.Truncate(zahl)
                ? throw Dialoge.Feldfehler(feld.Kennung, "braucht als Wachstum in Prozent eine ganze Zahl von 0 bis 100.")
                : ((int)zahl).ToString(CultureInfo.InvariantCulture) + "%";
        var kb = KilobyteVon(zahl, einheit);
        // KilobyteVon returns long.MaxValue on overflow, which this range check then rejects.
        // Output goes through SizeSql, e.g. 65536 becomes 64MB.
        return kb is < 0 or > MaxKilobyte ? throw Dialoge.Feldfehler(feld.Kennung, "nennt ein zu grosses Wachstum.") : SizeSql(kb);
    }

    private static long? ParseMaximum(Dialogfeld feld, string zelle)
    {
        var sauber = zelle?.Trim();
        // "unbegrenzt" and "UNLIMITED" are matched ignoring case and surrounding spaces, and
        // return null for UNLIMITED.
        if (string.Equals(sauber, "unbegrenzt", StringComparison.OrdinalIgnoreCase) || string.Equals(sauber, "UNLIMITED", StringComparison.OrdinalIgnoreCase)) return null;
        // Percent is refused before KilobyteVon runs. The result must be above 0 and at most
        // MaxKilobyte.
        return TryEinheit(zelle, out var zahl, out var einheit) && einheit != "%" && KilobyteVon(zahl, einheit) is > 0 and <= MaxKilobyte and var kb
            ? kb
            : throw Dialoge.Feldfehler(feld.Kennung, "braucht als Maximum \"unbegrenzt\" oder eine Grösse über 0 mit Einheit (KB, MB, GB oder TB).");
    }

    private static long KilobyteVon(decimal zahl, string einheit)
    {
        // Any unit other than KB, MB or GB is treated as TB. Percent never reaches this method.
        var faktor = einheit switch { "KB" => 1m, "MB" => 1024m, "GB" => 1_048_576m, _ => 1_073_741_824m };
        // Values whose product would exceed MaxKilobyte return long.MaxValue, so callers reject
        // them by range instead of overflowing.
        return zahl > MaxKilobyte / faktor ? long.MaxValue : (long)decimal.Round(zahl * faktor);
    }

    private static bool TryEinheit(string? zelle, out decimal zahl, out string einheit)
    {
        zahl = 0; einheit = string.Empty;
        // Cells that are null, empty or longer than 64 characters fail with zahl 0 and an empty
        // unit.
        if (zelle is not { Length: > 0 and <= 64 }) return false;
        var sauber = zelle.Trim();
        var genutzt = 0;
        while (genutzt < sauber.Length && ((sauber[genutzt] is >= '0' and <= '9') || sauber[genutzt] == '.')) genutzt++;
        // Several points, as in "1.2.3", fail the parse.
        if (genutzt == 0 || !decimal.TryParse(sauber.AsSpan(0, genutzt), System.Globalization.NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out zahl)) return false;
        einheit = sauber[genutzt..].Trim().ToUpperInvariant();
        return einheit is "KB" or "MB" or "GB" or "TB" or "%";
    }
}
