using System.Data.Common;
using System.Globalization;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Baumaufnahme des SQL-Server-Dialekts. Unter einer Verbindung hängen die Zugangszeilen, die
/// Einstellungen und die Schemata der Zusatzbereiche. Die Einstellungen gliedern sich in
/// Dialekt-Knoten (Merkmal <c>ebene=dialekt</c>, <c>dialekt=…</c>). Darunter folgen Namensgut-Knoten
/// (Merkmal <c>ebene=praefix</c>, <c>dialekt=…</c>, <c>praefix=…</c>), wo ein Name einen Punkt oder
/// Unterstrich als Trenner trägt.
/// Ein Blatt — je Einstellung — trägt <c>name</c>, <c>dialekt</c> und die aufgenommenen Spalten als
/// Merkmale (vorgabe nur außerhalb von Geheimnissen).
/// </summary>
internal static class BaumErweiterung
{
	/// <summary>Die Kennung des Zusatzbereichs der Einstellungen.</summary>
	private const string KennungEinstellungen = "einstellungen";

	/// <summary>
	/// Der T-SQL-Ausdruck des Namensgutes: der Text vor dem ersten Punkt oder Unterstrich, ohne
	/// Trenner der ganze Name.
	/// </summary>
	private const string Praefix = "LEFT(e.name, PATINDEX('%[._]%', e.name + '.') - 1)";

	/// <summary>Die aufgenommenen Spalten des Blatts — der Name vorn, die Merkmale dahinter.</summary>
	private const string Spalten = "e.name, e.wert, e.typ, e.einheit, e.vorgabe, e.minimum, e.maximum, e.wirkung, e.nur_lesen, e.nur_global, e.zugang_aktiv, e.gruppe";

	/// <summary>
	/// Die Kinder des Ordners an der Verbindung — die Zugangszeilen zuerst, dann die Dialekte der
	/// Einstellungen oder, bei nicht gestartetem Katalog, die begründete Hinweiszeile, zuletzt die
	/// Schemaknoten.
	/// </summary>
	internal static async ValueTask<List<Knoten>> OrdnerKinderAsync(Sitzungskontext kontext, CancellationToken ct)
	{
		var liste = new List<Knoten>();

		IReadOnlyList<Zusatzbereich> zusatz = kontext.Faehigkeiten.Zusatz;
		// Zuerst die Zugangszeilen — dann erst die Werte.
		foreach (Zusatzbereich eintrag in zusatz)
		{
			// The three loops run in this order so that access lines come first, then the
			// settings, then the schemas. The comparison is ordinal, so "Zugang:" does not match.
			if (eintrag.Kennung.StartsWith("zugang:", StringComparison.Ordinal))
			{
				liste.Add(Zugang(eintrag));
			}
		}

		foreach (Zusatzbereich eintrag in zusatz)
		{
			if (eintrag.Kennung != KennungEinstellungen)
			{
				continue;
			}

			// Only an active catalog is queried. An inactive one yields a single non-expandable
			// line showing the shortened reason.
			if (eintrag.Aktiv)
			{
				liste.AddRange(await LadeDialekteAsync(kontext.Verbindung, ct).ConfigureAwait(false));
			}
			else
			{
				liste.Add(new Knoten(Knotenart.DialektEinstellungen, "ext/" + eintrag.Kennung, eintrag.Anzeigename,
					null, false, Kuerze(eintrag.Grund), null));
			}
		}

		// Die Schemata von GraphQL und Redis als eigene Knoten an der Verbindung; bei „aktiv = 0"
		// mit dem Grund.
		foreach (Zusatzbereich eintrag in zusatz)
		{
			if (eintrag.Kennung is "graphql" or "redis")
			{
				liste.Add(Schema(eintrag, kontext.Verbindung.Database));
			}
		}

		return liste;
	}

	/// <summary>Kürzt einen Text über 256 Zeichen auf 255 Zeichen und eine Auslassung.</summary>
	private static string? Kuerze(string? text)
	{
		// The cut keeps the result at most 256 characters long. For example, a 300-character
		// reason becomes 255 characters plus "…", 256 in total. A 256-character text is kept
		// unchanged.
		return text is null || text.Length <= 256 ? text : text[..255] + "…";
	}

	/// <summary>Der Knoten einer Zugangszeile.</summary>
	private static Knoten Zugang(Zusatzbereich z)
	{
		// Everything after "zugang:" is the dialect; "zugang:x" gives "x", and the joker
		// "zugang:*" gives "*".
		string dialekt = z.Kennung["zugang:".Length..];
		var merkmale = new Dictionary<string, string>(StringComparer.Ordinal)
		{
			["dialekt"] = dialekt,
			["aktiv"] = z.Aktiv ? "1" : "0"
		};
		if (z.Grund is not null)
		{
			merkmale["grund"] = Kuerze(z.Grund)!;
		}

		// Beim Jokerzugang zeigt die inaktive Zeile den Grund statt „nicht gestartet".
		string wirkung = z.Aktiv
			? "gestartet"
			: z.Kennung == "zugang:*"
				? Kuerze(z.Grund)!
				: "nicht gestartet";

		return new Knoten(Knotenart.LeitungsZugang, "ext/" + BaumKataloge.Kennungsteil(z.Kennung),
			z.Anzeigename, null, false, wirkung, merkmale);
	}

	/// <summary>
	/// Der Schemaknoten eines Zusatzbereichs (GraphQL oder Redis) — aufklappbar, bei inaktivem
	/// Bereich mit dem Grund.
	/// </summary>
	private static Knoten Schema(Zusatzbereich z, string? datenbank)
	{
		var merkmale = new Dictionary<string, string>(2, StringComparer.Ordinal)
		{
			["aktiv"] = z.Aktiv ? "1" : "0"
		};
		if (z.Grund is not null)
		{
			merkmale["grund"] = Kuerze(z.Grund)!;
		}

		// An empty database name becomes null in the Objektname. The connection's database is then
		// used when the schema is expanded.
		return new Knoten(Knotenart.SchemaObjekte, "ext/schema:" + BaumKataloge.Kennungsteil(z.Kennung),
			z.Kennung, new Objektname(string.IsNullOrEmpty(datenbank) ? null : datenbank, z.Kennung), true,
			z.Aktiv ? null : Kuerze(z.Grund), merkmale);
	}

	/// <summary>
	/// Die Dialektliste — je Dialekt eine Zeile mit der Zahl seiner Einstellungen, nach dem Namen
	/// geordnet.
	/// </summary>
	internal static string DialekteAbfrage =>
		"SELECT TOP (" + 100000.ToString(CultureInfo.InvariantCulture) + ") e.dialekt, COUNT(*) "
		+ "FROM sys.kuonensql_einstellungen AS e "
		+ "WHERE e.dialekt IS NOT NULL "
		+ "GROUP BY e.dialekt ORDER BY e.dialekt";

	/// <summary>Die Anzeige der Zahl der Einstellungen.</summary>
	private static string Anzahl(long anzahl)
	{
		// Only exactly 1 takes the singular; 0 and larger numbers use the plural.
		return anzahl == 1 ? "1 Einstellung" : anzahl.ToString(CultureInfo.InvariantCulture) + " Einstellungen";
	}

	private static ValueTask<List<Knoten>> LadeDialekteAsync(DbConnection verbindung, CancellationToken ct)
	{
		return BaumKataloge.LadeAsync(verbindung, DialekteAbfrage, null,
			static (zeile, n) =>
			{
				string? dialekt = Leserhilfen.Text(zeile, 0, n, 64);
				// Rows with a NULL or empty dialect yield no node. The query already filters out
				// NULL, so this mainly catches empty text.
				if (dialekt is null || dialekt.Length == 0)
				{
					return null;
				}

				var merkmale = new Dictionary<string, string>(StringComparer.Ordinal)
				{
					["ebene"] = "dialekt",
					["dialekt"] = dialekt
				};
				// A count that cannot be read is shown as 0 settings rather than dropping the
				// dialect.
				return new Knoten(Knotenart.DialektEinstellungen,
					"ext/dialekt:" + BaumKataloge.Kennungsteil(dialekt), dialekt,
					new Objektname(null, null, dialekt), true, Anzahl(Leserhilfen.Zahl(zeile, 1, n) ?? 0), merkmale);
			}, ct);
	}

	/// <summary>
	/// Die Namensgut-Liste eines Dialekts — je Namensgut eine Zeile mit der Anzahl und den
	/// Kleinstwerten der Spalten (bei nur einer Einstellung deren Werte); ein leeres Namensgut
	/// je Name einzeln. Sortiert nach dem Namensgut.
	/// </summary>
	internal static string PraefixeAbfrage =>
		"SELECT TOP (" + 100000.ToString(CultureInfo.InvariantCulture) + ") "
		+ Praefix + ", COUNT(*), "
		+ "MIN(e.name), MIN(e.wert), MIN(e.typ), MIN(e.einheit), MIN(e.vorgabe), MIN(e.minimum), MIN(e.maximum), "
		+ "MIN(CAST(e.wirkung AS int)), MIN(CAST(e.nur_lesen AS int)), MIN(CAST(e.nur_global AS int)), "
		+ "MIN(CAST(e.zugang_aktiv AS int)), MIN(e.gruppe) "
		+ "FROM sys.kuonensql_einstellungen AS e "
		+ "WHERE e.dialekt = @d "
		+ "GROUP BY " + Praefix + ", CASE WHEN " + Praefix + " = N'' THEN e.name ELSE N'' END "
		+ "ORDER BY " + Praefix + ", MIN(e.name)";

	/// <summary>
	/// Die Einstellungen eines Namensgutes eines Dialekts, nach dem Namen geordnet. Die Anfrage
	/// liest <see cref="Spalten"/>.
	/// </summary>
	internal static string EinstellungenAbfrage =>
		"SELECT TOP (" + 100000.ToString(CultureInfo.InvariantCulture) + ") " + Spalten + " "
		+ "FROM sys.kuonensql_einstellungen AS e "
		+ "WHERE e.dialekt = @d AND " + Praefix + " = @p "
		+ "ORDER BY e.name";

	/// <summary>
	/// Die Kinder eines Dialekt- oder Namensgut-Knotens: unter einem Dialekt die Namensgüter,
	/// unter einem Namensgut die Einstellungen.
	/// </summary>
	internal static ValueTask<List<Knoten>> LadeEinstellungenAsync(DbConnection verbindung,
		Knoten gruppe, CancellationToken ct)
	{
		// A group node without a name cannot be queried, so this fails with the node's identifier
		// and kind in the message.
		string name = gruppe.Objekt?.Name is { Length: > 0 } nm
			? nm
			: throw new ArgumentException(
				$"Der Knoten \"{gruppe.Kennung}\" ({gruppe.Art}) trägt keinen Namen in Objekt.Name.", nameof(gruppe));
		string kennung = gruppe.Kennung;
		// Only dialect nodes carry ebene=dialekt. Every other node is taken to be a prefix node,
		// including one without Merkmale.
		if (gruppe.Merkmale is not null && gruppe.Merkmale.TryGetValue("ebene", out string? ebene) && ebene == "dialekt")
		{
			return BaumKataloge.LadeAsync(verbindung, PraefixeAbfrage, [("@d", name)],
				(zeile, n) => Praefixzeile(zeile, n, name, kennung), ct);
		}

		// Der Dialekt des Namensgut-Knotens steht in Objektname.Eltern.
		string dialekt = gruppe.Objekt.Eltern is { Length: > 0 } e
			? e
			: throw new ArgumentException(
				$"Der Knoten \"{gruppe.Kennung}\" ({gruppe.Art}) trägt keinen Dialekt in Objekt.Eltern.", nameof(gruppe));
		// A prefix node keeps the prefix in Objekt.Name and the dialect in Objekt.Eltern, as set
		// in Praefixzeile. Both go in as parameters, so they are never spliced into the SQL text.
		return BaumKataloge.LadeAsync(verbindung, EinstellungenAbfrage,
			[("@d", dialekt), ("@p", name)],
			(zeile, n) => Einstellung(zeile, n, 0, dialekt), ct);
	}

	/// <summary>
	/// Eine Zeile der Namensgut-Liste — ein Namensgut mit nur einer Einstellung wird gleich als
	/// Blatt gezeigt (der Name ab Spaltenstelle 2).
	/// </summary>
	private static Knoten? Praefixzeile(DbDataReader zeile, int n, string dialekt, string dialektKennung)
	{
		long anzahl = Leserhilfen.Zahl(zeile, 1, n) ?? 0;
		// A count of 0 only arises when column 1 could not be read. It is treated like a single
		// setting.
		if (anzahl <= 1)
		{
			// With one row in the group, every MIN equals that row's value. From column 2 onward
			// the row then has the same layout as Spalten, so it can be read as a leaf at offset
			// 2, just like a row of EinstellungenAbfrage at offset 0.
			return Einstellung(zeile, n, 2, dialekt);
		}

		string? wert = Leserhilfen.Text(zeile, 0, n, 512);
		// Names with an empty prefix are grouped by their own name in PraefixeAbfrage, so each
		// forms a group of one. That group is normally handled by the branch above.
		if (wert is null || wert.Length == 0)
		{
			// Ein leeres Namensgut wird als Blatt gezeigt, ein fehlendes entfällt.
			if (n > 0 && !zeile.IsDBNull(0))
			{
				return Einstellung(zeile, n, 2, dialekt);
			}

			return null;
		}

		var merkmale = new Dictionary<string, string>(StringComparer.Ordinal)
		{
			["ebene"] = "praefix",
			["dialekt"] = dialekt,
			["praefix"] = wert
		};
		// The identifier nests under the dialect node's identifier. Prefix nodes of different
		// dialects therefore stay distinct even with the same prefix.
		return new Knoten(Knotenart.DialektEinstellungen, dialektKennung + "/praefix:" + BaumKataloge.Kennungsteil(wert),
			wert, new Objektname(null, null, wert, dialekt), true, Anzahl(anzahl), merkmale);
	}

	/// <summary>
	/// Ein Blatt — je Zeile das Kernfeld (der Name, Spalte <paramref name="o"/>) und die Merkmale
	/// dahinter. Wert und vorgabe fehlen bei einem Geheimnis.
	/// </summary>
	private static Knoten? Einstellung(DbDataReader zeile, int n, int o, string dialekt)
	{
		string? name = Leserhilfen.Text(zeile, o, n, 512);
		if (name is null || name.Length == 0)
		{
			return null;
		}

		// The secret check runs on the name before the value is read. For such a name, neither
		// wert nor vorgabe is ever taken from the row.
		bool verborgen = IstGeheim(name);
		// An empty or NULL value turns into string.Empty here and is displayed as "(leer)" below.
		string wert = verborgen
			? "(verborgen)"
			: Leserhilfen.TextGekuerzt(zeile, o + 1, n, 256, true) ?? string.Empty;

		var merkmale = new Dictionary<string, string>(StringComparer.Ordinal)
		{
			["dialekt"] = dialekt,
			["name"] = name
		};
		Merke(merkmale, "typ", Leserhilfen.Text(zeile, o + 2, n, 64));
		Merke(merkmale, "einheit", Leserhilfen.Text(zeile, o + 3, n, 64));
		// vorgabe can carry the same secret as wert, so it is left out under the same rule.
		if (!verborgen)
		{
			Merke(merkmale, "vorgabe", Leserhilfen.TextGekuerzt(zeile, o + 4, n, 256, true));
		}

		Merke(merkmale, "minimum", Leserhilfen.Text(zeile, o + 5, n, 64));
		Merke(merkmale, "maximum", Leserhilfen.Text(zeile, o + 6, n, 64));
		Merke(merkmale, "wirkung", Wahrheit(zeile, o + 7, n));
		Merke(merkmale, "nur_lesen", Wahrheit(zeile, o + 8, n));
		Merke(merkmale, "nur_global", Wahrheit(zeile, o + 9, n));
		Merke(merkmale, "zugang_aktiv", Wahrheit(zeile, o + 10, n));
		Merke(merkmale, "gruppe", Leserhilfen.Text(zeile, o + 11, n, 512));

		// Der Knoten trägt den Namen in Objektname.Name und den Dialekt in Objektname.Eltern.
		return new Knoten(Knotenart.DialektWert,
			"ext/dialekt:" + BaumKataloge.Kennungsteil(dialekt) + "/einst:" + BaumKataloge.Kennungsteil(name),
			name, new Objektname(null, null, name, dialekt), false, wert.Length == 0 ? "(leer)" : wert,
			merkmale);
	}

	/// <summary>
	/// Die Geheimnis-Regel: der Name enthält (Groß-/Kleinschreibung ignoriert) eines der Teilwörter.
	/// </summary>
	internal static bool IstGeheim(string name)
	{
		return name.Contains("password", StringComparison.OrdinalIgnoreCase)
			|| name.Contains("passwort", StringComparison.OrdinalIgnoreCase)
			|| name.Contains("kennwort", StringComparison.OrdinalIgnoreCase)
			|| name.Contains("secret", StringComparison.OrdinalIgnoreCase)
			|| name.Contains("geheim", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>Der Wahrheitstext der Spalte — 0 oder 1 im Merkmal, kein Text bei leer.</summary>
	private static string? Wahrheit(DbDataReader zeile, int spalte, int n)
	{
		long? w = Leserhilfen.Zahl(zeile, spalte, n);
		// Any nonzero value counts as true. For example, 2 gives "1" and 0 gives "0". A NULL or
		// unreadable field leaves the attribute out.
		return w is null ? null : (w.Value == 0 ? "0" : "1");
	}

	/// <summary>Ein Merkmal — nur befüllt, wenn das Feld einen Wert trägt.</summary>
	private static void Merke(Dictionary<string, string> merkmale, string schluessel, string? wert)
	{
		// A null value leaves the key out entirely instead of storing an empty text. Consumers can
		// therefore tell "no value" from "empty value".
		if (wert is not null)
		{
			merkmale[schluessel] = wert;
		}
	}

	/// <summary>
	/// Die T-SQL-Abfrage der Tabellen und Sichten eines Schemas in einer Datenbank, verpackt und
	/// nach dem Namen geordnet.
	/// </summary>
	internal static string? SchemaAbfrage(string datenbank, string schema)
	{
		// The database name is bracketed and the schema is passed as a literal. Both then enter
		// the SQL text only in quoted form.
		string a = TsqlText.Klammer(datenbank);
		return BaumKataloge.Verpacke(
			"SELECT TOP (" + 100000.ToString(CultureInfo.InvariantCulture) + ") s.name, o.name, o.object_id, "
			+ "o.create_date, o.modify_date, o.type "
			+ "FROM " + a + ".sys.objects AS o JOIN " + a + ".sys.schemas AS s ON s.schema_id = o.schema_id "
			+ "WHERE s.name = " + TsqlText.Literal(schema) + " AND o.type IN ('V', 'U') ORDER BY o.name");
	}

	/// <summary>
	/// Die Kinder eines Schemaknotens in einer Datenbank — je Objekt des Schemas eine Zeile
	/// (Knotenart 8 bei Tabelle, 22 sonst). Das Schema steht im <c>Knoten.Objekt</c> des
	/// Schemaknotens, die Datenbank dort oder sonst an der Verbindung.
	/// </summary>
	internal static async ValueTask<List<Knoten>> LadeSchemaAsync(DbConnection verbindung, Knoten schema,
		CancellationToken ct)
	{
		string name = schema.Objekt?.Schema is { Length: > 0 } sch
			? sch
			: throw new ArgumentException(
				$"Der Knoten \"{schema.Kennung}\" ({schema.Art}) trägt kein Schema in Objekt.Schema.", nameof(schema));
		// An empty Objekt.Datenbank falls back to the connection's database. Schema nodes built
		// without a database rely on this.
		string? datenbank = schema.Objekt.Datenbank is { Length: > 0 } db ? db : verbindung.Database;
		// If both are empty, the database-qualified query cannot be built, so the call fails
		// early.
		if (string.IsNullOrEmpty(datenbank))
		{
			throw new ArgumentException(
				$"Der Knoten \"{schema.Kennung}\" ({schema.Art}) trägt keine Datenbank in Objekt.Datenbank.", nameof(schema));
		}

		string kennung = schema.Kennung;
		(List<Knoten> kinder, _) = await BaumKataloge.LadeVerpacktAsync(verbindung, datenbank,
			SchemaAbfrage(datenbank, name),
			(zeile, n) =>
			{
				string? objekt = Leserhilfen.Text(zeile, 1, n, 512);
				// Rows without an object name are skipped.
				if (objekt is null || objekt.Length == 0)
				{
					return null;
				}

				var merkmale = new Dictionary<string, string>(4, StringComparer.Ordinal);
				// Attributes are only set for fields that could be read. A missing create or
				// modify date just leaves that key out.
				if (Leserhilfen.Zahl(zeile, 2, n) is { } id)
				{
					merkmale["object_id"] = id.ToString(CultureInfo.InvariantCulture);
				}

				string? erstellt = Leserhilfen.Datum(zeile, 3, n);
				if (erstellt is not null)
				{
					merkmale["create_date"] = erstellt;
				}

				string? geaendert = Leserhilfen.Datum(zeile, 4, n);
				if (geaendert is not null)
				{
					merkmale["modify_date"] = geaendert;
				}

				string? typ = Leserhilfen.Text(zeile, 5, n, 64)?.Trim();
				if (typ is { Length: > 0 })
				{
					merkmale["objekttyp"] = typ;
				}

				// sys.objects.type is a padded two-character code ("U " becomes "U" after Trim).
				// The query admits only 'U' and 'V', so anything other than a table is shown as a
				// view.
				var art = typ == "U" ? Knotenart.TabellenObjekte : Knotenart.SichtObjekte;
				return new Knoten(art, kennung + "/obj:" + BaumKataloge.Kennungsteil(objekt),
					name + "." + objekt, new Objektname(datenbank, name, objekt), true, null, merkmale);
			}, ct).ConfigureAwait(false);
		return kinder;
	}
}
