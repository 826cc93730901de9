using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;

namespace Wellavik.Data.MySql.Protokoll;

/// Die Lexart der Anweisungstexte.
internal readonly record struct MyLexart(bool RueckstrichFlucht, bool Benutzervariablen, int Fassung, bool MariaDb)
{
	/// `'...\'...'` kennt der Server nur ohne den Modus `NO_BACKSLASH_ESCAPES`; sonst endet die Zeichenkette am `\'`.
	public bool RueckstrichFlucht { get; init; } = RueckstrichFlucht;

	/// Ein unbekannter `@name` ist nur dann kein Fehler, wenn die Verbindungszeichenfolge Benutzervariablen erlaubt.
	public bool Benutzervariablen { get; init; } = Benutzervariablen;

	/// Die Fassungszahl des Servers (etwa 80025) – mit ihr werden `/*!50024 …*/` und `/*M!100307 …*/` geprüft.
	public int Fassung { get; init; } = Fassung;

	/// Der Server ist ein MariaDB-Server – nur dann gelten die Kommentare `/*M!…*/`.
	public bool MariaDb { get; init; } = MariaDb;
}

/// Eine Anweisung einer Mehrfachanweisung: ihr Text und die Parameter, die in ihr stehen.
internal sealed record MyAnweisung(string Sql, int[] Stellen);

/// Der Zerleger des Anweisungstexts.
internal static class MyBefehlstext
{
	/// Höchstens so viele Anweisungen je Befehl.
	public const int AnweisungsDeckel = 10_000;

	/// Höchstens so viele Parameter je Anweisung.
	public const int ParameterDeckel = 65_535;

	/// Höchstens so viele Zeichen Anweisungstext.
	public const int LaengenDeckel = 268_435_456;

	/// Zerlegt den Anweisungstext in die einzelnen Anweisungen – an jedem `;` außerhalb von Bezeichnern, Zeichenketten und Kommentaren.
	/// <param name="text">Der Anweisungstext, so wie er einem Lauf übergeben wird.</param>
	/// <param name="parameter">Die Parameter des Laufs; genannte Platzhalter werden auf ihre Stelle aufgelöst – zuerst genau, dann ohne Rücksicht auf die Großschreibung des Namens.</param>
	/// <param name="art">Von der Betriebsart des Servers abhängige Formen des Textes.</param>
	/// <returns>Die Anweisungen in der Reihenfolge des Textes – ihr Text steht ohne `?name` fertig da, ihre Plätze führen in die Reihenfolge des Laufs.</returns>
	public static List<MyAnweisung> Zerlege(string text, IReadOnlyList<MySqlParameter> parameter, MyLexart art)
	{
		ArgumentNullException.ThrowIfNull(text);
		if (text.Length > LaengenDeckel)
			throw new MySqlException($"Der Befehlstext ist länger als {LaengenDeckel} Zeichen.");
		var teile = new List<MyAnweisung>();
		var stellen = new List<int>();
		StringBuilder? neu = null;
		Dictionary<string, int>? genau = null, ungefaehr = null;
		var anfang = 0;
		var kopiertBis = 0;
		var noetig = 0;
		var inhalt = false;
		void Schliesse(int ende)
		{
			// A part holding only whitespace or comments is dropped, so `SELECT 1;;` yields one
			// statement.
			if (inhalt)
			{
				if (teile.Count >= AnweisungsDeckel)
					throw new MySqlException($"Der Befehl hat mehr als {AnweisungsDeckel} Anweisungen.");
				// Without any placeholder the statement is sliced from the original. Otherwise
				// only the rest since the last placeholder is appended.
				string sql = neu is null
					? text[anfang..ende]
					: neu.Append(text, kopiertBis, ende - kopiertBis).ToString();
				neu = null;
				teile.Add(new MyAnweisung(sql, [.. stellen]));
			}
			stellen.Clear();
			neu = null;
			inhalt = false;
		}
		void Ersetze(int von, int bis, int stelle)
		{
			if (stellen.Count >= ParameterDeckel)
				throw new MySqlException($"Eine Anweisung hat mehr als {ParameterDeckel} Parameter.");
			(neu ??= new StringBuilder(text.Length - anfang + 16)).Append(text, kopiertBis, von - kopiertBis).Append('?');
			kopiertBis = bis;
			stellen.Add(stelle);
		}
		int Finde(string name)
		{
			if (genau is null)
			{
				genau = new Dictionary<string, int>(StringComparer.Ordinal);
				ungefaehr = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
				for (var i = 0; i < parameter.Count; i++)
				{
					var kurz = parameter[i].NameOhneVorsilbe;
					// A parameter with an empty short name can only be reached positionally.
					if (kurz.Length > 0)
					{
						// `TryAdd` keeps the first of duplicate names. Case-insensitive lookup is
						// used only when the exact name fails, so with `Id` and `id` given, `?id`
						// finds `id`.
						genau.TryAdd(kurz, i);
						ungefaehr.TryAdd(kurz, i);
					}
				}
			}
			return genau.TryGetValue(name, out var treffer) || ungefaehr!.TryGetValue(name, out treffer) ? treffer : -1;
		}
		void Benannt(int von, int bis, string name)
		{
			var stelle = Finde(name);
			// With user variables allowed, an unknown name stays in the text unchanged.
			if (stelle >= 0)
				Ersetze(von, bis, stelle);
			else if (!art.Benutzervariablen)
				throw new MySqlException("Den Parameter „" + text[von..bis] + "“ gibt es nicht. Ist eine Benutzervariable gemeint, muss die Verbindungszeichenfolge „Allow User Variables=true“ enthalten.");
		}
		var ausfuehrbar = false;
		var i = 0;
		while (i < text.Length)
		{
			var zeichen = text[i];
			switch (zeichen)
			{
				case ';':
					Schliesse(i);
					i++;
					// Both marks move past the `;` so the next statement copies from there.
					kopiertBis = anfang = i;
					continue;
				case '"' or '\'':
					i = ZeichenketteEnde(text, i, zeichen, art.RueckstrichFlucht);
					inhalt = true;
					continue;
				case '`':
					// Backtick names never take backslash escapes.
					i = ZeichenketteEnde(text, i, '`', false);
					inhalt = true;
					continue;
				case '#':
					i = ZeilenEnde(text, i);
					continue;
				// `--` starts a comment only when a space or control character follows it, so
				// `a--b` stays an expression.
				case '-' when Naechstes(text, i) is '-' && i + 2 < text.Length && text[i + 2] <= ' ':
					i = ZeilenEnde(text, i);
					continue;
				case '/' when Naechstes(text, i) is '*':
					if (Ausfuehrbar(text, i, art, out var danach) is { } wahr)
					{
						if (wahr)
						{
							ausfuehrbar = true;
							inhalt = true;
						}
						i = danach;
						continue;
					}
					// An unclosed comment runs to the end of the text.
					var zu = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
					i = zu < 0 ? text.Length : zu + 2;
					continue;
				case '*' when ausfuehrbar && Naechstes(text, i) is '/':
					ausfuehrbar = false;
					i += 2;
					continue;
				case '?' when IstNamenszeichen(Naechstes(text, i)):
				{
					inhalt = true;
					var bis = NamensEnde(text, i + 1);
					Benannt(i, bis, text[(i + 1)..bis]);
					i = bis;
					continue;
				}
				case '?':
					// Positional numbering is never reset at `;`, so `SELECT ?; SELECT ?` uses
					// parameters 0 and 1. Named placeholders do not advance it, so `? ?a ?` uses
					// 0, the index of `a`, then 1.
					if (noetig >= parameter.Count)
						throw new MySqlException($"Der Platzhalter ? Nummer {noetig + 1} hat keinen Parameter: angegeben sind nur {parameter.Count}.");
					inhalt = true;
					Ersetze(i, i + 1, noetig++);
					i++;
					continue;
				case '@':
				{
					inhalt = true;
					var nach = Naechstes(text, i);
					// `@@name` is a system variable and never a parameter.
					if (nach is '@')
					{
						i = NamensEnde(text, i + 2);
						continue;
					}
					if (IstNamenszeichen(nach))
					{
						var bis = NamensEnde(text, i + 1);
						Benannt(i, bis, text[(i + 1)..bis]);
						i = bis;
						continue;
					}
					// A quoted name ends by the string rules; backtick quoting never uses
					// backslash escapes.
					if (nach is '"' or '\'' or '`')
					{
						var bis = ZeichenketteEnde(text, i + 1, nach, nach != '`' && art.RueckstrichFlucht);
						Benannt(i, bis, MySqlParameter.OhneVorsilbe(text[i..bis]));
						i = bis;
						continue;
					}
					// A lone `@` stays text.
					i++;
					continue;
				}
			}
			if (!char.IsWhiteSpace(zeichen))
				inhalt = true;
			i++;
		}
		Schliesse(text.Length);
		return teile;
	}

	/// Der bedingte Kommentar, auf den `i` zeigt: `/*!…*/` und, nur bei MariaDB, `/*M!…*/` gelten als Text, wenn ihre Versionsnummer (5 oder 6 Ziffern) nicht über der Fassung des Servers liegt; eine Zahl mit weniger als 5 Ziffern gilt nie. `null`, wenn es kein bedingter Kommentar ist.
	private static bool? Ausfuehrbar(string text, int i, MyLexart art, out int nach) {
		nach = i;
		var pos = i + 2;
		var mariaDb = false;
		if (pos < text.Length && text[pos] == 'M' && Naechstes(text, pos) == '!') { mariaDb = true; pos += 2; }
		else if (pos < text.Length && text[pos] == '!') pos++;
		else return null;
		var ziffern = 0;
		while (pos + ziffern < text.Length && char.IsAsciiDigit(text[pos + ziffern])) ziffern++;
		var wahr = !mariaDb || art.MariaDb;
		// A number of 1 to 4 digits never applies, so the whole comment is skipped. Without any
		// number, only the MariaDB condition decides.
		if (ziffern > 0 && ziffern < 5) wahr = false;
		else if (ziffern >= 5) { var laengerVersion = ziffern >= 6 && (pos + 6 == text.Length || char.IsWhiteSpace(text[pos + 6]) || text[pos + 6] == '*' && Naechstes(text, pos + 6) == '/'); var version = int.Parse(text.AsSpan(pos, laengerVersion ? 6 : 5), NumberStyles.None, CultureInfo.InvariantCulture); wahr &= version <= art.Fassung; ziffern = laengerVersion ? 6 : ziffern; }
		if (wahr) { nach = pos + ziffern; return true; }
		var ende = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
		nach = ende < 0 ? text.Length : ende + 2;
		return false;
	}

	/// Der Name einer Gespeicherten Prozedur: `[datenbank.]name`, jeder Teil auch in Rückstrichen.
	public static (string? Datenbank, string Prozedur, string Voll) Prozedur(string name) {
		ArgumentNullException.ThrowIfNull(name);
		var text = name.Trim();
		if (text.Contains('\0', StringComparison.Ordinal)) throw Boese(name, "ein Nullzeichen");
		var teile = new List<string>(2);
		var i = 0;
		while (true) {
			// `a.b.c` is rejected here, before a third part is read.
			if (teile.Count == 2) throw Boese(name, "mehr als zwei Teile");
			if (i < text.Length && text[i] == '`') {
				var teil = new StringBuilder();
				var ende = i + 1;
				while (true) {
					if (ende >= text.Length) throw Boese(name, "ein Teil in Backticks ist nicht geschlossen");
					if (text[ende] == '`') {
						// A doubled backtick stands for one: `` `a``b` `` becomes a`b.
						if (Naechstes(text, ende) != '`') break;
						ende++;
					}
					teil.Append(text[ende]);
					ende++;
				}
				if (teil.Length == 0) throw Boese(name, "ein leerer Teil in Backticks");
				teile.Add(teil.ToString());
				i = ende + 1;
			} else {
				var von = i;
				for (; i < text.Length && text[i] != '.'; i++) {
					var zeichen = text[i];
					if (!char.IsLetterOrDigit(zeichen) && zeichen is not '$' and not '_') throw Boese(name, $"das Zeichen „{zeichen}“");
				}
				if (i == von) throw Boese(name, "ein leerer Teil");
				teile.Add(text[von..i]);
			}
			// A trailing dot, as in `a.`, leads to an empty unquoted part and is rejected.
			if (i == text.Length) break;
			if (text[i] != '.') throw Boese(name, $"das Zeichen „{text[i]}“ nach einem Teil in Backticks");
			i++;
		}
		var datenbank = teile.Count == 2 ? teile[0] : null;
		var prozedur = teile[^1];
		// The full name is always quoted again, for example `` `db`.`p` ``.
		var voll = datenbank is null ? Backticks(prozedur) : Backticks(datenbank) + "." + Backticks(prozedur);
		return (datenbank, prozedur, voll);
	}

	/// Beginnt die Anweisung eine Transaktion (`START TRANSACTION` oder `BEGIN`, nicht aber `BEGIN NOT …`)? Vorn stehende Kommentare werden übergangen, bedingte nicht.
	public static bool StartetTransaktion(string anweisung) {
		var pos = 0;
		while (pos < anweisung.Length) {
			var zeichen = anweisung[pos];
			if (char.IsWhiteSpace(zeichen)) { pos++; continue; }
			if (zeichen is '#' || zeichen is '-' && Naechstes(anweisung, pos) is '-' && (pos + 2 >= anweisung.Length || anweisung[pos + 2] <= ' ')) { pos = ZeilenEnde(anweisung, pos); continue; }
			if (zeichen is '/' && Naechstes(anweisung, pos) is '*' && (pos + 2 >= anweisung.Length || anweisung[pos + 2] != '!')) { var zu = anweisung.IndexOf("*/", pos + 2, StringComparison.Ordinal); pos = zu < 0 ? anweisung.Length : zu + 2; continue; }
			break;
		}
		if (Wort(anweisung, ref pos, "START")) return Wort(anweisung, ref pos, "TRANSACTION");
		// `BEGIN NOT ATOMIC` opens a compound statement, not a transaction.
		return Wort(anweisung, ref pos, "BEGIN") && !Wort(anweisung, ref pos, "NOT");
	}

	/// Ein ganzes Wort nach Leerraum an der Stelle `i` (ohne Rücksicht auf die Großschreibung); bei einem Treffer steht `i` danach hinter dem Wort.
	private static bool Wort(string text, ref int i, string wort) {
		var pos = i;
		while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
		// The word must end there; `BEGINX` and `BEGIN.` do not match.
		if (pos + wort.Length > text.Length || string.Compare(text, pos, wort, 0, wort.Length, StringComparison.OrdinalIgnoreCase) != 0 || pos + wort.Length < text.Length && IstNamenszeichen(text[pos + wort.Length])) return false;
		i = pos + wort.Length;
		return true;
	}

	/// Ein Name in Rückstrichen (`` `…` `` mit `` `` `` als Zeichen `` ` ``).
	public static string Backticks(string name) {
		// `` a`b `` becomes `` `a``b` ``.
		return "`" + name.Replace("`", "``", StringComparison.Ordinal) + "`";
	}

	/// Die Fassungszahl: Hauptfassung × 10.000 + Nebenfassung × 100 + Stufe, die beiden letzten höchstens 99 – aus „8.0.25“ wird 80025. Eine unlesbare Fassung ist 0.
	public static int Fassungszahl(string fassung) {
		ArgumentNullException.ThrowIfNull(fassung);
		var teile = new int[3];
		var pos = 0;
		for (var teil = 0; teil < 3; teil++) {
			var von = pos;
			while (pos < fassung.Length && char.IsAsciiDigit(fassung[pos]) && pos - von < 4) teile[teil] = teile[teil] * 10 + (fassung[pos++] - '0');
			// A missing part or a missing dot between parts gives 0.
			if (pos == von || teil < 2 && (pos >= fassung.Length || fassung[pos] != '.')) return 0;
			pos++;
		}
		return teile[0] * 10000 + Math.Min(teile[1], 99) * 100 + Math.Min(teile[2], 99);
	}

	private static ArgumentException Boese(string name, string grund) => new($"Der Prozedurname „{name}“ ist kein gültiger Name ({grund}); erlaubt sind [datenbank.]name, Teile mit Sonderzeichen in `…`.", nameof(name));

	private static char Naechstes(string text, int i) => i + 1 < text.Length ? text[i + 1] : '\0';

	/// <summary>
	/// `.` and every character from 128 up count as name characters, so `?a.b` is one name.
	/// </summary>
	private static bool IstNamenszeichen(char z) => z is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '_' or '$' or '.' || z >= 128;

	private static int NamensEnde(string text, int i) {
		while (i < text.Length && IstNamenszeichen(text[i])) i++;
		return i;
	}

	private static int ZeilenEnde(string text, int i) {
		var neu = text.IndexOf('\n', i);
		// The result is the index after the newline, or the text length when none follows.
		return neu >= 0 ? neu + 1 : text.Length;
	}

	private static int ZeichenketteEnde(string text, int i, char ende, bool flucht) {
		i++;
		// A backslash skips the next character, and a doubled delimiter stays inside. An unclosed
		// string runs to the end of the text. The result is the index after the closing delimiter.
		while (i < text.Length) { var zeichen = text[i]; if (flucht && zeichen == '\\') { i += 2; continue; } if (zeichen == ende) { if (Naechstes(text, i) == ende) { i += 2; continue; } return i + 1; } i++; }
		return text.Length;
	}
}

/// Die Dateien, die der Server bei `LOAD DATA LOCAL INFILE` von diesem Prozess anfordern darf: die als Strom übergebenen und die, deren Name in der Anweisung hinter `LOCAL INFILE` steht.
internal sealed class MyDateiquelle
{
	private readonly string _sql;
	private readonly IReadOnlyDictionary<string, Stream> _stroeme;

	public MyDateiquelle(string sql, IReadOnlyDictionary<string, Stream> stroeme)
	=> (_sql, _stroeme) = (sql, stroeme);

	/// Öffnet die angeforderte Datei: ein übergebener Strom wird mit `false` zurückgegeben, eine in der Anweisung genannte Datei öffnet die Quelle selbst und gibt sie mit `true` zurück; sonst `null`.
	public (Stream Quelle, bool Lesen)? Oeffne(string name)
	{
		if (_stroeme.TryGetValue(name, out var gegeben))
			return (gegeben, false);
		return Genannt(_sql, name)
			? (new FileStream(name, FileMode.Open, FileAccess.Read, FileShare.Read, 81_920, FileOptions.SequentialScan | FileOptions.Asynchronous), true)
			: null;
	}

	/// Steht der Name – auch mit verdoppelten Rückstrichen – als Zeichenkette hinter `LOCAL INFILE` in der Anweisung?
	internal static bool Genannt(string sql, string name)
	{
		if (name.Length == 0)
			return false;
		// The name is tried as is and with backslashes doubled, because `C:\d.csv` may be written
		// `'C:\\d.csv'` in the statement.
		foreach (var form in new ReadOnlySpan<string>([name, name.Replace("\\", "\\\\", StringComparison.Ordinal)]))
			foreach (var zeichen in "'\"")
			{
				var suche = zeichen + form + zeichen;
				// Every occurrence is checked, not only the first.
				for (var anfang = sql.IndexOf(suche, StringComparison.Ordinal); anfang >= 0; anfang = sql.IndexOf(suche, anfang + 1, StringComparison.Ordinal))
				{
					var davor = sql.AsSpan(0, anfang);
					// The words are checked backwards from the quote: `INFILE` directly before it,
					// then `LOCAL`, each separated by whitespace. `INFILE 'a.csv'` without `LOCAL`
					// does not match.
					if (Wort(ref davor, "INFILE") && Wort(ref davor, "LOCAL"))
						return true;
				}
			}
		return false;
	}

	/// Endet `davor` nach Leerraum mit dem Wort (nicht Teil eines Namens), wird es vor dem Wort abgeschnitten.
	private static bool Wort(ref ReadOnlySpan<char> davor, string wort)
	{
		var kuerzer = davor.TrimEnd();
		// At least one whitespace character must follow the word, so `INFILE'a.csv'` does not
		// match.
		if (kuerzer.Length == davor.Length || !kuerzer.EndsWith(wort.AsSpan(), StringComparison.OrdinalIgnoreCase))
			return false;
		var rest = kuerzer[..^wort.Length];
		// The word must not be the tail of a longer name, such as `XLOCAL`.
		if (rest.Length > 0 && (char.IsLetterOrDigit(rest[^1]) || rest[^1] == '_'))
			return false;
		davor = rest;
		return true;
	}
}

/// Die Antwort auf einen Befehl: die Ergebnismengen des Laufs.
internal sealed class MyErgebnis
{
	public const int Zeilendeckel = 100_000;

	public string[] Spalten { get; set; } = [];

	/// Die Werte je Zeile.
	public List<string[]> Zeilen { get; } = [];

	public int Warnungen { get; set; }

	public MyOk? Ende { get; set; }
}

/// Die Einordnung der Fehler, die der Kasten liest und schreibt.
internal static class MyFehler
{
	public static MySqlException Unlesbar(string grund) => new("Die Antwort des Servers ist unlesbar (" + grund + ").");

	/// Übersetzt eine Ausnahme der Leitung in eine `MySqlException`; ein Abbruch durch den Aufrufer und unbekannte Ausnahmen bleiben, wie sie sind.
	public static Exception Uebersetze(Exception fehler, bool vomAufrufer, string wo, int sekunden, string schluessel = "Connection Timeout") => fehler switch {
		MySqlException => fehler,
		OperationCanceledException when vomAufrufer => fehler,
		OperationCanceledException => new MySqlException($"Zeitüberschreitung {wo}: Der Server hat innerhalb von {sekunden} Sekunden nicht geantwortet ({schluessel}).", fehler),
		CryptographicException => new MySqlException($"Eine Rechnung der Verschlüsselung ist {wo} gescheitert ({fehler.Message}).", fehler),
		AuthenticationException => new MySqlException($"Die Verschlüsselung kam {wo} nicht zustande ({fehler.Message}).", fehler),
		SocketException or IOException or ObjectDisposedException => new MySqlException($"Die Leitung zum Server ist {wo} gescheitert ({fehler.Message}).", fehler),
		_ => fehler,
	};
}
