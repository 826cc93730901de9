using System.Globalization;
using System.Text;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Der Tabellendesigner (<see cref="Dialogart.Neu"/>/<see cref="Dialogart.Entwerfen"/>):
/// eine Tabelle anlegen oder ändern.
/// </summary>
/// <remarks>
/// Der Stand wird mit <c>SHOW CREATE TABLE</c> gelesen und Spalte für Spalte mit
/// <c>information_schema.COLUMNS</c> abgeglichen. Eine Änderung ersetzt nur die geänderten Klauseln einer
/// Spalte und erhält die übrigen (Zeichensatz, Kollation, ON UPDATE, generiert, unsichtbar, CHECK). Eine
/// Spalte, deren beide Wiedergaben voneinander abweichen, lässt sich nur umbenennen.
/// </remarks>
internal static partial class Designer
{
    /// <summary>Die Spalten des Spaltenrasters.</summary>
    internal const int ZName = 0, ZTyp = 1, ZNull = 2, ZVorgabe = 3, ZAuto = 4, ZKommentar = 5, ZNr = 6;

    /// <summary>Die Obergrenze der Spalten einer Tabelle.</summary>
    internal const int MaxSpalten = 4096;
    /// <summary>
    /// Upper bound in characters for a new or changed column comment; PruefeSpalten refuses longer
    /// text, but a comment left exactly as it was read is not measured against it.
    /// </summary>
    internal const int MaxKommentar = 1024;

    /// <summary>
    /// Headers of the column grid; their order matches the Z indexes above, and their count of 7 is
    /// the row width PruefeSpalten asks Dialoge.Zeilen for. The cell rows built in LeseAsync follow
    /// the same order.
    /// </summary>
    internal static readonly string[] SpaltenKoepfe =
        { "Name", "Datentyp", "NULL zulassen", "Vorgabe", "Auto-Inkrement", "Kommentar", "Nr" };

    /// <summary>
    /// Headers of the locked grid that shows the further clause text per column; the third column
    /// carries the reason from LeseAsync why a column cannot be rewritten.
    /// </summary>
    private static readonly string[] MerkmalKoepfe =
        { "Name", "Weitere Teile (bleiben erhalten)", "Nicht wiederholbar, weil" };

    /// <summary>
    /// Single header of the primary key grid; each row names one key column, in key order.
    /// </summary>
    private static readonly string[] SchluesselKoepfe = { "Spalte" };

    /// <summary>
    /// Header of the locked list of selectable data types that Modell fills.
    /// </summary>
    private static readonly string[] TypKoepfe = { "Datentyp" };

    /// <summary>
    /// Field layout Dialoge.Pruefe checks for a new table; it differs from EntwerfenSpezifikation
    /// only in the table name being an editable text field instead of read-only.
    /// </summary>
    private static readonly Dialoge.Spezifikation NeuSpezifikation = new Dialoge.Spezifikation()
        .Seite("spalten", ("spalten", Feldart.Raster), ("merkmale", Feldart.Raster), ("datentypen", Feldart.Raster),
            ("bestaetigung_runden", Feldart.Wahrheit))
        .Seite("tabelle", ("datenbank", Feldart.Nurlesen), ("name", Feldart.Text))
        .Seite("primaerschluessel", ("spalten", Feldart.Raster));

    /// <summary>
    /// Layout for designing an existing table, where both database and table name are read-only.
    /// </summary>
    private static readonly Dialoge.Spezifikation EntwerfenSpezifikation = new Dialoge.Spezifikation()
        .Seite("spalten", ("spalten", Feldart.Raster), ("merkmale", Feldart.Raster), ("datentypen", Feldart.Raster),
            ("bestaetigung_runden", Feldart.Wahrheit))
        .Seite("tabelle", ("datenbank", Feldart.Nurlesen), ("name", Feldart.Nurlesen))
        .Seite("primaerschluessel", ("spalten", Feldart.Raster));

    /// <summary>Die Variable, in der das Skript sql_mode der Sitzung aufbewahrt und aus der es ihn wiederherstellt.</summary>
    internal const string SqlModeVariable = "@msm_designer_sql_mode";

    /// <summary>
    /// Note placed first in the note list of every ALTER script.
    /// </summary>
    internal const string HinweisDdl = "DDL ist bei MySQL und MariaDB nicht transaktional: jede "
        + "ALTER-TABLE-Anweisung bestätigt sich selbst. Bricht eine ab, bleiben die vorigen ausgeführt; ein "
        + "Rollback gibt es nicht.";

    /// <summary>
    /// Note placed second; it describes the sql_mode frame EntwerfenAsync writes around the
    /// statements.
    /// </summary>
    internal const string HinweisStrikt = "Das Skript setzt sql_mode der Sitzung für die Dauer der "
        + "Änderung auf STRICT_ALL_TABLES und stellt ihn danach zurück, auch wenn eine Anweisung abbricht. "
        + "Das schützt Länge und Wertebereich (ein zu langer Text, ein Wert ausserhalb des Bereichs bricht ab "
        + "statt still gekürzt zu werden), nicht aber Nachkommastellen und Bruchsekunden: die werden auch im "
        + "strikten Modus gerundet (Referenzhandbuch 8.4, „Rounding Behavior“), darum verlangt der Designer "
        + "dafür eine eigene Bestätigung.";

    /// <summary>
    /// Prefix of the note kept for each column whose type change rounds; EntwerfenAsync appends the
    /// column name and the kind of rounding.
    /// </summary>
    internal const string HinweisRunden = "Die Werte werden gerundet oder verlieren einen Teil; "
        + "Nachkommastellen rundet MySQL auch im strikten Modus ohne Fehler (Referenzhandbuch 8.4, "
        + "„Rounding Behavior“: „Such truncation is not an error, even in strict SQL mode“): ";

    /// <summary>
    /// Note appended last, only when the server flag tested at the end of EntwerfenAsync is set.
    /// </summary>
    internal const string HinweisWellavikSql = "Beim MariaDB- und MySQL-Zugang von WellavikSQL wirkt "
        + "SET SESSION sql_mode mit einem Ausdruck nicht (KS1): der Schutz vor stillem Kürzen gilt dort nur, "
        + "wenn die Sitzung schon strikt ist (Vorgabe STRICT_TRANS_TABLES); RENAME COLUMN und CHANGE COLUMN "
        + "scheitern dort mit Fehler 1105 (KS1).";

    /// <summary>Die Spalten einer Tabelle, nach ihrer Stellung.</summary>
    private const string SpaltenAbfrage = "SELECT COLUMN_NAME, COLUMN_TYPE, IS_NULLABLE, EXTRA, "
        + "COLUMN_COMMENT, GENERATION_EXPRESSION FROM information_schema.COLUMNS "
        + "WHERE TABLE_SCHEMA = @db AND TABLE_NAME = @t ORDER BY ORDINAL_POSITION";

    /// <summary>
    /// Columns of the PRIMARY index in key order, for the primary key grid; like SpaltenAbfrage it
    /// takes schema and table as parameters rather than spliced text.
    /// </summary>
    private const string PkAbfrage = "SELECT COLUMN_NAME FROM information_schema.STATISTICS "
        + "WHERE TABLE_SCHEMA = @db AND TABLE_NAME = @t AND INDEX_NAME = 'PRIMARY' ORDER BY SEQ_IN_INDEX";

    /// <summary>Baut das Dialogmodell; <paramref name="art"/> entscheidet, was die Überschrift nennt.</summary>
    internal static async ValueTask<Dialogmodell> ErzeugeAsync(
        Sitzungskontext k, Knoten knoten, Dialogart art, CancellationToken ct)
    {
        // Node kind and server capability are checked before anything is read, so an unsuitable
        // call fails without a round trip to the server.
        PruefeArt(knoten, art);
        Verlange(k);
        // A missing or empty database name on the node's object is refused; otherwise the pattern
        // binds it to db.
        if (knoten.Objekt?.Datenbank is not { Length: > 0 } db)
            throw new ArgumentException(
                "Dem Knoten \"" + knoten.Kennung + "\" fehlt die Datenbank.", nameof(knoten));
        // A new table starts with empty column, clause and key grids and no name.
        if (art == Dialogart.Neu)
            return Modell(k, art, "Neue Tabelle", knoten, db, null, [], [], []);
        // Design mode reads the live state; its cell rows become the column grid, its clause rows
        // the locked grid and its key the key grid.
        var ist = await LeseAsync(k, Skripte.Ziel.Von(knoten), ct).ConfigureAwait(false);
        return Modell(k, Dialogart.Entwerfen, "Tabelle entwerfen: " + ist.Ziel.Zweiteilig, knoten, db, ist.Ziel.N,
            Liste(ist.Zellen), ist.Merkmale, PkZeilen(ist.Pk));
    }

    /// <summary>
    /// Prüft das ausgefüllte Modell und gibt das Skript: <c>CREATE TABLE</c> für eine neue Tabelle,
    /// <c>ALTER TABLE</c> für eine entworfene.
    /// </summary>
    internal static async ValueTask<Aenderungsskript> AnwendenAsync(
        Sitzungskontext k, Dialogmodell m, bool standPruefen, CancellationToken ct)
    {
        // The model's node is required; it decides which table or folder the script is for, and
        // its kind must still fit the dialog kind.
        var bezug = m.Bezug ?? throw new ArgumentException("Dem Dialogmodell fehlt der Bezug (Knoten).", nameof(m));
        PruefeArt(bezug, m.Art);
        Verlange(k);
        // The vector capability decides whether vector types pass Datentyp.Pruefe in
        // PruefeSpalten.
        var vektor = k.Faehigkeiten.Hat(Faehigkeit.Vektor);
        // Design mode is handled entirely by EntwerfenAsync; the rest of this method builds CREATE
        // TABLE.
        if (m.Art == Dialogart.Entwerfen)
            return await EntwerfenAsync(k, bezug, Dialoge.Pruefe(m, EntwerfenSpezifikation), vektor, ct)
                .ConfigureAwait(false);
        var felder = Dialoge.Pruefe(m, NeuSpezifikation);
        if (bezug.Objekt?.Datenbank is not { Length: > 0 } db)
            throw new ArgumentException("Dem Knoten fehlt die Datenbank.", nameof(m));
        Dialoge.Gleich(felder, "tabelle", "datenbank", db);
        // Dialoge.Name limits the table name to 64 characters.
        var name = Dialoge.Name("name", felder.Hole("tabelle", "name")?.Wert, 64);
        // With no state passed, every row counts as new, so any filled Nr cell is refused.
        var spalten = PruefeSpalten(Spaltenfeld(felder), null, vektor);
        if (spalten.Count == 0)
            throw Dialoge.Feldfehler("spalten", "braucht mindestens eine Spalte.");
        // Key columns are resolved against the validated columns, so their spelling follows the
        // column grid.
        var pk = Schluessel(felder, spalten);
        var t = new StringBuilder();
        t.Append("CREATE TABLE ").Append(MyText.Zweiteilig(db, name)).Append(" (").Append('\n');
        // A comma follows every column except the last, and the last one too when a PRIMARY KEY
        // line comes after it. Example: two columns a and b with a key give "a ...," and "b ...,"
        // and then the key line; without a key the line of b ends without a comma.
        for (var i = 0; i < spalten.Count; i++)
            t.Append("    ").Append(MyText.Bezeichner(spalten[i].Name)).Append(' ')
                .Append(NeueDefinition(spalten[i]))
                .Append(i < spalten.Count - 1 || pk.Count > 0 ? "," : string.Empty).Append('\n');
        if (pk.Count > 0)
            t.Append("    PRIMARY KEY (").Append(Namensliste(pk)).Append(')').Append('\n');
        t.Append(");").Append('\n');
        var skript = t.ToString();
        // The whole CREATE statement passes Skriptpruefung.Sicher before it is returned; a new
        // table carries no notes.
        Skriptpruefung.Sicher(skript, "Die Anweisung des Designers");
        return new Aenderungsskript(skript, Array.Empty<string>());
    }

    /// <summary>
    /// Throws NotSupportedException when a Neu dialog is asked for on anything but a table folder,
    /// or an Entwerfen dialog on anything but a table.
    /// </summary>
    private static void PruefeArt(Knoten knoten, Dialogart art)
    {
        if ((art == Dialogart.Neu && knoten.Art != Knotenart.Tabellenordner) ||
            (art == Dialogart.Entwerfen && knoten.Art != Knotenart.Tabelle))
            throw new NotSupportedException($"Den Dialog {art} gibt es für {knoten.Art} nicht.");
    }

    /// <summary>Hat der Server keinen Tabellendesigner, nennt der Fehler den Grund aus den Fähigkeiten.</summary>
    private static void Verlange(Sitzungskontext k)
    {
        // The server's own reason text is used when it is present and not blank; otherwise a fixed
        // message is thrown.
        if (!k.Faehigkeiten.Hat(Faehigkeit.Tabellendesigner))
            throw new NotSupportedException(k.Faehigkeiten.Gruende.TryGetValue(
                Faehigkeit.Tabellendesigner, out var grund) && !string.IsNullOrWhiteSpace(grund)
                    ? grund : "Der Server hat keinen Tabellendesigner.");
    }

    /// <summary>
    /// Puts the jagged cell array into the list form the grid helpers take; each row array is added
    /// itself, not copied.
    /// </summary>
    private static List<IReadOnlyList<string>> Liste(string[][] zeilen)
    {
        var z = new List<IReadOnlyList<string>>(zeilen.Length);
        foreach (var r in zeilen)
            z.Add(r);
        return z;
    }

    /// <summary>Der Primärschlüssel als Raster-Zeilen.</summary>
    private static List<IReadOnlyList<string>> PkZeilen(List<string> pk)
    {
        // Each key column becomes a one-cell row, in key order.
        var z = new List<IReadOnlyList<string>>();
        foreach (var p in pk)
            z.Add(new[] { p });
        return z;
    }

    /// <summary>
    /// Assembles three pages: columns (editable grid, locked clause grid, locked type list and the
    /// rounding confirmation switch, off by default), table (read-only database, name editable only
    /// for a new table) and primary key. The page and field identifiers here must match
    /// NeuSpezifikation and EntwerfenSpezifikation, which Dialoge.Pruefe checks in AnwendenAsync.
    /// </summary>
    private static Dialogmodell Modell(
        Sitzungskontext k, Dialogart art, string titel, Knoten knoten, string db, string? name,
        List<IReadOnlyList<string>> zeilen, List<IReadOnlyList<string>> merkmale, List<IReadOnlyList<string>> pk)
    {
        var typen = new List<IReadOnlyList<string>>();
        // The type list follows the vector capability the same way validation in PruefeSpalten
        // does.
        foreach (var t in Datentyp.Auswahl(k.Faehigkeiten.Hat(Faehigkeit.Vektor)))
            typen.Add(new[] { t });
        var neu = art == Dialogart.Neu;
        return new Dialogmodell(art, titel, knoten, new Dialogseite[]
        {
            new("spalten", "Spalten", new Dialogfeld[]
            {
                Dialoge.Raster("spalten", "Spalten", SpaltenKoepfe, zeilen),
                Dialoge.Raster("merkmale", "Weitere Teile der Spalten (Zeichensatz, Kollation, "
                    + "ON UPDATE, generiert, unsichtbar, CHECK)", MerkmalKoepfe, merkmale, gesperrt: true,
                    grund: "Nur zur Anzeige; bleibt bei jeder Änderung erhalten"),
                Dialoge.Raster("datentypen", "Datentypen zur Auswahl", TypKoepfe, typen,
                    gesperrt: true, grund: "Nur zur Auswahl"),
                Dialoge.Schalter("bestaetigung_runden", "Runden ausdrücklich zulassen "
                    + "(weniger Nachkommastellen oder Bruchsekunden, double → float, Dezimalzahl → "
                    + "Ganzzahl; Bestätigung)", false),
            }),
            new("tabelle", "Tabelle", new Dialogfeld[]
            {
                Dialoge.Lesen("datenbank", "Datenbank", db),
                neu ? Dialoge.Textfeld("name", "Name", name, true) : Dialoge.Lesen("name", "Name", name),
            }),
            new("primaerschluessel", "Primärschlüssel", new Dialogfeld[]
            {
                Dialoge.Raster("spalten", "Spalten", SchluesselKoepfe, pk),
            }),
        });
    }

    /// <summary>
    /// Die Tabelle, wie der Server sie hat: <c>SHOW CREATE TABLE</c>, Spalte für Spalte mit
    /// <c>information_schema.COLUMNS</c> abgeglichen. Was keine gewöhnliche Tabelle ist, wird abgelehnt.
    /// </summary>
    private static async ValueTask<Ist> LeseAsync(Sitzungskontext k, Skripte.Ziel z, CancellationToken ct)
    {
        // The table text and every later query of this method run on the session's connection.
        var v = k.Verbindung;
        var text = await Skripte.ZeigeAsync(
            v, "SHOW CREATE TABLE " + z.Zweiteilig, "Create Table", "der Tabelle " + z.Zweiteilig, ct)
            .ConfigureAwait(false);
        // The definition text is checked before it is parsed.
        Skriptpruefung.Sicher(text, "Die Definition der Tabelle");
        // For a view SHOW CREATE TABLE answers with a CREATE ... VIEW text, so anything not
        // starting with CREATE TABLE is refused here.
        if (!text.StartsWith("CREATE TABLE", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException(MyText.Entschaerfe(z.Zweiteilig)
                + " ist keine gewöhnliche Tabelle; der Designer entwirft nur Tabellen.");
        // Spaltendefinition.SpaltenAus parses the column definitions from the text; each carries
        // its clauses and possibly a reason of its own.
        var defs = Spaltendefinition.SpaltenAus(text);
        var ab = await Skripte.LiesAsync(v, SpaltenAbfrage,
            new[] { ("@db", z.Db), ("@t", z.N) }, ct).ConfigureAwait(false);
        // Both sources must list the same number of columns, and the same name at each position by
        // ordinal comparison, because parsed definitions and information_schema rows are paired by
        // index.
        if (ab.Zeilen.Count != defs.Count)
            throw new InvalidOperationException(
                $"SHOW CREATE TABLE und information_schema.COLUMNS nennen für {MyText.Entschaerfe(z.Zweiteilig)} "
                + $"verschieden viele Spalten ({defs.Count.ToString(CultureInfo.InvariantCulture)} und "
                + ab.Zeilen.Count.ToString(CultureInfo.InvariantCulture) + "); der Designer entwirft die "
                + "Tabelle nicht.");
        // One entry per column for each of the three result forms, all sharing the 0-based
        // position as index.
        var spalten = new List<Spalte>(defs.Count);
        var zellen = new string[defs.Count][];
        var merkmale = new List<IReadOnlyList<string>>(defs.Count);
        for (var i = 0; i < defs.Count; i++)
        {
            var d = defs[i];
            var r = ab.Zeilen[i];
            if (!string.Equals(d.Name, Dialoge.Zelle(r, 0), StringComparison.Ordinal))
                throw new InvalidOperationException("SHOW CREATE TABLE und information_schema.COLUMNS "
                    + $"nennen an Stelle {(i + 1).ToString(CultureInfo.InvariantCulture)} verschiedene "
                    + "Spalten; der Designer entwirft die Tabelle nicht.");
            // A reason from parsing wins; otherwise Abgleich compares the parsed definition with
            // the information_schema row. A column with a reason can later only be renamed.
            var grund = d.Grund ?? Abgleich(d, r);
            spalten.Add(new Spalte(d, grund));
            // Eine Vorgabe NULL erscheint im Raster als leere Zelle.
            var vorgabe = d.Vorgabe is { } vv && !string.Equals(vv, "NULL", StringComparison.OrdinalIgnoreCase)
                ? vv
                : null;
            // Cells follow ZName to ZNr. Type, nullability and comment come from the parsed
            // definition when parsing gave no reason, otherwise from information_schema. NULL
            // allowed is "1", NOT NULL is "0"; Nr is the 1-based position, so the third column
            // gets "3". These rows are both the origin PruefeStand compares against and the old
            // values PruefeSpalten measures changes by.
            zellen[i] =
            [
                d.Name,
                d.Grund == null ? d.Typ : Dialoge.Zelle(r, 1),
                d.Grund == null ? (d.NichtNull ? "0" : "1") : Dialoge.Zelle(r, 2) == "NO" ? "0" : "1",
                vorgabe,
                d.Hat(Klauselart.AutoInkrement) ? "1" : "0",
                d.Grund == null ? d.Kommentar : Dialoge.Zelle(r, 4) is { Length: > 0 } kom ? kom : null,
                (i + 1).ToString(CultureInfo.InvariantCulture),
            ];
            // Only clauses the grid cannot edit (charset, collation, generated, invisible, ON
            // UPDATE, other) are shown, joined by single spaces; the cell is null when there are
            // none.
            var wiedergabe = new StringBuilder();
            foreach (var klausel in d.Klauseln)
                if (klausel.Art is Klauselart.Zeichensatz or Klauselart.Kollation or Klauselart.Generiert
                    or Klauselart.Unsichtbar or Klauselart.BeiAenderung or Klauselart.Sonst)
                    wiedergabe.Append(wiedergabe.Length == 0 ? string.Empty : " ").Append(klausel.Text);
            // The row carries the final reason, including one found by Abgleich.
            merkmale.Add(new[] { d.Name, wiedergabe.Length == 0 ? null : wiedergabe.ToString(), grund });
        }

        // Key column names in SEQ_IN_INDEX order; rows with a null name are skipped.
        var pk = new List<string>();
        var aeP = await Skripte.LiesAsync(v, PkAbfrage, new[] { ("@db", z.Db), ("@t", z.N) }, ct)
            .ConfigureAwait(false);
        foreach (var r in aeP.Zeilen)
            if (Dialoge.Zelle(r, 0) is { } p)
                pk.Add(p);
        // The state bundles target, columns with their reasons, cell rows, clause rows and key.
        return new Ist(z, spalten, zellen, merkmale, pk);
    }

    /// <summary>
    /// Ob die Spalte das Raster wiedergibt; nennt den Anlass sprechend, sonst <see langword="null"/>.
    /// </summary>
    private static string? Abgleich(Spaltendef d, string[] r)
    {
        // EXTRA is lowercased with whitespace collapsed; "default_generated" is removed first
        // because it contains "generated" and would otherwise count as a generated column below.
        var alt = Normiere(Dialoge.Zelle(r, 3))
            .Replace("default_generated", string.Empty, StringComparison.Ordinal);
        // Collects the name of every part that differs, so the reason lists all of them, for
        // example "Datentyp, Kommentar".
        var weg = new List<string>();
        // Types are compared after Normiere, so case and repeated spaces or tabs are no
        // difference.
        if (Normiere(d.Typ) != Normiere(Dialoge.Zelle(r, 1)))
            weg.Add("Datentyp");
        // information_schema gives IS_NULLABLE as "NO" for a NOT NULL column.
        if (d.NichtNull != (Dialoge.Zelle(r, 2) == "NO"))
            weg.Add("NULL");
        if (d.Hat(Klauselart.AutoInkrement) != alt.Contains("auto_increment", StringComparison.Ordinal))
            weg.Add("AUTO_INCREMENT");
        if (d.Hat(Klauselart.BeiAenderung) != alt.Contains("on update", StringComparison.Ordinal))
            weg.Add("ON UPDATE");
        if (d.Hat(Klauselart.Unsichtbar) != alt.Contains("invisible", StringComparison.Ordinal))
            weg.Add("INVISIBLE");
        // Any of these four words in EXTRA counts as a generated column.
        var generiert = alt.Contains("generated", StringComparison.Ordinal)
            || alt.Contains("persistent", StringComparison.Ordinal)
            || alt.Contains("virtual", StringComparison.Ordinal)
            || alt.Contains("stored", StringComparison.Ordinal);
        if (d.Hat(Klauselart.Generiert) != generiert)
            weg.Add("generiert");
        // A missing comment on either side counts as empty, so null and an empty string match.
        if (!string.Equals(d.Kommentar ?? string.Empty, Dialoge.Zelle(r, 4) ?? string.Empty, StringComparison.Ordinal))
            weg.Add("Kommentar");
        // Null means the two sources agree and the column may be rewritten with MODIFY or CHANGE.
        return weg.Count == 0
            ? null
            : "SHOW CREATE TABLE und information_schema.COLUMNS weichen ab (" + string.Join(", ", weg) + ")";
    }

    /// <summary>Das Spaltenraster.</summary>
    private static Dialogfeld Spaltenfeld(Dialoge.Felder felder) =>
        felder.Hole("spalten", "spalten")
        ?? throw Dialoge.Feldfehler("spalten", "fehlt: das Dialogmodell stammt nicht vom Plugin.");

    /// <summary>
    /// Builds the column grid error for a 0-based row index, shown 1-based: index 2 gives "Zeile
    /// 3", followed by the name in quotes when one is known.
    /// </summary>
    private static ArgumentException ZeilenFehler(int zeile, string? name, string text) => Dialoge.Feldfehler(
        "spalten",
        $"Zeile {(zeile + 1).ToString(CultureInfo.InvariantCulture)}{(string.IsNullOrEmpty(name)
            ? string.Empty
            : " (\"" + Dialoge.Zeige(name) + "\")")}: {text}");

    /// <summary>
    /// Die Spalten, wie das Raster sie will. <paramref name="ist"/> sind die Zellen-Zeilen des Stands
    /// (Nr 1..n), beim Neuanlegen <see langword="null"/> (dort sind alle neu); <paramref name="vektor"/>
    /// lässt Vektortypen zu.
    /// </summary>
    private static List<Soll> PruefeSpalten(Dialogfeld feld, string[][]? ist, bool vektor)
    {
        // Rows are read with the full grid width, so every index from ZName to ZNr exists in each
        // row.
        var zeilen = Dialoge.Zeilen(feld, SpaltenKoepfe.Length);
        // More than MaxSpalten rows (4096) are refused before any row is examined.
        if (zeilen.Count > MaxSpalten)
            throw Dialoge.Feldfehler(feld.Kennung, "darf höchstens "
                + MaxSpalten.ToString(CultureInfo.InvariantCulture) + " Spalten haben.");
        // Names are collected ignoring case, so "Id" and "id" count as a duplicate.
        var namen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Nr values already claimed by an earlier row; a state column may be referred to by one
        // row only.
        var gesehen = new HashSet<int>();
        var soll = new List<Soll>(zeilen.Count);
        for (var i = 0; i < zeilen.Count; i++)
        {
            var z = zeilen[i];
            string name;
            try
            {
                // Any refusal by Dialoge.Name is replaced by one row message listing the possible
                // causes.
                name = Dialoge.Name(feld.Kennung, z[ZName], 64);
            }
            catch (ArgumentException)
            {
                throw ZeilenFehler(i, null, "Der Name ist leer, länger als 64 Zeichen, endet mit einem "
                    + "Leerzeichen oder enthält ein Steuerzeichen.");
            }

            if (!namen.Add(name))
                throw ZeilenFehler(i, name, "Der Name kommt mehrfach vor (MySQL unterscheidet bei Spalten "
                    + "nicht nach Gross- und Kleinschreibung).");
            // Nr stays 0 for a row without a Nr cell, which marks the column as new.
            var nr = 0;
            string[]? alt = null;
            if (!string.IsNullOrEmpty(z[ZNr]))
            {
                // The Nr must be plain digits (NumberStyles.None allows no sign and no spaces),
                // lie within 1 to the number of state columns and be unused. A new table has no
                // state, so any Nr fails there. Example: with 5 state columns, "6", "-1" and a
                // second "2" are all refused.
                if (ist == null || !int.TryParse(z[ZNr], NumberStyles.None, CultureInfo.InvariantCulture, out nr)
                    || nr < 1 || nr > ist.Length || !gesehen.Add(nr))
                    throw ZeilenFehler(i, name, "Die Nr verweist auf keine Spalte der Tabelle (oder doppelt).");
                // The old cell row of that column, against which each following change is
                // measured.
                alt = ist[nr - 1];
            }

            // NULL allowed must be exactly "1" or "0"; an empty cell is an error here.
            var nullbar = z[ZNull] switch
            {
                "1" => true, "0" => false,
                _ => throw ZeilenFehler(i, name, "NULL zulassen erlaubt nur 1 oder 0."),
            };
            // Unlike NULL allowed, an empty or missing auto-increment cell means off.
            var auto = z[ZAuto] switch
            {
                "1" => true, "0" or "" or null => false,
                _ => throw ZeilenFehler(i, name, "Auto-Inkrement erlaubt nur 1 oder 0."),
            };
            // The type counts as changed whenever it differs from the read cell by ordinal
            // comparison, even in case alone. An unchanged type skips Datentyp.Pruefe and keeps
            // the read text, so a type outside the selectable list survives.
            var typGeandert = alt == null || !string.Equals(z[ZTyp], alt[ZTyp], StringComparison.Ordinal);
            var typ = typGeandert
                ? Datentyp.Pruefe(z[ZTyp] ?? string.Empty, vektor) ?? throw ZeilenFehler(i, name,
                    "Der Datentyp steht nicht in der Liste (oder seine Länge, Genauigkeit, Skala oder Werte "
                    + "sind ungültig).")
                : alt![ZTyp]; // unverändert: die gelesene Wiedergabe
            // vorgabeAlt is true when the default differs from the read cell, empty and null being
            // equal; for a new column it is always true. An unchanged default keeps the read text
            // without passing Vorgabe.Pruefe.
            var vorgabeAlt = alt == null || !string.Equals(Leer(z[ZVorgabe]), Leer(alt[ZVorgabe]), StringComparison.Ordinal);
            string? vorgabe;
            if (!vorgabeAlt)
                vorgabe = alt![ZVorgabe];
            else
                try
                {
                    // The result is what NeueDefinition and Definition put after DEFAULT; an
                    // ArgumentException from the check becomes the row error with its message.
                    vorgabe = Vorgabe.Pruefe(z[ZVorgabe]);
                }
                catch (ArgumentException fehl)
                {
                    throw ZeilenFehler(i, name, fehl.Message);
                }

            // The comment is compared by the same rule as the default.
            var kommentarGeaendert = alt == null || !string.Equals(Leer(z[ZKommentar]), Leer(alt[ZKommentar]),
                StringComparison.Ordinal);
            var kommentar = Leer(z[ZKommentar]);
            // Only a new or changed comment is checked: at most MaxKommentar characters, no
            // backslash and no NUL.
            if (kommentarGeaendert && kommentar != null
                && (kommentar.Length > MaxKommentar || kommentar.Contains('\\', StringComparison.Ordinal)
                    || kommentar.Contains('\0', StringComparison.Ordinal)))
                throw ZeilenFehler(i, name, "Der Kommentar darf höchstens " + MaxKommentar.ToString(CultureInfo.InvariantCulture)
                    + " Zeichen lang sein und weder einen Rückstrich noch NUL enthalten.");
            // Both checks use the resulting values, so an unchanged default on a column newly set
            // to auto-increment is refused too.
            if (auto && vorgabe != null)
                throw ZeilenFehler(i, name, "Eine Spalte mit Auto-Inkrement hat keine Vorgabe.");
            // Datentyp.Ganzzahl judges the final type text, whether newly checked or kept as read.
            if (auto && !Datentyp.Ganzzahl(typ))
                throw ZeilenFehler(i, name, "Auto-Inkrement braucht eine ganze Zahl (tinyint bis bigint).");
            // Each change flag travels with its value, so EntwerfenAsync and Definition touch only
            // what the row changed.
            soll.Add(new Soll(nr, name, typ, typGeandert, nullbar, vorgabe, vorgabeAlt, auto, kommentar,
                kommentarGeaendert));
        }

        return soll;
    }

    /// <summary>
    /// Maps null and the empty string to null, so an empty cell and a missing value compare as
    /// equal.
    /// </summary>
    private static string? Leer(string? s) => string.IsNullOrEmpty(s) ? null : s;

    /// <summary>
    /// Der Primärschlüssel: Spalten des Rasters, jede nur einmal und keine, die NULL zulässt.
    /// </summary>
    private static List<string> Schluessel(Dialoge.Felder felder, List<Soll> spalten)
    {
        // A model without the key grid yields an empty key.
        var pk = new List<string>();
        var feld = felder.Hole("primaerschluessel", "spalten");
        if (feld != null)
            foreach (var z in Dialoge.Zeilen(feld, 1))
            {
                // A null cell is looked up as an empty name and, since column names are never
                // empty, fails as unknown.
                var gesucht = z[0] ?? string.Empty;
                // The lookup ignores case; the key then uses the spelling from the column grid.
                var s = spalten.Find(x => string.Equals(x.Name, gesucht, StringComparison.OrdinalIgnoreCase))
                    ?? throw Dialoge.Feldfehler("spalten", "nennt im Primärschlüssel die Spalte \""
                        + Dialoge.Zeige(gesucht) + "\", die die Tabelle nicht hat.");
                // The duplicate check runs on that grid spelling, so "ID" and "id" naming the same
                // column are refused as a duplicate.
                if (pk.Contains(s.Name))
                    throw Dialoge.Feldfehler("spalten", "nennt im Primärschlüssel die Spalte \""
                        + Dialoge.Zeige(gesucht) + "\" mehrfach.");
                // A key column must already be NOT NULL in the grid; the designer does not switch
                // it implicitly.
                if (s.Nullbar)
                    throw Dialoge.Feldfehler("spalten", "nennt im Primärschlüssel die Spalte \""
                        + Dialoge.Zeige(gesucht) + "\", die NULL zulässt; eine Spalte des Primärschlüssels ist "
                        + "NOT NULL.");
                pk.Add(s.Name);
            }

        return pk;
    }

    /// <summary>Die Spaltenliste aus Bezeichnern, für PRIMARY KEY.</summary>
    private static string Namensliste(IEnumerable<string> namen)
    {
        // Names are escaped by MyText.Bezeichner and separated by a comma and a space.
        var s = new StringBuilder();
        foreach (var n in namen)
            s.Append(s.Length == 0 ? string.Empty : ", ").Append(MyText.Bezeichner(n));
        return s.ToString();
    }

    /// <summary>Typ, Nullabilität, Vorgabe, Auto-Inkrement und Kommentar einer neuen Spalte.</summary>
    private static string NeueDefinition(Soll s)
    {
        // Clause order is type, NULL or NOT NULL, DEFAULT, AUTO_INCREMENT, COMMENT; nullability is
        // always stated. A key column may give "int NOT NULL AUTO_INCREMENT". Used for CREATE
        // TABLE and for ADD COLUMN.
        var t = new StringBuilder(s.Typ).Append(s.Nullbar ? " NULL" : " NOT NULL");
        if (s.Vorgabe != null)
            t.Append(" DEFAULT ").Append(s.Vorgabe);
        if (s.Auto)
            t.Append(" AUTO_INCREMENT");
        // The comment goes in as the string literal MyText.Zeichenkette builds.
        if (s.Kommentar != null)
            t.Append(" COMMENT ").Append(MyText.Zeichenkette(s.Kommentar));
        return t.ToString();
    }

    /// <summary>
    /// Die Änderung einer Tabelle: liest den Stand, prüft das Raster dagegen und baut die
    /// ALTER-TABLE-Anweisungen in einen Rahmen, der sql_mode strikt setzt und danach wiederherstellt.
    /// </summary>
    private static async ValueTask<Aenderungsskript> EntwerfenAsync(
        Sitzungskontext k, Knoten bezug, Dialoge.Felder felder, bool vektor, CancellationToken ct)
    {
        // The state is read again at apply time, so the statements are built against the table as
        // it is now, not as the dialog saw it.
        var ist = await LeseAsync(k, Skripte.Ziel.Von(bezug), ct).ConfigureAwait(false);
        // The read-only database and name fields are compared with the freshly read target.
        Dialoge.Gleich(felder, "tabelle", "datenbank", ist.Ziel.Db);
        Dialoge.Gleich(felder, "tabelle", "name", ist.Ziel.N);
        // PruefeStand refuses to go on when the grids were built from a different state than the
        // one just read.
        PruefeStand(felder, ist);
        // Validation compares every row with the freshly read cells.
        var soll = PruefeSpalten(Spaltenfeld(felder), ist.Zellen, vektor);
        if (soll.Count == 0)
            throw Dialoge.Feldfehler("spalten", "braucht mindestens eine Spalte; eine Tabelle löscht der "
                + "Designer nicht.");
        // The new key is computed before any statement exists, because the drop-first decision and
        // the dependency lookup both need it.
        var pkNeu = Schluessel(felder, soll);
        var hinweise = new List<string>();
        var z = ist.Ziel.Zweiteilig;
        var anweisungen = new List<string>();

        var rundenFeld = felder.Hole("spalten", "bestaetigung_runden");
        // A missing confirmation field counts as not confirmed.
        var rundenBestaetigt = rundenFeld != null && Dialoge.Wahrheit(rundenFeld);

        // Spalten, die NOT NULL werden und bisher NULL zuliessen.
        var nichtNull = new List<string>();
        // Welche Spalten bleiben, welche gelöscht und welche umbenannt werden.
        var bleibt = new bool[ist.Spalten.Count];
        // A state column survives only when some row refers to its Nr; all others are dropped.
        foreach (var s in soll)
            if (s.Nr > 0) bleibt[s.Nr - 1] = true;
        var geloescht = new List<string>();
        for (var i = 0; i < bleibt.Length; i++)
            if (!bleibt[i]) geloescht.Add(ist.Spalten[i].Def.Name);
        var umbenannt = new List<string>();
        // Renamed columns are listed under their old name; the comparison is ordinal, so a change
        // of case alone counts as a rename.
        foreach (var s in soll)
            if (s.Nr > 0 && !string.Equals(s.Name, AltName(ist, s), StringComparison.Ordinal))
                umbenannt.Add(AltName(ist, s));
        // Name swaps are refused before any statement is built.
        PruefeTausch(ist, soll);
        // Der bisherige Primärschlüssel mit den neuen Namen; fehlt eine seiner Spalten, fällt er weg.
        var pkNeuAlt = new List<string>();
        var pkGeloescht = false;
        foreach (var p in ist.Pk)
        {
            // Each old key column is found ignoring case among the state columns and then followed
            // by its Nr to its row, so a renamed key column appears under its new name.
            var i = ist.Spalten.FindIndex(x => string.Equals(x.Def.Name, p, StringComparison.OrdinalIgnoreCase));
            var s = i < 0 ? null : soll.Find(x => x.Nr == i + 1);
            // A key column without a row is being dropped, so the old key cannot stay.
            if (s == null) pkGeloescht = true;
            else pkNeuAlt.Add(s.Name);
        }
        // The key changes when one of its columns is dropped or when the old key under new names
        // differs from the grid key in members, order or exact spelling. Example: old key (a, b)
        // with b renamed to c and grid key (a, c) is unchanged; grid key (c, a) is a change.
        var pkGeaendert = pkGeloescht || !pkNeuAlt.SequenceEqual(pkNeu, StringComparer.Ordinal);

        // Dependencies are looked up only when columns are dropped or renamed; they only add notes
        // and never stop the script.
        if (geloescht.Count > 0 || umbenannt.Count > 0)
            await AbhaengigeAsync(k, ist, geloescht, umbenannt, pkGeaendert, hinweise, ct).ConfigureAwait(false);
        // Der Primärschlüssel wird zuerst gelöscht, wenn er wegfällt oder eine seiner Spalten gelöscht wird.
        var pkZuerst = pkGeaendert && ist.Pk.Count > 0 && pkNeu.Count == 0 || pkGeloescht;
        if (pkZuerst)
            anweisungen.Add("ALTER TABLE " + z + " DROP PRIMARY KEY");
        // Columns are dropped before anything is added or moved, so the order tracked below starts
        // from the surviving columns only.
        foreach (var n in geloescht)
            anweisungen.Add("ALTER TABLE " + z + " DROP COLUMN " + MyText.Bezeichner(n));
        // Die Spalten in der Reihenfolge des Rasters; herge führt die Reihenfolge, wie sie nach den
        // bisherigen Anweisungen besteht.
        var herge = new List<int>(); // Nr aus dem Stand; negativ = neu
        // herge starts as the surviving state numbers in table order, for example [1, 3] when
        // column 2 is dropped.
        for (var i = 0; i < bleibt.Length; i++)
            if (bleibt[i]) herge.Add(i + 1);
        // Decides below whether a pure rename can use RENAME COLUMN or falls through to CHANGE
        // COLUMN.
        var rename = RenameColumn(k);
        for (var i = 0; i < soll.Count; i++)
        {
            var s = soll[i];
            // nach is the entry this row must follow: the previous row's identifier, null for the
            // first row. stelle says the same in SQL with the previous row's new name, which
            // earlier statements have already put in place.
            var nach = i == 0 ? (int?)null : Kennung(soll[i - 1], i - 1);
            var stelle = i == 0 ? " FIRST" : " AFTER " + MyText.Bezeichner(soll[i - 1].Name);
            // A new column is added at its place at once and recorded in herge under its negative
            // identifier, so later rows can be placed after it.
            if (s.Nr == 0)
            {
                anweisungen.Add("ALTER TABLE " + z + " ADD COLUMN " + MyText.Bezeichner(s.Name)
                    + " " + NeueDefinition(s) + stelle);
                Einfuegen(herge, Kennung(s, i), nach);
                continue;
            }

            // For an existing column, its parsed definition and its read cells supply the old
            // values.
            var spalte = ist.Spalten[s.Nr - 1];
            var altFerne = ist.Zellen[s.Nr - 1];
            // vorher is the entry now in front of the column in herge; the column must move when
            // that differs from nach. Example: state a(1), b(2), c(3) and grid order c, a, b: for
            // c, herge [1, 2, 3] has 2 in front but nach is null, so c moves FIRST and herge
            // becomes [3, 1, 2]; for a, 3 is in front and nach is 3, so it stays.
            var at = herge.IndexOf(s.Nr);
            var vorher = at switch { 0 => (int?)null, _ => (int?)herge[at - 1] };
            var weg = vorher != nach;
            var altName = AltName(ist, s);
            var umbe = !string.Equals(s.Name, altName, StringComparison.Ordinal);
            // Old NULL and auto-increment values come from the read cells, the same values the
            // grid showed.
            var nullAltFerne = altFerne[ZNull] == "1";
            var autoFerne = altFerne[ZAuto] == "1";
            // wert is true when anything in the definition itself changes, apart from moving and
            // renaming.
            var wert = s.TypGeaendert || s.Nullbar != nullAltFerne || s.VorgabeGeaendert
                || s.Auto != autoFerne || s.KommentarGeaendert;
            // vorgabeGeloescht marks a generated column; for it only name, comment and place may
            // change, any other change throws.
            var vorgabeGeloescht = spalte.Def.Hat(Klauselart.Generiert);
            if (vorgabeGeloescht && (s.TypGeaendert || s.Nullbar != nullAltFerne || s.VorgabeGeaendert
                || s.Auto != autoFerne))
                throw ZeilenFehler(i, s.Name, "Eine generierte Spalte ändert der Designer nur im Namen, "
                    + "Kommentar und Ort (Ausdruck und Typ über „Skript als“).");
            // herge is updated even when no statement follows, so it always mirrors the table
            // after the statements so far.
            if (weg)
            {
                herge.Remove(s.Nr);
                Einfuegen(herge, s.Nr, nach);
            }

            // A column that neither moves, changes nor is renamed needs no statement.
            if (!(weg || wert || umbe))
                continue;

            // A pure rename uses RENAME COLUMN where the server has it; this runs before the
            // reason check, so a column whose two readings differ can still be renamed this way.
            if (!weg && !wert && rename)
            {
                anweisungen.Add("ALTER TABLE " + z + " RENAME COLUMN " + MyText.Bezeichner(altName)
                    + " TO " + MyText.Bezeichner(s.Name));
                continue;
            }

            // Everything below rewrites the whole definition, which is refused for a column with a
            // reason, since parts of it could be lost.
            if (spalte.Grund != null)
                throw new InvalidOperationException($"Die Spalte \"{Dialoge.Zeige(altName)}\" lässt sich nicht "
                    + $"sicher wiederholen ({MyText.Entschaerfe(spalte.Grund)}); MODIFY bzw. CHANGE könnte Teile ihrer "
                    + "Definition verlieren. Bitte über „Skript als“ ändern.");
            // Ein Typwechsel, der rundet, braucht die ausdrückliche Bestätigung.
            if (s.TypGeaendert && Datentyp.Rundet(spalte.Def.Typ, s.Typ) is { } art)
            {
                // Datentyp.Rundet names the kind of rounding between old and new type; without the
                // confirmation the change is refused, with it a note is kept.
                if (!rundenBestaetigt)
                    throw Dialoge.Feldfehler("bestaetigung_runden", $"fehlt: die Spalte \"{Dialoge.Zeige(altName)}\" "
                        + $"wird von {MyText.Entschaerfe(spalte.Def.Typ)} zu {s.Typ} ({art}); "
                        + "MySQL rundet die Werte dabei (Nachkommastellen auch im strikten Modus ohne Fehler). "
                        + "Bitte das Runden ausdrücklich bestätigen.");
                hinweise.Add(HinweisRunden + "Spalte \"" + MyText.Entschaerfe(s.Name) + "\" (" + art + ").");
            }
            // Columns turning NOT NULL are probed for NULL rows later under their old name,
            // because the probe runs before the script.
            if (!s.Nullbar && altFerne[ZNull] == "1")
                nichtNull.Add(altName);
            var def = Definition(spalte.Def, s, altFerne, hinweise);
            // A rename goes out as CHANGE COLUMN old new, anything else as MODIFY COLUMN; the
            // position clause is appended only when the column moves.
            anweisungen.Add("ALTER TABLE " + z + (umbe
                ? " CHANGE COLUMN " + MyText.Bezeichner(altName) + " " + MyText.Bezeichner(s.Name)
                : " MODIFY COLUMN " + MyText.Bezeichner(s.Name)) + " " + def + (weg ? stelle : string.Empty));
        }

        // One probe query per column turning NOT NULL; a single NULL row refuses the whole change
        // before any script is returned.
        foreach (var spalte in nichtNull)
        {
            var a = await Skripte.LiesAsync(k.Verbindung, "SELECT 1 FROM " + z + " WHERE " + MyText.Bezeichner(spalte)
                + " IS NULL LIMIT 1", Array.Empty<(string, string)>(), ct).ConfigureAwait(false);
            if (a.Zeilen.Count > 0)
                throw Dialoge.Feldfehler("spalten", "setzt die Spalte \"" + Dialoge.Zeige(spalte)
                    + "\" auf NOT NULL, sie enthält aber NULL-Werte; bitte diese zuerst füllen (im strikten "
                    + "Modus bräche die Änderung ab, ohne ihn würden sie still zum Vorgabewert des Typs).");
        }

        // Key statements come after all column statements, so new key columns exist and already
        // carry their final NOT NULL.
        if (pkGeaendert)
        {
            // When the old key was dropped first, only the new key is left to add, if there is
            // one.
            if (pkZuerst)
            {
                if (pkNeu.Count > 0)
                    anweisungen.Add("ALTER TABLE " + z + " ADD PRIMARY KEY (" + Namensliste(pkNeu) + ")");
            }
            else if (ist.Pk.Count > 0)
                anweisungen.Add("ALTER TABLE " + z + " DROP PRIMARY KEY, ADD PRIMARY KEY ("
                    + Namensliste(pkNeu) + ")");
            else
                anweisungen.Add("ALTER TABLE " + z + " ADD PRIMARY KEY (" + Namensliste(pkNeu) + ")");
        }

        // With nothing to change the result is Dialoge.Leer rather than a script holding only the
        // sql_mode frame.
        if (anweisungen.Count == 0)
            return Dialoge.Leer;
        var skript = new StringBuilder();
        // The session sql_mode is saved in a user variable before the statements, written back
        // after them, and the variable is then set to NULL.
        skript.Append("SET ").Append(SqlModeVariable).Append(" = @@SESSION.sql_mode;").Append('\n');
        // NULLIF turns an empty mode into NULL, which CONCAT_WS skips, so an empty mode becomes
        // "STRICT_ALL_TABLES" and "ANSI_QUOTES" becomes "ANSI_QUOTES,STRICT_ALL_TABLES" with no
        // stray comma.
        skript.Append("SET SESSION sql_mode = CONCAT_WS(',', NULLIF(@@SESSION.sql_mode, ''), "
            + "'STRICT_ALL_TABLES');").Append('\n');
        foreach (var a in anweisungen)
        {
            // Each statement is checked on its own by Skriptpruefung.Sicher, then ends with a
            // semicolon and a newline.
            Skriptpruefung.Sicher(a, "Eine Anweisung des Designers");
            skript.Append(a).Append(';').Append('\n');
        }

        skript.Append("SET SESSION sql_mode = ").Append(SqlModeVariable).Append(';').Append('\n');
        skript.Append("SET ").Append(SqlModeVariable).Append(" = NULL;").Append('\n');
        // Both inserts go to the front. That leaves the DDL note first, the strict-mode note
        // second, the collected notes after them and the WellavikSql note last.
        hinweise.Insert(0, HinweisStrikt);
        hinweise.Insert(0, HinweisDdl);
        // The last note is added only for the server flag tested here.
        if (k.Faehigkeiten.Server.IstWellavikSql)
            hinweise.Add(HinweisWellavikSql);
        return new Aenderungsskript(skript.ToString(), hinweise);
    }

    /// <summary>
    /// The old column name from the read cells of the row's Nr; valid only for rows with Nr above
    /// 0.
    /// </summary>
    private static string AltName(Ist ist, Soll s) => ist.Zellen[s.Nr - 1][ZName];

    /// <summary>Die Kennung einer Spalte in der Reihenfolge: ihre Nr, bei einer neuen die negative Stellung.</summary>
    private static int Kennung(Soll s, int index) => s.Nr > 0 ? s.Nr : -(index + 1);

    /// <summary>
    /// Inserts right after nach, or at the front when nach is null; nach is always already in the
    /// list because the previous row was placed in the previous iteration.
    /// </summary>
    private static void Einfuegen(List<int> liste, int kennung, int? nach) =>
        liste.Insert(nach is { } n ? liste.IndexOf(n) + 1 : 0, kennung);

    /// <summary>Ob der Server RENAME COLUMN kennt: MySQL ab 8.0, MariaDB ab 10.5.2.</summary>
    internal static bool RenameColumn(Sitzungskontext k)
    {
        // Fassungsnummer is compared as one integer of the form the comments show; the MariaDB
        // flag picks the threshold.
        var s = k.Faehigkeiten.Server;
        return s.IstMariaDb
            ? s.Fassungsnummer >= 100502 // 10.5.2
            : s.Fassungsnummer >= 80000; // 8.0.0
    }

    /// <summary>
    /// Lehnt ab, dass eine Spalte den bisherigen Namen einer anderen Spalte erhält, die umbenannt wird;
    /// das geht nur in zwei Schritten.
    /// </summary>
    private static void PruefeTausch(Ist ist, List<Soll> soll)
    {
        // Every pair of rows is compared: a row may not take, ignoring case, the old name of
        // another existing column that is itself renamed. Swapping a and b would first rename a to
        // b while b still exists, so it is refused. The check is quadratic in the row count.
        foreach (var s in soll)
            foreach (var u in soll)
                if (u.Nr > 0 && !ReferenceEquals(s, u)
                    && string.Equals(s.Name, AltName(ist, u), StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(u.Name, AltName(ist, u), StringComparison.OrdinalIgnoreCase))
                    throw Dialoge.Feldfehler("spalten", $"vergibt den Namen \"{Dialoge.Zeige(s.Name)}\", den die "
                        + $"Spalte \"{Dialoge.Zeige(AltName(ist, u))}\" vor ihrer Umbenennung trägt; bitte in "
                        + "zwei Schritten ändern.");
    }

    /// <summary>Die Reihenfolge der Klauseln in einer Spaltendefinition.</summary>
    private static int Rang(Klauselart art) => art switch
    {
        Klauselart.Zeichensatz => 1,
        Klauselart.Kollation => 2,
        Klauselart.Generiert => 3,
        Klauselart.Null or Klauselart.NichtNull => 4,
        Klauselart.Unsichtbar => 5,
        Klauselart.Vorgabe => 6,
        Klauselart.BeiAenderung => 7,
        Klauselart.AutoInkrement => 8,
        Klauselart.Kommentar => 9,
        _ => 10,
    };

    /// <summary>
    /// Ersetzt die Klauseln einer Art am Ort der ersten durch <paramref name="neu"/> (<see langword="null"/> streicht sie).
    /// </summary>
    private static void Setze(List<Klausel> liste, Klauselart[] weg, Klausel? neu)
    {
        // am ends as the lowest removed index, the place of the first matching clause; the loop
        // runs backwards so each removal leaves the lower indices intact.
        var am = -1;
        for (var i = liste.Count - 1; i >= 0; i--)
            if (Array.IndexOf(weg, liste[i].Art) >= 0)
            {
                am = i;
                liste.RemoveAt(i);
            }

        // With null the matching clauses are only removed.
        if (neu == null)
            return;
        // When no clause of the kind existed, the new one goes before the first clause of higher
        // Rang, or at the end. Example: a default added to [CHARACTER SET (1), NOT NULL (4),
        // COMMENT (9)] finds COMMENT at index 2 and is inserted there.
        if (am < 0)
        {
            am = liste.FindIndex(x => Rang(x.Art) > Rang(neu.Art));
            am = am < 0 ? liste.Count : am;
        }

        liste.Insert(am, neu);
    }

    /// <summary>
    /// Die neue Definition einer vorhandenen Spalte: ihre bisherigen Klauseln, in denen nur das Geänderte
    /// ersetzt ist. Trägt der neue Typ keine Zeichen, entfallen Zeichensatz und Kollation; der Hinweis sagt es.
    /// </summary>
    private static string Definition(Spaltendef d, Soll s, string[] alt, List<string> hinweise)
    {
        // Works on a copy of the parsed clause list, so the state's definition stays as read.
        var klauseln = new List<Klausel>(d.Klauseln);
        // Charset and collation are dropped only for a changed type that Datentyp.Zeichentyp does
        // not count as a character type, and only when such a clause exists.
        if (s.TypGeaendert && !Datentyp.Zeichentyp(s.Typ) && klauseln.Exists(
            x => x.Art is Klauselart.Zeichensatz or Klauselart.Kollation))
        {
            Setze(klauseln, [Klauselart.Zeichensatz, Klauselart.Kollation], null);
            hinweise.Add("Spalte \"" + MyText.Entschaerfe(s.Name) + "\": der neue Typ trägt keine Zeichen, "
                + "Zeichensatz und Kollation entfallen.");
        }

        // Nullability is rewritten only when it differs from the read cell, keeping its place
        // among the clauses.
        if (s.Nullbar != (alt[ZNull] == "1"))
            Setze(klauseln, [Klauselart.Null, Klauselart.NichtNull],
                new Klausel(s.Nullbar ? Klauselart.Null : Klauselart.NichtNull,
                    s.Nullbar ? "NULL" : "NOT NULL", null));
        // A NOT NULL column whose unchanged default is a DEFAULT NULL clause loses that clause.
        if (!s.Nullbar && !s.VorgabeGeaendert && klauseln.Exists(
            x => x.Art == Klauselart.Vorgabe && string.Equals(x.Wert, "NULL", StringComparison.OrdinalIgnoreCase)))
            // Eine NOT-NULL-Spalte behält keine Vorgabe NULL.
            Setze(klauseln, [Klauselart.Vorgabe], null);
        // A changed default replaces the old clause in its place, or removes it when empty; the
        // clause's Wert keeps the raw value.
        if (s.VorgabeGeaendert)
            Setze(klauseln, [Klauselart.Vorgabe],
                s.Vorgabe == null ? null : new Klausel(Klauselart.Vorgabe, "DEFAULT " + s.Vorgabe, s.Vorgabe));
        if (s.Auto != (alt[ZAuto] == "1"))
            Setze(klauseln, [Klauselart.AutoInkrement],
                s.Auto ? new Klausel(Klauselart.AutoInkrement, "AUTO_INCREMENT", null) : null);
        if (s.KommentarGeaendert)
            Setze(klauseln, [Klauselart.Kommentar], s.Kommentar == null
                ? null
                : new Klausel(Klauselart.Kommentar, "COMMENT " + MyText.Zeichenkette(s.Kommentar), s.Kommentar));

        // The new type text leads, followed by the kept and replaced clauses in list order, each
        // after one space.
        var neu = new StringBuilder(s.Typ);
        foreach (var k in klauseln)
            neu.Append(' ').Append(k.Text);
        return neu.ToString();
    }

    /// <summary>Stimmen die Gitter noch mit dem Stand überein, aus dem sie gebildet wurden?</summary>
    private static void PruefeStand(Dialoge.Felder felder, Ist ist)
    {
        (string Seite, string Kennung, string Ursprung)[] nachzusehen =
        [
            ("spalten", "spalten", Dialogfeld.RasterText(Liste(ist.Zellen))),
            ("primaerschluessel", "spalten", Dialogfeld.RasterText(PkZeilen(ist.Pk))),
        ];
        // Both the column grid and the key grid are checked: the origin text stored with the
        // submitted field must equal, ordinally, RasterText of the freshly read state; a field
        // that is absent counts as changed.
        foreach (var (seite, kennung, ursprung) in nachzusehen)
        {
            var f = felder.Hole(seite, kennung);
            if (f == null || !string.Equals(f.Ursprung ?? string.Empty, ursprung, StringComparison.Ordinal))
                throw new InvalidOperationException($"Die Tabelle {MyText.Entschaerfe(ist.Ziel.Zweiteilig)} "
                    + $"hat sich seit dem Öffnen geändert (Feld \"{kennung}\" auf der Seite \"{seite}\"); bitte den "
                    + "Dialog neu öffnen.");
        }
    }

    /// <summary>Ob der Name, ohne Rücksicht auf Gross- und Kleinschreibung, in der Liste steht.</summary>
    private static bool Enthaelt(List<string> namen, string name) =>
        namen.Exists(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Der zweiteilige Name in Backticks, Backticks darin verdoppelt.</summary>
    internal static string Qualifiziert(string db, string name) =>
        "`" + db.Replace("`", "``", StringComparison.Ordinal)
        + "`.`" + name.Replace("`", "``", StringComparison.Ordinal) + "`";

    /// <summary>
    /// Ob <paramref name="name"/> in <paramref name="text"/> als eigenständiges Wort steht, ohne Rücksicht
    /// auf Gross- und Kleinschreibung.
    /// </summary>
    internal static bool Wort(string text, string name)
    {
        // Identifier characters: ASCII letters and digits, "$", "_" and every character from 128
        // on.
        static bool Teil(char c) => char.IsAsciiLetterOrDigit(c) || c is '$' or '_' || c >= 128;
        // An empty text or name never matches.
        if (string.IsNullOrEmpty(text) || name.Length == 0)
            return false;
        var i = 0;
        while ((i = text.IndexOf(name, i, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            // A hit counts when both edges are boundaries; an edge needs no boundary when the name
            // itself starts or ends with a non-identifier character.
            var davor = i == 0 || !Teil(text[i - 1]) || !Teil(name[0]);
            var danach = i + name.Length >= text.Length || !Teil(text[i + name.Length]) || !Teil(name[^1]);
            if (davor && danach)
                return true;
            // The search resumes one character later, so overlapping occurrences are tried too.
            // Example: in "bx, b" the name "b" fails at 0 because "x" follows, then matches at 4.
            i++;
        }

        return false;
    }

    /// <summary>
    /// Was an den gelöschten oder umbenannten Spalten und am Primärschlüssel hängt: Sichten,
    /// Trigger, Fremdschlüssel anderer Tabellen und Indizes. Jeder Fund wird ein Hinweis.
    /// </summary>
    private static async ValueTask AbhaengigeAsync(Sitzungskontext k, Ist ist, List<string> geloescht,
        List<string> umbenannt, bool pkGeaendert, List<string> hinweise, CancellationToken ct)
    {
        // Schema and table go as parameters to all four lookups.
        var p = new[] { ("@db", (string?)ist.Ziel.Db), ("@t", (string?)ist.Ziel.N) };
        // Dropped and renamed columns are matched together, ignoring case.
        var betroffen = new HashSet<string>(geloescht.Concat(umbenannt), StringComparer.OrdinalIgnoreCase);
        var tabelle = MyText.Entschaerfe(ist.Ziel.N);
        // Only views of the same schema are searched.
        var sichten = await Skripte.LiesAsync(k.Verbindung, "SELECT TABLE_NAME, VIEW_DEFINITION FROM information_schema.VIEWS "
            + "WHERE TABLE_SCHEMA = @db ORDER BY TABLE_NAME", p, ct).ConfigureAwait(false);
        // The server stores a view's text with two-part names, so the table shows as `db`.`t`.
        foreach (var r in sichten.Zeilen)
            if ((Dialoge.Zelle(r, 1) ?? "").Contains(Qualifiziert(ist.Ziel.Db, ist.Ziel.N), StringComparison.OrdinalIgnoreCase)
                && betroffen.Any(spalte => Wort(Dialoge.Zelle(r, 1) ?? "", spalte)))
                hinweise.Add("Die Sicht \"" + MyText.Entschaerfe(Dialoge.Zelle(r, 0) ?? "") + "\" liest die Tabelle \""
                    + tabelle + "\"; gelöschte oder umbenannte Spalten machen sie ungültig.");
        var trigger = await Skripte.LiesAsync(k.Verbindung, "SELECT TRIGGER_NAME, ACTION_STATEMENT FROM "
            + "information_schema.TRIGGERS WHERE EVENT_OBJECT_SCHEMA = @db AND EVENT_OBJECT_TABLE = @t "
            + "ORDER BY TRIGGER_NAME", p, ct).ConfigureAwait(false);
        // At most one note per trigger: the inner loop stops at the first affected column it
        // finds.
        foreach (var r in trigger.Zeilen)
            foreach (var spalte in betroffen)
                if (Wort(Dialoge.Zelle(r, 1) ?? "", spalte))
                {
                    hinweise.Add("Der Trigger \"" + MyText.Entschaerfe(Dialoge.Zelle(r, 0) ?? "") + "\" nennt die Spalte \""
                        + MyText.Entschaerfe(spalte) + "\", die gelöscht oder umbenannt wird.");
                    break;
                }
        // Foreign keys referencing this table; when the key changes every one is reported,
        // otherwise only those pointing to a dropped or renamed column.
        var fremd = await Skripte.LiesAsync(k.Verbindung, "SELECT CONSTRAINT_NAME, TABLE_SCHEMA, TABLE_NAME, "
            + "REFERENCED_COLUMN_NAME FROM information_schema.KEY_COLUMN_USAGE WHERE REFERENCED_TABLE_SCHEMA = @db "
            + "AND REFERENCED_TABLE_NAME = @t ORDER BY TABLE_SCHEMA, TABLE_NAME, CONSTRAINT_NAME", p, ct)
            .ConfigureAwait(false);
        foreach (var r in fremd.Zeilen)
            if (pkGeaendert || betroffen.Contains(Dialoge.Zelle(r, 3) ?? ""))
                hinweise.Add("Der Fremdschlüssel \"" + MyText.Entschaerfe(Dialoge.Zelle(r, 0) ?? "") + "\" der Tabelle \""
                    + MyText.Entschaerfe(Dialoge.Zelle(r, 1) + "." + Dialoge.Zelle(r, 2)) + "\" verweist auf die Spalte \""
                    + MyText.Entschaerfe(Dialoge.Zelle(r, 3) ?? "") + "\"; der Server kann die Änderung ablehnen.");
        // Indexes other than PRIMARY are reported only for dropped columns, one note per index
        // column row; renames get no note here.
        var indizes = await Skripte.LiesAsync(k.Verbindung, "SELECT INDEX_NAME, COLUMN_NAME FROM "
            + "information_schema.STATISTICS WHERE TABLE_SCHEMA = @db AND TABLE_NAME = @t "
            + "ORDER BY INDEX_NAME, SEQ_IN_INDEX", p, ct).ConfigureAwait(false);
        foreach (var r in indizes.Zeilen)
            if (Dialoge.Zelle(r, 0) != "PRIMARY" && geloescht.Contains(Dialoge.Zelle(r, 1) ?? "", StringComparer.OrdinalIgnoreCase))
                hinweise.Add("Der Index \"" + MyText.Entschaerfe(Dialoge.Zelle(r, 0) ?? "") + "\" enthält die Spalte \""
                    + MyText.Entschaerfe(Dialoge.Zelle(r, 1) ?? "") + "\", die gelöscht wird; der Server nimmt sie aus dem Index.");
    }

    /// <summary>Klein geschrieben, Leerraum zusammengezogen; für Vergleiche der Wiedergaben.</summary>
    internal static string Normiere(string? s) =>
        string.Join(' ', (s ?? string.Empty).ToLowerInvariant().Split(
            new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>Eine Spalte im Stand, mit dem Grund, warum sie sich nicht sicher wiederholen lässt.</summary>
    private sealed record Spalte(Spaltendef Def, string? Grund);

    /// <summary>
    /// The table as LeseAsync read it; Spalten, Zellen and Merkmale share the 0-based column
    /// position as index, and Nr in a grid row is that index plus one.
    /// </summary>
    private sealed record Ist(
        Skripte.Ziel Ziel, List<Spalte> Spalten, string[][] Zellen,
        List<IReadOnlyList<string>> Merkmale, List<string> Pk);

    /// <summary>Eine Spalte, wie das Raster sie will; Nr ist ihre Stellung im Stand, 0 bei einer neuen.</summary>
    private sealed record Soll(int Nr, string Name, string Typ, bool TypGeaendert, bool Nullbar,
        string? Vorgabe, bool VorgabeGeaendert, bool Auto, string? Kommentar, bool KommentarGeaendert);
}
