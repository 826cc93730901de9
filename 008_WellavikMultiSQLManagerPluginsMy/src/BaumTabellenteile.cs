/*
 * Builds the tree below a table or view. Ordner creates the grouping child nodes, each with a
 * Kennung derived from the parent's, and TeilVon maps such a node back to the table part it
 * expands. LadeAsync pairs that part's information_schema query from Abfrage with a row reader
 * (Spalte, Art, Trigger or a fresh Indexleser). It hands both to BaumKataloge.LadeAsync, with the
 * database and table bound as @db and @tab. Each row reader turns one result row into a leaf
 * through Teilknoten, or returns null for a row it skips. Database and table come from the node's
 * Objekt through Namen, which throws when either is missing.
 */
using System.Data.Common;
using System.Globalization;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Einträge unterhalb einer Tabelle: die fünf ordnenden Kinderknoten und die
/// Teile, die sie ausklappen. Ein ordnender Knoten nennt seinen Teil in seiner Art.
/// </summary>
internal static class BaumTabellenteile
{
    // ---- Unterbaum ------------------------------------------------------------------

    /// <summary>
    /// CHECK-Einschränkungen gibt es bei MariaDB ab 10.2.1, bei MySQL ab 8.0.16.
    /// </summary>
    internal static bool KenntCheck(Faehigkeiten f) => f.Server.IstMariaDb ? f.Server.Fassungsnummer >= 100201 : f.Server.Fassungsnummer >= 80016;

    /// <summary>
    /// Die ordnenden Kinder für eine Tabelle oder Sicht. Eine Sicht bekommt nur die Spalten.
    /// </summary>
    internal static List<Knoten> Ordner(Knoten eltern, Faehigkeiten faehigkeiten)
    {
        // Namen throws here before any child is built, so a table or view node without database
        // and name raises an ArgumentException instead of returning an empty list.
        var (db, name) = Namen(eltern);
        // All folders share this Objektname holding the table's database and name, which is what
        // lets LadeAsync later call Namen on the folder node itself.
        var objekt = new Objektname(db, null, name);
        var kinder = new List<Knoten>(5) { new Knoten(Knotenart.Spaltenordner, eltern.Kennung + "/cols", "Spalten", objekt, HatKinder: true, Untertitel: null, Merkmale: null) };

        // Any kind other than Tabelle, a view included, stops after the column folder.
        if (eltern.Art != Knotenart.Tabelle)
            return kinder;
        kinder.Add(new Knoten(Knotenart.Schluesselordner, eltern.Kennung + "/keys", "Schlüssel", objekt, HatKinder: true, Untertitel: null, Merkmale: null));
        // Folders are added in the fixed order keys, constraints, triggers, indexes; constraints
        // depend on the server version, triggers and indexes on the reported capabilities.
        if (KenntCheck(faehigkeiten))
            kinder.Add(new Knoten(Knotenart.Einschraenkungsordner, eltern.Kennung + "/cons", "Einschränkungen", objekt, HatKinder: true, Untertitel: null, Merkmale: null));
        if (faehigkeiten.Hat(Faehigkeit.Trigger))
            kinder.Add(new Knoten(Knotenart.Triggerordner, eltern.Kennung + "/trigs", "Trigger", objekt, HatKinder: true, Untertitel: null, Merkmale: null));
        if (faehigkeiten.Hat(Faehigkeit.Indizes))
            kinder.Add(new Knoten(Knotenart.Indexordner, eltern.Kennung + "/idxs", "Indizes", objekt, HatKinder: true, Untertitel: null, Merkmale: null));
        return kinder;
    }

    /// <summary>Der Teil eines ordnenden Kinderknotens, nach Art.</summary>
    internal static Tabellenteil? TeilVon(Knoten ordner)
    {
        switch (ordner.Art)
        {
            case Knotenart.Spaltenordner:
                return Tabellenteil.Spalten;
            case Knotenart.Schluesselordner:
                return Tabellenteil.Schluessel;
            case Knotenart.Einschraenkungsordner:
                return Tabellenteil.Einschraenkungen;
            case Knotenart.Indexordner:
                return Tabellenteil.Indizes;
            case Knotenart.Triggerordner:
            {
                // A trigger folder whose object has no non-empty name gets null instead of a part,
                // while the other folder kinds map regardless of their object.
                var objekt = ordner.Objekt?.Name;
                if (objekt is { Length: > 0 })
                    return Tabellenteil.Trigger;
                return null;
            }
        }
        // A node kind that is not one of the five folder kinds also gives null.
        return null;
    }

    /// <summary>Datenbank und Name aus dem Objekt eines Knotens; fehlt eines, ist das ein Fehler.</summary>
    internal static (string Datenbank, string Name) Namen(Knoten knoten)
    {
        // Both values must be non-empty strings, so an empty Datenbank or Name fails the same way
        // as a missing Objekt.
        if (knoten.Objekt is { Datenbank: { Length: > 0 } db, Name: { Length: > 0 } name })
            return (db, name);
        throw new ArgumentException($"Der Knoten \"{knoten.Kennung}\" ({knoten.Art}) trägt keine Datenbank oder keinen Namen in Objekt.", nameof(knoten));
    }

    // ---- Abfragen und Zeilen --------------------------------------------------------

    // Datenbank und Tabelle gehen als Parameter in die Katalogabfragen.
    private const string DbParameter = "@db";
    /// <summary>
    /// These names must match the placeholders written into the SQL in Abfrage, because LadeAsync
    /// binds the database and table values under them.
    /// </summary>
    private const string TabParameter = "@tab";

    /// <summary>Die Katalogabfrage je Teil, an Datenbank und Tabelle gebunden und begrenzt.</summary>
    internal static string Abfrage(Tabellenteil teil)
    {
        // Appended to every query, so each part returns at most this many rows.
        var grenze = " LIMIT " + 200001.ToString(CultureInfo.InvariantCulture);
        // Any part not matched above, Indizes included, takes the STATISTICS query, which yields
        // one row per index column; ordering by index name and position keeps rows of one index
        // adjacent, as Indexleser requires.
        return teil switch
        {
            Tabellenteil.Spalten => "SELECT c.COLUMN_NAME, c.COLUMN_TYPE, c.IS_NULLABLE, c.EXTRA, c.ORDINAL_POSITION, EXISTS (SELECT 1 FROM information_schema.KEY_COLUMN_USAGE k WHERE k.TABLE_SCHEMA = c.TABLE_SCHEMA AND k.TABLE_NAME = c.TABLE_NAME AND k.COLUMN_NAME = c.COLUMN_NAME AND k.CONSTRAINT_NAME = 'PRIMARY'), EXISTS (SELECT 1 FROM information_schema.KEY_COLUMN_USAGE k WHERE k.TABLE_SCHEMA = c.TABLE_SCHEMA AND k.TABLE_NAME = c.TABLE_NAME AND k.COLUMN_NAME = c.COLUMN_NAME AND k.REFERENCED_TABLE_NAME IS NOT NULL) FROM information_schema.COLUMNS c WHERE c.TABLE_SCHEMA = @db AND c.TABLE_NAME = @tab ORDER BY c.ORDINAL_POSITION" + grenze,
            Tabellenteil.Schluessel => "SELECT CONSTRAINT_NAME, CONSTRAINT_TYPE FROM information_schema.TABLE_CONSTRAINTS WHERE TABLE_SCHEMA = @db AND TABLE_NAME = @tab AND CONSTRAINT_TYPE IN ('PRIMARY KEY', 'UNIQUE', 'FOREIGN KEY') ORDER BY CONSTRAINT_NAME" + grenze,
            Tabellenteil.Einschraenkungen => "SELECT CONSTRAINT_NAME, CONSTRAINT_TYPE FROM information_schema.TABLE_CONSTRAINTS WHERE TABLE_SCHEMA = @db AND TABLE_NAME = @tab AND CONSTRAINT_TYPE = 'CHECK' ORDER BY CONSTRAINT_NAME" + grenze,
            Tabellenteil.Trigger => "SELECT TRIGGER_NAME, EVENT_OBJECT_TABLE, ACTION_TIMING, EVENT_MANIPULATION FROM information_schema.TRIGGERS WHERE EVENT_OBJECT_SCHEMA = @db AND EVENT_OBJECT_TABLE = @tab ORDER BY TRIGGER_NAME" + grenze,
            _ => "SELECT INDEX_NAME, NON_UNIQUE, INDEX_TYPE FROM information_schema.STATISTICS WHERE TABLE_SCHEMA = @db AND TABLE_NAME = @tab ORDER BY INDEX_NAME, SEQ_IN_INDEX" + grenze
        };
    }

    /// <summary>
    /// Loads the leaves of one expanded folder: the folder's Objekt supplies database and table for
    /// the query parameters, and its Kennung is the base for every leaf's Kennung.
    /// </summary>
    internal static ValueTask<List<Knoten>> LadeAsync(Sitzungskontext kontext, Knoten ordner, Tabellenteil teil, CancellationToken ct)
    {
        var (db, tabelle) = Namen(ordner);
        var elternKennung = ordner.Kennung;

        // Indexleser is called once here, so each load gets its own remembered index name and no
        // state carries over from an earlier load.
        Func<DbDataReader, int, Knoten?> zeile = teil switch
        {
            Tabellenteil.Spalten => (l, n) => Spalte(l, n, db, tabelle, elternKennung),
            Tabellenteil.Schluessel => (l, n) => Art(l, n, Knotenart.Schluessel, "key:", "schluesselart", db, tabelle, elternKennung),
            Tabellenteil.Einschraenkungen => (l, n) => Art(l, n, Knotenart.Einschraenkung, "con:", "einschraenkungsart", db, tabelle, elternKennung),
            Tabellenteil.Trigger => (l, n) => Trigger(l, n, db, tabelle, elternKennung),
            _ => Indexleser(db, tabelle, elternKennung)
        };
        return BaumKataloge.LadeAsync(kontext.Verbindung, Abfrage(teil), [
           (DbParameter, db),
           (TabParameter, tabelle)
       ], zeile, ct);
    }

    /// <summary>Eine Spaltenzeile: Name, Typ, nullbar, berechnet, primär, fremd.</summary>
    private static Knoten? Spalte(DbDataReader l, int n, string db, string tabelle, string ordnerKennung)
    {
        // A row whose name cannot be read gives null and produces no leaf.
        var name = Leserhilfen.Text(l, 0, n, 512);
        if (name is null) return null;

        var typ = Leserhilfen.Text(l, 1, n, 1024) ?? "?";
        // Only the text NO, compared without regard to case, marks a column as not nullable; a
        // missing value or any other text makes it nullable.
        var nullbar = !string.Equals(Leserhilfen.Text(l, 2, n, 8), "NO", StringComparison.OrdinalIgnoreCase);
        // EXTRA is read raw and kept whole as a property; a column counts as computed when it
        // mentions GENERATED other than in an expression default's DEFAULT_GENERATED.
        var extra = Leserhilfen.Roh(l, 3, n, 1024) ?? string.Empty;
        var berechnet = Tabellenbearbeitung.Generiert(extra);
        // Result columns 5 and 6 are the two EXISTS subqueries; a value of 1 marks membership in
        // the primary key or in a foreign key.
        var primaer = Leserhilfen.Zahl(l, 5, n) == 1;
        var fremd = Leserhilfen.Zahl(l, 6, n) == 1;

        var untertitel = SpaltenUntertitel(typ, nullbar, berechnet, primaer, fremd);
        var merkmale = new Dictionary<string, string>(StringComparer.Ordinal) { ["datentyp"] = typ };
        // extra is stored only when non-empty, while datentyp is always present, as "?" when the
        // type could not be read.
        if (extra.Length > 0) merkmale["extra"] = extra;
        return Teilknoten(Knotenart.Spalte, ordnerKennung, "col:", db, tabelle, name, untertitel, merkmale);
    }

    /// <summary>Kurzkommentar einer Spalte: „(PK, Typ, not null)"; berechnete nennen es.</summary>
    internal static string SpaltenUntertitel(string typ, bool nullbar, bool berechnet, bool primaer, bool fremd)
    {
        // Parts go in the order PK, FK, Berechnet, type, nullability; a non-nullable primary-key
        // int gives "(PK, int, not null)", and a nullable computed varchar(10) gives "(Berechnet,
        // varchar(10), null)".
        var teile = new List<string>(5);
        if (primaer) teile.Add("PK");
        if (fremd) teile.Add("FK");
        if (berechnet) teile.Add("Berechnet");
        teile.Add(typ);
        teile.Add(nullbar ? "null" : "not null");
        return "(" + string.Join(", ", teile) + ")";
    }

    /// <summary>Eine Schlüssel- oder Einschränkungszeile: Name und Art.</summary>
    private static Knoten? Art(DbDataReader l, int n, Knotenart art, string vorsatz, string merkmal, string db, string tabelle, string ordnerKennung)
    {
        var name = Leserhilfen.Text(l, 0, n, 512);
        if (name is null) return null;
        var rohart = Leserhilfen.Text(l, 1, n, 32);
        // The uppercased text is matched, so "check" also becomes CK; a missing or empty kind
        // becomes "?", and any other kind is kept in its uppercased form.
        var kurz = rohart?.ToUpperInvariant() switch
        {
            "PRIMARY KEY" => "PK",
            "UNIQUE" => "UQ",
            "FOREIGN KEY" => "FK",
            "CHECK" => "CK",
            null => "?",
            "" => "?",
            var a => a
        };
        // Keys and constraints get no subtitle; their short kind is stored under the property name
        // the caller passes in.
        return Teilknoten(art, ordnerKennung, vorsatz, db, tabelle, name, null, new Dictionary<string, string>(StringComparer.Ordinal) { [merkmal] = kurz });
    }

    /// <summary>
    /// Eine Trigger-Zeile: Name, Zeitpunkt und Ereignis.
    /// </summary>
    private static Knoten? Trigger(DbDataReader l, int n, string db, string tabelle, string ordnerKennung)
    {
        var name = Leserhilfen.Text(l, 0, n, 512);
        if (name is null) return null;
        // Timing and event each fall back to "?" on their own; BEFORE and INSERT give the subtitle
        // "(BEFORE INSERT)", and a row with neither gives "(? ?)".
        var zeitpunkt = Leserhilfen.Text(l, 2, n, 16) ?? "?";
        var ereignis = Leserhilfen.Text(l, 3, n, 16) ?? "?";
        return Teilknoten(Knotenart.Trigger, ordnerKennung, "trig:", db, tabelle, name, "(" + zeitpunkt + " " + ereignis + ")", new Dictionary<string, string>(StringComparer.Ordinal) { ["zeitpunkt"] = zeitpunkt, ["ereignis"] = ereignis });
    }

    /// <summary>
    /// Ein Leser für Indexzeilen: die Abfrage liefert je Indexspalte eine Zeile, geordnet
    /// nach Index und Stelle darin. Ein Leser mit Erinnerung überspringt die Folgezeilen
    /// desselben Index.
    /// </summary>
    private static Func<DbDataReader, int, Knoten?> Indexleser(string db, string tabelle, string kennung)
    {
        // letzter lives in the closure and holds the previous row's index name from one call to
        // the next.
        string? letzter = null;
        return (l, n) =>
        {
            var name = Leserhilfen.Text(l, 0, n, 512);
            // A row of the same index as the row before, such as the second column of a two-column
            // index, gives null, so only the first row of each index produces a leaf.
            if (name is null || name == letzter) return null;
            letzter = name;

            // NON_UNIQUE is 0 for a unique index, hence the inversion.
            var eindeutig = Leserhilfen.Zahl(l, 1, n) == 0;
            var indextyp = Leserhilfen.Text(l, 2, n, 32);
            var merkmale = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["is_unique"] = eindeutig ? "1" : "0",
                ["is_primary_key"] = name == "PRIMARY" ? "1" : "0"
            };
            if (indextyp is not null) merkmale["indextyp"] = indextyp;
            // A unique BTREE index gets "(Eindeutig, BTREE)"; without an index type the subtitle
            // is just "(Eindeutig)".
            var untertitel = "(" + (eindeutig ? "Eindeutig" : "Nicht eindeutig") + (indextyp is null ? string.Empty : ", " + indextyp) + ")";
            return Teilknoten(Knotenart.Index, kennung, "idx:", db, tabelle, name, untertitel, merkmale);
        };
    }

    /// <summary>
    /// Ein Teilknoten: seine Kennung ersetzt den letzten Abschnitt der Ordnerkennung
    /// durch Vorsatz und Namen.
    /// </summary>
    private static Knoten Teilknoten(Knotenart art, string ordnerKennung, string vorsatz, string db, string tabelle, string name, string? untertitel, IReadOnlyDictionary<string, string> merkmale)
    {
        // For ordnerKennung "s/db/t/idxs" the base is "s/db/t/"; with no '/' at all, LastIndexOf
        // gives -1, the base is empty and the Kennung starts with the prefix.
        var elternKennung = ordnerKennung[..(ordnerKennung.LastIndexOf('/') + 1)];
        var kennung = elternKennung + vorsatz + BaumKataloge.Kennungsteil(name);
        // The Objektname gets the table as an extra fourth argument, so each leaf names itself
        // together with the table it belongs to.
        return new Knoten(art, kennung, name, new Objektname(db, null, name, tabelle), HatKinder: false, Untertitel: untertitel, Merkmale: merkmale);
    }
}
