/*
 * Builds and fills the folders beneath a PostgreSQL table or view node in the tree: columns, keys,
 * constraints, triggers and indexes. Ordner creates the folder nodes, and TeilVon maps a folder's
 * kind back to the part it lists. LadeAsync takes the names from the folder, runs the part's
 * pg_catalog query from Abfrage through BaumKataloge.LadeAsync and turns each row into a child
 * node with a part-specific row reader. Every query takes the schema as $1 and the table as $2,
 * and both are resolved to the table's oid through the Tabelle subquery. Child keys are formed by
 * replacing the last segment of the folder key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>
/// Teilknoten einer PostgreSQL-Tabelle: Spalten, Schlüssel, Einschränkungen,
/// Trigger und Indizes.
///
/// Das Objekt jedes Teilknotens führt die Tabelle mit, zu der er gehört.
///
/// Die Teile werden aus dem Systemkatalog <c>pg_catalog</c> gelesen.
/// </summary>
internal static class BaumTabellenteile
{
    /// <summary>
    /// Die Oid der Tabelle aus Schema (<c>$1</c>) und Name (<c>$2</c>); sie wird
    /// in jede dieser Abfragen als Skalarunterabfrage eingesetzt.
    /// </summary>
    internal const string Tabelle =
        "(SELECT c.oid FROM pg_catalog.pg_class AS c"
        + " JOIN pg_catalog.pg_namespace AS n ON n.oid = c.relnamespace"
        + " WHERE n.nspname = $1 AND c.relname = $2 LIMIT 1)";

    /// <summary>Die Unterordner einer Tabelle oder Sicht.</summary>
    internal static List<Knoten> Ordner(Knoten eltern, Faehigkeiten faehigkeiten)
    {
        // Namen throws if the node's Objekt lacks a database, schema or name, so folders are only
        // built for fully named nodes.
        var (db, schema, tabelle) = Namen(eltern);
        var tab = new Objektname(db, schema, tabelle);
        // The capacity of 5 is the most folders possible: columns always, two for tables only and
        // two depending on driver capabilities. Each folder key is the parent key plus a fixed
        // segment, for example "…/t" becomes "…/t/cols". Teilknoten later strips that last segment
        // again.
        var ordner = new List<Knoten>(5)
        {
            new Knoten(Knotenart.Spaltenordner, $"{eltern.Kennung}/cols", "Spalten", tab),
        };

        // Der Schlüssel- und der Einschränkungsordner nur an einer Tabelle.
        if (eltern.Art == Knotenart.Tabelle)
        {
            ordner.Add(new Knoten(Knotenart.Schluesselordner, $"{eltern.Kennung}/keys", "Schlüssel", tab));
            ordner.Add(new Knoten(Knotenart.Einschraenkungsordner, $"{eltern.Kennung}/cons", "Einschränkungen", tab));
        }

        // Trigger- und Indexordner nur, wenn der Treiber sie kann.
        if (faehigkeiten.Hat(Faehigkeit.Trigger))
        {
            // Trigger and index folders may also appear under a view, because only the
            // capabilities are checked here and not the node kind.
            ordner.Add(new Knoten(Knotenart.Triggerordner, $"{eltern.Kennung}/trigs", "Trigger", tab));
        }
        if (faehigkeiten.Hat(Faehigkeit.Indizes))
        {
            ordner.Add(new Knoten(Knotenart.Indexordner, $"{eltern.Kennung}/idxs", "Indizes", tab));
        }
        return ordner;
    }

    /// <summary>Welches Teil die Knotenart liefert.</summary>
    internal static Tabellenteil? TeilVon(Knotenart art) => art switch
    {
            Knotenart.Spaltenordner => Tabellenteil.Spalten,
            Knotenart.Schluesselordner => Tabellenteil.Schluessel,
            Knotenart.Einschraenkungsordner => Tabellenteil.Einschraenkungen,
            Knotenart.Triggerordner => Tabellenteil.Trigger,
            Knotenart.Indexordner => Tabellenteil.Indizes,
            _ => null,
    };

    /// <summary>Datenbank, Schema und Tabelle des übergeordneten Knotens.</summary>
    internal static (string Datenbank, string Schema, string Tabelle) Namen(Knoten knoten)
    {
        var objekt = knoten.Objekt;
        // A null Objekt, or a null or empty database, schema or name, all fail the property
        // patterns. For example, Schema "" leads to the ArgumentException and not to an empty
        // tuple element.
        if (objekt?.Datenbank is not { Length: > 0 } db
            || objekt.Schema is not { Length: > 0 } schema
            || objekt.Name is not { Length: > 0 } tabelle)
        {
            throw new System.ArgumentException(
                $"Der Knoten \"{knoten.Kennung}\" ({knoten.Art}) trägt keine Datenbank, kein Schema oder keinen Namen in Objekt.", nameof(knoten));
        }
        return (db, schema, tabelle);
    }

    /// <summary>
    /// Die Abfrage eines Teils, mit zwei Parametern: das Schema, dann die Tabelle.
    /// </summary>
    internal static string Abfrage(Tabellenteil teil)
    {
        // The same row limit is appended to every query. InvariantCulture keeps the number free of
        // culture-specific formatting inside the SQL text.
        var grenze = " LIMIT " + BaumKataloge.AbfrageDeckel.ToString(CultureInfo.InvariantCulture);
        // The column positions in each SELECT are fixed, because the row readers read them by
        // index. For columns they are name, formatted type, not-null flag, identity, generated, in
        // a primary key, in a foreign key and attnum. attnum > 0 leaves out system columns. The
        // default arm serves the index part and any other value, like the default arm in
        // LadeAsync.
        return teil switch
        {
            Tabellenteil.Spalten =>
                "SELECT a.attname, pg_catalog.format_type(a.atttypid, a.atttypmod),"
                + " a.attnotnull, a.attidentity, a.attgenerated,"
                + " EXISTS (SELECT 1 FROM pg_catalog.pg_constraint AS k"
                + " WHERE k.conrelid = a.attrelid AND k.contype = 'p'"
                + " AND a.attnum = ANY (k.conkey)),"
                + " EXISTS (SELECT 1 FROM pg_catalog.pg_constraint AS k"
                + " WHERE k.conrelid = a.attrelid AND k.contype = 'f'"
                + " AND a.attnum = ANY (k.conkey)), a.attnum"
                + $" FROM pg_catalog.pg_attribute AS a WHERE a.attrelid = {Tabelle}"
                + " AND a.attnum > 0 AND NOT a.attisdropped ORDER BY a.attnum" + grenze,
            Tabellenteil.Schluessel =>
                "SELECT k.conname, k.contype FROM pg_catalog.pg_constraint AS k"
                + $" WHERE k.conrelid = {Tabelle} AND k.contype IN ('p', 'u', 'f')"
                + " ORDER BY k.conname" + grenze,
            Tabellenteil.Einschraenkungen =>
                "SELECT k.conname, k.contype FROM pg_catalog.pg_constraint AS k"
                + $" WHERE k.conrelid = {Tabelle} AND k.contype IN ('c', 'x')"
                + " ORDER BY k.conname" + grenze,
            Tabellenteil.Trigger =>
                "SELECT t.tgname, t.tgenabled FROM pg_catalog.pg_trigger AS t"
                + $" WHERE t.tgrelid = {Tabelle} AND NOT t.tgisinternal"
                + " ORDER BY t.tgname" + grenze,
            _ =>
                "SELECT i.relname, x.indisunique, x.indisprimary, m.amname"
                + " FROM pg_catalog.pg_index AS x"
                + " JOIN pg_catalog.pg_class AS i ON i.oid = x.indexrelid"
                + " LEFT JOIN pg_catalog.pg_am AS m ON m.oid = i.relam"
                + $" WHERE x.indrelid = {Tabelle} ORDER BY i.relname"
                + grenze,
        };
    }

    // -----------------------------------------------------------------
    //  Die einzelnen Teile
    // -----------------------------------------------------------------

    internal static ValueTask<List<Knoten>> LadeAsync(
        Sitzungskontext kontext, Knoten ordner, Tabellenteil teil, CancellationToken ct)
    {
        // The folder carries the same Objektname that Ordner gave it, so these are the parent
        // table's names.
        var (db, schema, tabelle) = Namen(ordner);
        var kennung = ordner.Kennung;
        // Key and constraint rows share one reader, Art, which differs only in node kind, key
        // prefix and property name.
        var zeile = teil switch
        {
                Tabellenteil.Spalten => Spaltenleser(db, schema, tabelle, kennung),
                Tabellenteil.Schluessel => (System.Data.Common.DbDataReader l, int n) =>
                    Art(l, n, Knotenart.Schluessel, "key:", "schluesselart", db, schema, tabelle, kennung),
                Tabellenteil.Einschraenkungen => (System.Data.Common.DbDataReader l, int n) =>
                    Art(l, n, Knotenart.Einschraenkung, "con:", "einschraenkungsart", db, schema, tabelle, kennung),
                Tabellenteil.Trigger => (System.Data.Common.DbDataReader l, int n) =>
                    Trigger(l, n, db, schema, tabelle, kennung),
                _ => (System.Data.Common.DbDataReader l, int n) =>
                    Index(l, n, db, schema, tabelle, kennung),
        };
        // The parameter array must stay in the order schema, then table, to match $1 and $2 in
        // Tabelle.
        return Datenbankzugang.MitAsync(kontext, db,
            (verbindung, c) => BaumKataloge.LadeAsync(
                verbindung, Abfrage(teil), new[] { schema, tabelle }, zeile, c),
            ct);
    }

    private static System.Func<System.Data.Common.DbDataReader, int, Knoten?> Spaltenleser(
        string db, string schema, string tabelle, string kennung)
    {
        // letzte is captured by the closure, and a new one is made on each LadeAsync call, so it
        // is never shared between loads. Because rows come ordered by attnum, only directly
        // consecutive repeats are caught: positions 1, 1, 2 yield nodes for 1 and 2. A null
        // position is never skipped.
        long? letzte = null;
        return (l, n) =>
        {
            // Eine Zeile mit derselben Spaltennummer wie die vorige wird
            // übersprungen.
            var position = Leserhilfen.Zahl(l, 7, n);
            if (position is not null && position == letzte)
            {
                return null;
            }
            letzte = position;
            return Spalte(l, n, db, schema, tabelle, kennung);
        };
    }

    private static Knoten? Spalte(
        System.Data.Common.DbDataReader l, int n, string db, string schema,
        string tabelle, string ordnerKennung)
    {
        // A row without a name gives null, just like a skipped duplicate.
        if (Leserhilfen.Text(l, 0, n, 512) is not { Length: > 0 } name)
        {
            return null;
        }

        var typ = Leserhilfen.Text(l, 1, n, 256) ?? "?";
        // attnotnull read as null counts as false, so such a column is shown as nullable.
        var nullbar = !(BaumKataloge.Wahr(l, 2, n) ?? false);
        var identitaet = BaumKataloge.Kennbuchstabe(Leserhilfen.Text(l, 3, n, 8), "ad");
        // A column counts as generated exactly when Kennbuchstabe returns a non-empty text for
        // attgenerated.
        var berechnet = BaumKataloge.Kennbuchstabe(Leserhilfen.Text(l, 4, n, 8), "sv").Length > 0;
        var primaer = BaumKataloge.Wahr(l, 5, n) ?? false;
        var fremd = BaumKataloge.Wahr(l, 6, n) ?? false;

        // Example: typ "integer", primary key, not nullable gives "(PK, integer, not null)".
        var untertitel = SpaltenUntertitel(typ, nullbar, berechnet, primaer, fremd);
        var merkmale = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["datentyp"] = typ,
        };
        // The identity letter is stored only when present, so the key is missing for ordinary
        // columns.
        if (identitaet.Length > 0)
        {
            merkmale["identitaet"] = identitaet;
        }
        return Teilknoten(Knotenart.Spalte, ordnerKennung, "col:", db, schema, tabelle,
            name, untertitel, merkmale);
    }

    /// <summary>Der Untertitel einer Spalte: Merkmale, Typ und Nullbarkeit.</summary>
    internal static string SpaltenUntertitel(
        string typ, bool nullbar, bool berechnet, bool primaer, bool fremd)
    {
        // The order is fixed: PK, FK and Berechnet first, then the type, then nullability.
        // Example: typ "text", fremd and nullbar give "(FK, text, null)".
        var merkmale = new List<string>(5);
        if (primaer)
        {
            merkmale.Add("PK");
        }
        if (fremd)
        {
            merkmale.Add("FK");
        }
        if (berechnet)
        {
            merkmale.Add("Berechnet");
        }
        merkmale.Add(typ);
        merkmale.Add(nullbar ? "null" : "not null");
        return "(" + string.Join(", ", merkmale) + ")";
    }

    private static Knoten? Art(
        System.Data.Common.DbDataReader l, int n, Knotenart art, string vorsatz,
        string merkmal, string db, string schema, string tabelle, string ordnerKennung)
    {
        if (Leserhilfen.Text(l, 0, n, 512) is not { Length: > 0 } name)
        {
            return null;
        }
        // Die Kennbuchstaben von pg_constraint.contype als Kürzel.
        var art2 = Leserhilfen.Text(l, 1, n, 8)?.Trim() switch
        {
                "p" => "PK",
                "u" => "UQ",
                "f" => "FK",
                "c" => "CK",
                "x" => "EX",
                null or { Length: 0 } => "?",
                var kuerzel => kuerzel,
        };
        return Teilknoten(art, ordnerKennung, vorsatz, db, schema, tabelle, name,
            null, new Dictionary<string, string>(StringComparer.Ordinal) { [merkmal] = art2 });
    }

    private static Knoten? Trigger(
        System.Data.Common.DbDataReader l, int n, string db, string schema,
        string tabelle, string ordnerKennung)
    {
        if (Leserhilfen.Text(l, 0, n, 512) is not { Length: > 0 } name)
        {
            return null;
        }
        // Only "D" sets the subtitle "deaktiviert". The raw letter is still stored, with null
        // stored as an empty string.
        var art = Leserhilfen.Text(l, 1, n, 8)?.Trim();
        var merkmale = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["tgenabled"] = art ?? string.Empty,
        };
        return Teilknoten(Knotenart.Trigger, ordnerKennung, "trig:", db, schema, tabelle,
            name, art == "D" ? "deaktiviert" : null, merkmale);
    }

    private static Knoten? Index(
        System.Data.Common.DbDataReader l, int n, string db, string schema,
        string tabelle, string ordnerKennung)
    {
        if (Leserhilfen.Text(l, 0, n, 512) is not { Length: > 0 } name)
        {
            return null;
        }
        // A null flag counts as false, so is_unique and is_primary_key are always "1" or "0".
        var eindeutig = BaumKataloge.Wahr(l, 1, n) ?? false;
        var primaer = BaumKataloge.Wahr(l, 2, n) ?? false;
        // amname comes through a LEFT JOIN and can be null. In that case indextyp is omitted and
        // the subtitle has no type.
        var typ = Leserhilfen.Text(l, 3, n, 256);

        var merkmale = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["is_unique"] = eindeutig ? "1" : "0",
            ["is_primary_key"] = primaer ? "1" : "0",
        };
        if (typ is not null)
        {
            merkmale["indextyp"] = typ;
        }
        // Example: unique with typ "btree" gives "(Eindeutig, btree)". Not unique with no type
        // gives "(Nicht eindeutig)".
        var untertitel = $"({(eindeutig ? "Eindeutig" : "Nicht eindeutig")}"
                         + (typ is null ? string.Empty : ", " + typ) + ")";
        return Teilknoten(Knotenart.Index, ordnerKennung, "idx:", db, schema, tabelle,
            name, untertitel, merkmale);
    }

    /// <summary>Ein Teilknoten mit der Tabelle seines Objekts.</summary>
    private static Knoten Teilknoten(
        Knotenart art, string ordnerKennung, string vorsatz, string db, string schema,
        string tabelle, string name, string? untertitel,
        IReadOnlyDictionary<string, string> merkmale)
    {
        // Keeps the folder key up to and including its last '/'. Example: "s/t/keys" with prefix
        // "key:" gives "s/t/key:" plus the name part. A key with no '/' gives -1 + 1 = 0 and so an
        // empty prefix.
        var eltern = ordnerKennung[..(ordnerKennung.LastIndexOf('/') + 1)];
        // The Objektname names the part itself and passes the table as the fourth argument, so
        // each child node still knows its table.
        return new Knoten(art, eltern + vorsatz + BaumKataloge.Kennungsteil(name), name,
            new Objektname(db, schema, name, tabelle), false, untertitel, merkmale);
    }
}
