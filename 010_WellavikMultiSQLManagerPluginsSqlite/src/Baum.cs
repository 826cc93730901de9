using System.Data.Common;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.Sqlite;

/// <summary>
/// Der Objektbaum einer SQLite-Datei aus ihrem eigenen Katalog (<c>sqlite_schema</c> und
/// <c>pragma_table_info</c>): Tabellen und Sichten, darunter Spalten, Indizes und Trigger.
/// </summary>
internal static class Baum
{
    /// <summary>Die Datenbank, die jede Verbindung auf eine Datei zuerst öffnet.</summary>
    internal const string Hauptdatenbank = "main";

    /// <summary>
    /// Die Kinder eines Knotens; ohne Knoten die Wurzel mit den Ordnern für Tabellen und Sichten.
    /// Knoten ohne Kinder in SQLite liefern eine leere Liste.
    /// </summary>
    internal static async ValueTask<IReadOnlyList<Knoten>> KinderAsync(Sitzungskontext kontext, Knoten? eltern, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        var v = kontext.Verbindung;
        if (eltern is null)
        {
            var main = new Objektname(Hauptdatenbank);
            return
            [
                new Knoten(Knotenart.Tabellenordner, "tabellen", "Tabellen", main),
                new Knoten(Knotenart.Sichtenordner, "sichten", "Sichten", main),
            ];
        }
        // Folders below a table or view carry the object name of that table or view.
        var name = eltern.Objekt?.Name ?? "";
        switch (eltern.Art)
        {
            case Knotenart.Tabellenordner:
                return await ObjekteAsync(v, "table", null, Knotenart.Tabelle, "tabelle:", true, ct).ConfigureAwait(false);
            case Knotenart.Sichtenordner:
                return await ObjekteAsync(v, "view", null, Knotenart.Sicht, "sicht:", true, ct).ConfigureAwait(false);
            case Knotenart.Tabelle:
            case Knotenart.Sicht:
                var ordner = new List<Knoten> { new(Knotenart.Spaltenordner, "spalten:" + name, "Spalten", eltern.Objekt) };
                // A view has no indexes of its own, but it may have INSTEAD OF triggers.
                if (eltern.Art == Knotenart.Tabelle)
                    ordner.Add(new Knoten(Knotenart.Indexordner, "indizes:" + name, "Indizes", eltern.Objekt));
                ordner.Add(new Knoten(Knotenart.Triggerordner, "trigger:" + name, "Trigger", eltern.Objekt));
                return ordner;
            case Knotenart.Spaltenordner:
                return await SpaltenAsync(v, name, ct).ConfigureAwait(false);
            case Knotenart.Indexordner:
                return await ObjekteAsync(v, "index", name, Knotenart.Index, "index:", false, ct).ConfigureAwait(false);
            case Knotenart.Triggerordner:
                return await ObjekteAsync(v, "trigger", name, Knotenart.Trigger, "trigger:", false, ct).ConfigureAwait(false);
            default:
                return [];
        }
    }

    /// <summary>
    /// Die Objekte einer Art aus <c>sqlite_schema</c>, ohne die inneren Tabellen von SQLite und ohne
    /// die Indizes, die SQLite selbst für Schlüssel anlegt (sie haben keinen CREATE-Text).
    /// </summary>
    private static async ValueTask<IReadOnlyList<Knoten>> ObjekteAsync(DbConnection v, string typ, string? tabelle,
        Knotenart art, string vorsatz, bool hatKinder, CancellationToken ct)
    {
        await using var befehl = v.CreateCommand();
        befehl.CommandText = "SELECT name FROM sqlite_schema WHERE type = $typ AND sql IS NOT NULL"
            + " AND name NOT LIKE 'sqlite\\_%' ESCAPE '\\'"
            + (tabelle is null ? "" : " AND tbl_name = $tabelle") + " ORDER BY name";
        Parameter(befehl, "$typ", typ);
        if (tabelle is not null)
            Parameter(befehl, "$tabelle", tabelle);
        var liste = new List<Knoten>();
        await using var leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await leser.ReadAsync(ct).ConfigureAwait(false))
        {
            var name = leser.GetString(0);
            liste.Add(new Knoten(art, vorsatz + name, name, new Objektname(Hauptdatenbank, null, name, tabelle), hatKinder));
        }
        return liste;
    }

    /// <summary>Die Spalten einer Tabelle oder Sicht, mit dem Datentyp als Untertitel.</summary>
    private static async ValueTask<IReadOnlyList<Knoten>> SpaltenAsync(DbConnection v, string tabelle, CancellationToken ct)
    {
        var liste = new List<Knoten>();
        foreach (var (name, typ) in await SpaltenlisteAsync(v, tabelle, ct).ConfigureAwait(false))
            liste.Add(new Knoten(Knotenart.Spalte, "spalte:" + tabelle + "." + name, name,
                new Objektname(Hauptdatenbank, null, name, tabelle), false, typ));
        return liste;
    }

    /// <summary>Name und Datentyp der Spalten, in ihrer Reihenfolge; leer: die Tabelle gibt es nicht.</summary>
    internal static async ValueTask<List<(string Name, string Typ)>> SpaltenlisteAsync(DbConnection v, string tabelle, CancellationToken ct)
    {
        await using var befehl = v.CreateCommand();
        befehl.CommandText = "SELECT name, type FROM pragma_table_info($tabelle) ORDER BY cid";
        Parameter(befehl, "$tabelle", tabelle);
        var liste = new List<(string, string)>();
        await using var leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await leser.ReadAsync(ct).ConfigureAwait(false))
            liste.Add((leser.GetString(0), leser.GetString(1)));
        return liste;
    }

    internal static void Parameter(DbCommand befehl, string name, string wert)
    {
        var p = befehl.CreateParameter();
        p.ParameterName = name;
        p.Value = wert;
        befehl.Parameters.Add(p);
    }
}
