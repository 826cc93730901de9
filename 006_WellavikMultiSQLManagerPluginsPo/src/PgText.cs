using System.Globalization;
using System.Text;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>
/// Zitierhilfen für PostgreSQL-Bezeichner und -Texte in Skripten.
/// </summary>
public static class PgText
{
    /// <summary>
    /// Der Bezeichner in doppelte Anführungszeichen gesetzt.
    /// </summary>
    /// <remarks>
    /// Innere Anführungszeichen werden verdoppelt; ein leerer Bezeichner oder ein NUL-Zeichen wird abgelehnt.
    /// </remarks>
    public static string Bezeichner(string bezeichner)
    {
        ArgumentNullException.ThrowIfNull(bezeichner);
        if (bezeichner.Length == 0 || bezeichner.Contains('\0', StringComparison.Ordinal))
        {
            throw new ArgumentException("Ein Bezeichner darf weder leer sein noch das Zeichen NUL enthalten.", nameof(bezeichner));
        }
        // Doubled quotes keep the name exact, including case, so "a""b" stands for a"b.
        return '"' + bezeichner.Replace("\"", "\"\"", StringComparison.Ordinal) + '"';
    }

    /// <summary>Ein Bezeichner mit Schema, ebenfalls mit Anführungs­zeichen.</summary>
    public static string Zweiteilig(string? schema, string name)
    {
        // Null or empty schema gives the name alone; the name itself must still be non-empty.
        return string.IsNullOrEmpty(schema) ? Bezeichner(name) : Bezeichner(schema) + "." + Bezeichner(name);
    }

    /// <summary>
    /// Der Text als Zeichenkettenliteral.
    /// </summary>
    /// <remarks>
    /// Ein Text mit Rückstrich wird in Dollarzeichen gesetzt, jeder andere in Apostrophe mit verdoppelten inneren
    /// Apostrophen.
    /// </remarks>
    public static string Literal(string? wert)
    {
        if (wert is null)
        {
            return "NULL";
        }
        if (wert.Contains('\0', StringComparison.Ordinal))
        {
            throw new ArgumentException("Ein Text für PostgreSQL darf das Zeichen NUL nicht enthalten.", nameof(wert));
        }
        // Dollar quoting does not depend on standard_conforming_strings, so a backslash is taken
        // literally whatever that setting is.
        return wert.Contains('\\', StringComparison.Ordinal)
            ? Dollarzitat(wert, "txt")
            : "'" + wert.Replace("'", "''", StringComparison.Ordinal) + "'";
    }

    /// <summary>
    /// Der Text in Dollarzeichen gesetzt, mit einer Marke, die in ihm nicht vorkommt. <paramref name="vorschlag"/> ist der Name der Marke ohne die Dollarzeichen; kommt sie im Text vor, wird eine Zahl angehängt.
    /// </summary>
    public static string Dollarzitat(string text, string vorschlag)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(vorschlag);
        foreach (char zeichen in vorschlag)
        {
            if (!char.IsAsciiLetterOrDigit(zeichen) && zeichen != '_')
            {
                throw new ArgumentException("Eine Dollarmarke besteht nur aus Buchstaben, Ziffern und _.", nameof(vorschlag));
            }
        }
        // An empty suggestion is allowed and gives $$; only the retry labels replace it with "z".
        if (vorschlag.Length > 0 && char.IsAsciiDigit(vorschlag[0]))
        {
            throw new ArgumentException("Eine Dollarmarke beginnt nicht mit einer Ziffer.", nameof(vorschlag));
        }
        string marke = "$" + vorschlag + "$";
        int zaehler = 1;
        // Tries $txt$, then $txt1$, $txt2$ and so on until the label appears neither in the text
        // nor across the end of the text into the closing label.
        while (!EndetErstAmSchluss(text, marke))
        {
            marke = "$" + (vorschlag.Length == 0 ? "z" : vorschlag) + zaehler.ToString(CultureInfo.InvariantCulture) + "$";
            zaehler++;
        }
        return marke + text + marke;
    }

    /// <summary>Ob die Marke erst an die angehängte Marke reicht, also weder im Text noch über sein Ende hinweg vorkommt.</summary>
    private static bool EndetErstAmSchluss(string text, string marke)
    {
        // Searching text + marke catches a match that starts in the text and runs on into the
        // closing label, such as a text ending in "$tx".
        return (text + marke).IndexOf(marke, StringComparison.Ordinal) == text.Length;
    }

    /// <summary>
    /// Der Text so entschärft, dass er in einem SQL-Kommentar stehen kann.
    /// </summary>
    /// <remarks>
    /// Steuerzeichen und Zeilentrenner werden zu <c>?</c>; <c>/*</c>, <c>*/</c> und <c>--</c> werden getrennt.
    /// </remarks>
    public static string Entschaerfe(this string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        StringBuilder ausgabe = new(text.Length);
        foreach (char zeichen in text)
        {
            // NEL, LS and PS are included too, so the text cannot break the comment onto a new
            // line.
            if (char.IsControl(zeichen) || zeichen is '\u0085' or '\u2028' or '\u2029')
            {
                ausgabe.Append('?');
                continue;
            }
            ausgabe.Append(zeichen);
        }
        return ausgabe.ToString()
            .Replace("*/", "* /", StringComparison.Ordinal)
            .Replace("/*", "/ *", StringComparison.Ordinal)
            .Replace("--", "- -", StringComparison.Ordinal);
    }
}
