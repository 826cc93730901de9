/*
 * Builds the DataTable results of GetSchema for a PostgreSQL connection from one static array of
 * collections. Hole looks up the requested name, checks the restriction count against that entry,
 * then either builds a fixed table in memory or runs the entry's catalog query through Lade.
 * MetaDataCollections and Restrictions are derived from the same array, so a new entry with its
 * restriction names appears in both without further code. The connection must be open before any
 * collection, fixed ones included, is built.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using Wellavik.Data.PostgreSql.Protokoll;

namespace Wellavik.Data.PostgreSql;

/// <summary>
/// Die Schemakollektionen von PostgreSQL (<c>GetSchema</c>). <c>MetaDataCollections</c>, <c>Restrictions</c>,
/// <c>DataSourceInformation</c> und <c>DataTypes</c> sind fest (die Typen aus <see cref="PgTypen"/>), die übrigen sind
/// Abfragen gegen den Katalog, deren Einschränkungen als Parameter $1 … $n gehen.
/// </summary>
internal static class PgSchema
{
    /// <summary>Je Sammlung die Abfrage (null für die festen) und die Namen ihrer Einschränkungen, in ihrer Reihenfolge.</summary>
    private static readonly (string Name, string? Abfrage, string[] Einschraenkungen)[] Sammlungen =
    [
        ("MetaDataCollections", null, []),
        ("DataSourceInformation", null, []),
        ("DataTypes", null, []),
        ("Restrictions", null, []),
        ("ReservedWords", "SELECT word AS \"ReservedWord\" FROM pg_catalog.pg_get_keywords() WHERE catcode = 'R' ORDER BY word", []),
        ("Databases", @"SELECT d.datname AS database_name, pg_catalog.pg_get_userbyid(d.datdba) AS owner, pg_catalog.pg_encoding_to_char(d.encoding) AS encoding
FROM pg_catalog.pg_database d WHERE ($1::text IS NULL OR d.datname = $1) ORDER BY d.datname", ["Name"]),
        ("Schemata", @"SELECT catalog_name, schema_name, schema_owner FROM information_schema.schemata
WHERE ($1::text IS NULL OR catalog_name = $1) AND ($2::text IS NULL OR schema_name = $2) AND ($3::text IS NULL OR schema_owner = $3)
ORDER BY catalog_name, schema_name", ["Catalog", "Name", "Owner"]),
        ("Tables", @"SELECT table_catalog, table_schema, table_name, table_type FROM information_schema.tables
WHERE ($1::text IS NULL OR table_catalog = $1) AND ($2::text IS NULL OR table_schema = $2) AND ($3::text IS NULL OR table_name = $3) AND ($4::text IS NULL OR table_type = $4)
ORDER BY table_catalog, table_schema, table_name", ["Catalog", "Schema", "Table", "TableType"]),
        ("Columns", @"SELECT table_catalog, table_schema, table_name, column_name, ordinal_position, column_default, is_nullable, data_type,
       character_maximum_length, character_octet_length, numeric_precision, numeric_precision_radix, numeric_scale, datetime_precision
FROM information_schema.columns
WHERE ($1::text IS NULL OR table_catalog = $1) AND ($2::text IS NULL OR table_schema = $2) AND ($3::text IS NULL OR table_name = $3) AND ($4::text IS NULL OR column_name = $4)
ORDER BY table_catalog, table_schema, table_name, ordinal_position", ["Catalog", "Schema", "Table", "Column"]),
        ("Views", @"SELECT table_catalog, table_schema, table_name, check_option, is_updatable FROM information_schema.views
WHERE ($1::text IS NULL OR table_catalog = $1) AND ($2::text IS NULL OR table_schema = $2) AND ($3::text IS NULL OR table_name = $3)
ORDER BY table_catalog, table_schema, table_name", ["Catalog", "Schema", "Table"]),
        ("Indexes", @"SELECT pg_catalog.current_database() AS table_catalog, n.nspname AS table_schema, t.relname AS table_name, i.relname AS index_name,
       x.indisprimary AS is_primary, x.indisunique AS is_unique
FROM pg_catalog.pg_index x JOIN pg_catalog.pg_class i ON i.oid = x.indexrelid JOIN pg_catalog.pg_class t ON t.oid = x.indrelid
JOIN pg_catalog.pg_namespace n ON n.oid = t.relnamespace
WHERE ($1::text IS NULL OR pg_catalog.current_database() = $1) AND ($2::text IS NULL OR n.nspname = $2) AND ($3::text IS NULL OR t.relname = $3) AND ($4::text IS NULL OR i.relname = $4)
ORDER BY table_schema, table_name, index_name", ["Catalog", "Schema", "Table", "Index"]),
        ("Users", @"SELECT r.rolname AS user_name, r.oid AS user_id FROM pg_catalog.pg_roles r WHERE r.rolcanlogin AND ($1::text IS NULL OR r.rolname = $1)
ORDER BY r.rolname", ["Name"]),
    ];

    /// <summary>Die Schemakollektion als <see cref="DataTable"/>; der Name zählt ohne Rücksicht auf die Schreibung.</summary>
    public static DataTable Hole(PgConnection verbindung, string name, string[]? einschraenkungen)
    {
        // Checked before the lookup, so even the fixed collections, which run no query, fail on a
        // closed connection; DataSourceInformation also reads ServerVersion from it.
        if (verbindung.State != ConnectionState.Open)
        {
            throw new InvalidOperationException("Die Verbindung ist nicht geöffnet.");
        }

        // The match ignores case, e.g. "tables" finds "Tables"; the switch below uses the stored
        // spelling, so the fixed cases are hit however the caller wrote the name.
        int stelle = Array.FindIndex(Sammlungen, s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        if (stelle < 0)
        {
            throw new ArgumentException($"Die angeforderte Sammlung ({name}) ist nicht definiert.", nameof(name));
        }

        var sammlung = Sammlungen[stelle];
        // Fewer restrictions than the collection defines are allowed, and Lade sends the missing
        // ones as NULL; more are rejected, e.g. five for Tables, which has four.
        if (einschraenkungen is not null && einschraenkungen.Length > sammlung.Einschraenkungen.Length)
        {
            throw new ArgumentException($"Es wurden mehr Einschränkungen bereitgestellt, als das angeforderte Schema ('{sammlung.Name}') unterstützt.", nameof(einschraenkungen));
        }

        // Only the entries with a null query are named here; every other entry carries a query, so
        // the null-forgiving operator on Abfrage holds only while each fixed collection stays
        // listed in this switch.
        return sammlung.Name switch
        {
            "MetaDataCollections" => MetaDataCollections(),
            "DataSourceInformation" => DataSourceInformation(verbindung),
            "DataTypes" => DataTypes(),
            "Restrictions" => Restrictions(),
            _ => Lade(verbindung, sammlung.Name, sammlung.Abfrage!, sammlung.Einschraenkungen.Length, einschraenkungen),
        };
    }

    /// <summary>
    /// Every column gets its CLR type up front, and the invariant culture keeps comparisons and
    /// sorting inside the DataTable independent of the current culture.
    /// </summary>
    private static DataTable Tabelle(string name, params (string Name, Type Typ)[] spalten)
    {
        var tabelle = new DataTable(name) { Locale = CultureInfo.InvariantCulture };
        foreach (var (spalte, typ) in spalten)
        {
            tabelle.Columns.Add(spalte, typ);
        }

        return tabelle;
    }

    private static DataTable MetaDataCollections()
    {
        var tabelle = Tabelle("MetaDataCollections", ("CollectionName", typeof(string)), ("NumberOfRestrictions", typeof(int)), ("NumberOfIdentifierParts", typeof(int)));
        // Every entry is listed, the fixed ones with zero restrictions; the identifier-part count
        // is set to the restriction count, e.g. Tables yields 4 and 4.
        foreach (var (name, _, einschraenkungen) in Sammlungen)
        {
            tabelle.Rows.Add(name, einschraenkungen.Length, einschraenkungen.Length);
        }

        return tabelle;
    }

    private static DataTable Restrictions()
    {
        var tabelle = Tabelle("Restrictions", ("CollectionName", typeof(string)), ("RestrictionName", typeof(string)), ("RestrictionNumber", typeof(int)));
        foreach (var (name, _, einschraenkungen) in Sammlungen)
        {
            // Numbers start at 1 and follow the array order, which is also the order of the $n
            // placeholders in the query, e.g. Tables: Catalog 1, Schema 2, Table 3, TableType 4.
            for (int i = 0; i < einschraenkungen.Length; i++)
            {
                tabelle.Rows.Add(name, einschraenkungen[i], i + 1);
            }
        }

        return tabelle;
    }

    private static DataTable DataSourceInformation(PgConnection verbindung)
    {
        var tabelle = Tabelle("DataSourceInformation",
            ("CompositeIdentifierSeparatorPattern", typeof(string)), ("DataSourceProductName", typeof(string)),
            ("DataSourceProductVersion", typeof(string)), ("DataSourceProductVersionNormalized", typeof(string)),
            ("GroupByBehavior", typeof(GroupByBehavior)), ("IdentifierPattern", typeof(string)), ("IdentifierCase", typeof(IdentifierCase)),
            ("OrderByColumnsInSelect", typeof(bool)), ("ParameterMarkerFormat", typeof(string)), ("ParameterMarkerPattern", typeof(string)),
            ("ParameterNameMaxLength", typeof(int)), ("ParameterNamePattern", typeof(string)), ("QuotedIdentifierPattern", typeof(string)),
            ("QuotedIdentifierCase", typeof(IdentifierCase)), ("StatementSeparatorPattern", typeof(string)), ("StringLiteralPattern", typeof(string)),
            ("SupportedJoinOperators", typeof(SupportedJoinOperators)));
        // The one version string fills both the version column and the normalized version column.
        string version = verbindung.ServerVersion;
        // A single row; the parameter marker pattern matches positional markers like $1, unquoted
        // identifiers are reported case-insensitive and quoted ones case-sensitive, with names up
        // to 63 characters.
        tabelle.Rows.Add(@"\.", "PostgreSQL", version, version, GroupByBehavior.Unrelated,
            @"(^[\p{Lo}\p{Lu}\p{Ll}_][\p{Lo}\p{Lu}\p{Ll}\p{Nd}$_]*$)|(^""([^""]|"""")+""$)", IdentifierCase.Insensitive,
            false, "${0}", @"\$\d+", 63, @"^[\p{Lo}\p{Lu}\p{Ll}_][\p{Lo}\p{Lu}\p{Ll}\p{Nd}$_]*$", @"""(([^""]|"""")*)""",
            IdentifierCase.Sensitive, ";", @"'(([^']|'')*)'",
            SupportedJoinOperators.Inner | SupportedJoinOperators.LeftOuter | SupportedJoinOperators.RightOuter | SupportedJoinOperators.FullOuter);
        return tabelle;
    }

    /// <summary>Die Typen, die der Treiber kennt: je <see cref="PgDbType"/> ohne Array ihr Name, ihre Oid und ihr .NET-Typ.</summary>
    private static DataTable DataTypes()
    {
        var tabelle = Tabelle("DataTypes", ("TypeName", typeof(string)), ("ProviderDbType", typeof(int)), ("DataType", typeof(string)), ("Oid", typeof(long)));
        foreach (PgDbType art in Enum.GetValues<PgDbType>())
        {
            // Unknown and Array are left out, so each other PgDbType member yields exactly one
            // row.
            if (art is PgDbType.Unknown or PgDbType.Array)
            {
                continue;
            }

            // The enum member is mapped to its Oid first, and the type description is then looked
            // up by that Oid.
            PgTyp typ = PgTypen.Finde(PgKodierer.Oid(art));
            // ProviderDbType is the enum's integer value, DataType the full name of the CLR type,
            // and the Oid is widened to long.
            tabelle.Rows.Add(typ.Name, (int)art, typ.ClrTyp.FullName, (long)typ.Oid);
        }

        return tabelle;
    }

    private static DataTable Lade(PgConnection verbindung, string name, string abfrage, int anzahl, string[]? einschraenkungen)
    {
        using var befehl = verbindung.CreateCommand();
        befehl.CommandText = abfrage;
        // One parameter is added for every restriction the collection defines, not for every one
        // the caller gave, so each $n in the query is bound.
        for (int i = 0; i < anzahl; i++)
        {
            // A missing or null restriction goes as NULL, which the "$n IS NULL" test lets pass.
            string? wert = einschraenkungen is not null && i < einschraenkungen.Length ? einschraenkungen[i] : null;
            // Sent as text to match the $n::text casts, which let the IS NULL test work on an
            // untyped NULL.
            befehl.Parameters.Add(new PgParameter { PgDbType = PgDbType.Text, Value = (object?)wert ?? DBNull.Value });
        }

        // The columns are not fixed here but taken from the result, so the query's aliases, e.g.
        // index_name in Indexes, become the column names.
        var tabelle = new DataTable(name) { Locale = CultureInfo.InvariantCulture };
        using var leser = befehl.ExecuteReader();
        for (int i = 0; i < leser.FieldCount; i++)
        {
            tabelle.Columns.Add(leser.GetName(i), leser.GetFieldType(i));
        }

        // One buffer serves all rows; Rows.Add copies its values into a new row, so overwriting it
        // on the next Read leaves earlier rows intact.
        var werte = new object[leser.FieldCount];
        while (leser.Read())
        {
            leser.GetValues(werte);
            tabelle.Rows.Add(werte);
        }

        // The reader and the command are disposed when the method returns, after every row has
        // been copied.
        return tabelle;
    }
}
