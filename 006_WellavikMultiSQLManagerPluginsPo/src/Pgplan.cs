using System.Text.Json;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>
/// Das Ausführungsplanformat „JSON“ von
/// <c>EXPLAIN (FORMAT JSON, VERBOSE, ANALYZE …)</c> in einen Baum.
/// </summary>
internal static class Pgplan
{
    /// <summary>Die Spalte, die <c>EXPLAIN</c> hier liefert.</summary>
    internal const string Spaltenname = "QUERY PLAN";

    /// <summary>Höchstlänge des Plantextes in Zeichen.</summary>
    private const int MaxPlanzeichen = 8000000;

    /// <summary>Tiefe, bis zu der Kindknoten aufgeschlüsselt werden.</summary>
    private const int MaxKnotentiefe = 200;

    /// <summary>Höchstzahl der gezeigten Knoten.</summary>
    private const int MaxKnoten = 10000;

    /// <summary>Die Verschachtelungstiefe, die der JSON-Leser zulässt.</summary>
    private static readonly JsonDocumentOptions Optionen =
        new()
        {
            MaxDepth = 2 * MaxKnotentiefe + 16,
        };

    /// <summary>
    /// Die Knotenliste aus dem Text des JSON-Plans.
    /// </summary>
    internal static IReadOnlyList<Ausfuehrungsplan> Lies(string json)
    {
        // Length is counted in UTF-16 characters; an oversized plan is never parsed and comes back
        // as a single error entry that still carries the full JSON text.
        ArgumentNullException.ThrowIfNull(json);
        if (json.Length > MaxPlanzeichen)
        {
            return [Fehler(json, $"Der Plan ist zu gross (über {MaxPlanzeichen} Zeichen) und " + "wurde gekürzt; er lässt sich nur als JSON ansehen.")];
        }
        try
        {
            using JsonDocument dokument = JsonDocument.Parse(json.AsMemory(), Optionen);
            if (dokument.RootElement.ValueKind != JsonValueKind.Array)
            {
                throw new FormatException("Erwartet wird ein Feld von Plänen.");
            }
            List<Ausfuehrungsplan> ergebnis = [];
            // A one-element array so that the recursive calls in Knoten share and advance the same
            // node count across every plan in the document.
            int[] zaehler = new int[1];
            foreach (JsonElement eintrag in dokument.RootElement.EnumerateArray())
            {
                if (eintrag.ValueKind != JsonValueKind.Object
                    || !eintrag.TryGetProperty("Plan", out JsonElement plan)
                    || plan.ValueKind != JsonValueKind.Object)
                {
                    throw new FormatException("Ein Eintrag hat kein Objekt „Plan“.");
                }
                // Parsing starts at depth 1, so nesting stops after MaxKnotentiefe levels, while
                // the reader allows twice that plus 16 for the alternating object and array
                // levels.
                Planknoten wurzel = Knoten(plan, 1, zaehler);
                List<Planeigenschaft> eigenschaften = [];
                // Plan selbst ist der Knoten; die anderen Eigenschaften des Eintrags (Planning Time …) gehören zu ihm.
                foreach (JsonProperty eigenschaft in eintrag.EnumerateObject())
                {
                    if (eigenschaft.Name == "Plan")
                    {
                        continue;
                    }
                    string? wert = Text(eigenschaft.Value);
                    if (wert is not null)
                    {
                        eigenschaften.Add(new Planeigenschaft(eigenschaft.Name, wert));
                    }
                }
                // An unlabelled wrapper node holds the entry's own properties and takes its cost
                // and row counts from the root node.
                Planknoten zusammen = Planbau.Knoten(
                    op: string.Empty,
                    detail: null,
                    objekt: null,
                    teilbaum: wurzel.Teilbaumkosten,
                    geschaetzt: wurzel.ZeilenGeschaetzt,
                    tatsaechlich: wurzel.ZeilenTatsaechlich,
                    ausfuehrungen: null,
                    eigenschaften: eigenschaften,
                    kinder: [wurzel]);
                ergebnis.Add(new Ausfuehrungsplan(string.Empty, wurzel.Teilbaumkosten, zusammen, "json", json));
            }
            return ergebnis;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        {
            return [Fehler(json, "Der Plan ist kein gültiges EXPLAIN-JSON: " + ex.Message)];
        }
    }

    /// <summary>Der Plan als Text statt als Baum.</summary>
    private static Ausfuehrungsplan Fehler(string json, string grund)
    {
        return new Ausfuehrungsplan(string.Empty, null, null, "json", json, grund);
    }

    /// <summary>
    /// Ein Plan-Knoten mit <c>Node Type</c> und <c>Plans</c>.
    /// </summary>
    private static Planknoten Knoten(JsonElement plan, int tiefe, int[] zaehler)
    {
        // The count rises before the checks, so a node that later fails still counts toward
        // MaxKnoten.
        zaehler[0]++;
        if (!plan.TryGetProperty("Node Type", out JsonElement art) || art.ValueKind != JsonValueKind.String)
        {
            throw new FormatException("Ein Knoten hat keinen Text „Node Type“.");
        }
        List<Planeigenschaft> eigenschaften = [];
        List<Planknoten> kinder = [];
        foreach (JsonProperty eigenschaft in plan.EnumerateObject())
        {
            if (eigenschaft.Name == "Plans")
            {
                if (eigenschaft.Value.ValueKind != JsonValueKind.Array)
                {
                    throw new FormatException("„Plans“ ist kein Feld.");
                }
                // Eine unsinnig tiefe Verschachtelung wird nicht weiter aufgeschlüsselt; der Knoten bleibt dann
                // ohne Kinder.
                if (tiefe < MaxKnotentiefe)
                {
                    foreach (JsonElement kind in eigenschaft.Value.EnumerateArray())
                    {
                        // Once the limit is reached, a hint goes on the parent whose child list
                        // was cut short; later siblings higher up each get their own hint.
                        if (zaehler[0] >= MaxKnoten)
                        {
                            eigenschaften.Add(new Planeigenschaft("Hinweis",
                                $"Der Plan hat mehr als {MaxKnoten} Knoten; die übrigen werden nicht gezeigt."));
                            break;
                        }
                        if (kind.ValueKind != JsonValueKind.Object)
                        {
                            throw new FormatException("Ein Kind in „Plans“ ist kein Objekt.");
                        }
                        kinder.Add(Knoten(kind, tiefe + 1, zaehler));
                    }
                }
                continue;
            }
            string? wert = Text(eigenschaft.Value);
            if (wert is not null)
            {
                eigenschaften.Add(new Planeigenschaft(eigenschaft.Name, wert));
            }
        }
        // Mit ANALYZE sind die tatsächlichen Zeilen je Schleife gemeldet; eine Innenseite läuft oft mehrfach, und
        // als Gesamtzahl stimmt die gemeldete Zahl dann nicht.
        double? tatsaechlich = Zahl(plan, "Actual Rows");
        double? schleifen = Zahl(plan, "Actual Loops");
        // Without ANALYZE there is no "Actual Rows" and the total stays null; a missing loop count
        // is taken as 1. For example, 5 rows over 200 loops gives 1000.
        double? gesamt = tatsaechlich is null ? null : tatsaechlich.Value * (schleifen ?? 1);
        return Planbau.Knoten(
            op: art.GetString()!,
            detail: Detail(plan),
            objekt: Objekt(plan),
            teilbaum: Zahl(plan, "Total Cost"),
            geschaetzt: Zahl(plan, "Plan Rows"),
            tatsaechlich: gesamt,
            ausfuehrungen: schleifen is null ? null : (long)schleifen.Value,
            eigenschaften: eigenschaften,
            kinder: kinder);
    }

    /// <summary>Der Art zur Seite gestellte Angaben: Verknüpfungsweise, Vorgang oder Strategie.</summary>
    private static string? Detail(JsonElement plan)
    {
        string? verknuepfung = Wort(plan, "Join Type");
        if (verknuepfung is not null)
        {
            return verknuepfung + " Join";
        }
        string? vorgang = Wort(plan, "Operation");
        if (vorgang is not null)
        {
            return vorgang;
        }
        string? innenform = Wort(plan, "Strategy");
        return innenform is not null && innenform != "Plain" ? innenform : null;
    }

    /// <summary>Das Ziel dieses Knotens: Tabelle, Index, CTE oder Funktion, gekürzt.</summary>
    private static string? Objekt(JsonElement plan)
    {
        string? schema = Wort(plan, "Schema");
        string? name = Wort(plan, "Relation Name");
        string? index = Wort(plan, "Index Name");
        string? alias = Wort(plan, "Alias");
        string? ziel = null;
        if (name is not null)
        {
            // For example, schema "public", relation "t", index "t_pkey" and alias "x" give
            // "public.t.t_pkey x"; an alias equal to the relation name is left out.
            ziel = (schema is null ? string.Empty : schema + ".") + name
                + (index is null ? string.Empty : "." + index) + (alias is not null && alias != name ? " " + alias : string.Empty);
        }
        else if (index is not null)
        {
            ziel = index;
        }
        else
        {
            string? cte = Wort(plan, "CTE Name");
            if (cte is not null)
            {
                ziel = "CTE " + cte;
            }
            else
            {
                string? funktion = Wort(plan, "Function Name");
                if (funktion is not null)
                {
                    ziel = (schema is null ? string.Empty : schema + ".") + funktion + "()";
                }
            }
        }
        return ziel is null ? null : Planbau.Kuerze(ziel);
    }

    /// <summary>Der Text unter diesem Schlüssel, oder kein Text.</summary>
    private static string? Wort(JsonElement plan, string name)
    {
        // An empty string counts as missing, just like a missing key or one that is not a string.
        return plan.TryGetProperty(name, out JsonElement wert) && wert.ValueKind == JsonValueKind.String
            && wert.GetString() is { Length: > 0 } text ? text : null;
    }

    /// <summary>Der Zahlenwert unter diesem Schlüssel, oder kein Wert.</summary>
    private static double? Zahl(JsonElement plan, string name)
    {
        // Numbers outside the double range or not finite give no value, so they never flow into
        // costs or row counts.
        return plan.TryGetProperty(name, out JsonElement wert) && wert.ValueKind == JsonValueKind.Number
            && wert.TryGetDouble(out double ergebnis) && double.IsFinite(ergebnis) ? ergebnis : null;
    }

    /// <summary>
    /// Der Wert der Anzeige angepasst.
    /// </summary>
    /// <remarks>
    /// Zahlen behalten ihre gelieferte Schreibweise.
    /// </remarks>
    private static string? Text(JsonElement wert)
    {
        return wert.ValueKind switch
        {
            JsonValueKind.String => Planbau.Kuerze(wert.GetString() ?? string.Empty),
            JsonValueKind.Number => wert.GetRawText(),
            JsonValueKind.True => "True",
            JsonValueKind.False => "False",
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            JsonValueKind.Array when wert.GetArrayLength() == 0 => null,
            JsonValueKind.Array when wert.EnumerateArray()
                .All(x => x.ValueKind is JsonValueKind.String or JsonValueKind.Number) =>
                    Planbau.Kuerze(string.Join(", ", wert.EnumerateArray()
                        .Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() : x.GetRawText()))),
            _ => Planbau.Kuerze(wert.GetRawText()),
        };
    }

    /// <summary>
    /// Ob sich eine Anweisung der Art <paramref name="art"/> mit <c>EXPLAIN</c> erklären lässt.
    /// </summary>
    internal static bool Erklaerbar(string art)
    {
        return art is "SELECT" or "INSERT" or "UPDATE" or "DELETE" or "VALUES" or "MERGE" or "TABLE" or "WITH" or "EXECUTE";
    }

    /// <summary>
    /// Ob eine Anweisung der Art <paramref name="art"/> den Zustand der Sitzung ändert.
    /// </summary>
    internal static bool Sitzungsanweisung(string art)
    {
        return art is "SET" or "RESET" or "PREPARE" or "DEALLOCATE";
    }

    /// <summary>Die Zeilennummer (ab 1) der Stelle im Text.</summary>
    internal static int Zeile(string text, int stelle)
    {
        int zeile = 1;
        // Counts newlines before index stelle; stelle must lie between 0 and text.Length, and 0
        // gives line 1.
        for (int i = 0; i < stelle; i++)
        {
            if (text[i] == '\n')
            {
                zeile++;
            }
        }
        return zeile;
    }
}
