/*
 * Answers GetSchema requests for SQL Server. Hole checks the connection and looks up the requested
 * collection in Verzeichnis. It answers five collections from the fixed data in TdsSchemaDaten,
 * and any other collection goes to Lade, which runs a catalog query. Baue builds Verzeichnis once,
 * when the type is initialized. It pairs each collection in TdsSchemaDaten.Sammlungen with its
 * query text from Abfragen and with the restriction parameter names from
 * TdsSchemaDaten.Einschraenkungen, in their listed order. Lade binds the caller's restrictions to
 * those names by position, and Katalogabfrage hands the same query and names to other code.
 */
using System.Data;
using System.Globalization;

namespace Wellavik.Data.Tds;

/// <summary>
/// Die Schemakollektionen von SQL Server (<c>SqlConnection.GetSchema</c>). Es sind Abfragen gegen den
/// Katalog. Die Kollektionen <c>MetaDataCollections</c>, <c>DataSourceInformation</c>,
/// <c>Restrictions</c> und <c>ReservedWords</c> sind fest, <c>DataTypes</c> bekommt die Tabellentypen
/// des Katalogs dazu: sie kommen aus <c>TdsSchemaDaten</c>.
/// </summary>
internal static class TdsSchema
{
    /// <summary>
    /// The longest restriction value Lade passes on, also used as the Size of every NVarChar
    /// parameter. It matches the nvarchar(128) identifier columns the restrictions are compared
    /// with.
    /// </summary>
    private const int Bezeichnerlaenge = 128;

    /// <summary>
    /// One entry of Verzeichnis. Abfrage is null for a collection without an entry in Abfragen.
    /// Parameter holds the restriction names in the order positional restrictions are bound to
    /// them.
    /// </summary>
    private sealed record Sammlung(string Name, string Abfrage, string[] Parameter);

    /// <summary>
    /// Gives query and names only when the collection has a query, so the fixed collections yield
    /// null. The lookup ignores case, and an unknown name makes the Dictionary indexer throw
    /// KeyNotFoundException.
    /// </summary>
    internal static System.Nullable<(string Abfrage, string[] Parameter)> Katalogabfrage(string name)
        => Verzeichnis[name] is { Abfrage: { } Abfrage, Parameter: { } Parameter }
            ? (Abfrage, Parameter) : null;

    private static readonly System.Collections.Generic.Dictionary<string, string> Abfragen = new()
    {
        ["Users"] = @"SELECT TRY_CAST(principal_id AS smallint) AS uid, name AS user_name, create_date AS createdate, modify_date AS updatedate
FROM sys.database_principals WHERE (@Name IS NULL OR name = @Name) ORDER BY principal_id",
        ["Databases"] = @"SELECT name AS database_name, CAST(database_id AS smallint) AS dbid, create_date
FROM sys.databases WHERE (@Name IS NULL OR name = @Name) ORDER BY database_id",
        ["Tables"] = @"SELECT TABLE_CATALOG, TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE FROM INFORMATION_SCHEMA.TABLES
WHERE (@Catalog IS NULL OR TABLE_CATALOG = @Catalog) AND (@Owner IS NULL OR TABLE_SCHEMA = @Owner)
  AND (@Name IS NULL OR TABLE_NAME = @Name) AND (@TableType IS NULL OR TABLE_TYPE = @TableType)
ORDER BY TABLE_CATALOG, TABLE_SCHEMA, TABLE_NAME",
        ["Columns"] =
            Spalten + " AND (@Column IS NULL OR c.COLUMN_NAME = @Column) AND NOT " + InSpaltengruppe + SpaltenReihenfolge,
        // Die Sammlung ohne Bedingung auf die Spaltengruppe.
        ["AllColumns"] =
            Spalten + " AND (@Column IS NULL OR c.COLUMN_NAME = @Column)" + SpaltenReihenfolge,
        ["ColumnSetColumns"] =
            Spalten + " AND " + InSpaltengruppe + SpaltenReihenfolge,
        ["StructuredTypeMembers"] = @"SELECT DB_NAME() AS TYPE_CATALOG, SCHEMA_NAME(tt.schema_id) AS TYPE_SCHEMA, tt.name AS TYPE_NAME, c.name AS MEMBER_NAME,
       CAST(c.column_id AS int) AS ORDINAL_POSITION,
       CAST(OBJECT_DEFINITION(c.default_object_id) AS nvarchar(4000)) AS MEMBER_DEFAULT,
       CAST(CASE c.is_nullable WHEN 1 THEN 'YES' ELSE 'NO' END AS varchar(3)) AS IS_NULLABLE,
       CAST(ISNULL(TYPE_NAME(c.system_type_id), t.name) AS nvarchar(128)) AS DATA_TYPE,
       CAST(COLUMNPROPERTY(c.object_id, c.name, 'charmaxlen') AS int) AS CHARACTER_MAXIMUM_LENGTH,
       CAST(COLUMNPROPERTY(c.object_id, c.name, 'octetmaxlen') AS int) AS CHARACTER_OCTET_LENGTH,
       CAST(CASE WHEN c.system_type_id IN (48, 52, 56, 59, 60, 62, 106, 108, 122, 127) THEN c.precision END AS tinyint) AS NUMERIC_PRECISION,
       CAST(CASE WHEN c.system_type_id IN (48, 52, 56, 60, 106, 108, 122, 127) THEN 10 WHEN c.system_type_id IN (59, 62) THEN 2 END AS smallint) AS NUMERIC_PRECISION_RADIX,
       CAST(CASE WHEN c.system_type_id IN (48, 52, 56, 60, 106, 108, 122, 127) THEN c.scale END AS int) AS NUMERIC_SCALE,
       CAST(CASE WHEN c.system_type_id IN (40, 41, 42, 43) THEN c.scale WHEN c.system_type_id = 58 THEN 0 WHEN c.system_type_id = 61 THEN 3 END AS smallint) AS DATETIME_PRECISION,
       CAST(NULL AS nvarchar(128)) AS CHARACTER_SET_CATALOG, CAST(NULL AS nvarchar(128)) AS CHARACTER_SET_SCHEMA,
       CAST(CASE WHEN c.system_type_id IN (35, 167, 175) THEN SERVERPROPERTY('SqlCharSetName') WHEN c.system_type_id IN (99, 231, 239) THEN N'UNICODE' END AS nvarchar(128)) AS CHARACTER_SET_NAME,
       CAST(NULL AS nvarchar(128)) AS COLLATION_CATALOG
FROM sys.table_types tt
JOIN sys.columns c ON c.object_id = tt.type_table_object_id
LEFT JOIN sys.types t ON t.user_type_id = c.user_type_id
WHERE (@Catalog IS NULL OR DB_NAME() = @Catalog) AND (@Owner IS NULL OR SCHEMA_NAME(tt.schema_id) = @Owner)
  AND (@Type IS NULL OR tt.name = @Type) AND (@Member IS NULL OR c.name = @Member)
ORDER BY TYPE_SCHEMA, TYPE_NAME, ORDINAL_POSITION",
        ["Views"] = @"SELECT TABLE_CATALOG, TABLE_SCHEMA, TABLE_NAME, CHECK_OPTION, IS_UPDATABLE FROM INFORMATION_SCHEMA.VIEWS
WHERE (@Catalog IS NULL OR TABLE_CATALOG = @Catalog) AND (@Owner IS NULL OR TABLE_SCHEMA = @Owner) AND (@Table IS NULL OR TABLE_NAME = @Table)
ORDER BY TABLE_CATALOG, TABLE_SCHEMA, TABLE_NAME",
        ["ViewColumns"] = @"SELECT VIEW_CATALOG, VIEW_SCHEMA, VIEW_NAME, TABLE_CATALOG, TABLE_SCHEMA, TABLE_NAME, COLUMN_NAME FROM INFORMATION_SCHEMA.VIEW_COLUMN_USAGE
WHERE (@Catalog IS NULL OR VIEW_CATALOG = @Catalog) AND (@Owner IS NULL OR VIEW_SCHEMA = @Owner)
  AND (@Table IS NULL OR VIEW_NAME = @Table) AND (@Column IS NULL OR COLUMN_NAME = @Column)
ORDER BY VIEW_CATALOG, VIEW_SCHEMA, VIEW_NAME, TABLE_SCHEMA, TABLE_NAME, COLUMN_NAME",
        ["ProcedureParameters"] = @"SELECT SPECIFIC_CATALOG, SPECIFIC_SCHEMA, SPECIFIC_NAME, ORDINAL_POSITION, PARAMETER_MODE, IS_RESULT, AS_LOCATOR, PARAMETER_NAME,
       -- ein Tabellenparameter heisst bei INFORMATION_SCHEMA 'table type'; SqlClient nennt den Typ selbst (am Orakel gemessen)
       CASE WHEN DATA_TYPE = N'table type'
            THEN ISNULL((SELECT CAST(ty.name AS nvarchar(128)) FROM sys.parameters sp JOIN sys.types ty ON ty.user_type_id = sp.user_type_id
                         WHERE sp.object_id = OBJECT_ID(QUOTENAME(SPECIFIC_SCHEMA) + N'.' + QUOTENAME(SPECIFIC_NAME)) AND sp.name = PARAMETER_NAME), DATA_TYPE)
            ELSE DATA_TYPE END AS DATA_TYPE,
       CAST(CHARACTER_MAXIMUM_LENGTH AS int) AS CHARACTER_MAXIMUM_LENGTH, CAST(CHARACTER_OCTET_LENGTH AS int) AS CHARACTER_OCTET_LENGTH,
       COLLATION_CATALOG, COLLATION_SCHEMA, COLLATION_NAME, CHARACTER_SET_CATALOG, CHARACTER_SET_SCHEMA, CHARACTER_SET_NAME,
       -- wie bei den Spalten: die Typen von SQL Server, auch am KSQL-Zugang
       CAST(NUMERIC_PRECISION AS tinyint) AS NUMERIC_PRECISION, CAST(NUMERIC_PRECISION_RADIX AS smallint) AS NUMERIC_PRECISION_RADIX,
       CAST(NUMERIC_SCALE AS int) AS NUMERIC_SCALE, CAST(DATETIME_PRECISION AS smallint) AS DATETIME_PRECISION, INTERVAL_TYPE,
       CAST(INTERVAL_PRECISION AS smallint) AS INTERVAL_PRECISION
FROM INFORMATION_SCHEMA.PARAMETERS
WHERE (@Catalog IS NULL OR SPECIFIC_CATALOG = @Catalog) AND (@Owner IS NULL OR SPECIFIC_SCHEMA = @Owner)
  AND (@Name IS NULL OR SPECIFIC_NAME = @Name) AND (@Parameter IS NULL OR PARAMETER_NAME = @Parameter)
ORDER BY SPECIFIC_CATALOG, SPECIFIC_SCHEMA, SPECIFIC_NAME, ORDINAL_POSITION",
        ["Procedures"] = @"SELECT SPECIFIC_CATALOG, SPECIFIC_SCHEMA, SPECIFIC_NAME, ROUTINE_CATALOG, ROUTINE_SCHEMA, ROUTINE_NAME, ROUTINE_TYPE, CREATED, LAST_ALTERED
FROM INFORMATION_SCHEMA.ROUTINES
WHERE (@Catalog IS NULL OR SPECIFIC_CATALOG = @Catalog) AND (@Owner IS NULL OR SPECIFIC_SCHEMA = @Owner)
  AND (@Name IS NULL OR SPECIFIC_NAME = @Name) AND (@Type IS NULL OR ROUTINE_TYPE = @Type)
ORDER BY SPECIFIC_CATALOG, SPECIFIC_SCHEMA, SPECIFIC_NAME",
        ["ForeignKeys"] = @"SELECT CONSTRAINT_CATALOG, CONSTRAINT_SCHEMA, CONSTRAINT_NAME, TABLE_CATALOG, TABLE_SCHEMA, TABLE_NAME, CONSTRAINT_TYPE, IS_DEFERRABLE, INITIALLY_DEFERRED
FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS
WHERE CONSTRAINT_TYPE = 'FOREIGN KEY' AND (@Catalog IS NULL OR CONSTRAINT_CATALOG = @Catalog) AND (@Owner IS NULL OR CONSTRAINT_SCHEMA = @Owner)
  AND (@Table IS NULL OR TABLE_NAME = @Table) AND (@Name IS NULL OR CONSTRAINT_NAME = @Name)
ORDER BY CONSTRAINT_CATALOG, CONSTRAINT_SCHEMA, CONSTRAINT_NAME",
        // KeyType: der Typ der Spalte
        ["IndexColumns"] = @"SELECT DB_NAME() AS constraint_catalog, SCHEMA_NAME(o.schema_id) AS constraint_schema, x.name AS constraint_name,
       DB_NAME() AS table_catalog, SCHEMA_NAME(o.schema_id) AS table_schema, o.name AS table_name,
       c.name AS column_name, CAST(ic.key_ordinal AS int) AS ordinal_position, CAST(c.system_type_id AS tinyint) AS KeyType, x.name AS index_name
FROM sys.indexes x
JOIN sys.objects o ON o.object_id = x.object_id
JOIN sys.index_columns ic ON ic.object_id = x.object_id AND ic.index_id = x.index_id
JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
WHERE o.type = 'U' AND x.index_id > 0 AND (@Catalog IS NULL OR DB_NAME() = @Catalog) AND (@Owner IS NULL OR SCHEMA_NAME(o.schema_id) = @Owner)
  AND (@Table IS NULL OR o.name = @Table) AND (@ConstraintName IS NULL OR x.name = @ConstraintName) AND (@Column IS NULL OR c.name = @Column)
ORDER BY table_schema, table_name, index_name, ic.key_ordinal, ic.index_column_id",
        ["Indexes"] = @"SELECT DB_NAME() AS constraint_catalog, SCHEMA_NAME(o.schema_id) AS constraint_schema, x.name AS constraint_name,
       DB_NAME() AS table_catalog, SCHEMA_NAME(o.schema_id) AS table_schema, o.name AS table_name, x.name AS index_name, x.type_desc
FROM sys.indexes x
JOIN sys.objects o ON o.object_id = x.object_id
WHERE o.type = 'U' AND x.index_id > 0 AND (@Catalog IS NULL OR DB_NAME() = @Catalog) AND (@Owner IS NULL OR SCHEMA_NAME(o.schema_id) = @Owner)
  AND (@Table IS NULL OR o.name = @Table) AND (@Name IS NULL OR x.name = @Name)
ORDER BY table_schema, table_name, index_name",
        ["UserDefinedTypes"] = @"SELECT assemblies.name AS assembly_name, types.assembly_class AS udt_name,
       ASSEMBLYPROPERTY(assemblies.name, 'VersionMajor') AS version_major, ASSEMBLYPROPERTY(assemblies.name, 'VersionMinor') AS version_minor,
       ASSEMBLYPROPERTY(assemblies.name, 'VersionBuild') AS version_build, ASSEMBLYPROPERTY(assemblies.name, 'VersionRevision') AS version_revision,
       ASSEMBLYPROPERTY(assemblies.name, 'CultureInfo') AS culture_info, ASSEMBLYPROPERTY(assemblies.name, 'PublicKey') AS public_key,
       types.is_fixed_length, types.max_length, assemblies.create_date AS Create_Date, assemblies.permission_set_desc AS Permission_set_desc
FROM sys.assembly_types types
JOIN sys.assemblies assemblies ON assemblies.assembly_id = types.assembly_id
WHERE (@AssemblyName IS NULL OR assemblies.name = @AssemblyName) AND (@UDTName IS NULL OR types.assembly_class = @UDTName)
ORDER BY assembly_name, udt_name",
    };

    // die Spalten aller Spaltensammlungen, samt den Bedingungen auf Katalog, Schema und Tabelle
    private const string Spalten = @"SELECT c.TABLE_CATALOG, c.TABLE_SCHEMA, c.TABLE_NAME, c.COLUMN_NAME, CAST(c.ORDINAL_POSITION AS int) AS ORDINAL_POSITION, c.COLUMN_DEFAULT, c.IS_NULLABLE, c.DATA_TYPE,
       -- die Zahlen in den Typen von SQL Server (am Orakel gemessen): der KSQL-Zugang liefert INFORMATION_SCHEMA nach der Norm
       CAST(c.CHARACTER_MAXIMUM_LENGTH AS int) AS CHARACTER_MAXIMUM_LENGTH, CAST(c.CHARACTER_OCTET_LENGTH AS int) AS CHARACTER_OCTET_LENGTH,
       CAST(c.NUMERIC_PRECISION AS tinyint) AS NUMERIC_PRECISION, CAST(c.NUMERIC_PRECISION_RADIX AS smallint) AS NUMERIC_PRECISION_RADIX,
       CAST(c.NUMERIC_SCALE AS int) AS NUMERIC_SCALE, CAST(c.DATETIME_PRECISION AS smallint) AS DATETIME_PRECISION,
       c.CHARACTER_SET_CATALOG, c.CHARACTER_SET_SCHEMA, c.CHARACTER_SET_NAME, c.COLLATION_CATALOG,
       k.is_sparse AS IS_SPARSE, k.is_column_set AS IS_COLUMN_SET, k.is_filestream AS IS_FILESTREAM
FROM INFORMATION_SCHEMA.COLUMNS c
JOIN sys.columns k ON k.object_id = OBJECT_ID(QUOTENAME(c.TABLE_SCHEMA) + N'.' + QUOTENAME(c.TABLE_NAME)) AND k.column_id = c.ORDINAL_POSITION
WHERE (@Catalog IS NULL OR c.TABLE_CATALOG = @Catalog) AND (@Owner IS NULL OR c.TABLE_SCHEMA = @Owner) AND (@Table IS NULL OR c.TABLE_NAME = @Table)";

    private const string SpaltenReihenfolge = " ORDER BY c.TABLE_CATALOG, c.TABLE_SCHEMA, c.TABLE_NAME, c.ORDINAL_POSITION";

    // die Spaltengruppe: die SPARSE-Spalten einer Tabelle mit Column Set
    private const string InSpaltengruppe = @"(k.is_sparse = 1 AND EXISTS (SELECT 1 FROM sys.columns g WHERE g.object_id = k.object_id AND g.is_column_set = 1))";

    /// <summary>
    /// Builds the directory once. For each collection it scans the whole Einschraenkungen list, so
    /// the cost is collections times restrictions, paid at type initialization.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, Sammlung> Baue()
    {
        // OrdinalIgnoreCase lets "tables" and "Tables" find the same entry. The stored Sammlung
        // keeps the name as Sammlungen spells it.
        var verzeichnis = new System.Collections.Generic.Dictionary<string, Sammlung>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var (name, _spalten) in TdsSchemaDaten.Sammlungen)
        {
            var parameter = new System.Collections.Generic.List<string>();
            // Only the order of Einschraenkungen fixes the positions. The parameter number in each
            // tuple is not read, so reordering that list changes which restriction is bound to
            // which parameter.
            foreach (var (sammlung, parameternummer, parametername, _) in TdsSchemaDaten.Einschraenkungen)
                if (sammlung == name) parameter.Add(parametername);
            // GetValueOrDefault leaves Abfrage null when Abfragen has no query for this name. If
            // the same name appears twice, the indexer keeps the later entry.
            verzeichnis[name] = new Sammlung(name, Abfragen.GetValueOrDefault(name), parameter.ToArray());
        }
        return verzeichnis;
    }

    private static readonly System.Collections.Generic.Dictionary<string, Sammlung> Verzeichnis = Baue();

    /// <summary>
    /// Die Schemakollektion als <i>DataTable</i> (<i>GetSchema</i>).
    /// </summary>
    public static DataTable Hole(TdsConnection verbindung, string name, string[] einschraenkungen)
    {
        // Runs before the name check, so a connection that is not ready is reported even for the
        // fixed collections.
        verbindung.PruefeBereit();
        // A null name is tested first because Dictionary.TryGetValue throws ArgumentNullException
        // on a null key.
        if (name is null || !Verzeichnis.TryGetValue(name, out var sammlung))
            throw new System.ArgumentException($"Die angeforderte Sammlung ({name}) ist nicht definiert.", nameof(name));
        // Fewer restrictions than parameters are allowed, and Lade binds the missing ones as
        // DBNull. Example: with three parameters, four restrictions throw here, while two
        // restrictions leave the third filter off.
        if (einschraenkungen is not null && einschraenkungen.Length > sammlung.Parameter.Length)
            throw new System.ArgumentException($"Es wurden mehr Einschränkungen bereitgestellt, als das angeforderte Schema ('{sammlung.Name}') unterstützt.", nameof(einschraenkungen));
        // Switches on the stored name, so these case-sensitive patterns match whatever casing the
        // caller used. The five fixed collections use no restriction values, only the count check
        // above.
        return sammlung.Name switch
        {
            // die eine feste Liste für jeden Server
            "MetaDataCollections" => TdsSchemaDaten.MetaDataCollections(),
            // die Werte zur Version des Servers
            "DataSourceInformation" => TdsSchemaDaten.DataSourceInformation(verbindung.ServerVersion),
            // die Liste von SQL Server: die Tabellentypen des Katalogs dazu
            "DataTypes" => MitTabellentypen(verbindung),
            "Restrictions" => TdsSchemaDaten.Restrictions(),
            "ReservedWords" => TdsSchemaDaten.ReservedWords(),
            _ => Lade(verbindung, sammlung, einschraenkungen),
        };
    }

    /// <summary>
    /// Starts from the fixed DataTypes table for the server version. TdsSchemaDaten.Tabellentyp
    /// then adds one entry per table type of the current database, in user_type_id order.
    /// </summary>
    private static DataTable MitTabellentypen(TdsConnection verbindung)
    {
        var tabelle = TdsSchemaDaten.DataTypes(verbindung.ServerVersion);
        using var befehl = verbindung.CreateCommand();
        befehl.CommandText = "SELECT name FROM sys.table_types ORDER BY user_type_id";
        // Places the command in the connection's open transaction, as Lade does for every catalog
        // query.
        befehl.Transaction = verbindung.OffeneTransaktion;
        using var entnehmer = befehl.ExecuteReader();
        while (entnehmer.Read())
            TdsSchemaDaten.Tabellentyp(tabelle, entnehmer.GetString(0));
        return tabelle;
    }

    /// <summary>
    /// Runs the collection's query with one NVarChar parameter per restriction name. It builds a
    /// DataTable whose columns and values come straight from the reader.
    /// </summary>
    private static DataTable Lade(TdsConnection verbindung, Sammlung sammlung, string[]? einschraenkungen)
    {
        using var befehl = verbindung.CreateCommand();
        befehl.CommandText = sammlung.Abfrage;
        befehl.Transaction = verbindung.OffeneTransaktion;

        // Set when any restriction is longer than 128 characters. Example: { null, "dbo", a
        // 200-character name } sets it. Every parameter is then bound as DBNull, and no row is
        // read.
        var langeEinschraenkung = false;
        // A null array is treated like an empty one: every parameter becomes DBNull and every
        // filter is off.
        if (einschraenkungen is not null)
            foreach (var eins in einschraenkungen)
                langeEinschraenkung |= eins is { Length: > Bezeichnerlaenge };
        // Loops over the collection's parameters, not over the caller's restrictions, so every @
        // name in the query text gets a value even when fewer restrictions are given.
        for (var i = 0; i < sammlung.Parameter.Length; i++)
        {
            // Ein Wert, der länger als seine Spaltendefinition (nvarchar(128)) ist, stimmt mit keiner
            // Zeile überein: die Parameter bleiben leer, und die Tabelle bleibt ohne Zeilen.
            var einschraenkung = !langeEinschraenkung && einschraenkungen is not null && i < einschraenkungen.Length ? einschraenkungen[i] : null;
            // C# null becomes DBNull.Value, so the query sees SQL NULL and its IS NULL branch
            // drops that filter.
            befehl.Parameters.Add(new TdsParameter(sammlung.Parameter[i], TdsType.NVarChar) { Size = Bezeichnerlaenge, Value = (object?)einschraenkung ?? System.DBNull.Value });
        }

        // Die Spaltentypen nach dem Entnehmer
        var tabelle = new DataTable(sammlung.Name) { Locale = CultureInfo.InvariantCulture };
        // The query runs even when the flag is set, so the empty table still gets the collection's
        // full column layout.
        using var entnehmer = befehl.ExecuteReader();
        // Column names and CLR types come from the reader. The CASTs in the query text, such as
        // ORDINAL_POSITION to int, therefore decide the DataTable column types.
        for (var i = 0; i < entnehmer.FieldCount; i++) tabelle.Columns.Add(entnehmer.GetName(i), entnehmer.GetFieldType(i));
        // One buffer sized to the field count, refilled by GetValues for each row.
        var werte = new object[entnehmer.FieldCount];
        // With the flag set, the condition fails before the first Read, so the table keeps zero
        // rows.
        while (!langeEinschraenkung && entnehmer.Read())
        {
            entnehmer.GetValues(werte);
            tabelle.Rows.Add(werte);
        }
        // The caller owns the table. The command and the reader are disposed when this method
        // returns.
        return tabelle;
    }
}
