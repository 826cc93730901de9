using System;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Prueft und setzt die Vorgabe einer Spalte ein.
/// </summary>
/// <remarks>
/// Der Wert ist SQL und geht in den SQL-Text. Eine Zahl, eine
/// Zeichenkette, ein Bitwert, ein Zeitwert und TRUE oder FALSE kommen
/// so, wie geschrieben, dahinter. Jeder andere Ausdruck wird geprueft
/// und in Klammern gesetzt. Ein leerer Wert oder NULL bedeutet, dass
/// es keine Vorgabe gibt.
/// </remarks>
internal static class Vorgabe
{
    /// <summary>Die Vorgabe, wie sie dahinter kommt; leer oder NULL ergibt null.</summary>
    internal static string Pruefe(string text)
    {
        // null is treated like an empty value.
        string t = (text ?? string.Empty).Trim();

        if (t.Length == 0 || string.Equals(t, "NULL", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (t.Length > 4000)
        {
            throw new ArgumentException("Die Vorgabe ist länger als 4000 Zeichen.");
        }

        // This check runs before any classification, so literals are screened too. Tab is the only
        // control character allowed.
        foreach (char c in t)
        {
            if (char.IsControl(c) && c != '\t' || c is '\\' or '\u0085' or '\u2028' or '\u2029' or ';')
            {
                throw new ArgumentException($"Die Vorgabe darf weder Steuerzeichen (auch keinen Zeilenumbruch), einen Rückstrich noch einen Strichpunkt enthalten.");
            }
        }

        // These literal forms go out unchanged; everything else is checked and wrapped in
        // parentheses.
        if (Zahl(t) || Zeichenkette(t, 0) == t.Length || Bitwert(t)
            || t.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
            || t.Equals("FALSE", StringComparison.OrdinalIgnoreCase)
            || Zeitwert(t))
        {
            return t;
        }

        PruefeAusdruck(t);

        return "(" + t + ")";
    }

    private static bool Zahl(string t)
    {
        // At least one digit is needed, before or after the point, so ".5" and "5." pass. An
        // exponent needs digits: "1e" fails.
        int i = t[0] is '+' or '-' ? 1 : 0;
        int ziffern = 0;

        while (i < t.Length && char.IsAsciiDigit(t[i]))
        {
            i++;
            ziffern++;
        }

        if (i < t.Length && t[i] == '.')
        {
            i++;

            while (i < t.Length && char.IsAsciiDigit(t[i]))
            {
                i++;
                ziffern++;
            }
        }

        if (ziffern == 0)
        {
            return false;
        }

        if (i < t.Length && t[i] is 'E' or 'e')
        {
            i++;
            i += i < t.Length && t[i] is '+' or '-' ? 1 : 0;

            int exponent = 0;

            while (i < t.Length && char.IsAsciiDigit(t[i]))
            {
                i++;
                exponent++;
            }

            if (exponent == 0)
            {
                return false;
            }
        }

        return i == t.Length;
    }

    /// <summary>Das Ende der Zeichenkette, die bei i beginnt, oder -1.</summary>
    private static int Zeichenkette(string t, int i)
    {
        if (i >= t.Length || t[i] != '\'')
        {
            return -1;
        }

        while (++i < t.Length)
        {
            if (t[i] != '\'')
            {
                continue;
            }

            if (i + 1 < t.Length && t[i + 1] == '\'')
            {
                i++;
                continue;
            }

            return i + 1;
        }

        return -1;
    }

    /// <summary>Ein Bitwert wie x'1F' oder b'101'.</summary>
    private static bool Bitwert(string t)
    {
        // "x''" passes with nothing between the quotes.
        if (t.Length < 3 || t[1] != '\'' || t[^1] != '\'' || t[0] is not ('x' or 'X' or 'b' or 'B'))
        {
            return false;
        }

        bool hex = t[0] is 'x' or 'X';

        foreach (char c in t.AsSpan(2, t.Length - 3))
        {
            bool stimmt = hex ? char.IsAsciiHexDigit(c) : c is '0' or '1';

            if (!stimmt)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Ein Zeitwort, bei den zeitgenauen mit Bruchteil-Stellen in einer Klammer.</summary>
    private static bool Zeitwert(string t)
    {
        int auf = t.IndexOf('(', StringComparison.Ordinal);
        string wort = auf < 0 ? t : t[..auf];

        if (Array.FindIndex(Zeitwoerter, z => z.Equals(wort, StringComparison.OrdinalIgnoreCase)) < 0)
        {
            return false;
        }

        // Only one digit from 0 to 6 is accepted, with no spaces. "NOW(3)" passes; "NOW( 3 )" is
        // handled as an expression.
        return auf < 0 || t[(auf + 1)..] is ")" or "0)" or "1)" or "2)" or "3)" or "4)" or "5)" or "6)";
    }

    /// <summary>
    /// Ein Ausdruck, der nicht aus seinem Platz ausbricht.
    /// </summary>
    /// <remarks>
    /// Der Wert kommt zwischen Klammern; darum wird hier nachgesehen,
    /// dass weder eine Zeichenkette noch eine Klammer offen bleibt,
    /// keine Klammer zu frueh schliesst und kein Kommentar darin steht.
    /// </remarks>
    private static void PruefeAusdruck(string t)
    {
        int tiefe = 0;

        for (int i = 0; i < t.Length; i++)
        {
            char c = t[i];

            // Quoted runs of all three kinds are skipped whole, so parentheses or comment marks
            // inside them are ignored.
            if (c is '"' or '\'' or '`')
            {
                int ende = i + 1;

                while (ende < t.Length && (t[ende] != c || ende + 1 < t.Length && t[ende + 1] == c))
                {
                    // A doubled quote is skipped as a pair and does not end the run.
                    ende += t[ende] == c ? 2 : 1;
                }

                if (ende >= t.Length)
                {
                    throw new ArgumentException("Die Vorgabe hat ein offenes Zitat.");
                }

                i = ende;
                continue;
            }

            if (c == '#' || c == '-' && i + 1 < t.Length && t[i + 1] == '-'
                || c == '/' && i + 1 < t.Length && t[i + 1] == '*')
            {
                throw new ArgumentException("Die Vorgabe darf keinen Kommentar enthalten.");
            }

            if (c == '(')
            {
                tiefe++;
            }
            else if (c == ')' && --tiefe < 0)
            {
                throw new ArgumentException("Die Vorgabe bricht aus ihrer Klammer aus.");
            }
        }

        if (tiefe != 0)
        {
            throw new ArgumentException("Die Vorgabe hat eine offene Klammer.");
        }
    }

    /// <summary>Zeitworte, die auch mit einer Klammer stehen duerfen.</summary>
    private static readonly string[] Zeitwoerter =
    [
        "CURRENT_TIMESTAMP", "NOW", "LOCALTIME", "LOCALTIMESTAMP",
    ];
}
