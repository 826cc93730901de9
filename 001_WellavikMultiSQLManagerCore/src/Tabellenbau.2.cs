namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Was aus den Spalten einer Tabelle und dem, was die Oberfläche vor hat, an SQL entsteht.
/// </summary>
/// <remarks>
/// Hier wohnt die Abfrage, die alle Bereiche des Verwalters bauen, damit genau das isoliert
/// geprüft wird, was sonst bei jedem im Programm aufgebauten Satz neu erfunden werden müsste.
/// </remarks>
public static class Tabellenbau
{
    /// <summary>Wie viele Spalten eine Tabelle in der Übersicht höchstens erhält.</summary>
    public const int MaximaleSpalten = 1024;

    /// <summary>Wie lang ein Filter sein darf.</summary>
    public const int MaximalerFilter = 4000;

    /// <summary>Ob eine Tabelle gleich bearbeitbar ist, und wenn nicht, warum.</summary>
    /// <param name="spalten">Die Spalten der Tabelle.</param>
    /// <param name="grund">Der Text, den die Oberfläche zeigt; leer, wenn es geht.</param>
    public static bool Bearbeitbar(IReadOnlyList<Tabellenspalte> spalten, out string grund)
    {
        ArgumentNullException.ThrowIfNull(spalten);

        // One key column is enough for a table to count as editable. Composite keys are handled in
        // Schluesselbedingung.
        foreach (var spalte in spalten)
        {
            if (spalte.Schluessel)
            {
                grund = "";

                return true;
            }
        }

        grund = "Die Tabelle hat keinen Primärschlüssel; ihre Zeilen lassen sich nur "
            + "ansehen, nicht bearbeiten.";

        return false;
    }

    /// <summary>Der Satz, der die Tabelle als Datenabfrage durchsucht.</summary>
    /// <param name="d">Die Datenbank, in der die Abfrage läuft.</param>
    /// <param name="tabelle">Die Tabelle selbst, schon in ihrer aufgeführten Form.</param>
    /// <param name="spalten">Die Spalten der Tabelle.</param>
    /// <param name="entwurf">Was darin ausgewählt ist.</param>
    public static string Auswahl(
        SqlDialekt d, string tabelle, IReadOnlyList<Tabellenspalte> spalten, Abfrageentwurf entwurf)
    {
        ArgumentNullException.ThrowIfNull(d);
        ArgumentException.ThrowIfNullOrEmpty(tabelle);
        ArgumentNullException.ThrowIfNull(spalten);
        ArgumentNullException.ThrowIfNull(entwurf);

        // A null list of columns counts as invalid, just like one with too many. The cap bounds
        // the length of the statement.
        if (entwurf.Spalten is null || entwurf.Spalten.Count > MaximaleSpalten)
        {
            throw new ArgumentException(
                $"Ein Entwurf hat höchstens {MaximaleSpalten} Spalten.", nameof(entwurf));
        }

        // Zeilen may be null, meaning no limit. Only 0 or a negative value is rejected.
        if (entwurf.Zeilen is < 1)
        {
            throw new ArgumentException(
                "Die Zahl der Zeilen muss grösser als 0 sein.", nameof(entwurf));
        }

        var ausgabe = new List<string>();
        var filter = new List<string>();
        // Die Bedingung an eine errechnete Spalte steht nie im Satz der Zeilenauswahl: sie
        // versteckte sonst Zeilen, ehe sie zu Gruppen werden. Sie kommt hinter HAVING.
        var zusammenfassung = new List<string>();
        var gruppieren = new List<string>();
        var sortieren = new List<(int Folge, int Spalte, string Teil)>();
        for (var nr = 0; nr < entwurf.Spalten.Count; nr++)
        {
            var auswahl = entwurf.Spalten[nr]
                ?? throw new ArgumentException("Der Entwurf enthält eine leere Spalte.", nameof(entwurf));
            var spalte = Finde(spalten, auswahl.Spalte);
            var bild = d.Bezeichner(spalte.Name);
            // When grouping is on, a column with no aggregate becomes a GROUP BY column. This way
            // every output column is either grouped or aggregated.
            var art = entwurf.Gruppieren && auswahl.Gruppierung is Gruppierung.Keine
                ? Gruppierung.GruppierenNach
                : auswahl.Gruppierung;
            // Without grouping, the plain identifier is used and every aggregate setting is
            // ignored.
            var ausdruck = entwurf.Gruppieren ? Aggregat(art, bild) : bild;
            // "errechnet" means the column carries an aggregate. Only those columns take a default
            // alias and send their filter to HAVING.
            var errechnet = entwurf.Gruppieren && art is not Gruppierung.GruppierenNach;
            if (entwurf.Gruppieren && art is Gruppierung.GruppierenNach)
            {
                gruppieren.Add(bild);
            }

            if (auswahl.Ausgabe)
            {
                var alias = !string.IsNullOrWhiteSpace(auswahl.Alias)
                    ? auswahl.Alias.Trim()
                    : errechnet ? Aggregatname(art) + " von " + spalte.Name : null;
                ausgabe.Add(alias is null ? ausdruck : ausdruck + " AS " + d.Bezeichner(alias));
            }

            if (!string.IsNullOrWhiteSpace(auswahl.Filter))
            {
                (errechnet ? zusammenfassung : filter).Add("(" + Bedingung(d, spalte, ausdruck, auswahl.Filter) + ")");
            }

            if (auswahl.Sortierung is not Sortierung.Keine)
            {
                sortieren.Add((
                        auswahl.Sortierfolge,
                        nr,
                        ausdruck + (auswahl.Sortierung is Sortierung.Absteigend ? " DESC" : "")));
            }
        }

        // A SELECT needs at least one column. Columns used only for filtering or sorting do not
        // count.
        if (ausgabe.Count == 0)
        {
            throw new ArgumentException(
                "Keine Spalte steht in der Ausgabe.", nameof(entwurf));
        }

        var satz = new System.Text.StringBuilder("SELECT ");
        if (entwurf.Eindeutig)
        {
            satz.Append("DISTINCT ");
        }

        // TOP goes right after SELECT and DISTINCT, before the column list. LIMIT goes at the very
        // end. A dialect with neither kind gets no limit, and null Zeilen means no limit.
        if (entwurf.Zeilen is { } zahl && d.Begrenzung is Zeilenbegrenzung.TopNachSelect)
        {
            satz.Append("TOP (")
                .Append(zahl.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(") ");
        }

        satz.AppendJoin(", ", ausgabe).Append("\nFROM ").Append(tabelle);
        if (filter.Count > 0)
        {
            satz.Append("\nWHERE ").AppendJoin(" AND ", filter);
        }

        if (gruppieren.Count > 0)
        {
            satz.Append("\nGROUP BY ").AppendJoin(", ", gruppieren);
        }

        if (zusammenfassung.Count > 0)
        {
            satz.Append("\nHAVING ").AppendJoin(" AND ", zusammenfassung);
        }

        if (sortieren.Count > 0)
        {
            // Sorting goes by Sortierfolge first, then by position in the design. For example,
            // Folge 2 on column 0 and Folge 1 on column 3 give "ORDER BY c3, c0". With equal
            // Folge, the position decides.
            sortieren.Sort((x, y) => x.Folge != y.Folge ? x.Folge.CompareTo(y.Folge) : x.Spalte.CompareTo(y.Spalte));
            satz.Append("\nORDER BY ");
            for (var nr = 0; nr < sortieren.Count; nr++)
            {
                satz.Append(nr > 0 ? ", " : "").Append(sortieren[nr].Teil);
            }
        }

        if (entwurf.Zeilen is { } hoechstens && d.Begrenzung is Zeilenbegrenzung.Limit)
        {
            satz.Append("\nLIMIT ")
                .Append(hoechstens.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        return satz.ToString();
    }

    /// <summary>Der Satz, der eine geänderte Zeile rückschreibt.</summary>
    /// <param name="d">Die Datenbank, in der er gehen soll.</param>
    /// <param name="tabelle">Die Tabelle, schon in ihrer aufgeführten Form.</param>
    /// <param name="spalten">Die Spalten der Tabelle, in der aufgeführten Reihenfolge.</param>
    /// <param name="schluessel">Der Primärschlüssel, ein Wert je Schlüsselspalte als Text.</param>
    /// <param name="werte">Die neuen Werte, ein Wert je Spalte als Text.</param>
    /// <remarks>
    /// Jeder Wert geht über <see cref="SqlDialekt.Literal"/>; der Spaltenname kommt nur vom Lesen
    /// dieser Spalten und wird über <see cref="SqlDialekt.Bezeichner"/> gemacht, nie anders
    /// zusammengesetzt. Der neue Wert darf nur eine Spalte sein, die die Datenbank bei
    /// <c>INSERT</c> und <c>UPDATE</c> annehmen würde (<see cref="Tabellenspalte.Schreibbar"/>).
    /// Die Zeile ist über ihren Primärschlüssel bestimmt; ohne einen ist die Tabelle nicht
    /// bearbeitbar (<see cref="Bearbeitbar"/>). Ein fehlender Schlüsselwert (null) wird mit
    /// <c>IS NULL</c> gesucht.
    /// </remarks>
    public static string Aendern(
        SqlDialekt d, string tabelle, IReadOnlyList<Tabellenspalte> spalten,
        IReadOnlyDictionary<string, string> schluessel, IReadOnlyDictionary<string, string> werte)
    {
        ArgumentNullException.ThrowIfNull(d);
        ArgumentNullException.ThrowIfNull(werte);

        var bedingung = Schluesselbedingung(d, spalten, schluessel);
        var zuweisungen = Zuweisungen(d, spalten, werte);
        // An UPDATE with an empty SET would not be valid SQL, so nothing to change is an error.
        if (zuweisungen.Count == 0)
        {
            throw new ArgumentException("Es gibt keinen Wert zu ändern.", nameof(werte));
        }

        var satz = new System.Text.StringBuilder("UPDATE ").Append(tabelle).Append("\nSET ");
        for (var nr = 0; nr < zuweisungen.Count; nr++)
        {
            satz.Append(nr > 0 ? ", " : "").Append(zuweisungen[nr].Spalte)
                .Append(" = ").Append(zuweisungen[nr].Wert);
        }

        return satz.Append("\nWHERE ").Append(bedingung).ToString();
    }

    /// <summary>Der Satz, der eine neue Zeile in die Tabelle einfügt.</summary>
    /// <param name="d">Die Datenbank, in der er gehen soll.</param>
    /// <param name="tabelle">Die Tabelle, schon in ihrer aufgeführten Form.</param>
    /// <param name="spalten">Die Spalten der Tabelle, in der aufgeführten Reihenfolge.</param>
    /// <param name="werte">Die Werte, ein Wert je Spalte als Text; fehlende Spalten übernimmt die
    /// Engine.</param>
    /// <remarks>
    /// Ist kein Wert eingetragen, wird die leere Zeile des Dialekts eingefügt
    /// (<see cref="SqlDialekt.LeereZeile"/>), damit die Engine alle Werte selbst einträgt. Sind
    /// nur einige Werte eingetragen, stehen nur ihre Spalten in der Anweisung; die übrigen macht
    /// die Engine selbst: die belegt ihren eigenen Schlüssel und übernimmt die Vorgabe einer
    /// Spalte, die sie hat. Was sie nicht alleine schafft — eine Spalte ohne Vorgabe, die nicht
    /// NULL nehmen darf —, lehnt sie ab.
    /// </remarks>
    public static string Einfuegen(
        SqlDialekt d, string tabelle, IReadOnlyList<Tabellenspalte> spalten,
        IReadOnlyDictionary<string, string> werte)
    {
        ArgumentNullException.ThrowIfNull(d);
        ArgumentException.ThrowIfNullOrEmpty(tabelle);

        var zuweisungen = Zuweisungen(d, spalten, werte);
        if (zuweisungen.Count == 0)
        {
            // With no values, the engine fills every column from its defaults and its own key.
            return "INSERT INTO " + tabelle + " " + d.LeereZeile;
        }

        var satz = new System.Text.StringBuilder("INSERT INTO ").Append(tabelle).Append(" (");
        for (var nr = 0; nr < zuweisungen.Count; nr++)
        {
            satz.Append(nr > 0 ? ", " : "").Append(zuweisungen[nr].Spalte);
        }

        satz.Append(")\nVALUES (");
        for (var nr = 0; nr < zuweisungen.Count; nr++)
        {
            satz.Append(nr > 0 ? ", " : "").Append(zuweisungen[nr].Wert);
        }

        return satz.Append(')').ToString();
    }

    /// <summary>Der Satz, der eine Zeile aus der Tabelle löscht.</summary>
    /// <param name="d">Die Datenbank, in der er gehen soll.</param>
    /// <param name="tabelle">Die Tabelle, schon in ihrer aufgeführten Form.</param>
    /// <param name="spalten">Die Spalten der Tabelle.</param>
    /// <param name="schluessel">Der Primärschlüssel, ein Wert je Schlüsselspalte als Text.</param>
    public static string Loeschen(
        SqlDialekt d, string tabelle, IReadOnlyList<Tabellenspalte> spalten,
        IReadOnlyDictionary<string, string> schluessel)
    {
        ArgumentNullException.ThrowIfNull(d);

        return "DELETE FROM " + tabelle + "\nWHERE " + Schluesselbedingung(d, spalten, schluessel);
    }

    private static Tabellenspalte Finde(IReadOnlyList<Tabellenspalte> spalten, string name)
    {
        foreach (var spalte in spalten)
        {
            // Column names are compared ordinally, so case must match exactly.
            if (string.Equals(spalte.Name, name, StringComparison.Ordinal))
            {
                return spalte;
            }
        }

        // The name in the message is cut to 64 characters so that a long input cannot swell the
        // text shown to the user.
        var anzeige = name is null ? "(leer)" : name.Length > 64 ? name[..64] + "…" : name;
        throw new ArgumentException($"Die Spalte „{anzeige}“ gibt es in der Tabelle nicht.", nameof(spalten));
    }

    private static string Aggregat(Gruppierung art, string name) => art switch
    {
        Gruppierung.Anzahl => "COUNT(" + name + ")",
        Gruppierung.Summe => "SUM(" + name + ")",
        Gruppierung.Minimum => "MIN(" + name + ")",
        Gruppierung.Maximum => "MAX(" + name + ")",
        Gruppierung.Mittelwert => "AVG(" + name + ")",
        _ => name,
    };

    private static string Aggregatname(Gruppierung art) => art switch
    {
        Gruppierung.Anzahl => "Anzahl",
        Gruppierung.Summe => "Summe",
        Gruppierung.Minimum => "Minimum",
        Gruppierung.Maximum => "Maximum",
        Gruppierung.Mittelwert => "Mittelwert",
        _ => "Wert",
    };

    private static readonly string[] Vergleiche =
        ["=", "<", ">", "!", "LIKE ", "NOT ", "IN ", "IN(", "IS ", "BETWEEN "];

    private static string Bedingung(SqlDialekt d, Tabellenspalte spalte, string ausdruck, string filter)
    {
        // The limit applies to the trimmed filter, so surrounding spaces do not count toward the
        // 4000 characters.
        var bedingung = filter.Trim();
        if (bedingung.Length > MaximalerFilter)
        {
            throw new ArgumentException(
                $"Der Filter der Spalte „{spalte.Name}“ ist länger als {MaximalerFilter} Zeichen.",
                nameof(filter));
        }

        // A filter that starts with an operator is used as written, after PruefeAnhang. For
        // example, "> 5" gives "Preis > 5". Any other text is a value compared by equality through
        // Literal, so "Berlin" gives "Ort = " followed by the dialect's literal. The match is on
        // the upper-cased copy, so "like" counts as well. "!" covers "!=". "IN " and "IN(" cover
        // both spacings.
        var bild = bedingung.ToUpperInvariant();
        foreach (var vergleich in Vergleiche)
        {
            if (bild.StartsWith(vergleich, StringComparison.Ordinal))
            {
                PruefeAnhang(bedingung, spalte.Name);

                return ausdruck + " " + bedingung;
            }
        }

        return ausdruck + " = " + d.Literal(bedingung, spalte);
    }

    /// <summary>Weist ab, was den Filter aus seiner Prüfung herauszieht.</summary>
    /// <remarks>
    /// Der Filter wird als Vergleich im Satz geprüft und dann, so wie er ist, dahintergesetzt.
    /// Ohne diese Prüfung stünde ein Semikolon vor jeder weiteren Anweisung, und ein Kommentar
    /// schluckte den Rest des Satzes. Die Zeichenfolgen im Filter hier sind nur auf ein
    /// geschlossenes Ende geprüft.
    /// </remarks>
    private static void PruefeAnhang(string filter, string spalte)
    {
        char? begrenzt = null;
        var tiefe = 0;
        for (var nr = 0; nr < filter.Length; nr++)
        {
            var zeichen = filter[nr];
            // Inside a quoted string or a bracketed name, only the closing character counts, so a
            // ';' or "--" there is accepted. A doubled quote such as 'it''s' closes the string and
            // opens it again at once, so the scan stays in step.
            if (begrenzt is { } ende)
            {
                if (zeichen == ende)
                {
                    begrenzt = null;
                }

                continue;
            }

            switch (zeichen)
            {
                case '"' or '\'' or '`':
                    begrenzt = zeichen;
                    break;

                case '[':
                    begrenzt = ']';
                    break;

                case '(':
                    tiefe++;
                    break;

                case ')':
                    if (--tiefe < 0)
                    {
                        throw new ArgumentException(
                            $"Im Filter der Spalte „{spalte}“ sind die Klammern nicht ausgeglichen.",
                            nameof(filter));
                    }

                    break;

                case ';':
                    throw new ArgumentException(
                        $"Der Filter der Spalte „{spalte}“ darf keine weitere Anweisung anhängen (;).",
                        nameof(filter));

                case '-' when nr + 1 < filter.Length && filter[nr + 1] == '-':
                    throw new ArgumentException(
                        $"Der Filter der Spalte „{spalte}“ darf keinen Kommentar enthalten (--).",
                        nameof(filter));

                case '/' when nr + 1 < filter.Length && filter[nr + 1] == '*':
                    throw new ArgumentException(
                        $"Der Filter der Spalte „{spalte}“ darf keinen Kommentar enthalten (/*).",
                        nameof(filter));

                case '#':
                    throw new ArgumentException(
                        $"Der Filter der Spalte „{spalte}“ darf keinen Kommentar enthalten (#).",
                        nameof(filter));
            }
        }

        if (tiefe != 0)
        {
            throw new ArgumentException(
                $"Im Filter der Spalte „{spalte}“ sind die Klammern nicht ausgeglichen.",
                nameof(filter));
        }

        // An unclosed quote would make everything after the filter in the statement part of the
        // string, so it is rejected.
        if (begrenzt is not null)
        {
            throw new ArgumentException(
                $"Im Filter der Spalte „{spalte}“ ist eine Zeichenfolge oder ein Bezeichner nicht geschlossen.",
                nameof(filter));
        }
    }

    private static string Schluesselbedingung(
        SqlDialekt d, IReadOnlyList<Tabellenspalte> spalten,
        IReadOnlyDictionary<string, string> schluessel)
    {
        ArgumentNullException.ThrowIfNull(spalten);
        ArgumentNullException.ThrowIfNull(schluessel);

        // This check ensures there is at least one key column, so the WHERE condition is never
        // empty. Without it, UPDATE and DELETE would reach every row.
        if (!Bearbeitbar(spalten, out var warum))
        {
            throw new ArgumentException(warum, nameof(spalten));
        }

        var bedingung = new List<string>();
        foreach (var spalte in spalten)
        {
            if (!spalte.Schluessel)
            {
                continue;
            }

            if (!schluessel.TryGetValue(spalte.Name, out var wert))
            {
                throw new ArgumentException(
                    "Der Wert der Schlüsselspalte „" + spalte.Name + "“ fehlt.", nameof(schluessel));
            }

            // A NULL key value is matched with IS NULL, because "= NULL" matches no row.
            var verglichen = d.Bezeichner(spalte.Name)
                + (wert is null ? " IS NULL" : " = " + d.Literal(wert, spalte));

            bedingung.Add(verglichen);
        }

        // All key columns are joined with AND, so a composite key picks out exactly one row.
        return string.Join(" AND ", bedingung);
    }

    private static List<(string Spalte, string Wert)> Zuweisungen(
        SqlDialekt d, IReadOnlyList<Tabellenspalte> spalten, IReadOnlyDictionary<string, string> werte)
    {
        ArgumentNullException.ThrowIfNull(spalten);
        ArgumentNullException.ThrowIfNull(werte);

        if (werte.Count > MaximaleSpalten)
        {
            throw new ArgumentException($"Höchstens {MaximaleSpalten} Werte.", nameof(werte));
        }

        // Every name is checked before any text is built. An unknown column or one that cannot be
        // written rejects the whole set, not just the part after it.
        foreach (var name in werte.Keys)
        {
            var spalte = Finde(spalten, name);
            if (!spalte.Schreibbar)
            {
                throw new ArgumentException(
                    "Die Spalte „" + spalte.Name + "“ lässt sich nicht setzen "
                    + "(Identität, berechnet oder Schlüssel aus der Engine).", nameof(werte));
            }
        }

        var zuweisungen = new List<(string, string)>();

        // Nur die Spalten mit eingetragenem Wert, in der Reihenfolge der Tabelle.
        foreach (var spalte in spalten)
        {
            if (werte.TryGetValue(spalte.Name, out var text))
            {
                zuweisungen.Add((d.Bezeichner(spalte.Name), d.Literal(text, spalte)));
            }
        }

        return zuweisungen;
    }
}
