/*
 * Backs a SQL Server table designer that builds a new-table or design dialog, validates the answer
 * and turns it into a script. ErzeugeAsync fills the dialog, from the connected server's system
 * types, user types and schemas for a new table. AnwendenAsync checks the answer against a
 * page/field specification and reads the schema, name, column grid and key grid through
 * LiesEntwurfAsync. Each column row passes PruefeZeileAsync and becomes a Soll, and ErstellenText
 * renders those rows as CREATE TABLE. Design mode hands both steps to DesignerAendern, which
 * reuses the public checks and the Modell, LiesEntwurfAsync, SpaltenZeile and SchluesselDefinition
 * builders. The Z* constants fix each grid cell's index and must stay in step with SpaltenKoepfe.
 */
using System.Globalization;
using System.Text;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Der Tabellen-Designer: Dialog aufbauen, Entwurf lesen und prüfen, skripten.
/// </summary>
internal static class Designer
{
    /// <summary>Das Zeilenformat des Spaltenrasters.</summary>
    internal const int ZName = 0, ZTyp = 1, ZLaenge = 2, ZSkala = 3, ZNull = 4, ZVorgabe = 5, ZIdent = 6,
    ZStart = 7, ZSchritt = 8, ZBerechnet = 9, ZKollation = 10, ZGespeichert = 11, ZNr = 12;

    /// <summary>
    /// Headers in the same order as the Z* indexes; LiesRaster uses their count, 13, as the
    /// required number of cells per column row.
    /// </summary>
    internal static readonly string[] SpaltenKoepfe = { "Name", "Datentyp", "Länge/Genauigkeit", "Skala",
    "NULL zulassen", "Vorgabe", "Identität", "Startwert", "Schrittweite", "Berechnet", "Kollation",
    "Gespeichert", "Nr" };

    /// <summary>
    /// Key grid layout: cell 0 is the column name, cell 1 the descending switch ("1" or "0").
    /// </summary>
    internal static readonly string[] SchluesselKoepfe = { "Spalte", "Absteigend" };

    // Obergrenze der Zeilen eines Rasters.
    private const int MaxZeilen = 1 << 10;

    // Obergrenze des Rastertexts.
    private const int MaxRasterText = 2_000_000;

    // Die grösste Länge eines Namens.
    internal const int MaxName = 128;

    // ----- Die Typen, so wie SQL Server sie kennt -----
    private static TypInfo T(string name, Typart art = Typart.Keine, int max = 0, bool maxOk = false,
    bool breit = false, bool kollation = false, bool ganzzahl = false, bool schluessel = true,
    int fassung = 0) =>
    new(name, art, max, maxOk, breit, kollation, ganzzahl, schluessel, fassung);

    // Ob ein Typ auf der Fassung des Servers läuft, prüft beim Anwenden SQL Server selbst.
    internal static readonly TypInfo[] Systemtypen = {
    T("bigint", ganzzahl: true),
    T("binary", Typart.Binaer, 8000),
    T("bit"),
    T("char", Typart.Zeichen, 8000, kollation: true),
    T("date"),
    T("datetime"),
    T("datetime2", Typart.Zeit),
    T("datetimeoffset", Typart.Zeit),
    T("decimal", Typart.Dezimal),
    T("float", Typart.Gleitkomma),
    T("geography", schluessel: false),
    T("geometry", schluessel: false),
    T("hierarchyid"),
    T("image", schluessel: false),
    T("int", ganzzahl: true),
    T("json", schluessel: false, fassung: 17),
    T("money"),
    T("nchar", Typart.Zeichen, 4000, breit: true, kollation: true),
    T("ntext", schluessel: false, kollation: true),
    T("numeric", Typart.Dezimal),
    T("nvarchar", Typart.Zeichen, 4000, true, true, true),
    T("real"),
    T("smalldatetime"),
    T("smallint", ganzzahl: true),
    T("smallmoney"),
    T("sql_variant", schluessel: false),
    T("text", schluessel: false, kollation: true),
    T("time", Typart.Zeit),
    T("timestamp", schluessel: false),
    T("tinyint", ganzzahl: true),
    T("uniqueidentifier"),
    T("varbinary", Typart.Binaer, 8000, true),
    T("varchar", Typart.Zeichen, 8000, true, kollation: true),
    T("vector", Typart.Vektor, 1998, schluessel: false),
    T("xml", schluessel: false),
};

    /// <summary>
    /// Matching is ordinal and case-sensitive, so "INT" is not found and is then treated as a user
    /// type, which needs a dot and a database lookup.
    /// </summary>
    internal static TypInfo? Systemtyp(string name)
    {
        foreach (TypInfo t in Systemtypen)
        {
            if (string.Equals(t.Name, name, StringComparison.Ordinal)) { return t; }
        }
        return null;
    }

    /// <summary>Die Typen, die der verbundene Server anbietet (die Auswahl im Entwurfsraster).</summary>
    internal static List<string> Typauswahl(Sitzungskontext k)
    {
        List<string> auswahl = new(Systemtypen.Length);
        foreach (TypInfo t in Systemtypen)
        {
            if (Angeboten(k, t)) { auswahl.Add(t.Name); }
        }
        return auswahl;
    }

    /// <summary>Ob der Server den Systemtyp anbietet: die Hauptfassung muss reichen, und vector verlangt
    /// zusätzlich die passende Fähigkeit.</summary>
    private static bool Angeboten(Sitzungskontext k, TypInfo t)
    {
        // Only json sets a minimum major version (17); every other entry has 0 and passes on any
        // server unless it is vector, which also needs the vector capability.
        return k.Faehigkeiten.Server.Hauptfassung >= t.MinFassung
        && (t.Art != Typart.Vektor || k.Faehigkeiten.Hat(Faehigkeit.Vektor));
    }

    /// <summary>Den Dialog erzeugen: neu auf dem Tabellenordner, entwerfen auf einer Tabelle.</summary>
    internal static async ValueTask<Dialogmodell> ErzeugeAsync(Sitzungskontext kontext, Knoten knoten, Dialogart art,
    CancellationToken ct)
    {
        // && binds tighter than ||, so this rejects "new" outside a table folder and "design"
        // outside a table; other dialog kinds pass this check.
        if (art == Dialogart.Neu && knoten.Art != Knotenart.Tabellenordner
        || art == Dialogart.Entwerfen && knoten.Art != Knotenart.Tabelle)
        {
            throw new NotSupportedException($"Der Dialog {art} gibt es für {knoten.Art} nicht.");
        }
        // Checked after the node check, so a wrong node gives NotSupportedException about the node
        // even when the designer capability is missing.
        VerlangeDesigner(kontext);
        if (art == Dialogart.Neu)
        {
            return await NeuModellAsync(kontext, knoten, ct).ConfigureAwait(false);
        }
        return await DesignerAendern.ModellAsync(kontext, knoten, ct).ConfigureAwait(false);
    }

    /// <summary>Die Dialogantwort in ein Skript umsetzen.</summary>
    internal static async ValueTask<Aenderungsskript> AnwendenAsync(Sitzungskontext kontext, Dialogmodell geaendert,
    CancellationToken ct)
    {
        // The node is needed both to pick the branch and to find the database; a model without it
        // fails before any validation.
        Knoten bezug = geaendert.Bezug ?? throw new ArgumentException("Dem Dialogmodell fehlt der Bezug (Knoten).",
        nameof(geaendert));
        if (geaendert.Art == Dialogart.Neu && bezug.Art != Knotenart.Tabellenordner
        || geaendert.Art == Dialogart.Entwerfen && bezug.Art != Knotenart.Tabelle)
        {
            throw new NotSupportedException($"Der Dialog {geaendert.Art} gibt es für {bezug.Art} nicht.");
        }
        VerlangeDesigner(kontext);
        // The specification follows the dialog kind: schema and name are editable only for a new
        // table.
        Dialoge.Felder felder = Dialoge.Pruefe(geaendert,
        geaendert.Art == Dialogart.Neu ? NeuSpezifikation : EntwerfenSpezifikation);
        if (geaendert.Art == Dialogart.Neu)
        {
            Entwurf e = await LiesEntwurfAsync(kontext, bezug, felder, null, ct).ConfigureAwait(false);
            string datenbank = bezug.Objekt?.Datenbank
            ?? throw new ArgumentException("Dem Bezug fehlt die Datenbank.", nameof(geaendert));
            // The text from Skripte.WechselText for the database comes before the CREATE TABLE
            // text, so the script runs against the node's database.
            return new Aenderungsskript(Skripte.WechselText(datenbank) + ErstellenText(e), Array.Empty<string>(), null);
        }
        return await DesignerAendern.AnwendenAsync(kontext, bezug, felder, ct).ConfigureAwait(false);
    }

    private static void VerlangeDesigner(Sitzungskontext kontext)
    {
        // Prefers the server-supplied reason for the missing capability; an absent or blank reason
        // falls back to the fixed message.
        if (!kontext.Faehigkeiten.Hat(Faehigkeit.Tabellendesigner))
        {
            throw new NotSupportedException(
            kontext.Faehigkeiten.Gruende.TryGetValue(Faehigkeit.Tabellendesigner, out string? grund)
            && !string.IsNullOrWhiteSpace(grund) ? grund : "Der Server unterstützt den Tabellendesigner nicht.");
        }
    }

    // ----- Die Dialoge -----
    private static readonly Dialoge.Spezifikation NeuSpezifikation = new Dialoge.Spezifikation()
    .Seite("spalten", ("spalten", Feldart.Raster))
    .Seite("tabelle", ("schema", Feldart.Auswahl), ("name", Feldart.Text))
    .Seite("primaerschluessel", ("name", Feldart.Text), ("gruppiert", Feldart.Wahrheit), ("spalten", Feldart.Raster));

    /// <summary>
    /// Same three pages as the new-table specification, but schema and name are read-only because
    /// an existing table keeps them.
    /// </summary>
    private static readonly Dialoge.Spezifikation EntwerfenSpezifikation = new Dialoge.Spezifikation()
    .Seite("spalten", ("spalten", Feldart.Raster))
    .Seite("tabelle", ("schema", Feldart.Nurlesen), ("name", Feldart.Nurlesen))
    .Seite("primaerschluessel", ("name", Feldart.Text), ("gruppiert", Feldart.Wahrheit), ("spalten", Feldart.Raster));

    /// <summary>
    /// Builds the three-page dialog; each grid is given both as serialized text (twice, as the
    /// field's two values) and as the row list it came from.
    /// </summary>
    internal static Dialogmodell Modell(Dialogart art, string titel, Knoten bezug, IReadOnlyList<string> typen,
    IReadOnlyList<IReadOnlyList<string>> spalten, string schema, IReadOnlyList<string> schemas, string name,
    string? schluesselName, bool gruppiert, IReadOnlyList<IReadOnlyList<string>> schluessel)
    {
        string spaltenRaster = Dialogfeld.RasterText(spalten);
        string schluesselRaster = Dialogfeld.RasterText(schluessel);
        Dialogfeld spaltenFeld = new("spalten", "Spalten", Feldart.Raster, spaltenRaster, spaltenRaster, typen,
        null, null, false, false, null, SpaltenKoepfe, spalten);
        // Schema und Name lassen sich nur beim Anlegen bearbeiten.
        Dialogfeld schemaFeld = art == Dialogart.Neu
        ? new("schema", "Schema", Feldart.Auswahl, schema, schema, schemas, null, null, true)
        : new("schema", "Schema", Feldart.Nurlesen, schema, schema, null, null, null, false);
        // As with the schema, the name field is read-only when designing an existing table.
        Dialogfeld nameFeld = art == Dialogart.Neu
        ? new("name", "Name", Feldart.Text, name, name, null, null, null, true)
        : new("name", "Name", Feldart.Nurlesen, name, name, null, null, null, false);
    // Page and field keys here must match the specifications above and the felder.Hole calls in
    // LiesEntwurfAsync.
    return new Dialogmodell(art, titel, bezug, new Dialogseite[]
    {
            new("spalten", "Spalten", new[] { spaltenFeld }),
            new("tabelle", "Tabelle", new[] { schemaFeld, nameFeld }),
            new("primaerschluessel", "Primärschlüssel", new[]
            {
                new Dialogfeld("name", "Name", Feldart.Text, schluesselName, schluesselName, null, null, null,
                false),
                new Dialogfeld("gruppiert", "Gruppiert", Feldart.Wahrheit, gruppiert ? "1" : "0",
                gruppiert ? "1" : "0", null, null, null, false),
                new Dialogfeld("spalten", "Spalten", Feldart.Raster, schluesselRaster, schluesselRaster, null,
                null, null, false, false, null, SchluesselKoepfe, schluessel)
            }),
    });
    }

    /// <summary>Das Anlegen: die angebotenen Typen, die Benutzertypen und die Schemata der Datenbank.</summary>
    private static async ValueTask<Dialogmodell> NeuModellAsync(Sitzungskontext k, Knoten knoten, CancellationToken ct)
    {
        // The database is required and must be non-empty, since it is both bracketed into the
        // queries and used as the connection's database.
        string db = knoten.Objekt?.Datenbank is { Length: > 0 } d ? d : throw new ArgumentException(
        "Dem Knoten fehlt die Datenbank.", nameof(knoten));
        List<string> typen = Typauswahl(k);
        // User types are appended after the system types as "schema.name"; PruefeZeileAsync later
        // tells them apart by not finding them in Systemtypen.
        typen.AddRange(await BenutzertypenAsync(k, db, ct).ConfigureAwait(false));
        List<string> schemas = new();
        string geschaeftsschemaReihen = "SELECT s.name FROM " + TsqlText.Klammer(db)
        + ".sys.schemas AS s WHERE s.name NOT IN (N'sys', N'INFORMATION_SCHEMA', N'guest') "
        + "AND s.name NOT LIKE N'db[_]%' ORDER BY s.name";
        foreach (object?[] reihe in await Skripte.LiesAsync(k.Verbindung, db, geschaeftsschemaReihen, ct,
        Skripte.MaxText).ConfigureAwait(false))
        {
            string? geschaeftsschema = Skripte.Text(reihe[0], 512);
            if (geschaeftsschema is { Length: > 0 }) { schemas.Add(geschaeftsschema); }
        }
        // Preselection: dbo if the database has it, otherwise the first schema by name; with no
        // schema found, "dbo" is offered as the only choice.
        string schema = schemas.Contains("dbo") ? "dbo" : (schemas.Count > 0 ? schemas[0] : "dbo");
        if (schemas.Count == 0) { schemas.Add(schema); }
        return Modell(Dialogart.Neu, "Neue Tabelle", knoten, typen, Array.Empty<IReadOnlyList<string>>(),
        schema, schemas, string.Empty, null, true, Array.Empty<IReadOnlyList<string>>());
    }

    internal static async ValueTask<List<string>> BenutzertypenAsync(Sitzungskontext k, string db,
    CancellationToken ct)
    {
        List<string> liste = new();
        string dbk = TsqlText.Klammer(db);
        // Table types are left out because they cannot be a column's type; rows are ordered by
        // schema then type name.
        string reihenText = "SELECT s.name, t.name FROM " + dbk + ".sys.types AS t JOIN " + dbk
        + ".sys.schemas AS s ON s.schema_id = t.schema_id WHERE t.is_user_defined = 1 "
        + "AND t.is_table_type = 0 ORDER BY s.name, t.name";
        foreach (object?[] reihe in await Skripte.LiesAsync(k.Verbindung, db, reihenText, ct, Skripte.MaxText)
        .ConfigureAwait(false))
        {
            string? geschaeftsschema = Skripte.Text(reihe[0], 512);
            string? type = Skripte.Text(reihe[1], 512);
            // Rows with an empty schema or type name are skipped, so the list can be shorter than
            // the query result.
            if (geschaeftsschema is { Length: > 0 } && type is { Length: > 0 }) { liste.Add(geschaeftsschema + "." + type); }
        }
        return liste;
    }

    // ----- Die Prüfung der Angaben -----
    internal static ArgumentException ZeilenFehler(string feld, int zeile, string? name, string text) => Dialoge.Feldfehler(feld,
    "hat in Zeile " + (zeile + 1).ToString(CultureInfo.InvariantCulture)
    + (string.IsNullOrEmpty(name) ? string.Empty : " (Spalte \"" + Dialoge.Kuerze(name) + "\")") + " einen ungültigen Wert: " + text);

    /// <summary>
    /// Turns serialized grid text into rows of exactly zellen cells; an empty value gives an empty
    /// list rather than an error.
    /// </summary>
    internal static List<string?[]> LiesRaster(Dialogfeld feld, int zellen, string kennung)
    {
        List<string?[]> ergebnis = new();
        string? wert = feld.Wert;
        if (string.IsNullOrEmpty(wert)) { return ergebnis; }
        // The text-size cap is checked before parsing and the row cap right after, so oversized
        // input is refused before rows are copied.
        if (wert.Length > MaxRasterText) { throw Dialoge.Feldfehler(kennung, "ist zu gross."); }
        IReadOnlyList<IReadOnlyList<string>> zeilen = Dialogfeld.RasterAusText(wert);
        if (zeilen.Count > MaxZeilen) { throw Dialoge.Feldfehler(kennung, "hat mehr als " + MaxZeilen.ToString(CultureInfo.InvariantCulture) + " Zeilen."); }
        for (int i = 0; i < zeilen.Count; i++)
        {
            if (zeilen[i].Count != zellen)
            {
                throw ZeilenFehler(kennung, i, null, zeilen[i].Count.ToString(CultureInfo.InvariantCulture)
                + " statt " + zellen.ToString(CultureInfo.InvariantCulture) + " Zellen.");
            }
            string?[] zeile = new string?[zellen];
            // Empty cells become null, so every later check treats "" and a missing cell the same
            // way, as "not given".
            for (int z = 0; z < zellen; z++) { zeile[z] = string.IsNullOrEmpty(zeilen[i][z]) ? null : zeilen[i][z]; }
            ergebnis.Add(zeile);
        }
        return ergebnis;
    }

    /// <summary>Ein Name, so wie der Server ihn will: nicht leer, nicht zu lang und ohne Steuerzeichen.</summary>
    internal static string? NamensFehler(string name)
    {
        // Whitespace-only counts as empty; the length cap of 128 matches the server's identifier
        // limit.
        if (string.IsNullOrWhiteSpace(name)) { return "braucht einen Namen."; }
        if (name.Length > MaxName) { return "ist länger als " + MaxName.ToString(CultureInfo.InvariantCulture) + " Zeichen."; }
        foreach (char c in name)
        {
            // Rejects C0 control characters (below space) and DEL; other characters, including
            // non-ASCII ones, pass.
            if (c < ' ' || c == '\x7F') { return "enthält ein Steuerzeichen."; }
        }
        return null;
    }

    private static string FeldName(Dialogfeld? feld, string kennung)
    {
        string? wert = feld?.Wert;
        // Valid names are returned unchanged, not trimmed; on failure the message is "fehlt." for
        // a missing field or the specific NamensFehler text.
        if (wert is not null && NamensFehler(wert) is null) { return wert; }
        throw Dialoge.Feldfehler(kennung, feld?.Wert is null ? "fehlt." : NamensFehler(feld!.Wert!));
    }

    private static bool Schalter(string? zelle, bool vorgabe, string feld, int zeile, string name, string was)
    {
        // An empty cell takes the default; only the exact strings "1" and "0" are accepted, so
        // "true" or " 1" fail.
        if (zelle is null) { return vorgabe; }
        switch (zelle)
        {
        case "1": return true;
        case "0": return false;
        default: throw ZeilenFehler(feld, zeile, name, was + " erlaubt nur 1 oder 0.");
        }
    }

    private static long? Ganzzahl(string? zelle, string feld, int zeile, string name, string was,
    long min, long max)
    {
        if (zelle is null) { return null; }
        // NumberStyles.None rejects signs, spaces and separators, so "-1" and "+5" fail even when
        // the range would allow them.
        if (!long.TryParse(zelle, NumberStyles.None, CultureInfo.InvariantCulture, out long wert) || wert < min || wert > max)
        {
            throw ZeilenFehler(feld, zeile, name, was + " erlaubt eine ganze Zahl von "
            + min.ToString(CultureInfo.InvariantCulture) + " bis " + max.ToString(CultureInfo.InvariantCulture) + ".");
        }
        return wert;
    }

    /// <summary>Startwert oder Schrittweite als ganze Zahl mit Vorzeichen; leer ergibt null.</summary>
    private static string? GanzeZahlText(string? zelle, string feld, int zeile, string name, string was)
    {
        if (zelle is null) { return null; }
        // Only a leading sign is allowed, so "1.5" and "1e3" fail to parse; decimal allows values
        // beyond long's range.
        if (!decimal.TryParse(zelle, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out decimal zahl)
        || zahl != decimal.Truncate(zahl))
        {
            throw ZeilenFehler(feld, zeile, name, was + " erlaubt eine ganze Zahl.");
        }
        // Formatting normalizes the text: "+007" becomes "7" and "-0" becomes "0", so the
        // zero-step check further down also catches "-0".
        return zahl.ToString("0", CultureInfo.InvariantCulture);
    }

    /// <summary>Alle Spalten prüfen.</summary>
    internal static async ValueTask<List<Soll>> PruefeSpaltenAsync(Sitzungskontext k, string datenbank,
    string feld, List<string?[]> zeilen, IReadOnlyList<string?[]>? ist, CancellationToken ct)
    {
        // Validates every column row in order and stops at the first error; ist is the existing
        // table's rows in design mode and null for a new table.
        List<Soll> ergebnis = new(zeilen.Count);
        // Names are compared ignoring case, so "Id" and "ID" count as the same column.
        HashSet<string> namen = new(StringComparer.OrdinalIgnoreCase);
        HashSet<int> nummern = new();
        int identitaeten = 0;
        for (int zeile = 0; zeile < zeilen.Count; zeile++)
        {
            string?[] z = zeilen[zeile];
            string name = z[ZName]!;
            string? fehler = NamensFehler(name);
            if (fehler is not null) { throw ZeilenFehler(feld, zeile, null, "der Name " + fehler); }
            if (!namen.Add(name)) { throw ZeilenFehler(feld, zeile, name, "der Name kommt zweimal vor."); }
            int nr = 0;
            // Nr ties a row to an existing column by 1-based position in ist; a new table has no
            // ist, so any Nr there is an error.
            if (z[ZNr] is { } nrText)
            {
                if (ist is null || !int.TryParse(nrText, NumberStyles.None, CultureInfo.InvariantCulture, out nr)
                || nr < 1 || nr > ist.Count)
                {
                    throw ZeilenFehler(feld, zeile, name, "die Nr gehört zu keiner Spalte der Tabelle.");
                }
                if (!nummern.Add(nr)) { throw ZeilenFehler(feld, zeile, name, "die Nr kommt zweimal vor."); }
            }
            // A row counts as unchanged only when it has a Nr and its type, length and scale cells
            // equal those of that existing row; ist! is reached only when nr > 0, which requires
            // ist.
            Soll s = await PruefeZeileAsync(k, datenbank, feld, zeile, name, nr, z,
            nr > 0 && TypZellenGleich(z, ist![nr - 1]), nr > 0 ? ist![nr - 1] : null, ct).ConfigureAwait(false);
            // The counter is only advanced for identity rows, so the second identity row in the
            // grid triggers the error.
            if (s.Identitaet && ++identitaeten > 1)
            {
                throw ZeilenFehler(feld, zeile, name, "eine Tabelle hat höchstens eine Identitätsspalte.");
            }
            ergebnis.Add(s);
        }
        return ergebnis;
    }

    private static bool Gleich(string? a, string? b) => string.Equals(a, b, StringComparison.Ordinal);

    /// <summary>Ob Datentyp, Länge und Skala der Zeile unverändert geblieben sind.</summary>
    private static bool TypZellenGleich(string?[] a, string?[] b)
    {
        // Ordinal cell comparison: "10" versus "010" or "max" versus "MAX" counts as a change and
        // brings back full checking.
        return string.Equals(a[ZTyp], b[ZTyp], StringComparison.Ordinal)
        && string.Equals(a[ZLaenge], b[ZLaenge], StringComparison.Ordinal)
        && string.Equals(a[ZSkala], b[ZSkala], StringComparison.Ordinal);
    }

    /// <summary>
    /// Turns one grid row into a Soll; unveraendert relaxes the checks so an existing column whose
    /// type cells were not touched is accepted as it is.
    /// </summary>
    private static async ValueTask<Soll> PruefeZeileAsync(Sitzungskontext k, string datenbank, string feld,
    int i, string name, int nr, string?[] z, bool unveraendert, string?[]? istZeile, CancellationToken ct)
    {
        string typText = z[ZTyp] ?? throw ZeilenFehler(feld, i, name, "der Datentyp fehlt.");
        TypInfo? typ = Systemtyp(typText);
        string typName = typText;
        string? typSchema = null;
        // A system type the server does not offer is still allowed when the row keeps an existing
        // column's type unchanged.
        if (typ is not null && !Angeboten(k, typ) && !unveraendert)
        {
            throw ZeilenFehler(feld, i, name, "der Datentyp \"" + Dialoge.Kuerze(typText) + "\" wird von diesem Server nicht angeboten.");
        }
        if (typ is null)
        {
            if (unveraendert)
            {
                // Ein unveränderter Benutzertyp wird ohne Abfrage übernommen.
                int geschaeftsschema = typText.IndexOf('.', StringComparison.Ordinal);
                // Splits at the first dot: "app.Betrag" gives schema "app" and name "Betrag"; text
                // without a dot (or starting with one) keeps TypSchema null.
                if (geschaeftsschema > 0) { typSchema = typText[..geschaeftsschema]; typName = typText[(geschaeftsschema + 1)..]; }
            }
            else
            {
                (typSchema, typName) = await BenutzertypAufloesenAsync(k, datenbank, typText, feld, i, name, ct)
                .ConfigureAwait(false);
            }
        }
        // Ein unveränderter Typ wird ohne Prüfung übernommen; ein Benutzertyp hat weder Länge noch Skala.
        long? laenge = null, praezision = null, skala = null;
        // Changed system types are range-checked per kind; unchanged ones are parsed leniently,
        // and unparsable numbers become null.
        if (typ is not null && !unveraendert) { (laenge, praezision, skala) = LaengeUndSkala(typ, z, feld, i, name); }
        else if (typ is not null) { (laenge, praezision, skala) = LaengeUndSkalaOhnePruefung(typ, z); }
        else if (z[ZLaenge] is not null || z[ZSkala] is not null)
        {
            throw ZeilenFehler(feld, i, name, "ein Benutzertyp hat keine Länge und keine Skala.");
        }
        // NULL defaults to allowed; identity and persisted default to off.
        bool nullbar = Schalter(z[ZNull], true, feld, i, name, "NULL zulassen");
        bool identitaet = Schalter(z[ZIdent], false, feld, i, name, "Identität");
        bool gespeichert = Schalter(z[ZGespeichert], false, feld, i, name, "Gespeichert");
        string? vorgabe = null;
        if (z[ZVorgabe] is { } v)
        {
            // A default equal to the existing column's default is kept verbatim; any other text
            // must pass Ausdruck.Pruefe, whose non-null result is the refusal message, and is then
            // trimmed.
            vorgabe = istZeile is not null && Gleich(v, istZeile[ZVorgabe]) ? v
            : Ausdruck.Pruefe(v) is { } verweigert ? throw ZeilenFehler(feld, i, name, "die Vorgabe " + verweigert) : v.Trim();
        }
        string? berechnet = null;
        if (z[ZBerechnet] is { } b)
        {
            // Same rule as the default: an unchanged computed expression is kept as is, a new one
            // is checked and trimmed.
            berechnet = istZeile is not null && Gleich(b, istZeile[ZBerechnet]) ? b
            : Ausdruck.Pruefe(b) is { } verweigert ? throw ZeilenFehler(feld, i, name, "der berechnete Ausdruck " + verweigert) : b.Trim();
        }
        string? kollation = z[ZKollation];
        if (kollation is not null)
        {
            // The collation text is checked only for its characters; a user type is not checked
            // for having a collation.
            if (!KollationOk(kollation)) { throw ZeilenFehler(feld, i, name, "die Kollation besteht nur aus Buchstaben, Ziffern und Unterstrich."); }
            if (typ is not null && !typ.Kollation) { throw ZeilenFehler(feld, i, name, "der Datentyp hat keine Kollation."); }
        }
        string? startText = null;
        string? schrittText = null;
        if (berechnet is not null)
        {
            // A computed column may not also carry a default, identity, collation, start value or
            // step.
            if (vorgabe is not null || identitaet || kollation is not null || z[ZStart] is not null || z[ZSchritt] is not null)
            {
                throw ZeilenFehler(feld, i, name, "eine berechnete Spalte hat keine Vorgabe, keine Identität und keine Kollation.");
            }
        }
        else if (gespeichert) { throw ZeilenFehler(feld, i, name, "Gespeichert gilt nur für eine berechnete Spalte."); }
        if (identitaet)
        {
            // Integer types always qualify; decimal/numeric qualify with scale 0, e.g. decimal(10)
            // gets scale 0 and passes, decimal(10,2) fails, and plain decimal without precision
            // has null scale and passes.
            if (typ is null || !typ.Ganzzahl
            && !(typ.Art == Typart.Dezimal && (praezision is not null ? (skala ?? 0) == 0 : skala is null)))
            {
                throw ZeilenFehler(feld, i, name, "eine Identität gibt es nur bei ganzen Zahlen und decimal ohne Nachkommastellen.");
            }
            if (nullbar) { throw ZeilenFehler(feld, i, name, "eine Identitätsspalte darf nicht NULL sein."); }
            if (vorgabe is not null) { throw ZeilenFehler(feld, i, name, "eine Identitätsspalte hat keine Vorgabe."); }
            // Empty start and step both default to "1"; these checks run only for identity rows.
            startText = GanzeZahlText(z[ZStart], feld, i, name, "der Startwert") ?? "1";
            schrittText = GanzeZahlText(z[ZSchritt], feld, i, name, "die Schrittweite") ?? "1";
            if (schrittText == "0")
            {
                throw ZeilenFehler(feld, i, name, "die Schrittweite darf nicht 0 sein.");
            }
        }
        else if (z[ZStart] is not null || z[ZSchritt] is not null)
        {
            throw ZeilenFehler(feld, i, name, "Startwert und Schrittweite gibt es nur bei einer Identitätsspalte.");
        }
        // The raw cells are kept in the Soll (Zellen) alongside the parsed values.
        return new Soll(nr, name, typ, typName, typSchema, laenge, praezision, skala, nullbar, vorgabe,
        identitaet, startText, schrittText, berechnet, gespeichert, kollation, z);
    }

    /// <summary>Eine Kollation besteht aus Buchstaben, Ziffern und Unterstrich und ist nicht länger als ein Name;
    /// ob es sie gibt, prüft SQL Server selbst.</summary>
    private static bool KollationOk(string kollation)
    {
        // Example: "Latin1_General_CI_AS" passes; a hyphen, space, dot or non-ASCII letter fails,
        // as does an empty string.
        if (kollation.Length > MaxName || kollation.Length == 0) { return false; }
        foreach (char c in kollation)
        {
            if ((c is >= 'A' and <= 'Z') || (c is >= 'a' and <= 'z') || (c is >= '0' and <= '9')
            || c == '_') { continue; }
            return false;
        }
        return true;
    }

    /// <summary>Der Benutzertyp "Schema.Name" muss in der Datenbank angelegt sein.</summary>
    private static async ValueTask<(string? Schema, string Name)> BenutzertypAufloesenAsync(Sitzungskontext k,
string db, string text, string feld, int zeile, string name, CancellationToken ct)
    {
    // Without a dot the text cannot be "schema.name"; the cap is two names plus the dot, 128 + 1 +
    // 128 = 257 characters.
    if (text.IndexOf('.', StringComparison.Ordinal) < 0 || text.Length > MaxName + 1 + MaxName) {
        throw ZeilenFehler(feld, zeile, name, "der Datentyp \"" + Dialoge.Kuerze(text) + "\" ist nicht in der Liste.");
    }
        string dbk = TsqlText.Klammer(db);
        string formulierung = "SELECT s.name, t.name FROM " + dbk + ".sys.types AS t JOIN " + dbk
        + ".sys.schemas AS s ON s.schema_id = t.schema_id WHERE t.is_user_defined = 1 AND t.is_table_type = 0 "
        + "AND s.name + N'.' + t.name = " + TsqlText.Literal(text);
        foreach (object?[] reihe in await Skripte.LiesAsync(k.Verbindung, db, formulierung, ct, Skripte.MaxText)
        .ConfigureAwait(false))
        {
            string? gefundenesGeschaeftsschema = Skripte.Text(reihe[0], 512);
            string? gefundenesTabelle = Skripte.Text(reihe[1], 512);
            // The database compares strings by its collation, so the result is checked again
            // ordinally; "App.betrag" does not resolve to "app.Betrag".
            if (gefundenesGeschaeftsschema is { Length: > 0 } && gefundenesTabelle is { Length: > 0 }
            && string.Equals(gefundenesGeschaeftsschema + "." + gefundenesTabelle, text, StringComparison.Ordinal))
            {
                return (gefundenesGeschaeftsschema, gefundenesTabelle);
            }
        }
        throw ZeilenFehler(feld, zeile, name, "der Datentyp \"" + Dialoge.Kuerze(text) + "\" ist nicht in der Liste.");
    }

    /// <summary>Die Länge und die Skala nach der Sorte des Datentyps.</summary>
    private static (long? Laenge, long? Praezision, long? Skala) LaengeUndSkala(TypInfo typ, string?[] z,
    string feld, int i, string name)
    {
        // The type kind decides which of the length and scale cells may be filled and in what
        // range.
        switch (typ.Art)
        {
        case Typart.Keine:
            if (z[ZLaenge] is not null || z[ZSkala] is not null) { throw ZeilenFehler(feld, i, name, typ.Name + " hat weder Länge noch Skala."); }
            return (null, null, null);
        case Typart.Zeichen:
        case Typart.Binaer:
            if (z[ZSkala] is not null) { throw ZeilenFehler(feld, i, name, typ.Name + " hat keine Skala."); }
            // "max" is matched exactly and stored as -1; only varchar, nvarchar and varbinary
            // allow it.
            if (z[ZLaenge] == "max")
            {
                if (!typ.MaxErlaubt) { throw ZeilenFehler(feld, i, name, typ.Name + " erlaubt max nicht."); }
                return (-1, null, null);
            }
            // The upper bound is the type's MaxLaenge: 8000 for char, varchar, binary and
            // varbinary, 4000 for nchar and nvarchar; an empty cell stays null.
            long? zeichen = Ganzzahl(z[ZLaenge], feld, i, name, "die Länge", 1, typ.MaxLaenge);
            return (zeichen, null, null);
        case Typart.Dezimal:
            long? genauigkeit = Ganzzahl(z[ZLaenge], feld, i, name, "die Genauigkeit", 1, 38);
            // Scale may not exceed the precision given, or 38 without one; a scale without
            // precision is then refused.
            long? stelle = Ganzzahl(z[ZSkala], feld, i, name, "die Skala", 0, genauigkeit.GetValueOrDefault(38));
            if (stelle is not null && genauigkeit is null) { throw ZeilenFehler(feld, i, name, "die Skala braucht die Genauigkeit."); }
            // Precision null gives scale null; precision with an empty scale gives scale 0, e.g.
            // "10" and "" give (null, 10, 0).
            return (null, genauigkeit, genauigkeit is null ? null : stelle ?? 0);
        case Typart.Zeit:
            if (z[ZLaenge] is not null) { throw ZeilenFehler(feld, i, name, typ.Name + " hat keine Länge, nur eine Skala."); }
            // The scale range is 0 to 7 for time, datetime2 and datetimeoffset.
            return (null, null, Ganzzahl(z[ZSkala], feld, i, name, "die Skala", 0, 7));
        case Typart.Gleitkomma:
            if (z[ZSkala] is not null) { throw ZeilenFehler(feld, i, name, typ.Name + " hat keine Skala."); }
            return (null, Ganzzahl(z[ZLaenge], feld, i, name, "die Genauigkeit", 1, 53), null);
        // Only Vektor reaches this branch; a dimension from 1 to 1998 is required.
        default:
            if (z[ZSkala] is not null) { throw ZeilenFehler(feld, i, name, typ.Name + " hat keine Skala."); }
        if (z[ZLaenge] is not null)
        {
        return (Ganzzahl(z[ZLaenge], feld, i, name, "die Dimension", 1, typ.MaxLaenge), null, null);
        }
        throw ZeilenFehler(feld, i, name, "vector braucht die Dimension.");
        }
    }

    /// <summary>Länge und Skala einer unveränderten Zeile, ohne Prüfung übernommen.</summary>
    private static (long? Laenge, long? Praezision, long? Skala) LaengeUndSkalaOhnePruefung(TypInfo typ,
    string?[] z)
    {
        // Mirrors the checked path: "max" becomes -1 and each other cell goes through Zahl, so
        // unparsable text becomes null instead of an error.
        long? anzahl = z[ZLaenge] == "max" ? -1 : Zahl(z[ZLaenge]);
        return typ.Art switch
        {
            Typart.Dezimal => (null, anzahl, Zahl(z[ZSkala])),
            Typart.Gleitkomma => (null, anzahl, null),
            Typart.Zeit => (null, null, Zahl(z[ZSkala])),
            Typart.Keine => (null, null, null),
            _ => (anzahl, null, null)
        };
    }

    /// <summary>Eine Zelle als ganze Zahl, sonst null.</summary>
    internal static long? Zahl(string? text)
    {
        // NumberStyles.None: signs, spaces and separators make the result null.
        return long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out long wert) ? wert : null;
    }

    /// <summary>Die Dialogantwort als Entwurf.</summary>
    internal static async ValueTask<Entwurf> LiesEntwurfAsync(Sitzungskontext k, Knoten bezug,
    Dialoge.Felder felder, IReadOnlyList<string?[]>? ist, CancellationToken ct)
    {
        // Schema and name are read from the answer in both dialog kinds and must be valid names,
        // even though design mode shows them read-only.
        string schema = FeldName(felder.Hole("tabelle", "schema"), "schema");
        string name = FeldName(felder.Hole("tabelle", "name"), "name");
        string db = bezug.Objekt?.Datenbank is { Length: > 0 } d ? d : throw new ArgumentException(
        "Dem Knoten fehlt die Datenbank.", nameof(bezug));
        List<string?[]> zeilen = LiesRaster(felder.Hole("spalten", "spalten")
        ?? throw Dialoge.Feldfehler("spalten", "fehlt."), SpaltenKoepfe.Length, "spalten");
        // A table needs at least one column; an empty or missing-text grid fails here.
        if (zeilen.Count == 0) { throw Dialoge.Feldfehler("spalten", "braucht mindestens eine Spalte."); }
        List<Soll> spalten = await PruefeSpaltenAsync(k, db, "spalten", zeilen, ist, ct).ConfigureAwait(false);
        // Ohne Schlüsselname gilt der Standardname; ohne Schalter ist der Schlüssel gruppiert.
        string? schluesselName = felder.Hole("primaerschluessel", "name")?.Wert;
        // A missing switch counts as clustered.
        bool gruppiert = felder.Hole("primaerschluessel", "gruppiert") is { } schluesselSchalter
        ? Dialoge.Wahrheit(schluesselSchalter) : true;
        Dialogfeld schluesselFeld = felder.Hole("primaerschluessel", "spalten")
        ?? throw Dialoge.Feldfehler("schluessel", "fehlt.");
        List<SchluesselSpalte> schluessel = new();
        HashSet<string> schonDa = new(StringComparer.OrdinalIgnoreCase);
        List<string?[]> schluesselZeilen = LiesRaster(schluesselFeld, SchluesselKoepfe.Length, "schluessel");
        for (int i = 0; i < schluesselZeilen.Count; i++)
        {
            string spaltenName = schluesselZeilen[i][0]!;
            // Key names resolve ignoring case, and the column's own spelling is what goes into the
            // key.
            Soll treffer = spalten.FirstOrDefault(s => string.Equals(s.Name, spaltenName, StringComparison.OrdinalIgnoreCase))
            ?? throw ZeilenFehler("schluessel", i, spaltenName, "der Schlüssel nennt eine Spalte, die es in der Tabelle nicht gibt.");
            if (!schonDa.Add(treffer.Name))
            {
                throw ZeilenFehler("schluessel", i, treffer.Name, "der Schlüssel nennt die Spalte zweimal.");
            }
            // && binds tighter than ||, so a computed column is refused only when it is not
            // persisted; nullable, non-key-capable types and max length (-1) are always refused.
            if (treffer.Nullbar || treffer.Berechnet is not null && !treffer.Gespeichert
            || treffer.Typ is { SchluesselFaehig: false } || treffer.Laenge == -1)
            {
                throw ZeilenFehler("schluessel", i, treffer.Name,
                "die Spalte darf nicht NULL, nicht nur berechnet, nicht max und von keinem Typ sein, der sich nicht als Schlüssel eignet.");
            }
            // An empty Absteigend cell means ascending.
            schluessel.Add(new SchluesselSpalte(treffer.Name,
            Schalter(schluesselZeilen[i][1], false, "schluessel", i, treffer.Name, "Absteigend")));
        }
        // The key name is checked only when the field has a value; otherwise SchluesselName later
        // falls back to the standard name.
        if (schluesselName is not null)
        {
            string? fehler = NamensFehler(schluesselName);
            if (fehler is not null) { throw Dialoge.Feldfehler("schluesselname", "(Name des Schlüssels) " + fehler); }
        }
        return new Entwurf(schema, name, spalten, schluesselName, gruppiert, schluessel);
    }

    // ----- Das Skript -----

    /// <summary>Ein Standardname für Schlüssel und Vorgaben, wenn der Bearbeiter keinen gab.</summary>
    internal static string Standardname(string praefix, string tabelle, string? spalte)
    {
        // Builds "prefix_table" or "prefix_table_column" within 128 characters.
        if (spalte is null)
        {
            // With "PK" and a 127-character table, 2 + 1 + 127 = 130 exceeds 128, so the table is
            // cut to 125 characters for exactly 128.
            string kopf = praefix.Length + 1 + tabelle.Length > MaxName
            ? tabelle[..(MaxName - praefix.Length - 1)] : tabelle;
            return praefix + "_" + kopf;
        }
        string name = praefix + "_" + tabelle + "_" + spalte;
        if (name.Length <= MaxName) { return name; }
        // The two 55-character parts keep "DF" + "_" + 55 + "_" + 55 at 114 characters; a longer
        // prefix would shift that sum.
        const int Teil = 55;
        return praefix + "_" + tabelle[..Math.Min(tabelle.Length, Teil)] + "_" + spalte[..Math.Min(spalte.Length, Teil)];
    }

    /// <summary>Die Spalte, wie der Skriptbau sie braucht; NOT FOR REPLICATION, RowGuidCol, Spärlich und die Maske
    /// kommen aus der bestehenden Spalte.</summary>
    internal static SkripteTabelle.Spalte AlsSpalte(Soll s, SkripteTabelle.Spalte? ist)
    {
        // Maps a Soll onto the column shape the script builder uses; properties not edited in the
        // grid are carried over from the existing column, or off when there is none.
        string datentyp;
        if (s.Typ is null)
        {
            // Ein Benutzertyp, einteilig oder mit Schema.
            datentyp = s.TypSchema is null ? TsqlText.Klammer(s.TypName) : TsqlText.Zweiteilig(s.TypSchema, s.TypName);
        }
        else
        {
            // Bei breiten Zeichentypen steht die Länge in Bytes; vector gibt die Dimension als Elementzahl.
            long? laenge = s.Laenge is { } l && s.Typ.Breit && l > 0 ? l * 2 : s.Laenge;
            // For vector the dimension goes in the dimension argument and the length argument is
            // left null.
            long? genauigkeit = s.Typ.Art == Typart.Vektor ? s.Laenge : null;
            datentyp = Skripte.Typ(s.Typ.Name, null, false, s.Typ.Art == Typart.Vektor ? null : laenge,
            s.Praezision, s.Skala, genauigkeit, true);
        }
        return new SkripteTabelle.Spalte(s.Name, datentyp, datentyp, s.TypName, s.Kollation,
        s.Nullbar, s.Identitaet, s.Start, s.Schritt, ist?.NichtReplizieren ?? false,
        s.Berechnet is not null, s.Berechnet is null ? null : "(" + s.Berechnet + ")", s.Gespeichert,
        ist?.Rowguid ?? false, ist?.Spaerlich ?? false, 0, false, null, null, null, false, null, null, null)
        {
            Maske = ist?.Maske
        };
    }

    /// <summary>Die Spaltenzeile, mit benannter Vorgabe.</summary>
    internal static string SpaltenZeile(Soll s, SkripteTabelle.Spalte? ist, string tabelle, string? dbKollation)
    {
        // The default is appended as a named constraint, e.g. column Preis in table Artikel gives
        // [DF_Artikel_Preis].
        string zeile = SkripteTabelle.SpaltenText(AlsSpalte(s, ist), dbKollation);
        return s.Vorgabe is null ? zeile
        : zeile + " CONSTRAINT " + TsqlText.Klammer(Standardname("DF", tabelle, s.Name)) + " DEFAULT ("
        + s.Vorgabe + ")";
    }

    /// <summary>Die Primärschlüsseldefinition; Optionen nur, wenn sie von der Vorgabe abweichen, und die Dateigruppe
    /// nur, wenn eine genannt ist.</summary>
    internal static string SchluesselDefinition(bool gruppiert, IReadOnlyList<SchluesselSpalte> spalten,
    SkripteTabelle.Indexoptionen? optionen = null, string? dateigruppe = null)
    {
        // Each key column gets an explicit ASC or DESC.
        StringBuilder b = new StringBuilder("PRIMARY KEY ").Append(gruppiert ? "CLUSTERED" : "NONCLUSTERED").Append(" (");
        for (int i = 0; i < spalten.Count; i++)
        {
            b.Append(i > 0 ? ", " : string.Empty).Append(TsqlText.Klammer(spalten[i].Spalte))
            .Append(spalten[i].Absteigend ? " DESC" : " ASC");
        }
        b.Append(')');
        // WITH is emitted only when an option differs from the server default: padding, no
        // recompute, ignore duplicates on, row or page locks off, a fill factor from 1 to 100, or
        // sequential key on.
        if (optionen is not null && (optionen.Aufgefuellt
        || optionen.KeineNeuberechnung || optionen.DuplikateIgnorieren || !optionen.ZeilenSperren || !optionen.SeitenSperren
        || optionen.Fuellfaktor is > 0 and <= 100 || optionen.SequenziellerSchluessel == true))
        {
            b.Append(" WITH (").Append(optionen.Text(false, true)).Append(')');
        }
        return dateigruppe is null ? b.ToString() : b.Append(" ON ").Append(TsqlText.Klammer(dateigruppe)).ToString();
    }

    internal static string SchluesselName(Entwurf e)
    {
        // A null, empty or whitespace key name gives "PK_" plus the table name.
        return string.IsNullOrWhiteSpace(e.SchluesselName) ? Standardname("PK", e.Name, null) : e.SchluesselName!;
    }

    /// <summary>Das Skript zum Anlegen: CREATE TABLE, abgeschlossen mit GO.</summary>
    internal static string ErstellenText(Entwurf e)
    {
        // Column lines are tab-indented and joined with ",\r\n"; the key constraint comes last and
        // only when key columns were given.
        string ziel = TsqlText.Zweiteilig(e.Schema, e.Name);
        List<string> glieder = new(e.Spalten.Count + 1);
        foreach (Soll s in e.Spalten) { glieder.Add("\t" + SpaltenZeile(s, null, e.Name, null)); }
        if (e.Schluessel.Count > 0)
        {
            glieder.Add("\tCONSTRAINT " + TsqlText.Klammer(SchluesselName(e)) + " "
            + SchluesselDefinition(e.Gruppiert, e.Schluessel));
        }
        // The script uses CRLF line ends and ends with a GO batch separator line.
        return "CREATE TABLE " + ziel + "(\r\n" + string.Join(",\r\n", glieder) + "\r\n)\r\nGO\r\n";
    }

    // ----- Die Daten -----

    internal sealed record TypInfo(string Name, Typart Art, int MaxLaenge, bool MaxErlaubt, bool Breit,
    bool Kollation, bool Ganzzahl, bool SchluesselFaehig, int MinFassung);

    /// <summary>
    /// Nr 0 marks a column not tied to an existing one; Laenge -1 means max, and Typ null means a
    /// user type named by TypSchema and TypName.
    /// </summary>
    internal sealed record Soll(int Nr, string Name, TypInfo? Typ, string TypName, string? TypSchema, long? Laenge,
    long? Praezision, long? Skala, bool Nullbar, string? Vorgabe, bool Identitaet, string? Start, string? Schritt,
    string? Berechnet, bool Gespeichert, string? Kollation, string?[] Zellen);

    /// <summary>
    /// One key column as the key grid gave it: the column's own name and whether it sorts
    /// descending.
    /// </summary>
    internal sealed record SchluesselSpalte(string Spalte, bool Absteigend);

    /// <summary>
    /// A checked dialog answer: target schema and name, the column rows in grid order and the
    /// primary key.
    /// </summary>
    internal sealed record Entwurf(string Schema, string Name, IReadOnlyList<Soll> Spalten, string? SchluesselName,
    bool Gruppiert, IReadOnlyList<SchluesselSpalte> Schluessel);

    /// <summary>
    /// The kind picks the branch in LaengeUndSkala and LaengeUndSkalaOhnePruefung, which decides
    /// how the length and scale cells are read.
    /// </summary>
    internal enum Typart
    {
        Keine = 0,
        Zeichen = 1,
        Binaer = 2,
        Dezimal = 3,
        Zeit = 4,
        Gleitkomma = 5,
        Vektor = 6,
    }
}
