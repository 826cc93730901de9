/*
 * Builds the in-memory tables that answer the fixed schema-metadata collections for SQL Server:
 * the collection list, restrictions, reserved words, data source information and data types. The
 * two static lists, collections with their identifier-part counts and restriction entries, feed
 * both MetaDataCollections, which counts restrictions per collection, and Restrictions, which
 * numbers them by position, so editing either list changes both results. Each builder gets an
 * empty invariant-culture table from Neu, adds rows positionally and returns it. DataTypes turns a
 * compact flag string per type into boolean columns through Typ and uses the major part of the
 * given server version for its CLR type names. Tabellentyp appends further table-valued types to a
 * table with the DataTypes columns.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace Wellavik.Data.Tds;

/// <summary>
/// Hier stehen die Schemadatentabellen zu den SQL-Server Datenbankschemaanfragen.
/// </summary>
internal static class TdsSchemaDaten
{
  /// <summary>
  /// Hier liegen alle Schemasammlungen. Die zweite Komponente ist die Anzahl der Qualifierteile.
  /// </summary>
  public static readonly (string Sammlung, int Qualifiziererzahl)[] Sammlungen =
  [
    ("MetaDataCollections", 0),
    ("DataSourceInformation", 0),
    ("DataTypes", 0),
    ("Restrictions", 0),
    ("ReservedWords", 0),
    ("Users", 1),
    ("Databases", 1),
    ("Tables", 3),
    ("Columns", 4),
    ("AllColumns", 4),
    ("ColumnSetColumns", 3),
    ("StructuredTypeMembers", 4),
    ("Views", 3),
    ("ViewColumns", 4),
    ("ProcedureParameters", 1),
    ("Procedures", 3),
    ("ForeignKeys", 3),
    ("IndexColumns", 4),
    ("Indexes", 3),
    ("UserDefinedTypes", 1),
  ];

  /// <summary>
  /// Hier liegen alle Einschränkungen.
  /// Das ist eine Liste von Einträgen: (Sammlungsname, Einschränkungsname, Parametername, Voreinstellung).
  /// </summary>
  public static readonly (string Sammlung, string Einschraenkung, string Parameter, string Voreinstellung)[]
    Einschraenkungen =
    [
      ("Users", "User_Name", "@Name", "name"),
      ("Databases", "Name", "@Name", "Name"),
      ("Tables", "Catalog", "@Catalog", "TABLE_CATALOG"),
      ("Tables", "Owner", "@Owner", "TABLE_SCHEMA"),
      ("Tables", "Table", "@Name", "TABLE_NAME"),
      ("Tables", "TableType", "@TableType", "TABLE_TYPE"),
      ("Columns", "Catalog", "@Catalog", "TABLE_CATALOG"),
      ("Columns", "Owner", "@Owner", "TABLE_SCHEMA"),
      ("Columns", "Table", "@Table", "TABLE_NAME"),
      ("Columns", "Column", "@Column", "COLUMN_NAME"),
      ("AllColumns", "Catalog", "@Catalog", "TABLE_CATALOG"),
      ("AllColumns", "Owner", "@Owner", "TABLE_SCHEMA"),
      ("AllColumns", "Table", "@Table", "TABLE_NAME"),
      ("AllColumns", "Column", "@Column", "COLUMN_NAME"),
      ("ColumnSetColumns", "Catalog", "@Catalog", "TABLE_CATALOG"),
      ("ColumnSetColumns", "Owner", "@Owner", "TABLE_SCHEMA"),
      ("ColumnSetColumns", "Table", "@Table", "TABLE_NAME"),
      ("StructuredTypeMembers", "Catalog", "@Catalog", "TYPE_CATALOG"),
      ("StructuredTypeMembers", "Owner", "@Owner", "TYPE_SCHEMA"),
      ("StructuredTypeMembers", "Type", "@Type", "TYPE_NAME"),
      ("StructuredTypeMembers", "Member", "@Member", "MEMBER_NAME"),
      ("Views", "Catalog", "@Catalog", "TABLE_CATALOG"),
      ("Views", "Owner", "@Owner", "TABLE_SCHEMA"),
      ("Views", "Table", "@Table", "TABLE_NAME"),
      ("ViewColumns", "Catalog", "@Catalog", "VIEW_CATALOG"),
      ("ViewColumns", "Owner", "@Owner", "VIEW_SCHEMA"),
      ("ViewColumns", "Table", "@Table", "VIEW_NAME"),
      ("ViewColumns", "Column", "@Column", "COLUMN_NAME"),
      ("ProcedureParameters", "Catalog", "@Catalog", "SPECIFIC_CATALOG"),
      ("ProcedureParameters", "Owner", "@Owner", "SPECIFIC_SCHEMA"),
      ("ProcedureParameters", "Name", "@Name", "SPECIFIC_NAME"),
      ("ProcedureParameters", "Parameter", "@Parameter", "PARAMETER_NAME"),
      ("Procedures", "Catalog", "@Catalog", "SPECIFIC_CATALOG"),
      ("Procedures", "Owner", "@Owner", "SPECIFIC_SCHEMA"),
      ("Procedures", "Name", "@Name", "SPECIFIC_NAME"),
      ("Procedures", "Type", "@Type", "ROUTINE_TYPE"),
      ("IndexColumns", "Catalog", "@Catalog", "db_name()"),
      ("IndexColumns", "Owner", "@Owner", "user_name()"),
      ("IndexColumns", "Table", "@Table", "o.name"),
      ("IndexColumns", "ConstraintName", "@ConstraintName", "x.name"),
      ("IndexColumns", "Column", "@Column", "c.name"),
      ("Indexes", "Catalog", "@Catalog", "db_name()"),
      ("Indexes", "Owner", "@Owner", "user_name()"),
      ("Indexes", "Table", "@Table", "o.name"),
      ("Indexes", "Name", "@Name", "x.name"),
      ("UserDefinedTypes", "assembly_name", "@AssemblyName", "assemblies.name"),
      ("UserDefinedTypes", "udt_name", "@UDTName", "types.assembly_class"),
      ("ForeignKeys", "Catalog", "@Catalog", "CONSTRAINT_CATALOG"),
      ("ForeignKeys", "Owner", "@Owner", "CONSTRAINT_SCHEMA"),
      ("ForeignKeys", "Table", "@Table", "TABLE_NAME"),
      ("ForeignKeys", "Name", "@Name", "CONSTRAINT_NAME"),
    ];

  /// <summary>
  /// Baut die Tabelle Metadatensammlungen.
  /// </summary>
  public static DataTable MetaDataCollections()
  {
    // The three columns must stay in the same order as the values passed to Rows.Add below,
    // because rows are filled by position.
    var ergebnis = Neu("MetaDataCollections",
      ("CollectionName", typeof(string)),
      ("NumberOfRestrictions", typeof(int)),
      ("NumberOfIdentifierParts", typeof(int)));
    // Collections are emitted in the order they are declared, and every collection gets a row even
    // when it has no restrictions, so MetaDataCollections itself reports 0.
    foreach (var (name, teile) in Sammlungen)
    {
      int anzahl_einschraenkungen = 0;
      // Linear scan over all restriction entries; a collection's count is the number of entries
      // whose collection name equals it exactly, with an ordinal, case-sensitive comparison.
      foreach (var e in Einschraenkungen)
      {
        if (e.Sammlung == name)
        {
          anzahl_einschraenkungen++;
        }
      }

      // Example: "Tables" has the entries Catalog, Owner, Table and TableType, so its row is
      // ("Tables", 4, 3); "IndexColumns" has five entries and gives ("IndexColumns", 5, 4).
      ergebnis.Rows.Add(name, anzahl_einschraenkungen, teile);
    }

    return ergebnis;
  }

  /// <summary>
  /// Baut die Tabelle Restriktionen.
  /// </summary>
  public static DataTable Restrictions()
  {
    // Five columns filled positionally; RestrictionNumber is the only computed value, and the rest
    // is copied from the entry tuple.
    var ergebnis = Neu("Restrictions",
      ("CollectionName", typeof(string)),
      ("RestrictionName", typeof(string)),
      ("ParameterName", typeof(string)),
      ("RestrictionDefault", typeof(string)),
      ("RestrictionNumber", typeof(int)));

    // Numbering depends on all entries of one collection being adjacent in the list: the counter
    // restarts at 1 whenever the collection name differs from the previous entry's, so a
    // collection split into two runs would get two sequences that both start at 1.
    string? vorig_name = null;
    // The starting value is never written out, because the first entry's name never equals null
    // and so always takes the reset branch.
    int vorig_nummer = 0;
    foreach (var (sammlung, einschraenkung, parameter, voreinstellung) in Einschraenkungen)
    {
      if (sammlung == vorig_name)
      {
        vorig_nummer++;
      }
      else
      {
        vorig_nummer = 1;
        vorig_name = sammlung;
      }

      // RestrictionNumber is the 1-based position within the collection, for example Procedures:
      // Catalog 1, Owner 2, Name 3, Type 4, after which ForeignKeys restarts at 1.
      ergebnis.Rows.Add(sammlung, einschraenkung, parameter, voreinstellung, vorig_nummer);
    }

    return ergebnis;
  }

  /// <summary>
  /// One space-separated word list; the three groups are joined by concatenation, so every piece
  /// except the last must end in a space, otherwise two words fuse into one. A leading, trailing or
  /// doubled space would make Split produce empty words. A hyphenated word such as END-EXEC stays a
  /// single entry.
  /// </summary>
  const string Woerter =
    // Microsoft—Gerneral purpose words, SQL 92 forbidden
    "ADD EXCEPT PERCENT ALL EXEC PLAN ALTER EXECUTE PRECISION AND EXISTS PRIMARY " +
    "ANY EXIT PRINT AS FETCH PROC ASC FILE PROCEDURE AUTHORIZATION FILLFACTOR PUBLIC " +
    "BACKUP FOR RAISERROR BEGIN FOREIGN READ BETWEEN FREETEXT READTEXT BREAK " +
    "FREETEXTTABLE RECONFIGURE BROWSE FROM REFERENCES BULK FULL REPLICATION BY FUNCTION " +
    "RESTORE CASCADE GOTO RESTRICT CASE GRANT RETURN CHECK GROUP REVOKE CHECKPOINT " +
    "HAVING RIGHT CLOSE HOLDLOCK ROLLBACK CLUSTERED IDENTITY ROWCOUNT COALESCE " +
    "IDENTITY_INSERT ROWGUIDCOL COLLATE IDENTITYCOL RULE COLUMN IF SAVE COMMIT IN SCHEMA " +
    "COMPUTE INDEX SELECT CONSTRAINT INNER SESSION_USER CONTAINS INSERT SET " +
    "CONTAINSTABLE INTERSECT SETUSER CONTINUE INTO SHUTDOWN CONVERT IS SOME CREATE JOIN " +
    "STATISTICS CROSS KEY SYSTEM_USER CURRENT KILL TABLE CURRENT_DATE LEFT TEXTSIZE " +
    "CURRENT_TIME LIKE THEN CURRENT_TIMESTAMP LINENO TO CURRENT_USER LOAD TOP CURSOR " +
    "NATIONAL TRAN DATABASE NOCHECK TRANSACTION DBCC NONCLUSTERED TRIGGER DEALLOCATE " +
    "NOT TRUNCATE DECLARE NULL TSEQUAL DEFAULT NULLIF UNION DELETE OF UNIQUE DENY OFF " +
    "UPDATE DESC OFFSETS UPDATETEXT DISK ON USE DISTINCT OPEN USER DISTRIBUTED " +
    "OPENDATASOURCE VALUES DOUBLE OPENQUERY VARYING DROP OPENROWSET VIEW DUMMY OPENXML " +
    "WAITFOR DUMP OPTION WHEN ELSE OR WHERE END ORDER WHILE ERRLVL OUTER WITH ESCAPE " +
    "OVER WRITETEXT " +
    // Known future reserved words - SQL 92 reserved
    "ABSOLUTE FOUND PRESERVE ACTION FREE PRIOR ADMIN GENERAL PRIVILEGES AFTER GET READS " +
    "AGGREGATE GLOBAL REAL ALIAS GO RECURSIVE ALLOCATE GROUPING REF ARE HOST REFERENCING " +
    "ARRAY HOUR RELATIVE ASSERTION IGNORE RESULT AT IMMEDIATE RETURNS BEFORE INDICATOR " +
    "ROLE BINARY INITIALIZE ROLLUP BIT INITIALLY ROUTINE BLOB INOUT ROW BOOLEAN INPUT " +
    "ROWS BOTH INT SAVEPOINT BREADTH INTEGER SCROLL CALL INTERVAL SCOPE CASCADED " +
    "ISOLATION SEARCH CAST ITERATE SECOND CATALOG LANGUAGE SECTION CHAR LARGE SEQUENCE " +
    "CHARACTER LAST SESSION CLASS LATERAL SETS CLOB LEADING SIZE COLLATION LESS SMALLINT " +
    "COMPLETION LEVEL SPACE CONNECT LIMIT SPECIFIC CONNECTION LOCAL SPECIFICTYPE " +
    "CONSTRAINTS LOCALTIME SQL CONSTRUCTOR LOCALTIMESTAMP SQLEXCEPTION CORRESPONDING " +
    "LOCATOR SQLSTATE CUBE MAP SQLWARNING CURRENT_PATH MATCH START CURRENT_ROLE MINUTE " +
    "STATE CYCLE MODIFIES STATEMENT DATA MODIFY STATIC DATE MODULE STRUCTURE DAY MONTH " +
    "TEMPORARY DEC NAMES TERMINATE DECIMAL NATURAL THAN DEFERRABLE NCHAR TIME DEFERRED " +
    "NCLOB TIMESTAMP DEPTH NEW TIMEZONE_HOUR DEREF NEXT TIMEZONE_MINUTE DESCRIBE NO " +
    "TRAILING DESCRIPTOR NONE TRANSLATION DESTROY NUMERIC TREAT DESTRUCTOR OBJECT TRUE " +
    "DETERMINISTIC OLD UNDER DICTIONARY ONLY UNKNOWN DIAGNOSTICS OPERATION UNNEST " +
    "DISCONNECT ORDINALITY USAGE DOMAIN OUT USING DYNAMIC OUTPUT VALUE EACH PAD VARCHAR " +
    "END-EXEC PARAMETER VARIABLE EQUALS PARAMETERS WHENEVER EVERY PARTIAL WITHOUT " +
    "EXCEPTION PATH WORK EXTERNAL POSTFIX WRITE FALSE PREFIX YEAR FIRST PREORDER ZONE " +
    "FLOAT PREPARE " +
    // Known future reserved words - SQL 92 non-reserved
    "ADA AVG BIT_LENGTH CHAR_LENGTH CHARACTER_LENGTH COUNT EXTRACT FORTRAN INCLUDE " +
    "INSENSITIVE LOWER MAX MIN OCTET_LENGTH OVERLAPS PASCAL POSITION SQLCA SQLCODE " +
    "SQLERROR SUBSTRING SUM TRANSLATE TRIM UPPER";

  /// <summary>
  /// Baut die Tabelle Reservierte Wörter.
  /// </summary>
  public static DataTable ReservedWords()
  {
    var ergebnis = Neu("ReservedWords",
      ("ReservedWord", typeof(string)));

    // Splitting on a single space gives one row per word in string order; no sorting or removal of
    // duplicates is done.
    foreach (string wort in Woerter.Split(' '))
    {
      ergebnis.Rows.Add(wort);
    }

    return ergebnis;
  }

  /// <summary>
  /// Regex-Escape für den ganzbreiten Strich (U+FF3F), der in
  /// Parameternamen als Wortelement zugelassen ist.
  /// </summary>
  private const string GanzbreiterStrich = "\\uff3f";

  /// <summary>
  /// Baut die Tabelle Datenquellinformation.
  /// Die Werte spiegeln das Verhalten des SqlClient.
  /// </summary>
  /// <param name="serverVersion">Serverversion aus der Vorgangsstrecke.</param>
  public static DataTable DataSourceInformation(string serverVersion)
  {
    // The 17 columns are matched by position to the 17 values in the Rows.Add call below, so
    // adding or moving a column means changing both. The escape for the full-width low line is
    // spliced into the character classes of both parameter patterns.
    var ergebnis = Neu("DataSourceInformation",
      ("CompositeIdentifierSeparatorPattern", typeof(string)),
      ("DataSourceProductName", typeof(string)),
      ("DataSourceProductVersion", typeof(string)),
      ("DataSourceProductVersionNormalized", typeof(string)),
      ("GroupByBehavior", typeof(GroupByBehavior)),
      ("IdentifierPattern", typeof(string)),
      ("IdentifierCase", typeof(IdentifierCase)),
      ("OrderByColumnsInSelect", typeof(bool)),
      ("ParameterMarkerFormat", typeof(string)),
      ("ParameterMarkerPattern", typeof(string)),
      ("ParameterNameMaxLength", typeof(int)),
      ("ParameterNamePattern", typeof(string)),
      ("QuotedIdentifierPattern", typeof(string)),
      ("QuotedIdentifierCase", typeof(IdentifierCase)),
      ("StatementSeparatorPattern", typeof(string)),
      ("StringLiteralPattern", typeof(string)),
      ("SupportedJoinOperators", typeof(SupportedJoinOperators)));

    // Das Muster des Bennenungstrennzeichens
    string bennenungstrennmuster =
      "\\.";

    // Das Bennenungsmuster SQL-2000/2005
    string bennenungsmuster_2000 =
      "(^\\[\\p{Lo}\\p{Lu}\\p{Ll}_@#][\\p{Lo}\\p{Lu}\\p{Ll}\\p{Nd}@$#_]*$)|(^\\[[^\\]\\0]|\\]\\]+\\]$)|(^\\\"[^\\\"\\0]|\\\"\\\"+\\\"$)";

    // Das Parametermuster SQL-2000/2005
    string parametermuster_2000 =
      "@[\\p{Lo}\\p{Lu}\\p{Ll}\\p{Lm}_@#][\\p{Lo}\\p{Lu}\\p{Ll}\\p{Lm}\\p{Nd}" +
      GanzbreiterStrich +
      "_@#\\$]*(?=\\s+|$)";

    // Das prüffähige Parameterbestimmermuster
    string parameterverifikationsmuster_2000 =
      "^[\\p{Lo}\\p{Lu}\\p{Ll}\\p{Lm}_@#][\\p{Lo}\\p{Lu}\\p{Ll}\\p{Lm}\\p{Nd}" +
      GanzbreiterStrich +
      "_@#\\$]*(?=\\s+|$)";

    // Das außenliegende Bennenungsmuster
    string bennenungserfassungsmuster_2000 =
      "(([^\\[]|\\]\\])*)";

    // Das Anweisungstrennzeichenmuster
    string anweisungstrennmuster =
      ";";

    // Das textliche Anweisungsmuster
    string textanweisungsmuster_2000 =
      "'(([^']|'')*)'";

    // The server version fills both the raw and the normalized version columns unchanged. With the
    // marker format "{0}", formatting a parameter name yields the name itself. The marker pattern
    // requires a leading '@', while the name pattern is anchored at the start without one. Both
    // need whitespace or end of text after the name. The string-literal pattern accepts doubled
    // quotes inside a literal, as in 'O''Brien'.
    ergebnis.Rows.Add(bennenungstrennmuster,
      "Microsoft SQL Server",
      serverVersion,
      serverVersion,
      GroupByBehavior.Unrelated,
      bennenungsmuster_2000,
      IdentifierCase.Insensitive,
      false,
      "{0}",
      parametermuster_2000,
      128,
      parameterverifikationsmuster_2000,
      bennenungserfassungsmuster_2000,
      IdentifierCase.Insensitive,
      anweisungstrennmuster,
      textanweisungsmuster_2000,
      SupportedJoinOperators.Inner | SupportedJoinOperators.LeftOuter
        | SupportedJoinOperators.RightOuter | SupportedJoinOperators.FullOuter);

    // One row only; callers read the single row of this table.
    return ergebnis;
  }

  /// <summary>
  /// Baut die Tabelle Datentypen.
  /// </summary>
  /// <param name="serverVersion">Serverversion aus der Vorgangsstrecke.</param>
  public static DataTable DataTypes(string serverVersion)
  {
    // The 22 columns are written positionally by Typ in exactly this order, so a change here needs
    // the same change in Typ's Rows.Add.
    var ergebnis = Neu("DataTypes",
      ("TypeName", typeof(string)),
      ("ProviderDbType", typeof(int)),
      ("ColumnSize", typeof(long)),
      ("CreateFormat", typeof(string)),
      ("CreateParameters", typeof(string)),
      ("DataType", typeof(string)),
      ("IsAutoIncrementable", typeof(bool)),
      ("IsBestMatch", typeof(bool)),
      ("IsCaseSensitive", typeof(bool)),
      ("IsFixedLength", typeof(bool)),
      ("IsFixedPrecisionScale", typeof(bool)),
      ("IsLong", typeof(bool)),
      ("IsNullable", typeof(bool)),
      ("IsSearchable", typeof(bool)),
      ("IsSearchableWithLike", typeof(bool)),
      ("IsUnsigned", typeof(bool)),
      ("MaximumScale", typeof(short)),
      ("MinimumScale", typeof(short)),
      ("IsConcurrencyType", typeof(bool)),
      ("IsLiteralSupported", typeof(bool)),
      ("LiteralPrefix", typeof(string)),
      ("LiteralSuffix", typeof(string)));

    // Arguments are name, provider type number, column size, create format, create parameters, CLR
    // type and a 12-character flag string. Example "11011011000-": auto-incrementable, best match,
    // fixed length, fixed precision/scale, nullable and searchable are true; case sensitive, long,
    // searchable with LIKE, unsigned and concurrency type are false; literal support is unknown
    // (DBNull).
    Typ(ergebnis, "smallint", 16, 5, "smallint", null,
      typeof(short), "11011011000-");
    Typ(ergebnis, "int", 8, 10, "int", null,
      typeof(int), "11011011000-");
    Typ(ergebnis, "real", 13, 7, "real", null,
      typeof(float), "01010011000-");
    Typ(ergebnis, "float", 6, 53, "float({0})", "number of bits used to store the mantissa",
      typeof(double), "01010011000-");
    Typ(ergebnis, "money", 9, 19, "money", null,
      typeof(decimal), "00011011000-");
    Typ(ergebnis, "smallmoney", 17, 10, "smallmoney", null,
      typeof(decimal), "00011011000-");
    Typ(ergebnis, "bit", 2, 1, "bit", null,
      typeof(bool), "000100110-0-");
    // Same flags as smallint except position 9, which makes IsUnsigned true for tinyint.
    Typ(ergebnis, "tinyint", 20, 3, "tinyint", null,
      typeof(byte), "11011011010-");
    Typ(ergebnis, "bigint", 0, 19, "bigint", null,
      typeof(long), "11011011000-");
    // Flags "000100010-1-" make this type not nullable and a concurrency type. With only a prefix
    // given, LiteralSuffix stays DBNull, so a literal is written as 0x followed by the bytes.
    Typ(ergebnis, "timestamp", 19, 8, "timestamp", null,
      typeof(byte[]), "000100010-1-", vorsatz: "0x");
    Typ(ergebnis, "binary", 1, 8000, "binary({0})", "length",
      typeof(byte[]), "010100110-0-", vorsatz: "0x");
    // IsLong is true (flag position 5) and the column size is int.MaxValue, 2147483647.
    Typ(ergebnis, "image", 7, int.MaxValue, "image", null,
      typeof(byte[]), "010001100-0-", vorsatz: "0x");
    Typ(ergebnis, "text", 18, int.MaxValue, "text", null,
      typeof(string), "010001101-0-", vorsatz: "'", nachsatz: "'");
    // int.MaxValue >> 1 is 1073741823, half the size used for text.
    Typ(ergebnis, "ntext", 11, int.MaxValue >> 1, "ntext", null,
      typeof(string), "010001101-0-", vorsatz: "N'", nachsatz: "'");
    // Passing a maximum scale of 38 also makes Typ write a minimum scale of 0; types without it
    // get DBNull in both scale columns.
    Typ(ergebnis, "decimal", 5, 38, "decimal({0}, {1})", "precision,scale",
      typeof(decimal), "11010011000-", groessteStellen: 38);
    Typ(ergebnis, "numeric", 5, 38, "numeric({0}, {1})", "precision,scale",
      typeof(decimal), "11010011000-", groessteStellen: 38);
    Typ(ergebnis, "datetime", 4, 23, "datetime", null,
      typeof(DateTime), "010100111-0-", vorsatz: "{ts '", nachsatz: "'}");
    Typ(ergebnis, "smalldatetime", 15, 16, "smalldatetime", null,
      typeof(DateTime), "010100111-0-", vorsatz: "{ts '", nachsatz: "'}");
    // With no size given, ColumnSize is DBNull; the last flag '0' sets IsLiteralSupported to false
    // instead of leaving it unknown.
    Typ(ergebnis, "sql_variant", 23, null, "sql_variant", null,
      typeof(object), "010000110-00");
    Typ(ergebnis, "xml", 25, int.MaxValue, "xml", null,
      typeof(string), "000001100-00");
    Typ(ergebnis, "varchar", 22, int.MaxValue, "varchar({0})", "max length",
      typeof(string), "010000111-0-", vorsatz: "'", nachsatz: "'");
    Typ(ergebnis, "char", 3, int.MaxValue, "char({0})", "length",
      typeof(string), "010100111-0-", vorsatz: "'", nachsatz: "'");
    Typ(ergebnis, "nchar", 10, int.MaxValue >> 1, "nchar({0})", "length",
      typeof(string), "010100111-0-", vorsatz: "N'", nachsatz: "'");
    Typ(ergebnis, "nvarchar", 12, int.MaxValue >> 1, "nvarchar({0})", "max length",
      typeof(string), "010000111-0-", vorsatz: "N'", nachsatz: "'");
    Typ(ergebnis, "varbinary", 21, int.MaxValue >> 1, "varbinary({0})", "max length",
      typeof(byte[]), "010000110-0-", vorsatz: "0x");
    Typ(ergebnis, "uniqueidentifier", 14, 16, "uniqueidentifier", null,
      typeof(Guid), "010100110-0-", vorsatz: "'", nachsatz: "'");
    Typ(ergebnis, "date", 31, 3, "date", null,
      typeof(DateTime), "000110111-0-", vorsatz: "{ts '", nachsatz: "'}");
    // Maximum scale 7 with minimum 0; the create format takes only the scale as its single
    // parameter.
    Typ(ergebnis, "time", 32, 5, "time({0})", "scale",
      typeof(TimeSpan), "000000111-0-", groessteStellen: 7, vorsatz: "{ts '", nachsatz: "'}");
    Typ(ergebnis, "datetime2", 33, 8, "datetime2({0})", "scale",
      typeof(DateTime), "010000111-0-", groessteStellen: 7, vorsatz: "{ts '", nachsatz: "'}");
    Typ(ergebnis, "datetimeoffset", 34, 10, "datetimeoffset({0})", "scale",
      typeof(DateTimeOffset), "010000111-0-", groessteStellen: 7, vorsatz: "{ts '", nachsatz: "'}");

    // CLR-Typen des Servers — die Assemblyfassung folgt der Hauptfassung des Servers.
    int fassung_haupt = Hauptfassung(serverVersion);
    string fassung_muster = fassung_haupt.ToString(CultureInfo.InvariantCulture);

    // (Haupttypname, max. Bytezahl; -1 = max)
    (string, int)[] geometrietypenliste =
    [
      ("SqlHierarchyId", 892),
      ("SqlGeometry", -1),
      ("SqlGeography", -1),
    ];
    // Each of the three CLR types becomes a row with provider type 29 and the listed byte size, -1
    // being stored as is. Format, create parameters and CLR type are DBNull. Flags "---0--11---0"
    // set fixed length false, nullable and searchable true, literal support false, and leave the
    // rest unknown.
    foreach (var (haupttypname, maxgroesse) in geometrietypenliste)
    {
      // The type name is an assembly-qualified string whose version part comes from the server's
      // major version computed above.
      Typ(ergebnis,
        $"Microsoft.SqlServer.Types.{haupttypname}, Microsoft.SqlServer.Types, Version={fassung_muster}.0.0.0, PublicKeyToken=89845dcd8080cc91",
        29,
        maxgroesse,
        null,
        null,
        null,
        "---0--11---0");
    }

    return ergebnis;
  }

  /// <summary>
  /// Baut die Eintragung für einen Tabellenwertparametertyp.
  /// Der Tabellenwerttyp hat den SqlClient-Anbietertyp 30 (SqlDbType.Structured).
  /// </summary>
  /// <param name="tabelle">Die Typtabelle.</param>
  /// <param name="name">Der Typname.</param>
  public static void Tabellentyp(DataTable tabelle, string name)
  {
    // The table must have the DataTypes columns, because Typ adds 22 values by position. Flags
    // "------00---0" make the type neither nullable nor searchable nor literal-capable; every
    // other flag is unknown, and the size is -1.
    Typ(tabelle, name, 30, -1, null, null, null, "------00---0");
  }

  /// <summary>
  /// Ermittelt die Hauptfassung aus der Vorgangsstreckenserverversion.
  /// </summary>
  /// <param name="serverVersion">Textform der Serverversion.</param>
  private static int Hauptfassung(string serverVersion)
  {
    // Ordinal search for the first dot; everything after it (minor, build, revision) is ignored.
    int punkt = serverVersion.IndexOf('.', StringComparison.Ordinal);
    // Without a dot the whole string is the major part, so "16" gives 16; an empty string stays
    // empty and fails to parse below.
    string hauptteil = punkt < 0 ? serverVersion : serverVersion[..punkt];
    // NumberStyles.None accepts digits only: a sign, surrounding whitespace, an empty part or a
    // value beyond int range all fail and yield 0.
    return int.TryParse(hauptteil, NumberStyles.None, CultureInfo.InvariantCulture, out int ergebnis) ? ergebnis : 0;
  }

  /// <summary>
  /// Baut eine Datentypeintragung.
  /// Die Merkmale sind eine Zeichenkette aus '0', '1' und '-' (unbekannt) für:
  /// IsAutoIncrementable, IsBestMatch, IsCaseSensitive, IsFixedLength,
  /// IsFixedPrecisionScale, IsLong, IsNullable, IsSearchable, IsSearchableWithLike,
  /// IsUnsigned, IsConcurrencyType und IsLiteralSupported.
  /// </summary>
  private static void Typ(
    DataTable tabelle,
    string name,
    int anbieterTyp,
    long? groesse,
    string? format,
    string? parameter,
    Type? clrTyp,
    string merkmale,
    short? groessteStellen = null,
    string? vorsatz = null,
    string? nachsatz = null)
  {
    // Any character other than '0' or '1', not just '-', maps to DBNull, so a typo in a flag
    // string silently becomes "unknown".
    static object Wahrheit(char merkmal)
    {
      return merkmal switch
      {
        '0' => false,
        '1' => true,
        _ => DBNull.Value
      };
    }

    // Values go in by column position. Indexes up to 11 are read, so the flag string needs at
    // least twelve characters, and extra characters are ignored. Optional arguments left null
    // become DBNull.Value. MinimumScale is 0 only when a maximum scale is given. Flags 10 and 11
    // sit after the two scale columns to match the column order.
    tabelle.Rows.Add(
      name,
      anbieterTyp,
      groesse ?? (object)DBNull.Value,
      format ?? (object)DBNull.Value,
      parameter ?? (object)DBNull.Value,
      clrTyp?.FullName ?? (object)DBNull.Value,
      Wahrheit(merkmale[0]),
      Wahrheit(merkmale[1]),
      Wahrheit(merkmale[2]),
      Wahrheit(merkmale[3]),
      Wahrheit(merkmale[4]),
      Wahrheit(merkmale[5]),
      Wahrheit(merkmale[6]),
      Wahrheit(merkmale[7]),
      Wahrheit(merkmale[8]),
      Wahrheit(merkmale[9]),
      groessteStellen ?? (object)DBNull.Value,
      groessteStellen.HasValue ? (object)(short)0 : DBNull.Value,
      Wahrheit(merkmale[10]),
      Wahrheit(merkmale[11]),
      vorsatz ?? (object)DBNull.Value,
      nachsatz ?? (object)DBNull.Value
    );
  }

  /// <summary>
  /// Baut eine neue leere Tabelle mit den angegebenen Spalten.
  /// </summary>
  private static DataTable Neu(string name, params (string Name, Type Typ)[] spalten)
  {
    // The invariant locale keeps string comparison, sorting and filtering on the table independent
    // of the current culture.
    var ergebnis = new DataTable(name) { Locale = CultureInfo.InvariantCulture };
    // Columns are added in argument order, which defines the positions every Rows.Add call in this
    // class relies on; a repeated column name would be rejected by Columns.Add.
    foreach (var (feldname, typ) in spalten)
    {
      ergebnis.Columns.Add(feldname, typ);
    }

    return ergebnis;
  }
}
