using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Teilt den Text einer SQL-Datei in Stapel. Die Anweisungen enden mit „;“. Eine „DELIMITER“-Zeile
/// bestimmt wie beim mysql-Client ein anderes Trennzeichen, etwa für Prozedur-Textkörper im Format
/// „DELIMITER //“.
/// </summary>
internal static class Stapelbau
{
    /// <summary>Der Befehl, mit dem ein Skript sein Trennzeichen neu bestimmt.</summary>
    private const string Befehl = "DELIMITER";

    /// <summary>Teilt den Text einer SQL-Datei.</summary>
    internal static IReadOnlyList<Stapel> Teile(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        List<Stapel> liste = [];
        // The delimiter starts as ';'. Only a valid DELIMITER line changes it, and the new one
        // holds for the rest of the text.
        string ende = ";";
        // zeile is the current 1-based line. von and vonZeile mark where the pending section
        // starts and on which line it starts.
        int n = text.Length, i = 0, zeile = 1, von = 0, vonZeile = 1;
        bool anfang = true;
        // anfang stays true while only spaces, tabs or carriage returns come before the current
        // position on its line. zeileAnfang is that line's first index, so the section before a
        // command ends before the command's indentation.
        int zeileAnfang = 0;
        while (i < n)
        {
            char zeichen = text[i];
            // DELIMITER counts only as the first word on a line. After a delimiter on the same
            // line, as in '; DELIMITER //', it is ordinary text.
            if (anfang && zeichen is not (' ' or '\t') && IstBefehl(text, i))
            {
                // Was vor der Befehlszeile steht, ist ein eigener Abschnitt.
                Fuege(liste, text, von, zeileAnfang, vonZeile);
                int zeilenende = text.IndexOf('\n', i);
                int stand = zeilenende < 0 ? n : zeilenende;
                // Was hinter dem Argument auf der Zeile noch steht, liest der mysql-Client nicht;
                // also melden, statt es still wegzulassen.
                string? neu = LiesTrennzeichen(text, i + Befehl.Length, stand, out int hinter);
                // On either error the current delimiter stays in force and the command line is
                // left out of every section. Error entries carry 0 as the third value and
                // statements carry 1.
                if (neu is not null && !text.AsSpan(hinter, stand - hinter).IsWhiteSpace())
                {
                    // Nur die ersten sechzig Zeichen, nicht die ganze Zeile.
                    ReadOnlySpan<char> rest = text.AsSpan(hinter, stand - hinter).Trim();
                    liste.Add(new Stapel("Hinter dem Trennzeichen der DELIMITER-Zeile steht noch Text („"
                        + (rest.Length <= 60 ? rest.ToString() : string.Concat(rest[..60], "…"))
                        + "“); der mysql-Client liest nur das Trennzeichen. Bitte die Anweisung auf eine eigene Zeile setzen; es läuft nichts.", zeile, 0));
                }
                else if (neu is null)
                    liste.Add(new Stapel("Der Befehl DELIMITER braucht ein Trennzeichen, etwa „DELIMITER //“ oder „DELIMITER ;“ (wie beim mysql-Client); es läuft nichts.", zeile, 0));
                else ende = neu;
                // Resume after the newline, so the next section and the next line start there.
                // anfang stays true.
                i = zeilenende < 0 ? n : zeilenende + 1;
                if (zeilenende >= 0) zeile++;
                von = i; vonZeile = zeile; zeileAnfang = i;
                continue;
            }
            // This is never checked inside literals, quoted names or comments, because those are
            // skipped as a whole. The match is ordinal.
            if (string.CompareOrdinal(text, i, ende, 0, ende.Length) == 0)
            {
                Fuege(liste, text, von, i, vonZeile);
                i += ende.Length;
                zeile += Zeilenenden(ende);
                von = i; vonZeile = zeile;
                anfang = false;
                continue;
            }
            switch (zeichen)
            {
                case '\n': zeile++; i++; anfang = true; zeileAnfang = i; continue;
                // Leading blanks keep anfang true, so an indented DELIMITER is still a command.
                case '\t' or ' ' or '\r': i++; continue;
                // Skipping literals stops a delimiter inside a string from splitting the
                // statement.
                case '\'' or '"': i = UeberLiteral(text, i, zeichen, ref zeile); break;
                case '`': i = Bis(text, i + 1, "`", ref zeile); break;
                // Comments end at the newline, not after it, so the newline case still counts the
                // line and resets anfang.
                case '#': i = Zeilenende(text, i); break;
                // '--' opens a comment only when a blank, a control character or the end of the
                // text follows it, so '5--1' stays code.
                case '-' when IstStrichkommentar(text, i): i = Zeilenende(text, i); break;
                // An unclosed block comment runs to the end of the text.
                case '/' when i + 1 < n && text[i + 1] == '*': i = Bis(text, i + 2, "*/", ref zeile); break;
                default: i++; break;
            }
            anfang = false;
        }
        // The last section needs no closing delimiter.
        Fuege(liste, text, von, n, vonZeile);
        return liste;
    }

    /// <summary>Ob „DELIMITER“ von hier ein Befehl und nicht der Anfang eines Namens ist.</summary>
    private static bool IstBefehl(string text, int i)
    {
        // The match ignores case and needs a blank, a line end or the text end after the word:
        // 'delimiter //' qualifies, 'DELIMITERS' does not.
        if (i + Befehl.Length > text.Length
            || string.Compare(text, i, Befehl, 0, Befehl.Length, StringComparison.OrdinalIgnoreCase) != 0)
            return false;
        int hinter = i + Befehl.Length;
        return hinter == text.Length || text[hinter] is ' ' or '\t' or '\n' or '\r';
    }

    /// <summary>
    /// Das Trennzeichen auf der Befehlszeile, wie der mysql-Client es liest: hinter dem Wort
    /// „DELIMITER“ und einem Zwischenraum das Argument — ein durch gleichartige Hochkommata oder
    /// rückwärts gesetzte Hochkommata umschlossener Text mit Backslash als Fluchtzeichen, sonst das
    /// erste Wort. Der restliche Text der Zeile gehört nicht dazu. Gibt null, wenn kein Argument da ist.
    /// </summary>
    /// <param name="von">Die erste Stelle hinter dem Wort „DELIMITER“.</param>
    /// <param name="ende">Das physikalische Zeilenende.</param>
    /// <param name="hinter">Die erste Stelle hinter dem Argument (für die Prüfung des Rests der Zeile).</param>
    private static string? LiesTrennzeichen(string text, int von, int ende, out int hinter)
    {
        // hinter defaults to the line end, so a null result leaves no rest to report.
        hinter = ende;
        int i = von;
        while (i < ende && text[i] is ' ' or '\t' or '\r') i++;
        if (i >= ende) return null;
        // '$$' and "$$" both give $$. An empty quoted argument or a missing closing quote gives
        // null.
        char q = text[i];
        if (q is '"' or '\'' or '`')
        {
            System.Text.StringBuilder wort = new();
            for (int j = i + 1; j < ende; j++)
            {
                // A backslash takes the next character literally. A backslash at the line end is
                // kept as it is.
                if (text[j] == '\\' && j + 1 < ende) { wort.Append(text[++j]); continue; }
                if (text[j] == q) { hinter = j + 1; return wort.Length > 0 ? wort.ToString() : null; }
                wort.Append(text[j]);
            }
            return null;
        }
        // Without quotes the argument ends at the first blank, so 'DELIMITER // x' yields '//'
        // with ' x' left over.
        int wortende = i;
        while (wortende < ende && text[wortende] is not (' ' or '\t' or '\r')) wortende++;
        hinter = wortende;
        return text[i..wortende];
    }

    /// <summary>Ob ein „--“-Zeilenkommentar hier beginnt (hinter den Strichen folgt ein Leer- oder Steuerzeichen).</summary>
    private static bool IstStrichkommentar(string text, int i) =>
        i + 1 < text.Length && text[i + 1] == '-' && (i + 2 == text.Length || text[i + 2] <= ' ');

    /// <summary>
    /// Die Stelle hinter dem Textliteral (mit „\“ als Fluchtzeichen) — samt Zeilenzählung, weil die
    /// Zeile in den Fehlermeldungen erscheint.
    /// </summary>
    private static int UeberLiteral(string text, int i, char q, ref int zeile)
    {
        int j = i + 1;
        while (j < text.Length)
        {
            char zeichen = text[j];
            // The escaped character is skipped along with its backslash, so \' does not close the
            // literal.
            if (zeichen == '\\' && j + 1 < text.Length)
            {
                if (text[j + 1] == '\n') zeile++; // die Zeichenkette geht über eine Zeile
                j += 2;
            }
            else if (zeichen == '\n') { zeile++; j++; }
            else if (zeichen == q) return j + 1;
            else j++;
        }
        // An unclosed literal runs to the end of the text.
        return j;
    }

    /// <summary>Die Stelle hinter dem nächsten Vorkommen von „ende“, mit Zeilenzählung.</summary>
    private static int Bis(string text, int von, string ende, ref int zeile)
    {
        int stelle = von <= text.Length ? text.IndexOf(ende, von, StringComparison.Ordinal) : -1;
        int nach = stelle < 0 ? text.Length : stelle + ende.Length;
        // Newlines up to the end of the match are counted so that later reported lines stay right.
        zeile += text.AsSpan(Math.Min(von, text.Length), nach - Math.Min(von, text.Length)).Count('\n');
        return nach;
    }

    /// <summary>Die Stelle des nächsten Zeilenendes (oder das Ende des Textes).</summary>
    private static int Zeilenende(string text, int i)
    {
        int zeilenende = text.IndexOf('\n', i);
        return zeilenende < 0 ? text.Length : zeilenende;
    }

    /// <summary>Wie viele Zeilenenden das Trennzeichen enthält.</summary>
    private static int Zeilenenden(string s) => s.AsSpan().Count('\n');

    /// <summary>
    /// Nimmt einen Abschnitt ohne führenden und folgenden Leerraum in die Liste — und nur, wenn in ihm
    /// ausführbarer Quelltext steht: Abschnitte nur aus Leerraum und Kommentaren bleiben draußen.
    /// </summary>
    /// <param name="von">Anfang des Abschnitts im Text.</param>
    /// <param name="bis">Ende.</param>
    /// <param name="zeile">Die Zeile, mit der der Abschnitt beginnt.</param>
    private static void Fuege(List<Stapel> liste, string text, int von, int bis, int zeile)
    {
        int i = von;
        // Leading newlines are counted so the reported line is the first one with code. For
        // example, two blank lines from line 3 give line 5.
        for (; i < bis && char.IsWhiteSpace(text[i]); i++)
            if (text[i] == '\n') zeile++;
        ReadOnlySpan<char> teil = text.AsSpan(i, bis - i).TrimEnd();
        if (teil.IsEmpty || !HatCode(teil)) return;
        liste.Add(new Stapel(teil.ToString(), zeile, 1));
    }

    /// <summary>Ob ein Abschnitt ausführbaren Quelltext enthält — die Zeilen- und Blockkommentare, die
    /// MySQL als Kommentare behandelt, zählen nicht.</summary>
    private static bool HatCode(ReadOnlySpan<char> t)
    {
        int i = 0;
        while (i < t.Length)
        {
            char zeichen = t[i];
            if (char.IsWhiteSpace(zeichen)) { i++; continue; }
            // This uses the same '--' rule as IstStrichkommentar.
            if (zeichen == '#' || (zeichen == '-' && i + 1 < t.Length && t[i + 1] == '-' && (i + 2 == t.Length || t[i + 2] <= ' ')))
            { int zeilenende = t[i..].IndexOf('\n'); i = zeilenende < 0 ? t.Length : i + zeilenende; continue; }
            if (zeichen == '/' && i + 1 < t.Length && t[i + 1] == '*')
            {
                // Ein „/*!“ oder „/*M!“ ist bedingt ausgeführter Text, kein Kommentar.
                if (i + 2 < t.Length && (t[i + 2] == '!' || (t[i + 2] == 'M' && i + 3 < t.Length && t[i + 3] == '!'))) return true;
                int ende = t[(i + 2)..].IndexOf("*/", StringComparison.Ordinal);
                // An unclosed block comment leaves nothing but comment.
                if (ende < 0) return false;
                i += 2 + ende + 2; continue;
            }
            return true;
        }
        return false;
    }
}
