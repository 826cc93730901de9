using System.Text.RegularExpressions;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>
/// Die Einstellungen, die das Plugin <i>je Datenbank</i> setzt, und die Regeln, nach denen der
/// Wert geprüft wird.
/// </summary>
/// <remarks>
/// Die Regeln sind <i>nach dem Typ</i> gebaut, nicht nach dem Namen: jede Einstellung, die Zeit
/// braucht, wird als Zeitraum geprüft, jede, die Speicher braucht, als Speichergröße. Eine
/// Einstellung, die nicht in der Liste steht, wird abgelehnt.
/// </remarks>
internal static partial class Einstellungsliste
{
    /// <summary>Die längste zulässige Schreibweise eines Werts.</summary>
    internal const int MaxWert = 256;

    /// <summary>Wie ein Wert einer zulässigen Einstellung geprüft wird – nach dem <i>Typ</i>.</summary>
    enum Art
    {
        /// <summary>Eine Zahl mit einer Einheit – ein Zeitraum ist Zahl und Einheit.</summary>
        Zeit,
        /// <summary>Eine Zahl mit einer Speichereinheit.</summary>
        Speicher,
        /// <summary>Eine Zahl.</summary>
        Zahl,
        /// <summary>Eine Wahrheitsangabe.</summary>
        Wahrheit,
        /// <summary>Eine bestimmte Schreibweise – eine Auswahl.</summary>
        Auswahl,
        /// <summary>Ein Zeitzonenname oder eine Abkürzung.</summary>
        Zeitzone,
        /// <summary>Ein Pfad.</summary>
        Suchpfad,
    }

    /// <summary>Die zulässigen Einstellungen und die Art, wie ihr Wert geprüft wird.</summary>
    static readonly (string Name, Art Art, string[]? Auswahl)[] Liste =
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
        ("default_transaction_isolation", Art.Auswahl,
            ["serializable", "repeatable read", "read committed", "read uncommitted"]),
        ("default_transaction_read_only", Art.Wahrheit, null),
        ("client_min_messages", Art.Auswahl,
            ["debug5", "debug4", "debug3", "debug2", "debug1", "log", "notice", "warning", "error"]),
        ("bytea_output", Art.Auswahl, ["hex", "escape"]),
        ("synchronous_commit", Art.Auswahl,
            ["on", "off", "local", "remote_write", "remote_apply"]),
        ("jit", Art.Wahrheit, null),
        ("timezone", Art.Zeitzone, null),
    ];

    /// <summary>Die zulässigen Einstellungsnamen.</summary>
    internal static IEnumerable<string> Namen
    {
        get
        {
            foreach (var (Name, _, _) in Liste)
                yield return Name;
        }
    }

    /// <summary>
    /// Der <i>bekannte</i> Name zu <paramref name="name"/>, ohne Blick auf die Groß- und
    /// Kleinschreibung – <c>null</c>, wenn die Einstellung nicht in der Liste steht. Zurück kommt
    /// die Schreibweise der Liste, nicht die hingeschriebene.
    /// </summary>
    internal static string? Bekannt(string name)
    {
        foreach (var (Name, _, _) in Liste)
            if (string.Equals(Name, name, StringComparison.OrdinalIgnoreCase))
                return Name;

        return null;
    }

    /// <summary>
    /// Der geprüfte, als Literal gequotete Wert zu einer bekannten Einstellung – sonst Einwand.
    /// </summary>
    /// <remarks>
    /// Bei <paramref name="name"/> zählt die Groß- und Kleinschreibung nicht. Geprüft wird
    /// <i>nach der Art</i>, nicht nach dem Einzelfall – siehe <see cref="Liste"/>.
    /// </remarks>
    internal static string Wert(string name, string wert)
    {
        ArgumentNullException.ThrowIfNull(wert);

        var bekannt = Bekannt(name)
            ?? throw new ArgumentException(
                "Die Einstellung \"" + PgText.Entschaerfe(Kurz(name)) + "\" steht nicht in der Liste " +
                "der Einstellungen, die das Plugin je Datenbank setzt.", nameof(name));

        // Bekannt returned the list's own spelling, so the ordinal comparison always finds the
        // entry.
        var (_, art, auswahl) = Array.Find(Liste, e => e.Name == bekannt);

        var text = wert.Trim();
        // The length is checked after trimming, so padding does not count toward the 256 limit.
        if (text.Length == 0 || text.Length > MaxWert)
            throw Falsch(bekannt);

        // ein Steuerzeichen ist in keinem zulässigen Wert erlaubt
        foreach (var zeichen in text)
            if (char.IsControl(zeichen))
                throw Falsch(bekannt);

        switch (art)
        {
            case Art.Zeit:
                // Whole number, optional single space, case-sensitive unit: 30s and 5 min pass,
                // 1.5s and -1 fail.
                if (ZeitMuster().IsMatch(text))
                    return PgText.Literal(text);
                break;

            case Art.Speicher:
                if (SpeicherMuster().IsMatch(text))
                    return PgText.Literal(text);
                break;

            case Art.Zahl:
                if (ZahlMuster().IsMatch(text))
                    return PgText.Literal(text);
                break;

            case Art.Zeitzone:
                if (ZoneMuster().IsMatch(text))
                    return PgText.Literal(text);
                break;

            case Art.Wahrheit:
                // Accepted spellings are stored in lower case, so YES is sent as 'yes'.
                switch (text.ToLowerInvariant())
                {
                    case "on": case "no": case "off": case "yes":
                    case "true": case "false": case "0": case "1":
                        return PgText.Literal(text.ToLowerInvariant());
                }
                break;

            case Art.Auswahl:
                // Only case is folded: "Read Committed" is accepted as 'read committed', but a
                // doubled inner space is rejected.
                var klein = text.ToLowerInvariant();
                if (auswahl is not null && Array.IndexOf(auswahl, klein) >= 0)
                    return PgText.Literal(klein);
                break;

            case Art.Suchpfad:
                // The search path returns its own list of quoted identifiers rather than one
                // literal.
                return Suchpfad(text) ?? throw Falsch(bekannt);
        }

        throw Falsch(bekannt);
    }

    static ArgumentException Falsch(string name) =>
        new("Der Wert der Einstellung \"" + name + "\" ist für diese Einstellung nicht gültig.",
            nameof(name));

    /// <summary>
    /// Caps the echoed name at 64 characters plus an ellipsis, so overlong input stays out of the
    /// message.
    /// </summary>
    static string Kurz(string? text) =>
        text is null ? string.Empty : text.Length <= 64 ? text : text[..64] + "…";

    // ---------- der Suchpfad ----------------------------------------------------------------

    /// <summary>
    /// Die geordnete, gequotete Liste zum Suchpfad – eine Zeichenkette aus <i>einem</i>
    /// Bezeichner oder mehreren, mit Komma getrennt, so wie sie <c>search_path</c> nimmt.
    /// <c>null</c> ist die Ablehnung.
    /// </summary>
    /// <remarks>Eine Wiederholung wird <i>nicht</i> entfernt: die Liste bleibt in der Reihenfolge,
    /// in der sie geschrieben wurde.</remarks>
    static string? Suchpfad(string text)
    {
        var namen = new List<string>();
        var i = 0;

        for (;;)
        {
            // Only spaces are skipped; tabs cannot appear here because control characters were
            // rejected before parsing.
            while (i < text.Length && text[i] == ' ')
                i++;

            // This is reached at the start and after every comma, so an empty path or a trailing
            // comma like "a," is rejected.
            if (i >= text.Length)
                return null; // leer oder ein Komma am Ende

            string schema;

            if (text[i] == '"')
            {
                // ein in Anführungszeichen geschriebener Name lässt jedes Zeichen zu; ein
                // verdoppeltes Anführungszeichen steht für eines
                var sb = new System.Text.StringBuilder();
                i++;
                var geschlossen = false;

                while (i < text.Length)
                {
                    if (text[i] == '"')
                    {
                        // A doubled quote inside a quoted name adds one quote and does not close
                        // the name.
                        if (i + 1 < text.Length && text[i + 1] == '"')
                        {
                            sb.Append('"');
                            i += 2;
                            continue;
                        }

                        i++;
                        geschlossen = true;
                        break;
                    }

                    sb.Append(text[i++]);
                }

                // An unterminated quoted name or an empty one ("") rejects the whole path.
                if (!geschlossen || sb.Length == 0)
                    return null;

                schema = sb.ToString();
            }
            else
            {
                // ohne Anführungszeichen ein Buchstabe oder der Unterstrich, danach Buchstaben,
                // Ziffern, der Unterstrich und das Dollarzeichen
                var anfang = i;
                while (i < text.Length &&
                       (char.IsAsciiLetterOrDigit(text[i]) || text[i] is '$' or '_'))
                    i++;

                // A name must not start with a digit or a dollar sign, so 1abc and $x are rejected
                // even though both characters are allowed after the first.
                if (i == anfang || char.IsAsciiDigit(text[anfang]) || text[anfang] == '$')
                    return null;

                // Unquoted names are folded to lower case and quoted names keep their spelling, so
                // Public becomes public while "Public" stays Public.
                schema = text[anfang..i].ToLowerInvariant();
            }

            // The limit counts UTF-8 bytes, not characters, so a quoted name of 32 'é' (64 bytes)
            // is rejected; the count check allows at most 64 names.
            if (System.Text.Encoding.UTF8.GetByteCount(schema) > 63 || namen.Count >= 64)
                return null;

            namen.Add(PgText.Bezeichner(schema));

            while (i < text.Length && text[i] == ' ')
                i++;

            // The names are joined with a comma and a space in the order written, including
            // repeats.
            if (i >= text.Length)
                return string.Join(", ", namen);

            if (text[i] != ',')
                return null;

            i++;
        }
    }

    // ---------- die Muster ------------------------------------------------------------------

    [GeneratedRegex(@"^[0-9]{1,10} ?(us|ms|s|min|h|d)?$",
        RegexOptions.CultureInvariant)]
    private static partial Regex ZeitMuster();

    /// <summary>
    /// The unit is case-sensitive, so 64MB and 512 kB pass but 64mb fails.
    /// </summary>
    [GeneratedRegex(@"^[0-9]{1,10} ?(B|kB|MB|GB|TB)?$",
        RegexOptions.CultureInvariant)]
    private static partial Regex SpeicherMuster();

    /// <summary>
    /// No sign and no leading dot: 1.1 and 4 pass, -1 and .5 fail.
    /// </summary>
    [GeneratedRegex(@"^[0-9]{1,9}(\.[0-9]{1,9})?$",
        RegexOptions.CultureInvariant)]
    private static partial Regex ZahlMuster();

    /// <summary>
    /// At most 64 characters, starting with a letter: Europe/Berlin passes, +01:00 fails.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9_+\-/]{0,63}$",
        RegexOptions.CultureInvariant)]
    private static partial Regex ZoneMuster();
}
