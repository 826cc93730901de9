/*
 * Turns the column descriptions of a result into a read-only list of DbColumn objects and into a
 * DataTable for GetSchemaTable. Spalten wraps each MySpalte, together with its position, in the
 * private DbColumn subclass. Tabelle builds its columns from Kopf, calls Spalten and writes each
 * description into one row, so the indices written in Tabelle must match the order in Kopf.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace Wellavik.Data.MySql.Protokoll;

/// <summary>Die Spaltenbeschreibungen einer Rückmeldung als <see cref="DbColumn"/>-Liste und als Schematabelle.</summary>
internal static class MySpaltenschema
{
	/// <summary>Die Spaltenbeschreibungen als <see cref="ReadOnlyCollection{DbColumn}"/>.</summary>
	public static ReadOnlyCollection<DbColumn> Spalten(MySpalte[] spalten)
	{
		var schemata = new DbColumn[spalten.Length];
		for (var i = 0; i < spalten.Length; i++) schemata[i] = new MySpaltenbeschreibung(spalten[i], i);
		return new ReadOnlyCollection<DbColumn>(schemata);
	}

	/// <summary>Die Beschreibung je Spalte als Tabelle für <see cref="DbDataReader.GetSchemaTable"/>, eine Zeile je Spalte.</summary>
	public static DataTable Tabelle(MySpalte[] spalten)
	{
		var tabelle = new DataTable("SchemaTable") { Locale = CultureInfo.InvariantCulture };
		foreach (var (name, typ) in Kopf) tabelle.Columns.Add(name, typ);
		// One array serves every row: Rows.Add copies the values into a new DataRow, so the next
		// pass may overwrite it.
		var zeile = new object[Kopf.Length];
		// The cast holds because Spalten fills the list only with MySpaltenbeschreibung objects.
		foreach (MySpaltenbeschreibung s in Spalten(spalten))
		{
			zeile[0] = s.ColumnName;
			zeile[1] = s.ColumnOrdinal!.Value;
			zeile[2] = s.ColumnSize!.Value;
			zeile[3] = (object?)s.NumericPrecision ?? DBNull.Value;
			zeile[4] = (object?)s.NumericScale ?? DBNull.Value;
			zeile[5] = s.IsUnique!.Value;
			zeile[6] = s.IsKey!.Value;
			// BaseServerName and BaseCatalogName stay DBNull, and IsIdentity and IsRowVersion are
			// always false.
			zeile[7] = DBNull.Value;
			zeile[8] = DBNull.Value;
			zeile[9] = (object?)s.BaseColumnName ?? DBNull.Value;
			zeile[10] = (object?)s.BaseSchemaName ?? DBNull.Value;
			zeile[11] = (object?)s.BaseTableName ?? DBNull.Value;
			zeile[12] = s.DataType!;
			zeile[13] = s.AllowDBNull!.Value;
			zeile[14] = s.ProviderType;
			zeile[15] = s.IsAliased!.Value;
			zeile[16] = s.IsExpression!.Value;
			zeile[17] = false;
			zeile[18] = s.IsAutoIncrement!.Value;
			zeile[19] = false;
			zeile[20] = s.IsHidden!.Value;
			zeile[21] = s.IsLong!.Value;
			zeile[22] = s.IsReadOnly!.Value;
			zeile[23] = s.DataTypeName!;
			tabelle.Rows.Add(zeile);
		}
		return tabelle;
	}

	private sealed class MySpaltenbeschreibung : DbColumn
	{
		public MySpaltenbeschreibung(MySpalte s, int ordinal)
		{
			var flags = s.Flags;
			long groesse;
			// Text and character columns report their size in characters, derived from the byte
			// length and the character set. Vector columns divide the length by 4, so 64 gives 16.
			if (s.Art is MyArt.Text or MyArt.Zeichen) groesse = MyTypen.Zeichen(s.Laenge, s.Zeichensatz);
			else groesse = s.Art == MyArt.Vektor ? s.Laenge / 4 : s.Laenge;
			ColumnName = s.Name;
			ColumnOrdinal = ordinal;
			// The length is a uint but ColumnSize is an int, so the value is capped at
			// int.MaxValue.
			ColumnSize = (int)Math.Min(groesse, int.MaxValue);
			AllowDBNull = (flags & MyFeldflag.NichtNull) == 0;
			BaseColumnName = s.Basisname;
			BaseSchemaName = s.Schema;
			BaseTableName = s.Basistabelle;
			DataType = s.ClrTyp;
			DataTypeName = s.Typname;
			// Compared ordinally, so a base name that differs only in letter case still counts as
			// an alias.
			IsAliased = !string.Equals(s.Basisname, s.Name, StringComparison.Ordinal);
			IsAutoIncrement = (flags & MyFeldflag.Automatisch) != 0;
			IsExpression = false;
			IsHidden = false;
			IsKey = (flags & MyFeldflag.Primaerschluessel) != 0;
			IsUnique = (flags & MyFeldflag.Eindeutig) != 0;
			IsReadOnly = false;
			// A column counts as long only when its length exceeds 255 and it has the blob flag or
			// a blob type.
			IsLong = s.Laenge > 255 && ((flags & MyFeldflag.Blob) != 0 || s.Typ is MyFeldtyp.TinyBlob or MyFeldtyp.MediumBlob or MyFeldtyp.LongBlob or MyFeldtyp.Blob);
			if (s.Typ is MyFeldtyp.Decimal or MyFeldtyp.NewDecimal)
			{
				// The precision is the length minus one place for the sign unless the column is
				// unsigned, and minus one for the decimal point when there are decimal places. For
				// example, a signed column of length 12 with 2 decimals gives 10. Other types
				// leave NumericPrecision null, which becomes DBNull in the table.
				var stellen = (int)Math.Min(s.Laenge, (uint)int.MaxValue);
				if ((flags & MyFeldflag.OhneVorzeichen) == 0) stellen--;
				if (s.Nachkommastellen > 0) stellen--;
				NumericPrecision = stellen;
			}
			NumericScale = s.Nachkommastellen;
			ProviderType = (int)s.Typ;
			TableName = s.Tabelle;
		}

		public int ProviderType { get; }
		public string TableName { get; }
		/// <summary>
		/// Makes ProviderType and TableName reachable by name through the indexer; all other names
		/// go to the DbColumn base indexer.
		/// </summary>
		public override object this[string property] => property switch
		{
			nameof(ProviderType) => ProviderType,
			nameof(TableName) => TableName,
			_ => base[property],
		};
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
}
