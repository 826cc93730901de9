using System.Globalization;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Prüft den Aufbau der in ein Skript übernommenen Anweisungen.
/// </summary>
internal static class Skriptpruefung
{
    private enum Art : byte
    {
        Wort,
        Zitat,
        Name,
        Variable,
        Zeichen,
        Strichpunkt
    }

    /// <summary>
    /// Anfang and Laenge point into the full text being checked, also for tokens read inside a
    /// conditional comment.
    /// </summary>
    private readonly record struct Token(Art Art, int Anfang, int Laenge);

    /// <summary>
    /// Eine Lesart des Textes: ob der Rückstrich in einfachen bzw. doppelten Zitaten maskiert
    /// und ob der Inhalt bedingter Kommentare ausgelassen wird.
    /// </summary>
    private readonly record struct Lesart(bool FluchtEinfach, bool FluchtDoppelt, bool OhneBedingte = false);

    /// <summary>
    /// These three readings are used when the text holds a backslash: both quote kinds escaped,
    /// neither escaped, and only single quotes escaped. A text passes only if every reading gives
    /// the same single-statement result, so a backslash cannot move the end of a quote unnoticed.
    /// </summary>
    private static readonly Lesart[] Rueckstrichlesarten =
    [
        new(true, true, false),
        new(false, false, false),
        new(true, false, false)
    ];

    private static readonly Lesart[] Vorgabe = [new(true, true, false)];

    private static readonly string[] Trennvorschlaege = ["$$", "//", ";;", "$$$"];

    /// <summary>
    /// Die Wörter, die im Zeitplan eines Ereignisses vor DO stehen dürfen; jedes übrige Wort
    /// verweist auf einen Namen und wird abgewiesen.
    /// </summary>
    private static readonly string[] Zeitplanwoerter =
    [
        "ON", "SCHEDULE", "AT", "EVERY", "STARTS", "ENDS", "COMPLETION", "NOT", "PRESERVE",
        "ENABLE", "DISABLE", "SLAVE", "REPLICA", "COMMENT", "INTERVAL", "CURRENT_TIMESTAMP",
        "YEAR", "QUARTER", "MONTH", "WEEK", "DAY", "HOUR", "MINUTE", "SECOND", "MICROSECOND",
        "YEAR_MONTH", "DAY_HOUR", "DAY_MINUTE", "DAY_SECOND", "HOUR_MINUTE", "HOUR_SECOND",
        "MINUTE_SECOND", "DAY_MICROSECOND", "HOUR_MICROSECOND", "MINUTE_MICROSECOND",
        "SECOND_MICROSECOND"
    ];
    /// <summary>
    /// The list is built from PRESERVE, ENABLE, DISABLE, SLAVE, REPLICA plus every schedule word
    /// from index 15 on, which is CURRENT_TIMESTAMP and the interval units. Reordering
    /// Zeitplanwoerter therefore changes which words may stand directly before DO.
    /// </summary>
    private static readonly string[] VorDo = ["PRESERVE", "ENABLE", "DISABLE", "SLAVE", "REPLICA", .. Zeitplanwoerter[15..]];

    /// <summary>
    /// Prüft, ob <paramref name="text"/> in jeder Lesart genau eine Anweisung ist: nach einem
    /// Strichpunkt folgen höchstens weitere Strichpunkte.
    /// </summary>
    internal static string Sicher(string text, string was)
    {
        ArgumentNullException.ThrowIfNull(text);
        List<Token> tokens = new(64);
        foreach (Lesart lesart in Lesarten(text))
        {
            // Zerlege clears the list first, so each reading starts with empty tokens.
            Zerlege(text, lesart, tokens, was);
            bool nachStrichpunkt = false;
            foreach (Token t in tokens)
            {
                if (t.Art == Art.Strichpunkt)
                {
                    nachStrichpunkt = true;
                }
                else if (nachStrichpunkt)
                {
                    // A token after a semicolon means a second statement. Only further semicolons
                    // may follow.
                    throw Unsicher(was);
                }
            }
        }
        return text;
    }

    /// <summary>
    /// Prüft eine Anweisung vollständig: sie ist sicher genau eine Anweisung und endet in keiner
    /// Lesart in einem Zeilenkommentar, der ein angehängtes Trennzeichen verschlucken würde.
    /// </summary>
    /// <returns>Die Anweisung ohne abschliessenden Strichpunkt.</returns>
    internal static string Anweisung(string text, string was)
    {
        ArgumentNullException.ThrowIfNull(text);
        string so = OhneEnde(text);
        // The check runs on the trimmed text, so the semicolons removed above cannot count as a
        // statement end.
        Sicher(so, was);
        foreach (Lesart lesart in Lesarten(so))
        {
            if (Zerlege(so, lesart, [], was))
            {
                throw Unsicher(was);
            }
        }
        return so;
    }

    /// <summary>
    /// Prüft den Quelltext einer Routine, eines Triggers oder eines Ereignisses vollständig:
    /// kein Wort mit Dollarzeichen am Rand und keine andere Sprache als SQL, ein Kopf nach der
    /// Programmart und danach ein Körper, der genau eine Anweisung ist.
    /// </summary>
    /// <returns>Das Programm ohne abschliessenden Strichpunkt.</returns>
    internal static string SicherProgramm(string text, Programmart art, string was)
    {
        ArgumentNullException.ThrowIfNull(text);
        string so = OhneEnde(text);
        List<Token> kopf = new(256);
        foreach (Lesart lesart in Lesarten(so))
        {
            Zerlege(so, lesart, kopf, was);
            if (DollarOderSprache(so, kopf))
            {
                throw Unsicher(was);
            }
            // The index returned is the first body token. -1 from any header check, or an index
            // past the last token, means there is no body, and both are rejected below.
            int körper = art == Programmart.Routine ? KopfRoutine(so, kopf)
                : art == Programmart.Trigger ? KopfTrigger(so, kopf) : KopfEreignis(so, kopf);
            // The body must be exactly one statement: semicolons only inside open blocks, and
            // every block closed at the end.
            if (körper < 0 || körper >= kopf.Count || !KoerperIstEineAnweisung(so, kopf, körper))
            {
                throw Unsicher(was);
            }
        }
        return so;
    }

    /// <summary>
    /// Wählt das Trennzeichen des Skriptblocks, das <paramref name="text"/> nicht enthält.
    /// </summary>
    internal static string Trennzeichen(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        foreach (string vorschlag in Trennvorschlaege)
        {
            // The first candidate that does not occur in the text is chosen. "$$" comes first.
            if (!text.Contains(vorschlag, StringComparison.Ordinal))
            {
                return vorschlag;
            }
        }
        // A text is finite, so some "$$n" is absent from it and the loop ends. Ordinal comparison
        // keeps the result independent of culture.
        for (int zähler = 1; ; zähler++)
        {
            string vorschlag = "$$" + zähler.ToString(CultureInfo.InvariantCulture);
            if (!text.Contains(vorschlag, StringComparison.Ordinal))
            {
                return vorschlag;
            }
        }
    }

    private static List<Lesart> Lesarten(string text)
    {
        // Without a backslash the escape flags cannot change any quote end, so one reading is
        // enough.
        Lesart[] lesarten = text.Contains('\\', StringComparison.Ordinal) ? Rueckstrichlesarten : Vorgabe;
        // Enthält der Text bedingte Kommentare, wird jede Lesart auch ohne deren Inhalt geprüft.
        bool bedingt = text.Contains("/*!", StringComparison.Ordinal)
            || text.Contains("/*M!", StringComparison.Ordinal);
        // With conditional comments present, every reading is checked twice: once with their
        // content counted and once with it left out.
        List<Lesart> ergebnis = new(lesarten.Length * 2);
        foreach (Lesart l in lesarten)
        {
            ergebnis.Add(l);
            if (bedingt)
            {
                ergebnis.Add(l with { OhneBedingte = true });
            }
        }
        return ergebnis;
    }

    /// <summary>
    /// Prüft, ob ein Wort mit einem Dollarzeichen beginnt oder endet oder ob nach LANGUAGE
    /// eine andere Sprache als SQL steht.
    /// </summary>
    private static bool DollarOderSprache(string text, List<Token> tokens)
    {
        for (int i = 0; i < tokens.Count; i++)
        {
            Token t = tokens[i];
            if (t.Art == Art.Wort
                && (text[t.Anfang] == '$' || text[t.Anfang + t.Laenge - 1] == '$'
                    || IstWort(text, tokens, i, "LANGUAGE") && !IstWort(text, tokens, i + 1, "SQL")))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Entfernt die abschliessenden Leerraumzeichen und jeden abschliessenden Strichpunkt.
    /// </summary>
    private static string OhneEnde(string text)
    {
        ReadOnlySpan<char> span = text.AsSpan().TrimEnd();
        // Repeated end semicolons with whitespace between them are all removed. For example "x ;
        // ;\n" becomes "x".
        while (span.Length > 0 && span[^1] == ';')
        {
            span = span[..^1].TrimEnd();
        }
        return span.ToString();
    }

    private static InvalidOperationException Unsicher(string was) => new(
        was + " des Servers lässt sich nicht sicher in ein Skript übernehmen: sie ist nicht sicher genau eine Anweisung (ein Strichpunkt oder Kommentar ausserhalb von Namen und Zeichenketten, ein offenes Zitat, ein Rückstrich ausserhalb von Zitaten oder ein unklarer Aufbau). Das Skript wird darum nicht erzeugt.");

    /// <summary>
    /// Buchstaben, Ziffern, Dollarzeichen, Tiefstrich und jedes Zeichen ab 128 ausser den
    /// Zeilentrennern U+0085, U+2028 und U+2029.
    /// </summary>
    private static bool IstWortzeichen(char c) =>
        char.IsAsciiLetterOrDigit(c) || c == '$' || c == '_' || c >= 128
            && c is not ('\u0085' or '\u2028' or '\u2029');

    /// <summary>
    /// Leerraum zwischen Token: Tabulator, Zeilenvorschub, vertikaler Tabulator, Seitenvorschub,
    /// Wagenrücklauf und Leerzeichen.
    /// </summary>
    private static bool IstLeerraum(char c) => c is '\t' or '\n' or '\v' or '\f' or '\r' or ' ';

    /// <summary>
    /// Zerlegt den Text in der gegebenen Lesart in Token. Ein unklarer Aufbau wird mit einer
    /// Ausnahme abgewiesen.
    /// </summary>
    /// <returns><c>true</c>, wenn der Text in einem Zeilenkommentar endet.</returns>
    private static bool Zerlege(string text, Lesart lesart, List<Token> tokens, string was)
    {
        tokens.Clear();
        PruefeDelimiterZeilen(text, was);
        return Zerlege(text, 0, text.Length, lesart, tokens, was, false);
    }

    /// <summary>
    /// Weist den Text ab, wenn eine Zeile nach Leerzeichen oder Tabulatoren mit dem Clientbefehl
    /// DELIMITER beginnt, gleich ob innerhalb von Zitaten oder Kommentaren.
    /// </summary>
    private static void PruefeDelimiterZeilen(string text, string was)
    {
        int zeile = 0;
        // "<=" also checks the empty position after a trailing newline. That position can never
        // match, so the loop ends there through the break.
        while (zeile <= text.Length)
        {
            int pos = zeile;
            // Der Client erkennt den Befehl am Zeilenanfang nach Leerzeichen und Tabulatoren.
            while (pos < text.Length && text[pos] is ' ' or '\t')
            {
                pos++;
            }
            // The word must be followed by whitespace or the end of the text, so "delimiter"
            // matches but "delimiters" does not. The check runs on raw lines before tokenizing,
            // which catches it even inside quotes and comments.
            if (pos + 9 <= text.Length
                && "delimiter".AsSpan().Equals(text.AsSpan(pos, 9), StringComparison.OrdinalIgnoreCase)
                && (pos + 9 == text.Length || IstLeerraum(text[pos + 9])))
            {
                throw Unsicher(was);
            }
            int ende = text.IndexOf('\n', zeile);
            if (ende < 0)
            {
                break;
            }
            zeile = ende + 1;
        }
    }

    private static bool Zerlege(string text, int von, int bis, Lesart lesart, List<Token> tokens,
        string was, bool inVersion)
    {
        int i = von;
        bool zeilenEnde = false;
        while (i < bis)
        {
            char c = text[i];
            // The flag is reset for every token, so it ends up true only when a line comment
            // reaches the very end of the range.
            zeilenEnde = false;
            if (c is ' ' or '\f' or '\n' or '\r' or '\t' or '\v')
            {
                i++;
            }
            else if (c == '#' || (c == '-' && i + 1 < bis && text[i + 1] == '-'
                && (i + 2 >= bis || IstLeerraum(text[i + 2]) || char.IsControl(text[i + 2]))))
            {
                // Ein Zeilenkommentar in einem bedingten Kommentar oder ein "--" am Textende ist unklar.
                if (inVersion || (c == '-' && i + 2 >= bis))
                {
                    throw Unsicher(was);
                }
                i = Zeilenkommentar(text, i, bis, was);
                zeilenEnde = i >= bis;
            }
            else if (c == '/' && i + 1 < bis && text[i + 1] == '*')
            {
                // Ein Blockkommentar innerhalb eines bedingten Kommentars ist unklar.
                if (inVersion)
                {
                    throw Unsicher(was);
                }
                i = Blockkommentar(text, i, lesart, tokens, was);
            }
            else if (c == '"' || c == '\'')
            {
                // Zitatende returns the index after the closing quote. A doubled quote stays
                // inside, so 'it''s' is one token.
                int ende = Zitatende(text, i, bis, c, c == '\'' ? lesart.FluchtEinfach : lesart.FluchtDoppelt)
                    ?? throw Unsicher(was);
                tokens.Add(new Token(Art.Zitat, i, ende - i));
                i = ende;
            }
            else if (c == '`')
            {
                int ende = Zitatende(text, i, bis, '`', false) ?? throw Unsicher(was);
                tokens.Add(new Token(Art.Name, i, ende - i));
                i = ende;
            }
            else if (c == '@')
            {
                i = Variable(text, i, bis, lesart, tokens, was);
            }
            else if (IstWortzeichen(c))
            {
                int anfang = i;
                while (i < bis && IstWortzeichen(text[i]))
                {
                    i++;
                }
                // b'...' und x'...'
                if (i - anfang == 1 && i < bis && text[i] == '\''
                    && text[anfang] is 'B' or 'X' or 'b' or 'x')
                {
                    int ende = i + 1;
                    while (ende < bis && char.IsAsciiHexDigit(text[ende]))
                    {
                        ende++;
                    }
                    if (ende >= bis || text[ende] != '\'')
                    {
                        throw Unsicher(was);
                    }
                    tokens.Add(new Token(Art.Zitat, anfang, ende + 1 - anfang));
                    i = ende + 1;
                    continue;
                }
                tokens.Add(new Token(Art.Wort, anfang, i - anfang));
            }
            else if (c == ';')
            {
                tokens.Add(new Token(Art.Strichpunkt, i, 1));
                i++;
            }
            // Ein Rückstrich, ein Steuerzeichen oder ein Zeilentrenner ausserhalb von Kommentaren,
            // Zitaten und Namen macht das Ende der Anweisung unklar.
            else if (c == '\\' || char.IsControl(c) || c is '\u0085' or '\u2028' or '\u2029')
            {
                throw Unsicher(was);
            }
            else if (c == ':' && i + 1 < bis && text[i + 1] == '=')
            {
                tokens.Add(new Token(Art.Zeichen, i, 2));
                i += 2;
            }
            else
            {
                tokens.Add(new Token(Art.Zeichen, i, 1));
                i++;
            }
        }
        return zeilenEnde;
    }

    /// <summary>
    /// Liest einen Zeilenkommentar bis vor das Zeilenende (LF oder CRLF). Ein Steuerzeichen ausser
    /// dem Tabulator, ein Rückstrich oder ein Zeilentrenner im Kommentar macht das Ende der
    /// Anweisung unklar.
    /// </summary>
    private static int Zeilenkommentar(string text, int i, int bis, string was)
    {
        int pos = i;
        while (pos < bis && text[pos] != '\n')
        {
            char c = text[pos];
            if (c == '\r' && pos + 1 < bis && text[pos + 1] == '\n')
            {
                pos++;
                break;
            }
            // A carriage return followed by a line feed ends the comment. Any other control
            // character except tab, or a backslash or line separator, is rejected.
            if (c != '\t' && char.IsControl(c) || c is '\\' or '\u0085' or '\u2028' or '\u2029')
            {
                throw Unsicher(was);
            }
            pos++;
        }
        return pos;
    }

    /// <summary>
    /// Liest einen Blockkommentar. Ein bedingter Kommentar (/*! oder /*M!) wird samt Versionsnummer
    /// gelesen; seine Token zählen nur, wenn <paramref name="lesart"/> bedingte Kommentare nicht
    /// auslässt.
    /// </summary>
    private static int Blockkommentar(string text, int i, Lesart lesart, List<Token> tokens, string was)
    {
        int ende = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
        if (ende < 0)
        {
            throw Unsicher(was);
        }
        // Ein Rückstrich in einem Blockkommentar wird nicht hingenommen.
        if (text.AsSpan(i, ende - i).Contains('\\'))
        {
            throw Unsicher(was);
        }
        int pos = i + 2;
        if (pos < ende && text[pos] == '!')
        {
            pos++;
        }
        else if (pos + 1 < ende && text[pos] == 'M' && text[pos + 1] == '!')
        {
            pos += 2;
        }
        else
        {
            return ende + 2;
        }
        // Eine Versionsnummer hat fünf oder sechs Ziffern und ist vom Inhalt durch Leerraum getrennt.
        int stellen = 0;
        while (pos < ende && char.IsAsciiDigit(text[pos]))
        {
            pos++;
            stellen++;
        }
        if (stellen is not (0 or 5 or 6) || stellen > 0 && pos < ende && !IstLeerraum(text[pos]))
        {
            throw Unsicher(was);
        }
        List<Token> innen = new();
        // The content is tokenized with inVersion set, which rejects nested comments. Its tokens
        // are always checked, even when this reading leaves them out of the result.
        Zerlege(text, pos, ende, lesart, innen, was, true);
        if (!lesart.OhneBedingte)
        {
            tokens.AddRange(innen);
        }
        return ende + 2;
    }

    /// <summary>
    /// Liest eine Benutzer- oder Systemvariable (@name, @@name, auch mit zitiertem Namen).
    /// </summary>
    private static int Variable(string text, int i, int bis, Lesart lesart, List<Token> tokens,
        string was)
    {
        int pos = i + 1;
        if (pos < bis && text[pos] == '@')
        {
            pos++;
        }
        // A quoted variable name uses the same escape rules as its quote kind. A backquoted one
        // never uses them.
        if (pos < bis && text[pos] is '"' or '\'' or '`')
        {
            char z = text[pos];
            int ende = Zitatende(text, pos, bis, z,
                z == '\'' ? lesart.FluchtEinfach : z == '"' && lesart.FluchtDoppelt) ?? throw Unsicher(was);
            pos = ende;
        }
        else
        {
            while (pos < bis && (IstWortzeichen(text[pos]) || text[pos] == '.'))
            {
                pos++;
            }
        }
        // A lone "@" with no name after it becomes a plain character token and not a variable.
        tokens.Add(new Token(pos == i + 1 ? Art.Zeichen : Art.Variable, i, pos - i));
        return pos;
    }

    /// <summary>
    /// Sucht das Ende eines Zitats. Ein verdoppeltes Zitatzeichen steht für sich selbst; ist
    /// <paramref name="flucht"/> gesetzt, maskiert ein Rückstrich das folgende Zeichen.
    /// Bleibt das Zitat offen, ist das Ergebnis <c>null</c>.
    /// </summary>
    private static int? Zitatende(string text, int anfang, int bis, char zeichen, bool flucht)
    {
        int i = anfang + 1;
        while (i < bis)
        {
            if (flucht && text[i] == '\\')
            {
                // An escaped character is skipped whole, so an escaped quote does not close the
                // quote. A backslash as the last character steps past bis and leaves the quote
                // open, giving null.
                i += 2;
                continue;
            }
            if (text[i] == zeichen)
            {
                if (i + 1 < bis && text[i + 1] == zeichen)
                {
                    i += 2;
                }
                else
                {
                    return i + 1;
                }
                continue;
            }
            i++;
        }
        return null;
    }

    private static bool IstWort(string text, List<Token> tokens, int i, string wort) =>
        i >= 0 && i < tokens.Count && tokens[i].Art == Art.Wort
        && text.AsSpan(tokens[i].Anfang, tokens[i].Laenge).Equals(wort, StringComparison.OrdinalIgnoreCase);

    private static bool IstZeichen(string text, List<Token> tokens, int i, char zeichen) =>
        i < tokens.Count && tokens[i].Art == Art.Zeichen && tokens[i].Laenge == 1
        && text[tokens[i].Anfang] == zeichen;

    private static bool IstNamensteil(List<Token> tokens, int i) =>
        i < tokens.Count && tokens[i].Art is Art.Wort or Art.Name;

    /// <summary>
    /// Prüft den gemeinsamen Anfang CREATE [OR REPLACE] [DEFINER = ...] und gibt die Stelle danach
    /// zurück, sonst -1.
    /// </summary>
    private static int Anfang(string text, List<Token> tokens)
    {
        if (!IstWort(text, tokens, 0, "CREATE"))
        {
            return -1;
        }
        int i = 1;
        if (IstWort(text, tokens, i, "OR"))
        {
            if (!IstWort(text, tokens, i + 1, "REPLACE"))
            {
                return -1;
            }
            i += 2;
        }
        if (IstWort(text, tokens, i, "DEFINER"))
        {
            if (!IstZeichen(text, tokens, i + 1, '='))
            {
                return -1;
            }
            i += 2;
            // CURRENT_USER may have an empty pair of parentheses and nothing inside them.
            if (IstWort(text, tokens, i, "CURRENT_USER"))
            {
                i++;
                if (IstZeichen(text, tokens, i, '('))
                {
                    if (!IstZeichen(text, tokens, i + 1, ')'))
                    {
                        return -1;
                    }
                    i += 2;
                }
            }
            else if (i < tokens.Count && tokens[i].Art is Art.Wort or Art.Zitat or Art.Name)
            {
                i++;
                // Der Host folgt als @Host, eine Systemvariable (@@) gehört nicht dazu.
                if (i < tokens.Count && tokens[i].Art == Art.Variable && text[tokens[i].Anfang + 1] != '@')
                {
                    i++;
                }
            }
            else
            {
                return -1;
            }
        }
        return i;
    }

    /// <summary>
    /// Liest einen Namen [IF NOT EXISTS] Name[.Name] und gibt die Stelle danach zurück, sonst -1.
    /// </summary>
    private static int Name(string text, List<Token> tokens, int i)
    {
        if (IstWort(text, tokens, i, "IF"))
        {
            if (!IstWort(text, tokens, i + 1, "NOT") || !IstWort(text, tokens, i + 2, "EXISTS"))
            {
                return -1;
            }
            i += 3;
        }
        if (!IstNamensteil(tokens, i))
        {
            return -1;
        }
        i++;
        // At most two parts are allowed, as in schema.name. A dot with no part after it is
        // rejected.
        if (IstZeichen(text, tokens, i, '.'))
        {
            if (!IstNamensteil(tokens, i + 1))
            {
                return -1;
            }
            i += 2;
        }
        return i;
    }

    private static bool EinesVon(string text, Token t, string[] woerter)
    {
        ReadOnlySpan<char> span = text.AsSpan(t.Anfang, t.Laenge);
        foreach (string w in woerter)
        {
            if (span.Equals(w, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Prüft, ob der Körper ab dem Token <paramref name="anfang"/> genau eine Anweisung ist: ein
    /// Strichpunkt steht nur innerhalb eines Blocks (BEGIN, IF, CASE, LOOP, WHILE, REPEAT), und am
    /// Ende sind alle Blöcke geschlossen. Marken vor einem Doppelpunkt werden übersprungen, ausser
    /// hinter einem Punkt.
    /// </summary>
    private static bool KoerperIstEineAnweisung(string text, List<Token> tokens, int anfang)
    {
        List<char> blöcke = new(16);
        bool anweisungsanfang = true;
        for (int i = anfang; i < tokens.Count; i++)
        {
            Token t = tokens[i];
            if (t.Art == Art.Strichpunkt)
            {
                if (blöcke.Count == 0)
                {
                    return false;
                }
                anweisungsanfang = true;
                continue;
            }
            // nachPunkt needs two tokens before i, hence the bound "anfang + 1". A number before
            // the dot, as in "1.", does not count as a name.
            bool nachPunkt = i > anfang + 1 && IstZeichen(text, tokens, i - 1, '.')
                && IstNameVorPunkt(text, tokens[i - 2]);
            // A label such as "l1:" at a statement start is skipped together with its colon. After
            // "name." the word is a qualified name part and not a label.
            if (anweisungsanfang && IstNamensteil(tokens, i) && IstZeichen(text, tokens, i + 1, ':') && !nachPunkt)
            {
                i++;
            }
            else if (t.Art != Art.Wort || nachPunkt)
            {
                anweisungsanfang = false;
            }
            else
            {
                ReadOnlySpan<char> wort = text.AsSpan(t.Anfang, t.Laenge);
                if ("END".AsSpan().Equals(wort, StringComparison.OrdinalIgnoreCase))
                {
                    // An END with no open block means a statement ended outside any block, so the
                    // body is rejected.
                    if (blöcke.Count == 0)
                    {
                        return false;
                    }
                    blöcke.RemoveAt(blöcke.Count - 1);
                    // The repeated keyword after END, as in END IF, is consumed so it does not
                    // reopen a block.
                    if (IstWort(text, tokens, i + 1, "IF") || IstWort(text, tokens, i + 1, "LOOP")
                        || IstWort(text, tokens, i + 1, "WHILE") || IstWort(text, tokens, i + 1, "REPEAT")
                        || IstWort(text, tokens, i + 1, "CASE") || IstWort(text, tokens, i + 1, "FOR"))
                    {
                        i++;
                    }
                    anweisungsanfang = false;
                }
                else if ("CASE".AsSpan().Equals(wort, StringComparison.OrdinalIgnoreCase))
                {
                    // CASE at a statement start opens a statement whose THEN and ELSE begin
                    // statements. Anywhere else it is an expression, and its branches take no
                    // semicolons.
                    blöcke.Add(anweisungsanfang ? 'S' : 'A');
                    anweisungsanfang = false;
                }
                else if (anweisungsanfang && "BEGIN".AsSpan().Equals(wort, StringComparison.OrdinalIgnoreCase))
                {
                    blöcke.Add('B');
                    // BEGIN NOT ATOMIC is treated like BEGIN, with the two extra words skipped.
                    if (IstWort(text, tokens, i + 1, "NOT") && IstWort(text, tokens, i + 2, "ATOMIC"))
                    {
                        i += 2;
                    }
                }
                else if (anweisungsanfang && ("IF".AsSpan().Equals(wort, StringComparison.OrdinalIgnoreCase)
                    || "WHILE".AsSpan().Equals(wort, StringComparison.OrdinalIgnoreCase)))
                {
                    blöcke.Add(wort[0] is 'I' or 'i' ? 'I' : 'W');
                    anweisungsanfang = false;
                }
                else if (anweisungsanfang && ("LOOP".AsSpan().Equals(wort, StringComparison.OrdinalIgnoreCase)
                    || "REPEAT".AsSpan().Equals(wort, StringComparison.OrdinalIgnoreCase)))
                {
                    blöcke.Add(wort[0] is 'L' or 'l' ? 'L' : 'R');
                }
                else if ("THEN".AsSpan().Equals(wort, StringComparison.OrdinalIgnoreCase)
                    || "ELSE".AsSpan().Equals(wort, StringComparison.OrdinalIgnoreCase))
                {
                    // THEN and ELSE begin a statement only inside IF or a CASE statement. Inside a
                    // CASE expression the following word stays part of the expression.
                    anweisungsanfang = blöcke.Count > 0 && blöcke[^1] is 'I' or 'S';
                }
                else if ("DO".AsSpan().Equals(wort, StringComparison.OrdinalIgnoreCase))
                {
                    // DO begins the loop body only for a WHILE still waiting for it. The mark
                    // changes to w so that a second DO in the same loop does not count.
                    anweisungsanfang = blöcke.Count > 0 && blöcke[^1] == 'W';
                    if (anweisungsanfang)
                    {
                        blöcke[^1] = 'w';
                    }
                }
                else if (anweisungsanfang && "DECLARE".AsSpan().Equals(wort, StringComparison.OrdinalIgnoreCase)
                    && Handler(text, tokens, i) is { } handlerende && handlerende > 0)
                {
                    // Nach dem Kopf eines Handlers beginnt dessen Anweisung.
                    i = handlerende - 1;
                    anweisungsanfang = true;
                }
                else
                {
                    anweisungsanfang = false;
                }
            }
        }
        return blöcke.Count == 0;
    }

    /// <summary>
    /// Prüft, ob das Token vor einem Punkt ein Name und keine Zahl ist; das Wort hinter dem Punkt
    /// ist dann ein Namensteil und keine Marke.
    /// </summary>
    private static bool IstNameVorPunkt(string text, Token t) =>
        t.Art == Art.Name || t.Art == Art.Wort && !char.IsAsciiDigit(text[t.Anfang]);

    /// <summary>
    /// Prüft, ob ab DECLARE der Kopf eines Handlers (CONTINUE|EXIT|UNDO HANDLER FOR Bedingungen)
    /// steht, und gibt die Stelle nach den Bedingungen zurück, sonst -1.
    /// </summary>
    private static int Handler(string text, List<Token> tokens, int i)
    {
        if ((!IstWort(text, tokens, i + 1, "CONTINUE") && !IstWort(text, tokens, i + 1, "EXIT")
            && !IstWort(text, tokens, i + 1, "UNDO")) || !IstWort(text, tokens, i + 2, "HANDLER")
            || !IstWort(text, tokens, i + 3, "FOR"))
        {
            return -1;
        }
        i += 4;
        while (true)
        {
            if (IstWort(text, tokens, i, "NOT") && IstWort(text, tokens, i + 1, "FOUND"))
            {
                i += 2;
            }
            else if (IstWort(text, tokens, i, "SQLSTATE"))
            {
                i += IstWort(text, tokens, i + 1, "VALUE") ? 2 : 1;
                // SQLSTATE [VALUE] must be followed by a quoted value, or the handler header is
                // rejected.
                if (i >= tokens.Count || tokens[i].Art != Art.Zitat)
                {
                    return -1;
                }
                i++;
            }
            else if (IstNamensteil(tokens, i))
            {
                i++;
            }
            else
            {
                return -1;
            }
            if (!IstZeichen(text, tokens, i, ','))
            {
                return i;
            }
            i++;
        }
    }

    /// <summary>
    /// Prüft den Kopf einer Routine (Funktion, Prozedur oder Aggregatfunktion):
    /// CREATE [OR REPLACE] [DEFINER = ...] [AGGREGATE] FUNCTION|PROCEDURE Name ( ... )
    /// [RETURNS Typ] und danach nur Merkmale. Gibt die Stelle des Körpers zurück, sonst -1.
    /// </summary>
    private static int KopfRoutine(string text, List<Token> tokens)
    {
        int i = Anfang(text, tokens);
        if (i < 0)
        {
            return -1;
        }
        if (IstWort(text, tokens, i, "AGGREGATE"))
        {
            i++;
        }
        if (!IstWort(text, tokens, i, "FUNCTION") && !IstWort(text, tokens, i, "PROCEDURE"))
        {
            return -1;
        }
        bool funktion = IstWort(text, tokens, i, "FUNCTION");
        i = Name(text, tokens, i + 1);
        if (i < 0 || !IstZeichen(text, tokens, i, '('))
        {
            return -1;
        }
        i = Klammerende(text, tokens, i);
        if (i < 0)
        {
            return -1;
        }
        if (funktion)
        {
            // A function must have RETURNS with a type. A procedure goes straight to its
            // characteristics.
            if (!IstWort(text, tokens, i, "RETURNS"))
            {
                return -1;
            }
            i = Typ(text, tokens, i + 1);
            if (i < 0)
            {
                return -1;
            }
        }
        return Merkmale(text, tokens, i);
    }

    /// <summary>
    /// Nimmt die runden Klammern (Parameterliste, Typattribute, Aufzählungsglieder)
    /// einschließlich ihrer Inhalte ab.
    /// </summary>
    private static int Klammerende(string text, List<Token> tokens, int i)
    {
        int offen = 0;
        // i must point at the opening "(". The result is the index after the matching ")". A
        // semicolon inside, or a missing ")", gives -1.
        for (; i < tokens.Count; i++)
        {
            if (IstZeichen(text, tokens, i, '('))
            {
                offen++;
            }
            else if (IstZeichen(text, tokens, i, ')') && --offen == 0)
            {
                return i + 1;
            }
            else if (tokens[i].Art == Art.Strichpunkt)
            {
                return -1;
            }
        }
        return -1;
    }

    /// <summary>
    /// Nimmt einen Spaltentyp einschließlich seiner Namen, Längen- und Attributteile ab.
    /// </summary>
    private static int Typ(string text, List<Token> tokens, int i)
    {
        if (i >= tokens.Count || tokens[i].Art != Art.Wort)
        {
            return -1;
        }
        int a = i;
        i++;
        // These two-word type names are taken as one name before any length in parentheses.
        if (IstWort(text, tokens, a, "DOUBLE") && IstWort(text, tokens, i, "PRECISION")
            || IstWort(text, tokens, a, "CHARACTER") && IstWort(text, tokens, i, "VARYING")
            || IstWort(text, tokens, a, "CHAR") && IstWort(text, tokens, i, "VARYING")
            || IstWort(text, tokens, a, "LONG") && (IstWort(text, tokens, i, "VARCHAR") || IstWort(text, tokens, i, "VARBINARY")))
        {
            i++;
        }
        else if (IstWort(text, tokens, a, "NATIONAL"))
        {
            if (IstWort(text, tokens, i, "CHAR") || IstWort(text, tokens, i, "VARCHAR")
                || IstWort(text, tokens, i, "CHARACTER"))
            {
                i++;
                if (IstWort(text, tokens, i, "VARYING"))
                {
                    i++;
                }
            }
        }
        if (IstZeichen(text, tokens, i, '('))
        {
            i = Klammerende(text, tokens, i);
            if (i < 0)
            {
                return -1;
            }
        }
        while (true)
        {
            if (IstWort(text, tokens, i, "UNSIGNED") || IstWort(text, tokens, i, "SIGNED")
                || IstWort(text, tokens, i, "ZEROFILL") || IstWort(text, tokens, i, "BINARY")
                || IstWort(text, tokens, i, "ASCII") || IstWort(text, tokens, i, "UNICODE")
                || IstWort(text, tokens, i, "BYTE"))
            {
                i++;
            }
            else if ((IstWort(text, tokens, i, "CHARSET") || IstWort(text, tokens, i, "COLLATE"))
                && i + 1 < tokens.Count
                && tokens[i + 1].Art is Art.Wort or Art.Zitat or Art.Name)
            {
                i += 2;
            }
            else if (IstWort(text, tokens, i, "CHARACTER") && IstWort(text, tokens, i + 1, "SET")
                && i + 2 < tokens.Count
                && tokens[i + 2].Art is Art.Wort or Art.Zitat or Art.Name)
            {
                i += 3;
            }
            else
            {
                break;
            }
        }
        return i;
    }

    /// <summary>
    /// Überspringt die Merkmale einer Routine (COMMENT, LANGUAGE SQL, [NOT] DETERMINISTIC,
    /// CONTAINS SQL, NO SQL, READS SQL DATA, MODIFIES SQL DATA, SQL SECURITY DEFINER|INVOKER)
    /// und gibt die Stelle danach zurück.
    /// </summary>
    private static int Merkmale(string text, List<Token> tokens, int i)
    {
        while (true)
        {
            // The characteristics may come in any order and be repeated. Scanning stops at the
            // first word that fits none of them.
            if (IstWort(text, tokens, i, "COMMENT") && i + 1 < tokens.Count && tokens[i + 1].Art == Art.Zitat)
            {
                i += 2;
            }
            else if (IstWort(text, tokens, i, "LANGUAGE") && IstWort(text, tokens, i + 1, "SQL")
                || IstWort(text, tokens, i, "NOT") && IstWort(text, tokens, i + 1, "DETERMINISTIC")
                || IstWort(text, tokens, i, "CONTAINS") && IstWort(text, tokens, i + 1, "SQL")
                || IstWort(text, tokens, i, "NO") && IstWort(text, tokens, i + 1, "SQL"))
            {
                i += 2;
            }
            else if (IstWort(text, tokens, i, "DETERMINISTIC"))
            {
                i++;
            }
            else if ((IstWort(text, tokens, i, "READS") || IstWort(text, tokens, i, "MODIFIES"))
                && IstWort(text, tokens, i + 1, "SQL") && IstWort(text, tokens, i + 2, "DATA")
                || IstWort(text, tokens, i, "SQL") && IstWort(text, tokens, i + 1, "SECURITY")
                && (IstWort(text, tokens, i + 2, "DEFINER") || IstWort(text, tokens, i + 2, "INVOKER")))
            {
                i += 3;
            }
            else
            {
                return i;
            }
        }
    }

    /// <summary>
    /// Prüft den Kopf eines Triggers: CREATE [OR REPLACE] [DEFINER = ...] TRIGGER Name
    /// (BEFORE|AFTER) (INSERT|UPDATE|DELETE) ON Tabelle FOR EACH ROW [(FOLLOWS|PRECEDES) Name].
    /// </summary>
    private static int KopfTrigger(string text, List<Token> tokens)
    {
        int i = Anfang(text, tokens);
        if (i < 0 || !IstWort(text, tokens, i, "TRIGGER"))
        {
            return -1;
        }
        i = Name(text, tokens, i + 1);
        // The trigger timing must be followed by its event and then ON, each at a fixed offset.
        if (i < 0 || (!IstWort(text, tokens, i, "BEFORE") && !IstWort(text, tokens, i, "AFTER")
            || !IstWort(text, tokens, i + 1, "INSERT") && !IstWort(text, tokens, i + 1, "UPDATE")
            && !IstWort(text, tokens, i + 1, "DELETE") || !IstWort(text, tokens, i + 2, "ON")))
        {
            return -1;
        }
        i = Name(text, tokens, i + 3);
        if (i < 0 || !IstWort(text, tokens, i, "FOR") || !IstWort(text, tokens, i + 1, "EACH")
            || !IstWort(text, tokens, i + 2, "ROW"))
        {
            return -1;
        }
        i += 3;
        if (IstWort(text, tokens, i, "FOLLOWS") || IstWort(text, tokens, i, "PRECEDES"))
        {
            // Name may return -1 here. The caller treats that like any other failed header.
            i = Name(text, tokens, i + 1);
        }
        return i;
    }

    /// <summary>
    /// Prüft den Kopf eines Ereignisses: CREATE [OR REPLACE] [DEFINER = ...] EVENT Name
    /// ON SCHEDULE (AT Datum|Zeitpunkt) | (EVERY Zahl Einheit [STARTS Datum Zeitpunkt] [ENDS Datum Zeitpunkt])
    /// [ON COMPLETION [NOT] PRESERVE] [ENABLE|DISABLE|DISABLE ON SLAVE] [COMMENT 'x'] DO Anweisung.
    /// </summary>
    private static int KopfEreignis(string text, List<Token> tokens)
    {
        int i = Anfang(text, tokens);
        if (i < 0 || !IstWort(text, tokens, i, "EVENT"))
        {
            return -1;
        }
        i = Name(text, tokens, i + 1);
        if (i < 0 || !IstWort(text, tokens, i, "ON") || !IstWort(text, tokens, i + 1, "SCHEDULE"))
        {
            return -1;
        }
        i += 2;
        for (; i < tokens.Count; i++)
        {
            Token t = tokens[i];
            if (IstWort(text, tokens, i, "DO"))
            {
                // Das Token vor DO muss den Zeitplan abschliessen; sonst ist DO Teil eines Namens,
                // und die Prüfung scheitert.
                Token davor = tokens[i - 1];
                // The token before DO must end the schedule: a quote, ")", a number, or one of
                // VorDo. This means "DO" as part of a longer name in the schedule fails here
                // instead of ending the header early.
                if (davor.Art != Art.Zitat && !IstZeichen(text, tokens, i - 1, ')')
                    && !(davor.Art == Art.Wort && (IstZahl(text, davor) || EinesVon(text, davor, VorDo))))
                {
                    return -1;
                }
                // The body starts at the token after DO, and at least one such token is required
                // by the caller.
                return i + 1;
            }
            // Only quotes, numbers, schedule words and the characters ( ) + - . : may appear in
            // the schedule. Any other word refers to a name and fails the header.
            bool nummerierbar = t.Art == Art.Zitat
                || t.Art == Art.Wort && (IstZahl(text, t) || EinesVon(text, t, Zeitplanwoerter));
            if (!nummerierbar && t.Art == Art.Zeichen && t.Laenge == 1
                && text[t.Anfang] is '(' or ')' or '+' or '-' or '.' or ':')
            {
                nummerierbar = true;
            }
            if (!nummerierbar)
            {
                return -1;
            }
        }
        return -1;
    }

    /// <summary>
    /// A token with no characters would count as a number. Tokens are never empty, so this case
    /// does not arise.
    /// </summary>
    private static bool IstZahl(string text, Token t)
    {
        ReadOnlySpan<char> span = text.AsSpan(t.Anfang, t.Laenge);
        foreach (char c in span)
        {
            if (!char.IsAsciiDigit(c))
            {
                return false;
            }
        }
        return true;
    }
}
