/*
 * Builds and applies the delete dialog for a SQL Server table or view. ErzeugeAsync resolves the
 * node, reads the object's id and every reference edge in its database, and walks the edges from
 * the object to fill a grid of direct and indirect dependents and a cascade switch. AnwendenAsync
 * validates the returned model and reads the edges again rather than reusing the grid. It then
 * refuses if dependents exist while the switch is off, and otherwise emits their drops followed by
 * the object's own DROP.
 */
using System.Globalization;
using Wellavik.Data.Tds;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Der Löschen-Dialog für Tabelle und Sicht: er zeigt alle Objekte, die direkt oder mittelbar darauf
/// verweisen. Mit dem Schalter Mitlöschen werden sie vor dem Objekt selbst gelöscht.
/// </summary>
internal static class Loeschdialog
{
    /// <summary>
    /// Grid column headers; each row built in ErzeugeAsync supplies kind, display name and the
    /// display name of what it references, in this order.
    /// </summary>
    internal static readonly string[] Spalten = ["Art", "Objekt", "Verweist auf"];

    private static readonly Dialoge.Spezifikation Spezifikation = new Dialoge.Spezifikation()
        .Seite("allgemein",
            ("objekt", Feldart.Text),
            ("art", Feldart.Text),
            ("abhaengige", Feldart.Raster),
            ("mitloeschen", Feldart.Wahrheit));

    /// <summary>
    /// SQL Server object type codes that count as dependents; rows of any other type are skipped
    /// while reading edges.
    /// </summary>
    private static readonly HashSet<string> Typen = new(["V", "P", "FN", "IF", "TF", "TR", "F"], StringComparer.Ordinal);

    internal static async ValueTask<Dialogmodell> ErzeugeAsync(Sitzungskontext k, Knoten knoten, CancellationToken ct)
    {
        var (db, schema, name, tabelle) = Ziel(k, knoten);
        // The object must exist with the matching type, otherwise LiesAsync throws before any
        // dialog is built.
        var (start, kanten) = await LiesAsync(k, db, schema, name, tabelle, ct).ConfigureAwait(false);
        var beschreibung = TsqlText.Zweiteilig(schema, name);
        // With vonAussen false the walk is pre-order, so each row follows the row it references.
        var alle = Reihenfolge(start, kanten, vonAussen: false);
        // Ids are unique here because the walk adds each id at most once, so ToDictionary cannot
        // hit a duplicate key.
        var namen = alle.ToDictionary(x => x.Abhaengiger.Id, x => x.Abhaengiger.Anzeige);
        // Direct dependents reference the object itself, so their third column shows its two-part
        // name.
        namen[start] = beschreibung;
        var zeilen = alle.Select(x => (IReadOnlyList<string>)[x.Abhaengiger.Art, x.Abhaengiger.Anzeige, namen.GetValueOrDefault(x.VonId, "?")]).ToList();
        var darauf = Dialogfeld.RasterText(zeilen);
        // With no rows the switch becomes a fixed field holding "0" with a reason, instead of a
        // toggle.
        return new Dialogmodell(
            Dialogart.Loeschen,
            (tabelle ? "Tabelle" : "Sicht") + " löschen – " + beschreibung,
            knoten,
            [new Dialogseite("allgemein", "Allgemein",
            [
                Dialoge.Lesen("objekt", "Objekt", beschreibung),
                Dialoge.Lesen("art", "Art", tabelle ? "Tabelle" : "Sicht"),
                new Dialogfeld("abhaengige", "Darauf verweisen", Feldart.Raster, darauf, darauf,
                    Grund: zeilen.Count == 0 ? "Nichts verweist auf das Objekt." : null,
                    Rasterspalten: Spalten, Rasterzeilen: zeilen),
                zeilen.Count == 0
                    ? new Dialogfeld("mitloeschen", "Abhängige Objekte mitlöschen", Feldart.Wahrheit, "0", "0", Grund: "Es gibt keine Abhängigen.")
                    : Dialoge.Schalter("mitloeschen", "Abhängige Objekte mitlöschen", "0"),
            ])]);
    }

    /// <summary>Datenbank, Schema, Name und ob Tabelle; was weder Tabelle noch Sicht ist, lehnt ab.</summary>
    private static (string Datenbank, string Schema, string Name, bool Tabelle) Ziel(Sitzungskontext k, Knoten knoten)
    {
        var tabelle = knoten.Art switch
        {
            Knotenart.Tabelle => true,
            Knotenart.Sicht => false,
            _ => throw new NotSupportedException($"Für {knoten.Art} gibt es den Dialog Löschen nicht.")
        };
        // A table needs Tabellen and a view needs Sichten.
        Sicherheit.Verlange(k, tabelle ? Faehigkeit.Tabellen : Faehigkeit.Sichten);
        // Each of database, schema and name must be a non-empty string; the pattern also binds
        // them to o.
        if (knoten.Objekt is not { Datenbank.Length: > 0, Schema.Length: > 0, Name.Length: > 0 } o)
            throw new ArgumentException($"Dem Knoten \"{knoten.Kennung}\" ({knoten.Art}) fehlt Datenbank, Schema oder Name.", nameof(knoten));
        return (o.Datenbank, o.Schema, o.Name, tabelle);
    }

    /// <summary>
    /// Alle Verweise der Datenbank: die der Definitionen auf ganze Objekte und die Fremdschlüssel
    /// auf ihre Haupttabelle.
    /// </summary>
    internal static string VerweiseAbfrage(string db)
    {
        var kb = TsqlText.Klammer(db);
        // Column order is relied on by index in LiesAsync: referenced id, referencing id, type,
        // schema, name, parent schema, parent name, parent id. The first branch keeps only
        // references to whole objects (minor id 0). The second branch adds foreign keys as type
        // 'F', using the parent table's schema.
        return
            "SELECT d.referenced_id, o.object_id, o.type, s.name, o.name, ps.name, p.name, p.object_id "
            + $"FROM {kb}.sys.sql_expression_dependencies AS d JOIN {kb}.sys.objects AS o ON o.object_id = d.referencing_id "
            + $"JOIN {kb}.sys.schemas AS s ON s.schema_id = o.schema_id "
            + $"LEFT JOIN {kb}.sys.objects AS p ON p.object_id = o.parent_object_id LEFT JOIN {kb}.sys.schemas AS ps ON ps.schema_id = p.schema_id "
            + "WHERE d.referenced_id IS NOT NULL AND d.referenced_minor_id = 0 UNION ALL "
            + "SELECT fk.referenced_object_id, fk.object_id, 'F', ps.name, fk.name, ps.name, p.name, p.object_id "
            + $"FROM {kb}.sys.foreign_keys AS fk JOIN {kb}.sys.objects AS p ON p.object_id = fk.parent_object_id JOIN {kb}.sys.schemas AS ps ON ps.schema_id = p.schema_id";
    }

    /// <summary>Das Objekt und die Verweise der Datenbank; aus denen entsteht der Graph.</summary>
    private static async ValueTask<(long Start, Dictionary<long, List<Abhaengiger>> Kanten)> LiesAsync(
        Sitzungskontext k, string db, string schema, string name, bool tabelle, CancellationToken ct)
    {
        var kb = TsqlText.Klammer(db);
        // The type filter means a view node cannot match a table of the same name, and the
        // reverse.
        var kopf = await Skripte.LiesAsync(k.Verbindung, db,
            $"SELECT o.object_id FROM {kb}.sys.objects AS o JOIN {kb}.sys.schemas AS s ON s.schema_id = o.schema_id "
            + $"WHERE s.name = {TsqlText.Literal(schema)} AND o.name = {TsqlText.Literal(name)} AND o.type = {(tabelle ? "'U'" : "'V'")}",
            ct).ConfigureAwait(false);
        if (kopf.Count == 0 || Skripte.Zahl(Dialoge.Zelle(kopf[0], 0)) is not { } oid)
            throw new InvalidOperationException((tabelle ? "Die Tabelle" : "Die Sicht") + " " + TsqlText.Zweiteilig(schema, name) + " wurde nicht gefunden.");
        // Keyed by the referenced object's id; each list holds the objects that reference it.
        var kanten = new Dictionary<long, List<Abhaengiger>>();
        foreach (var z in await Skripte.LiesAsync(k.Verbindung, db, VerweiseAbfrage(db), ct).ConfigureAwait(false))
        {
            // The type column is fixed-width and can carry trailing blanks, so it is trimmed
            // before the Typen lookup.
            var typ = Skripte.Text(Dialoge.Zelle(z, 2), 4)?.Trim();
            if (Skripte.Zahl(Dialoge.Zelle(z, 0)) is not { } von || Skripte.Zahl(Dialoge.Zelle(z, 1)) is not { } id
                || typ is null || !Typen.Contains(typ) || Skripte.Text(Dialoge.Zelle(z, 3), 512) is not { } s
                || Skripte.Text(Dialoge.Zelle(z, 4), 512) is not { } n)
                continue; // unvollständige Zeile
            // Two-part name of the parent table, present for triggers and foreign keys; Anzeige
            // and Loeschen use it.
            var tab = Skripte.Text(Dialoge.Zelle(z, 6), 512) is { } tn
                ? TsqlText.Zweiteilig(Skripte.Text(Dialoge.Zelle(z, 5), 512), tn)
                : null;
            if (!kanten.TryGetValue(von, out var liste)) kanten[von] = liste = [];
            // An object referencing the same target more than once is listed only once under that
            // target.
            if (!liste.Exists(a => a.Id == id))
                liste.Add(new Abhaengiger(id, typ, s, n, tab, Skripte.Zahl(Dialoge.Zelle(z, 7))));
        }
        return (oid, kanten);
    }

    /// <summary>
    /// Die Abhängigen, vom Objekt aus gesucht: jeder steht genau einmal, mit der Id dessen, worauf er
    /// verweist. Mit <paramref name="vonAussen"/> stehen erst die Fremdschlüssel, dann jeder Abhängige
    /// vor dem, worauf er verweist.
    /// </summary>
    internal static List<(Abhaengiger Abhaengiger, long VonId)> Reihenfolge(long start, Dictionary<long, List<Abhaengiger>> kanten, bool vonAussen)
    {
        // Seeding with start stops cycles that lead back to the object, and also stops an object
        // reached by two paths from being listed twice.
        var gesehen = new HashSet<long> { start };
        var vor = new List<(Abhaengiger, long)>();
        var nach = new List<(Abhaengiger, long)>();
        void Besuche(long ziel)
        {
            // Sorting by id makes the walk, and so the dialog rows and the script order,
            // deterministic.
            foreach (var a in (kanten.GetValueOrDefault(ziel) ?? []).OrderBy(x => x.Id))
            {
                // Was an der Tabelle selbst hängt, fällt mit ihr.
                if (a.TabelleId == start || !gesehen.Add(a.Id)) continue;
                vor.Add((a, ziel));
                // Foreign keys are leaves: the walk never follows their own id.
                if (a.Typ != "F") Besuche(a.Id);
                nach.Add((a, ziel));
            }
        }
        Besuche(start);
        // Example: T has dependents FK F (id 5) and view V1 (id 7), and V2 (id 9) references V1.
        // Then vor is F, V1, V2 and nach is F, V2, V1.
        if (!vonAussen) return vor;
        var gedreht = new List<(Abhaengiger, long)>();
        // Foreign keys go first and the rest follow in post-order, so the example yields F, V2,
        // V1, and each object is dropped before anything it references.
        gedreht.AddRange(nach.Where(x => x.Item1.Typ == "F"));
        gedreht.AddRange(nach.Where(x => x.Item1.Typ != "F"));
        return gedreht;
    }

    /// <summary>Ein Objekt, das auf ein anderes verweist.</summary>
    internal sealed record Abhaengiger(long Id, string Typ, string Schema, string Name, string? Tabelle, long? TabelleId)
    {
        /// <summary>
        /// FN, IF and TF all fall to the default and are shown as functions.
        /// </summary>
        internal string Art => Typ switch { "V" => "Sicht", "P" => "Prozedur", "TR" => "Trigger", "F" => "Fremdschlüssel", _ => "Funktion" };

        /// <summary>
        /// Foreign keys and triggers are named together with their table; other objects use their
        /// two-part name.
        /// </summary>
        internal string Anzeige => Typ is "F" or "TR" ? TsqlText.Klammer(Name) + " auf " + Tabelle : TsqlText.Zweiteilig(Schema, Name);

        /// <summary>Der Befehl, der den Verweis löscht.</summary>
        internal string Loeschen => Typ switch
        {
            "F" => $"ALTER TABLE {Tabelle} DROP CONSTRAINT {TsqlText.Klammer(Name)};",
            "V" => "DROP VIEW " + TsqlText.Zweiteilig(Schema, Name) + ";",
            "P" => "DROP PROCEDURE " + TsqlText.Zweiteilig(Schema, Name) + ";",
            "TR" => "DROP TRIGGER " + TsqlText.Zweiteilig(Schema, Name) + ";",
            _ => "DROP FUNCTION " + TsqlText.Zweiteilig(Schema, Name) + ";"
        };
    }

    internal static async ValueTask<Aenderungsskript> AnwendenAsync(Sitzungskontext k, Dialogmodell m, CancellationToken ct)
    {
        // The node is taken from the model, so the target is resolved again and its permissions
        // are checked again.
        var knoten = m.Bezug ?? throw new ArgumentException("Dem Dialogmodell fehlt der Bezug (Knoten).", nameof(m));
        var f = Dialoge.Pruefe(m, Spezifikation);
        var (db, schema, name, tabelle) = Ziel(k, knoten);
        var beschreibung = TsqlText.Zweiteilig(schema, name);
        // The read-only object field must still equal the current node's name, which rejects a
        // model built for another object.
        Dialoge.Gleich(f, "allgemein", "objekt", beschreibung);
        var mit = f.Hole("allgemein", "mitloeschen") ?? throw Dialoge.Feldfehler("mitloeschen", "fehlt: das Dialogmodell stammt nicht vom Plugin.");

        // Dependents are read again at apply time, so the script reflects the database now, not
        // the grid shown earlier.
        var (start, kanten) = await LiesAsync(k, db, schema, name, tabelle, ct).ConfigureAwait(false);
        var alle = Reihenfolge(start, kanten, vonAussen: true).Select(x => x.Abhaengiger).ToList();
        // With no dependents the switch value is ignored.
        if (alle.Count > 0 && !Dialoge.Wahrheit(mit))
            throw Dialoge.Feldfehler("mitloeschen", "ist aus, aber auf " + beschreibung + " verweisen noch: " + string.Join(", ", alle.Select(a => a.Art + " " + a.Anzeige)) + ". Zum Löschen den Schalter einschalten.");

        // Erst die Verweise aus dem Weg, von außen nach innen, dann das Objekt selbst.
        var sb = new System.Text.StringBuilder(Skripte.WechselText(db));
        // Drops follow the apply order from Reihenfolge, one command per line.
        foreach (var a in alle) sb.Append(a.Loeschen).Append("\r\n");
        // The object's own drop comes last and closes the batch with GO.
        sb.Append(tabelle ? "DROP TABLE " : "DROP VIEW ").Append(beschreibung).Append(';').Append("\r\n").Append("GO\r\n");
        // The count is formatted with the invariant culture.
        var hinweise = alle.Count == 0
            ? (IReadOnlyList<string>)[]
            : [string.Create(CultureInfo.InvariantCulture, $"Mit {beschreibung} werden {alle.Count} abhängige Objekte gelöscht: {string.Join(", ", alle.Select(a => a.Anzeige))}.")];
        return new Aenderungsskript(sb.ToString(), hinweise);
    }
}
