/*
 * Writes CREATE scripts for sequences, user-defined types and schemas from the PostgreSQL catalog.
 * Schema and object name are passed as query parameters `$1` and `$2`, never spliced into the SQL
 * text. Each writer appends to the caller's StringBuilder in a fixed order: a header from
 * Skripte.Kopf, then the CREATE statement, then owner and comment statements from Skripte.Besitzer
 * and Skripte.Kommentar. A vanished object raises InvalidOperationException. A type kind other
 * than enum, composite, domain or range raises NotSupportedException. TyptypAsync answers only the
 * kind of a type, so the drop path can choose between DROP DOMAIN and DROP TYPE without building a
 * script.
 */
using System.Data.Common;
using System.Text;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

internal static partial class SkripteObjekte
{
    // ---------------------------------------------------------------------
    // Sequenzen, Typen und Schemata
    // ---------------------------------------------------------------------

    /// <summary>
    /// Die Sequenz: der Typ und das Verhalten aus <c>pg_sequence</c>, dazu Besitzer und Kommentar.
    /// </summary>
    private static async ValueTask SequenzAsync(StringBuilder b, DbConnection v, Skripte.Ziel z, TimeProvider zeit, CancellationToken ct)
    {
        // The inner subquery resolves the oid by schema and name, and the outer `relkind = 'S'`
        // filter makes any non-sequence relation yield no row. Columns 0 to 7 carry the sequence
        // values read by SkripteTabelle.Werte, column 8 is the owner and column 9 is the comment.
        List<object?[]> zeilen = await Skripte.LiesAsync(
                v,
                "SELECT c.relname, pg_catalog.format_type(q.seqtypid, NULL), q.seqstart, q.seqincrement, "
                + "q.seqmin, q.seqmax, q.seqcache, q.seqcycle, pg_catalog.pg_get_userbyid(c.relowner), "
                + "pg_catalog.obj_description(c.oid, 'pg_class') "
                + "FROM pg_catalog.pg_class AS c JOIN pg_catalog.pg_sequence AS q ON q.seqrelid = c.oid "
                + "WHERE c.oid = ("
                + "SELECT c.oid FROM pg_catalog.pg_class AS c "
                + "JOIN pg_catalog.pg_namespace AS n ON n.oid = c.relnamespace "
                + "WHERE n.nspname = $1 AND c.relname = $2 LIMIT 1) AND c.relkind = 'S'",
                [z.S, z.N],
                ct)
            .ConfigureAwait(false);
        // Both an empty result and a row from which SkripteTabelle.Werte gets no values count as a
        // vanished sequence.
        if (zeilen.Count == 0 || SkripteTabelle.Werte(zeilen[0], 0, null) is not { } werte)
            throw new InvalidOperationException(
                "Die Sequenz " + z.Zweiteilig + " gibt es nicht (mehr).");

        Skripte.Kopf(b, "Sequence", z.Zweiteilig, zeit);
        b.Append("CREATE SEQUENCE ").Append(z.Zweiteilig).Append('\n');
        // The AS clause is written only when the values carry a type, and Skripte.Wort checks that
        // type as one word under the given label.
        if (werte.Typ is { } typ)
            b.Append("    AS ").Append(Skripte.Wort(typ, "Der Typ der Sequenz")).Append('\n');
        // SkripteTabelle.Optionen renders the start, increment, bounds, cache and cycle settings
        // on one indented line, and the `;` here ends the CREATE statement before the owner and
        // comment follow.
        b.Append("    ").Append(SkripteTabelle.Optionen(werte, true)).Append(';').Append('\n');
        // The owner is read with a 512-character limit, while the comment in column 9 is read
        // without one.
        Skripte.Besitzer(b, "SEQUENCE", z.Zweiteilig, Skripte.Text(zeilen[0][8], 512));
        Skripte.Kommentar(b, "SEQUENCE", z.Zweiteilig, Skripte.Text(zeilen[0][9]));
    }

    /// <summary>Die Art eines Typs im Katalog (<c>typtype</c>); fehlt der Typ, null.</summary>
    private static async ValueTask<string?> TyptypAsync(DbConnection v, Skripte.Ziel z, CancellationToken ct)
    {
        // Only typtype is fetched here, and because of LIMIT 1 the result is at most one row.
        List<object?[]> zeilen = await Skripte.LiesAsync(
                v,
                "SELECT t.typtype FROM pg_catalog.pg_type AS t "
                + "JOIN pg_catalog.pg_namespace AS n ON n.oid = t.typnamespace "
                + "WHERE n.nspname = $1 AND t.typname = $2 LIMIT 1",
                [z.S, z.N],
                ct)
            .ConfigureAwait(false);
        // With no row the result is null, so the drop path treats a vanished type as a plain TYPE.
        return zeilen.Count == 0 ? null : Skripte.Text(zeilen[0][0], 8)?.Trim();
    }

    /// <summary>Ein anwenderdefinierter Typ: Aufzählung, zusammengesetzt, Domäne oder Bereich.</summary>
    private static async ValueTask TypAsync(StringBuilder b, DbConnection v, Skripte.Ziel z, TimeProvider zeit, CancellationToken ct)
    {
        // Columns: 0 typtype, 1 the base type formatted with its typmod (used only for domains), 2
        // typnotnull, 3 typdefault, 4 owner, 5 comment.
        List<object?[]> zeilen = await Skripte.LiesAsync(
                v,
                "SELECT t.typtype, pg_catalog.format_type(t.typbasetype, t.typtypmod), t.typnotnull, t.typdefault, "
                + "pg_catalog.pg_get_userbyid(t.typowner), pg_catalog.obj_description(t.oid, 'pg_type') "
                + "FROM pg_catalog.pg_type AS t JOIN pg_catalog.pg_namespace AS n ON n.oid = t.typnamespace "
                + "WHERE n.nspname = $1 AND t.typname = $2 LIMIT 1",
                [z.S, z.N],
                ct)
            .ConfigureAwait(false);
        if (zeilen.Count == 0)
            throw new InvalidOperationException("Den Typ " + z.Zweiteilig + " gibt es nicht (mehr).");

        // typtype is a single character, and the value is trimmed before every comparison below.
        string? art = Skripte.Text(zeilen[0][0], 8)?.Trim();
        // The keyword chosen here is reused for the owner and comment statements after the switch,
        // so a domain gets ALTER DOMAIN and COMMENT ON DOMAIN.
        string wort = art == "d" ? "DOMAIN" : "TYPE";
        Skripte.Kopf(b, art == "d" ? "Domain" : "Type", z.Zweiteilig, zeit);

        switch (art)
        {
            // For an enum, the labels are read in enumsortorder so the script recreates them in
            // the same order. Each label becomes a literal through PgText.Literal, and a null
            // label becomes an empty literal.
            case "e":
            {
                List<object?[]> werte = await Skripte.LiesAsync(
                        v,
                        "SELECT e.enumlabel FROM pg_catalog.pg_enum AS e "
                        + "WHERE e.enumtypid = ("
                        + "SELECT t.oid FROM pg_catalog.pg_type AS t "
                        + "JOIN pg_catalog.pg_namespace AS n ON n.oid = t.typnamespace "
                        + "WHERE n.nspname = $1 AND t.typname = $2 LIMIT 1) ORDER BY e.enumsortorder",
                        [z.S, z.N],
                        ct)
                    .ConfigureAwait(false);
                b.Append("CREATE TYPE ").Append(z.Zweiteilig).Append(" AS ENUM (");
                // The first label has no separator before it, so two labels give `('a', 'b')` with
                // exactly one comma.
                for (int i = 0; i < werte.Count; i++)
                    b.Append(i == 0 ? string.Empty : ", ").Append(PgText.Literal(Skripte.Text(werte[i][0], 512) ?? string.Empty));
                b.Append(");").Append('\n');
                break;
            }
            case "c":
            {
                // For a composite type, the fields come from the attributes of its typrelid. The
                // filter `attnum > 0` leaves out system columns, dropped attributes are skipped,
                // and attnum keeps the declared field order.
                List<object?[]> felder = await Skripte.LiesAsync(
                        v,
                        "SELECT a.attname, pg_catalog.format_type(a.atttypid, a.atttypmod) "
                        + "FROM pg_catalog.pg_attribute AS a "
                        + "WHERE a.attrelid = ("
                        + "SELECT t.typrelid FROM pg_catalog.pg_type AS t "
                        + "JOIN pg_catalog.pg_namespace AS n ON n.oid = t.typnamespace "
                        + "WHERE n.nspname = $1 AND t.typname = $2 LIMIT 1) AND a.attnum > 0 AND NOT a.attisdropped "
                        + "ORDER BY a.attnum",
                        [z.S, z.N],
                        ct)
                    .ConfigureAwait(false);
                b.Append("CREATE TYPE ").Append(z.Zweiteilig).Append(" AS (").Append('\n');
                // Each field is written as the quoted name (`?` if null) plus its type checked by
                // Skripte.Sicher (`text` if null), with a comma after every field except the last.
                // With no fields the result is `AS (` followed directly by `);`.
                for (int i = 0; i < felder.Count; i++)
                    b.Append("    ")
                        .Append(PgText.Bezeichner(Skripte.Text(felder[i][0], 512) ?? "?")).Append(' ')
                        .Append(Skripte.Sicher(Skripte.Text(felder[i][1], 256) ?? "text", "Der Typ eines Felds"))
                        .Append(i < felder.Count - 1 ? "," : string.Empty).Append('\n');
                b.Append(");").Append('\n');
                break;
            }
            case "d":
            {
                // A domain without a base type in the catalog cannot be written, so the method
                // throws before anything after the header is appended.
                string grundtyp = Skripte.Text(zeilen[0][1], 256)
                    ?? throw new InvalidOperationException("Der Katalog nennt den Grundtyp der Domäne " + z.Zweiteilig + " nicht.");

                b.Append("CREATE DOMAIN ").Append(z.Zweiteilig).Append(" AS ")
                    .Append(Skripte.Sicher(grundtyp, "Der Grundtyp der Domäne"));
                // A DEFAULT clause is added only for a non-empty typdefault, and it passes through
                // Skripte.Sicher like every other catalog expression.
                if (Skripte.Text(zeilen[0][3]) is { Length: > 0 } vorgabe)
                    b.Append(" DEFAULT ").Append(Skripte.Sicher(vorgabe, "Die Vorgabe der Domäne"));
                // typnotnull: die Domäne verbietet NULL.
                if (Skripte.Ja(zeilen[0][2]))
                    b.Append(" NOT NULL");
                // The CREATE DOMAIN statement is closed first. Its check constraints (`contype
                // 'c'`) then follow as separate ALTER DOMAIN statements, sorted by constraint name
                // so the output is stable.
                b.Append(';').Append('\n');
                List<object?[]> regeln = await Skripte.LiesAsync(
                        v,
                        "SELECT k.conname, pg_catalog.pg_get_constraintdef(k.oid) "
                        + "FROM pg_catalog.pg_constraint AS k WHERE k.contypid = ("
                        + "SELECT t.oid FROM pg_catalog.pg_type AS t "
                        + "JOIN pg_catalog.pg_namespace AS n ON n.oid = t.typnamespace "
                        + "WHERE n.nspname = $1 AND t.typname = $2 LIMIT 1) AND k.contype = 'c' ORDER BY k.conname",
                        [z.S, z.N],
                        ct)
                    .ConfigureAwait(false);
                // A constraint row with a null name or null definition is skipped silently.
                foreach (object?[] regel in regeln)
                    if (Skripte.Text(regel[0], 512) is { } name && Skripte.Text(regel[1]) is { } def)
                        b.Append("ALTER DOMAIN ").Append(z.Zweiteilig).Append(" ADD CONSTRAINT ")
                            .Append(PgText.Bezeichner(name)).Append(' ')
                            .Append(Skripte.Sicher(def, "Die Regel der Domäne")).Append(';').Append('\n');
                break;
            }
            case "r":
            {
                // For a range type, only the subtype is read from pg_range and formatted without a
                // typmod.
                List<object?[]> bereich = await Skripte.LiesAsync(
                        v,
                        "SELECT pg_catalog.format_type(g.rngsubtype, NULL) FROM pg_catalog.pg_range AS g "
                        + "WHERE g.rngtypid = ("
                        + "SELECT t.oid FROM pg_catalog.pg_type AS t "
                        + "JOIN pg_catalog.pg_namespace AS n ON n.oid = t.typnamespace "
                        + "WHERE n.nspname = $1 AND t.typname = $2 LIMIT 1)",
                        [z.S, z.N],
                        ct)
                    .ConfigureAwait(false);
                // Both a missing pg_range row and a null subtype raise the same error.
                string untertyp = bereich.Count > 0 && Skripte.Text(bereich[0][0], 256) is { } gefunden
                    ? gefunden
                    : throw new InvalidOperationException("Der Katalog nennt den Untertyp des Bereichs " + z.Zweiteilig + " nicht.");
                b.Append("CREATE TYPE ").Append(z.Zweiteilig).Append(" AS RANGE (SUBTYPE = ")
                    .Append(Skripte.Sicher(untertyp, "Der Untertyp")).Append(");").Append('\n');
                break;
            }
            // Any other typtype value, including null, ends here. The value is passed through
            // PgText.Entschaerfe before it enters the message.
            default:
                throw new NotSupportedException(
                    $"Den Typ {z.Zweiteilig} (typtype {PgText.Entschaerfe(art ?? "?")}) kann das Plugin nicht als Skript schreiben.");
        }

        // The owner and comment use column 4 and column 5 of the first query, whichever branch
        // ran.
        Skripte.Besitzer(b, wort, z.Zweiteilig, Skripte.Text(zeilen[0][4], 512));
        Skripte.Kommentar(b, wort, z.Zweiteilig, Skripte.Text(zeilen[0][5]));
    }

    /// <summary>Das Schema mit Besitzer und Kommentar.</summary>
    private static async ValueTask SchemaAsync(StringBuilder b, DbConnection v, Skripte.Ziel z, TimeProvider zeit, CancellationToken ct)
    {
        // A schema is found by its name alone, so only `$1` is bound.
        List<object?[]> zeilen = await Skripte.LiesAsync(
                v,
                "SELECT pg_catalog.pg_get_userbyid(n.nspowner), pg_catalog.obj_description(n.oid, 'pg_namespace') "
                + "FROM pg_catalog.pg_namespace AS n WHERE n.nspname = $1 LIMIT 1",
                [z.S],
                ct)
            .ConfigureAwait(false);
        if (zeilen.Count == 0)
            throw new InvalidOperationException(
                "Das Schema " + PgText.Bezeichner(z.S) + " gibt es nicht (mehr).");

        // The quoted schema name is built once and shared by the header, the CREATE statement, the
        // owner and the comment.
        string schema = PgText.Bezeichner(z.S);
        Skripte.Kopf(b, "Schema", schema, zeit);
        b.Append("CREATE SCHEMA ").Append(schema).Append(';').Append('\n');
        Skripte.Besitzer(b, "SCHEMA", schema, Skripte.Text(zeilen[0][0], 512));
        Skripte.Kommentar(b, "SCHEMA", schema, Skripte.Text(zeilen[0][1]));
    }
}
