/*
 * Builds a read-only activity dialog for a MySQL or MariaDB server and creates guarded KILL QUERY
 * and KILL CONNECTION scripts for one selected session. ErzeugeAsync reads the server start, the
 * THREAD_ID map, the process list and the lock waits, and turns each process row into a session
 * fingerprint string with Merkmal. Later, Sperre parses that fingerprint back with LiesMerkmal and
 * refuses commands for the manager's own connection, the application's other connections, unusable
 * fingerprints or missing rights. SkriptAsync re-reads the session and compares it before
 * SignalText emits SQL that repeats the same check at execution time. Query failures while
 * building the dialog become hints or empty grids, so the rest of the dialog still shows.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using Wellavik.Data.MySql;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Der Aktivitätsmonitor: die Prozessliste, die wartenden Sperren und über die Sitzungs-ID das Abbrechen
/// (KILL QUERY) und Beenden (KILL CONNECTION) einer Sitzung.
/// <para>
/// Eine Sitzungs-ID wird nach dem Sitzungsende neu vergeben. Darum trägt jede Zeile ein Sitzungsmerkmal aus
/// Serverstart (<c>UNIX_TIMESTAMP() - Uptime</c>), THREAD_ID (wenn <c>performance_schema.threads</c> lesbar
/// ist), Benutzer und Rechner; das Skript prüft es unmittelbar vor dem KILL erneut.
/// </para>
/// </summary>
internal static class Aktivitaet
{
	/// <summary>
	/// Erklärt das Ergebnis <c>getroffen = 0</c>; steht als Kommentar am Ende des Skripts.
	/// </summary>
	internal const string HinweisNullZeilen =
		"getroffen = 0: die Sitzung gibt es nicht mehr, sie ist eine andere (Benutzer, Rechner mit Port, " +
		"Serverstart oder THREAD_ID passen nicht) oder die dieses Fensters; ausgeführt wurde nur DO 0.";

	/// <summary>
	/// Display cap used by Anzeigetext: longer text keeps 999 characters (998 if a surrogate pair
	/// would be split) plus an ellipsis, so the result has at most 1000 characters.
	/// </summary>
	internal const int MaxText = 1000;

	/// <summary>
	/// Position of the session ID within a row built by ProzessZeile; it must match ProzessSpalten.
	/// </summary>
	internal const int SpalteNummer = 0;

	/// <summary>
	/// Position of the fingerprint within a process row: it is computed, not read, and inserted
	/// before the query text.
	/// </summary>
	internal const int SpalteMerkmal = 7;

	/// <summary>
	/// Position of the query text within a process row; it comes from reader column 7 but ends up
	/// at row position 8 because the fingerprint sits before it.
	/// </summary>
	internal const int SpalteAbfrage = 8;

	/// <summary>
	/// Upper length for a fingerprint: Merkmal returns null above it and LiesMerkmal rejects longer
	/// input.
	/// </summary>
	internal const int MaxMerkmal = 600;

	/// <summary>
	/// Number of characters the SQL LEFT() reads from query texts; ThreadsAsync also uses it as its
	/// entry cap, matching that query's LIMIT 4000.
	/// </summary>
	private const int MaxTextLesen = 4000;

	/// <summary>
	/// Row cap, applied both as SQL LIMIT and in the read loop of RasterAsync.
	/// </summary>
	private const int MaxProzesse = 1000;

	/// <summary>
	/// Limit passed to Leserhilfen.Roh for short name-like columns.
	/// </summary>
	private const int MaxName = 256;

	/// <summary>
	/// Grid headers in the order ProzessZeile produces, which differs from the SELECT order by the
	/// inserted fingerprint column.
	/// </summary>
	private static readonly string[] ProzessSpalten =
	[
		"Prozess-ID",
		"Benutzer",
		"Rechner",
		"Datenbank",
		"Befehl",
		"Zeit (s)",
		"Zustand",
		"Sitzungsmerkmal",
		"Abfrage"
	];

	/// <summary>
	/// Headers for the eight columns of both lock-wait queries, in the same order as those SELECTs.
	/// </summary>
	private static readonly string[] WartendeSpalten =
	[
		"Prozess-ID",
		"Wartet (s)",
		"Tabelle",
		"Sperrart",
		"Modus",
		"Blockiert von",
		"Abfrage",
		"Blockierende Abfrage"
	];

	/// <summary>
	/// Page and field kinds that Anwenden checks the returned model against; they must match the
	/// pages built in ErzeugeAsync.
	/// </summary>
	private static readonly Dialoge.Spezifikation Spezifikation = new Dialoge.Spezifikation()
		.Seite("prozesse", ("eigene_sitzung", Feldart.Nurlesen), ("hinweis", Feldart.Nurlesen), ("sitzungen", Feldart.Raster))
		.Seite("wartende", ("wartende", Feldart.Raster));

	/// <summary>
	/// ORDER BY ID keeps the selection under LIMIT stable; LEFT cuts the query text on the server.
	/// </summary>
	internal static string ProzesseAbfrage { get; } =
		"SELECT p.ID, p.USER, p.HOST, p.DB, p.COMMAND, p.TIME, p.STATE, LEFT(p.INFO, " +
		Zahl(MaxTextLesen) + ") FROM information_schema.PROCESSLIST AS p ORDER BY p.ID LIMIT " + Zahl(MaxProzesse);

	/// <summary>
	/// Die THREAD_ID je Sitzungs-ID, für das Sitzungsmerkmal.
	/// </summary>
	internal static string ThreadsAbfrage { get; } =
		"SELECT t.PROCESSLIST_ID, t.THREAD_ID FROM performance_schema.threads AS t WHERE t.PROCESSLIST_ID IS NOT NULL ORDER BY t.PROCESSLIST_ID LIMIT " + Zahl(4000);

	/// <summary>
	/// CONCAT_WS joins schema and table with a dot and skips a NULL part.
	/// </summary>
	internal static string WartendeMySql { get; } =
		"SELECT w.waiting_pid, w.wait_age_secs, CONCAT_WS('.', w.locked_table_schema, w.locked_table_name), " +
		"w.locked_type, w.waiting_lock_mode, w.blocking_pid, LEFT(w.waiting_query, " + Zahl(MaxTextLesen) +
		"), LEFT(w.blocking_query, " + Zahl(MaxTextLesen) + ") FROM sys.innodb_lock_waits AS w ORDER BY w.waiting_pid LIMIT " + Zahl(MaxProzesse);

	/// <summary>
	/// Joins each lock wait with the waiting (r) and blocking (b) transaction; the LEFT JOIN keeps
	/// a wait without a lock row, leaving table, type and mode NULL.
	/// </summary>
	internal static string WartendeMariaDb { get; } =
		"SELECT r.trx_mysql_thread_id, TIMESTAMPDIFF(SECOND, r.trx_wait_started, NOW()), l.lock_table, " +
		"l.lock_type, l.lock_mode, b.trx_mysql_thread_id, LEFT(r.trx_query, " + Zahl(MaxTextLesen) + "), " +
		"LEFT(b.trx_query, " + Zahl(MaxTextLesen) + ") FROM information_schema.INNODB_LOCK_WAITS AS w " +
		"JOIN information_schema.INNODB_TRX AS r ON r.trx_id = w.requesting_trx_id " +
		"JOIN information_schema.INNODB_TRX AS b ON b.trx_id = w.blocking_trx_id " +
		"LEFT JOIN information_schema.INNODB_LOCKS AS l ON l.lock_id = w.requested_lock_id ORDER BY r.trx_mysql_thread_id LIMIT " +
		Zahl(MaxProzesse);

	private static string Zahl(long n)
	{
		// Invariant culture keeps numbers in SQL text and fingerprints free of culture-specific
		// formatting.
		return n.ToString(CultureInfo.InvariantCulture);
	}

	internal static async ValueTask<Dialogmodell> ErzeugeAsync(Sitzungskontext k, Knoten knoten,
		CancellationToken ct)
	{
		// Checked first, so an unsupported server fails before any query runs.
		Verlange(k);
		if (knoten.Art != Knotenart.Server)
		{
			throw new NotSupportedException($"Für {knoten.Art} gibt es den Aktivitätsmonitor nicht.");
		}
		// The own session ID is shown only for a MySqlConnection with a positive ServerThread;
		// otherwise the field stays empty.
		string? eigene = k.Verbindung is MySqlConnection mine && mine.ServerThread > 0
			? Zahl(mine.ServerThread)
			: null;
		(long? start, char quelle, string? startGrund) =
			await ServerstartAsync(k.Verbindung, k.Faehigkeiten.Server.IstMariaDb, ct)
				.ConfigureAwait(false);
		(Dictionary<long, long> threads, string? threadsGrund) = await ThreadsAsync(k.Verbindung, ct)
			.ConfigureAwait(false);
		(Dialogfeld prozesse, bool prozGrund) = await RasterAsync(k.Verbindung, "sitzungen",
			"Prozesse", ProzessSpalten, ProzesseAbfrage, (l, n) => ProzessZeile(l, n, threads, start, quelle), ct)
			.ConfigureAwait(false);
		(Dialogfeld wartende, bool wartGrund) = await RasterAsync(k.Verbindung, "wartende",
			"Wartende", WartendeSpalten, k.Faehigkeiten.Server.IstMariaDb ? WartendeMariaDb : WartendeMySql,
			WartendeZeile, ct).ConfigureAwait(false);

		// Hints are joined with spaces; with none the field value is null.
		List<string> hinweis = [];
		if (!HatRecht(k.Faehigkeiten, "PROCESS"))
		{
			hinweis.Add("Ohne das Recht PROCESS zeigt der Server nur die Sitzungen des eigenen Benutzers " +
				"(Referenzhandbuch 8.4, „The INFORMATION_SCHEMA PROCESSLIST Table“).");
		}
		// Without a start value ProzessZeile builds no fingerprints, so Sperre later refuses every
		// session.
		if (startGrund is not null)
		{
			hinweis.Add("Der Serverstart (UNIX_TIMESTAMP() - Uptime) ist nicht lesbar (" + startGrund + "); " +
				"ohne ihn gibt es kein Sitzungsmerkmal, Abbrechen und Beenden bleiben aus.");
		}
		if (threadsGrund is not null)
		{
			hinweis.Add("performance_schema.threads ist nicht lesbar (" + threadsGrund + "); das " +
				"Sitzungsmerkmal trägt darum nur Benutzer und Rechner mit Port, ohne THREAD_ID.");
		}

		return new Dialogmodell(Dialogart.Aktivitaet, "Aktivitätsmonitor", knoten,
		[
			new Dialogseite("prozesse", "Prozesse",
			[
				Dialoge.Lesen("eigene_sitzung", "Eigene Sitzung (ID)", eigene),
				Dialoge.Lesen("hinweis", "Hinweis", hinweis.Count == 0 ? null : string.Join(" ", hinweis)),
				prozesse
			]),
			new Dialogseite("wartende", "Wartende", [wartende])
		]);
	}

	internal static Aenderungsskript Anwenden(Dialogmodell modell)
	{
		// A model without a node, or one for a node other than the server, is rejected before the
		// field check.
		Knoten knoten = modell.Bezug
			?? throw new ArgumentException("Dem Dialogmodell fehlt der Bezug (Knoten).", nameof(modell));
		if (knoten.Art != Knotenart.Server)
		{
			throw new ArgumentException($"Das Dialogmodell bezieht sich auf {knoten.Art}; der Aktivitätsmonitor gehört zum Server.", nameof(modell));
		}
		Dialoge.Pruefe(modell, Spezifikation);
		foreach (Dialogseite sc in modell.Seiten)
		{
			foreach (Dialogfeld f in sc.Felder)
			{
				// "is not false" treats an unknown (null) change state like a change; any edited
				// field or grid throws.
				if ((f.Art == Feldart.Raster ? Dialoge.RasterGeaendert(f) : f.Geaendert) is not false)
				{
					throw Dialoge.Feldfehler(f.Kennung, "dient nur der Anzeige und lässt sich nicht ändern.");
				}
			}
		}
		// Nothing is ever executed from this dialog; the empty script is the only successful
		// result.
		return Dialoge.Leer;
	}

	private static void Verlange(Sitzungskontext k)
	{
		if (!k.Faehigkeiten.Hat(Faehigkeit.Aktivitaet))
		{
			throw new NotSupportedException(GrundOhneAktivitaet(k.Faehigkeiten));
		}
	}

	private static string GrundOhneAktivitaet(Faehigkeiten f)
	{
		// Falls back to a generic text when the capability check left no reason or a blank one.
		return f.Gruende.TryGetValue(Faehigkeit.Aktivitaet, out string? grund) &&
			!string.IsNullOrWhiteSpace(grund)
				? grund
				: "Der Server unterstützt den Aktivitätsmonitor nicht.";
	}

	private static bool HatRecht(Faehigkeiten f, string recht)
	{
		// The "rechte" entry is a comma-separated list; items are trimmed and compared
		// case-insensitively, so "SELECT, process" matches "PROCESS". A missing entry counts as
		// lacking the right.
		return f.Server.Merkmale.TryGetValue("rechte", out string? rechte) &&
			rechte.Split(',').Any(x => string.Equals(x.Trim(), recht, StringComparison.OrdinalIgnoreCase));
	}

	private static bool IstAbfragefehler(Exception e)
	{
		// Only these exception kinds become hints; all others propagate to the caller.
		return e is DbException or InvalidOperationException or FormatException or InvalidCastException or OverflowException;
	}

	internal static string StartAusdruck(char quelle)
	{
		// 'i' selects information_schema, any other value performance_schema; the character stored
		// in the fingerprint makes later checks read the same table that produced the start value.
		string tabelle = quelle == 'i' ? "information_schema.GLOBAL_STATUS" : "performance_schema.global_status";
		return "(UNIX_TIMESTAMP() - (SELECT g.VARIABLE_VALUE FROM " + tabelle +
			" AS g WHERE UPPER(g.VARIABLE_NAME) = 'UPTIME'))";
	}

	/// <summary>
	/// Der Serverstart als Serverzeit minus Uptime in Sekunden, erst aus der einen, dann aus der anderen
	/// Statustabelle gelesen. Der zweite Rückgabewert nennt die Quelle (<c>'i'</c> information_schema,
	/// <c>'p'</c> performance_schema), der dritte den Grund, wenn keine einen Wert lieferte.
	/// </summary>
	private static async ValueTask<(long? start, char quelle, string? grund)> ServerstartAsync(DbConnection verbindung,
		bool mariaDb, CancellationToken ct)
	{
		string letzter = "keine Zeile Uptime";
		// MariaDB tries information_schema first and MySQL performance_schema first; the first
		// usable value wins.
		foreach (char quelle in mariaDb ? new[] { 'i', 'p' } : new[] { 'p', 'i' })
		{
			try
			{
				await using DbCommand befehl = verbindung.CreateCommand();
				befehl.CommandText = "SELECT UNIX_TIMESTAMP() - g.VARIABLE_VALUE FROM " +
					(quelle == 'i' ? "information_schema.GLOBAL_STATUS" : "performance_schema.global_status") +
					" AS g WHERE UPPER(g.VARIABLE_NAME) = 'UPTIME'";
				// No row or a non-positive or unparsable value moves on to the next source;
				// letzter keeps "keine Zeile Uptime" unless an exception replaced it.
				if (Startwert(await befehl.ExecuteScalarAsync(ct).ConfigureAwait(false)) is long start)
				{
					return (start, quelle, null);
				}
			}
			catch (Exception e) when (IstAbfragefehler(e))
			{
				// A cancelled token turns into cancellation here instead of being reported as an
				// unreadable source.
				ct.ThrowIfCancellationRequested();
				letzter = Dialoge.Kuerze(MyText.Entschaerfe(e.Message));
			}
		}
		// The blank source character marks failure; Merkmal rejects it.
		return (null, ' ', letzter);
	}

	internal static long? Startwert(object? wert)
	{
		// Parses any value as an invariant float and accepts it only if finite and strictly
		// between 0 and 1e12, rounded: "1234567890.6" gives 1234567891, while "0", a negative
		// value, null or DBNull give null.
		return double.TryParse(wert is null or DBNull ? null : Convert.ToString(wert, CultureInfo.InvariantCulture),
			NumberStyles.Float, CultureInfo.InvariantCulture, out double d) &&
			double.IsFinite(d) && d > 0 && d < 1e12 ? (long)Math.Round(d) : null;
	}

	/// <summary>
	/// Ordnet je Sitzung die THREAD_ID zu. Scheitert die Abfrage, nennt der zweite Rückgabewert den Grund;
	/// der Rest des Dialogs bleibt lesbar.
	/// </summary>
	private static async ValueTask<(Dictionary<long, long> threads, string? grund)> ThreadsAsync(
		DbConnection verbindung, CancellationToken ct)
	{
		Dictionary<long, long> threads = new();
		try
		{
			await using DbCommand befehl = verbindung.CreateCommand();
			befehl.CommandText = ThreadsAbfrage;
			await using DbDataReader leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
			int n = leser.FieldCount;
			// Needs both columns and stops at MaxTextLesen entries; a repeated session ID
			// overwrites the earlier THREAD_ID.
			while (n >= 2 && threads.Count < MaxTextLesen && await leser.ReadAsync(ct).ConfigureAwait(false))
			{
				// Only positive THREAD_IDs are kept; ProzessZeile then builds a fingerprint
				// without "#" for sessions missing from the map.
				if (Leserhilfen.Zahl(leser, 0, n) is long id && Leserhilfen.Zahl(leser, 1, n) is long thread && thread > 0)
				{
					threads[id] = thread;
				}
			}
		}
		catch (Exception e) when (IstAbfragefehler(e))
		{
			ct.ThrowIfCancellationRequested();
			// Entries read before the failure are returned with the reason.
			return (threads, Dialoge.Kuerze(MyText.Entschaerfe(e.Message)));
		}
		return (threads, null);
	}

	private static async ValueTask<(Dialogfeld, bool)> RasterAsync(DbConnection verbindung, string kennung,
		string beschriftung, string[] spalten, string abfrage, Func<DbDataReader, int, string?[]> zeile,
		CancellationToken ct)
	{
		List<IReadOnlyList<string?>> zeilen = new();
		try
		{
			await using DbCommand befehl = verbindung.CreateCommand();
			befehl.CommandText = abfrage;
			await using DbDataReader leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
			int n = leser.FieldCount;
			// Stops at MaxProzesse rows even if the server returned more.
			while (n > 0 && zeilen.Count < MaxProzesse && await leser.ReadAsync(ct).ConfigureAwait(false))
			{
				zeilen.Add(zeile(leser, n));
			}
		}
		catch (Exception e) when (IstAbfragefehler(e))
		{
			ct.ThrowIfCancellationRequested();
			// On failure the grid is empty and carries the shortened error text as its reason.
			return (RasterFeld(kennung, beschriftung, spalten, Array.Empty<IReadOnlyList<string?>>(),
				"Die Abfrage scheiterte: " + Dialoge.Kuerze(MyText.Entschaerfe(e.Message))), true);
		}
		return (RasterFeld(kennung, beschriftung, spalten, zeilen, null), false);
	}

	private static Dialogfeld RasterFeld(string kennung, string beschriftung, string[] spalten,
		IReadOnlyList<IReadOnlyList<string?>> zeilen, string? grund)
	{
		string text = Dialogfeld.RasterText(zeilen);
		return new Dialogfeld(kennung, beschriftung, Feldart.Raster, text, text, null, null, null,
			false, true, grund, spalten, zeilen);
	}

	private static string? Z(DbDataReader l, int spalte, int n)
	{
		// Numeric column as an invariant string, or null when Leserhilfen.Zahl yields no number.
		return Leserhilfen.Zahl(l, spalte, n) is long v ? Zahl(v) : null;
	}

	private static string? T(DbDataReader l, int spalte, int n)
	{
		return Leserhilfen.Roh(l, spalte, n, MaxName);
	}

	private static string? Abfrage(DbDataReader l, int spalte, int n)
	{
		// Query text is read up to MaxTextLesen characters, then passed through Anzeigetext for
		// masking and the display cap.
		return Anzeigetext(Leserhilfen.Roh(l, spalte, n, MaxTextLesen));
	}

	private static string?[] ProzessZeile(DbDataReader l, int n, Dictionary<long, long> threads, long? start, char quelle)
	{
		// A fingerprint needs both the session ID and the server start; the THREAD_ID is looked up
		// by session ID and left null if absent.
		long? id = Leserhilfen.Zahl(l, 0, n);
		string? benutzer = T(l, 1, n);
		string? rechner = T(l, 2, n);
		string? merkmal = id is long nummer && start is long beginn
			? Merkmal(beginn, quelle,
				threads.TryGetValue(nummer, out long g) ? g : null,
				benutzer, rechner)
			: null;
		// The eight query columns with the fingerprint inserted, so reader column 7 becomes row
		// position 8.
		return
		[
			Z(l, 0, n), benutzer, rechner, T(l, 3, n), T(l, 4, n), Z(l, 5, n), T(l, 6, n), merkmal,
			Abfrage(l, 7, n)
		];
	}

	private static string?[] WartendeZeile(DbDataReader l, int n)
	{
		return
		[
			Z(l, 0, n), Z(l, 1, n), T(l, 2, n), T(l, 3, n), T(l, 4, n), Z(l, 5, n), Abfrage(l, 6, n), Abfrage(l, 7, n)
		];
	}

	internal static string? Anzeigetext(string? text)
	{
		if (text is null)
		{
			return null;
		}
		// Kennwortregel.Anzeige runs before the length check, so the cap applies to the processed
		// text.
		string sauber = Kennwortregel.Anzeige(text);
		if (sauber.Length <= 1000)
		{
			return sauber;
		}
		int ende = MaxText - 1; // eine Lücke für die Auslassung
		// If the last kept character is a high surrogate it is dropped too, so the pair is not
		// split.
		if (char.IsHighSurrogate(sauber[ende - 1]))
		{
			ende--;
		}
		return sauber[..ende] + "…";
	}

	internal static string? Merkmal(long start, char quelle, long? thread,
		string? benutzer, string? rechner)
	{
		// Empty or unusable user or host, an unknown source character or a non-positive start
		// yield no fingerprint.
		if (string.IsNullOrEmpty(benutzer) || string.IsNullOrEmpty(rechner) || !Tauglich(benutzer) ||
			!Tauglich(rechner) || quelle is not ('i' or 'p') || start <= 0)
		{
			return null;
		}
		// Format: start 1234567890, source 'p', thread 42, user "app", host "db1:51234" give
		// "1234567890p #42 app@db1:51234"; without a thread the "#42 " part is left out.
		string merkmal = Zahl(start) + quelle + " " + (thread is > 0 ? "#" + Zahl(thread.Value) + " " : string.Empty) +
			benutzer + "@" + rechner;
		return merkmal.Length <= MaxMerkmal ? merkmal : null;
	}

	private static bool Tauglich(string text)
	{
		// Rejects control characters, the backslash and the Unicode line and paragraph separators.
		return !text.Any(c => char.IsControl(c) || c is '\\' or '\u2028' or '\u2029');
	}

	internal static (long start, char quelle, long? thread, string benutzer, string rechner)? LiesMerkmal(string? merkmal)
	{
		// Shortest accepted form: a digit, the source letter, a space, one character each for user
		// and host and the "@".
		if (merkmal is null || merkmal.Length is < 6 or > MaxMerkmal || !Tauglich(merkmal))
		{
			return null;
		}
		// The first space ends the start token; its position between 2 and 14 allows 1 to 13
		// digits before the source letter, and NumberStyles.None allows only digits.
		int ende = merkmal.IndexOf(' ', StringComparison.Ordinal);
		if (ende is < 2 or > 14 || merkmal[ende - 1] is not ('i' or 'p') ||
			!long.TryParse(merkmal.AsSpan(0, ende - 1), NumberStyles.None, CultureInfo.InvariantCulture, out long start) ||
			start <= 0)
		{
			return null;
		}
		char quelle = merkmal[ende - 1];
		string rest = merkmal[(ende + 1)..];
		long? thread = null;
		// Optional "#<thread> " part: the space must come after 1 to 20 digits, TryParse rejects
		// overflow and the value must be positive.
		if (rest.Length > 0 && rest[0] == '#')
		{
			int schluss = rest.IndexOf(' ', StringComparison.Ordinal);
			if (schluss is < 2 or > 21 || !long.TryParse(rest.AsSpan(1, schluss - 1), NumberStyles.None, CultureInfo.InvariantCulture,
				out long wert) || wert <= 0)
			{
				return null;
			}
			thread = wert;
			rest = rest[(schluss + 1)..];
		}
		// The last "@" splits user from host, so a user name containing "@" stays whole; both
		// parts must be non-empty. Tracing the example above gives start 1234567890, source 'p',
		// thread 42, "app" and "db1:51234".
		int trenn = rest.LastIndexOf('@');
		return trenn > 0 && trenn < rest.Length - 1 ? (start, quelle, thread, rest[..trenn], rest[(trenn + 1)..]) : null;
	}

	private static int? Nummer(Knoten knoten)
	{
		string? name = knoten.Objekt?.Name;
		// The node's object name must be 1 to 10 plain digits and a positive int; signs and spaces
		// fail under NumberStyles.None.
		return name is { Length: > 0 and <= 10 } && int.TryParse(name, NumberStyles.None,
			CultureInfo.InvariantCulture, out int nummer) && nummer > 0
				? nummer
				: null;
	}

	private static string? MerkmalText(Knoten knoten)
	{
		// The fingerprint travels with the node under the key "anmeldezeit".
		return knoten.Merkmale is { } m && m.TryGetValue("anmeldezeit", out string? text) ? text : null;
	}

	/// <summary>
	/// Ob die gewählte Kennung diese Verwalter-Verbindung meint: nach der Markierung „eigen“ des Knotens
	/// oder nach der Sitzungs-ID der offenen Verbindung.
	/// </summary>
	private static bool IstEigen(Sitzungskontext k, Knoten knoten, int nummer)
	{
		// && binds tighter than ||: either the node has "eigen" set to "1" or the open
		// connection's ServerThread equals the ID.
		return knoten.Merkmale is { } m && m.TryGetValue("eigen", out string? wert) && wert == "1" ||
			k.Verbindung is MySqlConnection mine && mine.State == ConnectionState.Open && mine.ServerThread == nummer;
	}

	private static string? EigenerBenutzer(Faehigkeiten f)
	{
		// Takes the part before the last "@" of "aktueller_benutzer", e.g. "app@%" gives "app";
		// without an "@" the result is null.
		return f.Server.Merkmale.TryGetValue("aktueller_benutzer", out string? aktueller) &&
			aktueller.LastIndexOf('@') is >= 0 and int alt
				? aktueller[..alt]
				: null;
	}

	/// <summary>
	/// Die Begründung, wenn sich die Sitzung des Knotens nicht abbrechen oder beenden lässt (eigene
	/// Verbindung, fehlende Fähigkeit oder Rechte, fehlendes Sitzungsmerkmal). <c>null</c>, wenn beides
	/// erlaubt ist.
	/// </summary>
	private static string? Sperre(Sitzungskontext k, Knoten knoten)
	{
		// Checks run in order and the first failing one supplies the reason; a null result
		// guarantees a valid ID and a parsable fingerprint, which Befehle and SkriptAsync rely on.
		Faehigkeiten f = k.Faehigkeiten;
		if (!f.Hat(Faehigkeit.Aktivitaet))
		{
			return GrundOhneAktivitaet(f);
		}
		if (Nummer(knoten) is not int nummer)
		{
			return "Der Knoten nennt keine gültige Sitzungs-ID.";
		}
		if (IstEigen(k, knoten, nummer))
		{
			return "Das ist die eigene Sitzung des Verwalters (ID " + Zahl(nummer) +
				"); sie lässt sich nicht abbrechen oder beenden.";
		}
		if (k.Verbindung is MySqlConnection mine && EigeneSitzungen.Enthaelt(mine, nummer))
		{
			return "Das ist eine Verbindung dieser Anwendung (ein anderes Fenster oder eine Leitung im " +
				"Pool, ID " + Zahl(nummer) + "); sie lässt sich hier nicht abbrechen oder beenden.";
		}
		if (LiesMerkmal(MerkmalText(knoten)) is not (long start, char, var thread, var benutzer, var rechner))
		{
			return "Dem Knoten fehlt ein taugliches Sitzungsmerkmal (Serverstart und Benutzer@Rechner aus " +
				"der Prozessliste); ohne es könnte eine neu vergebene ID eine andere Sitzung treffen.";
		}
		// Without a THREAD_ID and without a port in the host, only the user could tell a reused ID
		// apart, so the session is refused.
		if (thread is null && !rechner.Contains(':', StringComparison.Ordinal))
		{
			return "Die Sitzung kommt über Unix-Socket bzw. ohne Port (Rechner " +
				MyText.Entschaerfe(Dialoge.Kuerze(rechner)) + ") und ohne THREAD_ID: dann unterscheidet " +
				"nur der Benutzer eine neu vergebene ID; Abbrechen und Beenden bleiben aus.";
		}
		// Without the SitzungBeenden capability only sessions of the own user pass, compared
		// exactly with the user part of "aktueller_benutzer".
		if (!f.Hat(Faehigkeit.SitzungBeenden) &&
			!string.Equals(EigenerBenutzer(f), benutzer, StringComparison.Ordinal))
		{
			string grund = f.Gruende.TryGetValue(Faehigkeit.SitzungBeenden, out string? geprueft) &&
				!string.IsNullOrWhiteSpace(geprueft)
					? geprueft
					: "Fremde Sitzungen beenden braucht das Recht CONNECTION_ADMIN oder SUPER.";
			return "Die Sitzung gehört dem Benutzer " + MyText.Entschaerfe(Dialoge.Kuerze(benutzer)) + ". " + grund +
				(f.Server.IstMariaDb ? string.Empty :
					" (Referenzhandbuch 8.4, „KILL Statement“: ohne CONNECTION_ADMIN oder SUPER nur die " +
					"eigenen Sitzungen; eine Sitzung mit SYSTEM_USER verlangt selbst SYSTEM_USER, das " +
					"entscheidet der Server.)");
		}
		return null;
	}

	internal static void Befehle(Sitzungskontext k, Knoten knoten, List<Befehl> liste)
	{
		// KILL QUERY is built at once as query text, while KILL CONNECTION is deferred to
		// SkriptAsync, which re-reads the session first; a refused command gets empty text, is
		// disabled and carries the reason.
		string? verweigert = Sperre(k, knoten);
		liste.Add(new Befehl("prozess.abbrechen", "Abfrage abbrechen (KILL QUERY)",
			new AbfrageZiel(verweigert is not null ? string.Empty : SignalText("KILL QUERY", Nummer(knoten)!.Value, MerkmalText(knoten)!)),
			verweigert is null, verweigert));
		liste.Add(new Befehl("prozess.beenden", "Prozess beenden (KILL CONNECTION)",
			new SkriptZiel(Skriptart.Beenden), verweigert is null, verweigert));
	}

	/// <summary>Holt die Zeile und bestätigt, dass sie noch das Ziel der Änderung ist.</summary>
	internal static async ValueTask<string> SkriptAsync(Sitzungskontext k, Knoten objekt, Skriptart art,
		CancellationToken ct)
	{
		ct.ThrowIfCancellationRequested();
		if (art != Skriptart.Beenden)
		{
			throw new NotSupportedException($"Für {objekt.Art} gibt es kein Skript der Art {art}.");
		}
		Verlange(k);
		// Sperre is checked again because the node or the rights may have changed since the
		// command list was built.
		if (Sperre(k, objekt) is string grund)
		{
			throw new InvalidOperationException(grund);
		}
		int nummer = Nummer(objekt)!.Value;
		(long start, char quelle, long? thread, string benutzer, string rechner) =
			LiesMerkmal(MerkmalText(objekt))!.Value;
		string id = Zahl(nummer);
		string start0 = StartAusdruck(quelle);
		// With a known THREAD_ID the LEFT JOIN keeps the row even without a threads match; a NULL
		// THREAD_ID then fails the comparison below.
		string abfrage = thread is null
			? "SELECT p.USER, p.HOST, NULL, " + start0 + " FROM information_schema.PROCESSLIST AS p WHERE p.ID = " + id
			: "SELECT p.USER, p.HOST, t.THREAD_ID, " + start0 +
				" FROM information_schema.PROCESSLIST AS p LEFT JOIN performance_schema.threads AS t " +
				"ON t.PROCESSLIST_ID = p.ID WHERE p.ID = " + id;
		List<string?[]> zeilen = (await Skripte.LiesAsync(k.Verbindung, abfrage, [], ct).ConfigureAwait(false)).Zeilen;
		if (zeilen.Count == 0)
		{
			throw new InvalidOperationException("Die Sitzung " + id + " gibt es nicht (mehr); nichts beendet.");
		}
		string?[] z = zeilen[0];
		// User and host must match exactly, the THREAD_ID if known, and the recomputed start must
		// lie within 2 seconds: a stored 1000 accepts 1002 but rejects 1003, since now minus
		// uptime drifts slightly between reads.
		if (!string.Equals(Dialoge.Zelle(z, 0), benutzer, StringComparison.Ordinal) ||
			!string.Equals(Dialoge.Zelle(z, 1), rechner, StringComparison.Ordinal) ||
			thread is not null && Dialoge.Zahl(Dialoge.Zelle(z, 2)) != thread ||
			Startwert(Dialoge.Zelle(z, 3)) is not long jetzt || Math.Abs(jetzt - start) > 2)
		{
			throw new InvalidOperationException("Die Sitzung " + id + " ist nicht mehr dieselbe (Benutzer, " +
				"Rechner mit Port, THREAD_ID oder Serverstart passen nicht: die ID wurde neu vergeben oder der " +
				"Server neu gestartet); nichts beendet.");
		}
		// The returned script repeats the same conditions when it runs, so a change after this
		// check still leads only to DO 0.
		return SignalText("KILL CONNECTION", nummer, MerkmalText(objekt)!);
	}

	internal static string SignalText(string art, int nummer, string merkmal)
	{
		if (art is not ("KILL QUERY" or "KILL CONNECTION"))
		{
			throw new ArgumentException("Nur KILL QUERY und KILL CONNECTION.", nameof(art));
		}
		// Session IDs must be positive, matching what Nummer accepts.
		ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(nummer, 0);
		if (LiesMerkmal(merkmal) is not (long start, char quelle, var thread, var benutzer, var rechner))
		{
			throw new ArgumentException("Das Sitzungsmerkmal taugt nicht (Serverstart, Benutzer@Rechner, ohne Steuerzeichen und Rückstrich).", nameof(merkmal));
		}
		// Die Bedingung wird unmittelbar vor dem KILL wiederholt: Benutzer, Rechner, Serverstart (±2 s) und,
		// ist die THREAD_ID bekannt, derselbe Thread. Trifft sie nicht zu, führt das Skript nur DO 0 aus.
		StringBuilder kill = new(768);
		// The subquery yields "KILL QUERY 17" style text only when all conditions hold; BINARY
		// casts require an exact byte match of user and host, and p.ID <> CONNECTION_ID() excludes
		// the connection running the script.
		kill.Append("SET @msm_kill = (SELECT CONCAT('").Append(art).Append(" ', p.ID) " +
			"FROM information_schema.PROCESSLIST AS p WHERE p.ID = ").Append(Zahl(nummer)).
			Append(" AND CAST(p.USER AS BINARY) = CAST(").Append(MyText.Zeichenkette(benutzer)).
			Append(" AS BINARY) AND CAST(p.HOST AS BINARY) = CAST(").Append(MyText.Zeichenkette(rechner)).
			Append(" AS BINARY) AND p.ID <> CONNECTION_ID() AND ABS(").Append(StartAusdruck(quelle)).
			Append(" - ").Append(Zahl(start)).Append(") <= 2");
		// With a known THREAD_ID the same thread must still exist for that session ID.
		if (thread is long t)
		{
			kill.Append(" AND EXISTS (SELECT 1 FROM performance_schema.threads AS t " +
				"WHERE t.PROCESSLIST_ID = p.ID AND t.THREAD_ID = ").Append(Zahl(t)).Append(')');
		}
		// Reports getroffen as 1 or 0, replaces a NULL target with DO 0, runs the text as a
		// prepared statement because the KILL target lives in a variable, then frees the statement
		// and clears the variable; the closing comment explains a 0 result.
		kill.Append(");").Append('\n').Append("SELECT @msm_kill IS NOT NULL AS getroffen;").Append('\n')
			.Append("SET @msm_kill = COALESCE(@msm_kill, 'DO 0');").Append('\n').Append("PREPARE msm_kill FROM @msm_kill;")
			.Append('\n').Append("EXECUTE msm_kill;").Append('\n').Append("DEALLOCATE PREPARE msm_kill;")
			.Append('\n').Append("SET @msm_kill = NULL;").Append('\n')
			.Append("-- ").Append(HinweisNullZeilen).Append('\n');
		return kill.ToString();
	}
}
