/*
 * Builds the PostgreSQL table designer dialog and turns its filled-in form into a CREATE TABLE
 * script; designing an existing table is handed to DesignerAendern at both stages. ErzeugeAsync
 * checks the node kind and the server capability, reads the schemas and user-defined types, and
 * builds a three-page Dialogmodell through Modell. AnwendenAsync checks the returned fields
 * against the matching page layout, turns the column grid into Soll records with
 * PruefeSpaltenAsync, resolves the primary key with Schluessel and writes the script. Grid cells
 * are addressed by the Z* index constants, which follow the order of SpaltenKoepfe.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

internal static class Designer
{
    /// <summary>
    /// Cell indexes into each column-grid row, in the same order as SpaltenKoepfe; the header
    /// array, these indexes and any code filling rows must change together.
    /// </summary>
    internal const int ZName = 0;
    internal const int ZTyp = 1;
    internal const int ZNull = 2;
    internal const int ZVorgabe = 3;
    internal const int ZIdent = 4;
    internal const int ZBerechnet = 5;
    internal const int ZNr = 6;
    /// <summary>
    /// Matches PostgreSQL's limit of 1600 columns per table; grids with more rows are rejected
    /// before any row is checked.
    /// </summary>
    internal const int MaxSpalten = 1600;

    internal static readonly string[] SpaltenKoepfe = ["Name", "Datentyp", "NULL zulassen", "Vorgabe", "Identität", "Berechnet", "Nr"];
    private static readonly string[] SchluesselKoepfe = ["Spalte"];
    private static readonly string[] TypKoepfe = ["Datentyp"];
    /// <summary>
    /// The only non-empty values accepted in the identity cell; Spaltendefinition inserts the
    /// chosen one verbatim after GENERATED.
    /// </summary>
    internal static readonly string[] Identitaeten = ["ALWAYS", "BY DEFAULT"];

    /// <summary>
    /// Page and field layout that Dialoge.Pruefe checks a returned new-table model against; the
    /// field kinds must agree with what Modell builds for Dialogart.Neu.
    /// </summary>
    private static readonly Dialoge.Spezifikation NeuSpezifikation = new Dialoge.Spezifikation()
        .Seite("spalten", ("spalten", Feldart.Raster), ("datentypen", Feldart.Raster))
        .Seite("tabelle", ("schema", Feldart.Auswahl), ("name", Feldart.Text))
        .Seite("primaerschluessel", ("name", Feldart.Text), ("spalten", Feldart.Raster));

    /// <summary>
    /// Same pages as for a new table, except that schema and name are read-only, matching the Lesen
    /// fields Modell builds when the dialog is not Neu.
    /// </summary>
    internal static readonly Dialoge.Spezifikation EntwerfenSpezifikation = new Dialoge.Spezifikation()
        .Seite("spalten", ("spalten", Feldart.Raster), ("datentypen", Feldart.Raster))
        .Seite("tabelle", ("schema", Feldart.Nurlesen), ("name", Feldart.Nurlesen))
        .Seite("primaerschluessel", ("name", Feldart.Text), ("spalten", Feldart.Raster));

    internal static async ValueTask<Dialogmodell> ErzeugeAsync(Sitzungskontext k, Knoten knoten, Dialogart art, CancellationToken ct)
    {
        // Node kind and capability are checked before the database name and before any connection
        // is opened.
        PruefeArt(knoten, art);
        Verlange(k);
        // A missing Objekt or an empty database name ends here with an ArgumentException naming
        // the node.
        string datenbank = knoten.Objekt?.Datenbank is { Length: > 0 } d
            ? d : throw new ArgumentException($"Dem Knoten \"{knoten.Kennung}\" fehlt die Datenbank.", nameof(knoten));
        if (art == Dialogart.Entwerfen)
        {
            return await DesignerAendern.ModellAsync(k, knoten, ct).ConfigureAwait(false);
        }
        (List<string> schemas, List<string> namentlich) = await Datenbankzugang.MitAsync<(List<string>, List<string>)>(k, datenbank, async (v, c) =>
        {
            var liste = new List<string>();
            // In the C# string "\\_" becomes \_, so the LIKE pattern skips only schemas whose
            // names start with a literal "pg_", not every name starting with "pg".
            foreach (object[] zeile in await Skripte.LiesAsync(v,
                "SELECT n.nspname FROM pg_catalog.pg_namespace AS n " +
                "WHERE n.nspname NOT LIKE 'pg\\_%' AND n.nspname <> 'information_schema' ORDER BY 1 LIMIT 10000",
                Array.Empty<string>(), c).ConfigureAwait(false))
            {
                string n = Skripte.Text(Dialoge.Zelle(zeile, 0), 512) ?? string.Empty;
                // Rows with an empty or null schema name are dropped.
                if (n.Length > 0) liste.Add(n);
            }
            return (liste, await BenutzertypenAsync(v, c).ConfigureAwait(false));
        }, ct).ConfigureAwait(false);
        // Takes the node's own schema if set, else "public" if it exists, else the first listed
        // schema. Example: schemas ["app", "x"] and no node schema give "app"; an empty list still
        // gives "public".
        string schema = knoten.Objekt?.Schema is { Length: > 0 } s ? s : (schemas.Contains("public") ? "public" : (schemas.Count > 0 ? schemas[0] : "public"));
        // A new table starts with no column rows, no name, no key name and no key columns.
        return Modell(Dialogart.Neu, "Neue Tabelle", knoten, Typauswahl(k, namentlich),
            [], schemas, schema, default, default, []);
    }

    internal static async ValueTask<Aenderungsskript> AnwendenAsync(Sitzungskontext k, Dialogmodell m, CancellationToken ct)
    {
        Knoten bezug = m.Bezug ?? throw new ArgumentException("Dem Dialogmodell fehlt der Bezug (Knoten).", nameof(m));
        PruefeArt(bezug, m.Art);
        Verlange(k);
        if (m.Art == Dialogart.Entwerfen)
        {
            return await DesignerAendern.AnwendenAsync(k, bezug, Dialoge.Pruefe(m, EntwerfenSpezifikation), ct).ConfigureAwait(false);
        }
        Dialoge.Felder f = Dialoge.Pruefe(m, NeuSpezifikation);
        string schema = Dialoge.Name("schema", f.Hole("tabelle", "schema")?.Wert);
        string tabelle = Dialoge.Name("name", f.Hole("tabelle", "name")?.Wert);
        // Lazy, so the user-type query runs at most once, and only if some row names a type
        // outside the built-in list.
        Lazy<Task<List<string>>> namentlich = new(() => BenutzertypenAsync(k, bezug, ct));
        List<Soll> soll = await PruefeSpaltenAsync(k, Spaltenfeld(f), null, namentlich).ConfigureAwait(false);
        if (soll.Count == 0)
        {
            throw Dialoge.Feldfehler("spalten", "braucht mindestens eine Spalte.");
        }
        (string pkName, List<string> pk) = Schluessel(f, soll, tabelle);
        var skript = new StringBuilder();
        skript.Append("CREATE TABLE ").Append(PgText.Zweiteilig(schema, tabelle)).Append(" (").Append('\n');
        for (int i = 0; i < soll.Count; i++)
        {
            // A comma follows every column except the last, unless a constraint line comes after
            // it. Example: two columns and no key give "a integer," then "b text".
            skript.Append("    ").Append(Spaltendefinition(soll[i], soll[i].Name)).Append(i < soll.Count - 1 || pk.Count > 0 ? "," : string.Empty).Append('\n');
        }
        if (pk.Count > 0)
        {
            skript.Append("    CONSTRAINT ").Append(PgText.Bezeichner(pkName)).Append(" PRIMARY KEY (").Append(Namensliste(pk)).Append(')').Append('\n');
        }
        skript.Append(");").Append('\n');
        return new Aenderungsskript(skript.ToString(), Array.Empty<string>(), null);
    }

    private static void PruefeArt(Knoten knoten, Dialogart art)
    {
        // && binds tighter than ||, so this reads as two separate kind checks; any other Dialogart
        // passes through unchecked.
        if (art == Dialogart.Neu && knoten.Art != Knotenart.Tabellenordner ||
            art == Dialogart.Entwerfen && knoten.Art != Knotenart.Tabelle)
        {
            throw new NotSupportedException($"Den Dialog {art} gibt es für {knoten.Art} nicht.");
        }
    }

    private static void Verlange(Sitzungskontext k)
    {
        // A non-blank reason recorded for the missing capability is used as the message; otherwise
        // a generic one is.
        if (!k.Faehigkeiten.Hat(Faehigkeit.Tabellendesigner))
        {
            throw new NotSupportedException(
                k.Faehigkeiten.Gruende.TryGetValue(Faehigkeit.Tabellendesigner, out string? grund) && !string.IsNullOrWhiteSpace(grund)
                    ? grund : "Der Server hat keinen Tabellendesigner.");
        }
    }

    internal static Dialogmodell Modell(Dialogart art, string titel, Knoten knoten, List<string> typen, List<IReadOnlyList<string>> zeilen, List<string> schemas, string schema, string? name, string? pkName, List<IReadOnlyList<string>> pk)
    {
        var typzeilen = new List<IReadOnlyList<string>>(typen.Count);
        foreach (string t in typen)
        {
            // Each type becomes a one-cell row for the single-column type grid.
            typzeilen.Add([t]);
        }
        bool neu = art == Dialogart.Neu;
        return new Dialogmodell(
            art,
            titel,
            knoten,
            [
                new Dialogseite("spalten", "Spalten",
                [
                    Dialoge.Raster("spalten", "Spalten", SpaltenKoepfe, zeilen),
                    Dialoge.Raster("datentypen", "Datentypen zur Auswahl", TypKoepfe, typzeilen, true, "Nur zur Auswahl"),
                ]),
                new Dialogseite("tabelle", "Tabelle",
                [
                    neu ? new Dialogfeld("schema", "Schema", Feldart.Auswahl, schema, schema, schemas) : Dialoge.Lesen("schema", "Schema", schema),
                    neu ? Dialoge.Textfeld("name", "Name", name!, true) : Dialoge.Lesen("name", "Name", name!),
                ]),
                new Dialogseite("primaerschluessel", "Primärschlüssel",
                [
                    Dialoge.Textfeld("name", "Name", pkName, false),
                    Dialoge.Raster("spalten", "Spalten", SchluesselKoepfe, pk),
                ]),
            ]);
    }

    internal static List<string> Typauswahl(Sitzungskontext k, List<string> benutzertypen)
    {
        var liste = new List<string>();
        foreach (string t in Datentyp.Auswahl)
        {
            // "vector" is offered only when the server has the Vektor capability; user types are
            // appended after the built-in types.
            if (t != "vector" || k.Faehigkeiten.Hat(Faehigkeit.Vektor))
            {
                liste.Add(t);
            }
        }
        liste.AddRange(benutzertypen);
        return liste;
    }

    internal static async Task<List<string>> BenutzertypenAsync(DbConnection v, CancellationToken ct)
    {
        var liste = new List<string>();
        try
        {
            // Reads domains, enums, ranges and composite types outside system schemas. Composite
            // types are kept only if their pg_class row has relkind 'c', so the row types of
            // tables are left out. Results are sorted by schema, then type name.
            foreach (object[] zeile in await Skripte.LiesAsync(v,
                "SELECT n.nspname, t.typname FROM pg_catalog.pg_type AS t " +
                "JOIN pg_catalog.pg_namespace AS n ON n.oid = t.typnamespace " +
                "WHERE t.typtype IN ('d', 'e', 'r', 'c') AND n.nspname NOT LIKE 'pg\\_%' " +
                "AND n.nspname <> 'information_schema' " +
                "AND (t.typtype <> 'c' OR EXISTS (SELECT 1 FROM pg_catalog.pg_class AS c WHERE c.oid = t.typrelid AND c.relkind = 'c')) " +
                "ORDER BY 1, 2 LIMIT 10000", Array.Empty<string>(), ct).ConfigureAwait(false))
            {
                string n = Skripte.Text(Dialoge.Zelle(zeile, 0), 512) ?? string.Empty;
                if (n.Length > 0)
                {
                    string typ = Skripte.Text(Dialoge.Zelle(zeile, 1), 512) ?? string.Empty;
                    if (typ.Length > 0) liste.Add(PgText.Zweiteilig(n, typ));
                }
            }
        }
        catch (DbException)
        {
            // On a database error the dialog falls back to built-in types only; rows read before
            // the failure are discarded as well.
            liste.Clear();
        }
        return liste;
    }

    /// <summary>
    /// Opens a connection on the node's database, or on the session connection's database when the
    /// node has none.
    /// </summary>
    private static Task<List<string>> BenutzertypenAsync(Sitzungskontext k, Knoten bezug, CancellationToken ct) =>
        Datenbankzugang.MitAsync(k, bezug.Objekt?.Datenbank ?? k.Verbindung.Database, async (v, c) =>
            await BenutzertypenAsync(v, c).ConfigureAwait(false), ct).AsTask();

    internal static Dialogfeld Spaltenfeld(Dialoge.Felder f) =>
        f.Hole("spalten", "spalten") ?? throw Dialoge.Feldfehler("spalten", "fehlt: das Dialogmodell stammt nicht vom Plugin.");

    internal static ArgumentException ZeilenFehler(string feld, int zeile, string? name, string text)
    {
        // The row number is shown 1-based, and the name is shortened and escaped before being
        // quoted in the message.
        return Dialoge.Feldfehler(feld, $"Zeile {(zeile + 1).ToString(CultureInfo.InvariantCulture)}{(string.IsNullOrEmpty(name) ? string.Empty : " (\"" + PgText.Entschaerfe(Dialoge.Kuerze(name)) + "\")")}: {text}");
    }

    /// <summary>
    /// ist holds the existing table's column rows, or null for a new table, in which case any Nr is
    /// rejected. The result has one Soll per grid row, in grid order, and the first bad row throws.
    /// </summary>
    internal static async ValueTask<List<Soll>> PruefeSpaltenAsync(Sitzungskontext k, Dialogfeld feld, IReadOnlyList<string[]>? ist, Lazy<Task<List<string>>> benutzertypen)
    {
        List<string[]> zeilen = Dialoge.Zeilen(feld, SpaltenKoepfe.Length, false);
        if (zeilen.Count > MaxSpalten)
        {
            throw Dialoge.Feldfehler(feld.Kennung, $"darf höchstens {MaxSpalten.ToString(CultureInfo.InvariantCulture)} Spalten haben.");
        }
        // Ordinal comparison, so "Id" and "id" count as different columns.
        var namen = new HashSet<string>(StringComparer.Ordinal);
        var nummern = new HashSet<int>();
        var soll = new List<Soll>(zeilen.Count);
        for (int i = 0; i < zeilen.Count; i++)
        {
            string[] z = zeilen[i];
            string name;
            try
            {
                name = Dialoge.Name(feld.Kennung, z[ZName]);
            }
            catch (ArgumentException)
            {
                // The original error is replaced by a row error without the name, since the name
                // itself is what failed.
                throw ZeilenFehler(feld.Kennung, i, null, "Der Name ist leer, länger als 63 Bytes oder enthält ein Steuerzeichen.");
            }
            if (!namen.Add(name))
            {
                throw ZeilenFehler(feld.Kennung, i, name, "Der Name kommt mehrfach vor.");
            }
            int nr = 0;
            string[]? spaltezeile = null;
            // Nr ties a row to an existing column as a 1-based index into ist, and each column may
            // be claimed once. Example: with three existing columns "3" is accepted, while "0",
            // "4" and "+2" (NumberStyles.None forbids the sign) are rejected.
            if (!string.IsNullOrEmpty(z[ZNr]))
            {
                if (ist is null || !int.TryParse(z[ZNr], NumberStyles.None, CultureInfo.InvariantCulture, out nr)
                    || nr < 1 || nr > ist.Count || !nummern.Add(nr))
                {
                    throw ZeilenFehler(feld.Kennung, i, name, "Die Nr verweist auf keine Spalte der Tabelle (oder doppelt).");
                }
                spaltezeile = ist[nr - 1];
            }
            // Anything but "1" or "0", including an empty or null cell, is rejected.
            bool nullbar = z[ZNull] switch
            {
                "1" => true,
                "0" => false,
                _ => throw ZeilenFehler(feld.Kennung, i, name, "NULL zulassen erlaubt nur 1 oder 0."),
            };
            string identitaet = z[ZIdent] ?? string.Empty;
            if (identitaet.Length > 0 && Array.IndexOf(Identitaeten, identitaet) < 0)
            {
                throw ZeilenFehler(feld.Kennung, i, name, "Identität erlaubt nur ALWAYS, BY DEFAULT oder nichts.");
            }
            // When the type text equals the existing column's, it is taken from the existing row
            // and only checked as an expression, so a type outside the selection list is kept as
            // it is.
            bool typGeaendert = spaltezeile is null || !string.Equals(z[ZTyp], spaltezeile[ZTyp], StringComparison.Ordinal);
            string typ;
            if (!typGeaendert)
            {
                typ = Ausdruck(feld.Kennung, i, name, spaltezeile![ZTyp], "Der Datentyp");
            }
            else
            {
                // A new or changed type must pass the built-in check; failing that, it must start
                // with a double quote and appear exactly in the user-type list. Only this case
                // triggers the lazy query.
                typ = Datentyp.Pruefe(z[ZTyp] ?? string.Empty, k.Faehigkeiten.Hat(Faehigkeit.Vektor))
                      ?? ((z[ZTyp] ?? string.Empty).StartsWith('"')
                          && (await benutzertypen.Value.ConfigureAwait(false)).Contains(z[ZTyp] ?? string.Empty)
                              ? z[ZTyp] ?? string.Empty
                              : null)
                      ?? throw ZeilenFehler(feld.Kennung, i, name, "Der Datentyp steht nicht in der Liste (oder seine Länge, Genauigkeit oder Skala ist ungültig).");
            }
            string? vorgabe = string.IsNullOrEmpty(z[ZVorgabe]) ? null : Ausdruck(feld.Kennung, i, name, z[ZVorgabe], "Die Vorgabe");
            string? berechnet = string.IsNullOrEmpty(z[ZBerechnet]) ? null : Ausdruck(feld.Kennung, i, name, z[ZBerechnet], "Der Ausdruck der berechneten Spalte");
            // Identity excludes both default and generated expression, a generated column has no
            // default, and an identity column must be NOT NULL and of an integer type.
            if (identitaet.Length > 0 && (vorgabe is not null || berechnet is not null))
            {
                throw ZeilenFehler(feld.Kennung, i, name, "Eine Identitätsspalte hat weder eine Vorgabe noch einen Ausdruck.");
            }
            if (vorgabe is not null && berechnet is not null)
            {
                throw ZeilenFehler(feld.Kennung, i, name, "Eine berechnete Spalte hat keine Vorgabe.");
            }
            if (identitaet.Length > 0 && nullbar)
            {
                throw ZeilenFehler(feld.Kennung, i, name, "Eine Identitätsspalte lässt NULL nicht zu.");
            }
            if (identitaet.Length > 0 && !Datentyp.Ganzzahlig(typ))
            {
                throw ZeilenFehler(feld.Kennung, i, name, "Eine Identitätsspalte braucht smallint, integer oder bigint.");
            }
            // The raw row is kept in Zellen for callers that need the original cells.
            soll.Add(new Soll(nr, name, typ, nullbar, vorgabe, identitaet, berechnet, typGeaendert, z));
        }
        return soll;
    }

    private static string Ausdruck(string feld, int zeile, string? name, string? text, string was)
    {
        try
        {
            // Checker failures become row errors that carry the row number and column name.
            return Skripte.SicherAusdruck(text ?? string.Empty, was);
        }
        catch (InvalidOperationException ex)
        {
            throw ZeilenFehler(feld, zeile, name, ex.Message);
        }
    }

    internal static (string Name, List<string> Spalten) Schluessel(Dialoge.Felder felder, List<Soll> spalten, string tabelle)
    {
        var liste = new List<string>();
        // Without a key grid the list stays empty and no PRIMARY KEY constraint is written.
        if (felder.Hole("primaerschluessel", "spalten") is { } pkFeld)
        {
            foreach (string[] zeile in Dialoge.Zeilen(pkFeld, 1, false))
            {
                string s = zeile[0] ?? string.Empty;
                // Key entries must match a column name exactly, appear once and name a NOT NULL
                // column; their order is kept as the key column order.
                Soll? hit = spalten.Find(x => string.Equals(x.Name, s, StringComparison.Ordinal));
                if (hit is null)
                {
                    throw Dialoge.Feldfehler("spalten", $"nennt die Spalte \"{PgText.Entschaerfe(Dialoge.Kuerze(s))}\", die die Tabelle nicht hat.");
                }
                if (liste.Contains(s))
                {
                    throw Dialoge.Feldfehler("spalten", $"nennt die Spalte \"{PgText.Entschaerfe(Dialoge.Kuerze(s))}\" mehrfach.");
                }
                if (hit.Nullbar)
                {
                    throw Dialoge.Feldfehler("spalten", $"nennt die Spalte \"{PgText.Entschaerfe(Dialoge.Kuerze(s))}\", die NULL zulässt; eine Spalte des Primärschlüssels ist NOT NULL.");
                }
                liste.Add(s);
            }
        }
        string? name = felder.Hole("primaerschluessel", "name")?.Wert;
        // An empty key name falls back to the table name plus "_pkey", shortened by Standardname.
        return (name is { Length: > 0 } n ? Dialoge.Name("name", n) : Standardname(tabelle, "pkey"), liste);
    }

    /// <summary>Kürzt den Vorschlag, bis er nach PostgreSQLs Regel auf 63 Bytes passt - Bezeichner enden am ersten Byte darüber.</summary>
    internal static string Standardname(string tabelle, string ende)
    {
        var name = tabelle + "_" + ende;
        // Trims one character from the table name at a time. Example: a 70-character ASCII name
        // with "pkey" is cut to 58 characters, since 58 + 1 + 4 = 63. The loop stops at one
        // character even if the name is still too long.
        while (Encoding.UTF8.GetByteCount(name) > 63 && tabelle.Length > 1)
        {
            tabelle = tabelle[..^1];
            name = tabelle + "_" + ende;
        }
        return name;
    }

    internal static string Namensliste(IEnumerable<string> namen)
    {
        var text = new StringBuilder();
        foreach (string n in namen)
        {
            // Each name is quoted through PgText.Bezeichner and separated by ", ".
            text.Append(text.Length == 0 ? string.Empty : ", ").Append(PgText.Bezeichner(n));
        }
        return text.ToString();
    }

    internal static string Spaltendefinition(Soll s, string name, string? sequenzname = null, string? sortierung = null)
    {
        var t = new StringBuilder();
        // Type, collation and sequence name are appended verbatim, so callers pass them already
        // quoted.
        t.Append(PgText.Bezeichner(name)).Append(' ').Append(s.Typ);
        if (sortierung is not null)
        {
            t.Append(" COLLATE ").Append(sortierung);
        }
        // A generated expression wins over identity, and identity wins over a default;
        // PruefeSpaltenAsync rejects these combinations before a Soll reaches this point.
        if (s.Berechnet is not null)
        {
            t.Append(" GENERATED ALWAYS AS (").Append(s.Berechnet).Append(") STORED");
        }
        else if (s.Identitaet.Length > 0)
        {
            t.Append(" GENERATED ").Append(s.Identitaet).Append(" AS IDENTITY");
            if (sequenzname is not null)
            {
                t.Append(" (SEQUENCE NAME ").Append(sequenzname).Append(')');
            }
        }
        else if (s.Vorgabe is not null)
        {
            t.Append(" DEFAULT (").Append(s.Vorgabe).Append(')');
        }
        // NOT NULL is left out for identity columns, because PostgreSQL makes identity columns NOT
        // NULL on its own.
        if (!s.Nullbar && s.Identitaet.Length == 0)
        {
            t.Append(" NOT NULL");
        }
        return t.ToString();
    }

    /// <summary>
    /// One checked column row: Nr is 0 for a column not tied to an existing one, and TypGeaendert
    /// is true for such rows or when the type text differs from the existing column's.
    /// </summary>
    internal sealed record Soll(int Nr, string Name, string Typ, bool Nullbar, string? Vorgabe, string Identitaet, string? Berechnet, bool TypGeaendert, string[] Zellen);
}
