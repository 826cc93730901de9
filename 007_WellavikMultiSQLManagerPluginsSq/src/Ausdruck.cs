namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Prüfung von Roh-Ausdrücken, die der Benutzer einsetzt und die in SQL eingefügt werden.
///
/// Die Prüfung lehnt ab, was ein einzelner Ausdruck nicht enthalten soll: ein Semikolon, einen Kommentar,
/// eine nicht geschlossene Zeichenfolge oder einen nicht geschlossenen Bezeichner, eine unausgeglichene
/// Klammer, Steuerzeichen und einen zu langen Text.
/// </summary>
internal static class Ausdruck {
	internal const int MaxLaenge = 4000;

	/// <summary>
	/// Prüft den Ausdruck. Liefert den Grund, weshalb er nicht zulässig ist, oder nichts, wenn er in die
	/// Bedingung eingefügt werden kann.
	/// </summary>
	internal static string? Pruefe(string text) {
		if (text.Length > MaxLaenge) {
			return "ist länger als " + MaxLaenge.ToString(global::System.Globalization.CultureInfo.InvariantCulture) + " Zeichen.";
		}

		int klammern = 0;
		char? zeichenkette = null; // öffnendes Zeichen einer offenen Zeichenkette oder eines Bezeichners
		for (int i = 0; i < text.Length; i++) {
			char ch = text[i];

			// Codes below space and 127 count as control characters.
			if (ch < ' ' || ch == 127) {
				return "enthält ein Steuerzeichen (auch Zeilenumbruch und Tabulator).";
			}

			if (zeichenkette != null) {
				// A bracketed identifier closes with ']', a quoted one or a string with its own
				// quote. Inside, a doubled closing character is literal, so 'it''s' stays open
				// past the doubled quote.
				char ende = zeichenkette.Value == '[' ? ']' : zeichenkette.Value;
				if (ch == ende) {
					if (i + 1 < text.Length && text[i + 1] == ende) {
						i++; // verdoppelt ist das Zeichen innen
					} else {
						zeichenkette = null;
					}
				}
				// Nothing inside a string or identifier is checked, so '(;--' in quotes passes.
				continue;
			}

			switch (ch) {
				case '\'':
				case '"':
				case '[':
					zeichenkette = ch;
					break;
				case '(':
					klammern++;
					break;
				case ')':
					// Checked at each step, so ")(" is rejected although the count ends at zero.
					if (--klammern < 0) {
						return "hat eine schliessende Klammer zu viel.";
					}
					break;
				case ';':
					return "enthält ein Semikolon.";
				case '-':
					if (i + 1 < text.Length && text[i + 1] == '-') {
						return "enthält einen Kommentar (--).";
					}
					break;
				case '/':
					if (i + 1 < text.Length && text[i + 1] == '*') {
						return "enthält einen Kommentar (/* */).";
					}
					break;
				case '*':
					if (i + 1 < text.Length && text[i + 1] == '/') {
						return "enthält einen Kommentar (/* */).";
					}
					break;
			}
		}

		if (zeichenkette != null) {
			return "hat eine nicht geschlossene Zeichenfolge oder einen nicht geschlossenen Bezeichner.";
		}

		return klammern != 0 ? "hat eine öffnende Klammer zu viel." : null;
	}
}
