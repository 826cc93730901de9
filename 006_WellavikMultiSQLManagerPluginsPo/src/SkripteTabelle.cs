/*
 * Builds PostgreSQL scripts for a table from the live system catalog: a full CREATE TABLE script
 * with its owner, comments, indexes and triggers, plus SELECT, INSERT, UPDATE and DELETE
 * templates. Every catalog query finds the table through the Klasse subquery, with the schema and
 * name from Skripte.Ziel bound as $1 and $2. ErstellenAsync reads the table header, constraints,
 * indexes, triggers, partition key and parents, takes the columns from SpaltenAsync and the
 * sequence values from IdentitaetssequenzAsync and Werte. It then has Spaltendefinition render
 * each column while collecting CREATE SEQUENCE text for before the table and ALTER SEQUENCE text
 * for after it. VorlageAsync and ErsteZeilenAsync reuse SpaltenAsync and Auswahl, and the only
 * static state is the read-only SerialTypen map.
 */
using System.Data.Common;
using System.Text;
using Wellavik.Data.PostgreSql;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>
/// Leitet aus dem laufenden PostgreSQL-Katalog das Skript einer Tabelle ab: Spalten,
/// Einschränkungen, Indizes, Trigger, Vererbung, Partitionierung, Besitzer und Kommentare.
/// Dazu kommen die Vorlagen für <c>SELECT</c>, <c>INSERT</c>, <c>UPDATE</c> und <c>DELETE</c>.
/// </summary>
internal static class SkripteTabelle
{
    /// <summary>Die höchste Spaltennummer, die PostgreSQL kennt.</summary>
    private const int MaxSpalten = 1600;

    /// <summary>
    /// Der Ausdruck, der die Tabelle aus Schema (<c>$1</c>) und Name (<c>$2</c>) auflöst.
    /// </summary>
    private const string Klasse = "(SELECT c.oid FROM pg_catalog.pg_class AS c" +
                                  " JOIN pg_catalog.pg_namespace AS n ON n.oid = c.relnamespace" +
                                  " WHERE n.nspname = $1 AND c.relname = $2 LIMIT 1)";

    /// <summary>Die Spalten der Tabelle in der Reihenfolge ihrer Nummern.</summary>
    internal const string SpaltenAbfrage =
        "SELECT a.attname" +
        ", pg_catalog.format_type(a.atttypid, a.atttypmod)" +
        ", a.attnotnull" +
        ", a.attidentity" +
        ", a.attgenerated" +
        ", (SELECT pg_catalog.pg_get_expr(d.adbin, d.adrelid) FROM pg_catalog.pg_attrdef AS d" +
            " WHERE d.adrelid = a.attrelid AND d.adnum = a.attnum LIMIT 1)" +
        ", pg_catalog.col_description(a.attrelid, a.attnum)" +
        ", a.attnum" +
        ", t.typname" +
        ", (SELECT pg_catalog.quote_ident(cn.nspname) || '.' || pg_catalog.quote_ident(co.collname)" +
            " FROM pg_catalog.pg_collation AS co" +
            " JOIN pg_catalog.pg_namespace AS cn ON cn.oid = co.collnamespace" +
            " WHERE co.oid = a.attcollation AND a.attcollation <> t.typcollation LIMIT 1)" +
        ", (SELECT s.relname FROM pg_catalog.pg_depend AS dp JOIN pg_catalog.pg_class AS s ON s.oid = dp.objid" +
            " WHERE dp.refobjid = a.attrelid AND dp.refobjsubid = a.attnum AND dp.classid = 1259" +
            " AND dp.deptype = 'a' AND s.relkind = 'S' LIMIT 1)" +
        ", a.attislocal" +
        " FROM pg_catalog.pg_attribute AS a JOIN pg_catalog.pg_type AS t ON t.oid = a.atttypid" +
        " WHERE a.attrelid = " + Klasse +
        " AND a.attnum > 0 AND NOT a.attisdropped ORDER BY a.attnum";

    /// <summary>
    /// Die Folge hinter einer Spalte; eine Identitätsfolge geht einer Seriefolge vor.
    /// </summary>
    internal const string IdentitaetsAbfrage =
        "SELECT s.relname, pg_catalog.format_type(q.seqtypid, NULL)" +
        ", q.seqstart, q.seqincrement, q.seqmin, q.seqmax, q.seqcache, q.seqcycle" +
        ", sn.nspname FROM pg_catalog.pg_depend AS dp" +
        " JOIN pg_catalog.pg_class AS s ON s.oid = dp.objid" +
        " JOIN pg_catalog.pg_sequence AS q ON q.seqrelid = s.oid" +
        " JOIN pg_catalog.pg_namespace AS sn ON sn.oid = s.relnamespace" +
        " WHERE dp.refobjid = " + Klasse +
        " AND dp.refobjsubid = $3 AND dp.classid = 1259 AND dp.deptype IN ('i', 'a') AND s.relkind = 'S'" +
        " ORDER BY CASE dp.deptype WHEN 'i' THEN 0 ELSE 1 END LIMIT 1";

    /// <summary>
    /// Holt die Spalten einer Tabelle aus dem Katalog, mit der Angabe, ob sie in der
    /// Tabelle selbst stehen oder von einer Elterntabelle geerbt sind.
    /// </summary>
    internal static async ValueTask<List<Spalte>> SpaltenAsync(
        DbConnection v, Skripte.Ziel z, CancellationToken ct)
    {
        // Runs SpaltenAbfrage with schema and name as $1 and $2. Each row holds twelve positions:
        // name, formatted type, not-null flag, identity letter, generated letter, default
        // expression, comment, attnum, base type name, non-default collation, owned sequence name
        // and attislocal.
        var zeilen = await Skripte.LiesAsync(v, SpaltenAbfrage,
            [z.S, z.N], ct).ConfigureAwait(false);
        // Sizes the list from the row count, because at most one Spalte is added per row.
        var spalten = new List<Spalte>(zeilen.Count);
        // Holds the last column number taken. It starts at -1 so the first row always differs from
        // it, even when its number reads as 0 because it was missing.
        long verzeichnet = -1;

        // The query orders rows by attnum, so a repeated number can only come in a directly
        // following row. Comparing each row with the previous number is therefore enough to keep
        // just the first of such rows.
        foreach (var z0 in zeilen)
        {
            // The type is read only when a name exists, so one check below rejects a row that
            // lacks either value.
            string? name = Skripte.Text(z0[0], 512);
            string? typ = string.IsNullOrEmpty(name) ? null : Skripte.Text(z0[1], 256);
            // A row without a name or a type cannot become a column definition, so the whole read
            // fails instead of returning an incomplete column list.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(typ))
            {
                throw new InvalidOperationException(
                    "Der Katalog liefert eine Spalte ohne Namen oder Typ.");
            }
            // A missing or unreadable attnum becomes 0. This still counts as a new number unless
            // the previous row also fell back to 0.
            long nummer = Skripte.Zahl(z0[7]) ?? 0;

            // Jede Spaltennummer zählt nur einmal; PostgreSQL kennt höchstens 1600 Spalten
            // je Tabelle.
            if (nummer != verzeichnet)
            {
                // The number is recorded before the limit check, which is harmless because a
                // failed check throws and ends the loop.
                verzeichnet = nummer;
                // The check runs before each add, so 1600 columns still pass, and the 1601st
                // distinct number throws.
                if (spalten.Count >= MaxSpalten)
                {
                    throw new InvalidOperationException(
                        "Die Tabelle hat mehr Spalten, als PostgreSQL erlaubt.");
                }
                // The last argument relies on lifted comparison in C#. A missing position gives
                // null, and null != 0 is true, so the column counts as its own. An attislocal of 0
                // marks it as inherited, and any other number marks it as local.
                spalten.Add(new Spalte(
                    name,
                    typ,
                    Skripte.Ja(z0[2]),
                    BaumKataloge.Kennbuchstabe(Skripte.Text(z0[3], 8), "ad"),
                    BaumKataloge.Kennbuchstabe(Skripte.Text(z0[4], 8), "sv"),
                    Skripte.Text(z0[5], Skripte.MaxText),
                    Skripte.Text(z0[6], Skripte.MaxText),
                    nummer,
                    Skripte.Text(z0[8], 512),
                    Skripte.Text(z0[9], 1032),
                    Skripte.Text(z0[10], 512),
                    // Fehlt die letzte Stelle oder ist sie leer, gilt die Spalte als eigene.
                    (z0.Length > 11 ? Skripte.Zahl(z0[11]) : null) != 0));
            }
        }
        // An empty list means the relation was not found or has no live user columns, and the
        // callers treat both cases as missing.
        return spalten;
    }

    /// <summary>
    /// Sagt, ob sich in die Spalte <paramref name="s"/> schreiben lässt: sie ist weder
    /// berechnet noch eine Identitätsspalte <c>GENERATED ALWAYS</c>.
    /// </summary>
    internal static bool Beschreibbar(Spalte s) => s.Berechnet.Length == 0 && s.Identitaet != "a";

    /// <summary>Erstellt das <c>CREATE TABLE</c>-Skript zum Namen.</summary>
    internal static async ValueTask ErstellenAsync(
        StringBuilder b, DbConnection v, Skripte.Ziel z, TimeProvider zeit, CancellationToken ct)
    {
        // Reads the header row: relkind, relpersistence, owner name, table comment and
        // relispartition. The indexes 0 to 4 used below refer to these positions.
        var kopf = await Skripte.LiesAsync(v,
            "SELECT c.relkind, c.relpersistence, pg_catalog.pg_get_userbyid(c.relowner)" +
            ", pg_catalog.obj_description(c.oid, 'pg_class'), c.relispartition FROM pg_catalog.pg_class AS c" +
            " WHERE c.oid = " + Klasse,
            [z.S, z.N], ct).ConfigureAwait(false);
        // Zeigt der Name auf keine Tabelle, kommt kein Skript heraus.
        var spalten = kopf.Count > 0 && Skripte.Text(kopf[0][0], 8)?.Trim() is "r" or "p"
                          ? await SpaltenAsync(v, z, ct).ConfigureAwait(false)
                          : null;
        // Only relkind "r" (ordinary) or "p" (partitioned) leads to a column read. Views,
        // sequences, unknown names and tables without columns all end here with the same error.
        if (spalten is null || spalten.Count == 0)
        {
            throw new InvalidOperationException(
                "Die Tabelle " + z.Zweiteilig + " gibt es nicht (mehr).");
        }
        // The null-forgiving operator holds because the check above already needed relkind to be
        // "r" or "p".
        string art = Skripte.Text(kopf[0][0], 8)!.Trim();
        // A relpersistence of "u" turns into CREATE UNLOGGED TABLE. Any other value writes a plain
        // CREATE TABLE.
        bool unlogged = Skripte.Text(kopf[0][1], 8)?.Trim() == "u";
        string? besitzer = Skripte.Text(kopf[0][2], 512);
        string? kommentar = Skripte.Text(kopf[0][3], Skripte.MaxText);

        // Reads primary key, unique, check, exclusion and foreign key constraints in that order,
        // and by name within each kind. Keys come before the foreign keys, and the output is the
        // same on every run. Position 4, conislocal, is used later to drop inherited constraints.
        var einschraenkungen = await Skripte.LiesAsync(v,
            "SELECT k.conname, k.contype, pg_catalog.pg_get_constraintdef(k.oid)" +
            ", pg_catalog.obj_description(k.oid, 'pg_constraint'), k.conislocal FROM pg_catalog.pg_constraint AS k" +
            " WHERE k.conrelid = " + Klasse +
            " AND k.contype IN ('p', 'u', 'c', 'x', 'f')" +
            " ORDER BY CASE k.contype WHEN 'p' THEN 1 WHEN 'u' THEN 2 WHEN 'c' THEN 3 WHEN 'x' THEN 4 ELSE 5 END, k.conname",
            [z.S, z.N], ct).ConfigureAwait(false);

        // Die Indizes, die nicht schon mit einem Schlüssel, einer Eindeutigkeit oder einem
        // Ausschluss angelegt werden.
        var indizes = await Skripte.LiesAsync(v,
            "SELECT i.relname, pg_catalog.pg_get_indexdef(x.indexrelid)" +
            ", pg_catalog.obj_description(x.indexrelid, 'pg_class') FROM pg_catalog.pg_index AS x" +
            " JOIN pg_catalog.pg_class AS i ON i.oid = x.indexrelid" +
            " WHERE x.indrelid = " + Klasse +
            " AND NOT EXISTS (SELECT 1 FROM pg_catalog.pg_constraint AS k" +
            " WHERE k.conindid = x.indexrelid AND k.conrelid = x.indrelid AND k.contype IN ('p', 'u', 'x'))" +
            " ORDER BY i.relname",
            [z.S, z.N], ct).ConfigureAwait(false);

        // Die Trigger der Tabelle ohne die internen.
        var trigger = await Skripte.LiesAsync(v,
            "SELECT t.tgname, pg_catalog.pg_get_triggerdef(t.oid)" +
            ", t.tgenabled FROM pg_catalog.pg_trigger AS t" +
            " WHERE t.tgrelid = " + Klasse +
            " AND NOT t.tgisinternal ORDER BY t.tgname",
            [z.S, z.N], ct).ConfigureAwait(false);

        // Stays null unless the table is partitioned, and a null value leaves out the PARTITION BY
        // clause.
        string? partition = null;
        if (art == "p")
        {
            // pg_get_partkeydef returns the key text after PARTITION BY, for example RANGE
            // (created_at), which is appended unchanged.
            var w = await Skripte.LiesAsync(v,
                "SELECT pg_catalog.pg_get_partkeydef(" + Klasse + ")",
                [z.S, z.N], ct).ConfigureAwait(false);
            partition = w.Count > 0 ? Skripte.Text(w[0][0], Skripte.MaxText) : null;
        }

        // Die Elterntabellen in der Reihenfolge der Vererbung; für eine Partition entfällt
        // die Abfrage.
        var eltern = new List<string>();
        // A partition also has a pg_inherits row for its parent. Skipping the lookup when
        // relispartition is true keeps a partition from being written as INHERITS (parent).
        if (!Skripte.Ja(kopf[0][4]))
        {
            // Parents come back ordered by inhseqno, which matches the order of the list in
            // INHERITS.
            var v0 = await Skripte.LiesAsync(v,
                "SELECT pn.nspname, pc.relname FROM pg_catalog.pg_inherits AS h" +
                " JOIN pg_catalog.pg_class AS pc ON pc.oid = h.inhparent" +
                " JOIN pg_catalog.pg_namespace AS pn ON pn.oid = pc.relnamespace" +
                " WHERE h.inhrelid = " + Klasse +
                " ORDER BY h.inhseqno",
                [z.S, z.N], ct).ConfigureAwait(false);
            // Each parent becomes a schema-qualified name. A row with a missing schema or name
            // throws instead of writing an incomplete INHERITS list.
            foreach (var r in v0)
            {
                eltern.Add(PgText.Zweiteilig(
                    Skripte.Text(r[0], 512)
                        ?? throw new InvalidOperationException(
                            "Der Katalog nennt das Schema einer Elterntabelle nicht."),
                    Skripte.Text(r[1], 512)
                        ?? throw new InvalidOperationException(
                            "Der Katalog nennt eine Elterntabelle nicht.")));
            }
        }

        // Bei einer abgeleiteten Tabelle steht nur, was sie selbst hat. Geerbte Spalten und
        // geerbte Einschränkungen folgen aus den Eltern.
        var eigeneSpalten = eltern.Count == 0
                               ? spalten
                               : spalten.FindAll(static s => s.Lokal);
        // An inherited constraint would be created again from the parent. So when parents exist,
        // only rows whose conislocal is not 0 stay. A missing or null position counts as local.
        var eigeneEinschraenkungen = eltern.Count == 0
                                         ? einschraenkungen
                                         : einschraenkungen.FindAll(static r =>
                                               r.Length <= 4 || Skripte.Zahl(r[4]) != 0);

        // Die Werte der Folgen hinter Identitäts- und Seriespalten.
        var sequenzen = new Dictionary<string, Sequenzwerte>(StringComparer.Ordinal);
        // The loop walks over all columns, not just the local ones, so inherited identity or
        // serial columns also get their sequence values looked up. Results are keyed by column
        // name, and a column whose sequence cannot be read simply has no entry.
        foreach (var s in spalten)
        {
            if (s.Identitaet.Length > 0 || s.EigeneSequenz is not null)
            {
                // One catalog round trip per column with identity or an owned sequence. The column
                // is identified by its attnum, passed on as $3.
                var w = await IdentitaetssequenzAsync(v, z.S, z.N, s.Nummer, ct).ConfigureAwait(false);
                if (w is not null) sequenzen[s.Name] = w;
            }
        }

        // Vor der <c>CREATE TABLE</c>-Anweisung stehen die <c>CREATE SEQUENCE</c>-Anweisungen
        // der eigenen Folgen, danach die <c>ALTER SEQUENCE</c>-Anweisungen.
        var vorher = new StringBuilder();
        // Gets the ALTER SEQUENCE ... OWNED BY lines and the option changes for serial sequences.
        // These are written after CREATE TABLE, because they refer to the table or to a sequence
        // that the table creates.
        var nachher = new StringBuilder();
        // Column lines are built before anything goes into b, because Spaltendefinition fills
        // vorher and nachher as a side effect. Those buffers must be complete before their
        // positions in the script are written.
        var spaltensatz = new StringBuilder();
        // A comma follows every column line except the last, and the last one also gets a comma if
        // constraint lines follow. With columns a and b and one constraint, this gives "a," and
        // "b," followed by "CONSTRAINT ...".
        for (int i = 0; i < eigeneSpalten.Count; i++)
        {
            spaltensatz.Append("    ").Append(Spaltendefinition(eigeneSpalten[i], z,
                sequenzen.GetValueOrDefault(eigeneSpalten[i].Name), vorher, nachher));
            spaltensatz.Append(i < eigeneSpalten.Count - 1 || eigeneEinschraenkungen.Count > 0
                                   ? "," : string.Empty).Append('\n');
        }

        // The header line for the script comes first, and everything else in this method is
        // appended after it.
        Skripte.Kopf(b, "Table", z.Zweiteilig, zeit);
        // The CREATE SEQUENCE statements must come before the table, because the column defaults
        // call nextval on those sequences.
        b.Append(vorher);
        b.Append("CREATE ").Append(unlogged ? "UNLOGGED " : string.Empty).Append("TABLE ")
         .Append(z.Zweiteilig).Append(" (").Append('\n').Append(spaltensatz);
        // A comma follows each constraint line except the last, since these lines close the list
        // inside the parentheses.
        for (int i = 0; i < eigeneEinschraenkungen.Count; i++)
        {
            var r = eigeneEinschraenkungen[i];
            // A constraint without a name or definition throws, so no statement is written that
            // could not be run.
            string name = Skripte.Text(r[0], 512)
                          ?? throw new InvalidOperationException(
                              "Der Katalog liefert eine Einschränkung ohne Namen.");
            string def = Skripte.Text(r[2], Skripte.MaxText)
                         ?? throw new InvalidOperationException(
                             "Der Katalog liefert keine Definition der Einschränkung \"" +
                             PgText.Entschaerfe(name) + "\".");
            b.Append("    CONSTRAINT ").Append(PgText.Bezeichner(name)).Append(' ')
             .Append(Skripte.Sicher(def, "Die Einschränkung"))
             .Append(i < eigeneEinschraenkungen.Count - 1 ? "," : string.Empty).Append('\n');
        }
        // The closing parenthesis comes before INHERITS and PARTITION BY, which is the order
        // PostgreSQL expects for these clauses.
        b.Append(')');
        if (eltern.Count > 0)
        {
            b.Append(" INHERITS (").Append(string.Join(", ", eltern)).Append(')');
        }
        if (partition is not null)
        {
            b.Append(" PARTITION BY ").Append(Skripte.Sicher(partition, "Der Partitionsschlüssel"));
        }
        b.Append(';').Append('\n');
        // The ALTER SEQUENCE lines come right after the table, because OWNED BY needs the table
        // and column to exist.
        b.Append(nachher);

        // Owner and table comment come first. Skripte.Besitzer and Skripte.Kommentar get the
        // possibly null values as they are.
        Skripte.Besitzer(b, "TABLE", z.Zweiteilig, besitzer);
        Skripte.Kommentar(b, "TABLE", z.Zweiteilig, kommentar);
        // Column comments cover every column, inherited ones included, because inherited columns
        // also exist in this table.
        foreach (var s in spalten)
        {
            Skripte.Kommentar(b, "COLUMN", z.Zweiteilig + "." + PgText.Bezeichner(s.Name), s.Kommentar);
        }
        // Constraint comments cover only the constraints written above. Inherited ones get their
        // comments with the parent.
        foreach (var r in eigeneEinschraenkungen)
        {
            Skripte.Kommentar(b, "CONSTRAINT", PgText.Bezeichner(Skripte.Text(r[0], 512))
                + " ON " + z.Zweiteilig, Skripte.Text(r[3], Skripte.MaxText));
        }
        // These are only the indexes that are not backing a key, unique or exclusion constraint. A
        // constraint creates its own index, so including it here would create it twice.
        foreach (var r in indizes)
        {
            // Rows without a definition are skipped, together with their comment.
            string? ac = Skripte.Text(r[1], Skripte.MaxText);
            if (!string.IsNullOrEmpty(ac))
            {
                // The index comment uses the table's schema, because PostgreSQL always creates an
                // index in the schema of its table. A missing index name falls back to an empty
                // string.
                b.Append(Skripte.Anweisung(ac, true)).Append('\n');
                Skripte.Kommentar(b, "INDEX",
                    PgText.Zweiteilig(z.S, Skripte.Text(r[0], 512) ?? string.Empty),
                    Skripte.Text(r[2], Skripte.MaxText));
            }
        }
        // Internal triggers, such as those behind foreign keys, were filtered out in the query and
        // come back with their constraints.
        foreach (var r in trigger)
        {
            // Rows without a definition are skipped, so no ALTER TABLE ... DISABLE TRIGGER is
            // written for a trigger that was never created.
            string? ac = Skripte.Text(r[1], Skripte.MaxText);
            if (!string.IsNullOrEmpty(ac))
            {
                b.Append(Skripte.Anweisung(ac, true)).Append('\n');

                // <c>CREATE TRIGGER</c> legt den Trigger immer aktiv an; ein deaktivierter
                // wird danach wieder abgeschaltet.
                if (Skripte.Text(r[2], 8)?.Trim() == "D")
                {
                    // Only tgenabled "D" leads to this statement, and the trigger name is written
                    // as an identifier.
                    b.Append("ALTER TABLE ").Append(z.Zweiteilig).Append(" DISABLE TRIGGER ")
                     .Append(PgText.Bezeichner(Skripte.Text(r[0], 512) ?? string.Empty))
                     .Append(';').Append('\n');
                }
            }
        }
    }

    /// <summary>
    /// Holt die Werte der Folge, von der die Spalte <paramref name="nummer"/> der gegebenen
    /// Tabelle ihre Werte zieht, oder <see langword="null"/>, wenn die Spalte keine hat.
    /// </summary>
    internal static async ValueTask<Sequenzwerte?> IdentitaetssequenzAsync(
        DbConnection v, string schema, string tabelle, long nummer, CancellationToken ct)
    {
        // The column number is bound as $3. The query keeps one row, and an identity dependency
        // ("i") comes before an auto dependency ("a").
        var liste = await Skripte.LiesAsync(v, IdentitaetsAbfrage,
            [schema, tabelle, Skripte.Z(nummer)], ct).ConfigureAwait(false);
        // The query's columns 0 to 7 are the eight sequence values, and column 8 is the schema
        // name. No row means the column has no sequence.
        return liste.Count == 0 ? null : Werte(liste[0], 0, 8);
    }

    /// <summary>
    /// Nimmt die acht Stellen ab <paramref name="ab"/> (Name, Typ, Start, Schritt, Minimum,
    /// Maximum, Vorrat, Kreis) und die optionale Schemastelle <paramref name="schemaSpalte"/>
    /// als Wert auf, oder gibt <see langword="null"/>, wenn der Name oder eine der vier
    /// Zahlen fehlt.
    /// </summary>
    internal static Sequenzwerte? Werte(object?[] r, int ab, int? schemaSpalte = null)
    {
        // A missing name, start, increment, minimum or maximum yields null, and the caller then
        // treats the column as having no readable sequence.
        string? name = Skripte.Text(r[ab], 512);
        if (name is null || Skripte.Zahl(r[ab + 2]) is not long start
            || Skripte.Zahl(r[ab + 3]) is not long schritt
            || Skripte.Zahl(r[ab + 4]) is not long min
            || Skripte.Zahl(r[ab + 5]) is not long max)
        {
            return null;
        }
        // A missing cache size becomes 1, the PostgreSQL default. Cycle comes from Skripte.Ja. The
        // schema is taken only when an index is given and lies inside the row, otherwise it stays
        // null.
        return new Sequenzwerte(
            name,
            Skripte.Text(r[ab + 1], 256),
            start, schritt, min, max,
            Skripte.Zahl(r[ab + 6]) ?? 1,
            Skripte.Ja(r[ab + 7]),
            schemaSpalte is int i && i < r.Length ? Skripte.Text(r[i], 512) : null);
    }

    /// <summary>Die Grenzen des Wertebereichs eines Sequenztyps.</summary>
    internal static (long Min, long Max) Grenzen(string typ) => typ switch
    {
        "smallint" => (-32768, 32767),
        "integer" => (-2147483648, 2147483647),
        _ => (long.MinValue, long.MaxValue),
    };

    /// <summary>
    /// Die Optionen einer Folge in fester Reihenfolge. Mit <paramref name="alle"/> steht
    /// jede, sonst nur die, die von der Voreinstellung abweichen; leer, wenn alles
    /// voreingestellt ist.
    /// </summary>
    internal static string Optionen(Sequenzwerte w, bool alle)
    {
        // A null or unrecognised type, bigint among them, falls back to the full long range.
        var (tmin, tmax) = Grenzen(w.Typ);
        // An increment of 0 or less is treated as descending, which reverses which bounds and
        // start value PostgreSQL uses by default.
        bool verkehrt = w.Schritt <= 0;

        // These are the default bounds. Ascending means MINVALUE 1 and MAXVALUE at the type
        // maximum. Descending means MINVALUE at the type minimum and MAXVALUE -1. For smallint
        // with increment -1 that gives -32768 and -1.
        long vmin = verkehrt ? tmin : 1, vmax = verkehrt ? -1 : tmax;
        // The default start is the minimum when ascending and the maximum when descending.
        long gmin = verkehrt ? w.Max : w.Min;

        // With alle false, an integer sequence with start 1, increment 1, minimum 1, maximum
        // 2147483647 and cache 1 produces an empty string. Changing only the cache to 20 gives
        // just "CACHE 20".
        var z = new List<string>(6);
        if (alle || w.Start != gmin) z.Add("START WITH " + Skripte.Z(w.Start));
        if (alle || w.Schritt != 1) z.Add("INCREMENT BY " + Skripte.Z(w.Schritt));
        if (alle || w.Min != vmin) z.Add("MINVALUE " + Skripte.Z(w.Min));
        if (alle || w.Max != vmax) z.Add("MAXVALUE " + Skripte.Z(w.Max));
        if (alle || w.Vorrat != 1) z.Add("CACHE " + Skripte.Z(w.Vorrat));
        // CYCLE is written only when set, even with alle, because NO CYCLE is the default and
        // needs no clause.
        if (w.Kreis) z.Add("CYCLE");
        return string.Join(" ", z);
    }

    /// <summary>
    /// Die eine Spalte der Tabelle. Was die Spalte außerhalb der <c>CREATE TABLE</c>-Anweisung
    /// braucht, kommt in <paramref name="vorher"/> (<c>CREATE SEQUENCE</c>) und
    /// <paramref name="nachher"/> (<c>ALTER SEQUENCE</c>).
    /// </summary>
    internal static string Spaltendefinition(Spalte s, Skripte.Ziel z, Sequenzwerte? sequenz,
        StringBuilder vorher, StringBuilder nachher)
    {
        // The caller puts the returned text between the leading indent and the trailing comma.
        var d = new StringBuilder(64);
        d.Append(PgText.Bezeichner(s.Name)).Append(' ');

        // Eine Seriespalte: weder Identität noch berechnet, und die Vorgabe ruft nextval()
        // der Folge, die zur Spalte gehört.
        bool gueltig = s.Identitaet.Length == 0 && s.Berechnet.Length == 0
            && s.EigeneSequenz is not null && s.Vorgabe is not null
            && IstNextval(s.Vorgabe, s.EigeneSequenz);

        // Trägt die Folge den Namen, den PostgreSQL für eine Seriespalte vergibt, steht der
        // Serientyp; sonst wird die Folge eigens angelegt.
        string seriensequenz = z.N + "_" + s.Name + "_seq";
        // A serial type is used only when the column is a plain serial column, its type has a
        // serial counterpart and the sequence has the name table_column_seq. For table orders,
        // column id and type integer, the sequence must be orders_id_seq, and the result is
        // "serial". PostgreSQL cuts identifiers longer than 63 bytes, so a longer name could not
        // come from serial unchanged.
        string? serien = gueltig && SerialTypen.TryGetValue(s.Typ, out var st)
                         && string.Equals(s.EigeneSequenz, seriensequenz, StringComparison.Ordinal)
                         && Encoding.UTF8.GetByteCount(seriensequenz) <= 63
                             ? st : null;
        // A serial column that cannot be written as serial gets its own CREATE SEQUENCE. That is
        // only possible if its sequence values were read, otherwise eigene stays null.
        var eigene = serien is null && gueltig ? sequenz : null;

        // The serial keyword replaces the catalog type, because serial already stands for the
        // integer type plus its sequence and default.
        d.Append(serien ?? Skripte.Sicher(s.Typ, "Der Typ einer Spalte"));
        // A collation appears only when the catalog query found one that differs from the type's
        // default.
        if (!string.IsNullOrEmpty(s.Sortierung))
        {
            d.Append(" COLLATE ").Append(Skripte.Sicher(s.Sortierung, "Die Sortierung einer Spalte"));
        }
        // A generated column is written only when its expression is present. Generated letter "v"
        // gives VIRTUAL, and any other letter gives STORED.
        if (s.Berechnet.Length > 0 && s.Vorgabe is string ausdruck)
        {
            d.Append(" GENERATED ALWAYS AS (")
             .Append(Skripte.Sicher(ausdruck, "Der Ausdruck einer Spalte"))
             .Append(s.Berechnet == "v" ? ") VIRTUAL" : ") STORED");
        }
        else if (s.Identitaet is "a" or "d")
        {
            // Identity letter "a" means GENERATED ALWAYS and "d" means BY DEFAULT. Any other value
            // falls through to the branches below.
            d.Append(s.Identitaet == "a"
                ? " GENERATED ALWAYS AS IDENTITY" : " GENERATED BY DEFAULT AS IDENTITY");
            // Sequence options are added in parentheses only when at least one differs from the
            // defaults worked out in Optionen.
            if (sequenz is not null)
            {
                string a = Optionen(sequenz, alle: false);
                if (a.Length > 0) d.Append(" (").Append(a).Append(')');
            }
        }
        else if (eigene is not null)
        {
            // When the sequence has no schema, it is placed in the table's schema.
            string name = PgText.Zweiteilig(eigene.Schema ?? z.S, eigene.Name);
            vorher.Append("CREATE SEQUENCE ").Append(name);
            if (eigene.Typ is not null) vorher.Append(" AS ").Append(Skripte.Wort(eigene.Typ, "Der Typ der Sequenz"));
            // The CREATE SEQUENCE line goes into vorher with every option written out, so the
            // sequence comes back with the same values no matter what the defaults are.
            vorher.Append(' ').Append(Optionen(eigene, alle: true)).Append(';').Append('\n');

            // The default refers to the schema-qualified name as a string literal cast to
            // regclass, just as PostgreSQL shows a serial default.
            d.Append(" DEFAULT nextval(").Append(PgText.Literal(name)).Append("::regclass)");

            // OWNED BY ties the sequence to the column, so it is dropped with the column, as with
            // a serial column.
            nachher.Append("ALTER SEQUENCE ").Append(name).Append(" OWNED BY ")
                   .Append(z.Zweiteilig).Append('.').Append(PgText.Bezeichner(s.Name)).Append(';').Append('\n');
        }
        else if (serien is null && s.Vorgabe is not null)
        {
            // This covers ordinary defaults, and also serial-like columns whose sequence values
            // could not be read: their catalog default is written unchanged.
            d.Append(" DEFAULT ").Append(Skripte.Sicher(s.Vorgabe, "Die Vorgabe einer Spalte"));
        }
        else if (serien is not null && sequenz is not null)
        {
            // Der Serientyp legt die Folge mit den Voreinstellungen an; abweichende Werte
            // kommen danach.
            string a = Optionen(sequenz, alle: false);
            // Serial creates its sequence with the defaults, so an ALTER SEQUENCE is needed only
            // when Optionen finds values that differ, for example a changed start.
            if (a.Length > 0)
            {
                nachher.Append("ALTER SEQUENCE ").Append(PgText.Zweiteilig(sequenz.Schema ?? z.S, sequenz.Name))
                       .Append(' ').Append(a).Append(';').Append('\n');
            }
        }

        // NOT NULL is left out for serial and identity columns, because PostgreSQL adds it to both
        // on its own.
        if (s.NichtNull && serien is null && s.Identitaet.Length == 0)
        {
            d.Append(" NOT NULL");
        }
        return d.ToString();
    }

    /// <summary>Die eine Spalte der Tabelle, ohne eigene <c>CREATE SEQUENCE</c>-Anweisung davor.</summary>
    internal static string Spaltendefinition(Spalte s, Skripte.Ziel z, Sequenzwerte? sequenz,
        StringBuilder nachher) => Spaltendefinition(s, z, sequenz, new StringBuilder(), nachher);

    /// <summary>
    /// Sagt, ob <paramref name="vorgabe"/> <c>nextval('…'::regclass)</c> der Folge
    /// <paramref name="sequenz"/> ist; ein Schema davor und Anführungszeichen zählen nicht.
    /// </summary>
    private static bool IstNextval(string vorgabe, string sequenz)
    {
        // Matches the exact text that pg_get_expr returns for a sequence default. Any other form,
        // such as a default with a cast around it, counts as no match.
        const string anfang = "nextval('";
        const string ende = "'::regclass)";
        if (!vorgabe.StartsWith(anfang, StringComparison.Ordinal)
            || !vorgabe.EndsWith(ende, StringComparison.Ordinal))
        {
            return false;
        }
        // Takes the part between the quotes. nextval('public."My""Seq"'::regclass) gives
        // public."My""Seq", and after the last dot that leaves "My""Seq".
        string ganz = vorgabe.Substring(anfang.Length, vorgabe.Length - ende.Length - anfang.Length);
        string name = ganz.Contains('.', StringComparison.Ordinal)
                          ? ganz.Substring(ganz.LastIndexOf('.') + 1)
                          : ganz;
        // A double-quoted name loses its outer quotes, and doubled quotes inside are reduced to
        // one, so "My""Seq" becomes My"Seq.
        if (name.Length >= 2 && name[0] == '"' && name[^1] == '"')
        {
            name = name.Substring(1, name.Length - 2).Replace("\"\"", "\"", StringComparison.Ordinal);
        }
        // Doubled single quotes come from the surrounding string literal and are undone before the
        // ordinal comparison with the catalog name.
        return string.Equals(name.Replace("''", "'", StringComparison.Ordinal), sequenz, StringComparison.Ordinal);
    }

    /// <summary>
    /// Schreibt die Vorlage einer <c>SELECT</c>-, <c>INSERT</c>-, <c>UPDATE</c>- oder
    /// <c>DELETE</c>-Anweisung für eine Tabelle oder Sicht.
    /// </summary>
    internal static async ValueTask VorlageAsync(StringBuilder b, DbConnection v, Knotenart art,
        Skripte.Ziel z, Skriptart skript, TimeProvider zeit, CancellationToken ct)
    {
        // The columns are read the same way for views, because SpaltenAsync only looks at pg_class
        // and pg_attribute.
        var spalten = await SpaltenAsync(v, z, ct).ConfigureAwait(false);
        bool sicht = art == Knotenart.Sicht;
        // A missing relation and a relation without columns both end here, because SpaltenAsync
        // returns an empty list in both cases.
        if (spalten.Count == 0)
        {
            throw new InvalidOperationException(
                $"Die {(sicht ? "Sicht" : "Tabelle")} {z.Zweiteilig} gibt es nicht (mehr) oder sie hat keine Spalten.");
        }
        // The header says View or Table depending on the node type.
        Skripte.Kopf(b, sicht ? "View" : "Table", z.Zweiteilig, zeit);
        // INSERT and UPDATE list only the writable columns, so generated and GENERATED ALWAYS
        // identity columns are left out. SELECT uses every column.
        var beschreibbar = spalten.FindAll(Beschreibbar);

        switch (skript)
        {
            // The SELECT has no LIMIT and ends with its own semicolon.
            case Skriptart.Auswaehlen:
                b.Append(Auswahl(spalten, z.Zweiteilig, null)).Append(';').Append('\n');
                break;
            case Skriptart.Einfuegen:
                b.Append("INSERT INTO ").Append(z.Zweiteilig).Append('\n');
                // When no column is writable, INSERT ... DEFAULT VALUES is the only form that
                // still inserts a row.
                if (beschreibbar.Count == 0)
                {
                    b.Append("DEFAULT VALUES;").Append('\n');
                }
                else
                {
                    // Column names and placeholders use a leading comma and share one indent. The
                    // parenthesis opens on the first line and closes on the last, so with columns
                    // a and b you get "(a" then ",b)".
                    for (int i = 0; i < beschreibbar.Count; i++)
                    {
                        b.Append(i == 0 ? "           (" : "           ,")
                         .Append(PgText.Bezeichner(beschreibbar[i].Name))
                         .Append(i == beschreibbar.Count - 1 ? ")" : string.Empty).Append('\n');
                    }
                    b.Append("     VALUES").Append('\n');
                    // Each placeholder comes from Skripte.Platzhalter with the column's name and
                    // type, in the same order as the column list. The last one closes with ");".
                    for (int i = 0; i < beschreibbar.Count; i++)
                    {
                        b.Append(i == 0 ? "           (" : "           ,")
                         .Append(Skripte.Platzhalter(beschreibbar[i].Name, beschreibbar[i].Typ))
                         .Append(i == beschreibbar.Count - 1 ? ");" : string.Empty).Append('\n');
                    }
                }
                break;
            case Skriptart.Aktualisieren:
                // An UPDATE with nothing to set would be invalid, so this case throws instead of
                // writing a template.
                if (beschreibbar.Count == 0)
                {
                    throw new InvalidOperationException(
                        "Die Tabelle " + z.Zweiteilig + " hat keine Spalte, die sich ändern lässt.");
                }
                b.Append("UPDATE ").Append(z.Zweiteilig).Append('\n');
                for (int i = 0; i < beschreibbar.Count; i++)
                {
                    b.Append(i == 0 ? "   SET " : "      ,")
                     .Append(PgText.Bezeichner(beschreibbar[i].Name)).Append(" = ")
                     .Append(Skripte.Platzhalter(beschreibbar[i].Name, beschreibbar[i].Typ)).Append('\n');
                }
                // The WHERE condition is a placeholder that must be filled in before the statement
                // can run.
                b.Append(" WHERE <Suchbedingungen,,>;").Append('\n');
                break;
            // Every Skriptart besides SELECT, INSERT and UPDATE ends up here and gets the DELETE
            // template.
            default:
                b.Append("DELETE FROM ").Append(z.Zweiteilig).Append('\n')
                 .Append("      WHERE <Suchbedingungen,,>;").Append('\n');
                break;
        }
    }

    /// <summary>
    /// Die <c>SELECT</c>-Anweisung über die Spalten, mit <c>LIMIT</c>, wenn
    /// <paramref name="zeilen"/> gegeben ist.
    /// </summary>
    internal static string Auswahl(IReadOnlyList<Spalte> spalten, string tabelle, int? zeilen)
    {
        var a = new StringBuilder(128);
        a.Append("SELECT ");
        // Without columns the SELECT list is "*". The loop below then does not run.
        if (spalten.Count == 0)
        {
            a.Append('*');
        }
        for (int i = 0; i < spalten.Count; i++)
        {
            // Leading commas: the first name comes right after SELECT and each further one starts
            // a new line. Columns a and b of table t with zeilen 10 give "SELECT a", ",b", "FROM
            // t" and "LIMIT 10".
            if (i > 0) a.Append('\n').Append("      ,");
            a.Append(PgText.Bezeichner(spalten[i].Name));
        }
        a.Append('\n').Append("  FROM ").Append(tabelle);
        // No row count means no LIMIT, which is how VorlageAsync calls this method.
        if (zeilen is int n)
        {
            // The statement has no semicolon, so the caller decides how to end it.
            a.Append('\n').Append(" LIMIT ").Append(Skripte.Z(n));
        }
        return a.ToString();
    }

    /// <summary>Die Abfrage der ersten <paramref name="zeilen"/> Zeilen des Knotens.</summary>
    internal static ValueTask<string> ErsteZeilenAsync(Sitzungskontext kontext, Knoten knoten,
        int zeilen, CancellationToken ct)
    {
        // The target, including the database name, is taken from the tree node.
        var z = Skripte.Ziel.Von(knoten);
        // The database name and a callback go to Datenbankzugang.MitAsync. It supplies the
        // connection and token that the callback uses to read the columns and build a SELECT
        // limited to the given row count.
        return Datenbankzugang.MitAsync<string>(kontext, z.Db,
            async (v, c) => Auswahl(await SpaltenAsync(v, z, c).ConfigureAwait(false), z.Zweiteilig, zeilen),
            ct);
    }

    // Die Serientypen zu den Ganzzahltypen.
    private static readonly Dictionary<string, string> SerialTypen = new(StringComparer.Ordinal)
    {
        ["smallint"] = "smallserial",
        ["integer"] = "serial",
        ["bigint"] = "bigserial",
    };

    /// <summary>Eine Spalte, wie der Katalog sie beschreibt.</summary>
    internal sealed record Spalte(string Name, string Typ, bool NichtNull,
        string Identitaet, string Berechnet, string? Vorgabe, string? Kommentar,
        long Nummer, string? Basistyp, string? Sortierung,
        string? EigeneSequenz, bool Lokal = true);

    /// <summary>Die Werte einer Folge.</summary>
    internal sealed record Sequenzwerte(string Name, string? Typ, long Start, long Schritt,
        long Min, long Max, long Vorrat, bool Kreis, string? Schema = null);
}
