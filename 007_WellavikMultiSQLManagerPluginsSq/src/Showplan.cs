/*
 * Parses SQL Server showplan XML into a list of Ausfuehrungsplan objects, one for each QueryPlan
 * element that has both a Stmt ancestor and a root RelOp. Lies loads the XML with DTDs and
 * resolvers disabled. For each QueryPlan it builds a statement-level root node through
 * Planbau.Knoten whose single child is the operator tree that Knoten builds recursively. Knoten
 * gathers a RelOp's attributes, runtime counters, output columns, warnings, object name and
 * predicates into Planeigenschaft lists, then descends into the child RelOps that KindRelOps
 * finds. One Zaehler per call to Lies is shared across all QueryPlans and the whole recursion, so
 * the operator cap covers the entire document, alongside a depth cap. Oversized, malformed or
 * foreign input yields a single error plan that carries the raw XML and a reason.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Zerlegt den SHOWPLAN-XML, den SQL Server für den Ausführungsplan liefert
/// (<c>SET SHOWPLAN_XML ON</c>), in Ausführungspläne.
/// </summary>
internal static class Showplan
{
    internal const string Spaltenname = "Microsoft SQL Server 2005 XML Showplan";

    /// <summary>
    /// Input longer than this many characters is rejected before any parsing is attempted.
    /// </summary>
    private const int Zeichengrenze = 8_000_000;
    /// <summary>
    /// Cap on RelOp nodes converted during one call to Lies; it is checked before each recursive
    /// child call.
    /// </summary>
    private const int Knotengrenze = 10_000;
    /// <summary>
    /// The root RelOp has depth 1, so nodes at depth 200 keep their own properties but get no
    /// children.
    /// </summary>
    private const int Tiefengrenze = 200;

    /// <summary>
    /// Lookups written as Ns + name only match elements in this namespace; the operator filter and
    /// the seek-range search compare local names only.
    /// </summary>
    private static readonly XNamespace Ns =
        "http://schemas.microsoft.com/sqlserver/2004/07/showplan";

    /// <summary>
    /// Returns an empty list when the root is ShowPlanXML but no QueryPlan is usable; each error
    /// case returns a one-element list built by Fehler.
    /// </summary>
    internal static IReadOnlyList<Ausfuehrungsplan> Lies(string xml)
    {
        // Null throws; an empty string reaches the parser, fails as XmlException and becomes an
        // error plan.
        ArgumentNullException.ThrowIfNull(xml);

        if (xml.Length > Zeichengrenze)
        {
            return [Fehler(xml, $"Der Plan ist zu gross (über {Zeichengrenze} Zeichen) " +
                "und wurde gekürzt; er lässt sich nur als XML ansehen.")];
        }

        XDocument dokument;
        try
        {
            // Comments and whitespace are dropped while loading, so the tree holds only elements,
            // attributes and their text.
            var einstellungen = new XmlReaderSettings
            {
                // Ein Plan hat kein DTD; DTDs und externe Entitäten sind deshalb gesperrt.
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreWhitespace = true,
                IgnoreComments = true,
                MaxCharactersFromEntities = 0
            };
            using (var leser = XmlReader.Create(new StringReader(xml), einstellungen))
                dokument = XDocument.Load(leser);
        }
        catch (XmlException ex)
        {
            return [Fehler(xml, "Der Plan ist kein gültiges SHOWPLAN-XML: " + ex.Message)];
        }

        // Pro QueryPlan ein Plan; stehen mehr im Dokument, bekommt jeder seine Aufzeichnung.
        var plaene = new List<Ausfuehrungsplan>();
        // A single counter for the whole document, so a second QueryPlan only gets the operators
        // left over by the first.
        var zaehler = new Zaehler();

        // Descendants finds QueryPlans at any depth in document order, so the plans come out in
        // statement order.
        foreach (var queryplan in dokument.Descendants(Ns + "QueryPlan"))
        {
            // Der Aufzeichnung vorangestellt: das Statement, zu dem der Plan gehört, und die
            // Laufzeitstatistiken des QueryPlan.
            var stmt = queryplan.Ancestors().FirstOrDefault(e =>
                e.Name.Namespace == Ns && e.Name.LocalName.StartsWith("Stmt", StringComparison.Ordinal));

            // Only a direct RelOp child counts as the root of the operator tree.
            var stammelement = queryplan.Element(Ns + "RelOp");
            // A QueryPlan missing either part is skipped and adds nothing to the result.
            if (stmt is null || stammelement is null)
                continue;

            // The operator tree is built first because the statement node takes its actual row
            // count from the tree's root.
            var stamm = Knoten(stammelement, 1, zaehler);

            // Property order: statement attributes except StatementText, which becomes the plan
            // text instead, then QueryPlan attributes, QueryTimeStats, then missing-index hints.
            List<Planeigenschaft> aufzeichnung = [];
            Attribute(stmt, aufzeichnung, "StatementText");
            Attribute(queryplan, aufzeichnung);
            if (queryplan.Element(Ns + "QueryTimeStats") is { } stats)
                Attribute(stats, aufzeichnung);
            FehlendeIndizes(queryplan, aufzeichnung);

            var kosten = Zahl(stmt, "StatementSubTreeCost");
            // The type falls back to the element name, for example StmtSimple; actual rows stay
            // null when the root RelOp has no RunTimeInformation.
            var wurzel = Planbau.Knoten(
                (string?)stmt.Attribute("StatementType") ?? stmt.Name.LocalName,
                null,
                null,
                kosten,
                Zahl(stmt, "StatementEstRows"),
                stamm.ZeilenTatsaechlich,
                null,
                aufzeichnung,
                [stamm]);

            // Every plan carries the complete XML document, not only its own QueryPlan; the text
            // is empty when StatementText is absent.
            plaene.Add(new Ausfuehrungsplan(
                ((string?)stmt.Attribute("StatementText") ?? string.Empty).Trim(),
                kosten,
                wurzel,
                "xml",
                xml,
                null));
        }

        // The root-name check runs only when nothing was found, so a ShowPlanXML document without
        // usable QueryPlans yields an empty list, not an error.
        if (plaene.Count == 0 && dokument.Root?.Name != Ns + "ShowPlanXML")
        {
            return [Fehler(xml, "Das Dokument ist kein SHOWPLAN-XML (Wurzel „" +
                dokument.Root?.Name.LocalName + "“).")];
        }

        return plaene;
    }

    /// <summary>
    /// An error plan has no text, cost or tree; only the raw XML and the reason are filled in.
    /// </summary>
    private static Ausfuehrungsplan Fehler(string xml, string grund)
        => new(string.Empty, null, null, "xml", xml, grund);

    private static Planknoten Knoten(XElement relop, int tiefe, Zaehler zaehler)
    {
        // The count includes this node before its children are visited, which the limit check
        // below relies on.
        zaehler.Knoten++;

        var physisch = (string?)relop.Attribute("PhysicalOp") ?? "?";
        var logisch = (string?)relop.Attribute("LogicalOp");

        // Unter einem RelOp steckt der eigentliche Operator (Hash Match, Nested Loops, …); die
        // Kind-RelOps liegen darunter und kommen unten rekursiv.
        var operatorelement = relop.Elements().FirstOrDefault(e =>
            e.Name.LocalName is not ("OutputList" or "Warnings" or "MemoryFractions"
                or "RunTimeInformation" or "RunTimePartitionSummary" or "InternalInfo"));

        var eigen = new List<Planeigenschaft>();
        Attribute(relop, eigen);

        // RunTimeInformation nur, wenn die Abfrage sie geliefert hat.
        double? zeilen = null;
        long? ausfuehrungen = null;
        // Per-thread counters are summed: threads with ActualRows 10 and 5 and one execution each
        // give 15 rows and 2 executions; missing or unparsable values count as 0.
        if (relop.Element(Ns + "RunTimeInformation") is { } laufzeit)
        {
            double summe = 0;
            long anzahl = 0;
            foreach (var threads in laufzeit.Elements(Ns + "RunTimeCountersPerThread"))
            {
                summe += Zahl(threads, "ActualRows") ?? 0;
                anzahl += (long)(Zahl(threads, "ActualExecutions") ?? 0);
            }
            // RunTimeInformation without per-thread elements gives 0 and 0 here rather than null.
            zeilen = summe;
            ausfuehrungen = anzahl;
        }

        if (relop.Element(Ns + "OutputList") is { } ausgabe)
        {
            var spalten = Spalten(ausgabe);
            if (spalten is { Length: > 0 })
                eigen.Add(new Planeigenschaft("Ausgabeliste", spalten));
        }

        // Attributes are written as name=value before child element names, so
        // NoJoinPredicate="true" plus a SpillToTempDb child gives "NoJoinPredicate=true,
        // SpillToTempDb".
        if (relop.Element(Ns + "Warnings") is { } warnung)
        {
            // „NoJoinPredicate“, „SpillToTempDb“, „Type conversion in expression“ …; die Diagnose
            // bleibt unübersetzt.
            eigen.Add(new Planeigenschaft("Warnungen",
                Planbau.Kuerze(string.Join(", ", warnung.Attributes()
                    .Select(a => a.Name.LocalName + "=" + a.Value)
                    .Concat(warnung.Elements().Select(e => e.Name.LocalName))))));
        }

        // Without an operator element the node gets no object, predicates or children.
        string? objekt = null;
        List<Planknoten> kinder = [];
        if (operatorelement is not null)
        {
            Attribute(operatorelement, eigen);
            objekt = Objekt(operatorelement);
            Praedikate(operatorelement, eigen);

            // Children beyond the depth cap are dropped without a hint.
            if (tiefe < Tiefengrenze)
            {
                // Die Kinder sind RelOp-Elemente direkt unter dem Operator (oft neben anderen
                // Elementen des Operators).
                foreach (var kind in KindRelOps(operatorelement))
                {
                    // Because the counter is shared, each ancestor that still has siblings to
                    // visit also hits the limit and adds its own hint.
                    if (zaehler.Knoten >= Knotengrenze)
                    {
                        eigen.Add(new Planeigenschaft("Hinweis", $"Der Plan hat mehr als {Knotengrenze} Operatoren; " +
                            "die übrigen werden nicht gezeigt."));
                        break;
                    }
                    kinder.Add(Knoten(kind, tiefe + 1, zaehler));
                }
            }
        }

        // The logical operator is dropped when it equals the physical one, e.g. Sort and Sort.
        return Planbau.Knoten(
            physisch,
            logisch == physisch ? null : logisch,
            objekt,
            Zahl(relop, "EstimatedTotalSubtreeCost"),
            Zahl(relop, "EstimateRows"),
            zeilen,
            ausfuehrungen,
            eigen,
            kinder);
    }

    /// <summary>
    /// Iterative depth-first search that does not descend into a RelOp it finds, so only the
    /// nearest RelOps are returned; their own children come from the recursion in Knoten.
    /// </summary>
    private static IEnumerable<XElement> KindRelOps(XElement element)
    {
        // Tiefensuche, in der Dokumentreihenfolge: RelOps unter LeftChild, RightChild usw.
        var stapel = new Stack<XElement>();
        // Children are pushed from last to first so that popping yields them in document order.
        for (var node = element.LastNode; node is not null; node = node.PreviousNode)
            if (node is XElement e)
                stapel.Push(e);

        while (stapel.Count > 0)
        {
            var e = stapel.Pop();
            if (e.Name == Ns + "RelOp")
            {
                yield return e;
                continue;
            }
            for (var node = e.LastNode; node is not null; node = node.PreviousNode)
                if (node is XElement kind)
                    stapel.Push(kind);
        }
    }

    // Schema, Tabelle und Index mit Punkten verbunden, danach der Alias.
    private static string? Objekt(XElement operatorelement)
    {
        if (operatorelement.Element(Ns + "Object") is not { } objekt)
            return null;

        var teile = new StringBuilder();
        // Schema dbo, Table T, Index IX and Alias t give "dbo.T.IX t"; an empty or missing part is
        // skipped without leaving a dot.
        foreach (var attribut in new[] { "Schema", "Table", "Index" })
        {
            if ((string?)objekt.Attribute(attribut) is { Length: > 0 } wert)
                teile.Append(teile.Length > 0 ? "." : string.Empty).Append(wert);
        }
        if ((string?)objekt.Attribute("Alias") is { Length: > 0 } alias)
            teile.Append(' ').Append(alias);

        return teile.Length == 0 ? null : Planbau.Kuerze(teile.ToString());
    }

    private static void Praedikate(XElement operatorelement, List<Planeigenschaft> eigen)
    {
        // Prädikat und Seek-Prädikate sind skalare Ausdrücke in C-artiger Syntax.
        if (operatorelement.Element(Ns + "Predicate")?.Element(Ns + "ScalarOperator") is { } pred &&
            (string?)pred.Attribute("ScalarString") is { } praedikat)
        {
            eigen.Add(new Planeigenschaft("Prädikat", Planbau.Kuerze(praedikat)));
        }

        if (operatorelement.Element(Ns + "SeekPredicates") is { } seek)
        {
            // Jedes Seek-Prädikat ist ein Prefix (Gleichheit auf die ersten Spalten) oder eine
            // Bereichsbedingung; aus ScanType, RangeColumns und RangeExpressions wird der Bereich
            // zurück ausgeschrieben.
            List<string> teile = [];
            // Range elements are matched by local name at any depth below SeekPredicates, in
            // document order.
            foreach (var bereich in seek.Descendants().Where(e =>
                         e.Name.LocalName is "Prefix" or "StartRange" or "EndRange"))
            {
                var spalten = bereich.Element(Ns + "RangeColumns")?
                    .Elements(Ns + "ColumnReference").Select(Spaltenbezug).ToList() ?? [];
                var werte = bereich.Element(Ns + "RangeExpressions")?
                    .Elements(Ns + "ScalarOperator")
                    .Select(s => (string?)s.Attribute("ScalarString") ?? "?").ToList() ?? [];

                // ScanType GE with column c and value 5 gives "c >= 5"; a missing ScanType means
                // "=", and an unknown one is shown as it stands.
                var vergleich = (string?)bereich.Attribute("ScanType") switch
                {
                    "EQ" => "=",
                    "GT" => ">",
                    "GE" => ">=",
                    "LT" => "<",
                    "LE" => "<=",
                    var andere => andere ?? "="
                };
                // Columns and values are paired by position; with columns a, b and values 1, 2 a
                // Prefix gives "a = 1, b = 2", and extras on the longer side are dropped.
                for (var i = 0; i < spalten.Count && i < werte.Count; i++)
                    teile.Add($"{spalten[i]} {vergleich} {werte[i]}");
            }
            if (teile.Count > 0)
                eigen.Add(new Planeigenschaft("Seek-Prädikate", Planbau.Kuerze(string.Join(", ", teile))));
        }

        if (operatorelement.Element(Ns + "OrderBy") is { } sortierung)
        {
            // Only "0" or "false" in Ascending means descending; any other value, or a missing
            // one, counts as ascending.
            var reihenfolge = sortierung.Elements(Ns + "OrderByColumn")
                .Select(o => (o.Element(Ns + "ColumnReference") is { } spalte ? Spaltenbezug(spalte) : "?")
                    + ((string?)o.Attribute("Ascending") is "0" or "false" ? " Absteigend" : " Aufsteigend"));
            eigen.Add(new Planeigenschaft("Sortierreihenfolge",
                Planbau.Kuerze(string.Join(", ", reihenfolge))));
        }
    }

    private static string Spalten(XElement liste)
        => Planbau.Kuerze(string.Join(", ",
            liste.Elements(Ns + "ColumnReference").Select(Spaltenbezug)));

    /// <summary>
    /// The alias wins over the table, so alias t, table T and column c give "t.c"; an empty Alias
    /// is not null, so it yields just "c" without falling back to Table.
    /// </summary>
    private static string Spaltenbezug(XElement c)
    {
        var spalte = (string?)c.Attribute("Column") ?? "?";
        var bezug = (string?)c.Attribute("Alias") ?? (string?)c.Attribute("Table");
        if (!string.IsNullOrEmpty(bezug))
        {
            return bezug + "." + spalte;
        }
        return spalte;
    }

    /// <summary>
    /// At most 10 groups with 10 indexes each are read, so this adds at most 100 properties.
    /// </summary>
    private static void FehlendeIndizes(XElement plan, List<Planeigenschaft> eigen)
    {
        // Aus den „MissingIndex“-Hinweisen wird das CREATE INDEX-Gerüst, das der SSMS-Plan zeigt.
        if (plan.Element(Ns + "MissingIndexes") is not { } liste)
            return;

        foreach (var gruppe in liste.Elements(Ns + "MissingIndexGroup").Take(10))
        {
            var auswirkung = (string?)gruppe.Attribute("Impact") ?? "?";
            foreach (var index in gruppe.Elements(Ns + "MissingIndex").Take(10))
            {
                IReadOnlyList<string> Spaltenart(string art) =>
                    index.Elements(Ns + "ColumnGroup")
                        .Where(n => (string?)n.Attribute("Usage") == art)
                        .SelectMany(o => o.Elements(Ns + "Column"))
                        .Select(p => (string?)p.Attribute("Name") ?? "?")
                        .ToList();

                // Equality columns come before inequality columns in the key.
                var schlüssel = Spaltenart("EQUALITY").Concat(Spaltenart("INEQUALITY")).ToList();
                var einschluss = Spaltenart("INCLUDE");

                // A missing Schema or Table leaves that side empty, e.g. ".T".
                var bezug = $"{(string?)index.Attribute("Schema")}.{(string?)index.Attribute("Table")}";
                var ddl = $"CREATE NONCLUSTERED INDEX [<Name of Missing Index, sysname,>] ON {bezug} " +
                          $"({string.Join(", ", schlüssel)})" +
                          (einschluss.Count > 0 ? " INCLUDE (" + string.Join(", ", einschluss) + ")" : string.Empty);

                // The impact is part of the property name; "?" stands in when the group has no
                // Impact.
                eigen.Add(new Planeigenschaft($"Fehlender Index (Auswirkung {auswirkung})", Planbau.Kuerze(ddl)));
            }
        }
    }

    /// <summary>
    /// Alle Attribute eines Elements als Eigenschaften mit gekürztem Rohwert; das Attribut
    /// <paramref name="ausser"/> wird übersprungen.
    /// </summary>
    private static void Attribute(XElement element, List<Planeigenschaft> eigen, string? ausser = null)
    {
        foreach (var attribut in element.Attributes())
        {
            // xmlns declarations are skipped, so only real attributes become properties.
            if (attribut.IsNamespaceDeclaration || attribut.Name.LocalName == ausser)
                continue;
            eigen.Add(new Planeigenschaft(attribut.Name.LocalName, Planbau.Kuerze(attribut.Value)));
        }
    }

    /// <summary>
    /// Parsing uses the invariant culture, so "1.5E+02" gives 150 in any locale; a missing value,
    /// unparsable text, NaN or Infinity all give null.
    /// </summary>
    private static double? Zahl(XElement element, string name)
    {
        var wert = (string?)element.Attribute(name);
        return wert is not null &&
               double.TryParse(wert, NumberStyles.Float, CultureInfo.InvariantCulture, out var zahl) &&
               double.IsFinite(zahl)
            ? zahl
            : null;
    }

    /// <summary>
    /// Kleiner Zähler der Operatoren, den die rekursive Umwandlung durchreicht.
    /// </summary>
    private sealed class Zaehler
    {
        /// <summary>
        /// A new counter is created in each call to Lies and is never reset during that call.
        /// </summary>
        public int Knoten { get; set; } = 0;
    }
}
