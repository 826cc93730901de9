using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Der Schema-Baum eines InfluxDB-Zugangs. Unter dem Zugang wachsen die
/// Datenbanken, darunter die Richtlinien als Schemata, dann die Messungen
/// und ihre Felder und Tags (Kennung
/// "&lt;Zugang&gt;/db:&lt;Datenbank&gt;/rp:&lt;Richtlinie&gt;/m:&lt;Messung&gt;/f:&lt;Feld&gt;").
/// </summary>
internal static class BaumInflux
{
	/// <summary>
	/// Der Schlüssel des Merkmals, das die Ebene eines Knotens im Baum nennt.
	/// </summary>
	internal const string MerkmalEbene = "influx";

	/// <summary>
	/// Ob ein Zugang zu dem InfluxDB-Baum gehört.
	/// </summary>
	internal static bool IstInfluxZugang(string dialekt) =>
		dialekt == BaumInflux.MerkmalEbene || dialekt == "influx3";

	/// <summary>
	/// Ob der Knoten einer aus dem InfluxDB-Baum ist.
	/// </summary>
	internal static bool Ist(Knoten knoten) =>
		knoten.Art == Knotenart.Datenbank &&
		(knoten.Merkmale?.ContainsKey(BaumInflux.MerkmalEbene) ?? false);

	/// <summary>
	/// Die Datenbanken des Zugangs.
	/// </summary>
	internal static string DatenbankenAbfrage =>
		$"SELECT TOP ({100000.ToString(CultureInfo.InvariantCulture)}) " +
		"d.name FROM sys.databases AS d " +
		"WHERE d.database_id > 4 " +
		"AND OBJECT_ID(QUOTENAME(d.name) + N'.influx.richtlinien', N'U') IS NOT NULL " +
		"ORDER BY d.name";

	/// <summary>
	/// Die Richtlinien einer Datenbank, je eine Richtlinie als Schema.
	/// </summary>
	internal static string RichtlinienAbfrage(string datenbank) =>
		BaumKataloge.Verpacke(
			$"SELECT TOP ({100000.ToString(CultureInfo.InvariantCulture)}) " +
			"name, dauer, standard " +
			$"FROM {TsqlText.Klammer(datenbank)}.influx.richtlinien " +
			"ORDER BY standard DESC, name");

	/// <summary>
	/// Die Messungen einer Richtlinie.
	/// </summary>
	internal static string MessungenAbfrage(string datenbank, string richtlinie) =>
		BaumKataloge.Verpacke(
			$"SELECT TOP ({100000.ToString(CultureInfo.InvariantCulture)}) " +
			"messung, tabelle " +
			$"FROM {TsqlText.Klammer(datenbank)}.influx.messungen " +
			$"WHERE rp = {TsqlText.Literal(richtlinie)} ORDER BY messung");

	/// <summary>
	/// Die Felder und Tag-Schlüssel einer Messung; die Tags kommen vor
	/// den Feldern.
	/// </summary>
	internal static string FelderAbfrage(string datenbank, string richtlinie, string messung) =>
		BaumKataloge.Verpacke(
			$"SELECT TOP ({100000.ToString(CultureInfo.InvariantCulture)}) " +
			"schluessel, CAST(tag AS int), CAST(art AS int), spalte " +
			$"FROM {TsqlText.Klammer(datenbank)}.influx.felder " +
			$"WHERE rp = {TsqlText.Literal(richtlinie)} " +
			$"AND messung = {TsqlText.Literal(messung)} " +
			"ORDER BY tag DESC, schluessel");

	/// <summary>
	/// Die Kinder eines Knotens aus dem InfluxDB-Baum: unter dem Zugang
	/// die Datenbanken, darunter Richtlinien, Messungen und Felder.
	/// </summary>
	internal static async ValueTask<List<Knoten>> KinderAsync(
		DbConnection verbindung, Knoten eltern, CancellationToken ct)
	{
		// A parent without attributes counts as an empty set: no dialect, inactive.
		IReadOnlyDictionary<string, string> merkmale = eltern.Merkmale ?? new Dictionary<string, string>();
		string dialekt = merkmale.GetValueOrDefault("dialekt") ?? string.Empty;
		string aktiv = merkmale.GetValueOrDefault("aktiv") ?? "0";

		// Every child copies dialect and activity from its parent, so the whole subtree keeps
		// them. Each call builds a new dictionary, so the keys added later stay with one node.
		Dictionary<string, string> EbeneMerkmale(string ebene, string symbol) =>
			new(5, StringComparer.Ordinal)
			{
				[BaumInflux.MerkmalEbene] = ebene,
				["dialekt"] = dialekt,
				["aktiv"] = aktiv,
				["symbol"] = symbol
			};

		// The account root lists databases with the plain query. Deeper levels query inside one
		// database and go through the wrapped loader.
		if (eltern.Art == Knotenart.Zugang)
		{
			return await BaumKataloge.LadeAsync(
					verbindung, BaumInflux.DatenbankenAbfrage, null,
					(l, n) =>
					{
						string? datenbank = Leserhilfen.Text(l, 0, n, 512);
						// Rows without a name give null instead of a node.
						if (datenbank is null || datenbank.Length == 0) return null;
						return new Knoten(Knotenart.Datenbank,
							$"{eltern.Kennung}/db:{BaumKataloge.Kennungsteil(datenbank)}", datenbank,
							new Objektname(datenbank, null, datenbank), true,
							Merkmale: EbeneMerkmale("datenbank", "Datenbank"));
					}, ct)
				.ConfigureAwait(false);
		}
		// Below the root every node must name its database, or the call throws.
		Objektname ziel = eltern.Objekt ?? throw new ArgumentException(
			$"Der Knoten \"{eltern.Kennung}\" trägt keinen Namen.", nameof(eltern));
		if (ziel.Datenbank is not { Length: > 0 } datenbank)
			throw new ArgumentException(
				$"Der Knoten \"{eltern.Kennung}\" trägt keine Datenbank.", nameof(eltern));

		string? ebene = merkmale.GetValueOrDefault(BaumInflux.MerkmalEbene);
		switch (ebene)
		{
			case "datenbank":
				return (await BaumKataloge.LadeVerpacktAsync(
					verbindung, datenbank, BaumInflux.RichtlinienAbfrage(datenbank),
					(l, n) =>
					{
						string? richtlinie = Leserhilfen.Text(l, 0, n, 512);
						if (richtlinie is null || richtlinie.Length == 0) return null;
						// Only a non-zero flag makes the default policy; null counts as not
						// default.
						bool standard = Leserhilfen.Zahl(l, 2, n) is { } s && s != 0;
						string dauer = BaumInflux.Dauer(Leserhilfen.Zahl(l, 1, n) ?? 0L);
						Dictionary<string, string> richtlinienMerkmale = EbeneMerkmale("richtlinie", "Schema");
						richtlinienMerkmale["dauer"] = dauer;
						richtlinienMerkmale["standard"] = standard ? "1" : "0";
						return new Knoten(Knotenart.Datenbank,
							$"{eltern.Kennung}/rp:{BaumKataloge.Kennungsteil(richtlinie)}", richtlinie,
							new Objektname(datenbank, richtlinie, richtlinie), true,
							standard ? $"{dauer}, Standard" : dauer,
							richtlinienMerkmale);
					}, ct)
				.ConfigureAwait(false)).Item1;

			case "richtlinie":
				{
					// Policy nodes set schema and name alike; the name is only a fallback if the
					// schema is null.
					string rp = ziel.Schema ?? ziel.Name ?? string.Empty;
					return (await BaumKataloge.LadeVerpacktAsync(
						verbindung, datenbank, BaumInflux.MessungenAbfrage(datenbank, rp),
						(l, n) =>
						{
							string? messung = Leserhilfen.Text(l, 0, n, 512);
							if (messung is null || messung.Length == 0) return null;
							Dictionary<string, string> messungMerkmale =
								EbeneMerkmale("messung", "Tabelle");
							string? tabelle = Leserhilfen.Text(l, 1, n, 512);
							if (tabelle is { Length: > 0 })
								messungMerkmale["tabelle"] = $"{rp}.{tabelle}";
							return new Knoten(Knotenart.Datenbank,
								$"{eltern.Kennung}/m:{BaumKataloge.Kennungsteil(messung)}", messung,
								new Objektname(datenbank, rp, messung), true,
								Merkmale: messungMerkmale);
						}, ct)
					.ConfigureAwait(false)).Item1;
				}

			case "messung":
				{
					// Measurement nodes carry their policy as the schema, set where they are built
					// above.
					string rp = ziel.Schema ?? string.Empty;
					return (await BaumKataloge.LadeVerpacktAsync(
						verbindung, datenbank,
						BaumInflux.FelderAbfrage(datenbank, rp, ziel.Name ?? string.Empty),
						(l, n) =>
						{
							string? feld = Leserhilfen.Text(l, 0, n, 512);
							if (feld is null || feld.Length == 0) return null;
							// A null or zero flag in the second column counts as a field.
							bool tag = Leserhilfen.Zahl(l, 1, n) is { } t && t != 0;
							Dictionary<string, string> feldMerkmale =
								EbeneMerkmale(tag ? "tag" : "feld",
									tag ? "Schluessel" : "Spalte");
							// Tags always show "Tag". For fields, a null or unknown type code
							// shows "?".
							string art = tag ? "Tag" : BaumInflux.Feldart(Leserhilfen.Zahl(l, 2, n));
							feldMerkmale["art"] = art;
							string? spalte = Leserhilfen.Text(l, 3, n, 512);
							if (spalte is { Length: > 0 })
								feldMerkmale["spalte"] = spalte;
							return new Knoten(Knotenart.Datenbank,
								$"{eltern.Kennung}{(tag ? "/t:" : "/f:")}{BaumKataloge.Kennungsteil(feld)}",
								feld,
								new Objektname(datenbank, rp, feld, ziel.Name), false,
								art, feldMerkmale);
						}, ct)
					.ConfigureAwait(false)).Item1;
				}

			// Field and tag leaves, and unknown levels, have no children.
			default:
				return new List<Knoten>();
		}
	}

	/// <summary>
	/// Die Art eines Influx-Feldes als Text.
	/// </summary>
	internal static string Feldart(long? art) => art switch
	{
		0 => "float",
		1 => "integer",
		2 => "unsigned",
		3 => "string",
		4 => "boolean",
		_ => "?"
	};

	/// <summary>
	/// Die Aufbewahrungsdauer einer Richtlinie in Nanosekunden als
	/// Stunden, Minuten und Sekunden; 0 heißt, sie hält für immer.
	/// </summary>
	internal static string Dauer(long nanosekunden)
	{
		// Zero or negative means unlimited retention, and a missing duration arrives here as 0.
		if (nanosekunden <= 0) return "unendlich";
		// Sub-second parts are dropped and hours are not folded into days: 90061 seconds give
		// "25h1m1s", and 604800 seconds give "168h0m0s".
		long sekunden = nanosekunden / 1_000_000_000L;
		return string.Create(CultureInfo.InvariantCulture,
			$"{sekunden / 3600}h{sekunden / 60 % 60}m{sekunden % 60}s");
	}

	/// <summary>
	/// Die Befehle eines Knotens des InfluxDB-Baums in seinen
	/// Abfragesprachen.
	/// </summary>
	internal static void Befehle(Knoten knoten, List<Befehl> liste) =>
		Zugangssprachen.Befehle(knoten, liste, sprache => BaumInflux.Text(knoten, sprache));

	/// <summary>
	/// Ein Befehl in InfluxQL, in Flux, oder in InfluxSQL auf den Knoten
	/// bezogen, oder <c>null</c> ohne Datenbank oder für eine andere Sprache.
	/// </summary>
	internal static string? Text(Knoten knoten, string sprache)
	{
		string? ebene = knoten.Merkmale?.GetValueOrDefault(BaumInflux.MerkmalEbene);
		if (knoten.Objekt?.Datenbank is not { Length: > 0 } datenbank) return null;
		// Field and tag nodes keep their measurement in the fourth part of the object name, set
		// where they are built below; other levels have none.
		string? messung = ebene == "messung" ? knoten.Objekt.Name
			: ebene is "feld" or "tag" ? knoten.Objekt.Eltern : null;
		// Policy nodes hold the policy as both schema and name; below them the schema carries it,
		// so the name is read only at the policy level.
		string? richtlinie = ebene == "richtlinie" ? knoten.Objekt.Name : knoten.Objekt.Schema;
		string? feld = ebene == "feld" ? knoten.Objekt.Name : null;
		// Database and policy nodes, and nodes without a level, have no measurement and get a
		// listing command instead of a sample query.
		if (messung is null)
		{
			return sprache switch
			{
				"influxql" => "SHOW MEASUREMENTS",
				"flux" => $"from(bucket: {Fluxtext(datenbank)})\n" +
						  $"  |> range(start: -1h)\n" +
						  $"  |> limit(n: 100)",
				"influxsql" => "SHOW TABLES",
				_ => null
			};
		}
		// InfluxQL adds the policy prefix only when it is non-empty, and InfluxSQL leaves it out.
		// Tag nodes leave the field null and select every column. InfluxQL and Flux escape
		// backslashes before quotes, so the escape characters added for quotes are not doubled
		// again.
		return sprache switch
		{
			"influxql" =>
				$"SELECT {(feld is null ? "*" : Iql(feld))} FROM " +
				$"{(richtlinie is { Length: > 0 } r ? $"{Iql(r)}." : string.Empty)}" +
				$"{Iql(messung)} WHERE time > now() - 1h LIMIT 100",
			"flux" =>
				$"from(bucket: {Fluxtext(datenbank)})\n" +
				$"  |> range(start: -1h)\n" +
				$"  |> filter(fn: (r) => r._measurement == {Fluxtext(messung)}" +
				$"{(feld is null ? string.Empty : $" and r._field == {Fluxtext(feld)}")})\n" +
				$"  |> limit(n: 100)",
			"influxsql" =>
				$"SELECT {(feld is null ? "*" : $"time, {Sql(feld)}")} FROM " +
				$"{Sql(messung)} ORDER BY time DESC LIMIT 100",
			_ => null
		};
	}

	/// <summary>Ein Name in doppelten Anführungszeichen für InfluxQL.</summary>
	private static string Iql(string name) =>
		$"\"{name.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal)}\"";

	/// <summary>Ein Name in doppelten Anführungszeichen für Flux.</summary>
	private static string Fluxtext(string text) =>
		$"\"{text.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal)}\"";

	/// <summary>Ein Name in doppelten Anführungszeichen für InfluxSQL.</summary>
	private static string Sql(string name) =>
		$"\"{name.Replace("\"", "\"\"", StringComparison.Ordinal)}\"";
}
