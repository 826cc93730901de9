using System.Globalization;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Die Pruefung von Ausdruecken, die direkt in die Anweisung gesetzt werden.
/// </summary>
internal static class Ausdruck
{
    /// <summary>
    /// Die Obergrenze der Laenge eines Ausdrucks, der in der Anweisung stehen darf.
    /// </summary>
    internal const int MaxLaenge = 4_000;

    /// <summary>
    /// Prueft den Ausdruck.
    /// </summary>
    /// <param name="text">
    /// Der zu pruefende Ausdruck.
    /// </param>
    /// <returns>
    /// Die Beschreibung des Fehlers, oder <see langword="null"/>, wenn der Ausdruck
    /// verwendet werden darf.
    /// </returns>
    internal static string? Pruefe(string text)
    {
        if (text.Length > MaxLaenge)
            return $"ist länger als {MaxLaenge.ToString(CultureInfo.InvariantCulture)} Zeichen.";

        int klammer = 0;
        (char Ende, bool Escape)? kette = null;

        for (int i = 0; i < text.Length; i++)
        {
            char zeichen = text[i];

            if (zeichen < ' ' || zeichen == '\u007f')
                return "enthält ein Steuerzeichen (auch Zeilenumbruch und Tabulator).";

            // Semicolons, brackets and dashes inside a string or identifier are not checked.
            // Control characters are still rejected, because that test comes first.
            if (kette.HasValue)
            {
                // A bracket identifier opens with '[' and closes with ']'. Both kinds of quote
                // close with the same character that opened them.
                char ende = kette.Value.Ende == '[' ? ']' : kette.Value.Ende;

                if (zeichen != ende)
                    continue;

                // A doubled closing character is an escape and keeps the text open. For example,
                // 'it''s' stays one string, and the second quote is skipped.
                if (i + 1 < text.Length && text[i + 1] == ende)
                    i++;
                else
                    kette = null;

                continue;
            }

            switch (zeichen)
            {
                case '"':
                case '\'':
                case '[':
                    kette = (zeichen, false);
                    break;

                case '(':
                    klammer++;
                    break;

                case ')':
                    // This fails as soon as a closing bracket comes before its opening one. So
                    // ")(" is rejected, even though the count would end at zero.
                    if (--klammer < 0)
                        return "hat eine schliessende Klammer zu viel.";

                    break;

                case ';':
                    return "enthält ein Semikolon.";

                case '-' when i + 1 < text.Length && text[i + 1] == '-':
                    return "enthält einen Kommentar (--).";

                case '/' when i + 1 < text.Length && text[i + 1] == '*':
                case '*' when i + 1 < text.Length && text[i + 1] == '/':
                    return "enthält einen Kommentar (/* */).";
            }
        }

        if (kette != null)
            return "hat eine nicht geschlossene Zeichenfolge oder einen nicht geschlossenen Bezeichner.";

        if (klammer != 0)
            return "hat eine öffnende Klammer zu viel.";

        return null;
    }
}
