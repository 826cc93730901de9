/*
 * Builds the read-only properties dialog of one table. TabelleAbfrage assembles a single aggregate
 * query over sys.tables, sys.schemas and sys.dm_db_partition_stats in the given database, and
 * TabelleAsync runs it and shows schema, name, creation date, rows and data and index space in KB.
 */
using System.Globalization;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

internal static partial class DialogeDatenbank
{
    /// <summary>
    /// Rows and data pages are summed only for index_id 0 and 1, the heap or clustered index, so
    /// nonclustered indexes do not repeat them. The last column sums used pages of every index. The
    /// LEFT JOIN keeps a table without partition stats, whose sums are then null.
    /// </summary>
    internal static string TabelleAbfrage(string db, string schema, string name) =>
        "SELECT s.name, t.name, t.create_date, SUM(CASE WHEN ps.index_id IN (0, 1) THEN ps.row_count ELSE 0 END)," +
        " SUM(CASE WHEN ps.index_id IN (0, 1) THEN ps.in_row_data_page_count + ps.lob_used_page_count + ps.row_overflow_used_page_count ELSE 0 END), SUM(ps.used_page_count)" +
        " FROM " + TsqlText.Klammer(db) + ".sys.tables AS t" +
        " JOIN " + TsqlText.Klammer(db) + ".sys.schemas AS s ON s.schema_id = t.schema_id" +
        " LEFT JOIN " + TsqlText.Klammer(db) + ".sys.dm_db_partition_stats AS ps ON ps.object_id = t.object_id" +
        " WHERE s.name = " + TsqlText.Literal(schema) + " AND t.name = " + TsqlText.Literal(name) +
        " GROUP BY s.name, t.name, t.create_date";

    internal static async ValueTask<Dialogmodell> TabelleAsync(Sitzungskontext k, Knoten knoten, CancellationToken ct)
    {
        var o = knoten.Objekt;
        var db = o?.Datenbank;
        var schema = o?.Schema;
        var name = o?.Name;
        // All three parts must be non-empty before any query runs.
        if (db is not { Length: > 0 } || schema is not { Length: > 0 } || name is not { Length: > 0 })
            throw new ArgumentException($"Dem Knoten \"{knoten.Kennung}\" ({knoten.Art}) fehlt Datenbank, Schema oder Name.", nameof(knoten));
        var zeilen = await Skripte.LiesAsync(k.Verbindung, db, TabelleAbfrage(db, schema, name), ct).ConfigureAwait(false);
        // Only the first row is used; grouping by schema, name and date yields at most one per
        // table.
        if (zeilen.Count == 0) throw new InvalidOperationException("Die Tabelle " + TsqlText.Zweiteilig(schema, name) + " wurde nicht gefunden.");
        var zeile = zeilen[0];
        // Columns 4 and 5 hold page counts and default to 0; they are multiplied by 8 below to
        // give KB.
        var datenKb = Skripte.Zahl(Dialoge.Zelle(zeile, 4)) ?? 0;
        var reserviertKb = Skripte.Zahl(Dialoge.Zelle(zeile, 5)) ?? 0;
        // Index space is used pages minus data pages, clamped at 0 and multiplied by 8: 100 used
        // and 80 data pages give 160 KB.
        var allgemein = new Dialogseite("allgemein", "Allgemein",
        [
            Dialoge.Lesen("schema", "Schema", schema),
            Dialoge.Lesen("name", "Name", name),
            Dialoge.Lesen("erstellt", "Erstellt", Dialoge.Zeit(Dialoge.Zelle(zeile, 2))),
            Dialoge.Lesen("zeilen", "Zeilen", (Skripte.Zahl(Dialoge.Zelle(zeile, 3)) ?? 0).ToString(CultureInfo.InvariantCulture)),
            Dialoge.Lesen("datenraum_kb", "Datenraum (KB)", (datenKb * 8).ToString(CultureInfo.InvariantCulture)),
            Dialoge.Lesen("indexraum_kb", "Indexraum (KB)", (Math.Max(reserviertKb - datenKb, 0) * 8).ToString(CultureInfo.InvariantCulture))
        ]);
        var rechte = new Dialogseite("berechtigungen", "Berechtigungen",
            [Dialoge.Lesen("hinweis", "Hinweis", "Die Berechtigungen werden im Dialog „Berechtigungen“ des Objekts verwaltet.")]);
        return new Dialogmodell(Dialogart.Eigenschaften, "Tabelleneigenschaften – " + TsqlText.Zweiteilig(schema, name), knoten, [allgemein, rechte]);
    }
}
