/*
 * Provides editor help for SQL text at a caret position: completion lists, the signature of the
 * call being typed, and hover text for the word under the caret. Each public entry first rejects
 * positions inside comments or string literals using ImKommentarOderText. It then cuts out the
 * statement around the caret at semicolons, pulls table references and aliases from that statement
 * with regexes, and resolves names against the catalog's columns and routines. Tables are rebuilt
 * on each call by grouping catalog columns by schema and table. Built-in functions that have no
 * catalog entry come from a fixed table.
 */
using System.Text.RegularExpressions;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>Kontextabhängige Vorschläge für das Editorfenster.</summary>
public static partial class Sqlvorschlaege
{
    /// <summary>Obergrenze je Liste.</summary>
    public const int MaximaleVorschlaege = 200;

    private const RegexOptions Muster = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    /// <summary>
    /// One identifier part: bracket-, double-quote- or backtick-quoted text, or a run of word
    /// characters plus $, # and @. Several patterns below are built by concatenating this string.
    /// </summary>
    private const string Bezeichner = @"(?:\[[^\]]+\]|""[^""]+""|`[^`]+`|[\w$#@]+)";

    /// <summary>
    /// Matches each semicolon. AnfangDer and Anweisung use these matches to find where the
    /// statement around the caret starts and ends.
    /// </summary>
    [GeneratedRegex(";", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 2000)]
    private static partial Regex Trenner();

    // `FROM weltDaten.R F` erfasst Objektnamen und Alias.
    [GeneratedRegex(@"\b(?:FROM|JOIN|UPDATE|INTO|APPLY)\s+((?:" + Bezeichner
        + @"\.){0,2}" + Bezeichner + @")(?:\s+(?:AS\s+)?(?!(?:WHERE|ON|JOIN|INNER|LEFT|RIGHT"
        + @"|FULL|CROSS|OUTER|GROUP|ORDER|SET|VALUES|SELECT|UNION|LIMIT|HAVING|WITH|USING"
        + @"|NATURAL)\b)(\[[^\]]+\]|""[^""]+""|`[^`]+`|[A-Za-z_][\w$#@]*))?",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 2000)]
    private static partial Regex Namensmuster();

    /// <summary>
    /// Splits a dotted name into its parts and keeps quoted parts whole, even when they contain
    /// dots. For example, "[a.b].c" yields "[a.b]" and "c".
    /// </summary>
    [GeneratedRegex(@"\[[^\]]+\]|""[^""]+""|`[^`]+`|[^.]+",
        RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 2000)]
    private static partial Regex Namensteile();

    [GeneratedRegex(@"(@[A-Za-z_][\w$#@]*)\s+(?:AS\s+)?((?:TABLE|CURSOR|[A-Za-z_]\w*)(?:\s*\([^)]*\))?)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 2000)]
    private static partial Regex Variablenmuster();

    /// <summary>
    /// Anchored, so the captured type must equal one of these keywords as a whole. Such a match
    /// comes from an expression rather than a declaration and is discarded.
    /// </summary>
    [GeneratedRegex(@"^(?:AND|OR|IS|IN|LIKE|NOT|BETWEEN|THEN|ELSE|END|FROM|WHERE)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 2000)]
    private static partial Regex KeinTyp();
    private static readonly TimeSpan Frist = TimeSpan.FromSeconds(2);

    /// <summary>
    /// A preceding word from this set makes Vorschlaege offer table and schema names. The lookup
    /// ignores case.
    /// </summary>
    private static readonly HashSet<string> Tabellenwoerter = new(StringComparer.OrdinalIgnoreCase)
    { "FROM", "JOIN", "UPDATE", "INTO", "TABLE", "APPLY" };

    /// <summary>
    /// A preceding word from this set makes Vorschlaege offer every catalog routine.
    /// </summary>
    private static readonly HashSet<string> Aufrufwoerter = new(StringComparer.OrdinalIgnoreCase)
    { "EXEC", "EXECUTE", "CALL" };

    /// <summary>
    /// Captures the trailing letter word when only whitespace follows it. "SELECT * FROM " gives
    /// "FROM", while text ending in "." or ")" gives no match.
    /// </summary>
    [GeneratedRegex(@"([A-Za-z_]+)\s*$", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 2000)]
    private static partial Regex WortDavor();

    /// <summary>
    /// Captures the possibly dotted and quoted name at the end of the text, such as "dbo.f" or
    /// "[s].[f]". Whitespace is allowed between that name and the parenthesis that follows it.
    /// </summary>
    [GeneratedRegex(@"((?:" + Bezeichner + @")(?:\.(?:" + Bezeichner + @"))*)\s*$",
        RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 2000)]
    private static partial Regex NameVorKlammer();

    /// <summary>
    /// Group 1 is the procedure name and group 2 is the argument text up to the caret, whose commas
    /// are counted. At least one whitespace must follow the name, so "EXEC p" without a trailing
    /// space gives no match.
    /// </summary>
    [GeneratedRegex(@"\b(?:EXEC|EXECUTE|CALL)\s+((?:" + Bezeichner + @")(?:\.(?:" + Bezeichner
        + @"))*)\s+([^;]*)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        matchTimeoutMilliseconds: 2000)]
    private static partial Regex Aufruf();

    /// <summary>
    /// Captures the unquoted word directly before a trailing dot, so "k." gives "k". A quoted
    /// qualifier such as "[k]." does not match.
    /// </summary>
    [GeneratedRegex(@"([\w$#@]+)\.$", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 2000)]
    private static partial Regex Qualifizierer();

    // Eingebaute Routinen ohne Katalogeintrag.
    private static readonly Dictionary<string, (string[] Parameter, string Rueckgabe)> Eingebaut = new(StringComparer.OrdinalIgnoreCase)
    {
        ["CAST"] = (new[] { "ausdruck AS datentyp" }, "datentyp"),
        ["CONVERT"] = (new[] { "datentyp", "ausdruck", "stil" }, "datentyp"),
        ["COALESCE"] = (new[] { "ausdruck", "ausdruck …" }, "Typ des ersten Ausdrucks"),
        ["ISNULL"] = (new[] { "ausdruck", "ersatz" }, "Typ des Ausdrucks"),
        ["NULLIF"] = (new[] { "ausdruck1", "ausdruck2" }, "Typ des Ausdrucks"),
        ["IIF"] = (new[] { "bedingung", "wenn_wahr", "wenn_falsch" }, "Typ der Werte"),
        ["COUNT"] = (new[] { "ausdruck | *" }, "int"),
        ["SUM"] = (new[] { "ausdruck" }, "Zahl"),
        ["AVG"] = (new[] { "ausdruck" }, "Zahl"),
        ["MIN"] = (new[] { "ausdruck" }, "Typ des Ausdrucks"),
        ["MAX"] = (new[] { "ausdruck" }, "Typ des Ausdrucks"),
        ["LEN"] = (new[] { "zeichenfolge" }, "int"),
        ["LENGTH"] = (new[] { "zeichenfolge" }, "int"),
        ["SUBSTRING"] = (new[] { "zeichenfolge", "start", "laenge" }, "Zeichenfolge"),
        ["LEFT"] = (new[] { "zeichenfolge", "anzahl" }, "Zeichenfolge"),
        ["RIGHT"] = (new[] { "zeichenfolge", "anzahl" }, "Zeichenfolge"),
        ["REPLACE"] = (new[] { "zeichenfolge", "suchen", "ersetzen" }, "Zeichenfolge"),
        ["CHARINDEX"] = (new[] { "suchen", "zeichenfolge", "start" }, "int"),
        ["UPPER"] = (new[] { "zeichenfolge" }, "Zeichenfolge"),
        ["LOWER"] = (new[] { "zeichenfolge" }, "Zeichenfolge"),
        ["TRIM"] = (new[] { "zeichenfolge" }, "Zeichenfolge"),
        ["CONCAT"] = (new[] { "wert1", "wert2", "wert …" }, "Zeichenfolge"),
        ["DATEADD"] = (new[] { "teil", "anzahl", "datum" }, "datetime"),
        ["DATEDIFF"] = (new[] { "teil", "start", "ende" }, "int"),
        ["DATEPART"] = (new[] { "teil", "datum" }, "int"),
        ["DATENAME"] = (new[] { "teil", "datum" }, "nvarchar"),
        ["FORMAT"] = (new[] { "wert", "format", "kultur" }, "nvarchar"),
        ["ROUND"] = (new[] { "zahl", "stellen", "funktion" }, "Zahl"),
        ["ABS"] = (new[] { "zahl" }, "Zahl"),
        ["FLOOR"] = (new[] { "zahl" }, "Zahl"),
        ["CEILING"] = (new[] { "zahl" }, "Zahl"),
        ["OBJECT_ID"] = (new[] { "objektname", "objekttyp" }, "int"),
        ["DB_NAME"] = (new[] { "datenbank_id" }, "nvarchar"),
        ["STRING_AGG"] = (new[] { "ausdruck", "trennzeichen" }, "Zeichenfolge"),
        ["DATE_TRUNC"] = (new[] { "feld", "quelle" }, "timestamp"),
        ["TO_CHAR"] = (new[] { "wert", "format" }, "text"),
        ["EXTRACT"] = (new[] { "feld FROM quelle" }, "numeric"),
        ["NOW"] = (Array.Empty<string>(), "timestamp"),
        ["GETDATE"] = (Array.Empty<string>(), "datetime"),
    };

    /// <summary>
    /// The second field holds a description, not a data type. Vorschlaege offers these entries with
    /// the Routine kind.
    /// </summary>
    private static readonly (string Name, string Typ)[] Systemvariablen =
    {
        ("@@CONNECTIONS", "Anmeldeversuche seit dem Start"),
        ("@@CPU_BUSY", "CPU-Zeit seit dem Start (Ticks)"),
        ("@@CURSOR_ROWS", "Zeilen des zuletzt geöffneten Cursors"),
        ("@@DATEFIRST", "Erster Tag der Woche (SET DATEFIRST)"),
        ("@@DBTS", "Aktueller rowversion-Wert der Datenbank"),
        ("@@DEF_SORTORDER_ID", "Kennung der Sortierreihenfolge"),
        ("@@DEFAULT_LANGID", "Kennung der Standardsprache"),
        ("@@ERROR", "Fehlernummer der letzten Anweisung"),
        ("@@FETCH_STATUS", "Ergebnis des letzten FETCH"),
        ("@@IDENTITY", "Zuletzt erzeugter Identitätswert"),
        ("@@IDLE", "Leerlaufzeit seit dem Start (Ticks)"),
        ("@@IO_BUSY", "E/A-Zeit seit dem Start (Ticks)"),
        ("@@LANGID", "Kennung der aktuellen Sprache"),
        ("@@LANGUAGE", "Name der aktuellen Sprache"),
        ("@@LOCK_TIMEOUT", "Sperrzeitlimit in ms (SET LOCK_TIMEOUT)"),
        ("@@MAX_CONNECTIONS", "Höchstzahl gleichzeitiger Verbindungen"),
        ("@@MAX_PRECISION", "Genauigkeit von decimal und numeric"),
        ("@@MICROSOFTVERSION", "Interne Versionsnummer"),
        ("@@NESTLEVEL", "Schachtelungstiefe der laufenden Prozedur"),
        ("@@OPTIONS", "Bitmaske der SET-Optionen"),
        ("@@PACK_RECEIVED", "Empfangene Netzwerkpakete"),
        ("@@PACK_SENT", "Gesendete Netzwerkpakete"),
        ("@@PACKET_ERRORS", "Fehlerhafte Netzwerkpakete"),
        ("@@PROCID", "Objekt-ID des laufenden Moduls"),
        ("@@REMSERVER", "Name des Remoteservers"),
        ("@@ROWCOUNT", "Betroffene Zeilen der letzten Anweisung"),
        ("@@SERVERNAME", "Name des Servers"),
        ("@@SERVICENAME", "Name des Diensts (Instanz)"),
        ("@@SPID", "Sitzungs-ID"),
        ("@@TEXTSIZE", "Grenze für text/ntext/image (SET TEXTSIZE)"),
        ("@@TIMETICKS", "Mikrosekunden je Tick"),
        ("@@TOTAL_ERRORS", "Schreibfehler auf Datenträgern"),
        ("@@TOTAL_READ", "Lesevorgänge auf Datenträgern"),
        ("@@TOTAL_WRITE", "Schreibvorgänge auf Datenträgern"),
        ("@@TRANCOUNT", "Offene Transaktionen der Sitzung"),
        ("@@VERSION", "Version und Plattform des Servers"),
    };

    /// <summary>Liefert die Vorschlagsliste für die Schreibmarke in <paramref name="text"/>.</summary>
    public static Sqlvorschlagsliste Vorschlaege(string text, int index, Sqlkatalog katalog)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(katalog);
        // An index outside 0..text.Length, or one inside a comment or literal, gives an empty list
        // instead of an exception. The position is clamped into the text, so index -3 becomes 0.
        if (index < 0 || index > text.Length || ImKommentarOderText(text, index))
        {
            return new Sqlvorschlagsliste(Math.Clamp(index, 0, text.Length), Array.Empty<Sqlvorschlag>());
        }

        var anfang = index;
        // Walks back over word characters to the start of the word being typed. "SELECT na|" gives
        // the prefix "na". Because '@' is a word character, "@@ROW" is taken as a whole.
        while (anfang > 0 && IstWortzeichen(text[anfang - 1]))
        {
            anfang--;
        }
        var praefix = text[anfang..index];
        // A dot before the word switches to qualified completion. "SELECT k.na" gives the
        // qualifier "k". Without a dot the qualifier is null.
        var qualifizierer = anfang > 0 && text[anfang - 1] == '.' ? QualifiziererVor(text, anfang - 1) : null;

        var eintraege = new List<Sqlvorschlag>();
        // Removes duplicates by kind and lower-cased word, so a name appears once per kind. A
        // table and a schema with the same name can still both appear.
        var gesehen = new HashSet<(Vorschlagsart Art, string Wort)>();
        // Checks run in order: the 200-entry cap, a case-insensitive prefix match, then the
        // duplicate check. Non-matching words are never recorded as seen, and for a duplicate the
        // first detail text is kept.
        void Eintragen(string wort, Vorschlagsart art, string? detail)
        {
            if (eintraege.Count >= MaximaleVorschlaege
                || !wort.StartsWith(praefix, StringComparison.OrdinalIgnoreCase)
                || !gesehen.Add((art, wort.ToLowerInvariant())))
            {
                return;
            }
            eintraege.Add(new Sqlvorschlag(wort, art, detail));
        }

        // Uses the whole statement around the caret, including text after it. In "SELECT k.| FROM
        // dbo.Kunden k" the alias is therefore already known.
        var anweisung = Anweisung(text, index);
        var tabellen = TabellenDer(anweisung);
        var objekte = Tabellen(katalog);
        var liste = new Sqlvorschlagsliste(anfang, eintraege);

        if (qualifizierer is not null)
        {
            // The qualifier is looked up first as an alias or table of the statement. Otherwise it
            // is treated as a bare table name in any schema. In the example above, "k" resolves to
            // dbo.Kunden, whose columns are offered.
            foreach (var spalte in Finde(objekte, tabellen.GetValueOrDefault(qualifizierer) ?? new Ziel(null, qualifizierer))?.Spalten ?? [])
            {
                Eintragen(spalte.Spalte, Vorschlagsart.Spalte, spalte.Datentyp);
            }
            // The same qualifier is also tried as a schema name, so "dbo." lists the tables and
            // routines of dbo after any columns.
            foreach (var tabelle in objekte.Where(t => t.Schema.Equals(qualifizierer, StringComparison.OrdinalIgnoreCase)))
            {
                Eintragen(tabelle.Name, Vorschlagsart.Tabelle, tabelle.Schema);
            }
            foreach (var routine in katalog.Routinen.Where(r => r.Schema.Equals(qualifizierer, StringComparison.OrdinalIgnoreCase)))
            {
                Eintragen(routine.Name, Vorschlagsart.Routine, Routinentext(routine));
            }
            return liste;
        }

        // Local variables are collected from the whole text, not only the current statement, and
        // are skipped once the prefix is "@@". System variables are always added, and the prefix
        // filter decides which ones remain.
        if (praefix.StartsWith('@'))
        {
            if (!praefix.StartsWith("@@", StringComparison.Ordinal))
            {
                foreach (var (wort, typ) in VariablenDes(text))
                {
                    Eintragen(wort, Vorschlagsart.Variable, typ);
                }
            }
            foreach (var (wort, detail) in Systemvariablen)
            {
                Eintragen(wort, Vorschlagsart.Routine, detail);
            }
            return liste;
        }

        // Only the last 40 characters before the word are searched for the keyword in front of it.
        // "EXEC |" leads to routines, and "FROM |" leads to tables and then schemas.
        var vor = text[Math.Max(0, anfang - 40)..anfang];
        var wortDavor = WortDavor().Match(vor);
        if (wortDavor.Success && Aufrufwoerter.Contains(wortDavor.Groups[1].Value))
        {
            foreach (var routine in katalog.Routinen)
            {
                Eintragen(routine.Name, Vorschlagsart.Routine, Routinentext(routine));
            }
            return liste;
        }
        if (wortDavor.Success && Tabellenwoerter.Contains(wortDavor.Groups[1].Value))
        {
            foreach (var tabelle in objekte)
            {
                Eintragen(tabelle.Name, Vorschlagsart.Tabelle, tabelle.Schema);
            }
            // Every table contributes its schema once, and the duplicate check reduces these to
            // one entry per schema name.
            foreach (var schema in objekte)
            {
                Eintragen(schema.Schema, Vorschlagsart.Schema, "Schema");
            }
            return liste;
        }

        // With no typed prefix and no keyword or qualifier context, the list stays empty.
        if (praefix.Length == 0)
        {
            return liste;
        }
        // Ziel is a record, so Distinct compares by value. An alias and its table name that both
        // map to dbo.Kunden contribute its columns only once.
        foreach (var ziel in tabellen.Values.Distinct())
        {
            var objekt = Finde(objekte, ziel);
            foreach (var spalte in objekt?.Spalten ?? [])
            {
                // objekt cannot be null here, because a null object yields an empty column
                // sequence and the loop body never runs.
                Eintragen(spalte.Spalte, Vorschlagsart.Spalte, objekt!.Name + " · " + spalte.Datentyp);
            }
        }
        foreach (var tabelle in objekte)
        {
            Eintragen(tabelle.Name, Vorschlagsart.Tabelle, tabelle.Schema);
        }
        foreach (var routine in katalog.Routinen)
        {
            Eintragen(routine.Name, Vorschlagsart.Routine, Routinentext(routine));
        }
        return liste;
    }

    /// <summary>Ermittelt den gerade aufgerufenen Ablauf.</summary>
    public static Sqlsignatur? Signatur(string text, int index, Sqlkatalog katalog)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(katalog);
        // Uses the same guards as Vorschlaege but returns null instead of an empty list.
        if (index < 0 || index > text.Length || ImKommentarOderText(text, index))
        {
            return null;
        }
        // The backward scan stops at the start of the current statement, which is just after the
        // last semicolon before the caret.
        var anfang = AnfangDer(text, index);
        var tiefe = 0;
        var komma = 0;
        var literal = false;
        // Walks back from the caret and counts commas at depth zero, skipping nested parentheses,
        // until it reaches an unmatched '('. "SELECT LEFT(name, SUBSTRING(a,1,2), |" counts 2
        // commas. Single quotes toggle a literal flag, so commas inside 'a,b' are ignored, and a
        // doubled quote toggles twice.
        for (var i = index - 1; i >= anfang; i--)
        {
            var zeichen = text[i];
            if (zeichen == '\'')
            {
                literal = !literal;
                continue;
            }
            if (literal)
            {
                continue;
            }
            if (zeichen == ')')
            {
                tiefe++;
            }
            else if (zeichen == '(')
            {
                // The first unmatched '(' ends the search. If the name before it is unknown, null
                // is returned and the EXEC fallback below is not tried.
                if (tiefe == 0)
                {
                    var aufrufname = NameVorKlammer().Match(text[anfang..i]);
                    var routine = aufrufname.Success ? FindeRoutine(aufrufname.Groups[1].Value, katalog.Routinen) : null;
                    return routine is not null ? new Sqlsignatur(routine.Name, routine.Parameter, komma, routine.Rueckgabe) : null;
                }
                tiefe--;
            }
            else if (zeichen == ',' && tiefe == 0)
            {
                komma++;
            }
        }

        // Used only when no open parenthesis encloses the caret. "EXEC dbo.p 1, 2, |" resolves
        // dbo.p and reports 2 preceding commas.
        var aufruf = Aufruf().Match(text[anfang..index]);
        if (aufruf.Success && FindeRoutine(aufruf.Groups[1].Value, katalog.Routinen) is { } aufgerufen)
        {
            return new Sqlsignatur(aufgerufen.Name, aufgerufen.Parameter,
                aufruf.Groups[2].Value.Count(c => c == ','), aufgerufen.Rueckgabe);
        }

        return null;
    }

    /// <summary>Liefert eine Kurzinfo zum Wort unter der Marke.</summary>
    public static string? Kurzinfo(string text, int index, Sqlkatalog katalog)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(katalog);
        if (index < 0 || index > text.Length || ImKommentarOderText(text, index))
        {
            return null;
        }
        // Extends the word in both directions, so the caret may sit at either edge or inside it.
        // An empty span gives null.
        var anfang = index;
        while (anfang > 0 && IstWortzeichen(text[anfang - 1]))
        {
            anfang--;
        }
        var ende = index;
        while (ende < text.Length && IstWortzeichen(text[ende]))
        {
            ende++;
        }
        if (anfang == ende)
        {
            return null;
        }
        var wort = text[anfang..ende];
        var tabellen = TabellenDer(Anweisung(text, anfang));
        // A qualifier is read only when a dot directly precedes the word, searching at most 130
        // characters back. Unmatched or quoted qualifiers leave the word unqualified.
        var vor = anfang > 1 && text[anfang - 1] == '.' ? Qualifizierer().Match(text[Math.Max(0, anfang - 130)..anfang]) : null;
        var qualifizierer = vor?.Success == true ? vor.Groups[1].Value : null;
        // A qualified word is checked against its single target. An unqualified word is checked
        // against every table of the statement, and the first column found gives text such as
        // "Spalte dbo.Kunden.Name (nvarchar)".
        foreach (var ziel in qualifizierer is null ? tabellen.Values : (IEnumerable<Ziel>)[tabellen.GetValueOrDefault(qualifizierer) ?? new Ziel(null, qualifizierer)])
        {
            var spalte = katalog.Spalten.FirstOrDefault(s => Passt(s, ziel) && s.Spalte.Equals(wort, StringComparison.OrdinalIgnoreCase));
            if (spalte is not null)
            {
                return $"Spalte {spalte.Schema}.{spalte.Tabelle}.{spalte.Spalte} ({spalte.Datentyp})";
            }
        }
        // Otherwise the word is treated as a table name and its columns are counted. Unqualified,
        // the count covers equally named tables in every schema, while the schema is taken from
        // the first row.
        var tabelle = katalog.Spalten.Where(s => s.Tabelle.Equals(wort, StringComparison.OrdinalIgnoreCase) && (qualifizierer is null || s.Schema.Equals(qualifizierer, StringComparison.OrdinalIgnoreCase))).ToList();
        if (tabelle.Count > 0)
        {
            return $"Tabelle {tabelle[0].Schema}.{tabelle[0].Tabelle} ({tabelle.Count} {(tabelle.Count == 1 ? "Spalte" : "Spalten")})";
        }
        var routine = FindeRoutine(qualifizierer is null ? wort : qualifizierer + "." + wort, katalog.Routinen);
        // Procedures always match. Functions match only when "(" follows after optional
        // whitespace, so "LEFT(" gives "Funktion LEFT(zeichenfolge, anzahl) gibt Zeichenfolge
        // zurück".
        if (routine is not null && (routine.Art == "PROCEDURE" || text.AsSpan(ende).TrimStart().StartsWith("(")))
        {
            var art = routine.Art == "PROCEDURE" ? "Prozedur" : "Funktion";
            return $"{art} {routine.Name}({string.Join(", ", routine.Parameter)})" + (routine.Rueckgabe is null ? "" : " gibt " + routine.Rueckgabe + " zurück");
        }
        return null;
    }

    /// <summary>
    /// Erkennt, ob die Marke in einem Kommentar oder einer Zeichenkette steht.
    /// </summary>
    public static bool ImKommentarOderText(string text, int index)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Scans from the start of the text and skips complete comments and literals. It reports
        // true as soon as one of them opens before the caret and does not close before it. A
        // negative index never enters the loop and gives false.
        var i = 0;
        var grenze = Math.Min(index, text.Length);
        while (i < grenze)
        {
            var zeichen = text[i];
            // A line comment runs to the next newline. A caret at that newline or before it, or a
            // comment with no newline at all, counts as inside.
            if (zeichen == '-' && i + 1 < text.Length && text[i + 1] == '-')
            {
                var ende = text.IndexOf('\n', i + 2);
                if (ende < 0 || ende >= index)
                {
                    return true;
                }
                i = ende + 1;
            }
            else if (zeichen == '/' && i + 1 < text.Length && text[i + 1] == '*')
            {
                var ende = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                if (ende < 0 || ende + 2 > index)
                {
                    return true;
                }
                i = ende + 2;
            }
            else if (zeichen == '\'')
            {
                // A doubled quote is an escaped quote and is stepped over. With "'ab'|" the
                // closing quote lies before the caret, which is outside, while "'a|b'" is inside.
                var ende = i + 1;
                while (true)
                {
                    ende = text.IndexOf('\'', ende);
                    if (ende < 0 || ende >= index)
                    {
                        return true;
                    }
                    if (ende + 1 < text.Length && text[ende + 1] == '\'')
                    {
                        ende += 2;
                        continue;
                    }
                    break;
                }
                i = ende + 1;
            }
            else
            {
                i++;
            }
        }
        return false;
    }

    /// <summary>
    /// Besides ASCII letters, digits, _, @, # and $, this accepts U+00C0 to U+024F, so umlauts and
    /// ß extend a word.
    /// </summary>
    private static bool IstWortzeichen(char c) => char.IsAsciiLetterOrDigit(c) || c is '_' or '@' or '#' or '$' || c >= 0xC0 && c <= 0x24F;

    /// <summary>
    /// Removes one pair of matching outer quotes or brackets, so "[Kunden]" becomes "Kunden".
    /// Unquoted names are returned unchanged.
    /// </summary>
    private static string OhneZitat(string name) => name.Length >= 2 && ((name[0] == '[' && name[^1] == ']') || (name[0] == '"' && name[^1] == '"') || (name[0] == '`' && name[^1] == '`')) ? name[1..^1] : name;

    /// <summary>Liest das unmittelbar vor einem Punkt eingetragene Teilobjekt aus.</summary>
    private static string? QualifiziererVor(string text, int punkt)
    {
        // After a closing quote or bracket, takes the text back to the previous matching opener,
        // so "[Mein Schema]." gives "Mein Schema". Otherwise it takes the word before the dot, and
        // null when there is none.
        if (punkt > 0 && text[punkt - 1] is '"' or ']' or '`')
        {
            var begrenzer = text[punkt - 1] == ']' ? '[' : text[punkt - 1];
            // The punkt >= 2 guard keeps the start index of LastIndexOf from going negative.
            var anfang = punkt >= 2 ? text.LastIndexOf(begrenzer, punkt - 2) : -1;
            return anfang >= 0 ? text[(anfang + 1)..(punkt - 1)] : null;
        }
        var anfangWort = punkt;
        while (anfangWort > 0 && IstWortzeichen(text[anfangWort - 1]))
        {
            anfangWort--;
        }
        return anfangWort < punkt ? text[anfangWort..punkt] : null;
    }

    /// <summary>
    /// Returns the position just after the last semicolon that ends at or before index, or 0 when
    /// there is none. "a; b|" gives 2.
    /// </summary>
    private static int AnfangDer(string text, int index)
    {
        var anfang = 0;
        foreach (Match trenner in Trenner().Matches(text))
        {
            if (trenner.Index + trenner.Length > index)
            {
                break;
            }
            anfang = trenner.Index + trenner.Length;
        }
        return anfang;
    }

    /// <summary>
    /// Returns the text between the last semicolon before the caret and the next one at or after
    /// it. For "SELECT 1|;" that is "SELECT 1", and a caret just after a semicolon belongs to the
    /// following statement.
    /// </summary>
    private static string Anweisung(string text, int index)
    {
        var anfang = 0;
        var ende = text.Length;
        foreach (Match trenner in Trenner().Matches(text))
        {
            if (trenner.Index + trenner.Length <= index)
            {
                anfang = trenner.Index + trenner.Length;
            }
            else if (trenner.Index >= index)
            {
                ende = trenner.Index;
                break;
            }
        }
        return text[anfang..ende];
    }

    /// <summary>
    /// The last name part is the table and the part before it is the schema, while any database
    /// part is dropped. "FROM db.dbo.Kunden AS k" stores Ziel(dbo, Kunden) under both "Kunden" and
    /// "k". A later reference with the same key overwrites an earlier one.
    /// </summary>
    private static Dictionary<string, Ziel> TabellenDer(string anweisung)
    {
        var ergebnis = new Dictionary<string, Ziel>(StringComparer.OrdinalIgnoreCase);
        foreach (Match namensmuster in Namensmuster().Matches(anweisung))
        {
            var namensteile = Namensteile().Matches(namensmuster.Groups[1].Value).Select(m => OhneZitat(m.Value)).ToList();
            var ziel = new Ziel(namensteile.Count > 1 ? namensteile[^2] : null, namensteile[^1]);
            ergebnis[ziel.Tabelle] = ziel;
            if (namensmuster.Groups[2].Success)
            {
                ergebnis[OhneZitat(namensmuster.Groups[2].Value)] = ziel;
            }
        }
        return ergebnis;
    }

    /// <summary>
    /// Groups columns into tables case-insensitively. Tables keep the order in which they first
    /// appear and the spelling of their first column row.
    /// </summary>
    private static List<Tabelle> Tabellen(Sqlkatalog katalog)
    {
        var tabellen = new List<Tabelle>();
        var gruppen = new Dictionary<(string Schema, string Name), Tabelle>();
        foreach (var spalte in katalog.Spalten)
        {
            var schluessel = (spalte.Schema.ToLowerInvariant(), spalte.Tabelle.ToLowerInvariant());
            if (!gruppen.TryGetValue(schluessel, out var tabelle))
            {
                tabelle = new Tabelle(spalte.Schema, spalte.Tabelle, new List<Katalogspalte>());
                gruppen[schluessel] = tabelle;
                tabellen.Add(tabelle);
            }
            tabelle.Spalten.Add(spalte);
        }
        return tabellen;
    }

    /// <summary>
    /// Returns the first table with a matching name. The schema is compared only when the target
    /// has one.
    /// </summary>
    private static Tabelle? Finde(List<Tabelle> tabellen, Ziel ziel) => tabellen.FirstOrDefault(t => t.Name.Equals(ziel.Tabelle, StringComparison.OrdinalIgnoreCase) && (ziel.Schema is null || t.Schema.Equals(ziel.Schema, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Applies the same matching rule as Finde to a single catalog column.
    /// </summary>
    private static bool Passt(Katalogspalte s, Ziel ziel) => s.Tabelle.Equals(ziel.Tabelle, StringComparison.OrdinalIgnoreCase) && (ziel.Schema is null || s.Schema.Equals(ziel.Schema, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Yields lazily. The first declaration of each name wins case-insensitively, and @@ names and
    /// keyword-only "types" are skipped.
    /// </summary>
    private static IEnumerable<(string Name, string Typ)> VariablenDes(string text)
    {
        var gesehen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match deklaration in Variablenmuster().Matches(text))
        {
            var wort = deklaration.Groups[1].Value;
            var typ = deklaration.Groups[2].Value;
            if (!wort.StartsWith("@@", StringComparison.Ordinal) && !KeinTyp().IsMatch(typ) && gesehen.Add(wort))
            {
                yield return (wort, typ);
            }
        }
    }

    /// <summary>
    /// Any kind other than PROCEDURE is labelled as a function. The return type is appended after "
    /// · " when it is present.
    /// </summary>
    private static string Routinentext(Katalogroutine r) => (r.Art == "PROCEDURE" ? "Prozedur" : "Funktion") + (r.Rueckgabe is null ? "" : " · " + r.Rueckgabe);

    /// <summary>
    /// The last name part is the routine name and the part before it the schema. A catalog match
    /// takes precedence and comes back as a copy named "schema.name". Built-ins are used only for
    /// unqualified names, so "len" gives LEN with an empty schema.
    /// </summary>
    private static Katalogroutine? FindeRoutine(string name, IReadOnlyList<Katalogroutine> routinen)
    {
        var teile = Namensteile().Matches(name).Select(m => OhneZitat(m.Value)).ToList();
        if (teile.Count == 0)
        {
            return null;
        }
        var kurz = teile[^1];
        var schema = teile.Count > 1 ? teile[^2] : null;
        var gefunden = routinen.FirstOrDefault(x => x.Name.Equals(kurz, StringComparison.OrdinalIgnoreCase) && (schema is null || x.Schema.Equals(schema, StringComparison.OrdinalIgnoreCase)));
        if (gefunden is not null)
        {
            return gefunden with { Name = gefunden.Schema + "." + gefunden.Name };
        }
        return schema is null && Eingebaut.TryGetValue(kurz, out var eingebaut)
            ? new Katalogroutine("", kurz.ToUpperInvariant(), "FUNCTION", eingebaut.Parameter, eingebaut.Rueckgabe) : null;
    }

    /// <summary>
    /// A null schema means the table may be in any schema.
    /// </summary>
    private sealed record Ziel(string? Schema, string Tabelle)
    {
    }

    /// <summary>
    /// Tabellen fills Spalten while it groups the catalog columns.
    /// </summary>
    private sealed record Tabelle(string Schema, string Name, List<Katalogspalte> Spalten)
    {
    }
}
