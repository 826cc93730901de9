/*
 * Reads PostgreSQL catalog data: all columns in user schemas, routines with their input
 * parameters, and per-table column details with primary-key flags. It also defines the SQL dialect
 * used when writing values back, which turns each value into a typed literal. Catalog reads are
 * capped at 20000 rows with a 32 MiB read buffer, and every text cell passes through Skripte.Text
 * with a limit of 512.
 */
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

internal static class Tabellenbearbeitung
{
	private const int KatalogGrenze = 20000;
	private const int Puffergroesse = 33554432;
	private const int Textgrenze = 512;

	/// <summary>
	/// Takes the schema as $1 and the table name as $2, and yields the names of the columns in the
	/// table's primary-key index, matched through attnum = ANY (indkey).
	/// </summary>
	private const string Schluesselabfrage =
		"SELECT a.attname FROM pg_catalog.pg_index AS x JOIN pg_catalog.pg_attribute AS a ON a.attrelid = x.indrelid AND a.attnum = ANY (x.indkey) " +
		"WHERE x.indrelid = (SELECT c.oid FROM pg_catalog.pg_class AS c JOIN pg_catalog.pg_namespace AS n ON n.oid = c.relnamespace " +
		"WHERE n.nspname = $1 AND c.relname = $2 LIMIT 1) AND x.indisprimary";

	/// <summary>
	/// Identifiers are quoted by PgText.Bezeichner and values are built by Literal below; DEFAULT
	/// VALUES is PostgreSQL's INSERT form that fills every column with its default.
	/// </summary>
	internal static readonly SqlDialekt Dialekt = new(
		PgText.Bezeichner,
		Literal,
		Zeilenbegrenzung.Begrenzend,
		"DEFAULT VALUES");

	internal static async ValueTask<IReadOnlyList<Katalogspalte>> KatalogAsync(Sitzungskontext kontext, CancellationToken ct)
	{
		ArgumentNullException.ThrowIfNull(kontext);
		var zeilen = await Skripte.LiesAsync(kontext.Verbindung,
			"SELECT table_schema, table_name, column_name, data_type FROM information_schema.columns " +
			"WHERE table_schema NOT IN ('pg_catalog', 'information_schema') ORDER BY table_schema, table_name, ordinal_position " +
			"LIMIT " + KatalogGrenze.ToString(System.Globalization.CultureInfo.InvariantCulture),
			Array.Empty<string>(), ct, Puffergroesse).ConfigureAwait(false);
		// Rows whose schema, table or column text comes back null are dropped; a null data type
		// becomes an empty string.
		var ergebnis = new List<Katalogspalte>(zeilen.Count);
		foreach (var zeile in zeilen) {
			var schema = Skripte.Text(zeile[0], Textgrenze);
			var tabelle = Skripte.Text(zeile[1], Textgrenze);
			var spalte = Skripte.Text(zeile[2], Textgrenze);
			if (schema is not null && tabelle is not null && spalte is not null) {
				ergebnis.Add(new Katalogspalte(schema, tabelle, spalte, Skripte.Text(zeile[3], Textgrenze) ?? ""));
			}
		}
		return ergebnis;
	}

	internal static async ValueTask<IReadOnlyList<Katalogroutine>> RoutinenAsync(Sitzungskontext kontext, CancellationToken ct)
	{
		ArgumentNullException.ThrowIfNull(kontext);
		// The LEFT JOIN keeps a routine without IN or INOUT parameters as one row with null
		// parameter columns. The ordering keeps each overload's rows together, sorted by parameter
		// position, before IKatalog.Fasse receives them.
		var zeilen = await Skripte.LiesAsync(kontext.Verbindung,
			"SELECT r.routine_schema, r.routine_name, r.routine_type, r.data_type, " +
			"p.ordinal_position, p.parameter_name, p.data_type FROM information_schema.routines AS r " +
			"LEFT JOIN information_schema.parameters AS p ON p.specific_schema = r.specific_schema AND p.specific_name = r.specific_name " +
			"AND p.parameter_mode IN ('IN', 'INOUT') WHERE r.routine_schema NOT IN ('pg_catalog', 'information_schema') " +
			"ORDER BY r.routine_schema, r.routine_name, r.specific_name, p.ordinal_position LIMIT " +
				KatalogGrenze.ToString(System.Globalization.CultureInfo.InvariantCulture),
			Array.Empty<string>(), ct, Puffergroesse).ConfigureAwait(false);
		var ergebnis = new List<(string Schema, string Name, string Art, string? Rueckgabe, long? Position, string? ParameterName, string? ParameterTyp)>(zeilen.Count);
		foreach (var zeile in zeilen) {
			var schema = Skripte.Text(zeile[0], Textgrenze);
			var name = Skripte.Text(zeile[1], Textgrenze);
			if (schema is not null && name is not null) {
				ergebnis.Add((
					schema,
					name,
					Skripte.Text(zeile[2], Textgrenze) ?? "",
					Skripte.Text(zeile[3], Textgrenze),
					Skripte.Zahl(zeile[4]),
					Skripte.Text(zeile[5], Textgrenze),
					Skripte.Text(zeile[6], Textgrenze)));
			}
		}
		return IKatalog.Fasse(ergebnis);
	}

	internal static ValueTask<IReadOnlyList<Tabellenspalte>> SpaltenAsync(Sitzungskontext kontext, Knoten tabelle, CancellationToken ct)
	{
		// Called only for its check: it throws before any database work when the node is not a
		// table or a partitioned table.
		Tabellenname(tabelle);
		var ziel = Skripte.Ziel.Von(tabelle);
		return Datenbankzugang.MitAsync(kontext, ziel.Db, async (v, c) => {
			var spalten = await SkripteTabelle.SpaltenAsync(v, ziel, c).ConfigureAwait(false);
			var schluessel = new HashSet<string>(StringComparer.Ordinal);
			foreach (var zeile in await Skripte.LiesAsync(v, Schluesselabfrage, new[] { ziel.S, ziel.N }, c, Puffergroesse).ConfigureAwait(false)) {
				var name = Skripte.Text(zeile[0], Textgrenze);
				if (name is { Length: > 0 }) {
					schluessel.Add(name);
				}
			}
			var ergebnis = new List<Tabellenspalte>(spalten.Count);
			foreach (var spalte in spalten) {
				// A column counts as nullable when it is not marked NichtNull. It counts as a key
				// when its name matches a primary-key column exactly, because the set compares
				// ordinally.
				ergebnis.Add(new Tabellenspalte(spalte.Name, spalte.Typ, !spalte.NichtNull, schluessel.Contains(spalte.Name), SkripteTabelle.Beschreibbar(spalte)));
			}
			return (IReadOnlyList<Tabellenspalte>)ergebnis;
		}, ct);
	}

	internal static string Tabellenname(Knoten tabelle)
	{
		ArgumentNullException.ThrowIfNull(tabelle);
		if (tabelle.Art is not (Knotenart.Tabelle or Knotenart.Partitionstabelle)) {
			throw new ArgumentException("Der Knoten \"" + tabelle.Kennung + "\" ist keine Tabelle.", nameof(tabelle));
		}
		return Skripte.Ziel.Von(tabelle).Zweiteilig;
	}

	internal static string Literal(string? wert, Tabellenspalte spalte)
	{
		if (wert is null) {
			return "NULL";
		}
		// For a bytea column, a value like "0xDEAD" becomes '\xDEAD'::bytea. Any other value is
		// quoted by PgText.Literal and cast to the column's type, so the value 5 on an integer
		// column gets "::integer" appended.
		if (spalte.Datentyp == "bytea" && IstHex(wert)) {
			return "'\\x" + wert[2..] + "'::bytea";
		}
		return PgText.Literal(wert) + "::" + spalte.Datentyp;
	}

	private static bool IstHex(string wert)
	{
		// Requires a 0x or 0X prefix, an even total length and only hex digits after the prefix,
		// so "0xABC" fails and "0x" alone passes as empty data.
		if (wert.Length < 2 || wert[0] != '0' || (wert[1] is not 'x' and not 'X') || wert.Length % 2 != 0) {
			return false;
		}
		for (var i = 2; i < wert.Length; i++) {
			if (!char.IsAsciiHexDigit(wert[i])) {
				return false;
			}
		}
		return true;
	}
}
