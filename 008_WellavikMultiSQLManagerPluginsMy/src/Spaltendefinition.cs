/*
 * Parses column lines from MySQL `SHOW CREATE TABLE` output into Spaltendef records. Each record
 * holds the backtick-quoted name, the data type text and the recognised clauses in order, or a
 * German reason when some part cannot be read. SpaltenAus walks the lines after the first and
 * hands each indented backtick line to Lies, stopping at the first line that does not fit. Lies
 * runs Zerlege to turn the trimmed line into Token spans, then reads the type and matches clause
 * keywords token by token. No state is shared between calls, since every token and clause list is
 * local to one Lies call.
 */
namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>Eine Klausel der Spaltendefinition.</summary>
/// <param name="Art">Wozu die Klausel dient.</param>
/// <param name="Text">Die Klausel, wie sie in der Definition steht.</param>
/// <param name="Wert">Der Wert, der sich herauslesen lässt.</param>
internal sealed record Klausel(Klauselart Art, string Text, string? Wert = null);

/// <summary>Was eine Definition erklärt hat.</summary>
/// <param name="Name">Der Name der Spalte.</param>
/// <param name="Typ">Der Datentyp, wie die Definition ihn schreibt.</param>
/// <param name="Klauseln">Die Klauseln in der Reihenfolge, in der sie stehen.</param>
/// <param name="Grund">Steht etwas, das die Definition nicht lesen kann, hier.</param>
internal sealed record Spaltendef(
    string Name, string Typ, List<Klausel> Klauseln, string? Grund)
{
    /// <summary>
    /// Value of the first DEFAULT clause, that is the expression after DEFAULT with any string
    /// quotes kept, so 'abc' stays quoted; null when the column has none.
    /// </summary>
    internal string? Vorgabe =>
        Klauseln.Find(k => k.Art == Klauselart.Vorgabe)?.Wert;

    /// <summary>
    /// Unlike Vorgabe, this value is the unquoted comment text with doubled single quotes already
    /// collapsed by Zitat.
    /// </summary>
    internal string? Kommentar =>
        Klauseln.Find(k => k.Art == Klauselart.Kommentar)?.Wert;

    /// <summary>
    /// True only for an explicit NOT NULL clause; both a missing clause and a NULL clause give
    /// false.
    /// </summary>
    internal bool NichtNull => Klauseln.Exists(k => k.Art == Klauselart.NichtNull);

    internal bool Hat(Klauselart art) => Klauseln.Exists(k => k.Art == art);
}

/// <summary>
/// Liest eine Spaltendefinition Schritt für Schritt. Was sie nicht lesen
/// kann, gibt sie als Grund an.
/// </summary>
internal static class Spaltendefinition
{
    #region Zerlegen

    private enum T : byte
    {
        Name, Zitat, Wort, Gruppe, BedingtAuf, BedingtZu
    }

    /// <summary>
    /// Anfang is the index of the first character and Ende the index just past the last, so
    /// text[Anfang..Ende] yields the token's source text.
    /// </summary>
    private readonly record struct Token(T Art, int Anfang, int Ende);

    /// <summary>
    /// The dot counts as a word character, so qualified names and decimals such as 1.5 stay one
    /// token; non-ASCII characters count too, except the Unicode line separators NEL, LS and PS.
    /// </summary>
    private static bool Wortzeichen(char c) =>
        char.IsAsciiLetterOrDigit(c) || c == '$' || c == '_' || c == '.'
        || (c >= 128 && c != '\u0085' && c != '\u2028' && c != '\u2029');

    /// <summary>
    /// Zerlegt den Inhalt in Bausteine. Die Zahlen einer bedingten
    /// Ausgabe und eine Bezeichnung mit Punkten werden je zu einer Stelle
    /// zusammengefasst.
    /// </summary>
    /// <returns>
    /// <c>null</c>, wenn sie sich zerlegen lässt, sonst ein Grund.
    /// </returns>
    private static string? Zerlege(string text, List<Token> tokens)
    {
        // Ein Rückstrich lässt sich je nach NO_BACKSLASH_ESCAPES
        // unterschiedlich lesen.
        bool rueckstrich = text.Contains('\\', StringComparison.Ordinal);

        // i always points at the next unread character, and every branch below advances it before
        // continuing, which is what ends the loop.
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (c == ' ' || c == '\t') { i += 1; continue; }

            int anfang = i;

            switch (c)
            {
                case '`':
                {
                    string? grund = Schliesse(text, ref i, '`');
                    if (grund != null) return grund;
                    tokens.Add(new Token(T.Name, anfang, i));
                    // The backslash check runs only after the name token is stored, so Lies can
                    // still report the column name together with the reason.
                    if (rueckstrich) return Rueckstrich;
                    continue;
                }
                case '\'':
                {
                    string? grund = Schliesse(text, ref i, '\'');
                    if (grund != null) return grund;
                    tokens.Add(new Token(T.Zitat, anfang, i));
                    continue;
                }
                case '(':
                {
                    string? grund = Klammer(text, ref i);
                    if (grund != null) return grund;
                    tokens.Add(new Token(T.Gruppe, anfang, i));
                    continue;
                }
                case '/':
                    if (i + 2 < text.Length && text[i + 1] == '*' && text[i + 2] == '!')
                    {
                        i += 3;
                        while (i < text.Length && char.IsAsciiDigit(text[i])) i++;
                        tokens.Add(new Token(T.BedingtAuf, anfang, i));
                        continue;
                    }
                    break;
                case '*':
                    if (i + 1 < text.Length && text[i + 1] == '/')
                    {
                        i += 2;
                        tokens.Add(new Token(T.BedingtZu, anfang, i));
                        continue;
                    }
                    break;
                // A minus falls through to the word path below; only a minus directly followed by
                // a digit survives the character check there.
                case '-':
                    break;
            }

            // Eine negative Zahl als Vorgabe bleibt eine Stelle.
            if (c == '-' && i + 1 < text.Length && char.IsAsciiDigit(text[i + 1]))
            {
                i++;
            }

            // Covers lines whose first token is not a name; for a normal column line, the check at
            // the name token has already returned.
            if (rueckstrich) return Rueckstrich;
            // Any character that starts no token, such as a stray double quote, comma or closing
            // parenthesis at top level, ends parsing with a reason that names it.
            if (!Wortzeichen(text[i]))
            {
                return "Die Definition enthält das Zeichen "
                    + "„" + MyText.Entschaerfe(text[i].ToString()) + "“ "
                    + "an einer Stelle, die der Designer nicht liest.";
            }
            while (i < text.Length && Wortzeichen(text[i])) i++;

            tokens.Add(new Token(T.Wort, anfang, i));
        }

        return null;
    }

    private static string? Schliesse(string text, ref int i, char q)
    {
        // Expects i on the opening quote. A doubled quote inside counts as an escaped quote, so
        // 'it''s' is one span, and on success i is left just past the closing quote.
        i++;
        while (i < text.Length)
        {
            if (text[i] == q)
            {
                if (i + 1 < text.Length && text[i + 1] == q) i += 2;
                else { i++; return null; }
            }
            else i++;
        }
        return "Ein Zitat ist offen.";
    }

    /// <summary>
    /// Übergeht eine Klammer samt den Zitaten darin. Enthält sie einen
    /// Kommentar, nimmt der Designer sie nicht auf.
    /// </summary>
    private static string? Klammer(string text, ref int i)
    {
        // Depth starts at zero and the opening parenthesis at i raises it to one; the method
        // returns when depth falls back to zero. For example, (a(b)) goes 1, 2, 1, 0 and leaves i
        // after the last ')'.
        int tiefe = 0;
        while (i < text.Length)
        {
            char c = text[i];
            // Quotes of all three kinds are skipped whole, so parentheses inside strings or quoted
            // names do not change the depth.
            if (c == '\'' || c == '`' || c == '"')
            {
                string? grund = Schliesse(text, ref i, c);
                if (grund != null) return grund;
                continue;
            }
            if (c == '-' && i + 1 < text.Length && text[i + 1] == '-'
                || c == '/' && i + 1 < text.Length && text[i + 1] == '*'
                || c == '#')
            {
                return "Ein Ausdruck enthält einen Kommentar.";
            }
            if (c == '(') tiefe++;
            else if (c == ')') { tiefe--; if (tiefe == 0) { i++; return null; } }
            i++;
        }
        return "Eine Klammer ist offen.";
    }

    private const string Rueckstrich =
        "Die Definition enthält einen Rückstrich; wie die ausführende "
        + "Sitzung ihn liest, hängt von NO_BACKSLASH_ESCAPES ab.";

    #endregion

    #region Lesen

    /// <summary>
    /// Liest eine Spaltendefinition.
    /// </summary>
    /// <param name="zeile">Die Spalte in <c>SHOW CREATE TABLE</c>.</param>
    internal static Spaltendef? Lies(string zeile)
    {
        ArgumentNullException.ThrowIfNull(zeile);
        // Trailing whitespace and a single trailing comma, as ends every column line but the last,
        // are removed before tokenizing.
        string text = zeile.TrimEnd();
        if (text.EndsWith(',')) text = text[..^1];

        var tokens = new List<Token>();
        string? grund = Zerlege(text, tokens);

        // null means the line is no column definition at all, for example because it lacks a
        // leading backtick name or the name quote is unclosed; SpaltenAus stops there.
        if (tokens.Count == 0 || tokens[0].Art != T.Name) return null;
        string name = Name(text, tokens[0]);

        // A tokenizing reason still yields the name, but with an empty type and no clauses.
        if (grund != null)
            return new Spaltendef(name, "", [], grund);

        if (tokens.Count < 2 || tokens[1].Art != T.Wort)
            return new Spaltendef(name, "", [], "Der Datentyp fehlt.");

        // Der Datentyp reicht von seinem Wort über eine unmittelbar
        // folgende Gruppe bis zu den Zusätzen UNSIGNED, SIGNED und ZEROFILL.
        int j = 1;
        int dtAnfang = tokens[j].Anfang, dtEnde = tokens[j].Ende;
        j++;
        // The group joins the type only when it touches the word: int(11) is one type, while int
        // (11) leaves the group to the clause loop, which rejects it.
        if (j < tokens.Count && tokens[j].Art == T.Gruppe && tokens[j].Anfang == dtEnde)
            dtEnde = tokens[j++].Ende;
        // For `id` int(10) unsigned NOT NULL AUTO_INCREMENT the type becomes int(10) unsigned; the
        // keywords match in any case because Wort uppercases.
        while (j < tokens.Count && tokens[j].Art == T.Wort
               && Wort(text, tokens[j]) is "UNSIGNED" or "SIGNED" or "ZEROFILL")
        { dtEnde = tokens[j++].Ende; }

        var klauseln = new List<Klausel>();
        // Each pass consumes one whole clause and moves j past it. Any return from inside discards
        // the clauses gathered so far and keeps only the name, the type and the reason.
        while (j < tokens.Count)
        {
            Token t = tokens[j];

            if (t.Art == T.BedingtAuf)
            {
                // Ein bedingter Kommentar wird bis zu seinem Ende übernommen;
                // steht darin nur INVISIBLE, zählt er als diese Klausel.
                int s = j + 1;
                while (s < tokens.Count && tokens[s].Art != T.BedingtZu)
                {
                    if (tokens[s].Art == T.BedingtAuf)
                    {
                        return new Spaltendef(name, text[dtAnfang..dtEnde], [],
                            "Ein bedingter Kommentar ist verschachtelt.");
                    }
                    s++;
                }
                if (s >= tokens.Count)
                {
                    return new Spaltendef(name, text[dtAnfang..dtEnde], [],
                        "Ein bedingter Kommentar ist offen.");
                }
                bool unsichtbar = s == j + 2 && tokens[j + 1].Art == T.Wort
                    && Wort(text, tokens[j + 1]) == "INVISIBLE";
                klauseln.Add(new Klausel(
                    unsichtbar ? Klauselart.Unsichtbar : Klauselart.Sonst,
                    text[t.Anfang..tokens[s].Ende]));
                j = s + 1;
                continue;
            }

            // A quote, group, name or stray closing marker cannot start a clause.
            if (t.Art != T.Wort)
            {
                return new Spaltendef(name, text[dtAnfang..dtEnde], [],
                    "Ein Teil der Definition steht an unerwarteter Stelle: "
                    + Kurz(text, t));
            }

            string w = Wort(text, t);
            int anfang = t.Anfang;
            string? wert = null;

            // If a case's when-condition fails, as with NOT not followed by NULL, the switch falls
            // through to the unknown-part reason after it.
            switch (w)
            {
                case "CHARACTER" when Folgt(text, tokens, j + 1, "SET")
                                   && Ist(tokens, j + 2, T.Wort):
                    klauseln.Add(new Klausel(Klauselart.Zeichensatz,
                        text[anfang..tokens[j + 2].Ende]));
                    j += 3;
                    continue;

                case "CHARSET" when Ist(tokens, j + 1, T.Wort):
                    klauseln.Add(new Klausel(Klauselart.Zeichensatz,
                        text[anfang..tokens[j + 1].Ende]));
                    j += 2;
                    continue;

                case "COLLATE" when Ist(tokens, j + 1, T.Wort):
                    klauseln.Add(new Klausel(Klauselart.Kollation,
                        text[anfang..tokens[j + 1].Ende]));
                    j += 2;
                    continue;

                case "GENERATED" when Folgt(text, tokens, j + 1, "ALWAYS")
                                   && Folgt(text, tokens, j + 2, "AS")
                                   && Ist(tokens, j + 3, T.Gruppe):
                    j += 4;
                    if (Ist(tokens, j, T.Wort)
                        && Wort(text, tokens[j]) is "VIRTUAL" or "STORED" or "PERSISTENT")
                        j++;
                    klauseln.Add(new Klausel(Klauselart.Generiert,
                        text[anfang..tokens[j - 1].Ende]));
                    continue;

                case "AS" when Ist(tokens, j + 1, T.Gruppe):
                    // Short form without GENERATED ALWAYS, read the same way from AS onward.
                    j += 2;
                    if (Ist(tokens, j, T.Wort)
                        && Wort(text, tokens[j]) is "VIRTUAL" or "STORED" or "PERSISTENT")
                        j++;
                    klauseln.Add(new Klausel(Klauselart.Generiert,
                        text[anfang..tokens[j - 1].Ende]));
                    continue;

                case "NOT" when Folgt(text, tokens, j + 1, "NULL"):
                    klauseln.Add(new Klausel(Klauselart.NichtNull,
                        text[anfang..tokens[j + 1].Ende]));
                    j += 2;
                    continue;

                case "NULL":
                    klauseln.Add(new Klausel(Klauselart.Null,
                        text[anfang..tokens[j].Ende]));
                    j += 1;
                    continue;

                case "INVISIBLE":
                    klauseln.Add(new Klausel(Klauselart.Unsichtbar,
                        text[anfang..tokens[j].Ende]));
                    j += 1;
                    continue;

                case "DEFAULT":
                {
                    // Term returns the index after the expression. For DEFAULT
                    // CURRENT_TIMESTAMP(3), Term sees the touching group at j + 2 and returns j +
                    // 3, so wert is CURRENT_TIMESTAMP(3).
                    if (Term(tokens, j + 1) is not int ende)
                    {
                        return new Spaltendef(name, text[dtAnfang..dtEnde], [],
                            "Die Vorgabe lässt sich nicht lesen.");
                    }
                    // The value keeps the source form, including quotes around strings and a minus
                    // on numbers.
                    wert = text[tokens[j + 1].Anfang..tokens[ende - 1].Ende];
                    klauseln.Add(new Klausel(Klauselart.Vorgabe,
                        text[anfang..tokens[ende - 1].Ende], wert));
                    j = ende;
                    continue;
                }

                // ON UPDATE uses the same expression rule as DEFAULT but stores no separate value.
                case "ON" when Folgt(text, tokens, j + 1, "UPDATE")
                            && Term(tokens, j + 2) is int e:
                    klauseln.Add(new Klausel(Klauselart.BeiAenderung,
                        text[anfang..tokens[e - 1].Ende]));
                    j = e;
                    continue;

                case "AUTO_INCREMENT":
                    klauseln.Add(new Klausel(Klauselart.AutoInkrement,
                        text[anfang..tokens[j].Ende]));
                    j += 1;
                    continue;

                case "COMMENT" when Ist(tokens, j + 1, T.Zitat):
                    wert = Zitat(text, tokens[j + 1]);
                    klauseln.Add(new Klausel(Klauselart.Kommentar,
                        text[anfang..tokens[j + 1].Ende], wert));
                    j += 2;
                    continue;

                // Weitere Klauseln, die der Designer übernimmt, ohne sie
                // auszuwerten.
                case "CHECK" when Ist(tokens, j + 1, T.Gruppe):
                case "STORAGE" when Ist(tokens, j + 1, T.Wort):
                case "SRID" when Ist(tokens, j + 1, T.Wort):
                case "COLUMN_FORMAT" when Ist(tokens, j + 1, T.Wort):
                    // All four keywords share this body: each is kept as Sonst, spanning the
                    // keyword and the single token after it.
                    klauseln.Add(new Klausel(Klauselart.Sonst,
                        text[anfang..tokens[j + 1].Ende]));
                    j += 2;
                    continue;

                case "VISIBLE":
                    klauseln.Add(new Klausel(Klauselart.Sonst,
                        text[anfang..tokens[j].Ende]));
                    j += 1;
                    continue;
            }

            return new Spaltendef(name, text[dtAnfang..dtEnde], [],
                "Der Teil " + Kurz(text, t) + " ist dem Designer unbekannt.");
        }

        // Reached only when every token has been consumed by some clause.
        return new Spaltendef(name, text[dtAnfang..dtEnde], klauseln, null);
    }

    /// <summary>
    /// Das Ende eines Ausdrucks: ein Zitat, eine Gruppe oder ein Wort, dem
    /// unmittelbar ein Zitat oder eine Gruppe folgen darf, etwa bei einem
    /// Aufruf wie <c>NOW()</c>.
    /// </summary>
    /// <returns>Die Stelle nach dem Ausdruck oder <c>null</c>.</returns>
    private static int? Term(List<Token> tokens, int j)
    {
        // Callers use the returned index minus one as the expression's last token; a name, a
        // conditional marker or the end of the list yields null.
        if (j >= tokens.Count) return null;
        Token t = tokens[j];
        switch (t.Art)
        {
            case T.Zitat:
            case T.Gruppe:
                return j + 1;
            case T.Wort:
            {
                // A word takes its follower only when the two touch, as in NOW(); NOW () ends
                // after the word and leaves the group to be rejected as the next clause.
                bool mehr = j + 1 < tokens.Count && tokens[j + 1].Anfang == t.Ende
                    && tokens[j + 1].Art is T.Zitat or T.Gruppe;
                return mehr ? j + 2 : j + 1;
            }
            default: return null;
        }
    }

    #endregion

    #region Hilfen

    /// <summary>
    /// Bounds-safe, so lookahead past the end of the list is simply false.
    /// </summary>
    private static bool Ist(List<Token> tokens, int i, T art)
        => i < tokens.Count && tokens[i].Art == art;

    private static bool Folgt(string text, List<Token> tokens, int i, string wort)
        => Ist(tokens, i, T.Wort) && Wort(text, tokens[i]) == wort;

    /// <summary>
    /// Uppercased with the invariant culture, so comparisons do not depend on the current locale.
    /// </summary>
    private static string Wort(string text, Token t)
        => text[t.Anfang..t.Ende].ToUpperInvariant();

    private static string Kurz(string text, Token t)
    {
        string s = text[t.Anfang..t.Ende];
        // Longer parts are cut to 32 characters plus an ellipsis to keep reasons short.
        return "„" + MyText.Entschaerfe(s.Length <= 32 ? s : s[..32] + "…") + "“";
    }

    /// <summary>
    /// Strips the outer backticks and turns doubled backticks back into one; Schliesse guarantees
    /// that the span is closed.
    /// </summary>
    private static string Name(string text, Token t)
        => text[(t.Anfang + 1)..(t.Ende - 1)].Replace("``", "`", StringComparison.Ordinal);

    /// <summary>
    /// Only doubled quotes are collapsed; backslash escapes never reach this point because Zerlege
    /// aborts on any backslash.
    /// </summary>
    private static string Zitat(string text, Token t)
        => text[(t.Anfang + 1)..(t.Ende - 1)].Replace("''", "'", StringComparison.Ordinal);

    #endregion

    /// <summary>
    /// Sucht die Spalten in der ausgegebenen Anweisung. Sie stehen ab der
    /// zweiten Zeile, jede eingerückt und mit einem Namen in Rückstrichen.
    /// </summary>
    internal static List<Spaltendef> SpaltenAus(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var liste = new List<Spaltendef>();
        // Splitting on '\n' and trimming '\r' per line handles both line-ending styles.
        string[] zeilen = text.Split('\n');
        // Starts at the second line, skipping the CREATE TABLE header line.
        for (int n = 1; n < zeilen.Length; n++)
        {
            string z = zeilen[n].TrimEnd('\r');
            // The first line not starting with two spaces and a backtick, such as a key line or
            // the closing line, ends the column list.
            if (!z.StartsWith("  `", StringComparison.Ordinal)) break;
            Spaltendef? spalte = Lies(z);
            // Lies returns null only when no name token could be read, which also ends the list.
            if (spalte == null) break;
            liste.Add(spalte);
        }
        return liste;
    }
}
