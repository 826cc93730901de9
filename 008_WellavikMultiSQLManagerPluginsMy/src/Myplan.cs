/*
 * Turns MySQL or MariaDB EXPLAIN output, either an EXPLAIN ANALYZE text tree or EXPLAIN JSON with
 * a query_block object, into an Ausfuehrungsplan built from Planknoten via Planbau. Lies chooses
 * the reader from the first non-blank characters. JSON objects become nodes recursively through
 * Knoten and Element, with a shared counter and a depth limit bounding the tree. Text lines are
 * first nested by their indentation into Zeile objects, and then each line is parsed into a node.
 * Input that cannot be read is still returned as a one-element list, holding a plan without a root
 * and with a reason.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// <para>MySQL/MariaDB liefert <c>EXPLAIN ANALYZE</c> als Textbaum:</para>
/// <code>-> Index lookup on t using i (a=1)  (cost=0.35 rows=1) (actual time=0.1..0.2 rows=1 loops=3)</code>
/// <para>Daneben wird der Plan im JSON-Format mit dem Objekt <c>query_block</c> gelesen.</para>
/// </summary>
internal static class Myplan
{
    /// <summary>
    /// Input longer than this is rejected before parsing, and the error plan still carries the full
    /// text.
    /// </summary>
    private const int Groessengrenze = 8_000_000;
    /// <summary>
    /// Applies to both readers: JSON nesting depth in Knoten and indentation level in Baum.
    /// </summary>
    private const int MaxTiefe = 200;
    /// <summary>
    /// Counts nodes across the whole plan, so one wide level can use up the limit for the rest of
    /// the tree.
    /// </summary>
    private const int MaxKnoten = 10_000;

    /// <summary>
    /// Never throws for malformed content, only for null; every failure becomes a single plan whose
    /// reason explains it.
    /// </summary>
    internal static IReadOnlyList<Ausfuehrungsplan> Lies(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length > Groessengrenze)
            return [Fehler(text, "json", $"Der Plan ist zu gross (über {Groessengrenze} Zeichen) und wurde gekürzt; er lässt sich nur als Text ansehen.")];

        // Only leading whitespace is skipped, so a tree preceded by any other text falls through
        // to the unknown-format result.
        var beginn = text.AsSpan().TrimStart();
        if (beginn.StartsWith("->", StringComparison.Ordinal))
        {
            try
            {
                return [Baum(text)];
            }
            catch (FormatException ex)
            {
                return [Fehler(text, "text", "Der Plan ist kein gültiger EXPLAIN-ANALYZE-Baum: " + ex.Message)];
            }
        }
        if (beginn.StartsWith('{') || beginn.StartsWith('['))
        {
            try
            {
                // Optionen raises the parser's depth limit so that plans up to MaxTiefe levels
                // deep are not rejected by the parser before Knoten can truncate them.
                using var json = JsonDocument.Parse(text, Optionen);
                var wurzel = json.RootElement.ValueKind == JsonValueKind.Object && json.RootElement.TryGetProperty("query_block", out var block) && block.ValueKind == JsonValueKind.Object
                    ? block
                    : throw new FormatException("Es fehlt das Objekt „query_block“.");
                // The one-element array is the node counter that all recursive calls share and
                // increment.
                var knoten = Knoten("query_block", wurzel, 1, [0]);
                // The root keeps its cost and children but loses its "Query Block" label; its
                // subtree cost also becomes the plan total.
                return [new Ausfuehrungsplan(string.Empty, knoten.Teilbaumkosten, knoten with { Operator = string.Empty }, "json", text)];
            }
            catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
            {
                return [Fehler(text, "json", "Der Plan ist kein gültiges EXPLAIN-JSON: " + ex.Message)];
            }
        }
        return [Fehler(text, "text", "Unbekanntes Planformat: erwartet wird JSON oder ein Baum mit „->“.")];
    }

    /// <summary>
    /// The plan has neither a cost nor a root, so callers can only show the raw text and the
    /// reason.
    /// </summary>
    private static Ausfuehrungsplan Fehler(string text, string format, string grund) =>
        new(string.Empty, null, null, format, text, grund);

    /// <summary>Baut einen Knoten aus einem Objekt; Arrays wie <c>nested_loop</c> sind die Kinder.</summary>
    private static Planknoten Knoten(string name, JsonElement o, int tiefe, int[] zaehler)
    {
        // Increments before the children are built, so a parent is counted ahead of its subtree.
        zaehler[0]++;
        var eigenschaften = new List<Planeigenschaft>();
        var kinder = new List<Planknoten>();
        var gekuerzt = false;
        // Every child passes through this guard: once the depth or node limit is reached, the
        // child is dropped and the parent only records that something was cut.
        void Puffere(string kindname, JsonElement wert)
        {
            if (tiefe >= MaxTiefe || zaehler[0] >= MaxKnoten)
            {
                gekuerzt = true;
                return;
            }
            kinder.Add(Knoten(kindname, wert, tiefe + 1, zaehler));
        }

        if (o.ValueKind == JsonValueKind.Array)
            foreach (var element in o.EnumerateArray())
                Element(name, element, Puffere);

        // Non-object elements enumerate a default enumerator, which yields nothing, so arrays skip
        // this loop.
        foreach (var eigenschaft in o.ValueKind == JsonValueKind.Object ? o.EnumerateObject() : default)
        {
            switch (eigenschaft.Value.ValueKind)
            {
                // Cost details are flattened into properties such as "cost_info.read_cost" instead
                // of becoming a child node.
                case JsonValueKind.Object when eigenschaft.Name == "cost_info":
                    foreach (var posten in eigenschaft.Value.EnumerateObject())
                    {
                        var wert = Text(posten.Value);
                        if (wert is not null)
                            eigenschaften.Add(new Planeigenschaft("cost_info." + posten.Name, wert));
                    }
                    break;
                case JsonValueKind.Object:
                    Puffere(eigenschaft.Name, eigenschaft.Value);
                    break;
                // Only arrays holding at least one object or array become children; arrays of
                // scalars fall to the default case and are joined into one text value.
                case JsonValueKind.Array when eigenschaft.Value.EnumerateArray().Any(x => x.ValueKind is JsonValueKind.Object or JsonValueKind.Array):
                    // A single-element array is unwrapped so that no extra node appears for the
                    // list itself.
                    if (eigenschaft.Value.GetArrayLength() == 1)
                        Element(eigenschaft.Name, eigenschaft.Value[0], Puffere);
                    else
                        Puffere(eigenschaft.Name, eigenschaft.Value);
                    break;
                default:
                    var skalar = Text(eigenschaft.Value);
                    if (skalar is not null)
                        eigenschaften.Add(new Planeigenschaft(eigenschaft.Name, skalar));
                    break;
            }
        }

        if (gekuerzt)
            eigenschaften.Add(new Planeigenschaft("Hinweis", $"Der Plan ist tiefer als {MaxTiefe} Ebenen oder hat mehr als {MaxKnoten} Knoten; der Rest wird nicht gezeigt."));

        // For table nodes the access type fills the access column and "table_name.key" fills the
        // object column; for example, table t with key i gives "t.i".
        string? zugriff = null, index = null;
        string beschreibung;
        if (name == "table")
        {
            var art = Wort(o, "access_type");
            beschreibung = Zugriffsart(art);
            zugriff = art;
            index = Wort(o, "table_name") is { } tabellenname
                ? Planbau.Kuerze(tabellenname + (Wort(o, "key") is { } wortSchluessel ? "." + wortSchluessel : string.Empty))
                : null;
        }
        else
            beschreibung = Schoen(name);

        double? kosten;
        // An array node has no cost fields of its own, so its cost is the sum of its children, and
        // only when there is at least one child and every child has a cost.
        if (o.ValueKind == JsonValueKind.Array)
            return Planbau.Knoten(beschreibung, null, null, kinder.Count > 0 && kinder.TrueForAll(k => k.Teilbaumkosten is not null) ? kinder.Sum(k => k.Teilbaumkosten!.Value) : null, null, null, null, eigenschaften, kinder);

        kosten = Zahl(o, "cost");
        // Fallback order when "cost" is missing: read_cost plus eval_cost, where a missing part
        // counts as 0 (read 1.5 and eval 0.2 give 1.7), then query_cost, then sort_cost plus the
        // children's costs.
        if (kosten is null && o.TryGetProperty("cost_info", out var kostenInfo) && kostenInfo.ValueKind == JsonValueKind.Object)
        {
            var lesen = Zahl(kostenInfo, "read_cost");
            var bewertung = Zahl(kostenInfo, "eval_cost");
            if (lesen is not null || bewertung is not null)
                kosten = (lesen ?? 0) + (bewertung ?? 0);
            else if (Zahl(kostenInfo, "query_cost") is { } anfrage)
                kosten = anfrage;
            else if (Zahl(kostenInfo, "sort_cost") is { } sortieren)
                kosten = sortieren + kinder.Sum(k => k.Teilbaumkosten ?? 0);
        }
        // Runs after the cost_info branch, so children are summed only when no cost was found at
        // all.
        if (kosten is null && kinder.Count > 0 && kinder.TrueForAll(k => k.Teilbaumkosten is not null))
            kosten = kinder.Sum(k => k.Teilbaumkosten!.Value);

        var durchlaeufe = Zahl(o, "r_loops");
        // Per-loop rows are multiplied by the loop count; r_rows 3 with r_loops 4 gives 12, and a
        // missing r_loops counts as 1.
        var tatsaechlich = Zahl(o, "r_rows") is { } r ? r * (durchlaeufe ?? 1) : (double?)null;
        return Planbau.Knoten(
            beschreibung,
            zugriff,
            index,
            kosten,
            Zahl(o, "rows") ?? Zahl(o, "rows_examined_per_scan"),
            tatsaechlich,
            tatsaechlich is not null && durchlaeufe is not null ? (long)durchlaeufe.Value : null,
            eigenschaften,
            kinder);
    }

    /// <summary>Ein Element in einem Array: Ist es selbst das benannte Objekt, gehört es dazu; wenn es eins mit
    /// einem Schlüssel ist, wird der Schlüssel genommen und sein Wert genommen.</summary>
    private static void Element(string name, JsonElement element, Action<string, JsonElement> kind)
    {
        // Throws instead of skipping, which makes the whole JSON plan unreadable in Lies.
        if (element.ValueKind != JsonValueKind.Object)
            throw new FormatException("Im Feld „" + name + "“ steht etwas anderes als ein Objekt.");
        // Two properties are enough to tell a single-key wrapper from a full object.
        var eigenschaften = element.EnumerateObject().Take(2).ToList();
        // A wrapper such as {"table": {...}} inside nested_loop becomes a node named "table"; any
        // other object keeps the array's name.
        if (eigenschaften.Count == 1 && eigenschaften[0].Value.ValueKind == JsonValueKind.Object)
            kind(eigenschaften[0].Name, eigenschaften[0].Value);
        else
            kind(name, element);
    }

    /// <summary>
    /// Turns MySQL access_type values into operator names; a missing type gives "Table", and an
    /// unknown one is appended, so "foo" gives "Table foo".
    /// </summary>
    private static string Zugriffsart(string? art) => art switch
    {
        "ALL" => "Table Scan",
        "index" => "Index Scan",
        "range" => "Index Range Scan",
        "ref" => "Index Lookup",
        "ref_or_null" => "Index Lookup (or NULL)",
        "eq_ref" => "Unique Key Lookup",
        "const" or "system" => "Constant Lookup",
        "fulltext" => "Fulltext Index",
        "index_merge" => "Index Merge",
        "unique_subquery" or "index_subquery" => "Index Subquery",
        "hash_ALL" or "hash_index" or "hash_range" => "Hash Join Scan",
        null => "Table",
        _ => "Table " + art,
    };

    /// <summary>
    /// Turns snake_case keys into capitalised words, so "nested_loop" becomes "Nested Loop"; empty
    /// segments from doubled underscores are dropped.
    /// </summary>
    private static string Schoen(string name)
    {
        var woerter = name.Split('_', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < woerter.Length; i++)
            woerter[i] = char.ToUpperInvariant(woerter[i][0]) + woerter[i][1..];
        return Planbau.Kuerze(string.Join(' ', woerter));
    }

    /// <summary>
    /// Returns null for a missing property, a non-string value and an empty string alike.
    /// </summary>
    private static string? Wort(JsonElement o, string name) =>
        o.TryGetProperty(name, out var wert) && wert.ValueKind == JsonValueKind.String && wert.GetString()?.Length > 0 ? wert.GetString() : null;

    /// <summary>
    /// Accepts both JSON numbers and numeric strings parsed with the invariant culture, since plans
    /// may give costs as either; "12.5" and 12.5 both yield 12.5.
    /// </summary>
    private static double? Zahl(JsonElement o, string name)
    {
        if (!o.TryGetProperty(name, out var wert))
            return null;
        double aus = 0;
        var erkannt = wert.ValueKind switch
        {
            JsonValueKind.String => double.TryParse(wert.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out aus),
            JsonValueKind.Number => wert.TryGetDouble(out aus),
            _ => false,
        };
        // Infinite and NaN results count as missing.
        return erkannt && double.IsFinite(aus) ? aus : null;
    }

    /// <summary>
    /// Null values and empty arrays give no property at all; other arrays are joined with ", ",
    /// with strings unquoted and other items in raw JSON.
    /// </summary>
    private static string? Text(JsonElement w) => w.ValueKind switch
    {
        JsonValueKind.String => Planbau.Kuerze(w.GetString() ?? string.Empty),
        JsonValueKind.Number => w.GetRawText(),
        JsonValueKind.True => "True",
        JsonValueKind.False => "False",
        JsonValueKind.Undefined or JsonValueKind.Null => null,
        _ when w.ValueKind == JsonValueKind.Array && w.GetArrayLength() == 0 => null,
        _ when w.ValueKind == JsonValueKind.Array => Planbau.Kuerze(string.Join(", ", w.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() : x.GetRawText()))),
        _ => Planbau.Kuerze(w.GetRawText()),
    };

    /// <summary>Der Baum: Eine Zeile je Zeile im Plan, die Einrückung ist das Maß der Tiefe.</summary>
    private static Ausfuehrungsplan Baum(string text)
    {
        // wurzeln holds the top-level lines; kette holds the current path from a root to the last
        // line added, one entry per level.
        var wurzeln = new List<Zeile>();
        var kette = new List<Zeile>();
        var zaehler = 0;
        var gekuerzt = false;
        foreach (var roh in text.Split('\n'))
        {
            var zeile = roh.TrimEnd('\r');
            if (string.IsNullOrWhiteSpace(zeile))
                continue;
            // Only spaces count as indentation; each four spaces make one level.
            var einruecken = zeile.Length - zeile.TrimStart(' ').Length;
            var inhalt = zeile[einruecken..];
            if (!inhalt.StartsWith("-> ", StringComparison.Ordinal))
            {
                // Lines without an arrow before the first node are an error; after it they are
                // treated as continuation text and skipped.
                if (kette.Count == 0)
                    throw new FormatException("Eine Zeile beginnt nicht mit „->“.");
                continue;
            }
            var ebene = einruecken / 4;
            // A line may go at most one level deeper than the line before it; for example, going
            // from 0 to 8 spaces is rejected.
            if (ebene > kette.Count)
                throw new FormatException("Die Zeile „" + Planbau.Kuerze(inhalt) + "“ ist tiefer eingerückt als ihr Elternknoten.");
            // Lines past the limits are left out, and the root records a note about this.
            if (ebene >= MaxTiefe || zaehler >= MaxKnoten)
            {
                gekuerzt = true;
                continue;
            }
            // Cuts the path back to this line's level, so kette[^1] is now its parent, or the path
            // is empty for a root.
            kette.RemoveRange(ebene, kette.Count - ebene);
            // Drops the leading "-> ".
            var neu = new Zeile(inhalt[3..]);
            (ebene == 0 ? wurzeln : kette[^1].Kinder).Add(neu);
            kette.Add(neu);
            zaehler++;
        }
        if (wurzeln.Count == 0)
            throw new FormatException("Der Baum ist leer.");

        // The result always has a synthetic root above the parsed roots; its cost is their sum
        // only when every root has a cost.
        var knoten = wurzeln.Select(Knoten).ToList();
        var gesamt = knoten.All(k => k.Teilbaumkosten is not null) ? knoten.Sum(k => k.Teilbaumkosten!.Value) : (double?)null;
        List<Planeigenschaft> baum = gekuerzt
            ? [new Planeigenschaft("Hinweis", $"Der Plan ist tiefer als {MaxTiefe} Ebenen oder hat mehr als {MaxKnoten} Knoten; der Rest wird nicht gezeigt.")]
            : [];
        // The row counts are taken from the first parsed root only.
        var wurzel = Planbau.Knoten(string.Empty, null, null, gesamt, knoten[0].ZeilenGeschaetzt, knoten[0].ZeilenTatsaechlich, null, baum, knoten);
        return new Ausfuehrungsplan(string.Empty, gesamt, wurzel, "text", text);
    }

    private static Planknoten Knoten(Zeile z)
    {
        var zeile = z.Text;
        // The description ends at the earliest bracketed statistic; a line with none keeps the
        // whole text.
        var ende = Erste(zeile, " (cost=", " (actual ", " (rows=", " (never executed)");
        var beschreibung = ende < 0 ? zeile.Trim() : zeile[..ende].Trim();
        var angaben = ende < 0 ? string.Empty : zeile[ende..];
        // The estimate part comes before "(actual ", so "rows=" in each part refers to estimated
        // or actual rows respectively.
        var schnitt = angaben.IndexOf("(actual ", StringComparison.Ordinal);
        var kostenTeil = schnitt < 0 ? angaben : angaben[..schnitt];
        var tatsaechlich = schnitt < 0 ? string.Empty : angaben[schnitt..];
        var operation = beschreibung;
        string? zugriff = null, tabelle = null;
        var doppelpunkt = beschreibung.IndexOf(": ", StringComparison.Ordinal);
        var auf = beschreibung.IndexOf(" on ", StringComparison.Ordinal);
        // "Filter: (t.a > 1)" splits into operation "Filter" and access "(t.a > 1)"; a colon after
        // an opening bracket does not split.
        if (doppelpunkt > 0 && beschreibung.AsSpan(0, doppelpunkt).IndexOf('(') < 0)
        {
            operation = beschreibung[..doppelpunkt];
            zugriff = beschreibung[(doppelpunkt + 2)..];
        }
        else if (auf > 0)
        {
            operation = beschreibung[..auf];
            tabelle = beschreibung[(auf + 4)..];
        }
        var eigenschaften = new List<Planeigenschaft> { new("Beschreibung", Planbau.Kuerze(beschreibung)) };
        if (angaben.Length > 0)
            eigenschaften.Add(new Planeigenschaft("Angaben", Planbau.Kuerze(angaben.Trim())));
        var durchlaeufe = Wert(tatsaechlich, "loops=");
        // With "(actual time=0.1..0.2 rows=1 loops=3)" this gives 3 actual rows and 3 loops.
        var tatsaechlicheZeilen = Wert(tatsaechlich, "rows=") is { } r ? r * (durchlaeufe ?? 1) : (double?)null;
        var kinder = z.Kinder.Select(Knoten).ToList();
        return Planbau.Knoten(
            Planbau.Kuerze(operation),
            zugriff is null ? null : Planbau.Kuerze(zugriff),
            tabelle is null ? null : Planbau.Kuerze(tabelle),
            Wert(kostenTeil, "cost="),
            Wert(kostenTeil, "rows="),
            tatsaechlicheZeilen,
            durchlaeufe is not null ? (long)durchlaeufe.Value : null,
            eigenschaften,
            kinder);

        // Returns the smallest position among all the markers found, or -1 when none of them
        // occurs.
        static int Erste(string text, params ReadOnlySpan<string> marken)
        {
            var ergebnis = -1;
            foreach (var marke in marken)
            {
                var stelle = text.IndexOf(marke, StringComparison.Ordinal);
                if (stelle >= 0 && (ergebnis < 0 || stelle < ergebnis))
                    ergebnis = stelle;
            }
            return ergebnis;
        }
    }

    /// <summary>
    /// Reads the number after the first occurrence of the marker and returns null when the marker
    /// is missing or the digits do not parse.
    /// </summary>
    private static double? Wert(string text, string marke)
    {
        var stelle = text.IndexOf(marke, StringComparison.Ordinal);
        if (stelle < 0)
            return null;
        stelle += marke.Length;
        var ende = stelle;
        // Scans characters that can belong to a number, including the dots of a range.
        while (ende < text.Length && (char.IsAsciiDigit(text[ende]) || text[ende] is '.' or '-' or '+' or 'e' or 'E'))
            ende++;
        var zahl = text[stelle..ende];
        // Bei einer Spanne wie „0.1..0.2“ gilt die letzte Zahl.
        var spanne = zahl.IndexOf("..", StringComparison.Ordinal);
        if (spanne >= 0)
            zahl = zahl[(spanne + 2)..];
        return double.TryParse(zahl, NumberStyles.Float, CultureInfo.InvariantCulture, out var wert) && double.IsFinite(wert) ? wert : null;
    }

    /// <summary>
    /// Compares case-sensitively against eight uppercase statement keywords.
    /// </summary>
    internal static bool Erklaerbar(string art) => art is "SELECT" or "INSERT" or "UPDATE" or "DELETE" or "VALUES" or "REPLACE" or "WITH" or "TABLE";

    /// <summary>
    /// Allows two JSON levels per plan level, an object and an array, plus 16 spare levels; 2 × 200
    /// + 16 = 416.
    /// </summary>
    private static readonly JsonDocumentOptions Optionen = new() { MaxDepth = 2 * MaxTiefe + 16 };

    /// <summary>
    /// A mutable line of the text tree; Baum adds the children before Knoten turns them into nodes.
    /// </summary>
    private sealed class Zeile(string text)
    {
        public string Text { get; } = text;
        public List<Zeile> Kinder { get; } = [];
    }
}
