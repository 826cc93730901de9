/*
 * Builds result-set column metadata in two forms: a read-only list of DbColumn objects and a
 * DataTable named "SchemaTable". Tabelle first calls Spalten and then copies each description into
 * one row, following the column order fixed by Kopf. Key, uniqueness, nullability and base-name
 * details come from the column's catalog entry only when schluesselinfo is true. Otherwise they
 * stay null and show up as DBNull in the table.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>
/// Beschreibt die Ergebnisspalten einer Anfrage als <c>GetSchemaTable</c>-Ergebnis.
/// </summary>
internal static class PgSpaltenschema
{
    /// <summary>
    /// The order of these entries must match the indexes 0 to 26 that Tabelle writes into each row,
    /// so adding or moving a header means changing those assignments too.
    /// </summary>
    private static readonly (string Name, Type Typ)[] Kopf =
    [
        ("ColumnName", typeof(string)),
        ("ColumnOrdinal", typeof(int)),
        ("ColumnSize", typeof(int)),
        ("NumericPrecision", typeof(int)),
        ("NumericScale", typeof(int)),
        ("IsUnique", typeof(bool)),
        ("IsKey", typeof(bool)),
        ("BaseServerName", typeof(string)),
        ("BaseCatalogName", typeof(string)),
        ("BaseColumnName", typeof(string)),
        ("BaseSchemaName", typeof(string)),
        ("BaseTableName", typeof(string)),
        ("DataType", typeof(Type)),
        ("AllowDBNull", typeof(bool)),
        ("ProviderType", typeof(int)),
        ("IsAliased", typeof(bool)),
        ("IsExpression", typeof(bool)),
        ("IsIdentity", typeof(bool)),
        ("IsAutoIncrement", typeof(bool)),
        ("IsRowVersion", typeof(bool)),
        ("IsHidden", typeof(bool)),
        ("IsLong", typeof(bool)),
        ("IsReadOnly", typeof(bool)),
        ("DataTypeName", typeof(string)),
        ("TypeOID", typeof(uint)),
        ("TableOID", typeof(uint)),
        ("ColumnAttributeNumber", typeof(short))
    ];

    /// <summary>
    /// Liefert die Spaltenbeschreibungen.
    /// </summary>
    public static ReadOnlyCollection<DbColumn> Spalten(PgSpalte[] spalten, bool schluesselinfo, string server, string datenbank)
    {
        DbColumn[] ergebnis = new DbColumn[spalten.Length];
        for (int i = 0; i < spalten.Length; i++)
        {
            // The loop index becomes the column ordinal, so ordinals run from 0 to spalten.Length
            // - 1 in input order, and an empty input yields an empty collection.
            ergebnis[i] = new PgSpaltenbeschreibung(spalten[i], i, schluesselinfo, server, datenbank);
        }
        return new ReadOnlyCollection<DbColumn>(ergebnis);
    }

    /// <summary>
    /// Liefert die Spaltenbeschreibungen als Tabelle.
    /// </summary>
    public static DataTable Tabelle(PgSpalte[] spalten, bool schluesselinfo, string server, string datenbank)
    {
        var tabelle = new DataTable("SchemaTable") { Locale = CultureInfo.InvariantCulture };
        foreach ((string name, Type typ) in Kopf)
        {
            tabelle.Columns.Add(name, typ);
        }
        // One array is reused for every row: DataRowCollection.Add copies the values into a new
        // row, so overwriting the array on the next pass leaves earlier rows unchanged.
        object?[] zeile = new object?[Kopf.Length];
        foreach (PgSpaltenbeschreibung beschreibung in Spalten(spalten, schluesselinfo, server, datenbank))
        {
            zeile[0] = beschreibung.ColumnName;
            // These null-forgiving reads depend on the constructor always setting ColumnOrdinal,
            // ColumnSize, IsHidden and IsLong, which it does for every column whatever
            // schluesselinfo is.
            zeile[1] = beschreibung.ColumnOrdinal!.Value;
            zeile[2] = beschreibung.ColumnSize!.Value;
            zeile[3] = (object?)beschreibung.NumericPrecision ?? DBNull.Value;
            zeile[4] = (object?)beschreibung.NumericScale ?? DBNull.Value;
            zeile[5] = (object?)beschreibung.IsUnique ?? DBNull.Value;
            zeile[6] = (object?)beschreibung.IsKey ?? DBNull.Value;
            zeile[7] = (object?)beschreibung.BaseServerName ?? DBNull.Value;
            zeile[8] = (object?)beschreibung.BaseCatalogName ?? DBNull.Value;
            zeile[9] = (object?)beschreibung.BaseColumnName ?? DBNull.Value;
            zeile[10] = (object?)beschreibung.BaseSchemaName ?? DBNull.Value;
            zeile[11] = (object?)beschreibung.BaseTableName ?? DBNull.Value;
            zeile[12] = beschreibung.DataType;
            zeile[13] = (object?)beschreibung.AllowDBNull ?? DBNull.Value;
            // ProviderType is the type OID cast to int, while TypeOID at index 24 keeps the
            // unsigned value.
            zeile[14] = (int)beschreibung.TypeOid;
            zeile[15] = (object?)beschreibung.IsAliased ?? DBNull.Value;
            zeile[16] = (object?)beschreibung.IsExpression ?? DBNull.Value;
            zeile[17] = (object?)beschreibung.IsIdentity ?? DBNull.Value;
            zeile[18] = (object?)beschreibung.IsAutoIncrement ?? DBNull.Value;
            // IsRowVersion is written as false for every column rather than read from the
            // description.
            zeile[19] = false;
            zeile[20] = beschreibung.IsHidden!.Value;
            zeile[21] = beschreibung.IsLong!.Value;
            zeile[22] = (object?)beschreibung.IsReadOnly ?? DBNull.Value;
            zeile[23] = beschreibung.DataTypeName;
            zeile[24] = beschreibung.TypeOid;
            zeile[25] = beschreibung.TableOid;
            zeile[26] = beschreibung.ColumnAttributeNumber;
            tabelle.Rows.Add(zeile);
        }
        return tabelle;
    }

    /// <summary>
    /// Beschreibung einer Spalte.
    /// </summary>
    private sealed class PgSpaltenbeschreibung : DbColumn
    {
        /// <summary>
        /// Nutzt die Katalogschluessel der Spalte.
        /// </summary>
        public PgSpaltenbeschreibung(PgSpalte s, int ordinal, bool schluesselinfo, string server, string datenbank)
        {
            // Catalog details are ignored unless key information was requested, so the later null
            // checks also cover a column that has no catalog entry.
            PgKatalogspalte? katalog = schluesselinfo ? s.Katalog : null;
            TypeOid = s.TypOid;
            TableOid = s.TabellenOid;
            ColumnAttributeNumber = s.Spaltennummer;
            ColumnName = s.Name;
            ColumnOrdinal = ordinal;
            DataType = s.Typ.ClrTyp;
            DataTypeName = s.Typname;
            // Groesse and Genauigkeit both derive their results from the type modifier, and
            // Groesse falls back to the type length. Each reports -1 or null when no usable value
            // exists.
            ColumnSize = Groesse(s);
            (int? praezision, int? skala) = Genauigkeit(s);
            NumericPrecision = praezision;
            NumericScale = skala;
            // Because && binds tighter than ||, a column is long if it is Bytea, or if it is Text
            // or Jsonb with a negative type modifier and one of the listed OIDs. Bytea is long
            // regardless of its modifier.
            IsLong = s.Typ.Art is PgArt.Bytea
                || s.Typ.Art is PgArt.Text or PgArt.Jsonb && s.Typmodifikator < 0 &&
                s.Typ.Oid is 25 or 114 or 142 or 3802;
            IsHidden = false;
            BaseServerName = server;
            BaseCatalogName = datenbank;
            if (schluesselinfo)
            {
                // A column with no source table OID, or with an attribute number of zero or below,
                // counts as computed, which makes it both an expression and read-only.
                bool berechnet = s.TabellenOid == 0 || s.Spaltennummer <= 0;
                IsExpression = berechnet;
                IsReadOnly = berechnet;
                IsKey = katalog?.IstSchluessel ?? false;
                IsUnique = katalog?.IstEindeutig ?? false;
                IsAutoIncrement = katalog?.IstAutomatisch ?? false;
                IsIdentity = katalog?.IstIdentitaet ?? false;
                if (katalog is not null)
                {
                    AllowDBNull = !katalog.NichtNull;
                    BaseColumnName = katalog.Spaltenname;
                    BaseTableName = katalog.Tabelle;
                    BaseSchemaName = katalog.Schema;
                    // With an ordinal comparison, a result name that differs from the catalog
                    // column name only in case still counts as aliased.
                    IsAliased = !string.Equals(katalog.Spaltenname, s.Name, StringComparison.Ordinal);
                }
            }
        }

        /// <summary>
        /// Object-Identifikator des Spaltentyps.
        /// </summary>
        public uint TypeOid { get; }

        /// <summary>
        /// Object-Identifikator der Quelle.
        /// </summary>
        public uint TableOid { get; }

        /// <summary>
        /// Spaltennummer in der Quelle.
        /// </summary>
        public short ColumnAttributeNumber { get; }

        /// <summary>
        /// Ergänzt DBColumn.
        /// </summary>
        public override object? this[string property] => property switch
        {
            "TypeOID" => TypeOid,
            "TableOID" => TableOid,
            "ColumnAttributeNumber" => ColumnAttributeNumber,
            _ => base[property]
        };

        /// <summary>
        /// For the two listed OIDs the size is the modifier minus 4, so a modifier of 14 gives 10,
        /// and anything below 4 gives -1. Every other type reports its positive type length or -1.
        /// </summary>
        private static int Groesse(PgSpalte s)
        {
            if (s.Typ.Oid is 1042 or 1043)
            {
                return s.Typmodifikator >= 4 ? s.Typmodifikator - 4 : -1;
            }
            return s.Typlaenge > 0 ? s.Typlaenge : -1;
        }

        private static (int? Praezision, int? Skala) Genauigkeit(PgSpalte s)
        {
            // Non-numeric columns, and numeric columns whose modifier is below 4 (for example an
            // unconstrained modifier of -1), report neither precision nor scale.
            if (s.Typ.Art != PgArt.Numeric || s.Typmodifikator < 4)
            {
                return (null, null);
            }
            int wert = s.Typmodifikator - 4;
            // After 4 is subtracted, precision sits in the high 16 bits and scale in the low 16. A
            // modifier of 655366 leaves 655362, which is (10 << 16) | 2, so the result is
            // precision 10 and scale 2.
            return ((wert >> 16) & 0xFFFF, wert & 0xFFFF);
        }
    }
}
