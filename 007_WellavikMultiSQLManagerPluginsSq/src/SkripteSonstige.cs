/*
 * Writes T-SQL DROP and CREATE scripts for SQL Server objects into a caller's StringBuilder, each
 * starting with a header from Skripte.Kopf and ending in a GO batch separator. LoeschenAsync and
 * ErstellenAsync are the two entry points: each switches on the Knotenart, reads catalog views
 * such as sys.indexes, sys.database_principals or sys.databases over the session's connection, and
 * appends text built from the returned rows. Catalog columns that depend on the server's major
 * version are swapped for NULL constants on older servers, so column positions stay fixed. Objects
 * that cannot be scripted get a HINWEIS comment instead of a CREATE, while fixed roles and objects
 * not found raise exceptions. Database scripts compare each setting with the model database and
 * emit ALTER DATABASE only where the two differ.
 */
using System.Data;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Löschskripte sowie <c>CREATE…</c>-Skripte der übrigen SQL-Server-Knoten: Indizes, Sequenzen,
/// Synonyme, benutzerdefinierte Typen, Datenbanken, Schemata, Benutzer, Rollen und
/// Anmeldungen.
/// </summary>
internal static class SkripteSonstige
{
    /// <summary>Die Skriptkopf-Bezeichnung und das Schlüsselwort für <c>DROP</c>.</summary>
    private static (string Kopf, string Schluessel) Art(Knotenart art) => art switch
    {
        Knotenart.Tabelle => ("Table", "TABLE"),
        Knotenart.Sicht => ("View", "VIEW"),
        Knotenart.Prozedur => ("StoredProcedure", "PROCEDURE"),
        Knotenart.Funktion => ("UserDefinedFunction", "FUNCTION"),
        Knotenart.Trigger => ("Trigger", "TRIGGER"),
        Knotenart.Sequenz => ("Sequence", "SEQUENCE"),
        Knotenart.Synonym => ("Synonym", "SYNONYM"),
        Knotenart.Typ => ("UserDefinedType", "TYPE"),
        Knotenart.Schema => ("Schema", "SCHEMA"),
        Knotenart.Benutzer => ("User", "USER"),
        Knotenart.Rolle => ("DatabaseRole", "ROLE"),
        Knotenart.Datenbank => ("Database", "DATABASE"),
        Knotenart.Anmeldung => ("Login", "LOGIN"),
        Knotenart.Serverrolle => ("ServerRole", "SERVER ROLE"),
        _ => ("Index", "INDEX")
    };

    /// <summary>
    /// Appends a drop script for target z. Logins, server roles, databases, schemas, users, roles,
    /// indexes and temporal tables get their own statements and return early. Every other kind,
    /// including non-temporal tables, falls through to the generic DROP with IF EXISTS on the
    /// two-part name at the end. For server roles and database roles the fixed-role query runs
    /// before anything is appended, so a thrown exception leaves the builder unchanged.
    /// </summary>
    internal static async ValueTask LoeschenAsync(StringBuilder b, Sitzungskontext k, Knotenart art, Skripte.Ziel z, TimeProvider zeit, CancellationToken ct)
    {
        // kopf labels the script header and schluessel is the DROP keyword. Any kind without its
        // own arm in Art, Index among them, gets the default pair.
        var (kopf, schluessel) = Art(art);
        switch (art)
        {
            // Eine feste Serverrolle lässt sich nicht löschen.
            case Knotenart.Anmeldung or Knotenart.Serverrolle:
                // Only server roles are checked for the fixed flag. Logins skip this query.
                if (art == Knotenart.Serverrolle && await IstFesteServerrolleAsync(k, z.N, ct).ConfigureAwait(false))
                    throw new InvalidOperationException("Die Serverrolle " + TsqlText.Klammer(z.N) + " ist fest und lässt sich nicht löschen.");
                Skripte.Kopf(b, kopf, TsqlText.Klammer(z.N), zeit);
                // Logins and server roles are guarded by an existence test on
                // sys.server_principals. For a server role the test also requires type 'R', so a
                // login with the same name does not trigger the DROP SERVER ROLE.
                b.Append("IF  EXISTS (SELECT * FROM sys.server_principals WHERE name = ").Append(TsqlText.Literal(z.N)).Append(art == Knotenart.Serverrolle ? " AND type = 'R'" : "").Append(")\r\n")
                 .Append("DROP ").Append(schluessel).Append(' ').Append(TsqlText.Klammer(z.N)).Append("\r\n").Append("GO\r\n");
                return;
            case Knotenart.Datenbank:
                // A database is named by z.Db rather than the two-part name.
                Skripte.Kopf(b, kopf, TsqlText.Klammer(z.Db), zeit);
                b.Append("DROP DATABASE IF EXISTS ").Append(TsqlText.Klammer(z.Db)).Append("\r\n").Append("GO\r\n");
                return;
            case Knotenart.Schema:
                // A schema is named by z.S alone.
                Skripte.Kopf(b, kopf, TsqlText.Klammer(z.S), zeit);
                b.Append("DROP SCHEMA IF EXISTS ").Append(TsqlText.Klammer(z.S)).Append("\r\n").Append("GO\r\n");
                return;
            case Knotenart.Benutzer:
                // A user is named by z.N and dropped in the database the script runs in.
                Skripte.Kopf(b, kopf, TsqlText.Klammer(z.N), zeit);
                b.Append("DROP USER IF EXISTS ").Append(TsqlText.Klammer(z.N)).Append("\r\n").Append("GO\r\n");
                return;
            case Knotenart.Rolle:
                // Checks the role in z.Db, counting application roles as well. A fixed role throws
                // here, before the header is written.
                if (await IstFesteDatenbankrolleAsync(k, z, ct).ConfigureAwait(false))
                    throw new InvalidOperationException("Die Datenbankrolle " + TsqlText.Klammer(z.N) + " ist fest und lässt sich nicht löschen.");
                Skripte.Kopf(b, kopf, TsqlText.Klammer(z.N), zeit);
                b.Append("DROP ROLE IF EXISTS ").Append(TsqlText.Klammer(z.N)).Append("\r\n").Append("GO\r\n");
                return;
            // Ein Primärschlüssel oder ein UNIQUE-Constraint lässt sich nicht mit
            // DROP INDEX löschen.
            case Knotenart.Index:
                // The owning table comes from z.Eltern. A null parent becomes an empty table name
                // part.
                var tabelle = TsqlText.Zweiteilig(z.S, z.Eltern ?? string.Empty);
                Skripte.Kopf(b, kopf, TsqlText.Klammer(z.N) + " ON " + tabelle, zeit);
                // Reads is_primary_key and is_unique_constraint, which decide between ALTER TABLE
                // DROP CONSTRAINT and DROP INDEX.
                var kopfzeilen = await Skripte.LiesAsync(k.Verbindung, z.Db, IndexKopfAbfrage(z), ct, Skripte.MaxText).ConfigureAwait(false);
                // When no row comes back, the index is treated as a plain index and DROP INDEX IF
                // EXISTS is still written.
                if (kopfzeilen.Count > 0 && (Skripte.Ja(kopfzeilen[0][0]) || Skripte.Ja(kopfzeilen[0][1])))
                    b.Append("ALTER TABLE ").Append(tabelle).Append(" DROP CONSTRAINT IF EXISTS ").Append(TsqlText.Klammer(z.N)).Append("\r\n").Append("GO\r\n");
                else
                    b.Append("DROP INDEX IF EXISTS ").Append(TsqlText.Klammer(z.N)).Append(" ON ").Append(tabelle).Append("\r\n").Append("GO\r\n");
                return;
            // Eine systemversionierte Tabelle: erst die Versionierung aus, dann Tabelle
            // und Historientabelle löschen.
            case Knotenart.Tabelle:
                // Temporal metadata is only read on major version 13 or later. Older servers, and
                // tables without a known history table, use the generic DROP TABLE below.
                if (k.Faehigkeiten.Server.Hauptfassung >= 13)
                {
                    SkripteTabelle.TemporalInfo? vt = await SkripteTabelle.TemporalAsync(k, z, ct).ConfigureAwait(false);
                    string? historie;
                    // historie is assigned inside the condition, so the branch runs only when
                    // temporal info exists and names a history table.
                    if (vt is not null && (historie = vt.Historie) is not null)
                    {
                        // temporal_type = 2 marks a system-versioned table. Without BEGIN/END,
                        // this IF governs only the ALTER TABLE that follows it. The two DROP TABLE
                        // statements sit in their own batches and run regardless.
                        string treffer = "IF EXISTS (SELECT 1 FROM sys.tables WHERE object_id = OBJECT_ID(" + TsqlText.Literal(z.Zweiteilig) + ") AND temporal_type = 2)";
                        Skripte.Kopf(b, kopf, z.Zweiteilig, zeit);
                        // Versioning has to be switched off first, because SQL Server will not
                        // drop a system-versioned table or its history table while versioning is
                        // on.
                        b.Append(treffer).Append("\r\n")
                         .Append("ALTER TABLE ").Append(z.Zweiteilig).Append(" SET (SYSTEM_VERSIONING = OFF)").Append("\r\n").Append("GO\r\n")
                         .Append("DROP TABLE IF EXISTS ").Append(z.Zweiteilig).Append("\r\n").Append("GO\r\n")
                         .Append("DROP TABLE IF EXISTS ").Append(TsqlText.Zweiteilig(vt.HistorieSchema, historie)).Append("\r\n").Append("GO\r\n");
                        return;
                    }
                }
                // Non-temporal tables leave the switch and use the generic DROP below.
                break;
        }
        // Every kind not returned above ends here, for example views, procedures, functions,
        // triggers, sequences, synonyms and types. It writes DROP, the keyword from Art, IF EXISTS
        // and z.Zweiteilig.
        Skripte.Kopf(b, kopf, z.Zweiteilig, zeit);
        b.Append("DROP ").Append(schluessel).Append(" IF EXISTS ").Append(z.Zweiteilig).Append("\r\n").Append("GO\r\n");
    }

    /// <summary>Ob die Serverrolle fest ist (<c>is_fixed_role</c>).</summary>
    private static async ValueTask<bool> IstFesteServerrolleAsync(Sitzungskontext k, string name, CancellationToken ct)
    {
        // Asks the server-level catalog. A role that is not found gives no rows, so the result is
        // false.
        var zeilen = await Skripte.LiesServerAsync(k.Verbindung, "SELECT r.is_fixed_role FROM sys.server_principals AS r WHERE r.type = 'R' AND r.name = " + TsqlText.Literal(name), ct, Skripte.MaxText).ConfigureAwait(false);
        return zeilen.Count > 0 && Skripte.Ja(zeilen[0][0]);
    }

    /// <summary>
    /// True only when a principal of type R or A with that name exists in z.Db and its
    /// is_fixed_role value counts as set under Skripte.Ja. The catalog view is prefixed with the
    /// database name, so it reads that database's principals.
    /// </summary>
    private static async ValueTask<bool> IstFesteDatenbankrolleAsync(Sitzungskontext k, Skripte.Ziel z, CancellationToken ct)
    {
        var zeilen = await Skripte.LiesAsync(k.Verbindung, z.Db, "SELECT r.is_fixed_role FROM " + TsqlText.Klammer(z.Db) + ".sys.database_principals AS r WHERE r.type IN ('R', 'A') AND r.name = " + TsqlText.Literal(z.N), ct, Skripte.MaxText).ConfigureAwait(false);
        return zeilen.Count > 0 && Skripte.Ja(zeilen[0][0]);
    }

    /// <summary>
    /// Dispatches creation to one builder per kind. Tables, views, procedures, functions and
    /// triggers have no arm here and throw NotSupportedException.
    /// </summary>
    internal static ValueTask ErstellenAsync(StringBuilder b, Sitzungskontext k, Knotenart art, Skripte.Ziel z, TimeProvider zeit, CancellationToken ct) => art switch
    {
        Knotenart.Datenbank => DatenbankAsync(b, k, z, zeit, ct),
        Knotenart.Index => IndexAsync(b, k, z, zeit, ct),
        Knotenart.Sequenz => SequenzAsync(b, k, z, zeit, ct),
        Knotenart.Synonym => SynonymAsync(b, k, z, zeit, ct),
        Knotenart.Typ => TypAsync(b, k, z, zeit, ct),
        Knotenart.Schema => SchemaAsync(b, k, z, zeit, ct),
        Knotenart.Benutzer => BenutzerAsync(b, k, z, zeit, ct),
        Knotenart.Rolle => RolleAsync(b, k, z, zeit, ct),
        Knotenart.Anmeldung => AnmeldungAsync(b, k, z, zeit, ct),
        Knotenart.Serverrolle => ServerrolleAsync(b, k, z, zeit, ct),
        _ => throw new NotSupportedException($"Für {art} gibt es kein Erstellen-Skript.")
    };

    /// <summary>
    /// Builds, but does not throw, the exception used when a catalog query returns no row. The
    /// callers throw it themselves.
    /// </summary>
    private static InvalidOperationException NichtGefunden(string was) => new(was + " wurde nicht gefunden.");

    // --- Indizes ---------------------------------------------------------------------

    /// <summary>Ob der Index ein Primärschlüssel oder ein UNIQUE-Constraint ist.</summary>
    private static string IndexKopfAbfrage(Skripte.Ziel z)
    {
        // Both catalog views are qualified with the database name. Skripte.ObjektAuswahl supplies
        // the schema and table selection, and its text is followed directly by AND and the index
        // name filter.
        var db = TsqlText.Klammer(z.Db);
        return "SELECT i.is_primary_key, i.is_unique_constraint FROM " + db + ".sys.indexes AS i JOIN " + db + ".sys.objects AS o ON o.object_id = i.object_id "
               + Skripte.ObjektAuswahl(z.Db, z.S, z.Eltern ?? string.Empty) + " AND i.name = " + TsqlText.Literal(z.N);
    }

    /// <param name="sequenziell">
    /// Die Spalte <c>optimize_for_sequential_key</c> gibt es erst ab SQL Server 2019; ohne sie
    /// steht eine NULL-Konstante in der Zeile.
    /// </param>
    private static string IndexAbfrage(Skripte.Ziel z, bool sequenziell, bool filter)
    {
        // Returns one row per index column, joined with the index-wide attributes, so every row
        // repeats the index settings and only the column fields vary. IndexAsync reads these
        // fields by position: 0 type, 1 to 3 unique, primary key and unique constraint, 4 to 9 the
        // option flags and fill factor, 10 and 11 data space name and type, 12 filter, 13
        // sequential key, 14 to 16 column name, descending and included.
        var db = TsqlText.Klammer(z.Db);
        return "SELECT i.type, i.is_unique, i.is_primary_key, i.is_unique_constraint, i.is_padded, i.ignore_dup_key, i.allow_row_locks, i.allow_page_locks, i.fill_factor, st.no_recompute, ds.name, ds.type, "
               // filter_definition gibt es erst ab SQL Server 2008.
               + (filter ? "i.filter_definition" : "CAST(NULL AS nvarchar(max))") + ", "
               + (sequenziell ? "i.optimize_for_sequential_key" : "CAST(NULL AS bit)") + ", c.name, ic.is_descending_key, ic.is_included_column "
               + "FROM " + db + ".sys.indexes AS i "
               + "JOIN " + db + ".sys.objects AS o ON o.object_id = i.object_id "
               + "JOIN " + db + ".sys.index_columns AS ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id "
               + "JOIN " + db + ".sys.columns AS c ON c.object_id = ic.object_id AND c.column_id = ic.column_id "
               + "LEFT JOIN " + db + ".sys.data_spaces AS ds ON ds.data_space_id = i.data_space_id "
               + "LEFT JOIN " + db + ".sys.stats AS st ON st.object_id = i.object_id AND st.stats_id = i.index_id "
               + Skripte.ObjektAuswahl(z.Db, z.S, z.Eltern ?? string.Empty) + " AND i.name = " + TsqlText.Literal(z.N) + " "
               // Die Schlüsselspalten kommen in Reihenfolge, die mit INCLUDE zuletzt.
               + "ORDER BY CASE WHEN ic.is_included_column = 1 THEN 1 ELSE 0 END, ic.key_ordinal, ic.index_column_id";
    }

    /// <summary>
    /// Ein Index als <c>CREATE INDEX</c>; ein Primärschlüssel oder UNIQUE-Constraint als
    /// <c>ALTER TABLE … ADD CONSTRAINT</c>.
    /// </summary>
    private static async ValueTask IndexAsync(StringBuilder b, Sitzungskontext k, Skripte.Ziel z, TimeProvider zeit, CancellationToken ct)
    {
        var faehigkeiten = k.Faehigkeiten;
        // The sequential-key column is read only from major version 15 and the filter definition
        // only from major version 10. Otherwise NULL constants take their places.
        var zeilen = await Skripte.LiesAsync(k.Verbindung, z.Db, IndexAbfrage(z, faehigkeiten.Server.Hauptfassung >= 15, faehigkeiten.Server.Hauptfassung >= 10), ct, Skripte.MaxText).ConfigureAwait(false);
        // An index without entries in sys.index_columns also yields no rows, because of the inner
        // join, and is reported as not found.
        if (zeilen.Count == 0)
            throw NichtGefunden("Der Index " + TsqlText.Klammer(z.N) + " auf " + TsqlText.Zweiteilig(z.S, z.Eltern ?? string.Empty));
        var tabelle = TsqlText.Zweiteilig(z.S, z.Eltern ?? string.Empty);
        // The first row stands for the whole index, since every row repeats the index-level
        // columns.
        var r = zeilen[0];
        Skripte.Kopf(b, "Index", TsqlText.Klammer(z.N) + " ON " + tabelle, zeit);
        // Compression info is looked up for the whole table and then picked by index name.
        // GetValueOrDefault gives null when this index has no entry.
        var komprimierung = (await SkripteTabelle.KomprimierungAsync(k, z.Db, z.S, z.Eltern ?? string.Empty, ct).ConfigureAwait(false)).GetValueOrDefault(z.N);
        // Data space type PS marks a partitioned index. Only a notice is written here, and later
        // such an index gets no ON storage clause.
        if (Skripte.Text(r[11], 8)?.Trim() == "PS")
            SkripteTabelle.HinweisPartitioniert(b, "Der Index");
        if (komprimierung is not null && komprimierung.Gemischt)
            SkripteTabelle.HinweisGemischt(b, "Der Index");
        // Only types 1 (clustered) and 2 (nonclustered) are scripted. Any other type, or a null
        // type, gets a notice with the number (or ? when null) and no CREATE.
        var indextyp = Skripte.Zahl(r[0]);
        if (indextyp is not (1L or 2L))
        {
            b.Append("/* HINWEIS: Dieser Indextyp (").Append(indextyp?.ToString(CultureInfo.InvariantCulture) ?? "?")
             .Append(") wird nicht unterstützt; es gibt kein CREATE-Skript. */\r\n");
            return;
        }
        // Splits the rows into key columns, each with its sort direction, and INCLUDE columns. The
        // query's ORDER BY already puts keys in key order and included columns last. Rows with a
        // null or empty column name are skipped.
        var spalten = new List<(string Name, bool Absteigend)>();
        var einbezogen = new List<string>();
        foreach (var zeile in zeilen)
        {
            var spaltenname = Skripte.Text(zeile[14], 512);
            if (spaltenname is null || spaltenname.Length == 0)
                continue;
            if (Skripte.Ja(zeile[16]))
                einbezogen.Add(spaltenname);
            else
                spalten.Add((spaltenname, Skripte.Ja(zeile[15])));
        }
        // Positions follow IndexAbfrage: 4 is is_padded, 9 is the statistics no_recompute flag,
        // and 5 is ignore_dup_key. no_recompute comes from a LEFT JOIN and may be null.
        var padding = Skripte.Ja(r[4]);
        var sortiert = Skripte.Ja(r[9]);
        var iptx = Skripte.Ja(r[5]);
        // Fehlt der Wert, gelten Zeilen- und Seitensperren als erlaubt.
        var zeilensperren = r[6] is null || Skripte.Ja(r[6]);
        var seitensperren = r[7] is null || Skripte.Ja(r[7]);
        // A null fill factor becomes 0.
        var fuellgrad = Skripte.Zahl(r[8]) ?? 0L;
        // Kept as a three-way value: null when the column held no value, as with the NULL constant
        // read on older servers, otherwise the flag.
        bool? sequenziell = r[13] is null ? null : Skripte.Ja(r[13]);
        // komprimierung?.Verfahren passes null when no compression entry was found for this index.
        var optionen = new SkripteTabelle.Indexoptionen(padding, sortiert, iptx, zeilensperren, seitensperren, fuellgrad, sequenziell, komprimierung?.Verfahren);
        // Nur eine Dateigruppe (FG) wird als Speicherort geschrieben, kein Partitionsschema (PS).
        var speicherort = Skripte.Text(r[11], 8)?.Trim() == "FG" ? Skripte.Text(r[10], 512) : null;
        // Primary keys and unique constraints are handed to SkripteTabelle.SchluesselAnfuegen as a
        // constraint instead of CREATE INDEX. r[2] tells it whether the constraint is a primary
        // key, and type 1 marks it as clustered.
        if (Skripte.Ja(r[2]) || Skripte.Ja(r[3]))
        {
            SkripteTabelle.SchluesselAnfuegen(b, tabelle, z.N, Skripte.Ja(r[2]), Skripte.Zahl(r[0]) == 1L, spalten, optionen, speicherort);
            return;
        }
        // Example: a unique nonclustered index yields CREATE UNIQUE NONCLUSTERED INDEX, the index
        // name, ON, the table and an opening parenthesis on its own line.
        b.Append("CREATE ").Append(Skripte.Ja(r[1]) ? "UNIQUE " : "").Append(Skripte.Zahl(r[0]) == 1L ? "CLUSTERED" : "NONCLUSTERED").Append(" INDEX ")
         .Append(TsqlText.Klammer(z.N)).Append(" ON ").Append(tabelle).Append("\r\n").Append('(').Append("\r\n");
        // Each key column goes on its own tab-indented line with ASC or DESC. A comma follows
        // every column but the last, so two columns put a comma only after the first.
        for (var x = 0; x < spalten.Count; x++)
            b.Append('\t').Append(TsqlText.Klammer(spalten[x].Name)).Append(spalten[x].Absteigend ? " DESC" : " ASC").Append(x < spalten.Count - 1 ? "," : "").Append("\r\n");
        b.Append(')');
        if (einbezogen.Count > 0)
            b.Append("\r\n").Append("INCLUDE(").Append(string.Join(", ", einbezogen.ConvertAll(TsqlText.Klammer))).Append(')');
        // The filter text is written only when it is a non-empty string no longer than
        // Skripte.MaxText.
        if (r[12] is string filter && filter.Length is > 0 and <= Skripte.MaxText)
            b.Append("\r\n").Append("WHERE ").Append(filter);
        // A line break precedes WITH when an INCLUDE list was written or r[12] is non-null. The
        // options text is built with true and the index's unique flag.
        b.Append(einbezogen.Count > 0 || r[12] is not null ? "\r\n" : "").Append("WITH (").Append(optionen.Text(true, Skripte.Ja(r[1]))).Append(')');
        // Only a filegroup is named in ON. Partitioned indexes and other data spaces get no
        // storage clause.
        if (speicherort is not null)
            b.Append(" ON ").Append(TsqlText.Klammer(speicherort));
        b.Append("\r\n").Append("GO\r\n");
    }

    // --- Sequenz / Synonym -----------------------------------------------------------

    /// <summary>
    /// Start-, Schritt-, Mindest- und Höchstwert kommen als Text und werden als Zahlen geprüft.
    /// </summary>
    private static async ValueTask SequenzAsync(StringBuilder b, Sitzungskontext k, Skripte.Ziel z, TimeProvider zeit, CancellationToken ct)
    {
        var db = TsqlText.Klammer(z.Db);
        // Reads the sequence together with its type name, the type's schema and whether the type
        // is user-defined, so Skripte.Typ can render alias types with their schema.
        var zeilen = await Skripte.LiesAsync(k.Verbindung, z.Db,
            "SELECT t.name, ts.name, t.is_user_defined, o.precision, o.scale, o.start_value, o.increment, o.minimum_value, o.maximum_value, o.is_cycling, o.is_cached, o.cache_size "
            + "FROM " + db + ".sys.sequences AS o "
            + "JOIN " + db + ".sys.types AS t ON t.user_type_id = o.user_type_id "
            + "JOIN " + db + ".sys.schemas AS ts ON ts.schema_id = t.schema_id "
            + Skripte.ObjektAuswahl(z.Db, z.S, z.N), ct, Skripte.MaxText).ConfigureAwait(false);
        if (zeilen.Count == 0)
            throw NichtGefunden("Die Sequenz " + z.Zweiteilig);
        var r = zeilen[0];
        Skripte.Kopf(b, "Sequence", z.Zweiteilig, zeit);
        // The type falls back to bigint when its name is null. Precision and scale come from the
        // sequence row.
        var typ = Skripte.Typ(Skripte.Text(r[0], 512) ?? "bigint", Skripte.Text(r[1], 512), Skripte.Ja(r[2]), null, Skripte.Zahl(r[3]), Skripte.Zahl(r[4]), null, true);
        // Start, increment, minimum and maximum are read as text of up to 40 characters and passed
        // through Skripte.Zahlentext with a label naming the value. Any of them that comes back
        // null falls back to 1.
        b.Append("CREATE SEQUENCE ").Append(z.Zweiteilig).Append(' ').Append("\r\n")
         .Append(" AS ").Append(typ).Append("\r\n")
         .Append(" START WITH ").Append(Skripte.Zahlentext(Skripte.Text(r[5], 40), "Der Startwert der Sequenz") ?? "1").Append("\r\n")
         .Append(" INCREMENT BY ").Append(Skripte.Zahlentext(Skripte.Text(r[6], 40), "Die Schrittweite der Sequenz") ?? "1").Append("\r\n")
         .Append(" MINVALUE ").Append(Skripte.Zahlentext(Skripte.Text(r[7], 40), "Der kleinste Wert der Sequenz") ?? "1").Append("\r\n")
         .Append(" MAXVALUE ").Append(Skripte.Zahlentext(Skripte.Text(r[8], 40), "Der grösste Wert der Sequenz") ?? "1").Append("\r\n")
         .Append(Skripte.Ja(r[9]) ? " CYCLE" : " NO CYCLE").Append("\r\n");
        // When is_cached is false, NO CACHE is written. Otherwise CACHE is written, followed by
        // the stored cache size if there is one; with no size the server's default cache applies.
        if (!Skripte.Ja(r[10]))
            b.Append(" NO CACHE");
        else
        {
            b.Append(" CACHE ");
            if (Skripte.Zahl(r[11]) is { } cache)
                b.Append(' ').Append(cache.ToString(CultureInfo.InvariantCulture));
        }
        b.Append("\r\n").Append("GO\r\n");
    }

    private static async ValueTask SynonymAsync(StringBuilder b, Sitzungskontext k, Skripte.Ziel z, TimeProvider zeit, CancellationToken ct)
    {
        // base_object_name is the text the synonym points to, read from sys.synonyms in z.Db.
        var zeilen = await Skripte.LiesAsync(k.Verbindung, z.Db, "SELECT o.base_object_name FROM " + TsqlText.Klammer(z.Db) + ".sys.synonyms AS o " + Skripte.ObjektAuswahl(z.Db, z.S, z.N), ct, Skripte.MaxText).ConfigureAwait(false);
        // A missing row and an empty or null base name are both reported as not found.
        if (zeilen.Count == 0 || Skripte.Text(zeilen[0][0], 1024) is not { Length: > 0 } ziel)
            throw NichtGefunden("Das Synonym " + z.Zweiteilig);
        Skripte.Kopf(b, "Synonym", z.Zweiteilig, zeit);
        // The target is rendered with TsqlText.MehrteiligerName, because a synonym's base object
        // name can have up to four parts.
        b.Append("CREATE SYNONYM ").Append(z.Zweiteilig).Append(" FOR ").Append(TsqlText.MehrteiligerName(ziel)).Append("\r\n").Append("GO\r\n");
    }

    // --- Benutzerdefinierter Typ -----------------------------------------------------

    private static async ValueTask TypAsync(StringBuilder b, Sitzungskontext k, Skripte.Ziel z, TimeProvider zeit, CancellationToken ct)
    {
        var db = TsqlText.Klammer(z.Db);
        // Die Schlüssel und Einschränkungen eines Tabellentyps hängen an dessen versteckter
        // Tabelle (sys.table_types.type_table_object_id); sie werden nur gezählt.
        var zeilen = await Skripte.LiesAsync(k.Verbindung, z.Db,
            "SELECT t.is_table_type, t.is_assembly_type, t.is_nullable, bt.name, t.max_length, t.precision, t.scale, tt.type_table_object_id, "
            + "(SELECT COUNT(*) FROM " + db + ".sys.key_constraints AS x WHERE x.parent_object_id = tt.type_table_object_id) "
            + "+ (SELECT COUNT(*) FROM " + db + ".sys.check_constraints AS x WHERE x.parent_object_id = tt.type_table_object_id) "
            + "+ (SELECT COUNT(*) FROM " + db + ".sys.default_constraints AS x WHERE x.parent_object_id = tt.type_table_object_id), "
            + "(SELECT d.collation_name FROM sys.databases AS d WHERE d.name = " + TsqlText.Literal(z.Db) + ") "
            + "FROM " + db + ".sys.types AS o "
            + "JOIN " + db + ".sys.types AS t ON t.user_type_id = o.user_type_id "
            + "LEFT JOIN " + db + ".sys.table_types AS tt ON tt.user_type_id = t.user_type_id "
            + "LEFT JOIN " + db + ".sys.types AS bt ON bt.user_type_id = t.system_type_id "
            + Skripte.ObjektAuswahl(z.Db, z.S, z.N) + " AND o.is_user_defined = 1", ct, Skripte.MaxText).ConfigureAwait(false);
        // No row means no user-defined type of that name, because the query requires
        // is_user_defined = 1.
        if (zeilen.Count == 0)
            throw NichtGefunden("Der Typ " + z.Zweiteilig);
        var r = zeilen[0];
        // The header label tells table types apart from alias types.
        Skripte.Kopf(b, Skripte.Ja(r[0]) ? "UserDefinedTableType" : "UserDefinedType", z.Zweiteilig, zeit);
        // Assembly (CLR) types get only a notice and no CREATE.
        if (Skripte.Ja(r[1]))
        {
            b.Append("/* HINWEIS: Ein CLR-Typ wird nicht unterstützt; es gibt kein CREATE-Skript. */").Append("\r\n");
            return;
        }
        // Alias types: the base type comes from the system type joined on system_type_id, with its
        // length, precision and scale.
        if (!Skripte.Ja(r[0]))
        {
            // Der Basistyp mit Länge, Genauigkeit und Nachkommastellen.
            var servertyp = Skripte.Text(r[3], 512) ?? "int";
            var laenge = Skripte.Zahl(r[4]);
            var genauigkeit = Skripte.Zahl(r[5]);
            var nachkommastellen = Skripte.Zahl(r[6]);
            var typ = Skripte.Typ(servertyp, null, false, laenge, genauigkeit, nachkommastellen, null, true);
            // A null is_nullable counts as nullable, so the type is written as NULL.
            b.Append("CREATE TYPE ").Append(z.Zweiteilig).Append(" FROM ").Append(typ)
             .Append(r[2] is null || Skripte.Ja(r[2]) ? " NULL" : " NOT NULL").Append("\r\n").Append("GO\r\n");
            return;
        }
        // For table types the columns are read through SkripteTabelle.SpaltenAsync, with true as
        // its last argument.
        var spalten = await SkripteTabelle.SpaltenAsync(k, z, ct, true).ConfigureAwait(false);
        // r[8] is the sum of key, check and default constraints on the hidden table. Any positive
        // count only adds a notice.
        if (Skripte.Zahl(r[8]) is > 0L)
            b.Append("/* HINWEIS: Schlüssel und Einschränkungen des Tabellentyps werden nicht übernommen (nicht unterstützt). */").Append("\r\n");
        b.Append("CREATE TYPE ").Append(z.Zweiteilig).Append(" AS TABLE(").Append("\r\n");
        // Each column is rendered by SpaltenText, which is given the database collation from r[9].
        // A comma follows every column but the last, so three columns get commas after the first
        // two.
        for (var x = 0; x < spalten.Count; x++)
            b.Append('\t').Append(SkripteTabelle.SpaltenText(spalten[x], Skripte.Text(r[9], 64))).Append(x < spalten.Count - 1 ? "," : "").Append("\r\n");
        b.Append(')').Append("\r\n").Append("GO\r\n");
    }

    // --- Benutzerdefiniertes Schema --------------------------------------------------

    private static async ValueTask SchemaAsync(StringBuilder b, Sitzungskontext k, Skripte.Ziel z, TimeProvider zeit, CancellationToken ct)
    {
        // The LEFT JOIN keeps the schema row even when its owner is not found. In that case only
        // the AUTHORIZATION clause is left out.
        var zeilen = await Skripte.LiesAsync(k.Verbindung, z.Db,
            "SELECT p.name FROM " + TsqlText.Klammer(z.Db) + ".sys.schemas AS s "
            + "LEFT JOIN " + TsqlText.Klammer(z.Db) + ".sys.database_principals AS p ON p.principal_id = s.principal_id "
            + "WHERE s.name = " + TsqlText.Literal(z.S), ct, Skripte.MaxText).ConfigureAwait(false);
        if (zeilen.Count == 0)
            throw NichtGefunden("Das Schema " + TsqlText.Klammer(z.S));
        Skripte.Kopf(b, "Schema", TsqlText.Klammer(z.S), zeit);
        b.Append("CREATE SCHEMA ").Append(TsqlText.Klammer(z.S));
        if (Skripte.Text(zeilen[0][0], 512) is { Length: > 0 } eigentuemer)
            b.Append(" AUTHORIZATION ").Append(TsqlText.Klammer(eigentuemer));
        b.Append("\r\n").Append("GO\r\n");
    }

    // --- Datenbankrolle --------------------------------------------------------------

    private static async ValueTask RolleAsync(StringBuilder b, Sitzungskontext k, Skripte.Ziel z, TimeProvider zeit, CancellationToken ct)
    {
        // Reads type, fixed flag and owner. Application roles (type A) are included so they can
        // get a notice instead of being reported as not found.
        var zeilen = await Skripte.LiesAsync(k.Verbindung, z.Db,
            "SELECT r.type, r.is_fixed_role, o.name FROM " + TsqlText.Klammer(z.Db) + ".sys.database_principals AS r "
            + "LEFT JOIN " + TsqlText.Klammer(z.Db) + ".sys.database_principals AS o ON o.principal_id = r.owning_principal_id WHERE r.type IN ('R', 'A') AND r.name = " + TsqlText.Literal(z.N), ct, Skripte.MaxText).ConfigureAwait(false);
        if (zeilen.Count == 0)
            throw NichtGefunden("Die Datenbankrolle " + TsqlText.Klammer(z.N));
        var r = zeilen[0];
        // A fixed role throws before the header is written.
        if (Skripte.Ja(r[1]))
            throw new InvalidOperationException("Die Datenbankrolle " + TsqlText.Klammer(z.N) + " ist fest und lässt sich nicht erstellen.");
        Skripte.Kopf(b, "DatabaseRole", TsqlText.Klammer(z.N), zeit);
        // Eine Anwendungsrolle braucht ein Kennwort, das in keinem Skript steht.
        if (Skripte.Text(r[0], 8)?.Trim() == "A")
        {
            b.Append("/* HINWEIS: Eine Anwendungsrolle wird nicht unterstützt (ihr Kennwort steht nie in einem Skript); es gibt kein CREATE-Skript. */").Append("\r\n");
            return;
        }
        // The owner, when found through owning_principal_id, becomes the AUTHORIZATION clause.
        b.Append("CREATE ROLE ").Append(TsqlText.Klammer(z.N));
        if (Skripte.Text(r[2], 512) is { Length: > 0 } eigentuemer)
            b.Append(" AUTHORIZATION ").Append(TsqlText.Klammer(eigentuemer));
        b.Append("\r\n").Append("GO\r\n");
    }

    // --- Serverrolle -----------------------------------------------------------------

    private static async ValueTask ServerrolleAsync(StringBuilder b, Sitzungskontext k, Skripte.Ziel z, TimeProvider zeit, CancellationToken ct)
    {
        // Reads the fixed flag and owner of a server role, type R only, from the server-level
        // catalog.
        var zeilen = await Skripte.LiesServerAsync(k.Verbindung,
            "SELECT r.is_fixed_role, o.name FROM sys.server_principals AS r LEFT JOIN sys.server_principals AS o ON o.principal_id = r.owning_principal_id WHERE r.type = 'R' AND r.name = " + TsqlText.Literal(z.N), ct, Skripte.MaxText).ConfigureAwait(false);
        if (zeilen.Count == 0)
            throw NichtGefunden("Die Serverrolle " + TsqlText.Klammer(z.N));
        // Fixed server roles cannot be created, so they throw before any text is appended.
        if (Skripte.Ja(zeilen[0][0]))
            throw new InvalidOperationException("Die Serverrolle " + TsqlText.Klammer(z.N) + " ist fest und lässt sich nicht erstellen.");
        Skripte.Kopf(b, "ServerRole", TsqlText.Klammer(z.N), zeit);
        b.Append("CREATE SERVER ROLE ").Append(TsqlText.Klammer(z.N));
        if (Skripte.Text(zeilen[0][1], 512) is { Length: > 0 } eigentuemer)
            b.Append(" AUTHORIZATION ").Append(TsqlText.Klammer(eigentuemer));
        b.Append("\r\n").Append("GO\r\n");
    }

    // --- Datenbankbenutzer -----------------------------------------------------------

    private static async ValueTask BenutzerAsync(StringBuilder b, Sitzungskontext k, Skripte.Ziel z, TimeProvider zeit, CancellationToken ct)
    {
        var db = TsqlText.Klammer(z.Db);
        // authentication_type wird erst ab SQL Server 2016 gelesen; sonst steht hier NULL.
        var authentifizierung = k.Faehigkeiten.Server.Hauptfassung >= 13 ? "u.authentication_type" : "CAST(NULL AS int)";
        // The matching login is found by SID among server principals of login types only. TOP (1)
        // keeps the subquery to a single value. Users of types C and K are read as well so they
        // can get a notice.
        var zeilen = await Skripte.LiesAsync(k.Verbindung, z.Db,
            "SELECT u.type, " + authentifizierung + ", u.default_schema_name, "
            + "(SELECT TOP (1) l.name FROM sys.server_principals AS l WHERE l.sid = u.sid AND l.type IN ('S', 'U', 'G', 'E', 'X')) "
            + "FROM " + db + ".sys.database_principals AS u WHERE u.type IN ('S', 'U', 'G', 'E', 'X', 'C', 'K') AND u.name = " + TsqlText.Literal(z.N), ct, Skripte.MaxText).ConfigureAwait(false);
        if (zeilen.Count == 0)
            throw NichtGefunden("Der Benutzer " + TsqlText.Klammer(z.N));
        var r = zeilen[0];
        // A null type defaults to S.
        var typ = Skripte.Text(r[0], 8)?.Trim() ?? "S";
        var authentifizierungsart = Skripte.Zahl(r[1]);
        var anmeldung = Skripte.Text(r[3], 512);
        var wert = TsqlText.Klammer(z.N);
        Skripte.Kopf(b, "User", wert, zeit);
        // Users mapped to a certificate or asymmetric key get a notice only.
        if (typ is "C" or "K")
        {
            b.Append("/* HINWEIS: Ein Benutzer, der einem Zertifikat oder asymmetrischen Schlüssel zugeordnet ist, wird nicht unterstützt; es gibt kein CREATE-Skript. */").Append("\r\n");
            return;
        }
        var standardschema = Skripte.Text(r[2], 512);
        var standard = standardschema is { Length: > 0 } ? TsqlText.Klammer(standardschema) : null;
        b.Append("CREATE USER ").Append(wert);
        // Types E and X, or authentication type 4, are written as FROM EXTERNAL PROVIDER.
        if (typ is "E" or "X" || authentifizierungsart is 4L)
        {
            b.Append(" FROM EXTERNAL PROVIDER");
        }
        else if (authentifizierungsart is 2L)
        {
            // Authentication type 2 means a contained user with its own password. A placeholder is
            // written, and DEFAULT_SCHEMA joins the same WITH clause, so this branch ends the
            // statement itself.
            b.Append(" WITH PASSWORD=N'").Append("<Kennwort, sysname,>").Append('\'').Append(standard is null ? "" : ", DEFAULT_SCHEMA=" + standard);
            b.Append("\r\n").Append("GO\r\n");
            return;
        }
        else if (anmeldung is not null)
            b.Append(" FOR LOGIN ").Append(TsqlText.Klammer(anmeldung));
        else if (authentifizierungsart is not 3L && typ is not ("U" or "G"))
            b.Append(" WITHOUT LOGIN");
        // Reached by every branch except the password one, so the default schema is added as its
        // own WITH clause.
        if (standard is not null)
            b.Append(" WITH DEFAULT_SCHEMA=").Append(standard);
        b.Append("\r\n").Append("GO\r\n");
    }

    // --- Anmeldung -------------------------------------------------------------------

    /// <summary><c>sys.sql_logins</c> liefert für SQL-Anmeldungen die Prüfung von Ablauf und Kennwortrichtlinie.</summary>
    private static async ValueTask AnmeldungAsync(StringBuilder b, Sitzungskontext k, Skripte.Ziel z, TimeProvider zeit, CancellationToken ct)
    {
        // The LEFT JOIN on sys.sql_logins supplies the expiration and policy flags only for SQL
        // logins. For other login types those columns stay null.
        var zeilen = await Skripte.LiesServerAsync(k.Verbindung,
            "SELECT p.type, p.is_disabled, p.default_database_name, p.default_language_name, l.is_expiration_checked, l.is_policy_checked "
            + "FROM sys.server_principals AS p LEFT JOIN sys.sql_logins AS l ON l.principal_id = p.principal_id "
            + "WHERE p.type IN ('S', 'U', 'G', 'E', 'X') AND p.name = " + TsqlText.Literal(z.N), ct, Skripte.MaxText).ConfigureAwait(false);
        if (zeilen.Count == 0)
            throw NichtGefunden("Die Anmeldung " + TsqlText.Klammer(z.N));
        var r = zeilen[0];
        // A null type defaults to S, the SQL login path.
        var typ = Skripte.Text(r[0], 8)?.Trim() ?? "S";
        var wert = TsqlText.Klammer(z.N);
        Skripte.Kopf(b, "Login", wert, zeit);
        var optionen = new List<string>();
        if (Skripte.Text(r[2], 512) is { Length: > 0 } standarddatenbank)
            optionen.Add("DEFAULT_DATABASE=" + TsqlText.Klammer(standarddatenbank));
        if (Skripte.Text(r[3], 512) is { Length: > 0 } standardsprache)
            optionen.Add("DEFAULT_LANGUAGE=" + TsqlText.Klammer(standardsprache));
        // SQL logins put the password placeholder first, then default database and language, then
        // both checks. Example: PASSWORD=…, DEFAULT_DATABASE=…, CHECK_EXPIRATION=OFF,
        // CHECK_POLICY=ON.
        if (typ == "S")
        {
            b.Append("/* Das Kennwort (und sein Hash) steht nie in einem Skript: Ersetzen Sie den Platzhalter vor dem Ausführen durch ein neues Kennwort (Strg+Umschalt+M). */").Append("\r\n");
            optionen.Insert(0, "PASSWORD=N'<Kennwort, sysname,>'");
            optionen.Add("CHECK_EXPIRATION=" + (Skripte.Ja(r[4]) ? "ON" : "OFF"));
            optionen.Add("CHECK_POLICY=" + (Skripte.Ja(r[5]) ? "ON" : "OFF"));
            b.Append("CREATE LOGIN ").Append(wert).Append(" WITH ").Append(string.Join(", ", optionen));
        }
        else
        {
            // Types E and X come from the external provider, all other types from Windows. WITH is
            // written only when a default database or language exists.
            b.Append("CREATE LOGIN ").Append(wert).Append(typ is "E" or "X" ? " FROM EXTERNAL PROVIDER" : " FROM WINDOWS");
            if (optionen.Count > 0)
                b.Append(" WITH ").Append(string.Join(", ", optionen));
        }
        b.Append("\r\n").Append("GO\r\n");
        // A disabled login is created first and then disabled in a separate batch.
        if (Skripte.Ja(r[1]))
            b.Append("ALTER LOGIN ").Append(wert).Append(" DISABLE").Append("\r\n").Append("GO\r\n");
    }

    // --- Datenbank -------------------------------------------------------------------

    /// <summary>Zeilen mit Spaltennamen statt Stellen: die Spalten von <c>sys.databases</c> hängen von der Serverfassung ab.</summary>
    private static async ValueTask<List<Dictionary<string, object?>>> LiesBenanntAsync(System.Data.Common.DbConnection verbindung, string text, CancellationToken ct)
    {
        // Reads rows into case-insensitive dictionaries keyed by column name, so callers can probe
        // for columns with TryGetValue. It keeps at most 8 rows and the first 512 columns, and a
        // result without columns gives an empty list.
        await using var befehl = verbindung.CreateCommand();
        befehl.CommandText = text;
        await using var leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var liste = new List<Dictionary<string, object?>>();
        while (leser.FieldCount > 0 && liste.Count < 8 && await leser.ReadAsync(ct).ConfigureAwait(false))
        {
            var zeile = new Dictionary<string, object?>(leser.FieldCount, StringComparer.OrdinalIgnoreCase);
            for (var x = 0; x < leser.FieldCount && x < 512; x++)
                zeile[leser.GetName(x)] = leser.IsDBNull(x) ? null : leser.GetValue(x);
            liste.Add(zeile);
        }
        return liste;
    }

    /// <summary>Die Optionen, die gegen die Vorlage <c>model</c> verglichen werden.</summary>
    private static readonly (string Spalte, string Vorsatz, bool ist01)[] Datenbankoptionen =
    [
        ("is_auto_close_on", "AUTO_CLOSE", true), ("is_auto_shrink_on", "AUTO_SHRINK", true),
        ("is_auto_create_stats_on", "AUTO_CREATE_STATISTICS", true), ("is_auto_update_stats_on", "AUTO_UPDATE_STATISTICS", true),
        ("is_auto_update_stats_async_on", "AUTO_UPDATE_STATISTICS_ASYNC", true), ("is_ansi_null_default_on", "ANSI_NULL_DEFAULT", true),
        ("is_ansi_nulls_on", "ANSI_NULLS", true), ("is_ansi_padding_on", "ANSI_PADDING", true),
        ("is_ansi_warnings_on", "ANSI_WARNINGS", true), ("is_arithabort_on", "ARITHABORT", true),
        ("is_concat_null_yields_null_on", "CONCAT_NULL_YIELDS_NULL", true), ("is_numeric_roundabort_on", "NUMERIC_ROUNDABORT", true),
        ("is_quoted_identifier_on", "QUOTED_IDENTIFIER", true), ("is_recursive_triggers_on", "RECURSIVE_TRIGGERS", true),
        ("is_cursor_close_on_commit_on", "CURSOR_CLOSE_ON_COMMIT", true), ("is_trustworthy_on", "TRUSTWORTHY", true),
        ("is_db_chaining_on", "DB_CHAINING", true), ("is_date_correlation_on", "DATE_CORRELATION_OPTIMIZATION", true),
        ("is_read_committed_snapshot_on", "READ_COMMITTED_SNAPSHOT", true),
        ("is_accelerated_database_recovery_on", "ACCELERATED_DATABASE_RECOVERY", true),
        ("compatibility_level", "COMPATIBILITY_LEVEL = ", false), ("target_recovery_time_in_seconds", "TARGET_RECOVERY_TIME = ", false)
    ];

    /// <summary>
    /// <c>CREATE DATABASE</c> mit Dateien und Dateigruppen; danach ein <c>ALTER DATABASE</c>
    /// für jede Option, die von der Vorlage <c>model</c> abweicht.
    /// </summary>
    private static async ValueTask DatenbankAsync(StringBuilder b, Sitzungskontext k, Skripte.Ziel z, TimeProvider zeit, CancellationToken ct)
    {
        var db = TsqlText.Klammer(z.Db);
        // One query reads the target and model together. SELECT * keeps columns that only some
        // server versions have, and a missing column is simply absent from the dictionary.
        var datenbanken = await LiesBenanntAsync(k.Verbindung,
            "SELECT * FROM sys.databases WHERE name IN (" + TsqlText.Literal(z.Db) + ", N'model')", ct).ConfigureAwait(false);
        // The target row is matched by exact, ordinal name. Without it, NichtGefunden is thrown.
        var eigene = datenbanken.Find(x => string.Equals(Skripte.Text(x.GetValueOrDefault("name"), 512), z.Db, StringComparison.Ordinal))
                     ?? throw NichtGefunden("Die Datenbank " + db);
        // ReferenceEquals stops model from serving as its own template when the target is model.
        // vorlage is then null, and each comparison that needs it either skips or writes
        // unconditionally.
        var vorlage = datenbanken.Find(x => string.Equals(Skripte.Text(x.GetValueOrDefault("name"), 512), "model", StringComparison.Ordinal) && !ReferenceEquals(x, eigene));
        // Files are ordered by type and file id, so data files (type 0) come before log files
        // (type 1) within each list.
        var dateien = await Skripte.LiesAsync(k.Verbindung, z.Db,
            "SELECT f.name, f.type, f.physical_name, f.size, f.max_size, f.growth, f.is_percent_growth, ds.name FROM " + db + ".sys.database_files AS f "
            + "LEFT JOIN " + db + ".sys.data_spaces AS ds ON ds.data_space_id = f.data_space_id ORDER BY f.type, f.file_id", ct, Skripte.MaxText).ConfigureAwait(false);
        Skripte.Kopf(b, "Database", db, zeit);
        b.Append("CREATE DATABASE ").Append(db).Append("\r\n");
        // Only PARTIAL containment is scripted.
        if (string.Equals(Skripte.Text(eigene.GetValueOrDefault("containment_desc"), 512), "PARTIAL", StringComparison.OrdinalIgnoreCase))
            b.Append(" CONTAINMENT = PARTIAL").Append("\r\n");
        // Data filegroups are written first, then the LOG ON section.
        DateiTeile(b, dateien, true);
        DateiTeile(b, dateien, false);
        // COLLATE is written when the collation differs from model's, compared case-insensitively,
        // or when model is missing. Skripte.Wort receives the collation with a label.
        if (Skripte.Text(eigene.GetValueOrDefault("collation_name"), 64) is { } sortierung
            && !string.Equals(sortierung, vorlage is null ? null : Skripte.Text(vorlage.GetValueOrDefault("collation_name"), 64), StringComparison.OrdinalIgnoreCase))
            b.Append(" COLLATE ").Append(Skripte.Wort(sortierung, "Die Sortierung der Datenbank")).Append("\r\n");
        b.Append("GO\r\n");
        // File type 2 is FILESTREAM, which gets only a notice.
        if (dateien.Exists(f => Skripte.Zahl(f[1]) == 2L))
            b.Append("/* HINWEIS: Die Datenbank hat FILESTREAM-Dateigruppen; sie werden nicht übernommen (nicht unterstützt). */").Append("\r\n");
        // An option is written only when the target has a non-null value, model has the column,
        // and their numeric values differ. Flags become ON or OFF, the two numeric options write
        // the number, and target_recovery_time also gets SECONDS. Example: compatibility_level 150
        // against model 160 gives SET COMPATIBILITY_LEVEL = 150.
        foreach (var (spalte, vorsatz, ist01) in Datenbankoptionen)
        {
            if (eigene.TryGetValue(spalte, out var ist) && ist is not null && vorlage is not null && vorlage.TryGetValue(spalte, out var soll)
                && Skripte.Zahl(ist) != Skripte.Zahl(soll))
                b.Append("ALTER DATABASE ").Append(db).Append(" SET ").Append(vorsatz)
                 .Append(ist01 ? (Skripte.Ja(ist) ? " ON" : " OFF") : (Skripte.Zahl(ist) ?? 0L).ToString(CultureInfo.InvariantCulture))
                 .Append(!ist01 && spalte == "target_recovery_time_in_seconds" ? " SECONDS" : "").Append("\r\n").Append("GO\r\n");
        }
        // Each of these three descriptions is written only when it is one of the listed words and
        // differs from model.
        Beschreibung(b, db, eigene, vorlage, "recovery_model_desc", "RECOVERY ", "FULL", "SIMPLE", "BULK_LOGGED");
        Beschreibung(b, db, eigene, vorlage, "page_verify_option_desc", "PAGE_VERIFY ", "CHECKSUM", "TORN_PAGE_DETECTION", "NONE");
        Beschreibung(b, db, eigene, vorlage, "delayed_durability_desc", "DELAYED_DURABILITY = ", "DISABLED", "ALLOWED", "FORCED");
        Auswahl(b, db, eigene, vorlage, "is_local_cursor_default", "CURSOR_DEFAULT LOCAL", "CURSOR_DEFAULT GLOBAL");
        Auswahl(b, db, eigene, vorlage, "is_parameterization_forced", "PARAMETERIZATION FORCED", "PARAMETERIZATION SIMPLE");
        // DISABLE_BROKER is written whenever the broker is off, without comparing to model.
        if (eigene.TryGetValue("is_broker_enabled", out var broker) && broker is not null && !Skripte.Ja(broker))
            b.Append("ALTER DATABASE ").Append(db).Append(" SET DISABLE_BROKER").Append("\r\n").Append("GO\r\n");
        Auswahl(b, db, eigene, vorlage, "is_read_only", "READ_ONLY", "READ_WRITE");
        // snapshot_isolation_state values 1 and 3 count as on. Only a difference in that on/off
        // reading against model is scripted, e.g. 3 against 0 gives ON.
        if (eigene.TryGetValue("snapshot_isolation_state", out var snapshot)
            && vorlage is not null && vorlage.TryGetValue("snapshot_isolation_state", out var vorlageSnapshot)
            && (Skripte.Zahl(snapshot) is 1L or 3L) != (Skripte.Zahl(vorlageSnapshot) is 1L or 3L))
            b.Append("ALTER DATABASE ").Append(db).Append(" SET ALLOW_SNAPSHOT_ISOLATION ").Append(Skripte.Zahl(snapshot) is 1L or 3L ? "ON" : "OFF").Append("\r\n").Append("GO\r\n");
    }

    /// <summary>Eine <c>*_desc</c>-Auswahl (immer in Großschrift in <c>sys.databases</c>).</summary>
    private static void Beschreibung(StringBuilder b, string db, Dictionary<string, object?> eigene, Dictionary<string, object?>? vorlage, string spalte, string vorsatz, params string[] erlaubt)
    {
        // The value is upper-cased and must be one of the allowed words, so any other text is
        // never written. It is written when it differs from model's value, or when model is
        // missing.
        if (Skripte.Text(eigene.GetValueOrDefault(spalte), 64)?.ToUpperInvariant() is { } wert && Array.IndexOf(erlaubt, wert) >= 0
            && !string.Equals(wert, vorlage is null ? null : Skripte.Text(vorlage.GetValueOrDefault(spalte), 64), StringComparison.OrdinalIgnoreCase))
            b.Append("ALTER DATABASE ").Append(db).Append(" SET ").Append(vorsatz).Append(wert).Append("\r\n").Append("GO\r\n");
    }

    /// <summary>
    /// Writes an or aus only when both rows have the column and their numbers differ. Unlike
    /// Beschreibung, a missing model skips the option entirely.
    /// </summary>
    private static void Auswahl(StringBuilder b, string db, Dictionary<string, object?> eigene, Dictionary<string, object?>? vorlage, string spalte, string an, string aus)
    {
        if (eigene.TryGetValue(spalte, out var ist) && ist is not null && vorlage is not null && vorlage.TryGetValue(spalte, out var soll) && Skripte.Zahl(ist) != Skripte.Zahl(soll))
            b.Append("ALTER DATABASE ").Append(db).Append(" SET ").Append(Skripte.Ja(ist) ? an : aus).Append("\r\n").Append("GO\r\n");
    }

    /// <summary>
    /// Die Dateien ihrer Dateigruppen; eine Datei ohne bekannte Dateigruppe gehört zur
    /// primären Dateigruppe.
    /// </summary>
    private static void DateiTeile(StringBuilder b, List<object[]> dateien, bool daten)
    {
        // Handles one file type per call: 0 for data files grouped by filegroup, 1 for log files,
        // which all share a single unnamed group.
        var typ = daten ? 0L : 1L;
        var gruppen = new List<string>();
        foreach (var datei in dateien)
        {
            if (Skripte.Zahl(datei[1]) != typ)
                continue;
            // A data file without a data space name counts as PRIMARY. Log files all get the empty
            // group name.
            var gruppe = daten ? Skripte.Text(datei[7], 512) ?? "PRIMARY" : "";
            if (!gruppen.Contains(gruppe))
                gruppen.Add(gruppe);
        }
        if (daten)
            gruppen.Sort((x, y) => string.Equals(x, "PRIMARY", StringComparison.OrdinalIgnoreCase) ? string.Equals(y, "PRIMARY", StringComparison.OrdinalIgnoreCase) ? 0 : -1 : string.Equals(y, "PRIMARY", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
        var erste = true;
        foreach (var gruppe in gruppen)
        {
            // The first data group opens with ON and each further one with , FILEGROUP and its
            // name. A log group writes LOG ON.
            if (daten)
                b.Append(erste ? " ON  " : " , FILEGROUP ").Append(string.Equals(gruppe, "PRIMARY", StringComparison.OrdinalIgnoreCase) ? "PRIMARY" : TsqlText.Klammer(gruppe)).Append(' ').Append("\r\n");
            else
                b.Append(" LOG ON ").Append("\r\n");
            erste = false;
            // Collects the current group's files with the same PRIMARY fallback, comparing names
            // ordinally.
            var von = dateien.FindAll(f => Skripte.Zahl(f[1]) == typ && (!daten || string.Equals(Skripte.Text(f[7], 512) ?? "PRIMARY", gruppe, StringComparison.Ordinal)));
            for (var x = 0; x < von.Count; x++)
            {
                var datei = von[x];
                // Example: size 1024 pages gives SIZE = 8192KB. max_size -1 or null gives
                // UNLIMITED. Percent growth 10 gives FILEGROWTH = 10%, and a growth of null or 0
                // gives 0.
                b.Append("( NAME = ").Append(TsqlText.Literal(Skripte.Text(datei[0], 512) ?? ""))
                 .Append(", FILENAME = ").Append(TsqlText.Literal(Skripte.Text(datei[2], 1024) ?? ""))
                 .Append(" , SIZE = ").Append(Kilobyte(datei[3]))
                 .Append(" , MAXSIZE = ").Append(Skripte.Zahl(datei[4]) is null or -1L ? "UNLIMITED" : Kilobyte(datei[4]))
                 .Append(", FILEGROWTH = ").Append(Skripte.Ja(datei[6]) ? (Skripte.Zahl(datei[5]) ?? 0L).ToString(CultureInfo.InvariantCulture) + "%" : Skripte.Zahl(datei[5]) is null or 0L ? "0" : Kilobyte(datei[5]))
                 .Append(')').Append(x < von.Count - 1 ? "," : "").Append("\r\n");
            }
        }
    }

    /// <summary>Seitenzahl (8-KB-Seiten) als SQL-Größenangabe; große Werte in MB.</summary>
    private static string Kilobyte(object? seiten)
    {
        // Sizes in sys.database_files are counted in 8-KB pages, and a null becomes 0KB. Up to
        // 2,000,000,000 KB the value stays in KB; above that it is divided by 1024 into whole MB.
        // Example: 300,000,000 pages give 2,400,000,000 KB, written as 2343750MB.
        var kb = (Skripte.Zahl(seiten) ?? 0L) * 8L;
        return kb <= 2000000000L ? kb.ToString(CultureInfo.InvariantCulture) + "KB" : (kb / 1024L).ToString(CultureInfo.InvariantCulture) + "MB";
    }
}
