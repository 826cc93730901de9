using System.Data.Common;
using System.Globalization;
using System.Text;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>
/// <c>Skript erstellen</c> und <c>Skript öffnen</c> am Server neu erzeugt, DDL aus dem Katalog.
/// </summary>
static class Skripte
{
#region Konstanten

	/// <summary>Der feste Umbruch aller Skripte, unabhängig vom Betriebssystem.</summary>
	internal const char Umbruch = '\n';
	/// <summary>Höchstzahl der Zeilen, die eine Abfrage für ein Skript liefern darf.</summary>
	internal const int MaxZeilen = 100_000;
	/// <summary>Längster Text einer Spalte, den eine Abfrage für ein Skript liefern darf.</summary>
	internal const int MaxText = 1_048_576 * 32;
	/// <summary>Der Zeitstempel der Kopfzeile im US-Format.</summary>
	internal const string Datumsformat = "M/d/yyyy h:mm:ss tt";
	/// <summary>Der SQLSTATE einer unbekannten Funktion.</summary>
	internal const string UnbekannteFunktion = "42883";

#endregion

	/// <summary>Ob es zu diesem Knoten ein Skript dieser Art gibt.</summary>
	internal static bool Unterstuetzt(Knoten knoten, Skriptart skript)
	{
		// A materialized view has no Aendern script. A function gets Auswaehlen if LiefertMenge is
		// true, otherwise Ausfuehren, never both.
		var ddl = skript is Skriptart.Erstellen or Skriptart.Loeschen or Skriptart.LoeschenUndErstellen;
		return knoten.Art switch
		{
			Knotenart.Tabelle => ddl ||
				skript is Skriptart.Auswaehlen or Skriptart.Einfuegen or Skriptart.Aktualisieren or Skriptart.Entfernen,
			Knotenart.Sicht => ddl || skript == Skriptart.Auswaehlen ||
				skript == Skriptart.Aendern && !IstMaterialisiert(knoten),
			Knotenart.Prozedur => ddl || skript is Skriptart.Aendern or Skriptart.Ausfuehren,
			Knotenart.Funktion => ddl || skript == Skriptart.Aendern ||
				skript == (LiefertMenge(knoten) ? Skriptart.Auswaehlen : Skriptart.Ausfuehren),
			Knotenart.Datenbank or Knotenart.Schema or Knotenart.Index or Knotenart.Einschraenkung
				or Knotenart.Sequenz or Knotenart.Typ or Knotenart.Trigger => ddl,
			_ => false,
		};
	}

	/// <summary>Ob die Sicht materialisiert ist.</summary>
	internal static bool IstMaterialisiert(Knoten knoten) =>
		knoten.Merkmale is { } merkmale && merkmale.TryGetValue("objekttyp", out var typ) && typ == "m";

	/// <summary>Ob die Funktion eine Menge liefert.</summary>
	internal static bool LiefertMenge(Knoten knoten) =>
		knoten.Merkmale is { } merkmale && merkmale.TryGetValue("menge", out var menge) && menge == "1";

	/// <summary>
	/// Erzeugt das Skript der verlangten Art; alles ausser der Datenbank selbst wird in deren Verbindung gelesen.
	/// </summary>
	internal static async ValueTask<string> ErzeugeAsync(
		Sitzungskontext kontext, Knoten objekt, Skriptart art, TimeProvider zeit,
		CancellationToken ct)
	{
		ArgumentNullException.ThrowIfNull(kontext);
		ArgumentNullException.ThrowIfNull(objekt);
		ArgumentNullException.ThrowIfNull(zeit);
		if (!Unterstuetzt(objekt, art))
			throw new NotSupportedException(
			$"Für {objekt.Art} gibt es bei PostgreSQL kein Skript der Art {art}.");

		var ziel = Ziel.Von(objekt);
		if (objekt.Art == Knotenart.Datenbank)
		{
			// The database script is read over the session connection, not inside the database
			// itself. After a drop script, Datenbankzugang.GibFreiAsync is called for that
			// database.
			var skript = await SkripteObjekte.DatenbankAsync(kontext.Verbindung, ziel, art, zeit, ct)
				.ConfigureAwait(false);
			if (art is Skriptart.Loeschen or Skriptart.LoeschenUndErstellen)
				await Datenbankzugang.GibFreiAsync(kontext, ziel.Db).ConfigureAwait(false);
			return skript;
		}

		return await Datenbankzugang.MitAsync(kontext, ziel.Db, async (v, c) =>
		{
			var b = new StringBuilder(1024);
			DatenbankZeile(b, ziel.Db);
			switch (art)
			{
				case Skriptart.Erstellen:
				case Skriptart.Aendern:
				case Skriptart.Loeschen:
				case Skriptart.LoeschenUndErstellen:
					await SkripteObjekte.DdlAsync(b, v, objekt, ziel, art, zeit, c)
						.ConfigureAwait(false);
					break;
				case Skriptart.Auswaehlen:
				case Skriptart.Einfuegen:
				case Skriptart.Aktualisieren:
				case Skriptart.Entfernen:
					// A function reaches this branch only with Auswaehlen, that is, when it
					// returns a set, so it goes to AufrufAsync instead of the table template.
					if (objekt.Art is Knotenart.Tabelle or Knotenart.Sicht)
						await SkripteTabelle.VorlageAsync(b, v, objekt.Art, ziel, art, zeit, c)
							.ConfigureAwait(false);
					else
						await SkripteObjekte.AufrufAsync(b, v, objekt, ziel, art, zeit, c)
							.ConfigureAwait(false);
					break;
				// After Unterstuetzt, this branch handles Ausfuehren for procedures and non-set
				// functions.
				default:
					await SkripteObjekte.AufrufAsync(b, v, objekt, ziel, art, zeit, c)
						.ConfigureAwait(false);
					break;
			}
			return b.ToString();
		}, ct).ConfigureAwait(false);
	}

	/// <summary>Die Zeile <c>-- Datenbank:</c> am Anfang der Skripte.</summary>
	internal static void DatenbankZeile(StringBuilder b, string datenbank) =>
	b.Append("-- Datenbank: ").Append(PgText.Entschaerfe(PgText.Bezeichner(datenbank))).Append(" (das Skript in dieser Datenbank ausführen)").Append(Umbruch);

	/// <summary>Die Kopfzeile eines Objektes im Format der SSMS-Skripte.</summary>
	internal static void Kopf(StringBuilder b, string objektart, string name, TimeProvider zeit) =>
	b.Append("-- Object: ").Append(PgText.Entschaerfe(objektart)).Append(' '). Append(PgText.Entschaerfe(name)). Append("    Script Date: ").Append(zeit.GetLocalNow().ToString(Datumsformat, CultureInfo.InvariantCulture)).Append(Umbruch);

	/// <summary>
	/// Ein Text für einen Platzhalter: Zeichen, die den Platzhalter oder das Skript stören, werden zu <c>_</c>;
	/// ein Komma nur, wenn es nicht erlaubt ist.
	/// </summary>
	internal static string PlatzhalterText(string text, bool kommaErlauben = false)
	{
		// Commas separate the fields of the placeholder <name, type,>. The type may keep its
		// commas, as in numeric(10,2), but a comma in the name would shift the fields.
		var sauber = new StringBuilder(PgText.Entschaerfe(text));
		for (var i = 0; i < sauber.Length; i++)
			if (sauber[i] is '"' or '$' or '\'' or ';' or '<' or '>' ||
				sauber[i] == ',' && !kommaErlauben)
				sauber[i] = '_';
		return sauber.ToString();
	}

	/// <summary>Ein Platzhalter der Form <c>&lt;Name, Typ,&gt;</c>.</summary>
	internal static string Platzhalter(string name, string typ) =>
		$"<{PlatzhalterText(name)}, {PlatzhalterText(typ, true)},>";

	/// <summary>
	/// Only ASCII letters, digits and '_' pass the check. null and empty fail it. The error text
	/// shows at most 60 characters.
	/// </summary>
	internal static bool IstWort(string? text) => !string.IsNullOrEmpty(text) && text.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');
	internal static string Wort(string? text, string was) => IstWort(text) ? text! :
	throw new InvalidOperationException($"{was} \"{PgText.Entschaerfe(text is { Length: > 60 } ? text[ ..60] : text ?? string.Empty)}\" lässt sich nicht sicher in ein Skript schreiben.");

	/// <summary>
	/// Führt eine Abfrage mit Parametern aus und sammelt die Zeilen, höchstens <see cref="MaxZeilen"/> und
	/// keinen Text länger als <paramref name="maxText"/>.
	/// </summary>
	internal static async ValueTask<List<object?[]>> LiesAsync(
		DbConnection verbindung, string text, string[] parameter, CancellationToken ct, int maxText = MaxText)
	{
		await using var befehl = verbindung.CreateCommand();
		befehl.CommandText = text;
		foreach (var wert in parameter)
		{
			var p = befehl.CreateParameter();
			p.Value = wert;
			befehl.Parameters.Add(p);
		}
		await using var leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
		var zeilen = new List<object?[]>();
		while (await leser.ReadAsync(ct).ConfigureAwait(false))
		{
			// The check runs before a row is added, so exactly MaxZeilen rows are allowed and the
			// next row throws.
			if (zeilen.Count >= MaxZeilen)
				throw new InvalidOperationException(
					"Die Abfrage für das Skript liefert mehr als " +
					MaxZeilen.ToString(CultureInfo.InvariantCulture) + " Zeilen.");
			var zeile = new object?[leser.FieldCount];
			for (var i = 0; i < zeile.Length; i++)
			{
				// A database NULL stays null in the row. The length limit applies only to values
				// returned as string.
				if (leser.IsDBNull(i))
					continue;
				var wert = leser.GetValue(i);
				if (wert is string s && s.Length > maxText)
					throw new InvalidOperationException(
						$"Der Text in der Spalte \"{PgText.Entschaerfe(leser.GetName(i))}\" ist länger als " +
						$"{maxText.ToString(CultureInfo.InvariantCulture)} Zeichen und lässt sich nicht in ein Skript übernehmen.");
				zeile[i] = wert;
			}
			zeilen.Add(zeile);
		}
		return zeilen;
	}

	/// <summary>Ein Wert als Text, oder <c>null</c>, wenn er fehlt oder länger als <paramref name="max"/> ist.</summary>
	internal static string? Text(object? wert, int max = 512)
	{
		try
		{
			// A value that is too long yields null rather than being cut, so callers cannot tell
			// it apart from a missing value.
			var text = wert is null ? null : wert as string ?? Convert.ToString(wert, CultureInfo.InvariantCulture);
			return text is not null && text.Length <= max ? text : null;
		}
		catch (Exception e) when (e is InvalidCastException or FormatException)
		{
			return null;
		}
	}

	/// <summary>Ein Wert als Zahl, oder <c>null</c>, wenn er fehlt oder keine ist.</summary>
	internal static long? Zahl(object? wert)
	{
		try
		{
			return wert is null ? null : Convert.ToInt64(wert, CultureInfo.InvariantCulture);
		}
		catch (Exception e) when (e is InvalidCastException or FormatException or OverflowException)
		{
			return null;
		}
	}

	/// <summary>
	/// A missing value, a non-number and zero all count as false.
	/// </summary>
	internal static bool Ja(object wert) => Zahl(wert) is { } zahl && zahl != 0L;

	internal static string Z(long zahl) => zahl.ToString(CultureInfo.InvariantCulture);

	/// <summary>Die Zeile <c>ALTER … OWNER TO</c>, wenn ein Besitzer bekannt ist.</summary>
	internal static void Besitzer(StringBuilder b, string art, string name, string? besitzer)
	{
		// A null or empty owner writes no line.
		if (!string.IsNullOrEmpty(besitzer))
			b.Append("ALTER ").Append(art).Append(' ').Append(name).Append(" OWNER TO ")
				.Append(PgText.Bezeichner(besitzer)).Append(';').Append(Umbruch);
	}

	/// <summary>Die Zeile <c>COMMENT ON</c>, wenn ein Kommentar vorhanden ist.</summary>
	internal static void Kommentar(StringBuilder b, string art, string name, string? kommentar)
	{
		// An empty comment is still written as IS '' and only null skips the line.
		if (kommentar is not null)
			b.Append("COMMENT ON ").Append(art).Append(' ').Append(name).Append(" IS ")
				.Append(PgText.Literal(kommentar)).Append(';').Append(Umbruch);
	}

	/// <summary>Eine Definition als Anweisung: Strichpunkte am Ende fallen weg, genau einer kommt dazu.</summary>
	internal static string Anweisung(string definition, bool pruefen = true)
	{
		var rest = definition.AsSpan().TrimEnd();
		while (rest.Length > 0 && rest[^1] == ';')
			rest = rest[..^1].TrimEnd();
		var text = rest.ToString();
		// Trailing semicolons are removed before the check, because Sicher rejects every
		// semicolon. For example, "SELECT 1 ;; " becomes "SELECT 1;".
		return (pruefen ? Sicher(text, "Die Definition") : text) + ";";
	}

	/// <summary>
	/// Ein Definitionsteil, der in ein Skript geht: ausserhalb von Zeichenketten und Namen kein Strichpunkt,
	/// kein Kommentar und kein offenes Zitat.
	/// </summary>
	internal static string Sicher(string text, string was)
	{
		ArgumentNullException.ThrowIfNull(text);
		Pruefe(text, was, bisRumpf: false, klammern: false);
		return text;
	}
	/// <summary>
	/// Ein einzeiliger Ausdruck, der in ein Skript geht, mit ausgeglichenen Klammern.
	/// </summary>
	internal static string SicherAusdruck(string text, string was)
	{
		ArgumentNullException.ThrowIfNull(text);
		// Line breaks and tabs are control characters, so the expression must be one line of 1 to
		// 4000 characters.
		if (text.Length is > 4000 or 0)
			throw new InvalidOperationException($"{was} ist leer oder länger als 4000 Zeichen.");
		foreach (var c in text)
			if (char.IsControl(c) || c is '\u2028' or '\u2029')
				throw new InvalidOperationException($"{was} enthält ein Steuerzeichen (auch Zeilenumbruch und Tabulator).");
		Pruefe(text, was, bisRumpf: false, klammern: true);
		return text;
	}
	/// <summary>
	/// Der Kopf einer Funktions- oder Prozedurdefinition: geprüft wird bis zum Rumpf, der mit einem
	/// Dollar-Zitat, einem <c>RETURN</c> oder einem <c>BEGIN ATOMIC</c> am Zeilenanfang beginnt.
	/// </summary>
	internal static string SicherBisRumpf(string text, string was)
	{
		ArgumentNullException.ThrowIfNull(text);
		Pruefe(text, was, bisRumpf: true, klammern: false);
		return text;
	}
	private static void Pruefe(string text, string was, bool bisRumpf, bool klammern)
	{
		// The first pass reads the text as the server does with standard_conforming_strings=on. A
		// second pass follows only if a backslash occurs, so text without one is checked once.
		PruefeEinmal(text, was, bisRumpf, klammern, rueckstrich: false);
		// Mit einem Rückstrich im Text muss er auch unter standard_conforming_strings=off gleich enden.
		if (text.Contains('\\', StringComparison.Ordinal))
		{
			// In this pass a backslash also escapes inside plain '…' and N'…'. For example, 'a\';
			// DROP …' is one literal in the first pass, but here the quote ends later and the
			// semicolon lies outside it.
			try { PruefeEinmal(text, was, bisRumpf, klammern, rueckstrich: true); }
			catch (InvalidOperationException)
			{
				throw new InvalidOperationException(
					$"{was} lässt sich nicht sicher in ein Skript übernehmen: mit standard_conforming_strings=off " +
					"ist \\ auch in '…' ein Fluchtzeichen, und der Text endet dann anders " +
					"(Strichpunkt, Kommentar oder offenes Zitat). Einen Rückstrich in einer Zeichenkette bitte als " +
					"E'…' schreiben (dort steht ein Rückstrich doppelt).");
			}
		}
	}

	private static void PruefeEinmal(string text, string was, bool bisRumpf, bool klammern, bool rueckstrich)
	{
		var tiefe = 0;
		var i = 0;
		while (i < text.Length)
		{
			var c = text[i];
			if (IstWortanfang(c))
			{
				var beginn = i;
				while (i < text.Length && IstWortzeichen(text[i])) i++;
				var wort = text.AsSpan(beginn, i - beginn);
				// RETURN oder BEGIN ATOMIC am Zeilenanfang beginnt den Rumpf.
				if (bisRumpf && Zeilenanfang(text, beginn) && (wort.Equals("RETURN", StringComparison.OrdinalIgnoreCase)
					|| wort.Equals("BEGIN", StringComparison.OrdinalIgnoreCase) && FolgtWort(text, i, "ATOMIC")))
					return;

				// Ein Buchstabe vor einem Zitat gehört zur Zeichenkette (E'…', N'…', B'…', X'…', U&'…').
				if (i < text.Length && text[i] == '\'' && wort.Length == 1)
					i = Zitatende(text, i, '\'',
						flucht: wort[0] is 'E' or 'e' || rueckstrich && wort[0] is 'N' or 'n')
						?? throw Unsicher(was);
				else if (wort.Length == 1 && wort[0] is 'U' or 'u' && i + 1 < text.Length && text[i] == '&' &&
					text[i + 1] is '"' or '\'')
					i = Zitatende(text, i + 1, text[i + 1], flucht: false)
						?? throw Unsicher(was);
				// In head mode a RETURN or BEGIN ATOMIC at a line start ends the check, and
				// nothing after it is examined. On the first line it never counts, because
				// Zeilenanfang needs a preceding newline.
				continue;
			}
			if (char.IsAsciiDigit(c))
			{
				// Eine Zahl, auf die direkt ein Zitat oder ein Dollarzeichen folgt, wird abgewiesen.
				while (i < text.Length && (char.IsAsciiLetterOrDigit(text[i]) || text[i] is '.' or '_')) i++;
				// The scan takes letters, digits, '.' and '_' together, so 1e5 or 1.5 is one token
				// before the quote or dollar test.
				if (i < text.Length && text[i] is '$' or '\'')
					throw Unsicher(was);
				continue;
			}
			if (c is '"' or '\'')
			{
				// A double-quoted name never takes backslash escapes, even in the second pass.
				// Only plain '…' does.
				i = Zitatende(text, i, c, rueckstrich && c == '\'')
					?? throw Unsicher(was);
				continue;
			}
			if (c == '$')
			{
				var marke = Dollarmarke(text, i);
				if (marke is not null)
				{
					// Ein Dollar-Zitat im Kopf beginnt den Rumpf.
					if (bisRumpf)
						return;
					// The closing tag must be the same text as the opening tag, so a different tag
					// in between, such as $a$ inside $b$…$b$, is just content. The search starts
					// after the opening tag, so $$ cannot close itself.
					var schluss = text.IndexOf(marke, i + marke.Length, StringComparison.Ordinal);
					if (schluss < 0)
						throw Unsicher(was);
					i = schluss + marke.Length;
					continue;
				}
				// Ein Dollarzeichen ohne Marke, etwa ein Parameter wie $1.
				i++;
				while (i < text.Length && char.IsAsciiDigit(text[i])) i++;
				continue;
			}
			if (c == ';' || c == '-' && i + 1 < text.Length && text[i + 1] == '-'
				|| c == '/' && i + 1 < text.Length && text[i + 1] == '*')
				throw Unsicher(was);
			if (klammern)
			{
				if (c == '(') tiefe++;
				else if (c == ')' && --tiefe < 0)
					throw Unsicher(was);
			}
			i++;
		}
		// A positive depth at the end means an unclosed '('. A stray ')' has already failed inside
		// the loop.
		if (tiefe != 0)
			throw Unsicher(was);
	}

	private static bool Zeilenanfang(string text, int stelle)
	{
		// Only spaces, tabs and CR may stand between the word and the last newline. Any other
		// character means the word is not at a line start.
		for (var i = stelle - 1; i >= 0; i--)
			switch (text[i])
			{
				case '\n': return true;
				case ' ' or '\t' or '\r': continue;
				default: return false;
			}
		return false;
	}

	private static bool FolgtWort(string text, int stelle, string wort)
	{
		// Das Wort folgt nach mindestens einem Leerraum und endet dort als ganzes Wort.
		var i = stelle;
		while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
		// At least one whitespace must follow BEGIN, and ATOMIC must end as a whole word, so
		// "BEGIN ATOMICX" and "BEGINATOMIC" do not start the body.
		return i > stelle && i + wort.Length <= text.Length &&
			text.AsSpan(i, wort.Length).Equals(wort, StringComparison.OrdinalIgnoreCase) &&
			(i + wort.Length == text.Length || !IstWortzeichen(text[i + wort.Length]));
	}

	/// <summary>
	/// Every character from 0x80 up counts as a letter, so non-ASCII names are scanned as words.
	/// </summary>
	private static bool IstWortanfang(char c) => char.IsAsciiLetter(c) || c == '_' || c >= 0x80;
	private static bool IstWortzeichen(char c) => IstWortanfang(c) || char.IsAsciiDigit(c) || c == '$';

	private static InvalidOperationException Unsicher(string was) =>
		new($"{was} des Servers lässt sich nicht sicher in ein Skript übernehmen: " +
			"ausserhalb von Zeichenketten und Namen in Anführungszeichen steht ein Strichpunkt " +
			"oder ein Kommentar, oder ein Zitat ist offen.");

	/// <summary>Das Ende des Zitats, das bei <paramref name="anfang"/> beginnt; ein verdoppeltes Zeichen zitiert es nur.</summary>
	private static int? Zitatende(string text, int anfang, char zeichen, bool flucht)
	{
		// Returns the index just after the closing quote. For 'it''s' the doubled quote is skipped
		// and the result is the text length. null means the quote never closes.
		for (var i = anfang + 1; i < text.Length; i++)
		{
			if (flucht && text[i] == '\\')
			{
				// The escaped character is skipped, so \' does not end the literal.
				i++;
				continue;
			}
			if (text[i] == zeichen)
			{
				if (i + 1 < text.Length && text[i + 1] == zeichen)
				{
					i++;
					continue;
				}
				return i + 1;
			}
		}
		return null;
	}

	/// <summary>
	/// Die Dollar-Marke, die bei <paramref name="i"/> beginnt, <c>$$</c> oder <c>$marke$</c>; Ziffern sind nach
	/// dem ersten Zeichen erlaubt. Sonst <c>null</c>.
	/// </summary>
	private static string? Dollarmarke(string text, int i)
	{
		var j = i + 1;
		// For "$1" the digit fails the word-start test, so it yields null and is read as a
		// parameter. "$tag" without a closing '$' also yields null.
		if (j < text.Length && text[j] == '$') return "$$";
		if (j >= text.Length || !IstWortanfang(text[j])) return null;
		while (j < text.Length && (IstWortanfang(text[j]) || char.IsAsciiDigit(text[j]))) j++;
		return j < text.Length && text[j] == '$' ? text[i..(j + 1)] : null;
	}

	/// <summary>Ob der Fehler eine unbekannte Funktion meldet (SQLSTATE 42883).</summary>
	internal static bool IstUnbekannteFunktion(Exception e) => e is DbException d && d.SqlState == UnbekannteFunktion;

	internal sealed record Ziel(string? Datenbank, string? Schema, string? Name, string? Eltern)
	{
		public string Db => Datenbank ?? throw new ArgumentException("Dem Knoten fehlt die Datenbank.");
		public string N => Name ?? throw new ArgumentException("Dem Knoten fehlt der Name.");
		public string S => Schema ?? throw new ArgumentException("Dem Knoten fehlt das Schema.");
		public string E => Eltern ?? throw new ArgumentException("Dem Knoten fehlt die Tabelle.");
		public string Zweiteilig => PgText.Zweiteilig(S, N);
		public string TabelleZweiteilig => PgText.Zweiteilig(S, E);

		internal static Ziel Von(Knoten knoten)
		{
			var objekt = knoten.Objekt ??
				throw new ArgumentException(
					$"Der Knoten \"{knoten.Kennung}\" ({knoten.Art}) trägt kein Objekt.", nameof(knoten));
			var ziel = new Ziel(objekt.Datenbank, objekt.Schema, objekt.Name, objekt.Eltern);
			// A database needs only its name and a schema also needs its database. Index and
			// constraint need the table in Eltern as well, and all other kinds need database,
			// schema and name.
			var ok = knoten.Art switch
			{
				Knotenart.Datenbank => ziel.Datenbank is { Length: > 0 },
				Knotenart.Schema => ziel.Datenbank is { Length: > 0 } && ziel.Schema is { Length: > 0 },
				Knotenart.Index or Knotenart.Einschraenkung =>
					ziel.Datenbank is { Length: > 0 } && ziel.Schema is { Length: > 0 } &&
					ziel.Name is { Length: > 0 } && ziel.Eltern is { Length: > 0 },
				_ => ziel.Datenbank is { Length: > 0 } && ziel.Schema is { Length: > 0 } && ziel.Name is { Length: > 0 },
			};
			if (!ok)
				throw new ArgumentException(
					$"Dem Knoten \"{knoten.Kennung}\" ({knoten.Art}) fehlt Datenbank, Schema oder Name " +
					"für ein Skript.", nameof(knoten));
			return ziel;
		}
	}
}
