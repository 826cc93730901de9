using System.Text;
using System.Text.RegularExpressions;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>
/// Die Einstellungen, die dieses Plugin je geöffneter Datenbankverbindung an- und abschalten
/// darf.
///
/// Ein Schlüssel außerhalb dieser Liste wird beim Anwenden mit einer klaren Fehlermeldung
/// abgewiesen statt stillschweigend gesetzt oder übergangen.
///
/// Den Schlüssel übergibt der Aufrufer als Namen, den Wert als Text. In der Fehlermeldung für
/// einen unbekannten Schlüssel steht dieser nur gekürzt und entschärft.
///
/// Welche Art der Wert sein darf, ist je Einstellung geprüft: eine Zeitangabe ist <c>200</c>,
/// <c>200ms</c>, <c>30s</c>, <c>1min</c>, <c>2h</c>, <c>1d</c>; Speicher sind <c>B</c>, <c>kB</c>,
/// <c>MB</c>, <c>GB</c>, <c>TB</c>; Zahlen sind Ziffern, wahlweise mit Nachkommastellen.
///
/// Der Suchpfad ist als Liste mit PostgreSqls eigener Gliederungsregel (Bezeichner durch Kommas,
/// der einzelne höchstens 63 Byte in UTF-8, in Anführungszeichen mit <c>""</c> für ein eigenes)
/// geprüft; welche Schemata er auswählt, wird hier nicht geprüft.
/// </summary>
internal static partial class Einstellungsliste
{
    /// <summary>Die größte Länge eines Werts in Zeichen.</summary>
    internal const int MaxWert = 256;

    /// <summary>
    /// Die genannten Einstellungen und ihre Art.
    /// </summary>
    private static readonly (string Name, Art Art, string[]? Auswahl)[] Liste =
    [
        ("search_path", Art.Suchpfad, null),
        ("statement_timeout", Art.Zeit, null),
        ("lock_timeout", Art.Zeit, null),
        ("idle_in_transaction_session_timeout", Art.Zeit, null),
        ("idle_session_timeout", Art.Zeit, null),
        ("work_mem", Art.Speicher, null),
        ("maintenance_work_mem", Art.Speicher, null),
        ("temp_buffers", Art.Speicher, null),
        ("effective_cache_size", Art.Speicher, null),
        ("random_page_cost", Art.Zahl, null),
        ("seq_page_cost", Art.Zahl, null),
        ("default_statistics_target", Art.Zahl, null),
        ("default_transaction_isolation", Art.Auswahl, ["serializable", "repeatable read", "read committed", "read uncommitted"]),
        ("default_transaction_read_only", Art.Wahrheit, null),
        ("client_min_messages", Art.Auswahl, ["debug5", "debug4", "debug3", "debug2", "debug1", "log", "notice", "warning", "error"]),
        ("bytea_output", Art.Auswahl, ["hex", "escape"]),
        ("synchronous_commit", Art.Auswahl, ["on", "off", "local", "remote_write", "remote_apply"]),
        ("jit", Art.Wahrheit, null),
        ("timezone", Art.Zeitzone, null),
    ];

    /// <summary>Die Namen aller Einstellungen in der Reihenfolge der Liste.</summary>
    internal static IEnumerable<string> Namen
    {
        get
        {
            // The names are yielded lazily in list order every time the sequence is enumerated.
            foreach (var eintrag in Liste)
            {
                yield return eintrag.Name;
            }
        }
    }

    /// <summary>
    /// Eine Zeitangabe ist die Ziffernfolge und nichts daneben außer der einen Einheit.
    ///
    /// Der Regelausdruck wird beim Übersetzen erzeugt, statt beim Prüfen neu gebaut zu werden.
    /// </summary>
    [GeneratedRegex("^[0-9]{1,10} ?(us|ms|s|min|h|d)?$", RegexOptions.CultureInvariant)]
    private static partial Regex ZeitMuster();

    /// <summary>
    /// Ein Speicher ist die Ziffernfolge und nur die Einheiten in 1024er-Stufen.
    ///
    /// Der Regelausdruck wird beim Übersetzen erzeugt, siehe <see cref="ZeitMuster"/>.
    /// </summary>
    [GeneratedRegex("^[0-9]{1,10} ?(B|kB|MB|GB|TB)?$", RegexOptions.CultureInvariant)]
    private static partial Regex SpeicherMuster();

    /// <summary>
    /// Eine Zahl ist eine Ziffernfolge, wahlweise mit einem Punkt und Nachkommastellen.
    ///
    /// Der Regelausdruck wird beim Übersetzen erzeugt, siehe <see cref="ZeitMuster"/>.
    /// </summary>
    [GeneratedRegex("^[0-9]{1,9}(\\.[0-9]{1,9})?$", RegexOptions.CultureInvariant)]
    private static partial Regex ZahlMuster();

    /// <summary>
    /// Ein Zeitzonenname beginnt mit einem Buchstaben und enthält danach nur Buchstaben, Ziffern,
    /// <c>_</c>, <c>+</c>, <c>-</c> und <c>/</c>; ein <c>..</c> ist damit ausgeschlossen.
    ///
    /// Der Regelausdruck wird beim Übersetzen erzeugt, siehe <see cref="ZeitMuster"/>.
    /// </summary>
    [GeneratedRegex("^[A-Za-z][A-Za-z0-9_+\\-/]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex ZoneMuster();

    /// <summary>Welche Art die Werte haben.</summary>
    private enum Art
    {
        /// <summary>Eine Zeitangabe, siehe <see cref="ZeitMuster"/>.</summary>
        Zeit,

        /// <summary>Ein Speicher, siehe <see cref="SpeicherMuster"/>.</summary>
        Speicher,

        /// <summary>Eine Zahl, siehe <see cref="ZahlMuster"/>.</summary>
        Zahl,

        /// <summary>Ein Wahrheitswert.</summary>
        Wahrheit,

        /// <summary>Einer der genannten Bezeichner.</summary>
        Auswahl,

        /// <summary>Ein Zeitzonenname, siehe <see cref="ZoneMuster"/>.</summary>
        Zeitzone,

        /// <summary>Eine Liste von Schema-Bezeichnern mit PostgreSqls Gliederungsregel.</summary>
        Suchpfad,
    }

    /// <summary>
    /// Der Name der Einstellung in der Schreibweise der Liste, ohne Rücksicht auf Groß- und
    /// Kleinschreibung gesucht.
    /// </summary>
    /// <param name="name">Der gesuchte Name.</param>
    /// <returns>Der Name aus der Liste, oder <c>null</c>, wenn er dort nicht steht.</returns>
    internal static string? Bekannt(string name)
    {
        foreach (var eintrag in Liste)
        {
            // The comparison is ordinal and ignores case, so "Work_Mem" finds work_mem, with no
            // rules that depend on the culture.
            if (string.Equals(eintrag.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return eintrag.Name;
            }
        }

        // Null here means the name is not allowed. Wert turns it into an ArgumentException; it is
        // never ignored.
        return null;
    }

    /// <summary>
    /// Der zu setzende Wert einer Einstellung in PostgreSqls Schreibform.
    ///
    /// Der Wert ist zuvor gegen die Art der Einstellung geprüft (Zeit, Speicher, Zahl,
    /// Wahrheitswert, Auswahl, Zeitzone, Suchpfad mit PostgreSqls Gliederungsregel).
    /// </summary>
    /// <param name="name">Der Name der Einstellung, wie er in der Liste steht.</param>
    /// <param name="wert">Der zu setzende Wert.</param>
    /// <returns>Der Wert in PostgreSqls Schreibform.</returns>
    /// <exception cref="ArgumentNullException">Der Wert ist kein Text.</exception>
    /// <exception cref="ArgumentException">Der Schlüssel steht nicht in der Liste, oder der Wert passt nicht zu der Art, die PostgreSql in dieser Einstellung erwartet.</exception>
    internal static string Wert(string name, string wert)
    {
        ArgumentNullException.ThrowIfNull(wert);
        // The unknown name goes into the message only after Kurz cuts it to 64 characters and
        // PgText.Entschaerfe processes it, so a long or odd name from the caller cannot blow up
        // the message; a null name shows as an empty string.
        var bekannt = Bekannt(name) ?? throw new ArgumentException(
            "Die Einstellung \"" + PgText.Entschaerfe(Kurz(name)) +
            "\" steht nicht in der Liste der Einstellungen, die das Plugin je Datenbank setzt.",
            nameof(name));
        // Bekannt returns the spelling from the list, so an exact comparison finds the entry here;
        // a name that differs only in case was already mapped to the list's spelling.
        var (_, art, auswahl) = Array.Find(Liste, e => e.Name == bekannt);
        // Checks run on the trimmed value, so "  30s " counts as 4 characters against MaxWert and
        // is passed on without the outer spaces.
        var text = wert.Trim();
        if (text.Length == 0 || text.Length > MaxWert)
        {
            throw Falsch(bekannt);
        }
        // Any control character, including a line break inside the value, rejects it before the
        // kind is checked. No pattern has to deal with them.
        foreach (var zeichen in text)
        {
            if (char.IsControl(zeichen))
            {
                throw Falsch(bekannt);
            }
        }
        switch (art)
        {
            // Each guarded case falls through to the shared return only when its pattern matches.
            // A value that does not match ends up in default and is rejected.
            case Art.Zeit when ZeitMuster().IsMatch(text):
            case Art.Speicher when SpeicherMuster().IsMatch(text):
            case Art.Zahl when ZahlMuster().IsMatch(text):
            case Art.Zeitzone when ZoneMuster().IsMatch(text):
                // Even numbers and sizes are returned quoted as a literal. Setting "200ms" or
                // "1.5" as a string is accepted as well.
                return PgText.Literal(text);
            case Art.Wahrheit:
                // The accepted spellings are compared in lower case, so "ON", "Yes" and "TRUE"
                // pass. Short forms such as "t" or "y" are rejected.
                text = text.ToLowerInvariant();
                if (text is not ("on" or "no" or "off" or "yes" or "true" or "false" or "0" or "1"))
                {
                    throw Falsch(bekannt);
                }

                return PgText.Literal(text.ToLowerInvariant());
            case Art.Auswahl:
                // Choices are compared in lower case against the list entries. "Read Committed"
                // passes, but the spacing must match exactly: "read  committed" with two spaces
                // fails.
                if (auswahl == null || Array.IndexOf(auswahl, text.ToLowerInvariant()) < 0)
                {
                    throw Falsch(bekannt);
                }

                return PgText.Literal(text.ToLowerInvariant());
            case Art.Suchpfad:
                // Suchpfad returns null for every parse error, so every bad path gives the same
                // message as the other kinds.
                return Suchpfad(text) ?? throw Falsch(bekannt);
            default:
                throw Falsch(bekannt);
        }
    }

    /// <summary>Der Fehler für einen Wert, der nicht zur Art der Einstellung passt.</summary>
    /// <param name="name">Der Name der Einstellung.</param>
    /// <returns>Der Fehler.</returns>
    private static ArgumentException Falsch(string name) =>
        new("Der Wert der Einstellung \"" + name +
            "\" ist für diese Einstellung nicht gültig.", nameof(name));

    /// <summary>Der Anfang eines zu langen (und doch unbekannten) Namens für eine Fehlermeldung,
    /// auf 64 Zeichen gekürzt.</summary>
    /// <param name="text">Der Name, von der Aufruferseite.</param>
    /// <returns>Der Anfang des Namens, und leerer Text, wenn kein Name da ist.</returns>
    private static string Kurz(string? text) => text == null ? string.Empty : text.Length > 64 ? text[..64] + "…" : text;

    /// <summary>
    /// Der Suchpfad in PostgreSqls Gliederungsregel:
    /// Bezeichner durch Kommas, ein Bezeichner ohne Anführungszeichen beginnt mit einem
    /// ASCII-Buchstaben oder <c>_</c> und geht mit ASCII-Buchstaben, Ziffern, <c>_</c> und <c>$</c>
    /// weiter und wird klein geschrieben; in Anführungszeichen gilt alles bis zum nächsten, mit
    /// <c>""</c> für ein eigenes. Jeder Bezeichner darf höchstens 63 Byte in UTF-8 haben, die Liste
    /// höchstens 64 Einträge. Die Wörter werden als Bezeichner geschrieben und mit <c>", "</c>
    /// verbunden.
    /// </summary>
    /// <param name="text">Der Suchpfad.</param>
    /// <returns>Der Suchpfad in PostgreSqls Schreibform, und <c>null</c> bei einem Fehler.</returns>
    private static string? Suchpfad(string text)
    {
        var woerter = new List<string>();
        var p = 0;
        while (true)
        {
            // Only plain spaces are skipped between words. Control characters were already
            // rejected by Wert, so tabs never get this far.
            while (p < text.Length && text[p] == ' ')
            {
                p++;
            }

            // This point is reached at the start and after every comma, so an empty path, a blank
            // path, a leading comma and a trailing comma such as "a," all give null.
            if (p >= text.Length)
            {
                return null;
            }

            string wort;
            if (text[p] == '"')
            {
                var sb = new StringBuilder();
                p++;
                var geschlossen = false;
                while (p < text.Length)
                {
                    // Ein Anführungszeichen, dem ein zweites folgt, steht für ein eigenes.
                    if (text[p] == '"')
                    {
                        // A doubled quote inside quotes stands for one quote character and does
                        // not end the identifier: "a""b" gives the word a"b.
                        if (p + 1 < text.Length && text[p + 1] == '"')
                        {
                            sb.Append('"');
                            p += 2;
                            continue;
                        }

                        p++;
                        geschlossen = true;
                        break;
                    }

                    sb.Append(text[p++]);
                }

                // An unclosed quote such as "abc fails here, and so does an empty one (""),
                // because the identifier would have no characters.
                if (!geschlossen || sb.Length == 0)
                {
                    return null;
                }

                wort = sb.ToString();
            }
            else
            {
                var anfang = p;
                while (p < text.Length && (char.IsAsciiLetterOrDigit(text[p]) || text[p] is '$' or '_'))
                {
                    p++;
                }

                // Only characters that may follow are consumed, so the word must not start with a
                // digit or "$". An empty run means the character at p is none of these, such as
                // "-" or a comma.
                if (p == anfang || char.IsAsciiDigit(text[anfang]) || text[anfang] == '$')
                {
                    return null;
                }

                // An unquoted identifier is stored lower case, so "Public" and "public" give the
                // same result. A quoted word keeps its case.
                wort = text[anfang..p].ToLowerInvariant();
            }

            // The count is checked before adding, so a 65th word is rejected while exactly 64
            // pass. The 63-byte limit counts UTF-8 bytes, not characters: "é" counts 2, so 32 of
            // them (64 bytes) fail.
            if (Encoding.UTF8.GetByteCount(wort) > 63 || woerter.Count >= 64)
            {
                return null;
            }

            // Each word is written out again by PgText.Bezeichner. The returned path comes from
            // that quoting and never reuses the input text.
            woerter.Add(PgText.Bezeichner(wort));
            while (p < text.Length && text[p] == ' ')
            {
                p++;
            }

            if (p >= text.Length)
            {
                return string.Join(", ", woerter);
            }

            // Anything after a word other than spaces or a comma, such as a tab or "a b", ends the
            // parse with null.
            if (text[p] != ',')
            {
                return null;
            }

            p++;
        }
    }
}
