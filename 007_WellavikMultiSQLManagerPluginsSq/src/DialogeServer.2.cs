using System.Data.Common;
using System.Globalization;
using System.Text;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Die Dialoge des Servers, seiner Einstellungen und seiner Zugänge:
/// Lesen und Schreiben. Die Serverkonfiguration setzt
/// <c>sp_configure</c>, die Einstellungen des WellavikSQL
/// (<c>sys.kuonensql_einstellungen</c>) setzt
/// <c>sp_kuonensql_einstellung</c> und die Zugänge
/// <c>sp_kuonensql_zugang</c>. Anwenden heißt ihr Skript ausführen.
/// </summary>
/// <remarks>
/// <para>
/// Die Serverkonfiguration setzt den Server mit <c>RECONFIGURE</c>; eine
/// erweiterte Konfiguration braucht <c>show advanced options</c> –
/// <see cref="KonfigurationSkript"/> bindet beides in das Skript. Der Wert
/// einer Einstellung ist mit 4000 Zeichen begrenzt, ihr Typ macht die Zahl
/// zum Zahlenfeld (Grenze aus Minimum und Maximum), und eine geheime
/// Einstellung zeigt und ändert der Manager nicht
/// (<see cref="BaumErweiterung.IstGeheim"/>).
/// </para>
/// <para>
/// <b>Kompatibilität.</b> Ein älterer WellavikSQL – und ein echter SQL
/// Server – kennt <c>sp_kuonensql_zugang</c> nicht. Der Aufruf prüft sie
/// mit <c>OBJECT_ID</c> und zeigt sonst einen gesperrten Dialog; Port und
/// Zustand lassen sich dann nur beim Start des Servers festlegen.
/// </para>
/// </remarks>
internal static class DialogeServer
{
	/// <summary>
	/// Eine Serverkonfiguration: der aktive Wert und zwei optionale Grenzen.
	/// <paramref name="Erweitert"/> sagt, ob sie erst nach
	/// <c>show advanced options</c> zu sehen ist (<c>is_advanced</c>).
	/// </summary>
	internal sealed record Konfiguration(
		string? Wert,
		decimal? Minimum,
		decimal? Maximum,
		bool Erweitert);

	/// <summary>
	/// Der Hinweis für eine serverweite Änderung.
	/// </summary>
	internal const string HinweisServerweit =
		"Serverweite Einstellung: die Änderung gilt sofort für alle Sitzungen des Servers.";

	/// <summary>
	/// Der Grund für einen gesperrten Zugangsdialog: der WellavikSQL
	/// kennt <c>sp_kuonensql_zugang</c> noch nicht.
	/// </summary>
	internal const string GrundOhneZugangsprozedur =
		"Dieser WellavikSQL kennt sp_kuonensql_zugang noch nicht (sie kam mit WellavikSQL-Roadmap PR27.20a); Port und Zustand eines Zugangs lassen sich darum nur beim Start des Servers festlegen.";

	/// <summary>
	/// Die Konfigurationen, die der Dialog zeigt und setzt.
	/// </summary>
	private static readonly string[] Konfigurationen =
	[
		"min server memory (MB)",
		"max server memory (MB)",
		"max degree of parallelism",
		"cost threshold for parallelism",
		"optimize for ad hoc workloads",
		"clr enabled"
	];

	/// <summary>
	/// Die setzbaren Felder der Serverkonfiguration: Seite, Kennung, Name in
	/// <c>sys.configurations</c> und ob das Feld ein Schalter ist.
	/// </summary>
	private static readonly (string Seite, string Kennung, string Name, bool Schalter)[] Konfigurationsfelder =
	[
		("speicher", "min_server_memory", "min server memory (MB)", false),
		("speicher", "max_server_memory", "max server memory (MB)", false),
		("prozessoren", "max_degree_of_parallelism", "max degree of parallelism", false),
		("erweitert", "cost_threshold_for_parallelism", "cost threshold for parallelism", false),
		("erweitert", "optimize_for_ad_hoc_workloads", "optimize for ad hoc workloads", true),
		("erweitert", "clr_enabled", "clr enabled", true)
	];

	/// <summary>
	/// Die Dialekte, die einen Zugang haben.
	/// </summary>
	private static readonly HashSet<string> Dialekte =
	[
		"mssql",
		"mariadb",
		"mysql",
		"postgresql",
		"redis",
		"graphql"
	];

	/// <summary>
	/// Die Seiten der Server-Eigenschaften.
	/// </summary>
	internal static Dialoge.Spezifikation ServerSpezifikation { get; } = new Dialoge.Spezifikation()
		.Seite(
			"allgemein",
			("name", Feldart.Nur),
			("produkt", Feldart.Nur),
			("fassung", Feldart.Nur),
			("kuonensql_fassung", Feldart.Nur),
			("ausgabe", Feldart.Nur),
			("plattform", Feldart.Nur),
			("sortierung", Feldart.Nur),
			("prozessoren", Feldart.Nur),
			("speicher_mb", Feldart.Nur))
		.Seite(
			"sicherheit",
			("anmeldemodus", Feldart.Nur))
		.Seite(
			"speicher",
			("min_server_memory", Feldart.Zahl),
			("max_server_memory", Feldart.Zahl))
		.Seite(
			"prozessoren",
			("max_degree_of_parallelism", Feldart.Zahl))
		.Seite(
			"erweitert",
			("cost_threshold_for_parallelism", Feldart.Zahl),
			("optimize_for_ad_hoc_workloads", Feldart.Schalter),
			("clr_enabled", Feldart.Schalter));

	/// <summary>
	/// Die Seite des Zugangs.
	/// </summary>
	internal static Dialoge.Spezifikation ZugangSpezifikation { get; } = new Dialoge.Spezifikation()
		.Seite(
			"zugang",
			("dialekt", Feldart.Nur),
			("aktiv", Feldart.Schalter),
			("port", Feldart.Zahl),
			("port_laufend", Feldart.Nur),
			("laeuft", Feldart.Nur),
			("tls", Feldart.Nur),
			("tls_pflicht", Feldart.Nur),
			("adresse", Feldart.Nur),
			("neustart_noetig", Feldart.Nur));

	/// <summary>
	/// Die Seite der Einstellung.
	/// </summary>
	internal static Dialoge.Spezifikation EinstellungSpezifikation { get; } = new Dialoge.Spezifikation()
		.Seite(
			"einstellung",
			("name", Feldart.Nur),
			("dialekt", Feldart.Nur),
			("wert", Feldart.Wort),
			("typ", Feldart.Nur),
			("bereich", Feldart.Nur),
			("einheit", Feldart.Nur),
			("vorgabe", Feldart.Nur),
			("wirkung", Feldart.Schalter));

	/// <summary>
	/// Die Dialoge, <paramref name="knoten"/> der Server ist: seine
	/// Eigenschaften und seine Serverkonfiguration, ein Zahlenfeld oder
	/// Schalter je setzbare <c>sp_configure</c>-Konfiguration. Was der
	/// Server nicht liefert, bleibt leer.
	/// </summary>
	internal static async ValueTask<Dialogmodell> ServerAsync(
		Sitzungskontext k,
		Knoten knoten,
		CancellationToken ct)
	{
		var s = k.Faehigkeiten.Server;

		var eigenschaften = await LiesOptionalAsync(
			k.Verbindung,
			"SELECT CAST(SERVERPROPERTY('ServerName') AS nvarchar(256)), " +
			"CAST(SERVERPROPERTY('Collation') AS nvarchar(256)), " +
			"CAST(SERVERPROPERTY('IsIntegratedSecurityOnly') AS int)",
			ct).ConfigureAwait(false);
		var system = await LiesOptionalAsync(
			k.Verbindung,
			"SELECT cpu_count, physical_memory_kb " +
			"FROM sys.dm_os_sys_info",
			ct).ConfigureAwait(false);
		var host = await LiesOptionalAsync(
			k.Verbindung,
			"SELECT host_platform FROM sys.dm_os_host_info",
			ct).ConfigureAwait(false);
		var konfiguration = await LiesKonfigurationAsync(k.Verbindung, ct)
			.ConfigureAwait(false);

		// The server name is cut to 512 characters. If it is missing, the title falls back to the
		// node's display name.
		var name = Skripte.Text(Dialoge.Zelle(eigenschaften, 0), 512);

		var allgemein = new List<Dialogfeld>
		{
			Dialoge.Lesen("name", "Name", name),
			Dialoge.Lesen("produkt", "Produkt", s.Produkt),
			Dialoge.Lesen("fassung", "Fassung", s.Fassung)
		};
		// The WellavikSQL version row appears only for that engine, so the page has one field fewer
		// on other servers.
		if (s.IstWellavikSql)
		{
			allgemein.Add(Dialoge.Lesen(
				"kuonensql_fassung",
				"WellavikSQL-Fassung",
				s.WellavikSqlFassung));
		}

		allgemein.Add(Dialoge.Lesen("ausgabe", "Ausgabe", s.Ausgabe));
		allgemein.Add(Dialoge.Lesen(
			"plattform",
			"Plattform",
			Skripte.Text(Dialoge.Zelle(host, 0), 512)));
		allgemein.Add(Dialoge.Lesen(
			"sortierung",
			"Serversortierung",
			Skripte.Text(Dialoge.Zelle(eigenschaften, 1), 512)));
		allgemein.Add(Dialoge.Lesen(
			"prozessoren",
			"Prozessoren",
			Skripte.Zahl(Dialoge.Zelle(system, 0))?.ToString(CultureInfo.InvariantCulture)));
		allgemein.Add(Dialoge.Lesen(
			"speicher_mb",
			"Arbeitsspeicher (MB)",
			Skripte.Zahl(Dialoge.Zelle(system, 1)) is { } kb
				? (kb / 1024).ToString(CultureInfo.InvariantCulture)
				: null));

		// Only 1 means Windows authentication alone. Any other reported value is shown as mixed
		// mode, and a missing value leaves the field empty.
		var anmeldemodus = Skripte.Zahl(Dialoge.Zelle(eigenschaften, 2)) switch
		{
			null => null,
			1 => "Windows-Authentifizierung",
			_ => "SQL Server- und Windows-Authentifizierung"
		};

		return new Dialogmodell(
			Dialogart.Eigenschaften,
			"Servereigenschaften – " + (name ?? knoten.Anzeigename),
			knoten,
			[
				new Dialogseite("allgemein", "Allgemein", allgemein),
				new Dialogseite("sicherheit", "Sicherheit", [Dialoge.Lesen("anmeldemodus", "Serverauthentifizierung", anmeldemodus)]),
				new Dialogseite(
					"speicher",
					"Speicher",
					[
						Konfigurationsfeld("min_server_memory", "Minimaler Serverspeicher (MB)", konfiguration, "min server memory (MB)", false),
						Konfigurationsfeld("max_server_memory", "Maximaler Serverspeicher (MB)", konfiguration, "max server memory (MB)", false)
					]),
				new Dialogseite(
					"prozessoren",
					"Prozessoren",
					[Konfigurationsfeld("max_degree_of_parallelism", "Maximaler Grad an Parallelität", konfiguration, "max degree of parallelism", false)]),
				new Dialogseite(
					"erweitert",
					"Erweitert",
					[
						Konfigurationsfeld("cost_threshold_for_parallelism", "Kostenschwellenwert für Parallelität", konfiguration, "cost threshold for parallelism", false),
						Konfigurationsfeld("optimize_for_ad_hoc_workloads", "Für Ad-hoc-Arbeitslasten optimieren", konfiguration, "optimize for ad hoc workloads", true),
						Konfigurationsfeld("clr_enabled", "CLR aktiviert", konfiguration, "clr enabled", true)
					])
			]);
	}

	/// <summary>
	/// Das Feld einer Serverkonfiguration: ein Zahlenfeld mit den Grenzen
	/// aus <c>sys.configurations</c> oder ein Schalter; gesperrt, wenn der
	/// Server die Konfiguration nicht meldet.
	/// </summary>
	private static Dialogfeld Konfigurationsfeld(
		string kennung,
		string beschriftung,
		Dictionary<string, Konfiguration> werte,
		string name,
		bool schalter)
	{
		// A configuration the server does not report still gets its field, locked and empty with a
		// reason, so every page keeps the same fields.
		if (!werte.TryGetValue(name, out var kfg))
		{
			return new Dialogfeld(
				kennung,
				beschriftung,
				schalter ? Feldart.Schalter : Feldart.Zahl,
				null,
				null,
				null,
				null,
				null,
				false,
				true,
				"Der Server meldet diese Konfiguration nicht (sys.configurations).");
		}

		if (!schalter)
		{
			// The limits are passed only to number fields; switches carry just the value.
			return new Dialogfeld(
				kennung,
				beschriftung,
				Feldart.Zahl,
				kfg.Wert,
				kfg.Wert,
				null,
				kfg.Minimum,
				kfg.Maximum);
		}

		return new Dialogfeld(
			kennung,
			beschriftung,
			Feldart.Schalter,
			kfg.Wert,
			kfg.Wert);
	}

	/// <summary>
	/// Das Skript, das die gemeldeten Konfigurationen setzt und mit
	/// <c>RECONFIGURE WITH OVERRIDE</c> übernimmt. Ist eine erweiterte
	/// Konfiguration dabei, steht <c>show advanced options</c> für die
	/// Dauer der Änderung auf 1 und danach wieder auf 0.
	/// </summary>
	/// <exception cref="ArgumentNullException"><paramref name="werte"/>
	/// ist null.</exception>
	internal static string KonfigurationSkript(
		IReadOnlyList<(string Name, string Wert, bool Erweitert)> werte)
	{
		ArgumentNullException.ThrowIfNull(werte);

		var skript = new StringBuilder();
		// show advanced options is switched on before any sp_configure call. This matters only if
		// at least one changed name is advanced; otherwise the script never touches that option.
		var erweitert = werte.Any(w => w.Erweitert);
		if (erweitert)
		{
			skript
				.Append(
					"EXEC sys.sp_configure N'show advanced options', N'1'  RECONFIGURE WITH OVERRIDE")
				.Append("\r\n")
				.Append("GO\r\n");
		}

		// Each setting is sent as its own batch with both name and value as T-SQL literals. None
		// of them takes effect until the single RECONFIGURE that follows.
		foreach (var (name, wert, _) in werte)
		{
			skript
				.Append("EXEC sys.sp_configure ")
				.Append(TsqlText.Literal(name))
				.Append(", ")
				.Append(TsqlText.Literal(wert))
				.Append("\r\n")
				.Append("GO\r\n");
		}

		// This RECONFIGURE applies all the values above together, so the order of the entries in
		// the list does not matter.
		skript
			.Append("RECONFIGURE WITH OVERRIDE")
			.Append("\r\n")
			.Append("GO\r\n");
		// Hiding advanced options again comes only after the values have been applied. Turning it
		// off earlier would come before the advanced values are reconfigured.
		if (erweitert)
		{
			skript
				.Append(
					"EXEC sys.sp_configure N'show advanced options', N'0'  RECONFIGURE WITH OVERRIDE")
				.Append("\r\n")
				.Append("GO\r\n");
		}

		return skript.ToString();
	}

	/// <summary>
	/// Die Serverkonfigurationen, die das Dialogfenster bestätigt hat.
	/// Geprüft werden nur die Felder, die der Anwender geändert hat: der
	/// Zahlenwert gegen die Grenzen, die <c>sys.configurations</c>
	/// mitschickt, der Schalterwert gegen 1 und 0. Keine Änderung, kein
	/// Skript.
	/// </summary>
	internal static async ValueTask<Aenderungsskript> ServerAnwendenAsync(
		Sitzungskontext k,
		Dialoge.Felder felder,
		CancellationToken ct)
	{
		var geaendert = new List<(string Name, string Wert, bool Erweitert)>();
		Dictionary<string, Konfiguration>? konfiguration = null;

		foreach (var (seite, kennung, name, schalter) in Konfigurationsfelder)
		{
			// Fields missing from the submitted dialog, and unchanged fields, are skipped entirely
			// and never validated.
			var feld = felder.Hole(seite, kennung);
			if (feld is null || !feld.Geaendert)
			{
				continue;
			}

			// Die Grenzen stehen in sys.configurations; lesen nur, wo es
			// etwas zu prüfen gibt.
			konfiguration ??= await LiesKonfigurationAsync(k.Verbindung, ct)
				.ConfigureAwait(false);
			// A changed field whose configuration the server no longer reports is refused rather
			// than sent blindly to sp_configure.
			if (!konfiguration.TryGetValue(name, out var kfg))
			{
				throw Dialoge.Feldfehler(
					kennung,
					"gehört zu einer Konfiguration, die der Server nicht meldet.");
			}

			var wert = feld.Wert?.Trim();
			if (schalter)
			{
				// Switch input is normalised to exactly "1" or "0", so sp_configure always
				// receives one of these two values. Anything else, including null or empty, is a
				// field error.
				wert = wert is "1" or "true" or "True" or "ON"
					? "1"
					: wert is "0" or "false" or "False" or "OFF"
						? "0"
						: throw Dialoge.Feldfehler(kennung, "braucht 1 oder 0.");
			}
			else if (wert is not (null or { Length: > 20 }) &&
				long.TryParse(
					wert,
					NumberStyles.AllowLeadingSign,
					CultureInfo.InvariantCulture,
					out var zahl) &&
				(kfg.Minimum is not { } minimum || zahl >= minimum) &&
				(kfg.Maximum is not { } maximum || zahl <= maximum))
			{
				// wert bleibt, wie es getippt wurde.
			}
			else
			{
				throw Dialoge.Feldfehler(
					kennung,
					$"braucht eine ganze Zahl von {kfg.Minimum?.ToString(CultureInfo.InvariantCulture) ?? "?"} bis {kfg.Maximum?.ToString(CultureInfo.InvariantCulture) ?? "?"}.");
			}

			geaendert.Add((name, wert, kfg.Erweitert));
		}

		// With nothing changed, no script and no notice are produced.
		return geaendert.Count == 0
			? Dialoge.Leer
			: new Aenderungsskript(KonfigurationSkript(geaendert), [HinweisServerweit]);
	}

	/// <summary>
	/// Die erste Zeile einer Abfrage, oder keine: eine Abfrage, die der
	/// Server ablehnt, liefert eine leere Zeile, damit die Eigenschaften
	/// lesbar bleiben.
	/// </summary>
	private static async ValueTask<object?[]> LiesOptionalAsync(
		DbConnection v,
		string text,
		CancellationToken ct)
	{
		try
		{
			// Both reads pass the same fixed limit to LiesServerAsync.
			var ergebnis = await Skripte.LiesServerAsync(
				v,
					text,
					ct,
					33554432)
				.ConfigureAwait(false);
			// A query that returns no row gives an empty row, the same as a failed query, so
			// callers see no cells either way.
			return ergebnis.Count > 0 ? ergebnis[0] : [];
		}
		catch (DbException) // der Server kennt die Abfrage nicht; das Feld bleibt leer
		{
			return [];
		}
	}

	/// <summary>
	/// Alle im Dialog gelisteten Konfigurationen
	/// (<see cref="Konfigurationen"/>) mit ihrem gemeldeten Wert und
	/// Grenzen. Ein Name ohne Zeile fehlt im Ergebnis.
	/// </summary>
	private static async ValueTask<Dictionary<string, Konfiguration>> LiesKonfigurationAsync(
		DbConnection v,
		CancellationToken ct)
	{
		var ergebnis = new Dictionary<string, Konfiguration>(
			Konfigurationen.Length,
			StringComparer.Ordinal);
		// The IN list is built from the fixed names as T-SQL literals, so no user text enters this
		// query.
		var namen = string.Join(
			", ",
			Konfigurationen.Select(TsqlText.Literal));
		try
		{
			var zeilen = await Skripte.LiesServerAsync(
				v,
					"SELECT name, CAST(value AS bigint), CAST(minimum AS bigint), " +
					"CAST(maximum AS bigint), CAST(is_advanced AS int) " +
					$"FROM sys.configurations WHERE name IN ({namen})",
					ct,
					33554432)
				.ConfigureAwait(false);
			foreach (var zeile in zeilen)
			{
				// Rows without a readable name are skipped. A repeated name keeps the last row.
				if (Skripte.Text(Dialoge.Zelle(zeile, 0), 512) is { } name)
				{
					ergebnis[name] = new Konfiguration(
						Skripte.Zahl(Dialoge.Zelle(zeile, 1))
							?.ToString(CultureInfo.InvariantCulture),
						Skripte.Zahl(Dialoge.Zelle(zeile, 2)) is { } minimum
							? minimum
							: null,
						Skripte.Zahl(Dialoge.Zelle(zeile, 3)) is { } maximum
							? maximum
							: null,
						Skripte.Zahl(Dialoge.Zelle(zeile, 4)) == 1);
				}
			}
		}
		catch (DbException) // fremder Server ohne die Katalogsicht
		{
			// Die Serverseite bleibt lesbar; ein Dialog ohne
			// setzbare Konfiguration ist kein Ausfall.
		}

		return ergebnis;
	}

	/// <summary>
	/// Der Dialog der einen Einstellung (<c>sys.kuonensql_einstellungen</c>).
	/// </summary>
	/// <exception cref="InvalidOperationException">
	/// Die Einstellung gibt es nicht.
	/// </exception>
	internal static async ValueTask<Dialogmodell> EinstellungAsync(
		Sitzungskontext k,
		Knoten knoten,
		CancellationToken ct)
	{
		NurMitWellavikSql(k);
		var (dialekt, name) = Schluessel(knoten);
		var zeile = await LiesEinstellungAsync(k, dialekt, name, ct)
			.ConfigureAwait(false);

		return new Dialogmodell(
			Dialogart.Eigenschaften,
			"Einstellung – " + name,
			knoten,
			[EinstellungSeite(zeile)]);
	}

	/// <summary>
	/// Lässt nur einen WellavikSQL zu: die Einstellungen und Zugänge gibt es
	/// nur dort.
	/// </summary>
	private static void NurMitWellavikSql(Sitzungskontext k)
	{
		if (!k.Faehigkeiten.Server.IstWellavikSql)
		{
			throw new NotSupportedException(
				"Die Einstellungen aus sys.kuonensql_einstellungen gibt es nur bei WellavikSQL.");
		}
	}

	/// <summary>
	/// Dialekt (<c>Objekt.Eltern</c>) und Name (<c>Objekt.Name</c>) der
	/// Einstellung, die der Knoten zeigt.
	/// </summary>
	private static (string Dialekt, string Name) Schluessel(Knoten knoten)
	{
		// Both the name and its parent dialect must be non-empty; one without the other is an
		// argument error.
		if (knoten.Objekt is { Name: { Length: > 0 } name, Eltern: { Length: > 0 } dialekt })
		{
			return (dialekt, name);
		}

		throw new ArgumentException(
			$"Dem Knoten \"{knoten.Kennung}\" ({knoten.Art}) fehlt der Name (Objekt.Name) oder der Dialekt (Objekt.Eltern).",
			nameof(knoten));
	}

	/// <summary>
	/// Die Zeile der Einstellung aus <c>sys.kuonensql_einstellungen</c>.
	/// </summary>
	/// <exception cref="InvalidOperationException">
	/// Die Einstellung gibt es nicht.
	/// </exception>
	private static async ValueTask<Dictionary<string, object?>> LiesEinstellungAsync(
		Sitzungskontext k,
		string dialekt,
		string name,
		CancellationToken ct)
	{
		return await Dialoge.LiesZeileAsync(
				k.Verbindung,
				"SELECT * FROM sys.kuonensql_einstellungen WHERE dialekt = @d AND name = @n",
				[("@d", dialekt), ("@n", name)],
				ct).ConfigureAwait(false)
			?? throw new InvalidOperationException(
				$"Die Einstellung \"{Dialoge.Kuerze(name)}\" des Dialekts \"{Dialoge.Kuerze(dialekt)}\" gibt es nicht.");
	}

	/// <summary>
	/// Ob der Typ einer Einstellung eine Zahl ist.
	/// </summary>
	private static bool IstZahlTyp(string? typ)
	{
		// This is a case-insensitive substring match, so "BIGINT" and "integer" also count as
		// numeric types.
		return typ is not null &&
			(typ.Contains("INT", StringComparison.OrdinalIgnoreCase) ||
			typ.Contains("DOUBLE", StringComparison.OrdinalIgnoreCase) ||
			typ.Contains("FLOAT", StringComparison.OrdinalIgnoreCase) ||
			typ.Contains("DECIMAL", StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Ob der Typ einer Einstellung eine ganze Zahl ist.
	/// </summary>
	private static bool IstGanzzahlTyp(string? typ)
	{
		// Any type that contains INT counts as whole-number; a decimal type without INT does not.
		return typ is not null && typ.Contains("INT", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Eine Zelle als Dezimalzahl (Punkt als Komma), oder keine.
	/// </summary>
	private static decimal? Dezimal(object? wert)
	{
		// The text is cut to 64 characters, and only an optional sign and a point are accepted.
		// Grouping or a comma decimal separator gives no limit.
		var text = Skripte.Text(wert, 64);
		if (text is null ||
			!decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var zahl))
		{
			return null;
		}

		return zahl;
	}

	/// <summary>
	/// Die Seite „Einstellung" des Dialogs, rein aus der Zeile von
	/// <c>sys.kuonensql_einstellungen</c>: Name, Dialekt, Wert
	/// (Zahlenfeld, wo der Typ es hergibt), Typ, Bereich, Einheit, Vorgabe
	/// und Wirkung.
	/// </summary>
	internal static Dialogseite EinstellungSeite(IReadOnlyDictionary<string, object?> zeile)
	{
		ArgumentNullException.ThrowIfNull(zeile);

		var name = Skripte.Text(Dialoge.Wert(zeile, "name"), 512) ?? string.Empty;
		var typ = Skripte.Text(Dialoge.Wert(zeile, "typ"), 64);
		var geheim = BaumErweiterung.IstGeheim(name);
		var schreibschutz = Skripte.Ja(Dialoge.Wert(zeile, "nur_lesen"));
		var global = Dialoge.Ja(Dialoge.Wert(zeile, "nur_global"));
		var zahlentyp = IstZahlTyp(typ);

		// For a secret setting, both the value and the default are blanked, and the field falls
		// back to text without limits. This way no stored value reaches the dialog.
		var wert = geheim ? null : Skripte.Text(Dialoge.Wert(zeile, "wert"), 4000);
		var grund = geheim
			? "Der Wert einer geheimen Einstellung wird im Manager nicht angezeigt und nicht geändert."
			: schreibschutz
				? "Die Einstellung ist schreibgeschützt (nur_lesen = 1)."
				: null;
		var feld = new Dialogfeld(
			"wert",
			"Wert",
			zahlentyp && !geheim ? Feldart.Zahl : Feldart.Wort,
			wert,
			wert,
			null,
			zahlentyp && !geheim ? Dezimal(Dialoge.Wert(zeile, "minimum")) : null,
			zahlentyp && !geheim ? Dezimal(Dialoge.Wert(zeile, "maximum")) : null,
			false,
			grund is not null,
			grund);
		var vorgabe = geheim ? null : Skripte.Text(Dialoge.Wert(zeile, "vorgabe"), 4000);
		return new Dialogseite(
			"einstellung",
			"Einstellung",
			[
				Dialoge.Lesen("name", "Name", name),
				Dialoge.Lesen("dialekt", "Dialekt", Skripte.Text(Dialoge.Wert(zeile, "dialekt"), 64)),
				feld,
				Dialoge.Lesen("typ", "Typ", typ),
				Dialoge.Lesen("bereich", "Bereich", global switch { null => null, "1" => "Global", _ => "Sitzung" }),
				Dialoge.Lesen("einheit", "Einheit", Skripte.Text(Dialoge.Wert(zeile, "einheit"), 64)),
				Dialoge.Lesen("vorgabe", "Vorgabe", vorgabe),
				Dialoge.Gesperrt("wirkung", "Wirkung", Dialoge.Ja(Dialoge.Wert(zeile, "wirkung")), "Vom Server vorgegeben.") with { Art = Feldart.Schalter }
			]);
	}

	/// <summary>
	/// Das Skript der geänderten Einstellung; eine globale Einstellung
	/// bekommt den Hinweis der Serverweitigkeit
	/// (<see cref="Aenderungsskript.Hinweise"/>). Keine Änderung, kein
	/// Skript.
	/// </summary>
	internal static async ValueTask<Aenderungsskript> AnwendenAsync(
		Sitzungskontext k,
		Knoten bezug,
		Dialoge.Felder felder,
		CancellationToken ct)
	{
		var feld = felder.Hole("einstellung", "wert");
		// An unchanged value returns before any server check, so a read-only or secret setting can
		// still be closed without an error.
		if (feld is null || !feld.Geaendert)
		{
			return Dialoge.Leer;
		}

		NurMitWellavikSql(k);
		var (dialekt, name) = Schluessel(bezug);
		var zeile = await LiesEinstellungAsync(k, dialekt, name, ct)
			.ConfigureAwait(false);
		// Read-only status is checked again against the current row, so a dialog opened before the
		// flag changed cannot write.
		if (Skripte.Ja(Dialoge.Wert(zeile, "nur_lesen")))
		{
			throw Dialoge.Feldfehler(
				feld.Kennung,
				"ist schreibgeschützt (nur_lesen = 1) und lässt sich nicht ändern.");
		}

		// Eine geheime Einstellung zeigt der Manager nicht und setzt sie
		// auch nicht.
		if (BaumErweiterung.IstGeheim(name))
		{
			throw Dialoge.Feldfehler(
				feld.Kennung,
				"gehört zu einer geheimen Einstellung und lässt sich im Manager nicht ändern.");
		}

		var wert = feld.Wert;
		// 4000 characters matches the value limit used when reading. Null passes here and is sent
		// as the literal of null.
		if (wert is not null && wert.Length > 4000)
		{
			throw Dialoge.Feldfehler(
				feld.Kennung,
				"darf höchstens " +
				4000.ToString(CultureInfo.InvariantCulture) +
				" Zeichen haben.");
		}

		var typ = Skripte.Text(Dialoge.Wert(zeile, "typ"), 64);
		// The numeric check applies only to numeric types; any other value goes through as typed,
		// up to the length limit.
		if (IstZahlTyp(typ))
		{
			PruefeZahl(
				feld,
				wert,
				typ,
				Dezimal(Dialoge.Wert(zeile, "minimum")),
				Dezimal(Dialoge.Wert(zeile, "maximum")));
		}

		// The server-wide notice is added only when nur_global reads as "1".
		var global = Dialoge.Ja(Dialoge.Wert(zeile, "nur_global")) == "1";
		return new Aenderungsskript(
			AufrufText(dialekt, name, wert),
			global ? [HinweisServerweit] : []);
	}

	/// <summary>
	/// Der T-SQL-Text der Wertänderung (<c>sp_kuonensql_einstellung</c>).
	/// </summary>
	internal static string AufrufText(string dialekt, string name, string? wert)
	{
		// The procedure receives the qualified name "dialect.name"; for example, dialect "mysql"
		// with name "x" becomes the literal of "mysql.x".
		return
			"EXEC sp_kuonensql_einstellung @name = " +
			TsqlText.Literal(dialekt + "." + name) +
			", @wert = " +
			TsqlText.Literal(wert) +
			"\r\nGO\r\n";
	}

	/// <summary>
	/// Prüft die geänderte Einstellung gegen ihren Typ: eine Zahl –
	/// ganzzahlig bei einem ganzzahligen Typ – innerhalb des Bereichs, den
	/// der Server meldet.
	/// </summary>
	private static void PruefeZahl(
		Dialogfeld feld,
		string? wert,
		string? typ,
		decimal? minimum,
		decimal? maximum)
	{
		// Empty or whitespace-only input is refused for numeric types, and so is text longer than
		// 64 characters, before parsing.
		if (string.IsNullOrWhiteSpace(wert) ||
			wert.Length > 64 ||
			!decimal.TryParse(wert, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var zahl))
		{
			throw Dialoge.Feldfehler(feld.Kennung, "braucht eine Zahl (Punkt als Komma).");
		}

		// A value like "5.0" passes as whole because only the fractional part is checked, not the
		// spelling.
		if (IstGanzzahlTyp(typ) && zahl != decimal.Truncate(zahl))
		{
			throw Dialoge.Feldfehler(feld.Kennung, "braucht eine ganze Zahl (Typ " + typ + ").");
		}

		// Each limit applies only when the server reports it. The messages show the limit in
		// invariant form with a point.
		if (minimum is { } s && zahl < s)
		{
			throw Dialoge.Feldfehler(
				feld.Kennung,
				"liegt unter dem Minimum " + s.ToString(CultureInfo.InvariantCulture) + ".");
		}

		if (maximum is { } m && zahl > m)
		{
			throw Dialoge.Feldfehler(
				feld.Kennung,
				"liegt über dem Maximum " + m.ToString(CultureInfo.InvariantCulture) + ".");
		}
	}

	/// <summary>
	/// Der Dialog des einen Zugangs: Zustand und Port.
	/// </summary>
	/// <exception cref="ArgumentException">
	/// Der Knoten nennt keinen bekannten Dialekt eines Zugangs.
	/// </exception>
	internal static async ValueTask<Dialogmodell> ZugangAsync(
		Sitzungskontext k,
		Knoten knoten,
		CancellationToken ct)
	{
		NurMitWellavikSql(k);
		var dialekt = Dialekt(knoten);
		// The node's own attribute is the fallback state when the procedure is missing or does not
		// report aktiv.
		var aktiv = knoten.Merkmale?.GetValueOrDefault("aktiv") == "1";

		Dictionary<string, object?>? zeile = null;
		if (await HatZugangsprozedurAsync(k.Verbindung, ct).ConfigureAwait(false))
		{
			zeile = await Dialoge.LiesZeileAsync(
				k.Verbindung,
				"EXEC sp_kuonensql_zugang @dialekt = @d",
				[("@d", dialekt)],
				ct).ConfigureAwait(false);
		}

		return new Dialogmodell(
			Dialogart.Eigenschaften,
			"Zugang – " + knoten.Anzeigename,
			knoten,
			[ZugangSeite(dialekt, aktiv, zeile)]);
	}

	/// <summary>
	/// Der Dialekt des Knotens, streng nach <see cref="Dialekte"/>.
	/// </summary>
	private static string Dialekt(Knoten knoten)
	{
		var d = knoten.Art == Knotenart.Zugang
			? knoten.Merkmale?.GetValueOrDefault("dialekt")
			: null;
		// The dialect comes only from a node of type Zugang and must be in the fixed set. Any
		// other node is an argument error rather than an empty dialog.
		return d is not null && Dialekte.Contains(d)
			? d
			: throw new ArgumentException(
				$"Der Knoten \"{knoten.Kennung}\" ({knoten.Art}) nennt keinen bekannten Dialekt eines Zugangs.",
				nameof(knoten));
	}

	/// <summary>
	/// Ob der Zielserver <c>sys.sp_kuonensql_zugang</c> kennt; ein
	/// älterer WellavikSQL und ein MS SQL haben sie nicht.
	/// </summary>
	private static async ValueTask<bool> HatZugangsprozedurAsync(
		DbConnection v,
		CancellationToken ct)
	{
		var zeilen = await LiesOptionalAsync(
			v,
			"SELECT CASE WHEN OBJECT_ID(N'sys.sp_kuonensql_zugang') IS NULL THEN 0 ELSE 1 END",
			ct).ConfigureAwait(false);
		// This is true only when the query returns exactly 1. A failed query gives an empty row
		// and therefore false, so a server that rejects the check counts as having no procedure.
		return Skripte.Zahl(Dialoge.Zelle(zeilen, 0)) == 1;
	}

	/// <summary>
	/// Die Seite „Zugang" aus der Zeile von <c>sp_kuonensql_zugang</c>.
	/// Ohne Zeile bleiben Port und Zustand gesperrt, mit
	/// <see cref="GrundOhneZugangsprozedur"/> als Grund.
	/// </summary>
	internal static Dialogseite ZugangSeite(
		string dialekt,
		bool aktiv,
		IReadOnlyDictionary<string, object?>? zeile)
	{
		// With no row, both the switch and the port are locked, and the port shows no value. The
		// limits 1 to 65535 still match what ZugangSkript accepts.
		if (zeile is null)
		{
			return new Dialogseite(
				"zugang",
				"Zugang",
				[
					Dialoge.Lesen("dialekt", "Dialekt", dialekt),
					new Dialogfeld(
						"aktiv",
						"Aktiv",
						Feldart.Schalter,
						aktiv ? "1" : "0",
						aktiv ? "1" : "0",
						null,
						null,
						null,
						false,
						true,
						GrundOhneZugangsprozedur),
					new Dialogfeld(
						"port",
						"Port",
						Feldart.Zahl,
						null,
						null,
						null,
						1,
						65535,
						false,
						true,
						GrundOhneZugangsprozedur)
				]);
		}

		var port = Skripte.Zahl(Dialoge.Wert(zeile, "port"))?.ToString(
			CultureInfo.InvariantCulture);
		// The reported state takes precedence; the node attribute applies only when the row has no
		// usable aktiv value.
		var aktiv2 = Dialoge.Ja(Dialoge.Wert(zeile, "aktiv")) ?? (aktiv ? "1" : "0");

		// Der T-SQL-Zugang trägt die Verbindung selbst und lässt sich
		// nicht abschalten.
		var tsql = dialekt == "mssql";
		const int portMin = 1;
		const int portMax = 65535;
		return new Dialogseite(
			"zugang",
			"Zugang",
			[
				Dialoge.Lesen("dialekt", "Dialekt", dialekt),
				new Dialogfeld(
					"aktiv",
					"Aktiv",
					Feldart.Schalter,
					aktiv2,
					aktiv2,
					null,
					null,
					null,
					false,
					tsql,
					tsql ? "Der T-SQL-Zugang trägt diese Verbindung und lässt sich nicht abschalten." : null),
				new Dialogfeld(
					"port",
					"Port",
					Feldart.Zahl,
					port,
					port,
					null,
					portMin,
					portMax,
					false,
					false,
					tsql ? "Ein neuer Port des T-SQL-Zugangs gilt erst nach dem Neustart des Servers." : null),
				Dialoge.Lesen(
					"port_laufend",
					"Port (laufend)",
					Skripte.Zahl(Dialoge.Wert(zeile, "port_laufend"))?.ToString(
						CultureInfo.InvariantCulture)),
				Dialoge.Lesen("laeuft", "Hörer offen", JaNein(Dialoge.Wert(zeile, "laeuft"))),
				Dialoge.Lesen("tls", "TLS", JaNein(Dialoge.Wert(zeile, "tls"))),
				Dialoge.Lesen("tls_pflicht", "TLS verlangt", JaNein(Dialoge.Wert(zeile, "tls_pflicht"))),
				Dialoge.Lesen("adresse", "Adresse", Skripte.Text(Dialoge.Wert(zeile, "adresse"), 64)),
				Dialoge.Lesen("neustart_noetig", "Neustart nötig", JaNein(Dialoge.Wert(zeile, "neustart_noetig")))
			]);
	}

	/// <summary>
	/// Eine 0/1-Spalte als Ja/Nein.
	/// </summary>
	private static string? JaNein(object? wert) => Dialoge.Ja(wert) switch
	{
		"1" => "Ja",
		"0" => "Nein",
		_ => null
	};

	/// <summary>
	/// Das Skript, das den Zugang von <paramref name="dialekt"/> setzt:
	/// <c>sp_kuonensql_zugang</c> mit optionalem Port und Zustand
	/// (<c>"1"</c> für aktiv, sonst inaktiv).
	/// </summary>
	/// <exception cref="ArgumentException"><paramref name="dialekt"/>
	/// hat keinen Zugang.</exception>
	internal static string ZugangSkript(string dialekt, string? port, string? aktiv)
	{
		// Only dialects from the fixed set reach the script, which keeps the @dialekt argument
		// within known values.
		if (!Dialekte.Contains(dialekt))
		{
			throw new ArgumentException(
				"Der Dialekt \"" + Dialoge.Kuerze(dialekt) + "\" hat keinen Zugang.",
				nameof(dialekt));
		}

		var skript = new StringBuilder("EXEC sp_kuonensql_zugang @dialekt = ")
			.Append(TsqlText.Literal(dialekt));
		if (port is not null)
		{
			// NumberStyles.None allows no sign, whitespace or separators, so "-1", " 80" and "8,0"
			// all fail. The length check also rejects padded input that parses to a valid number,
			// for example "0000080", which parses to 80 but has 7 characters. Only the parsed
			// value is written into the script, never the raw text.
			if (!int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out var portzahl)
				|| port.Length > 5 || portzahl is < 1 or > 65535)
			{
				throw Dialoge.Feldfehler("port", "braucht eine Zahl von 1 bis 65535.");
			}

			skript.Append(", @port = ").Append(portzahl.ToString(CultureInfo.InvariantCulture));
		}

		if (aktiv is not null)
		{
			// Any value other than "1" becomes @aktiv = 0, so an unexpected switch value closes
			// the listener rather than opening it.
			skript.Append(", @aktiv = ").Append(aktiv == "1" ? '1' : '0');
		}

		return skript.Append("\r\n").Append("GO\r\n").ToString();
	}

	/// <summary>
	/// Der geänderte Zugang, mit dem Hinweis der Serverweitigkeit. Ein
	/// Schließen (Aktiv = Nein) wird zusätzlich gemeldet. Keine Änderung,
	/// kein Skript.
	/// </summary>
	internal static async ValueTask<Aenderungsskript> ZugangAnwendenAsync(
		Sitzungskontext k,
		Knoten bezug,
		Dialoge.Felder felder,
		CancellationToken ct)
	{
		var portFeld = felder.Hole("zugang", "port");
		// A changed port that comes back as null becomes an empty string, not null. ZugangSkript
		// then rejects it with a port error instead of leaving @port out of the call.
		var port = portFeld is not null && portFeld.Geaendert
			? portFeld.Wert ?? string.Empty
			: null;
		var aktivFeld = felder.Hole("zugang", "aktiv");
		var aktiv = aktivFeld is not null && aktivFeld.Geaendert ? aktivFeld.Wert : null;
		if (port is null && aktiv is null)
		{
			return Dialoge.Leer;
		}

		NurMitWellavikSql(k);
		var dialekt = Dialekt(bezug);
		// The procedure is checked again at apply time, because the dialog may have been built
		// against a different state. Without it the script would fail only at execution.
		if (!await HatZugangsprozedurAsync(k.Verbindung, ct).ConfigureAwait(false))
		{
			// The error is attached to the port field if the port changed, and otherwise to the
			// switch.
			throw Dialoge.Feldfehler(
				port is not null ? "port" : "aktiv",
				"lässt sich nicht ändern: " + GrundOhneZugangsprozedur);
		}

		// For the T-SQL listener only the port can change. A changed switch is refused even if its
		// value is unchanged in effect.
		if (dialekt == "mssql" && aktiv is not null)
		{
			// Der T-SQL-Zugang trägt die Verbindung selbst.
			throw Dialoge.Feldfehler("aktiv", "lässt sich beim T-SQL-Zugang nicht ändern.");
		}

		var hinweise = new List<string> { HinweisServerweit };
		// The closing notice appears only for exactly "0". The server-wide notice is always
		// present, even for a change of port alone.
		if (aktiv == "0")
		{
			hinweise.Add(
				$"Der Zugang {dialekt} wird geschlossen; neue Verbindungen über ihn sind danach nicht mehr möglich.");
		}

		return new Aenderungsskript(
			ZugangSkript(dialekt, port, aktiv),
			hinweise);
	}
}
