/*
 * Builds the catalog queries for a table's foreign keys and keys, and turns their result rows into
 * script text or key objects. Both queries return one row per key column, sorted so that the rows
 * of each constraint are adjacent. Fremdschluessel and LiesSchluessel depend on that order: they
 * start a new constraint whenever the name in column 0 changes. Fremdschluessel writes straight
 * into the caller's builder. LiesSchluessel returns Schluessel objects whose options come from the
 * first row of each key.
 */
using System.Text;

using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Das Skript einer Tabelle, ihrer Spalten und ihrer Schlüssel sowie der
/// Schablonen einer Tabelle und einer Sicht.
/// </summary>
internal static partial class SkripteTabelle
{
    /// <summary>
    /// Die Fremdschlüssel einer Tabelle, nach Name und Spaltenreihenfolge
    /// geordnet.
    /// </summary>
    internal static string FremdschluesselAbfrage(Skripte.Ziel z)
    {
        string k = TsqlText.Klammer(z.Db);
        // Fremdschluessel reads these columns by position: 0 name, 1 is_disabled, 2
        // is_not_trusted, 3 and 4 the delete and update actions, 5 and 6 the referenced schema and
        // table, 7 and 8 the local and referenced column, and 9 is_not_for_replication. Sorting by
        // name and then by constraint_column_id keeps each key's columns together, paired in their
        // declared order.
        return "SELECT f.name, f.is_disabled, f.is_not_trusted, "
            + "f.delete_referential_action, f.update_referential_action, "
            + "rs.name, ro.name, pc.name, rc.name, f.is_not_for_replication "
            + "FROM " + k + ".sys.foreign_keys AS f "
            + "JOIN " + k + ".sys.objects AS o ON o.object_id = f.parent_object_id "
            + "JOIN " + k + ".sys.foreign_key_columns AS fc ON fc.constraint_object_id = f.object_id "
            + "JOIN " + k + ".sys.columns AS pc ON pc.object_id = fc.parent_object_id AND pc.column_id = fc.parent_column_id "
            + "JOIN " + k + ".sys.columns AS rc ON rc.object_id = fc.referenced_object_id AND rc.column_id = fc.referenced_column_id "
            + "JOIN " + k + ".sys.objects AS ro ON ro.object_id = f.referenced_object_id "
            + "JOIN " + k + ".sys.schemas AS rs ON rs.schema_id = ro.schema_id "
            + Skripte.ObjektAuswahl(z.Db, z.S, z.N) + " "
            + "ORDER BY f.name, fc.constraint_column_id";
    }

    /// <summary>
    /// Die Aktion ON DELETE oder ON UPDATE eines Fremdschlüssels nach
    /// ihrer Nummer.
    /// </summary>
    internal static string Aktion(long? art) => art switch
    {
        1 => "CASCADE",
        2 => "SET NULL",
        3 => "SET DEFAULT",
        _ => "NO ACTION",
    };

    /// <summary>
    /// Jeder Fremdschlüssel in einer eigenen, mit GO abgeschlossenen
    /// Anweisung.
    /// </summary>
    internal static void Fremdschluessel(
        StringBuilder b, Skripte.Ziel z, List<object?[]> zeilen)
    {
        // Die Zeilen liegen je Spalte auf einer Zeile; alle Spalten eines
        // Fremdschlüssels zusammen geben die Anweisung.
        for (int i = 0; i < zeilen.Count; )
        {
            // The first row of a group supplies the name and every key-wide flag; later rows of
            // the same key add only their column pair.
            object?[] zeile = zeilen[i];
            string? name = Skripte.Text(zeile[0], 512);
            int ende = i;
            var spalten = new List<string>();
            var ziel = new List<string>();
            // Consumes the adjacent rows that have the same name, compared ordinally. For rows
            // FK_A/x/rx, FK_A/y/ry and FK_B/z/rz, the first pass collects x and y against rx and
            // ry and stops at FK_B.
            while (ende < zeilen.Count
                && string.Equals(Skripte.Text(zeilen[ende][0], 512), name, StringComparison.Ordinal))
            {
                // A pair is kept only if both column names are non-empty, so the local and
                // referenced lists always have the same length.
                if (Skripte.Text(zeilen[ende][7], 512) is { Length: > 0 } a
                    && Skripte.Text(zeilen[ende][8], 512) is { Length: > 0 } s)
                {
                    spalten.Add(TsqlText.Klammer(a));
                    ziel.Add(TsqlText.Klammer(s));
                }
                ende++;
            }
            // Moving i to ende skips the whole group, even when the group is then discarded below.
            i = ende;
            // A group without a name, without any column pair, without a referenced schema or with
            // an empty referenced table yields no statement.
            if (name is not { Length: > 0 } || spalten.Count == 0
                || Skripte.Text(zeile[5], 512) is not { } fremdesSchema
                || Skripte.Text(zeile[6], 512) is not { Length: > 0 } fremdeTabelle)
                continue;

            string kl = TsqlText.Klammer(name);
            // The constraint is added WITH NOCHECK when the server marks it as not trusted, so
            // existing rows are not validated when the script runs.
            b.Append("ALTER TABLE ").Append(z.Zweiteilig)
                .Append(Skripte.Ja(zeile[2]) ? "  WITH NOCHECK" : "  WITH CHECK")
                .Append(" ADD  CONSTRAINT ").Append(kl)
                .Append(" FOREIGN KEY(").Append(string.Join(", ", spalten)).Append(')').Append("\r\n")
                .Append("REFERENCES ").Append(TsqlText.Zweiteilig(fremdesSchema, fremdeTabelle))
                .Append(" (").Append(string.Join(", ", ziel)).Append(')');
            // Only action numbers above 0 are written, because 0 is the default NO ACTION; Aktion
            // also maps any unknown number to NO ACTION.
            if (Skripte.Zahl(zeile[3]) is { } a1 && a1 > 0)
                b.Append("\r\n").Append("ON DELETE ").Append(Aktion(a1));
            if (Skripte.Zahl(zeile[4]) is { } a2 && a2 > 0)
                b.Append("\r\n").Append("ON UPDATE ").Append(Aktion(a2));
            if (Skripte.Ja(zeile[9]))
                b.Append("\r\n").Append("NOT FOR REPLICATION");
            b.Append("\r\n").Append("GO\r\n");
            // A second statement carries is_disabled: NOCHECK CONSTRAINT disables the key right
            // after it is added, and CHECK leaves it enabled.
            b.Append("ALTER TABLE ").Append(z.Zweiteilig)
                .Append(Skripte.Ja(zeile[1]) ? " NOCHECK" : " CHECK")
                .Append(" CONSTRAINT ").Append(kl).Append("\r\n")
                .Append("GO\r\n");
        }
    }

    // =================================================================
    // Schlüssel

    /// <summary>
    /// Die Schlüssel einer Tabelle, je Spalte eine Zeile aus
    /// sys.key_constraints, sys.indexes, sys.stats und sys.index_columns;
    /// OPTIMIZE_FOR_SEQUENTIAL_KEY nur, wo der Server ihn kennt.
    /// </summary>
    internal static string SchluesselAbfrage(Skripte.Ziel z, bool sequenziell)
    {
        string k = TsqlText.Klammer(z.Db);
        // Columns 0 to 13 feed LiesSchluessel by position. key_ordinal > 0 drops included columns,
        // which are not part of the key. When the server lacks optimize_for_sequential_key, a
        // typed NULL keeps the column count at 14, and the option is then left out. Sorting by
        // kc.type places PK rows before UQ rows.
        return "SELECT kc.name, kc.type, i.type, i.is_padded, i.ignore_dup_key, "
            + "i.allow_row_locks, i.allow_page_locks, i.fill_factor, st.no_recompute, "
            + "ds.name, ds.type, c.name, ic.is_descending_key, "
            + (sequenziell ? "i.optimize_for_sequential_key " : "CAST(NULL AS bit) ")
            + "FROM " + k + ".sys.key_constraints AS kc "
            + "JOIN " + k + ".sys.objects AS o ON o.object_id = kc.parent_object_id "
            + "JOIN " + k + ".sys.indexes AS i ON i.object_id = kc.parent_object_id AND i.index_id = kc.unique_index_id "
            + "JOIN " + k + ".sys.index_columns AS ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.key_ordinal > 0 "
            + "JOIN " + k + ".sys.columns AS c ON c.object_id = ic.object_id AND c.column_id = ic.column_id "
            + "LEFT JOIN " + k + ".sys.data_spaces AS ds ON ds.data_space_id = i.data_space_id "
            + "LEFT JOIN " + k + ".sys.stats AS st ON st.object_id = i.object_id AND st.stats_id = i.index_id "
            + Skripte.ObjektAuswahl(z.Db, z.S, z.N) + " "
            + "ORDER BY kc.type, kc.name, ic.key_ordinal";
    }

    /// <summary>
    /// Die Zeilen eines Schlüssels auf ihren Aufbau abgebildet.
    /// </summary>
    internal static List<Schluessel> LiesSchluessel(List<object?[]> zeilen)
    {
        var ergebnis = new List<Schluessel>();
        foreach (object?[] z in zeilen)
        {
            // Rows without a constraint name or a column name are skipped entirely.
            string? name = Skripte.Text(z[0], 512);
            if (name is not { Length: > 0 }
                || Skripte.Text(z[11], 512) is not { Length: > 0 } spalte)
                continue;
            // A new key starts when the list is empty or the name differs from the last key's
            // name. Rows PK_T/Id/asc and PK_T/Datum/desc yield one key with the columns (Id,
            // false) and (Datum, true).
            if (ergebnis.Count == 0 || !string.Equals(
                    ergebnis[^1].Name, name, StringComparison.Ordinal))
            {
                string? dateigruppe = Skripte.Text(z[9], 512);
                // Options come from the first row only. Gruppiert holds when the sys.indexes type
                // is 1. Row and page locks count as allowed when the value is NULL. A NULL fill
                // factor becomes 0, which Indexoptionen.Text leaves out. A data space of type PS
                // sets Partitioniert and leaves Dateigruppe null, so no ON clause is written.
                ergebnis.Add(new Schluessel
                {
                    Name = name,
                    Primaer = Skripte.Text(z[1], 8)?.Trim() == "PK",
                    Gruppiert = Skripte.Zahl(z[2]) == 1,
                    Optionen = new Indexoptionen(
                        Aufgefuellt: Skripte.Ja(z[3]),
                        KeineNeuberechnung: Skripte.Ja(z[8]),
                        DuplikateIgnorieren: Skripte.Ja(z[4]),
                        ZeilenSperren: z[5] is null || Skripte.Ja(z[5]),
                        SeitenSperren: z[6] is null || Skripte.Ja(z[6]),
                        Fuellfaktor: Skripte.Zahl(z[7]) ?? 0,
                        SequenziellerSchluessel: z[13] is null ? null : Skripte.Ja(z[13])),
                    Dateigruppe = Skripte.Text(z[10], 8)?.Trim() == "FG" ? dateigruppe : null,
                    Partitioniert = Skripte.Text(z[10], 8)?.Trim() == "PS",
                });
            }
            // Every accepted row, including the first of its key, appends its column and sort
            // direction to the last key.
            ergebnis[^1].Spalten.Add((spalte, Skripte.Ja(z[12])));
        }
        return ergebnis;
    }
}
