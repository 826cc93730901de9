/*
 * Builds the SQL Server tree level below a table: the folder nodes for columns, keys, constraints,
 * triggers, indexes and statistics, the catalog query behind each folder, and the mapping of each
 * result row to a leaf node. Ordner creates the folders and stores the database, schema and table
 * in each folder's Objekt. TeilVon maps a folder kind back to its Tabellenteil. LadeAsync reads
 * those names back from the folder, builds the query with Abfrage and picks the matching row
 * mapper. It then hands both to BaumKataloge.LadeVerpacktAsync. Each mapper builds its node
 * through Teilknoten, which derives the child's Kennung from the folder's Kennung.
 */
using System.Data.Common;
using System.Globalization;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Grandkinder der Tabelle (<see cref="Knotenart.Spaltenordner"/>, <see cref="Knotenart.Schluesselordner"/>,
/// <see cref="Knotenart.Einschraenkungsordner"/>, <see cref="Knotenart.Triggerordner"/>,
/// <see cref="Knotenart.Indexordner"/>, <see cref="Knotenart.Statistikordner"/>): Spalten, Schlüssel (Primär-
/// und Unique-Constraints sowie Fremdschlüssel), Einschränkungen (Check- und Default-Constraints),
/// Trigger, Indizes und Statistiken.
/// </summary>
internal static class BaumTabellenteile
{
    /// <summary>
    /// Row cap written into every catalog query as TOP (100001), so a single folder never reads
    /// more rows than this.
    /// </summary>
    private const int LesenMax = 100001;

    /// <summary>
    /// Length limit passed to Leserhilfen.Text for object names; the secondary text columns (type,
    /// kind, index form) use 64 instead.
    /// </summary>
    private const int Zeichenobergrenze = 512;

    /// <returns>Die angebotenen Ordner, in Reihenfolge; je nach Fähigkeiten auch Leerlisten.</returns>
    internal static List<Knoten> Ordner(Knoten eltern, Faehigkeiten faehigkeiten)
    {
        // Throws ArgumentException through Namen when the parent carries no database or name, so a
        // folder is never built without the names its query needs.
        var (datenbank, schema, tabelle) = Namen(eltern);
        Objektname herkunft = new(datenbank, schema, tabelle);

        // Capacity 6 is the largest number of folders this method can add; the column folder comes
        // first and is offered for every parent kind.
        var liste = new List<Knoten>(6)
        {
            new(Knotenart.Spaltenordner, eltern.Kennung + "/cols", "Spalten",
                herkunft, HatKinder: true)
        };
        // Keys and constraints are only offered when the parent is a Knotenart.Tabelle; any other
        // parent kind gets at most columns, triggers and indexes.
        if (eltern.Art == Knotenart.Tabelle)
        {
            liste.Add(new Knoten(Knotenart.Schluesselordner, eltern.Kennung + "/keys",
                "Schlüssel", herkunft, HatKinder: true));
            liste.Add(new Knoten(Knotenart.Einschraenkungsordner, eltern.Kennung + "/cons",
                "Einschränkungen", herkunft, HatKinder: true));
        }
        if (faehigkeiten.Hat(Faehigkeit.Trigger))
        {
            liste.Add(new Knoten(Knotenart.Triggerordner, eltern.Kennung + "/trigs",
                "Trigger", herkunft, HatKinder: true));
        }
        if (faehigkeiten.Hat(Faehigkeit.Indizes))
        {
            liste.Add(new Knoten(Knotenart.Indexordner, eltern.Kennung + "/idxs",
                "Indizes", herkunft, HatKinder: true));
        }
        // Statistics need both conditions: the parent must be a table and the capability must be
        // present.
        if (eltern.Art == Knotenart.Tabelle && faehigkeiten.Hat(Faehigkeit.Statistiken))
        {
            liste.Add(new Knoten(Knotenart.Statistikordner, eltern.Kennung + "/stats",
                "Statistiken", herkunft, HatKinder: true));
        }

        // The order is fixed: cols, keys, cons, trigs, idxs, stats, each Kennung being the
        // parent's Kennung plus its suffix.
        return liste;
    }

    /// <summary>
    /// Der Abrufteil eines Grandkind-Knotens (Art und Kennungsendung sind moduleigen), sonst null.
    /// </summary>
    internal static Tabellenteil? TeilVon(Knotenart art) => art switch
    {
        Knotenart.Spaltenordner => Tabellenteil.Spalten,
        Knotenart.Schluesselordner => Tabellenteil.Schluessel,
        Knotenart.Einschraenkungsordner => Tabellenteil.Einschraenkungen,
        Knotenart.Triggerordner => Tabellenteil.Trigger,
        Knotenart.Indexordner => Tabellenteil.Indizes,
        Knotenart.Statistikordner => Tabellenteil.Statistiken,
        _ => null,
    };

    private static (string Datenbank, string Schema, string Tabelle) Namen(Knoten knoten)
    {
        // Database and name must be non-empty, while the schema only has to be non-null, so an
        // empty schema string passes. A missing Objekt or a null schema falls through to the
        // exception.
        if (knoten.Objekt is { Datenbank: { Length: > 0 } datenbank, Schema: { } schema, Name: { Length: > 0 } name })
        {
            return (datenbank, schema, name);
        }

        throw new ArgumentException(
            $"Der Knoten \"{knoten.Kennung}\" ({knoten.Art}) trägt keine Datenbank, kein Schema und keinen Namen in Objekt.",
            nameof(knoten));
    }

    /// <returns>Der Zusatz, der eine Katalogansicht (<c>sys.columns AS c</c>, …) auf die Tabelle eingrenzt.</returns>
    private static string Auswahl(string db, string schema, string name) =>
        $"JOIN {db}.sys.schemas AS s ON s.schema_id = o.schema_id WHERE s.name = {TsqlText.Literal(schema)}" +
        $" AND o.name = {TsqlText.Literal(name)}";

    /// <summary>In die Abfrage verpacktes SQL für einen Abrufteil.</summary>
    internal static string Abfrage(Tabellenteil teil, string datenbank, string schema, string name, bool vektor)
    {
        // The bracketed database prefixes every catalog view as a three-part name (db.sys.columns,
        // …), so the query reads that database's catalog whatever database the connection is in.
        string db = TsqlText.Klammer(datenbank);
        // Invariant formatting keeps the number free of group separators, giving "SELECT TOP
        // (100001) ".
        string kopf = "SELECT TOP (" + LesenMax.ToString(CultureInfo.InvariantCulture) + ") ";
        // Auswahl ends in a WHERE clause on schema and object name, both passed through
        // TsqlText.Literal. Every query below therefore aliases sys.objects as o, and the index
        // and statistics queries can append further AND conditions after it.
        string auswahl = Auswahl(db, schema, name);

        // The select lists must match the column ordinals the mappers read. For columns there are
        // eleven: name, type, max_length, precision, scale, nullable, computed, user-defined, PK
        // flag, FK flag and vector dimensions. Without vektor, a CAST(NULL AS int) keeps the count
        // at eleven. Keys combine key_constraints (PK, otherwise UQ) with foreign_keys (FK), and
        // constraints combine checks (CK) with defaults (DF). The last arm serves Statistiken and
        // any other value.
        string inhalt = teil switch
        {
            Tabellenteil.Spalten =>
                // die typ-Zeichenfolgen liefern den "typ(größe)"-Untertitel
                $"{kopf}c.name, t.name, c.max_length, c.precision, c.scale, c.is_nullable, c.is_computed, t.is_user_defined," +
                $" CASE WHEN EXISTS (SELECT 1 FROM {db}.sys.index_columns AS ic" +
                    $" JOIN {db}.sys.indexes AS i ON i.object_id = ic.object_id AND i.index_id = ic.index_id" +
                    $" WHERE i.is_primary_key = 1 AND ic.object_id = c.object_id AND ic.column_id = c.column_id)" +
                    " THEN 1 ELSE 0 END," +
                $" CASE WHEN EXISTS (SELECT 1 FROM {db}.sys.foreign_key_columns AS fc" +
                    " WHERE fc.parent_object_id = c.object_id AND fc.parent_column_id = c.column_id)" +
                    " THEN 1 ELSE 0 END, " + (vektor ? "c.vector_dimensions" : "CAST(NULL AS int)") +
                $" FROM {db}.sys.columns AS c JOIN {db}.sys.objects AS o ON o.object_id = c.object_id" +
                    $" JOIN {db}.sys.types AS t ON t.user_type_id = c.user_type_id {auswahl}" +
                " ORDER BY c.column_id",

            Tabellenteil.Schluessel =>
                $"{kopf}k.name, k.art FROM (" +
                    $"SELECT kc.name AS name, kc.parent_object_id AS pid," +
                    " CASE WHEN kc.type = 'PK' THEN 'PK' ELSE 'UQ' END AS art" +
                    $" FROM {db}.sys.key_constraints AS kc" +
                    " UNION ALL" +
                    $" SELECT fk.name, fk.parent_object_id, 'FK' FROM {db}.sys.foreign_keys AS fk) AS k" +
                    $" JOIN {db}.sys.objects AS o ON o.object_id = k.pid {auswahl}" +
                " ORDER BY k.name",

            Tabellenteil.Einschraenkungen =>
                $"{kopf}k.name, k.art FROM (" +
                    $"SELECT cc.name AS name, cc.parent_object_id AS pid, 'CK' AS art FROM {db}.sys.check_constraints AS cc" +
                    " UNION ALL" +
                    $" SELECT dc.name, dc.parent_object_id, 'DF' FROM {db}.sys.default_constraints AS dc) AS k" +
                    $" JOIN {db}.sys.objects AS o ON o.object_id = k.pid {auswahl}" +
                " ORDER BY k.name",

            Tabellenteil.Trigger =>
                $"{kopf}g.name, g.is_disabled, g.is_instead_of_trigger FROM {db}.sys.triggers AS g" +
                    $" JOIN {db}.sys.objects AS o ON o.object_id = g.parent_id {auswahl}" +
                " ORDER BY g.name",

            Tabellenteil.Indizes =>
                // Indizes — sys.indexes, index_id 0 (Heap) und unbenannte Indizes entfallen
                $"{kopf}i.name, i.type, i.is_unique, i.is_primary_key, i.is_disabled, i.type_desc FROM {db}.sys.indexes AS i" +
                    $" JOIN {db}.sys.objects AS o ON o.object_id = i.object_id {auswahl}" +
                    " AND i.index_id > 0 AND i.name IS NOT NULL ORDER BY i.name",

            var _ =>
                $"{kopf}st.name, st.auto_created, st.user_created FROM {db}.sys.stats AS st" +
                    $" JOIN {db}.sys.objects AS o ON o.object_id = st.object_id {auswahl}" +
                    " AND st.name IS NOT NULL ORDER BY st.name",
        };

        // Only the inner SQL is built here; BaumKataloge.Verpacke wraps it, and LadeAsync passes
        // the wrapped text on as innen.
        return BaumKataloge.Verpacke(inhalt);
    }

    /// <summary>In die Abfrage verpacktes SQL für einen angebotenen Ordner.</summary>
    internal static string Abfrage(Tabellenteil teil, Knoten ordner, Faehigkeiten faehigkeiten)
    {
        // The folder carries the names Ordner copied from the table, so Namen succeeds here for
        // any folder Ordner produced.
        var (datenbank, schema, tabelle) = Namen(ordner);
        return Abfrage(teil, datenbank, schema, tabelle,
            faehigkeiten.Hat(Faehigkeit.Vektor));
    }

    /// <summary>
    /// Lädt die Grandkinder der Tabelle, die der Ordner darstellt. Die Datenbank trägt der
    /// <see cref="Ordner(Knoten, Faehigkeiten)">Ordner</see> in <c>Objekt.Datenbank</c> (nicht
    /// geklammert), Schema und Tabelle nennt der Ordner selbst.
    /// </summary>
    internal static async ValueTask<List<Knoten>> LadeAsync(
        DbConnection verbindung, Knoten ordner, Tabellenteil teil, Faehigkeiten faehigkeiten, CancellationToken ct)
    {
        // These names and the folder's Kennung are captured by the row-mapping lambdas below, so
        // every child node repeats the table's database and schema.
        var (datenbank, schema, tabelle) = Namen(ordner);
        // The explicit Func cast on the first arm fixes the tuple's delegate type; the remaining
        // lambdas are converted to it. The default arm maps statistics rows.
        var (innen, abbildung) = teil switch
        {
            Tabellenteil.Spalten => (Abfrage(teil, ordner, faehigkeiten),
                (Func<DbDataReader, int, Knoten?>)((l, n) => Spalte(l, n, datenbank, schema, tabelle, ordner.Kennung))),
            Tabellenteil.Schluessel => (Abfrage(teil, ordner, faehigkeiten),
                (l, n) => Schluessel(l, n, datenbank, schema, tabelle, ordner.Kennung)),
            Tabellenteil.Einschraenkungen => (Abfrage(teil, ordner, faehigkeiten),
                (l, n) => Einschraenkung(l, n, datenbank, schema, tabelle, ordner.Kennung)),
            Tabellenteil.Trigger => (Abfrage(teil, ordner, faehigkeiten),
                (l, n) => Trigger(l, n, datenbank, schema, tabelle, ordner.Kennung)),
            Tabellenteil.Indizes => (Abfrage(teil, ordner, faehigkeiten),
                (l, n) => Index(l, n, datenbank, schema, tabelle, ordner.Kennung)),
            var _ => (Abfrage(teil, ordner, faehigkeiten),
                (l, n) => Statistik(l, n, datenbank, schema, tabelle, ordner.Kennung)),
        };
        // The database is passed unbracketed; the second element of the result is discarded and
        // only the node list is returned.
        var (liste, _) = await BaumKataloge.LadeVerpacktAsync(verbindung, datenbank, innen, abbildung, ct).ConfigureAwait(false);
        return liste;
    }

    /// <summary>Spalte (Art 10) mit Datentyp-Untertitel.</summary>
    private static Knoten? Spalte(DbDataReader l, int n, string db, string schema, string tabelle, string ordnerKennung)
    {
        // A row whose name is null or empty yields null instead of a node.
        if (Leserhilfen.Text(l, 0, n, Zeichenobergrenze) is not { Length: > 0 } name)
        {
            return null;
        }
        // A missing type name shows as "?" in both the subtitle and the datentyp entry.
        string typ = Leserhilfen.Text(l, 1, n, 64) ?? "?";
        // The nullable flag compares a long? with 0, so a NULL is_nullable counts as nullable.
        // Ordinals 6 to 9 treat NULL as false, and ordinal 10 is passed on as nullable vector
        // dimensions.
        string untertitel = SpaltenUntertitel(
            typ,
            Leserhilfen.Zahl(l, 2, n),
            Leserhilfen.Zahl(l, 3, n),
            Leserhilfen.Zahl(l, 4, n),
            Leserhilfen.Zahl(l, 5, n) != 0,
            (Leserhilfen.Zahl(l, 6, n) ?? 0) != 0,
            (Leserhilfen.Zahl(l, 7, n) ?? 0) != 0,
            (Leserhilfen.Zahl(l, 8, n) ?? 0) != 0,
            (Leserhilfen.Zahl(l, 9, n) ?? 0) != 0,
            Leserhilfen.Zahl(l, 10, n));
        // datentyp holds the bare type name without the size shown in the subtitle.
        Dictionary<string, string> merkmale = new(1, StringComparer.Ordinal) { ["datentyp"] = typ };
        return Teilknoten(Knotenart.Spalte, ordnerKennung, "col:", db, schema, tabelle, name, untertitel, merkmale);
    }

    /// <summary>
    /// Spaltenuntertitel: die strukturgebenden Eigenschaften in Klammern, dann Datentyp und
    /// Nullbarkeit. <paramref name="vektor"/> sind die Dimensionen auf einem
    /// <c>vector(n)</c>-Typ, sonst null.
    /// </summary>
    internal static string SpaltenUntertitel(
        string typ, long? laenge, long? genauigkeit, long? skala,
        bool nullbar, bool berechnet, bool benutzerdefiniert, bool primaer, bool fremd, long? vektor)
    {
        // The parts appear in the order PK, FK, Berechnet, type, nullability. For example, a
        // primary-key varchar of length 50 that is not nullable gives "(PK, varchar(50), not
        // null)".
        List<string> teile = new(4);
        if (primaer)
        {
            teile.Add("PK");
        }
        if (fremd)
        {
            teile.Add("FK");
        }
        if (berechnet)
        {
            teile.Add("Berechnet");
        }
        teile.Add(Typtext(typ, laenge, genauigkeit, skala, benutzerdefiniert, vektor));
        teile.Add(nullbar ? "null" : "not null");
        return "(" + string.Join(", ", teile) + ")";
    }

    /// <summary>
    /// Datentyp einer Spalte mit seiner Größe; <paramref name="vektor"/> sind die Dimensionen auf
    /// einem Vektortyp, sonst null.
    /// </summary>
    internal static string Typtext(
        string typ, long? laenge, long? genauigkeit, long? skala, bool benutzerdefiniert, long? vektor)
    {
        // User-defined types are returned by name alone, without any size, whatever the length
        // values are.
        if (benutzerdefiniert)
        {
            return typ;
        }
        string mit(string wert) => typ + "(" + wert + ")";
        string zahl(long z) => z.ToString(CultureInfo.InvariantCulture);
        // The switch matches on the lowercased name, but mit keeps the original spelling. For
        // example, nvarchar with max_length 100 gives nvarchar(50), and -1 gives nvarchar(max).
        // decimal with 18 and 2 gives decimal(18,2). float with 53 stays plain, while 24 gives
        // float(24). A vector of 0 or NULL dimensions stays plain, as does any type whose guard
        // value is missing.
        return typ.ToLowerInvariant() switch
        {
            "char" or "varchar" or "binary" or "varbinary" when laenge.HasValue
                => mit(laenge.Value < 0 ? "max" : zahl(laenge.Value)),
            // nchar/nvarchar zählen Bytes, der Untertitel nennt Zeichen (2 Byte je Zeichen)
            "nchar" or "nvarchar" when laenge.HasValue
                => mit(laenge.Value < 0 ? "max" : zahl(laenge.Value / 2)),
            "decimal" or "numeric" when genauigkeit.HasValue && skala.HasValue
                => mit(zahl(genauigkeit.Value) + "," + zahl(skala.Value)),
            "time" or "datetime2" or "datetimeoffset" when skala.HasValue
                => mit(zahl(skala.Value)),
            "float" when genauigkeit.HasValue && genauigkeit.Value != 53
                => mit(zahl(genauigkeit.Value)),
            "vector" when vektor.HasValue && vektor.Value > 0
                => mit(zahl(vektor.Value)),
            _ => typ,
        };
    }

    /// <summary>Schlüssel (Art 12) mit seiner Schlüsselart; ohne Untertitel.</summary>
    private static Knoten? Schluessel(DbDataReader l, int n, string db, string schema, string tabelle, string ordnerKennung)
    {
        if (Leserhilfen.Text(l, 0, n, Zeichenobergrenze) is not { Length: > 0 } name)
        {
            return null;
        }
        // The query delivers PK, UQ or FK here; "?" only appears when the column is NULL.
        string schluesselart = Leserhilfen.Text(l, 1, n, 64) ?? "?";
        return Teilknoten(Knotenart.Schluessel, ordnerKennung, "key:", db, schema, tabelle, name, null,
            new Dictionary<string, string>(1, StringComparer.Ordinal) { ["schluesselart"] = schluesselart });
    }

    /// <summary>Einschränkung (Art 14) mit ihrer Einschränkungsart; ohne Untertitel.</summary>
    private static Knoten? Einschraenkung(DbDataReader l, int n, string db, string schema, string tabelle, string ordnerKennung)
    {
        if (Leserhilfen.Text(l, 0, n, Zeichenobergrenze) is not { Length: > 0 } name)
        {
            return null;
        }
        // The query delivers CK or DF as the constraint kind.
        string art = Leserhilfen.Text(l, 1, n, 64) ?? "?";
        return Teilknoten(Knotenart.Einschraenkung, ordnerKennung, "con:", db, schema, tabelle, name, null,
            new Dictionary<string, string>(1, StringComparer.Ordinal) { ["einschraenkungsart"] = art });
    }

    /// <summary>Trigger (Art 16); "deaktiviert" im Untertitel.</summary>
    private static Knoten? Trigger(DbDataReader l, int n, string db, string schema, string tabelle, string ordnerKennung)
    {
        if (Leserhilfen.Text(l, 0, n, Zeichenobergrenze) is not { Length: > 0 } name)
        {
            return null;
        }
        // A disabled trigger gets the subtitle "deaktiviert"; an enabled one has no subtitle. The
        // INSTEAD OF flag goes into merkmale as "1" or "0".
        bool deaktiviert = (Leserhilfen.Zahl(l, 1, n) ?? 0) != 0;
        bool insteadOf = (Leserhilfen.Zahl(l, 2, n) ?? 0) != 0;
        Dictionary<string, string> merkmale = new(2, StringComparer.Ordinal) { ["instead_of"] = insteadOf ? "1" : "0" };
        return Teilknoten(Knotenart.Trigger, ordnerKennung, "trig:", db, schema, tabelle, name,
            deaktiviert ? "deaktiviert" : null, merkmale);
    }

    /// <summary>Index (Art 18). Der Untertitel nennt Eindeutigkeit und Form.</summary>
    private static Knoten? Index(DbDataReader l, int n, string db, string schema, string tabelle, string ordnerKennung)
    {
        if (Leserhilfen.Text(l, 0, n, Zeichenobergrenze) is not { Length: > 0 } name)
        {
            return null;
        }
        // The index type is read as a number and only 1 and 2 are named directly below; any other
        // value uses the type_desc text at ordinal 5.
        long? typ = Leserhilfen.Zahl(l, 1, n);
        bool einzigartig = (Leserhilfen.Zahl(l, 2, n) ?? 0) != 0;
        bool schluessel = (Leserhilfen.Zahl(l, 3, n) ?? 0) != 0;
        bool deaktiviert = (Leserhilfen.Zahl(l, 4, n) ?? 0) != 0;
        string? form = Leserhilfen.Text(l, 5, n, 64);
        Dictionary<string, string> merkmale = new(3, StringComparer.Ordinal)
        {
            ["is_unique"] = einzigartig ? "1" : "0",
            ["is_primary_key"] = schluessel ? "1" : "0",
        };
        // indextyp is only set when type_desc was read, so consumers cannot rely on the key being
        // present.
        if (form is not null)
        {
            merkmale["indextyp"] = form;
        }
        // For example, a type_desc of NONCLUSTERED_COLUMNSTORE becomes "nonclustered columnstore",
        // and a missing description becomes "Index".
        string art = typ switch
        {
            1 => "Gruppiert",
            2 => "Nicht gruppiert",
            var _ => form is null ? "Index" : form.ToLowerInvariant().Replace('_', ' '),
        };
        // For example, a unique clustered index gives "(Eindeutig, Gruppiert)", and a disabled one
        // appends ", deaktiviert" before the closing parenthesis.
        string untertitel = "(" + (einzigartig ? "Eindeutig" : "Nicht eindeutig") + ", " + art +
                            (deaktiviert ? ", deaktiviert" : string.Empty) + ")";
        return Teilknoten(Knotenart.Index, ordnerKennung, "idx:", db, schema, tabelle, name, untertitel, merkmale);
    }

    /// <summary>Statistik (Art 20); kein Untertitel.</summary>
    private static Knoten? Statistik(DbDataReader l, int n, string db, string schema, string tabelle, string ordnerKennung)
    {
        if (Leserhilfen.Text(l, 0, n, Zeichenobergrenze) is not { Length: > 0 } name)
        {
            return null;
        }
        // NULL flags are stored as "0", so both keys are always present.
        Dictionary<string, string> merkmale = new(2, StringComparer.Ordinal)
        {
            ["auto_created"] = (Leserhilfen.Zahl(l, 1, n) ?? 0) != 0 ? "1" : "0",
            ["user_created"] = (Leserhilfen.Zahl(l, 2, n) ?? 0) != 0 ? "1" : "0",
        };
        return Teilknoten(Knotenart.Statistik, ordnerKennung, "stat:", db, schema, tabelle, name, null, merkmale);
    }

    /// <summary>
    /// Grandkindknoten unterhalb des Ordners mit der abgebenden Kennung: Kennung
    /// Ordnerkennung minus Endung (alles bis zum letzten '/' der Ordnerkennung, '/' einschließend)
    /// + <paramref name="vorsatz"/> + <see cref="BaumKataloge.Kennungsteil">Kennungsteil</see> des
    /// Namens. <paramref name="db"/> ist nicht geklammert; der Objektname trägt die Tabelle als
    /// übergeordnetes Objekt.
    /// </summary>
    private static Knoten Teilknoten(
        Knotenart art, string ordnerKennung, string vorsatz,
        string db, string schema, string tabelle, string name, string? untertitel,
        IReadOnlyDictionary<string, string>? merkmale)
    {
        // The folder suffix is cut after the last '/'. For example, "…/dbo/T/cols" with a column
        // Id gives "…/dbo/T/col:" plus Kennungsteil("Id"). If there is no '/', LastIndexOf returns
        // -1 and the prefix is empty.
        string kennung = ordnerKennung[..(ordnerKennung.LastIndexOf('/') + 1)] + vorsatz + BaumKataloge.Kennungsteil(name);
        // The node's own name goes into Objektname with the table as its parent object, and
        // HatKinder is false, so these nodes are leaves of the tree.
        return new Knoten(art, kennung, name, new Objektname(db, schema, name, tabelle), HatKinder: false, untertitel, merkmale);
    }
}
