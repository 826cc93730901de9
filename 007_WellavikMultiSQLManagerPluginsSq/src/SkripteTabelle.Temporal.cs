using System.Text;

using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Das Skript einer Tabelle, ihrer Spalten und ihrer Schlüssel sowie der
/// Schablonen einer Tabelle und einer Sicht: die Versionierung der Zeit.
/// </summary>
internal static partial class SkripteTabelle
{
    /// <summary>
    /// Die Historientabelle einer temporalen Tabelle und die Namen ihrer
    /// Zeitspalten.
    /// </summary>
    internal sealed record TemporalInfo(
        string? HistorieSchema,
        string? Historie,
        string? PeriodeStart,
        string? PeriodeEnde);

    /// <summary>
    /// Die Historientabelle und die Zeitspalten einer temporalen Tabelle.
    /// </summary>
    internal static string TemporalAbfrage(Skripte.Ziel z)
    {
        string k = TsqlText.Klammer(z.Db);
        return "SELECT hs.name, h.name, sc.name, ec.name "
            + "FROM " + k + ".sys.tables AS o "
            + "LEFT JOIN " + k + ".sys.tables AS h ON h.object_id = o.history_table_id "
            + "LEFT JOIN " + k + ".sys.schemas AS hs ON hs.schema_id = h.schema_id "
            + "LEFT JOIN " + k + ".sys.periods AS p ON p.object_id = o.object_id "
            + "LEFT JOIN " + k + ".sys.columns AS sc ON sc.object_id = p.object_id AND sc.column_id = p.start_column_id "
            + "LEFT JOIN " + k + ".sys.columns AS ec ON ec.object_id = p.object_id AND ec.column_id = p.end_column_id "
            + Skripte.ObjektAuswahl(z.Db, z.S, z.N);
    }

    internal static async ValueTask<TemporalInfo?> TemporalAsync(
        Sitzungskontext k, Skripte.Ziel z, CancellationToken ct)
    {
        List<object?[]> zeilen = await Skripte.LiesAsync(
            k.Verbindung, z.Db, TemporalAbfrage(z), ct,
            Skripte.MaxText).ConfigureAwait(false);
        // No row means the object was not found; the caller then scripts without versioning.
        if (zeilen.Count == 0) return null;
        object?[] z0 = zeilen[0];
        return new TemporalInfo(Skripte.Text(z0[0], 512), Skripte.Text(z0[1], 512),
            Skripte.Text(z0[2], 512), Skripte.Text(z0[3], 512));
    }

    /// <summary>
    /// Die Historientabelle als eigenes Skript und danach ihr gruppierter
    /// Index, sofern er kein Schlüssel ist.
    /// </summary>
    private static async ValueTask HistorieAsync(
        StringBuilder b,
        Sitzungskontext k,
        Skripte.Ziel z,
        TemporalInfo info,
        TimeProvider zeit,
        CancellationToken ct)
    {
        // The history table is scripted through the same method; it is not versioned itself, so
        // this does not recurse further.
        var hz = new Skripte.Ziel(z.Datenbank, info.HistorieSchema ?? z.S, info.Historie!, null);
        await ErstellenAsync(b, k, hz, zeit, ct).ConfigureAwait(false);

        string kl = TsqlText.Klammer(z.Db);
        // Only a clustered index that backs no PK or UNIQUE key is added here; keys are already in
        // the history table's CREATE.
        List<object?[]> indexe = await Skripte.LiesAsync(
            k.Verbindung, z.Db,
            "SELECT i.name "
            + "FROM " + kl + ".sys.indexes AS i "
            + "JOIN " + kl + ".sys.objects AS o ON o.object_id = i.object_id "
            + Skripte.ObjektAuswahl(z.Db, hz.S, hz.N) + " "
            + "AND i.type = 1 AND i.is_primary_key = 0 AND i.is_unique_constraint = 0",
            ct, Skripte.MaxText).ConfigureAwait(false);
        foreach (object?[] r0 in indexe)
            if (Skripte.Text(r0[0], 512) is { Length: > 0 } index)
                await SkripteSonstige.ErstellenAsync(b, k, Knotenart.Index,
                    new Skripte.Ziel(z.Datenbank, hz.S, index, hz.N), zeit, ct)
                    .ConfigureAwait(false);
    }
}
