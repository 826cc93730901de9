/*
 * Splits a MySQL command text into statements at semicolons that sit outside quotes and comments.
 * While doing so it rewrites named (@name, ?name) and positional (?) placeholders to bare ? marks
 * and records, for each statement, which parameter index each mark stands for. One forward scan
 * drives local helpers that share mutable state: the statement start, the copy cursor, a builder
 * created lazily and the list of indexes. Versioned comments are judged against the server version
 * and the MariaDB flag in the lexing options. The file also splits procedure names, detects
 * statements that start a transaction and turns a version string into a comparable number.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Wellavik.Data.MySql.Protokoll;

namespace Wellavik.Data.MySql.Protokoll;

internal static class MyBefehlstext
{
	/// <summary>
	/// Caps the number of statements in one command; Fassungszahl also uses it as the multiplier
	/// for the major version.
	/// </summary>
	public const int AnweisungsDeckel = 10000;

	public const int ParameterDeckel = 65535;

	public const int LaengenDeckel = 0x10000000;

	/// <summary>
	/// Throws MySqlException on too long text, too many statements or parameters, an unknown named
	/// parameter (unless user variables are allowed) or more positional marks than parameters.
	/// </summary>
	public static List<MyAnweisung> Zerlege(string text, IReadOnlyList<MySqlParameter> parameter, MyLexart art)
	{
		ArgumentNullException.ThrowIfNull(text);
		if (text.Length > MyBefehlstext.LaengenDeckel)
		{
			throw new MySqlException($"Der Befehlstext ist länger als {MyBefehlstext.LaengenDeckel} Zeichen.");
		}
		var teile = new List<MyAnweisung>();
		var stellen = new List<int>();
		// Stays null until the current statement gets its first replacement, so statements without
		// placeholders are sliced straight from the text.
		StringBuilder? neu = null;
		Dictionary<string, int>? genau = null;
		Dictionary<string, int>? ungefaehr = null;
		var anfang = 0;
		// Index in text up to which characters have already been copied into the builder.
		var kopiertBis = 0;
		// Counts positional marks across the whole command and is never reset, so "SELECT ?;
		// SELECT ?" maps to parameters 0 and 1.
		var b = 0;
		var inhalt = false;
		// Emits a statement only if it held something other than whitespace and comments, then
		// resets the per-statement state.
		void Schliesse(int ende)
		{
			if (inhalt)
			{
				if (teile.Count >= MyBefehlstext.AnweisungsDeckel)
				{
					throw new MySqlException($"Der Befehl hat mehr als {MyBefehlstext.AnweisungsDeckel} Anweisungen.");
				}
				String? formt = null;
				if (neu != null)
				{
					// Copies the tail after the last replacement up to the statement end.
					neu.Append(text, kopiertBis, ende - kopiertBis);
					formt = neu.ToString();
					neu = null;
				}
				else
				{
					formt = text[anfang..ende];
				}
				teile.Add(new MyAnweisung(formt, stellen.ToArray()));
			}
			stellen.Clear();
			neu = null;
			inhalt = false;
		}
		void Ersetze(int von, int bis, int stelle)
		{
			if (stellen.Count >= MyBefehlstext.ParameterDeckel)
			{
				throw new MySqlException($"Eine Anweisung hat mehr als {MyBefehlstext.ParameterDeckel} Parameter.");
			}
			neu ??= new StringBuilder(text.Length - anfang + 16);
			// For "SELECT @id" with anfang 0, von is 7 and bis is 10: "SELECT " is copied, then
			// "?", and kopiertBis becomes 10.
			neu.Append(text, kopiertBis, von - kopiertBis).Append('?');
			kopiertBis = bis;
			stellen.Add(stelle);
		}
		int Finde(string name)
		{
			if (genau == null)
			{
				// An exact match is tried before a case-insensitive one; TryAdd keeps the first
				// parameter for a duplicate name, so the lowest index wins, and parameters with an
				// empty bare name are never found.
				genau = new Dictionary<String, Int32>(StringComparer.Ordinal);
				ungefaehr = new Dictionary<String, Int32>(StringComparer.OrdinalIgnoreCase);
				for (var wo = 0; wo < parameter.Count; wo++)
				{
					var kurz = parameter[wo].NameOhneVorsilbe;
					if (kurz.Length > 0)
					{
						genau.TryAdd(kurz, wo);
						ungefaehr.TryAdd(kurz, wo);
					}
				}
			}
			return genau.TryGetValue(name, out var ort) || ungefaehr!.TryGetValue(name, out ort) ? ort : -1;
		}
		void Benannt(int von, int bis, string name)
		{
			var gefunden = Finde(name);
			if (gefunden >= 0)
			{
				Ersetze(von, bis, gefunden);
			}
			else if (!art.Benutzervariablen)
			{
				throw new MySqlException($"Den Parameter „{text[von..bis]}“ gibt es nicht. Ist eine Benutzervariable gemeint, muss die Verbindungszeichenfolge „Allow User Variables=true“ enthalten.");
			}
		}
		var kommentar = false;
		var position = 0;
		while (position < text.Length)
		{
			var zeichen = text[position];
			// Quotes and comments are skipped by their own branches, so a semicolon inside them
			// never splits.
			if (zeichen == ';')
			{
				Schliesse(position);
				position++;
				kopiertBis = anfang = position;
				continue;
			}
			if (zeichen is '\'' or '"')
			{
				// Backslash escapes depend on the lexing options; backtick identifiers never use
				// them.
				position = ZeichenketteEnde(text, position, zeichen, art.RueckstrichFlucht);
				inhalt = true;
				continue;
			}
			if (zeichen == '`')
			{
				position = ZeichenketteEnde(text, position, '`', false);
				inhalt = true;
				continue;
			}
			// A line comment is '#' or "--" followed by a character at or below a space.
			if (zeichen == '#'
				|| (zeichen == '-' && Naechstes(text, position) == '-' && position + 2 < text.Length && text[position + 2] <= ' '))
			{
				position = ZeilenEnde(text, position);
				continue;
			}
			if (zeichen == '/' && Naechstes(text, position) == '*')
			{
				var mehr = Ausfuehrbar(text, position, art, out var dahinter);
				if (mehr == true)
				{
					kommentar = true;
					inhalt = true;
				}
				else if (mehr == null)
				{
					var steht = text.IndexOf("*/", position + 2, StringComparison.Ordinal);
					dahinter = steht < 0 ? text.Length : steht + 2;
				}
				position = dahinter;
				continue;
			}
			if (zeichen == '*' && kommentar && Naechstes(text, position) == '/')
			{
				kommentar = false;
				position += 2;
				continue;
			}
			if (zeichen == '?')
			{
				inhalt = true;
				// IstNamenszeichen includes '.', so ?a.b is one name.
				if (MyBefehlstext.IstNamenszeichen(Naechstes(text, position)))
				{
					var endet = MyBefehlstext.NamensEnde(text, position + 1);
					Benannt(position, endet, text[(position + 1)..endet]);
					position = endet;
				}
				else
				{
					if (b >= parameter.Count)
					{
						throw new MySqlException($"Der Platzhalter ? Nummer {b + 1} hat keinen Parameter: angegeben sind nur {parameter.Count}.");
					}
					Ersetze(position, position + 1, b++);
					position++;
				}
				continue;
			}
			if (zeichen == '@')
			{
				inhalt = true;
				var folgt = Naechstes(text, position);
				// System variables (@@name) are skipped without any parameter lookup.
				if (folgt == '@')
				{
					position = MyBefehlstext.NamensEnde(text, position + 2);
					continue;
				}
				if (MyBefehlstext.IstNamenszeichen(folgt))
				{
					var endet = MyBefehlstext.NamensEnde(text, position + 1);
					Benannt(position, endet, text[(position + 1)..endet]);
					position = endet;
					continue;
				}
				else if (folgt is '\'' or '"' or '`')
				{
					var endet = MyBefehlstext.ZeichenketteEnde(text, position + 1, folgt, folgt != '`' && art.RueckstrichFlucht);
					// The quoted form, including the @, goes through MySqlParameter.OhneVorsilbe
					// to get the lookup name.
					Benannt(position, endet, MySqlParameter.OhneVorsilbe(text[position..endet]));
					position = endet;
					continue;
				}
				position++;
				continue;
			}
			if (!char.IsWhiteSpace(zeichen))
			{
				inhalt = true;
			}
			position++;
		}
		// Closes the last statement when the text has no trailing semicolon.
		Schliesse(text.Length);
		return teile;
	}

	private static bool? Ausfuehrbar(string text, int i, MyLexart art, out int nach)
	{
		nach = i;
		var a = i + 2;
		var mariadb = false;
		if (a < text.Length && text[a] == 'M' && Naechstes(text, a) == '!')
		{
			mariadb = true;
			a += 2;
		}
		else if (a < text.Length && text[a] == '!')
		{
			a++;
		}
		else
		{
			return null;
		}
		var fass = 0;
		while (a + fass < text.Length && char.IsAsciiDigit(text[a + fass]))
		{
			fass++;
		}
		// A MariaDB-only comment runs only when the options say MariaDB.
		var inhalt = !mariadb || art.MariaDb;
		if (fass > 0 && fass < 5)
		{
			inhalt = false;
		}
		else if (fass >= 5)
		{
			var mitNull = fass >= 6
				&& (a + 6 == text.Length
					|| char.IsWhiteSpace(text[a + 6])
					|| text[a + 6] == '*' && Naechstes(text, a + 6) == '/');
			var zahl = int.Parse(
				text.AsSpan(a, mitNull ? 6 : 5),
				System.Globalization.NumberStyles.None,
				System.Globalization.CultureInfo.InvariantCulture);
			inhalt &= zahl <= art.Fassung;
			// Without six digits at a boundary, every digit is still skipped, although only the
			// first five count.
			fass = mitNull ? 6 : fass;
		}
		if (inhalt)
		{
			nach = a + fass;
			return true;
		}
		var steht = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
		nach = steht < 0 ? text.Length : steht + 2;
		return false;
	}

	/// <summary>
	/// Accepts [schema.]name where each part is either letters, digits, '$' and '_', or
	/// backtick-quoted with a doubled backtick for one. "db.`my``proc`" gives ("db", "my`proc",
	/// "`db`.`my``proc`").
	/// </summary>
	public static (string? Stammteil, string Stammname, string Rufzeile) Prozedur(string name)
	{
		ArgumentNullException.ThrowIfNull(name);
		var rein = name.Trim();
		if (rein.IndexOf('\0', StringComparison.Ordinal) >= 0)
		{
			throw Boese(name, "ein Nullzeichen");
		}
		var teile = new List<string>(2);
		var i = 0;
		while (true)
		{
			// Checked at the loop start, so a third part is rejected only after a second dot; a
			// trailing dot fails as an empty part.
			if (teile.Count == 2)
			{
				throw Boese(name, "mehr als zwei Teile");
			}
			if (i < rein.Length && rein[i] == '`')
			{
				var t = new StringBuilder();
				var ende = i + 1;
				while (true)
				{
					if (ende >= rein.Length)
					{
						throw Boese(name, "ein Teil in Backticks ist nicht geschlossen");
					}
					if (rein[ende] == '`')
					{
						if (Naechstes(rein, ende) != '`')
						{
							break;
						}
						ende++;
					}
					t.Append(rein[ende]);
					ende++;
				}
				if (t.Length == 0)
				{
					throw Boese(name, "ein leerer Teil in Backticks");
				}
				teile.Add(t.ToString());
				i = ende + 1;
			}
			else
			{
				var anfang = i;
				while (i < rein.Length && rein[i] != '.')
				{
					var ziffer = rein[i];
					if (!char.IsLetterOrDigit(ziffer) && ziffer is not ('$' or '_'))
					{
						throw Boese(name, $"das Zeichen „{ziffer}“");
					}
					i++;
				}
				if (i == anfang)
				{
					throw Boese(name, "ein leerer Teil");
				}
				teile.Add(rein[anfang..i]);
			}
			if (i == rein.Length)
			{
				break;
			}
			if (rein[i] != '.')
			{
				throw Boese(name, $"das Zeichen „{rein[i]}“ nach einem Teil in Backticks");
			}
			i++;
		}
		var zweit = teile.Count == 2 ? teile[0] : null;
		var stammname = teile[^1];
		var rufzeile = zweit == null
			? Backticks(stammname)
			: Backticks(zweit) + "." + Backticks(stammname);
		return (zweit, stammname, rufzeile);
	}

	public static bool StartetTransaktion(string anweisung)
	{
		var i = 0;
		while (i < anweisung.Length)
		{
			var zeichen = anweisung[i];
			if (char.IsWhiteSpace(zeichen))
			{
				i++;
			}
			else if (zeichen == '#'
				|| (zeichen == '-' && Naechstes(anweisung, i) == '-' && (i + 2 >= anweisung.Length || anweisung[i + 2] <= ' ')))
			{
				i = ZeilenEnde(anweisung, i);
			}
			else if (zeichen == '/' && Naechstes(anweisung, i) == '*' && (i + 2 >= anweisung.Length || anweisung[i + 2] != '!'))
			{
				var steht = anweisung.IndexOf("*/", i + 2, StringComparison.Ordinal);
				i = steht < 0 ? anweisung.Length : steht + 2;
			}
			else
			{
				break;
			}
		}
		if (MyBefehlstext.Wort(anweisung, ref i, "START"))
		{
			return MyBefehlstext.Wort(anweisung, ref i, "TRANSACTION");
		}
		return MyBefehlstext.Wort(anweisung, ref i, "BEGIN") && !MyBefehlstext.Wort(anweisung, ref i, "NOT");
	}

	/// <summary>
	/// Matches case-insensitively after whitespace and requires no name character right after, so
	/// "STARTED" does not match "START"; i moves only on a match.
	/// </summary>
	private static bool Wort(string text, ref int i, string wort)
	{
		var anfang = i;
		while (anfang < text.Length && char.IsWhiteSpace(text[anfang]))
		{
			anfang++;
		}
		if (anfang + wort.Length > text.Length
			|| string.Compare(text, anfang, wort, 0, wort.Length, StringComparison.OrdinalIgnoreCase) != 0
			|| anfang + wort.Length < text.Length && MyBefehlstext.IstNamenszeichen(text[anfang + wort.Length]))
		{
			return false;
		}
		i = anfang + wort.Length;
		return true;
	}

	/// <summary>
	/// Umfasst einen Wert in Backticks und verdoppelt das im Wert steckende Zeichen.
	/// </summary>
	public static string Backticks(string name)
	{
		return "`" + name.Replace("`", "``", StringComparison.Ordinal) + "`";
	}

	/// <summary>
	/// Reads up to four digits per part, needs dots between the three parts and ignores any text
	/// after the third. "8.0.32-log" gives 80032 and "10.11.6-MariaDB" gives 101106; minor and
	/// patch are capped at 99, and any malformed input returns 0.
	/// </summary>
	public static int Fassungszahl(string fassung)
	{
		ArgumentNullException.ThrowIfNull(fassung);
		Span<int> stab = stackalloc int[3];
		var wo = 0;
		for (var s = 0; s < 3; s++)
		{
			var ende = wo;
			while (wo < fassung.Length && char.IsAsciiDigit(fassung[wo]) && wo - ende < 4)
			{
				stab[s] = stab[s] * 10 + (fassung[wo] - '0');
				wo++;
			}
			if (wo == ende || (s < 2 && (wo >= fassung.Length || fassung[wo] != '.')))
			{
				return 0;
			}
			wo++;
		}
		return stab[0] * MyBefehlstext.AnweisungsDeckel + Math.Min(stab[1], 99) * 100 + Math.Min(stab[2], 99);
	}

	private static ArgumentException Boese(string name, string grund)
	{
		return new ArgumentException($"Der Prozedurname „{name}“ ist kein gültiger Name ({grund}); erlaubt sind [datenbank.]name, Teile mit Sonderzeichen in `…`.", nameof(name));
	}

	/// <summary>
	/// Returns '\0' past the end, so a lookahead at the end never matches.
	/// </summary>
	private static char Naechstes(string text, int i)
	{
		return i + 1 < text.Length ? text[i + 1] : '\0';
	}

	private static bool IstNamenszeichen(char z)
	{
		return z is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9'
			or '_' or '$' or '.' or >= (char)128;
	}

	private static int NamensEnde(string text, int i)
	{
		while (i < text.Length && IstNamenszeichen(text[i]))
		{
			i++;
		}
		return i;
	}

	private static int ZeilenEnde(string text, int i)
	{
		var steht = text.IndexOf('\n', i);
		return steht >= 0 ? steht + 1 : text.Length;
	}

	/// <summary>
	/// Returns the index after the closing delimiter, or text.Length if there is none; a doubled
	/// delimiter counts as an escape.
	/// </summary>
	private static int ZeichenketteEnde(string text, int i, char ende, bool flucht)
	{
		i++;
		while (i < text.Length)
		{
			var innen = text[i];
			if (flucht && innen == '\\')
			{
				i += 2;
			}
			else if (innen == ende)
			{
				if (Naechstes(text, i) == ende)
				{
					i += 2;
				}
				else
				{
					return i + 1;
				}
			}
			else
			{
				i++;
			}
		}
		return text.Length;
	}
}
