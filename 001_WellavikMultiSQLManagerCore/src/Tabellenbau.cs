/*
 * Builds the SQL text behind the table views: a SELECT over one table or over several joined
 * tables, plus the UPDATE, INSERT and DELETE statements used to edit rows. Both Auswahl overloads
 * first check their input and produce the FROM text and a resolver that maps a column name to its
 * Tabellenspalte and its SQL expression. Baue then assembles the select list, WHERE, GROUP BY,
 * HAVING, ORDER BY and the row limit. Values pass through the dialect's Literal and identifiers
 * through Bezeichner, while a filter that starts with a comparison is appended verbatim once
 * PruefeAnhang accepts it. Aendern, Einfuegen and Loeschen share Schluesselbedingung and
 * Zuweisungen, which turn away tables without a key and unknown or non-writable columns.
 */
using System.Globalization;
using System.Text;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Baut die SQL aller Tabellenansichten aus der Sicht des Servers. Der
/// Abfragenentwurf (<see cref="Abfrageentwurf"/>) wird zu einem
/// <c>SELECT</c>: Spaltenauswahl, Filter, Sortierung, Zeilenzahl und Gruppierung. Datenwerte
/// werden als Literale des Dialekts eingesetzt, die
/// Bezeichner mit dem Dialekt der Datenbank umschlossen.
/// </summary>
public static class Tabellenbau
{
    /// <summary>Höchstzahl der Spalten in der Ausgabe und im Filter.</summary>
    public const int MaximaleSpalten = 1024;

    /// <summary>Länge eines Spaltenfilters in Zeichen.</summary>
    public const int MaximalerFilter = 4000;

    /// <summary>Wie viele Tabellen ein Entwurf zusammenführen darf.</summary>
    public const int MaximaleTabellen = 32;

    /// <summary>
    /// Ob die Zeilen einer Tabelle geändert werden können: nur mit einem Primärschlüssel.
    /// </summary>
    public static bool Bearbeitbar(IReadOnlyList<Tabellenspalte> spalten, out string grund)
    {
        ArgumentNullException.ThrowIfNull(spalten);
        foreach (Tabellenspalte spalte in spalten)
        {
            // The first key column ends the search. An empty list, or one with no key column,
            // falls through to the reason below.
            if (spalte.Schluessel) { grund = ""; return true; }
        }
        grund = "Die Tabelle hat keinen Primärschlüssel; ihre Zeilen lassen sich nur ansehen, nicht bearbeiten.";
        return false;
    }

    /// <summary>
    /// Baut einen <c>SELECT</c> aus dem Entwurf über genau einer Tabelle. Namen, die es nicht gibt,
    /// und Filter, die anhängen statt vergleichen, werden abgelehnt.
    /// </summary>
    /// <param name="d">Der Dialekt der Datenbank.</param>
    /// <param name="tabelle">Die umschlossene Tabelle aus der Sicht des Servers.</param>
    /// <param name="spalten">Die Spalten der Tabelle.</param>
    /// <param name="entwurf">Der Entwurf aus dem Formular.</param>
    public static string Auswahl(
        SqlDialekt d,
        string tabelle,
        IReadOnlyList<Tabellenspalte> spalten,
        Abfrageentwurf entwurf)
    {
        ArgumentNullException.ThrowIfNull(d);
        ArgumentException.ThrowIfNullOrEmpty(tabelle);
        ArgumentNullException.ThrowIfNull(spalten);
        ArgumentNullException.ThrowIfNull(entwurf);
        // The resolver matches the name exactly (ordinal, case-sensitive) through Finde. It
        // returns the bare quoted column name with no table prefix, since only one table is
        // involved.
        return Baue(d, tabelle, entwurf, name =>
            {
                var spalte = Finde(spalten, name);
                return (spalte, d.Bezeichner(spalte.Name));
            });
    }

    /// <summary>
    /// Baut einen <c>SELECT</c> aus dem Entwurf über zusammengeführte Tabellen: die Tabellen mit
    /// ihren Aliasen werden durch die Verknüpfungen miteinander verbunden (<see cref="Mehrtabellenentwurf"/>).
    /// </summary>
    public static string Auswahl(SqlDialekt d, Mehrtabellenentwurf m)
    {
        ArgumentNullException.ThrowIfNull(d);
        ArgumentNullException.ThrowIfNull(m);
        // The pattern also rejects a null list. For example, 0 or 33 tables throw.
        if (m.Tabellen is not { Count: >= 1 and <= MaximaleTabellen })
        {
            throw new ArgumentException($"Ein Entwurf hat 1 bis {MaximaleTabellen} Tabellen.", nameof(m));
        }
        // Aliases are compared case-insensitively, so "a" and "A" collide. Folge is the table's
        // position in the list and decides which side of a link counts as earlier.
        var nachAlias = new Dictionary<string, (Entwurfstabelle T, int Folge)>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < m.Tabellen.Count; i++)
        {
            var t = m.Tabellen[i]
                ?? throw new ArgumentException("Der Entwurf enthält eine leere Tabelle.", nameof(m));
            // The 128-character limit is checked on the untrimmed alias. Lookups and the SQL use
            // the trimmed alias.
            if (string.IsNullOrWhiteSpace(t.Alias) || t.Alias.Length > 128
                || string.IsNullOrEmpty(t.Name) || t.Spalten == null)
            {
                throw new ArgumentException(
                    "Jede Tabelle braucht Namen, Spalten und einen Alias (höchstens 128 Zeichen).", nameof(m));
            }
            // TryAdd fails on a second table with the same trimmed alias, which would make
            // Alias.Spalte references ambiguous.
            if (!nachAlias.TryAdd(t.Alias.Trim(), (t, i)))
            {
                throw new ArgumentException("Der Alias „" + t.Alias + "“ kommt mehrfach vor.", nameof(m));
            }
        }
        // Null links count as none, so only a one-table design can then succeed, because every
        // further table needs a link.
        var verknuepfungen = m.Verknuepfungen ?? [];
        // The first table's name is used as given. Only its alias is quoted here.
        var von = new StringBuilder(m.Tabellen[0].Name).Append(" AS ").Append(d.Bezeichner(m.Tabellen[0].Alias.Trim()));
        // Jede weitere Tabelle hängt über ihre Verknüpfungen an früheren Tabellen. Die Art der ersten
        // passenden Verknüpfung bestimmt den JOIN, gesehen von der früheren Tabelle aus.
        for (var i = 1; i < m.Tabellen.Count; i++)
        {
            var bedingungen = new List<string>();
            var art = (string?)null;
            // For table i, a link counts only if one side is table i and the other side is an
            // earlier table. Links within a single table or between two earlier tables add nothing
            // here.
            foreach (var v in verknuepfungen)
            {
                // Both sides are resolved for every link on every pass, so a link naming an
                // unknown alias or column throws even when it does not concern table i. With a
                // single table this loop never runs and links are not checked.
                var l = Paar(v.Links);
                var r = Paar(v.Rechts);
                (Entwurfstabelle Tabelle, int Folge, Tabellenspalte Spalte) alt;
                (Entwurfstabelle Tabelle, int Folge, Tabellenspalte Spalte) neu;
                // alt is always the earlier table and neu is table i, so each condition reads
                // earlier = new.
                if (l.Folge == i && r.Folge < i) { alt = r; neu = l; }
                else if (r.Folge == i && l.Folge < i) { alt = l; neu = r; }
                else continue;
                bedingungen.Add(Spalte(alt.Tabelle, alt.Spalte) + " = " + Spalte(neu.Tabelle, neu.Spalte));
                // Only the first matching link sets the join type, and later links add ON
                // conditions only. Example: Links with its right side on table i gives LEFT JOIN,
                // which keeps every row of the earlier table. The same link written the other way
                // round gives RIGHT JOIN. Any other value gives INNER JOIN.
                art ??= v.Art switch
                {
                    Verknuepfungsart.Links => r.Folge == i ? "LEFT JOIN" : "RIGHT JOIN",
                    Verknuepfungsart.Rechts => r.Folge == i ? "RIGHT JOIN" : "LEFT JOIN",
                    Verknuepfungsart.Voll => "FULL JOIN",
                    _ => "INNER JOIN",
                };
            }
            // A table with no condition would make an ON clause without a comparison.
            if (bedingungen.Count == 0)
            {
                throw new ArgumentException(
                    "Die Tabelle „" + m.Tabellen[i].Alias + "“ ist mit keiner früheren verknüpft.", nameof(m));
            }
            von.Append('\n').Append(art).Append(' ').Append(m.Tabellen[i].Name)
                .Append(" AS ").Append(d.Bezeichner(m.Tabellen[i].Alias.Trim()))
                .Append(" ON ").AppendJoin(" AND ", bedingungen);
        }
        // A missing Entwurf throws. In the joined case every column name must take the form
        // Alias.Spalte; for example "k.Name" becomes d.Bezeichner("k") + "." +
        // d.Bezeichner("Name").
        return Baue(d, von.ToString(), m.Entwurf ?? throw new ArgumentException("Der Kriterienbereich fehlt.", nameof(m)), name =>
        {
            var (tabelle, folge, spalte) = Paar(name);
            return (spalte, Spalte(tabelle, spalte));
        });
        // Eine Spalte als Alias.Spalte im SQL.
        // Text nennt die Spalte als Alias.Spalte.
        string Spalte(Entwurfstabelle t, Tabellenspalte s) => d.Bezeichner(t.Alias.Trim()) + "." + d.Bezeichner(s.Name);
        (Entwurfstabelle Tabelle, int Folge, Tabellenspalte Spalte) Paar(string text)
        {
            // A null text is treated as empty, which gives -1. punkt <= 0 rejects text with no dot
            // or with a leading dot. The split happens at the first dot, so "a.b.c" means alias
            // "a" and column "b.c".
            var punkt = (text ?? "").IndexOf('.', StringComparison.Ordinal);
            if (punkt <= 0 || !nachAlias.TryGetValue(text![..punkt].Trim(), out var t))
            {
                throw new ArgumentException(
                    "„" + text + "“ nennt keine Tabelle des Entwurfs (Alias.Spalte).", nameof(m));
            }
            // Alias and column part are trimmed, but the column name must then match exactly.
            return (t.T, t.Folge, Finde(t.T.Spalten, text[(punkt + 1)..].Trim()));
        }
    }

    // Der Rumpf der Auswahl — Spalten, Filter, Sortierung, Zeilenbegrenzung — ist für eine Tabelle
    // und für mehrere gleich; die Namen der Spalten löst die aufrufende Seite auf.
    private static string Baue(SqlDialekt d, string von, Abfrageentwurf entwurf,
        Func<string, (Tabellenspalte Spalte, string Text)> spalte)
    {
        // An empty column list passes here but fails later, when no output column is found.
        if (entwurf.Spalten == null || entwurf.Spalten.Count > MaximaleSpalten)
        {
            throw new ArgumentException($"Ein Entwurf hat höchstens {MaximaleSpalten} Spalten.", nameof(entwurf));
        }
        // Zeilen is nullable: null means no limit, while 0 or a negative number throws.
        if (entwurf.Zeilen is <= 0)
        {
            throw new ArgumentException("Die Zahl der Zeilen muss grösser als 0 sein.", nameof(entwurf));
        }
        var ausgabe = new List<string>();
        var wo = new List<string>();
        var nachDerGruppe = new List<string>();
        var gruppe = new List<string>();
        var sortierung = new List<(int Folge, int Spaltenfolge, string Text)>();
        for (var i = 0; i < entwurf.Spalten.Count; i++)
        {
            var roh = entwurf.Spalten[i] ?? throw new ArgumentException(
                "Der Entwurf enthält eine leere Spalte.", nameof(entwurf));
            // The resolver throws for a name the table or design does not have.
            var (tabellenspalte, ausdruck) = spalte(roh.Spalte);
            // With grouping on, a column with no aggregate becomes a GROUP BY column. This way
            // every output column is either grouped or aggregated.
            var art = entwurf.Gruppieren && roh.Gruppierung == Gruppierung.Keine
                ? Gruppierung.GruppierenNach : roh.Gruppierung;
            // text is the aggregated expression, for example SUM(x), or the plain expression.
            // Output, filter and sorting all use it.
            var text = entwurf.Gruppieren ? Aggregat(art, ausdruck) : ausdruck;
            // Aggregated columns send their filters to HAVING, because an aggregate cannot be
            // tested in WHERE.
            var fasst = entwurf.Gruppieren && art != Gruppierung.GruppierenNach;
            if (entwurf.Gruppieren && art == Gruppierung.GruppierenNach)
            {
                gruppe.Add(ausdruck);
            }
            if (roh.Ausgabe)
            {
                // An explicit alias wins. Otherwise an aggregated column gets a generated name,
                // for example Summe with column Preis gives "Summe von Preis". A plain column gets
                // no AS.
                var als = !string.IsNullOrWhiteSpace(roh.Alias)
                    ? roh.Alias.Trim()
                    : fasst ? Aggregatname(art) + " von " + tabellenspalte.Name : null;
                ausgabe.Add(als == null ? text : text + " AS " + d.Bezeichner(als));
            }
            // Each condition is wrapped in parentheses, so a filter containing OR keeps its
            // meaning when conditions are joined with AND.
            if (!string.IsNullOrWhiteSpace(roh.Filter))
            {
                (fasst ? nachDerGruppe : wo).Add("(" + Bedingung(d, tabellenspalte, text, roh.Filter) + ")");
            }
            // The column index is kept alongside Sortierfolge to break ties.
            if (roh.Sortierung != Sortierung.Keine)
            {
                sortierung.Add((roh.Sortierfolge, i,
                    text + (roh.Sortierung == Sortierung.Absteigend ? " DESC" : "")));
            }
        }
        // Columns that are only filtered or sorted still leave the select list empty, which is not
        // valid SQL.
        if (ausgabe.Count == 0)
        {
            throw new ArgumentException("Keine Spalte steht in der Ausgabe.", nameof(entwurf));
        }
        var sql = new StringBuilder("SELECT ");
        if (entwurf.Eindeutig)
        {
            sql.Append("DISTINCT ");
        }
        // TOP goes straight after DISTINCT, while LIMIT goes at the very end. Example: Zeilen =
        // 100 gives "SELECT DISTINCT TOP (100) …" or "…\nLIMIT 100". The invariant culture keeps
        // the digits independent of the current culture.
        if (entwurf.Zeilen is int zeilen && d.Begrenzung == Zeilenbegrenzung.Top)
        {
            sql.Append("TOP (").Append(zeilen.ToString(CultureInfo.InvariantCulture)).Append(") ");
        }
        // The clauses are appended in the order SQL requires: FROM, WHERE, GROUP BY, HAVING, ORDER
        // BY.
        sql.AppendJoin(", ", ausgabe).Append("\nFROM ").Append(von);
        if (wo.Count > 0)
        {
            sql.Append("\nWHERE ").AppendJoin(" AND ", wo);
        }
        if (gruppe.Count > 0)
        {
            sql.Append("\nGROUP BY ").AppendJoin(", ", gruppe);
        }
        if (nachDerGruppe.Count > 0)
        {
            sql.Append("\nHAVING ").AppendJoin(" AND ", nachDerGruppe);
        }
        if (sortierung.Count > 0)
        {
            // Entries are ordered by Sortierfolge, then by column position. Example: Sortierfolge
            // 2 on column 0 and 1 on column 3 puts column 3 first. The position is unique, so the
            // result does not depend on the sort's stability.
            sortierung.Sort((x, y) => x.Folge != y.Folge
                ? x.Folge.CompareTo(y.Folge) : x.Spaltenfolge.CompareTo(y.Spaltenfolge));
            sql.Append("\nORDER BY ");
            for (var i = 0; i < sortierung.Count; i++)
            {
                sql.Append(i > 0 ? ", " : "").Append(sortierung[i].Text);
            }
        }
        if (entwurf.Zeilen is int z && d.Begrenzung == Zeilenbegrenzung.Limit)
        {
            sql.Append("\nLIMIT ").Append(z.ToString(CultureInfo.InvariantCulture));
        }
        return sql.ToString();
    }

    /// <summary>
    /// Baut <c>UPDATE</c> aus den geänderten Spalten; die Zeile wird über den
    /// Primärschlüssel (Spalte und bisheriger Wert) gefunden.
    /// </summary>
    public static string Aendern(
        SqlDialekt d,
        string tabelle,
        IReadOnlyList<Tabellenspalte> spalten,
        IReadOnlyDictionary<string, string> schluessel,
        IReadOnlyDictionary<string, string> werte)
    {
        ArgumentNullException.ThrowIfNull(d);
        ArgumentNullException.ThrowIfNull(werte);
        // The key condition is built first. It throws when the table has no primary key or a key
        // value is missing, before any value is checked.
        var bedingung = Schluesselbedingung(d, spalten, schluessel);
        var zuweisungen = Zuweisungen(d, spalten, werte);
        // An UPDATE without a SET list would be invalid SQL.
        if (zuweisungen.Count == 0)
        {
            throw new ArgumentException("Es gibt keinen Wert zu ändern.", nameof(werte));
        }
        // The table text is used as given and is not quoted here.
        var sql = new StringBuilder("UPDATE ").Append(tabelle).Append("\nSET ");
        for (var i = 0; i < zuweisungen.Count; i++)
        {
            sql.Append(i > 0 ? ", " : "").Append(zuweisungen[i].Spalte).Append(" = ").Append(zuweisungen[i].Literal);
        }
        return sql.Append("\nWHERE ").Append(bedingung).ToString();
    }

    /// <summary>
    /// Baut <c>INSERT INTO t (spalten) VALUES (literale)</c> aus den <em>gesetzten</em>
    /// schreibbaren Spalten; <see cref="SqlDialekt.LeereZeile"/> greift, wenn keine.
    /// </summary>
    public static string Einfuegen(
        SqlDialekt d,
        string tabelle,
        IReadOnlyList<Tabellenspalte> spalten,
        IReadOnlyDictionary<string, string> werte)
    {
        ArgumentNullException.ThrowIfNull(d);
        ArgumentException.ThrowIfNullOrEmpty(tabelle);
        // Zuweisungen checks spalten and werte for null and rejects unknown or non-writable names.
        var zuweisungen = Zuweisungen(d, spalten, werte);
        if (zuweisungen.Count == 0)
        {
            // With no values, the dialect's LeereZeile text follows the table name.
            return "INSERT INTO " + tabelle + " " + d.LeereZeile;
        }
        var spaltenSql = new StringBuilder("INSERT INTO ").Append(tabelle).Append(" (");
        // Both loops walk the same list, so columns and literals stay paired. The order follows
        // the table's columns, not the dictionary.
        for (var i = 0; i < zuweisungen.Count; i++)
        {
            spaltenSql.Append(i > 0 ? ", " : "").Append(zuweisungen[i].Spalte);
        }
        spaltenSql.Append(")\nVALUES (");
        for (var i = 0; i < zuweisungen.Count; i++)
        {
            spaltenSql.Append(i > 0 ? ", " : "").Append(zuweisungen[i].Literal);
        }
        return spaltenSql.Append(')').ToString();
    }

    /// <summary>Baut <c>DELETE FROM t WHERE schlüssel</c>, hart am Primärschlüssel.</summary>
    public static string Loeschen(
        SqlDialekt d, string tabelle, IReadOnlyList<Tabellenspalte> spalten, IReadOnlyDictionary<string, string> schluessel)
    {
        ArgumentNullException.ThrowIfNull(d);
        // The WHERE clause covers every primary-key column, so at most the row with that key is
        // hit.
        return "DELETE FROM " + tabelle + "\nWHERE " + Schluesselbedingung(d, spalten, schluessel);
    }

    // Vergleiche, die hinter den Spaltennamen treten dürfen (alles Übrige wird als Literal verglichen).
    private static readonly string[] Vergleiche =
        ["=", "<", ">", "!", "LIKE ", "NOT ", "IN ", "IN(", "IS ", "BETWEEN "];

    /// <summary>
    /// The match is exact and ordinal. In the message a null name shows as "(leer)" and a long name
    /// is cut; for example, 100 characters become the first 64 plus "…".
    /// </summary>
    private static Tabellenspalte Finde(IReadOnlyList<Tabellenspalte> spalten, string name)
    {
        foreach (var spalte in spalten)
        {
            if (string.Equals(spalte.Name, name, StringComparison.Ordinal))
            {
                return spalte;
            }
        }
        var kurz = name == null ? "(leer)" : name.Length > 64 ? name[..64] + "…" : name;
        throw new ArgumentException("Die Spalte „" + kurz + "“ gibt es in der Tabelle nicht.", nameof(spalten));
    }

    /// <summary>
    /// GruppierenNach, Keine and any other value leave the expression unchanged.
    /// </summary>
    private static string Aggregat(Gruppierung art, string name) => art switch
    {
        Gruppierung.Anzahl => "COUNT(" + name + ")",
        Gruppierung.Summe => "SUM(" + name + ")",
        Gruppierung.Minimum => "MIN(" + name + ")",
        Gruppierung.Maximum => "MAX(" + name + ")",
        Gruppierung.Mittelwert => "AVG(" + name + ")",
        _ => name,
    };

    /// <summary>
    /// Only used for the generated alias of an aggregated column. Any other value falls back to
    /// "Wert".
    /// </summary>
    private static string Aggregatname(Gruppierung art) => art switch
    {
        Gruppierung.Anzahl => "Anzahl",
        Gruppierung.Summe => "Summe",
        Gruppierung.Minimum => "Minimum",
        Gruppierung.Maximum => "Maximum",
        Gruppierung.Mittelwert => "Mittelwert",
        _ => "Wert",
    };

    private static string Bedingung(SqlDialekt d, Tabellenspalte spalte, string ausdruck, string filter)
    {
        // Whitespace around the filter is trimmed before the 4000-character limit applies.
        var f = filter.Trim();
        if (f.Length > MaximalerFilter)
        {
            throw new ArgumentException(
                $"Der Filter der Spalte „{spalte.Name}“ ist länger als {MaximalerFilter} Zeichen.", nameof(filter));
        }
        // The prefix match runs on an uppercased copy, so "like 'a%'" matches "LIKE ", but the
        // original text is appended. "<" also covers "<=" and "<>", and "!" covers "!=". Word
        // prefixes need the space, so "INx" does not count. Example: "> 5" gives "expression > 5".
        var anfang = f.ToUpperInvariant();
        foreach (var vergleich in Vergleiche)
        {
            if (anfang.StartsWith(vergleich, StringComparison.Ordinal))
            {
                // Der Vergleich wird wörtlich angehängt; darum darf er keine weitere Anweisung
                // und keinen Kommentar enthalten.
                PruefeAnhang(f, spalte.Name);
                return ausdruck + " " + f;
            }
        }
        // Reiner Text wird als Literal mit der Spalte verglichen.
        return ausdruck + " = " + d.Literal(f, spalte);
    }

    /// <summary>
    /// Lehnt einen Filter ab, der mehr sein will als ein Vergleich: einen angehängten Befehl,
    /// einen Kommentar oder eine nicht geschlossene Zeichenfolge bzw. einen nicht geschlossenen Bezeichner.
    /// </summary>
    private static void PruefeAnhang(string filter, string spalte)
    {
        // zitat holds the character that closes the current quote. Until it appears every
        // character is skipped, so "= 'a;b'" is accepted. A doubled '' closes and at once reopens
        // the quote.
        char? zitat = null;
        var tiefe = 0;
        for (var i = 0; i < filter.Length; i++)
        {
            var c = filter[i];
            if (zitat is { } z)
            {
                if (c == z) zitat = null;
                continue;
            }
            switch (c)
            {
                case '\'' or '"' or '`': zitat = c; break;
                // A bracketed identifier is closed by ']', not by another '['.
                case '[': zitat = ']'; break;
                // tiefe counts open parentheses outside quotes.
                case '(': tiefe++; break;
                case ')':
                    // A closing parenthesis without an opening one throws at once. For example,
                    // "IN (1,2))" fails at the last ')'.
                    if (--tiefe < 0)
                    {
                        throw new ArgumentException(
                            "Im Filter der Spalte „" + spalte + "“ sind die Klammern nicht ausgeglichen.", nameof(filter));
                    }
                    break;
                case ';':
                    throw new ArgumentException(
                        "Der Filter der Spalte „" + spalte + "“ darf keine weitere Anweisung anhängen (;).", nameof(filter));
                // A single minus is accepted, for example "> -5". Only "--" outside quotes counts
                // as a comment.
                case '-' when i + 1 < filter.Length && filter[i + 1] == '-':
                    throw new ArgumentException(
                        "Der Filter der Spalte „" + spalte + "“ darf keinen Kommentar enthalten (--).", nameof(filter));
                case '/' when i + 1 < filter.Length && filter[i + 1] == '*':
                    throw new ArgumentException(
                        "Der Filter der Spalte „" + spalte + "“ darf keinen Kommentar enthalten (/*).", nameof(filter));
                case '#':
                    throw new ArgumentException(
                        "Der Filter der Spalte „" + spalte + "“ darf keinen Kommentar enthalten (#).", nameof(filter));
            }
        }
        // Example: "IN ((1,2)" ends with tiefe 1 and is rejected.
        if (tiefe != 0)
        {
            throw new ArgumentException(
                "Im Filter der Spalte „" + spalte + "“ sind die Klammern nicht ausgeglichen.", nameof(filter));
        }
        // Example: "= 'abc" ends still inside the quote.
        if (zitat != null)
        {
            throw new ArgumentException(
                "Im Filter der Spalte „" + spalte + "“ ist eine Zeichenfolge oder ein Bezeichner nicht geschlossen.", nameof(filter));
        }
    }

    private static string Schluesselbedingung(
        SqlDialekt d, IReadOnlyList<Tabellenspalte> spalten, IReadOnlyDictionary<string, string> schluessel)
    {
        ArgumentNullException.ThrowIfNull(spalten);
        ArgumentNullException.ThrowIfNull(schluessel);
        // Bearbeitbar guarantees at least one key column, so the condition below is never empty.
        if (!Bearbeitbar(spalten, out var grund))
        {
            throw new ArgumentException(grund, nameof(spalten));
        }
        var bedingungen = new List<string>();
        // Key columns appear in table order. Extra entries in schluessel are ignored. Example:
        // keys Id and Nr give "Id = 1 AND Nr = 7", with both names quoted.
        foreach (var spalte in spalten)
        {
            if (spalte.Schluessel)
            {
                if (!schluessel.TryGetValue(spalte.Name, out var wert))
                {
                    throw new ArgumentException("Der Wert der Schlüsselspalte „" + spalte.Name + "“ fehlt.", nameof(schluessel));
                }
                // A null key value becomes IS NULL, because "= NULL" matches no row.
                bedingungen.Add(d.Bezeichner(spalte.Name) + (wert == null ? " IS NULL" : " = " + d.Literal(wert, spalte)));
            }
        }
        return string.Join(" AND ", bedingungen);
    }

    private static List<(string Spalte, string Literal)> Zuweisungen(
        SqlDialekt d, IReadOnlyList<Tabellenspalte> spalten, IReadOnlyDictionary<string, string> werte)
    {
        ArgumentNullException.ThrowIfNull(spalten);
        ArgumentNullException.ThrowIfNull(werte);
        // The count is checked before any name lookup.
        if (werte.Count > MaximaleSpalten)
        {
            throw new ArgumentException($"Höchstens {MaximaleSpalten} Werte.", nameof(werte));
        }
        // Ein Name, den es nicht gibt, ist ein Fehler — sonst ginge eine Bearbeitung unbemerkt verloren.
        foreach (var name in werte.Keys)
        {
            // Every name is checked before anything is built, so one bad name rejects the whole
            // set of values.
            var spalte = Finde(spalten, name);
            if (!spalte.Schreibbar)
            {
                throw new ArgumentException(
                    "Die Spalte „" + spalte.Name + "“ lässt sich nicht setzen (Identität, berechnet oder Schlüssel aus der Engine).",
                    nameof(werte));
            }
        }
        var zuweisungen = new List<(string Spalte, string Literal)>();
        // The walk runs over the table's columns, so assignments come out in column order whatever
        // the dictionary's order.
        foreach (var spalte in spalten)
        {
            if (werte.TryGetValue(spalte.Name, out var wert))
            {
                zuweisungen.Add((d.Bezeichner(spalte.Name), d.Literal(wert, spalte)));
            }
        }
        return zuweisungen;
    }
}
