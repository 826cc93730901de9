/*
 * Exposes parsed result columns as the ADO.NET schema in two shapes: a read-only DbColumn list and
 * the DataTable that GetSchemaTable returns. Tabelle builds its rows from Spalten, so both shapes
 * share the single derivation in MySpaltenbeschreibung's constructor. Each position in a row array
 * written by Tabelle is tied to the entry at the same index in Kopf, so adding or reordering a
 * column means changing both together.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace Wellavik.Data.MySql.Protokoll;

/// <summary>
/// <see cref="DbColumn"/>-Abbild einer <see cref="MySpalte"/>.
/// </summary>
internal static class MySpaltenschema
{
    /// <summary>
    /// Spaltenschema als <see cref="DbColumn"/>-Liste.
    /// </summary>
    public static ReadOnlyCollection<DbColumn> Spalten(MySpalte[] spalten)
    {
        // The array index becomes ColumnOrdinal, so ordinals follow the order in which the column
        // packets arrived.
        DbColumn[] ergebnis = new DbColumn[spalten.Length];
        for (int i = 0; i < spalten.Length; i++)
        {
            ergebnis[i] = new MySpaltenbeschreibung(spalten[i], i);
        }

        return new ReadOnlyCollection<DbColumn>(ergebnis);
    }

    /// <summary>
    /// Spaltenschema als Tabelle, wie <c>GetSchemaTable</c> sie liefert.
    /// </summary>
    public static DataTable Tabelle(MySpalte[] spalten)
    {
        // The table's culture is fixed to the invariant culture rather than taken from the current
        // thread.
        DataTable tabelle = new("SchemaTable")
        {
            Locale = CultureInfo.InvariantCulture,
        };
        foreach ((string name, Type typ) in Kopf)
        {
            _ = tabelle.Columns.Add(name, typ);
        }

        // One array serves every row; each Rows.Add takes the current values into a new row before
        // the next iteration overwrites them.
        object[] zeile = new object[Kopf.Length];
        foreach (MySpaltenbeschreibung s in Spalten(spalten))
        {
            zeile[0] = s.ColumnName;
            // The constructor sets every value read here with the null-forgiving operator, so
            // these never hold null.
            zeile[1] = s.ColumnOrdinal!.Value;
            zeile[2] = s.ColumnSize!.Value;
            // NumericPrecision is only set for decimal field types; for all others the null
            // becomes DBNull.
            zeile[3] = (object?)s.NumericPrecision ?? DBNull.Value;
            zeile[4] = (object?)s.NumericScale ?? DBNull.Value;
            zeile[5] = s.IsUnique!.Value;
            zeile[6] = s.IsKey!.Value;

            // Server- und Katalogname bleiben leer.
            zeile[7] = DBNull.Value;
            zeile[8] = DBNull.Value;
            zeile[9] = s.BaseColumnName ?? (object)DBNull.Value;
            zeile[10] = s.BaseSchemaName ?? (object)DBNull.Value;
            zeile[11] = s.BaseTableName ?? (object)DBNull.Value;
            zeile[12] = s.DataType;
            zeile[13] = s.AllowDBNull!.Value;
            zeile[14] = s.ProviderType;
            zeile[15] = s.IsAliased!.Value;
            zeile[16] = s.IsExpression!.Value;

            // IsIdentity und IsRowVersion sind nie gesetzt.
            zeile[17] = false;
            zeile[18] = s.IsAutoIncrement!.Value;
            zeile[19] = false;
            zeile[20] = s.IsHidden!.Value;
            zeile[21] = s.IsLong!.Value;
            zeile[22] = s.IsReadOnly!.Value;
            zeile[23] = s.DataTypeName;
            _ = tabelle.Rows.Add(zeile);
        }

        return tabelle;
    }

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
    ];

    private sealed class MySpaltenbeschreibung : DbColumn
    {
        public MySpaltenbeschreibung(MySpalte s, int ordinal)
        {
            MyFeldflag f = s.Flags;
            // Text and byte columns convert the byte length to characters via the collation;
            // vector columns divide by 4, so length 12 gives 3; all others keep the raw length.
            // ColumnSize then clamps, so a length of 4294967295 becomes 2147483647.
            long Feldbreite = s.Art is MyArt.Text or MyArt.Bytes
                ? MyTypen.Zeichen(s.Laenge, s.Zeichensatz)
                : s.Art == MyArt.Vektor ? s.Laenge / 4 : s.Laenge;
            ColumnName = s.Name;
            ColumnOrdinal = ordinal;
            ColumnSize = (int)Math.Min(Feldbreite, int.MaxValue);
            AllowDBNull = (f & MyFeldflag.NichtNull) == 0;
            BaseColumnName = s.Basisname;
            BaseSchemaName = s.Schema;
            BaseTableName = s.Basistabelle;
            DataType = s.ClrTyp;
            DataTypeName = s.Typname;
            // Compared ordinally, so a column whose base name is empty, such as a computed
            // expression, counts as aliased.
            IsAliased = !string.Equals(s.Basisname, s.Name, StringComparison.Ordinal);
            IsAutoIncrement = (f & MyFeldflag.Automatisch) != 0;
            IsExpression = false;
            IsHidden = false;
            IsKey = (f & MyFeldflag.Primaerschluessel) != 0;
            IsUnique = (f & MyFeldflag.Eindeutig) != 0;
            IsReadOnly = false;
            // Long needs both a length above 255 and either the Blob flag or one of the four blob
            // field types.
            IsLong = s.Laenge > 0xFF && ((f & MyFeldflag.Blob) != 0 || s.Typ is MyFeldtyp.Blob or MyFeldtyp.TinyBlob or MyFeldtyp.MediumBlob or MyFeldtyp.LongBlob);

            // Precision is the reported length minus one for the sign when the column is signed
            // and minus one for the decimal point when there are decimals; a signed column of
            // length 12 with 2 decimals gives 10.
            if (s.Typ is MyFeldtyp.Decimal or MyFeldtyp.NewDecimal)
            {
                var vollstaendig = (int)Math.Min(s.Laenge, int.MaxValue);
                if ((f & MyFeldflag.OhneVorzeichen) == 0)
                {
                    vollstaendig--;
                }

                if (s.Nachkommastellen > 0)
                {
                    vollstaendig--;
                }

                NumericPrecision = vollstaendig;
            }

            NumericScale = s.Nachkommastellen;
            ProviderType = (int)s.Typ;
            TableName = s.Tabelle;
        }

        public int ProviderType { get; }

        public string TableName { get; }

        /// <summary>
        /// Name-based lookups also reach ProviderType and TableName, which the base class does not
        /// know; all other names fall through to the base indexer.
        /// </summary>
        public override object? this[string property] =>
            property switch
            {
                "ProviderType" => ProviderType,
                "TableName" => TableName,
                _ => base[property],
            };
    }
}
