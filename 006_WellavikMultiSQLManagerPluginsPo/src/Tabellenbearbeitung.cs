using System.Data.Common;
using System.Globalization;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>
/// Tabelle einfuegen und loeschen.
/// </summary>
internal static class Tabellenbearbeitung
{
	/// <summary>
	/// Die Abfrage der Primaerschluesselspalten einer Tabelle.
	/// </summary>
	private const string Schluesselabfrage
		= "SELECT a.attname FROM pg_catalog.pg_index AS x JOIN pg_catalog.pg_attribute AS a ON a.attrelid = x.indrelid AND a.attnum = ANY (x.indkey) WHERE x.indrelid = (SELECT c.oid FROM pg_catalog.pg_class AS c JOIN pg_catalog.pg_namespace AS n ON n.oid = c.relnamespace WHERE n.nspname = $1 AND c.relname = $2 LIMIT 1) AND x.indisprimary";

	/// <summary>
	/// Die Zeilengrenze der Katalogabfragen.
	/// </summary>
	private const int KatalogSprachgrenze = 20000;

	/// <summary>
	/// Die Fremdschluesselabfrage einer Tabelle.
	/// </summary>
	private const string Fremdabfrage
		= "SELECT k.constraint_name, k.column_name, z.table_schema, z.table_name, z.column_name FROM information_schema.table_constraints AS t JOIN information_schema.key_column_usage AS k ON k.constraint_schema = t.constraint_schema AND k.constraint_name = t.constraint_name JOIN information_schema.referential_constraints AS r ON r.constraint_schema = t.constraint_schema AND r.constraint_name = t.constraint_name JOIN information_schema.key_column_usage AS z ON z.constraint_schema = r.unique_constraint_schema AND z.constraint_name = r.unique_constraint_name AND z.ordinal_position = k.position_in_unique_constraint WHERE t.constraint_type = 'FOREIGN KEY' AND t.table_schema = $1 AND t.table_name = $2 ORDER BY k.constraint_name, k.ordinal_position";

	/// <summary>
	/// Der SQL-Dialekt.
	/// </summary>
	internal static readonly SqlDialekt Dialekt = new(
		PgText.Bezeichner,
		Literal,
		Zeilenbegrenzung.Limit,
		"DEFAULT VALUES");

	/// <summary>
	/// Wandelt einen Eintragswert in ein Literal des Typs der Spalte.
	/// </summary>
	/// <param name="wert">Der Wert als Text; oder ein Nichts fuer <c>NULL</c>.</param>
	/// <param name="spalte">Die Spalte.</param>
	/// <returns>Der Ausdruck.</returns>
	/// <remarks>Das Literal erhaelt den Typ der Spalte mit <c>::typ</c>. Ein Wert in Hexform einer <c>bytea</c>-Spalte
	/// wird als <c>'\x...'::bytea</c> geschrieben.</remarks>
	internal static string Literal(string? wert, Tabellenspalte spalte)
	{
		// NULL is written unquoted and without a cast.
		if (wert == null)
		{
			return "NULL";
		}
		// The type must be exactly "bytea". For example, "0xAB01" becomes '\xAB01'::bytea, with
		// wert[2..] dropping the 0x prefix.
		if (spalte.Datentyp == "bytea" && IstHex(wert))
		{
			return "'\\x" + wert[2..] + "'::bytea";
		}
		// Every other value is quoted and cast to the column's type text as given, e.g.
		// '5'::integer. A bytea value not in hex form also takes this path.
		return PgText.Literal(wert) + "::" + spalte.Datentyp;
	}

	/// <summary>
	/// Gibt an, ob ein Zeichenkettenwert die Hexform hat.
	/// </summary>
	/// <param name="wert">Der Wert.</param>
	/// <returns>Ob mit <c>0x</c> angefangen wird, danach nur Hex-Ziffern (beide Gross-Kleinschreibungen) folgen und die Laenge gerade ist.</returns>
	private static bool IstHex(string wert)
	{
		// The length includes the prefix, so an even length means an even number of hex digits.
		// "0xABC" is rejected, while "0x" alone passes and gives an empty bytea literal.
		if (wert.Length < 2 || wert[0] != '0' || (wert[1] != 'x' && wert[1] != 'X') || wert.Length % 2 != 0)
		{
			return false;
		}
		for (int i = 2; i < wert.Length; i++)
		{
			if (!char.IsAsciiHexDigit(wert[i]))
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Der zweiteilige Name einer Tabelle.
	/// </summary>
	/// <param name="tabelle">Der Knoten.</param>
	/// <returns><c>"schema"."tabelle"</c>.</returns>
	internal static string Tabellenname(Knoten tabelle)
	{
		ArgumentNullException.ThrowIfNull(tabelle);
		// Only a table node is accepted; every other node throws before any name is built.
		if (tabelle.Art is not Knotenart.Tabelle)
		{
			throw new ArgumentException($"Der Knoten \"{tabelle.Kennung}\" ist keine Tabelle.", nameof(tabelle));
		}
		return Skripte.Ziel.Von(tabelle).Zweiteilig;
	}

	/// <summary>
	/// Der Spaltenkatalog.
	/// </summary>
	/// <param name="kontext">Der Sitzungskontext.</param>
	/// <param name="ct">Das Abbruchsignal.</param>
	/// <returns>Die Spalten sortiert nach Schema, Tabelle und Stelle.</returns>
	internal static async ValueTask<IReadOnlyList<Katalogspalte>> KatalogAsync(Sitzungskontext kontext, CancellationToken ct)
	{
		ArgumentNullException.ThrowIfNull(kontext);
		// The limit is formatted with the invariant culture so no culture-specific characters
		// reach the SQL. Rows beyond 20000 are not read.
		List<object?[]> zeilen = await Skripte.LiesAsync(
			kontext.Verbindung,
			$"SELECT table_schema, table_name, column_name, data_type FROM information_schema.columns WHERE table_schema NOT IN ('pg_catalog', 'information_schema') ORDER BY table_schema, table_name, ordinal_position LIMIT {KatalogSprachgrenze.ToString(CultureInfo.InvariantCulture)}", [], ct).ConfigureAwait(false);
		List<Katalogspalte> ausgabe = new(zeilen.Count);
		foreach (object?[] r in zeilen)
		{
			string? schema = Skripte.Text(r[0]);
			string? tabelle = Skripte.Text(r[1]);
			string? spalte = Skripte.Text(r[2]);
			// Rows missing a schema, table or column name are skipped; a missing data type becomes
			// an empty string.
			if (schema == null || tabelle == null || spalte == null)
			{
				continue;
			}
			ausgabe.Add(new Katalogspalte(schema, tabelle, spalte, Skripte.Text(r[3]) ?? ""));
		}
		return ausgabe;
	}

	/// <summary>
	/// Der Routinenkatalog.
	/// </summary>
	/// <param name="kontext">Der Sitzungskontext.</param>
	/// <param name="ct">Das Abbruchsignal.</param>
	/// <returns>Die Routinen, sortiert nach Schema und Name.</returns>
	/// <remarks>Nur Eingabeparameter (<c>IN</c>, <c>INOUT</c>) werden gelesen; eine Routine ohne solche zaehlt mit.</remarks>
	internal static async ValueTask<IReadOnlyList<Katalogroutine>> RoutinenAsync(Sitzungskontext kontext, CancellationToken ct)
	{
		ArgumentNullException.ThrowIfNull(kontext);
		// The LEFT JOIN keeps a routine without input parameters as one row with null parameter
		// fields. Ordering by specific_name keeps the rows of each overload together and in
		// parameter order. The row limit counts parameter rows, not routines.
		List<object?[]> zeilen = await Skripte.LiesAsync(
			kontext.Verbindung,
			$"SELECT r.routine_schema, r.routine_name, r.routine_type, r.data_type, p.ordinal_position, p.parameter_name, p.data_type FROM information_schema.routines AS r LEFT JOIN information_schema.parameters AS p ON p.specific_schema = r.specific_schema AND p.specific_name = r.specific_name AND p.parameter_mode IN ('IN', 'INOUT') WHERE r.routine_schema NOT IN ('pg_catalog', 'information_schema') ORDER BY r.routine_schema, r.routine_name, r.specific_name, p.ordinal_position LIMIT {KatalogSprachgrenze.ToString(CultureInfo.InvariantCulture)}", [], ct).ConfigureAwait(false);
		List<(string Schema, string Name, string Art, string? Ergebnis, long? Stelle, string? Argument, string? Typ)> teile = new(zeilen.Count);
		foreach (object?[] r in zeilen)
		{
			string? schema = Skripte.Text(r[0]);
			string? name = Skripte.Text(r[1]);
			// Rows without a schema or name are dropped; a missing routine type becomes an empty
			// string.
			if (schema == null || name == null)
			{
				continue;
			}
			teile.Add((
				schema,
				name,
				Skripte.Text(r[2]) ?? "",
				Skripte.Text(r[3]),
				Skripte.Zahl(r[4]),
				Skripte.Text(r[5]),
				Skripte.Text(r[6])));
		}
		return IKatalog.Fasse(teile);
	}

	/// <summary>
	/// Die Fremdschluessel einer Tabelle.
	/// </summary>
	/// <param name="kontext">Der Sitzungskontext.</param>
	/// <param name="tabelle">Der Knoten.</param>
	/// <param name="ct">Das Abbruchsignal.</param>
	/// <returns>Die Fremdschluessel.</returns>
	internal static ValueTask<IReadOnlyList<Fremdschluessel>> FremdschluesselAsync(Sitzungskontext kontext, Knoten tabelle, CancellationToken ct)
	{
		// Called only for its check, so a node that is not a table throws before any connection is
		// used.
		Tabellenname(tabelle);
		Skripte.Ziel z = Skripte.Ziel.Von(tabelle);
		return Datenbankzugang.MitAsync(kontext, z.Db, async (v, c) =>
		{
			// Schema and table are bound as $1 and $2. Each row pairs a referencing column with
			// the referenced column at the same position of the unique constraint, ordered by
			// constraint name and then column position.
			List<object?[]> zeilen = await Skripte.LiesAsync(v, Fremdabfrage, [z.S, z.N], c).ConfigureAwait(false);
			return Fremdschluessel.Aus(zeilen.Select(r =>
				(Skripte.Text(r[0]), Skripte.Text(r[1]), Skripte.Text(r[2]), Skripte.Text(r[3]), Skripte.Text(r[4]))));
		}, ct);
	}

	/// <summary>
	/// Die Spalten einer Tabelle.
	/// </summary>
	/// <param name="kontext">Der Sitzungskontext.</param>
	/// <param name="tabelle">Der Knoten.</param>
	/// <param name="ct">Das Abbruchsignal.</param>
	/// <returns>Die Spalten in Reihenfolge.</returns>
	/// <remarks>Es werden alle Spalten geliefert; ob eine beschreibbar ist, sagt <c>SkripteTabelle.Beschreibbar</c>.</remarks>
	internal static ValueTask<IReadOnlyList<Tabellenspalte>> SpaltenAsync(Sitzungskontext kontext, Knoten tabelle, CancellationToken ct)
	{
		Tabellenname(tabelle);
		Skripte.Ziel z = Skripte.Ziel.Von(tabelle);
		return Datenbankzugang.MitAsync(kontext, z.Db, async (v, c) =>
		{
			List<SkripteTabelle.Spalte> spalten = await SkripteTabelle.SpaltenAsync(v, z, c).ConfigureAwait(false);
			// Ordinal comparison keeps names that differ only in case apart.
			HashSet<string> schluessel = new(StringComparer.Ordinal);
			List<object?[]> zeilen = await Skripte.LiesAsync(v, Schluesselabfrage, [z.S, z.N], c).ConfigureAwait(false);
			foreach (object?[] r in zeilen)
			{
				string? name = Skripte.Text(r[0]);
				// Null and empty names from the key query are ignored.
				if (name != null && name.Length > 0)
				{
					schluessel.Add(name);
				}
			}
			List<Tabellenspalte> ausgabe = new(spalten.Count);
			foreach (SkripteTabelle.Spalte s in spalten)
			{
				// Nullable is the inverse of NichtNull. A column counts as a key column when it
				// appears in the primary index.
				ausgabe.Add(new Tabellenspalte(s.Name, s.Typ, !s.NichtNull, schluessel.Contains(s.Name), SkripteTabelle.Beschreibbar(s)));
			}
			return (IReadOnlyList<Tabellenspalte>)ausgabe;
		}, ct);
	}
}
