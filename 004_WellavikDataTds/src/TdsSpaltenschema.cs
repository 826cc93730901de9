/*
 * Describes the columns of a result set in the two ADO.NET forms: `Tabelle` builds a `DataTable`
 * with one row per `TdsSpalte`, and `Spalten` wraps each `TdsSpalte` in a `DbColumn` subclass.
 * Both forms take size, precision, scale, long and read-only flags and provider type from the same
 * helper methods, so their values agree. The `schluesselinfo` flag decides whether the full
 * `Tabelle` name is preferred over `TextTabelle` and whether key, alias, expression and hidden
 * flags are filled in. For unknown values the table writes DBNull, while `DbColumn` leaves them
 * null; the 255 marker for precision and scale stays in the table but becomes null in `DbColumn`.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Wellavik.Data.Tds.Protokoll;

namespace Wellavik.Data.Tds;

// Die Spaltenbeschreibungen eines Ergebnissatzes: die Tabelle, die GetSchemaTable() gibt, und die
// GetColumnSchema()-Form (DbColumn) geben hier dieselben Kerninformationen: Namen, Typen, Größen,
// Genauigkeit/Skalierung, Nullbarkeit, Schlüssel/Basis-Spalten/Tabelle soweit der Server sie mitliefert und
// Schreibbarkeit. Die Tabelle hat eine feste, reihenfolgetreue Spaltenzahl.
internal static class TdsSpaltenschema
{
    // 255 = „unbekannt“; so gibt SqlServer für Spalten ohne Zahlenbreite (z. B. nvarchar(max)) die Genauigkeit/
    // Skalierung zurück.
    private const short Keine = 255;

    /// <summary>
    /// The position of each entry is the index `Tabelle` writes into `zeile`: the 31 entries map to
    /// indices 0 to 30. Inserting or moving an entry here means renumbering every `zeile[...]`
    /// assignment to match.
    /// </summary>
    private static readonly (string Name, Type Typ)[] Kopf =
    [
        ("ColumnName", typeof(string)), ("ColumnOrdinal", typeof(int)), ("ColumnSize", typeof(int)), ("NumericPrecision", typeof(short)), ("NumericScale", typeof(short)),
        ("IsUnique", typeof(bool)), ("IsKey", typeof(bool)),
        ("BaseServerName", typeof(string)), ("BaseCatalogName", typeof(string)), ("BaseColumnName", typeof(string)), ("BaseSchemaName", typeof(string)), ("BaseTableName", typeof(string)),
        ("DataType", typeof(Type)), ("AllowDBNull", typeof(bool)),
        ("ProviderType", typeof(int)),
        ("IsAliased", typeof(bool)), ("IsExpression", typeof(bool)), ("IsIdentity", typeof(bool)), ("IsAutoIncrement", typeof(bool)), ("IsRowVersion", typeof(bool)),
        ("IsHidden", typeof(bool)), ("IsLong", typeof(bool)), ("IsReadOnly", typeof(bool)),
        ("ProviderSpecificDataType", typeof(Type)), ("DataTypeName", typeof(string)),
        ("XmlSchemaCollectionDatabase", typeof(string)), ("XmlSchemaCollectionOwningSchema", typeof(string)), ("XmlSchemaCollectionName", typeof(string)), ("UdtAssemblyQualifiedName", typeof(string)),
        ("NonVersionedProviderType", typeof(int)),
        ("IsColumnSet", typeof(bool)),
    ];

    // `schluesselinfo` steht für die angefragte Spalteninfo: ohne sie bleiben Schlüssel-Markierung, Alias,
    // Ausdruckkennung und Versteckt DBNull, und die Tabellenteile kommen aus TextTabelle; die Schreibbarkeitsbits
    // (identitaet, zeilenversion, berechnet, spaltengruppe) kommen immer aus den gelieferten Basisinformationen.
    public static DataTable Tabelle(TdsSpalte[] spalten, bool schluesselinfo)
    {
        // The invariant locale keeps sorting and comparing in the schema table independent of the
        // caller's culture.
        var tabelle = new DataTable("SchemaTable") { Locale = CultureInfo.InvariantCulture };
        foreach (var (name, typ) in Kopf)
            tabelle.Columns.Add(name, typ);
        // One buffer serves every row, because `DataRowCollection.Add(object[])` copies the values
        // into the new row. Each index is overwritten on every pass, so no value carries over from
        // the previous column.
        var zeile = new object[Kopf.Length];
        for (int idx = 0; idx < spalten.Length; idx++)
        {
            var s = spalten[idx];
            // Without requested column info, or when no full name arrived, the table name comes
            // from `TextTabelle`.
            var tabelleDerSpalte = (schluesselinfo ? s.Tabelle : null) ?? s.TextTabelle;
            // Key, alias, expression and hidden flags need both the request and column info
            // delivered for this column; otherwise they stay DBNull.
            var hatSpalteninfo = schluesselinfo && s.HatSpalteninfo;

            zeile[0] = s.Name;
            zeile[1] = idx;
            zeile[2] = Groesse(s);
            zeile[3] = Genauigkeit(s);
            zeile[4] = Skalierung(s);
            // `IsUnique` is set only for rowversion columns; no other uniqueness information is
            // used.
            zeile[5] = s.Zeilenversion;
            zeile[6] = hatSpalteninfo ? (object)s.Schluessel : DBNull.Value;
            // `Teil` counts from the right, so for `["srv","db","dbo","T"]` index 4 yields "srv"
            // and 1 yields "T". A two-part `["dbo","T"]` gives DBNull for server and catalog.
            zeile[7] = Teil(tabelleDerSpalte, 4);
            zeile[8] = Teil(tabelleDerSpalte, 3);
            // The base name replaces the result name only for renamed columns, and only when
            // column info was requested.
            zeile[9] = schluesselinfo && s.Umbenannt ? s.Basisname : s.Name;
            zeile[10] = Teil(tabelleDerSpalte, 2);
            zeile[11] = Teil(tabelleDerSpalte, 1);
            zeile[12] = s.ClrTyp;
            zeile[13] = s.Nullbar;
            zeile[14] = Anbietertyp(s);
            zeile[15] = hatSpalteninfo ? (object)s.Umbenannt : DBNull.Value;
            zeile[16] = hatSpalteninfo ? (object)s.Ausdruck : DBNull.Value;
            // `IsIdentity` and `IsAutoIncrement` both carry `Identitaet`, just as `IsUnique` and
            // `IsRowVersion` both carry `Zeilenversion`.
            zeile[17] = s.Identitaet;
            zeile[18] = s.Identitaet;
            zeile[19] = s.Zeilenversion;
            zeile[20] = hatSpalteninfo ? (object)s.Versteckt : DBNull.Value;
            zeile[21] = IstLang(s);
            zeile[22] = NurLesbar(s);
            zeile[23] = AnbieterspezifischerTyp(s);
            zeile[24] = s.Typname;
            zeile[25] = (object?)s.XmlDatenbank ?? DBNull.Value;
            zeile[26] = (object?)s.XmlSchema ?? DBNull.Value;
            zeile[27] = (object?)s.XmlSammlung ?? DBNull.Value;
            zeile[28] = (object?)s.UdtAssembly ?? DBNull.Value;
            zeile[29] = UnversionierterAnbietertyp(s);
            zeile[30] = s.Spaltengruppe;
            tabelle.Rows.Add(zeile);
        }
        return tabelle;
    }

    /// <summary>
    /// Produces the same information as `Tabelle`, with the ordinal taken from the array position.
    /// </summary>
    public static ReadOnlyCollection<DbColumn> Spalten(TdsSpalte[] spalten, bool schluesselinfo)
    {
        var ergebnis = new List<DbColumn>(spalten.Length);
        for (int idx = 0; idx < spalten.Length; idx++)
            ergebnis.Add(new Beschreibung(spalten[idx], idx, schluesselinfo));
        return new(ergebnis);
    }

    // Eine Tabellenkomponente der Spalte (1-basiert von rechts: Name, Schema, Katalog, Server) als object für die
    // Tabelle (DBNull bei unbesetzt) bzw. null für DbColumn.
    private static object Teil(string[]? tabelle, int vonRechts) =>
        tabelle == null || tabelle.Length < vonRechts || string.IsNullOrEmpty(tabelle[^vonRechts]) ? DBNull.Value : tabelle[^vonRechts];

    /// <summary>
    /// Turns `Teil`'s DBNull into null through the `as string` cast, as `DbColumn` expects.
    /// </summary>
    private static string? TeilOderNull(string[]? tabelle, int vonRechts) => Teil(tabelle, vonRechts) as string;

    /// <summary>
    /// The byte length is reported for fixed-size types, and the character count for N types. For
    /// example, nvarchar(50) arrives with `Hoechst` 100 and reports 50. PLP (max) columns report
    /// `int.MaxValue`.
    /// </summary>
    internal static int Groesse(TdsSpalte s) => s.Art switch
    {
        TdsArt.Char or TdsArt.VarChar or TdsArt.Binary or TdsArt.VarBinary => s.Laengenart == TdsLaengenart.Plp ? int.MaxValue : s.Hoechst,
        TdsArt.NChar or TdsArt.NVarChar => s.Laengenart == TdsLaengenart.Plp ? int.MaxValue : s.Hoechst / 2,
        TdsArt.NText => int.MaxValue / 2,
        TdsArt.Text or TdsArt.Image or TdsArt.Xml => int.MaxValue,
        TdsArt.Udt => s.UdtLaenge is > 0 and < 65535 ? s.UdtLaenge : int.MaxValue,
        TdsArt.Variant => 8009,
        TdsArt.Bit or TdsArt.TinyInt => 1,
        TdsArt.SmallInt => 2,
        TdsArt.Int or TdsArt.Real or TdsArt.SmallMoney or TdsArt.SmallDateTime => 4,
        TdsArt.BigInt or TdsArt.Float or TdsArt.Money or TdsArt.DateTime => 8,
        TdsArt.UniqueIdentifier => 16,
        TdsArt.Decimal or TdsArt.Numeric => 17,
        TdsArt.Date => 3,
        TdsArt.Time => Zeitbytes(s),
        TdsArt.DateTime2 => 3 + Zeitbytes(s),
        TdsArt.DateTimeOffset => 5 + Zeitbytes(s),
        _ => s.Hoechst,
    };

    // Zeitbytes nach Skalierung (TDS): bis 2 → 3, bis 4 → 4, sonst 5.
    private static int Zeitbytes(TdsSpalte s) => s.Skalierung switch
    {
        <= 2 => 3,
        <= 4 => 4,
        _ => 5,
    };

    /// <summary>
    /// Only decimal and numeric report the precision sent by the server; other numeric and datetime
    /// types get fixed values, and everything else gets the 255 marker.
    /// </summary>
    internal static short Genauigkeit(TdsSpalte s) => s.Art switch
    {
        TdsArt.Decimal or TdsArt.Numeric => s.Genauigkeit,
        TdsArt.TinyInt => 3,
        TdsArt.SmallInt => 5,
        TdsArt.Int => 10,
        TdsArt.BigInt => 19,
        TdsArt.Real => 7,
        TdsArt.Float => 15,
        TdsArt.Money => 19,
        TdsArt.SmallMoney => 10,
        TdsArt.DateTime => 23,            // 'YYYY-MM-DD hh:mm:ss[.nnn]'
        TdsArt.SmallDateTime => 16,       // 'YYYY-MM-DD hh:mm'
        _ => Keine,
    };

    /// <summary>
    /// Scale comes from the column for decimal and the time-based types. For example, datetime2(7)
    /// reports 7, and with `Zeitbytes` its size becomes 3 + 5 = 8 bytes.
    /// </summary>
    internal static short Skalierung(TdsSpalte s) => s.Art switch
    {
        TdsArt.Decimal or TdsArt.Numeric or TdsArt.Time or TdsArt.DateTime2 or TdsArt.DateTimeOffset => s.Skalierung,
        TdsArt.DateTime => 3,
        TdsArt.SmallDateTime => 0,        // keine Skalierung, in Minuten gerundet
        _ => Keine,
    };

    /// <summary>
    /// A column is read-only when the server marks it as not writable or when it is computed.
    /// </summary>
    internal static bool NurLesbar(TdsSpalte s) => s.Schreibbarkeit == 0 || s.Berechnet;

    internal static bool IstLang(TdsSpalte s)
    {
        // A UDT length of 0 or 65535 counts as unbounded, which matches the `int.MaxValue` size
        // `Groesse` reports for it.
        bool langerWert = s.Art is TdsArt.Text or TdsArt.NText or TdsArt.Image or TdsArt.Xml
            || (s.Art == TdsArt.Udt && s.UdtLaenge is 0 or 65535);   // herkömmliche CLR wie geometry/geography
        // Pattern `or` binds tighter than `&&`, so this reads as "one of the three variable types
        // and stored as PLP", i.e. the (max) forms.
        bool plpLang = s.Art is TdsArt.VarChar or TdsArt.NVarChar or TdsArt.VarBinary && s.Laengenart == TdsLaengenart.Plp;
        return langerWert || plpLang;
    }

    /// <summary>
    /// These numbers match the `SqlDbType` enum values. A binary or varbinary column flagged as
    /// rowversion reports 19 (`Timestamp`), and unknown kinds fall back to NVarChar (12).
    /// </summary>
    internal static int Anbietertyp(TdsSpalte s) => s.Art switch
    {
        TdsArt.BigInt => 0,
        TdsArt.Binary => s.Zeilenversion ? 19 : 1,
        TdsArt.Bit => 2,
        TdsArt.Char => 3,
        TdsArt.DateTime => 4,
        TdsArt.Decimal or TdsArt.Numeric => 5,
        TdsArt.Float => 6,
        TdsArt.Image => 7,
        TdsArt.Int => 8,
        TdsArt.Money => 9,
        TdsArt.NChar => 10,
        TdsArt.NText => 11,
        TdsArt.NVarChar => 12,
        TdsArt.Real => 13,
        TdsArt.UniqueIdentifier => 14,
        TdsArt.SmallDateTime => 15,
        TdsArt.SmallInt => 16,
        TdsArt.SmallMoney => 17,
        TdsArt.Text => 18,
        TdsArt.TinyInt => 20,
        TdsArt.VarBinary => s.Zeilenversion ? 19 : 21,
        TdsArt.VarChar => 22,
        TdsArt.Variant => 23,
        TdsArt.Xml => 25,
        TdsArt.Udt => 29,
        TdsArt.Date => 31,
        TdsArt.Time => 32,
        TdsArt.DateTime2 => 33,
        TdsArt.DateTimeOffset => 34,
        _ => (int)SqlDbType.NVarChar,
    };

    /// <summary>
    /// Returns the same value as `Anbietertyp`.
    /// </summary>
    private static int UnversionierterAnbietertyp(TdsSpalte s) => Anbietertyp(s);

    // Die SqlTypes-Darstellung der Spalte; Typen ohne eigenen SqlTypes-Vertreter (UDT, Variant) bleiben bei
    // ihrem ClrTyp.
    private static Type AnbieterspezifischerTyp(TdsSpalte s) => s.Art switch
    {
        TdsArt.Bit => typeof(System.Data.SqlTypes.SqlBoolean),
        TdsArt.TinyInt => typeof(System.Data.SqlTypes.SqlByte),
        TdsArt.SmallInt => typeof(System.Data.SqlTypes.SqlInt16),
        TdsArt.Int => typeof(System.Data.SqlTypes.SqlInt32),
        TdsArt.BigInt => typeof(System.Data.SqlTypes.SqlInt64),
        TdsArt.Real => typeof(System.Data.SqlTypes.SqlSingle),
        TdsArt.Float => typeof(System.Data.SqlTypes.SqlDouble),
        TdsArt.Money or TdsArt.SmallMoney => typeof(System.Data.SqlTypes.SqlMoney),
        TdsArt.Decimal or TdsArt.Numeric => typeof(System.Data.SqlTypes.SqlDecimal),
        TdsArt.UniqueIdentifier => typeof(System.Data.SqlTypes.SqlGuid),
        TdsArt.DateTime or TdsArt.SmallDateTime => typeof(System.Data.SqlTypes.SqlDateTime),
        TdsArt.Char or TdsArt.VarChar or TdsArt.Text or TdsArt.NChar or TdsArt.NVarChar or TdsArt.NText => typeof(System.Data.SqlTypes.SqlString),
        TdsArt.Binary or TdsArt.VarBinary or TdsArt.Image => typeof(System.Data.SqlTypes.SqlBinary),
        TdsArt.Xml => typeof(System.Data.SqlTypes.SqlXml),
        _ => s.ClrTyp,
    };

    // Dieselben Informationen in der von ADO.NET festgelegten DbColumn-Form für GetColumnSchema().
    private sealed class Beschreibung : DbColumn
    {
        /// <summary>
        /// Unlike the table row, this constructor turns the 255 marker into null. It leaves the
        /// key, alias, expression and hidden flags null when column info is missing, instead of
        /// writing DBNull.
        /// </summary>
        public Beschreibung(TdsSpalte s, int stelle, bool schluesselinfo)
        {
            ColumnName = s.Name;
            ColumnOrdinal = stelle;
            ColumnSize = Groesse(s);
            short genauigkeit = Genauigkeit(s);
            short skalierung = Skalierung(s);
            NumericPrecision = genauigkeit == Keine ? null : genauigkeit;
            NumericScale = skalierung == Keine ? null : skalierung;
            DataType = s.ClrTyp;
            DataTypeName = s.Typname;
            AllowDBNull = s.Nullbar;
            // A chained assignment gives both properties the identity flag.
            IsIdentity = IsAutoIncrement = s.Identitaet;
            IsLong = TdsSpaltenschema.IstLang(s);
            IsReadOnly = TdsSpaltenschema.NurLesbar(s);
            // Mirrors the table: `IsUnique` is only true for rowversion columns.
            IsUnique = s.Zeilenversion;
            // Die Schlüssel-Kennzeichnungen liefert die Gegenstelle nur mit, wenn die Spalteninfo angefragt wurde;
            // ohne sie kommen die Tabellenkomponenten aus TextTabelle.
            var tabelle = (schluesselinfo ? s.Tabelle : null) ?? s.TextTabelle;
            // The same right-to-left component order applies here as in `Tabelle`: 4 is server, 3
            // catalog, 2 schema, 1 table.
            BaseServerName = TdsSpaltenschema.TeilOderNull(tabelle, 4);
            BaseCatalogName = TdsSpaltenschema.TeilOderNull(tabelle, 3);
            BaseSchemaName = TdsSpaltenschema.TeilOderNull(tabelle, 2);
            BaseTableName = TdsSpaltenschema.TeilOderNull(tabelle, 1);
            BaseColumnName = schluesselinfo && s.Umbenannt ? s.Basisname : s.Name;
            // The same double condition as `hatSpalteninfo` in `Tabelle`, so both schema forms
            // fill these flags in the same cases.
            if (schluesselinfo && s.HatSpalteninfo)
            {
                IsKey = s.Schluessel;
                IsAliased = s.Umbenannt;
                IsExpression = s.Ausdruck;
                IsHidden = s.Versteckt;
            }
        }
    }
}
