/*
 * Produces the full CREATE script of a table. It reads the table header, columns, keys, defaults,
 * checks, foreign keys and index compression. It then writes the history table first when the
 * table is system-versioned, followed by the hints, the CREATE TABLE with its columns, keys and
 * period, and finally each default, foreign key and check as a separate ALTER TABLE statement
 * ending in GO. Each query builder returns SQL whose columns ErstellenAsync reads by position, so
 * a builder and its reader must change together. The server's major version decides which catalog
 * columns are requested.
 */
using System.Text;

using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Das Skript einer Tabelle, ihrer Spalten und ihrer Schlüssel sowie der
/// Schablonen einer Tabelle und einer Sicht.
///
/// Die Historientabelle eines temporalen Objekts wird als eigenes Skript
/// davorgestellt, denn sie ist bei der Laufzeit ein eigenes Objekt.
/// </summary>
internal static partial class SkripteTabelle
{
    // =================================================================
    // Tabelle

    /// <summary>
    /// Das Skript einer Tabelle, ihrer Spalten und ihrer Schlüssel.
    /// </summary>
    internal static async ValueTask ErstellenAsync(
        StringBuilder b,
        Sitzungskontext k,
        Skripte.Ziel z,
        TimeProvider zeit,
        CancellationToken ct)
    {
        // Version 13 and later know temporal tables, and only version 15 and later are asked for
        // OPTIMIZE_FOR_SEQUENTIAL_KEY.
        int version = k.Faehigkeiten.Server.Hauptfassung;
        bool temporal = version >= 13;
        bool ledger = k.Faehigkeiten.Hat(Faehigkeit.Ledger);

        // Header row positions: 0 uses_ansi_nulls, 1 temporal_type, 2 is_memory_optimized, 3
        // ledger_type, 4 and 5 the data space name and type, 6 the LOB data space, 7 the database
        // collation.
        List<object[]> kopf = await Skripte.LiesAsync(
            k.Verbindung, z.Db, KopfAbfrage(z, version, ledger), ct,
            Skripte.MaxText).ConfigureAwait(false);
        if (kopf.Count == 0)
            throw new InvalidOperationException(
                $"Die Tabelle {z.Zweiteilig} wurde in der Datenbank \"{z.Db}\" nicht gefunden.");

        // SpaltenAsync throws when the table has no columns, so later steps can rely on a
        // non-empty list.
        List<Spalte> spalten = await SpaltenAsync(k, z, ct).ConfigureAwait(false);
        List<Schluessel> schluessel = LiesSchluessel(await Skripte.LiesAsync(
            k.Verbindung, z.Db, SchluesselAbfrage(z, version >= 15), ct,
            Skripte.MaxText).ConfigureAwait(false));
        List<object[]> vorgaben = await Skripte.LiesAsync(
            k.Verbindung, z.Db, VorgabenAbfrage(z), ct,
            Skripte.MaxText).ConfigureAwait(false);
        List<object[]> pruefungen = await Skripte.LiesAsync(
            k.Verbindung, z.Db, PruefungenAbfrage(z), ct,
            Skripte.MaxText).ConfigureAwait(false);
        List<object[]> fremde = await Skripte.LiesAsync(
            k.Verbindung, z.Db, FremdschluesselAbfrage(z), ct,
            Skripte.MaxText).ConfigureAwait(false);
        // Every catalog read for the table itself finishes before the first append, so a failing
        // query up to here leaves b unchanged.
        Dictionary<string, Komprimierung> komprimierung = await KomprimierungAsync(
            k, z.Db, z.S, z.N, ct).ConfigureAwait(false);

        object[] t = kopf[0];
        string? dbKollation = Skripte.Text(t[7], 64);
        // The table's file group is scripted only for a data space of type FG. For a partition
        // scheme (PS), no ON clause is written, and Hinweise adds a note instead.
        string? dateigruppe = Skripte.Text(t[5], 8)?.Trim() == "FG"
            ? Skripte.Text(t[4], 512) : null;
        string? lob = Skripte.Text(t[6], 512);

        // A temporal_type of 2 marks a system-versioned table. A history table reports 1, so the
        // nested ErstellenAsync call for it does not script another history.
        bool versioniert = Skripte.Zahl(t[1]) == 2;
        // Period columns are also read for a table that has generated-always columns without
        // versioning, so its PERIOD FOR SYSTEM_TIME still appears in the CREATE.
        TemporalInfo? info = versioniert || (temporal && spalten.Exists(
            s => s.Erzeugt != 0))
            ? await TemporalAsync(k, z, ct).ConfigureAwait(false)
            : null;
        // Ohne den Namen der Historientabelle lässt sich nur ein Skript
        // ohne SYSTEM_VERSIONING zeigen.
        TemporalInfo? historie = versioniert && info is { Historie: not null }
            ? info : null;
        // The history table's script comes first because the SYSTEM_VERSIONING clause below names
        // it, and it must exist when this CREATE runs.
        if (historie is not null)
            await HistorieAsync(b, k, z, historie, zeit, ct)
                .ConfigureAwait(false);

        Skripte.Kopf(b, "Table", z.Zweiteilig, zeit);
        // A NULL uses_ansi_nulls is treated as on.
        Skripte.Einstellungen(b, t[0] is null || Skripte.Ja(t[0]), true);
        // The missing-history hint is written only when the table is versioned but no history name
        // came back.
        Hinweise(b, t, versioniert && historie is null);
        // Ein partitionierter Schlüssel einer nicht partitionierten Tabelle
        // bekommt einen eigenen Hinweis.
        foreach (Schluessel s in schluessel)
            if (s.Partitioniert && Skripte.Text(t[5], 8)?.Trim() != "PS")
                HinweisPartitioniert(b, "Der Schlüssel " + TsqlText.Klammer(s.Name));

        // Comment only when the table really is mixed in one place.
        foreach ((string name, Komprimierung alt) in komprimierung)
            if (alt.Gemischt)
                HinweisGemischt(b, name.Length == 0 ? "Die Tabelle" : "Der Index " + TsqlText.Klammer(name));

        b.Append("CREATE TABLE ").Append(z.Zweiteilig).Append('(').Append("\r\n");
        // Columns come first, then keys, then the period line. All items are joined with a comma
        // and a line break, so no item carries its own trailing comma.
        var zeilen = new List<string>(spalten.Count + schluessel.Count);
        foreach (Spalte s in spalten)
            zeilen.Add('\t' + SpaltenText(s, dbKollation));
        foreach (Schluessel s in schluessel)
        {
            var schlZeile = new StringBuilder();
            // Constraint lines start with a space, whereas column lines start with a tab.
            schlZeile.Append(" CONSTRAINT ").Append(TsqlText.Klammer(s.Name)).Append(' ');
            // The compression under the constraint was asked for on its
            // index, not on the key.
            SchluesselText(schlZeile, s.Primaer ? "PRIMARY KEY" : "UNIQUE", s.Gruppiert, s.Spalten,
                s.Optionen with { Komprimierung = komprimierung.GetValueOrDefault(s.Name)?.Verfahren },
                s.Dateigruppe);
            zeilen.Add(schlZeile.ToString());
        }
        // A temporal table must leave its period in the CREATE.
        if (info?.PeriodeStart is not null && info.PeriodeEnde is not null)
            zeilen.Add("\tPERIOD FOR SYSTEM_TIME ("
                + TsqlText.Klammer(info.PeriodeStart) + ", "
                + TsqlText.Klammer(info.PeriodeEnde) + ")");
        b.Append(string.Join(",\r\n", zeilen)).Append("\r\n").Append(')');

        if (dateigruppe is not null)
            b.Append(" ON ").Append(TsqlText.Klammer(dateigruppe));
        if (lob is not null)
            b.Append(" TEXTIMAGE_ON ").Append(TsqlText.Klammer(lob));

        var wirkung = new List<string>(2);
        // The empty index name stands for a heap, whose compression applies to the whole table and
        // goes into WITH; a clustered index's compression travels with its key above.
        string? kompr = komprimierung.GetValueOrDefault(string.Empty)?.Verfahren;
        if (kompr is not null) wirkung.Add("DATA_COMPRESSION = " + kompr);
        // DATA_CONSISTENCY_CHECK = ON makes the server verify the history rows when versioning is
        // switched on.
        if (historie is not null && historie.Historie is { } hist)
            wirkung.Add("SYSTEM_VERSIONING = ON (HISTORY_TABLE = "
                + TsqlText.Zweiteilig(historie.HistorieSchema, hist) + ", DATA_CONSISTENCY_CHECK = ON)");
        if (wirkung.Count > 0)
            b.Append(" WITH (").Append(string.Join(", ", wirkung)).Append(')');
        b.Append("\r\n").Append("GO\r\n");

        // A default with a missing name or column, or with a definition longer than MaxText, is
        // skipped without a hint.
        foreach (object[] v in vorgaben)
        {
            string? name = Skripte.Text(v[0], 512);
            string? spalte = Skripte.Text(v[1], 512);
            if (name is null or "" || spalte is null or ""
                || v[2] is not string ausdruck || ausdruck.Length > Skripte.MaxText)
                continue;
            b.Append("ALTER TABLE ").Append(z.Zweiteilig)
                .Append(" ADD  CONSTRAINT ").Append(TsqlText.Klammer(name))
                .Append("  DEFAULT ").Append(ausdruck)
                .Append(" FOR ").Append(TsqlText.Klammer(spalte)).Append("\r\n")
                .Append("GO\r\n");
        }
        // Foreign keys follow the defaults, and checks come last.
        Fremdschluessel(b, z, fremde);
        foreach (object[] p in pruefungen)
        {
            string? name = Skripte.Text(p[0], 512);
            if (name is null or "" || p[1] is not string ausdruck
                || ausdruck.Length > Skripte.MaxText)
                continue;
            string kl = TsqlText.Klammer(name);
            // Each check yields two statements. The first adds it WITH NOCHECK when is_not_trusted
            // is set. The second disables it when is_disabled is set and enables it otherwise.
            b.Append("ALTER TABLE ").Append(z.Zweiteilig)
                .Append(Skripte.Ja(p[3]) ? "  WITH NOCHECK" : "  WITH CHECK")
                .Append(" ADD  CONSTRAINT ").Append(kl)
                .Append(Skripte.Ja(p[4]) ? " CHECK NOT FOR REPLICATION " : " CHECK  ")
                .Append(ausdruck).Append("\r\n").Append("GO\r\n");
            b.Append("ALTER TABLE ").Append(z.Zweiteilig)
                .Append(Skripte.Ja(p[2]) ? " NOCHECK" : " CHECK").Append(" CONSTRAINT ").Append(kl)
                .Append("\r\n").Append("GO\r\n");
        }
    }

    /// <summary>
    /// Die Hinweise mit den Eigenschaften, die ein Skript noch nicht bildet.
    /// </summary>
    private static void Hinweise(StringBuilder b, object?[] kopf, bool historieFehlt)
    {
        if (historieFehlt)
            b.Append("/* HINWEIS: Die Tabelle ist temporal (system-versioniert), "
                + "ihre Historientabelle ließ sich nicht lesen. Das Skript bildet "
                + "die Versionierung nicht ab. */\r\n");
        // Memory-optimized, ledger and partitioned tables are only noted; the CREATE still comes
        // out as an ordinary table.
        if (Skripte.Ja(kopf[2]))
            b.Append("/* HINWEIS: Die Tabelle ist speicheroptimiert. Das Skript "
                + "bildet das nicht ab; es wird nicht unterstützt. */\r\n");
        // Any ledger_type above 0 triggers the hint, while the NULL that older servers return does
        // not.
        if (Skripte.Zahl(kopf[3]) is > 0)
            b.Append("/* HINWEIS: Die Tabelle ist eine Ledger-Tabelle. Das Skript "
                + "bildet das nicht ab; es wird nicht unterstützt. */\r\n");
        if (Skripte.Text(kopf[5], 8)?.Trim() == "PS")
            b.Append("/* HINWEIS: Die Tabelle ist partitioniert. Das Skript legt sie in der "
                + "Standard-Dateigruppe an; die Partitionierung wird nicht unterstützt. */\r\n");
    }

    /// <summary>
    /// Eine Spaltenzeile des CREATE TABLE: Name, Typ und die Zusätze der
    /// Spalte.
    /// </summary>
    internal static string SpaltenText(Spalte s, string? dbKollation)
    {
        var b = new StringBuilder(96);
        b.Append(TsqlText.Klammer(s.Name));
        // A computed column gets no type. It gets NOT NULL only when it is persisted and
        // non-nullable, and it returns before any other option is written. For example, a
        // persisted, non-nullable column gives its name, AS with the expression, then PERSISTED
        // NOT NULL.
        if (s.Berechnet)
        {
            b.Append("  AS ").Append(s.Ausdruck ?? "(NULL)");
            if (s.Persistiert)
            {
                b.Append(" PERSISTED");
                if (!s.Nullbar) b.Append(" NOT NULL");
            }
            return b.ToString();
        }

        b.Append(' ').Append(s.TypKlammer);
        // COLLATE is written only when the column's collation differs from the database's,
        // compared without regard to case, so columns on the default collation stay plain.
        if (s.Kollation is not null && !string.Equals(
                s.Kollation, dbKollation, StringComparison.OrdinalIgnoreCase))
            b.Append(" COLLATE ").Append(Skripte.Wort(s.Kollation, "Die Sortierung der Spalte"));
        // Erzeugt 1 gives ROW START and 2 gives ROW END, followed by HIDDEN when the column is
        // hidden.
        if (s.Erzeugt is 1 or 2)
            b.Append(" GENERATED ALWAYS AS ROW ").Append(s.Erzeugt == 1 ? "START" : "END")
                .Append(s.Versteckt ? " HIDDEN" : string.Empty);
        if (s.Spaerlich) b.Append(" SPARSE");
        if (s.Rowguid) b.Append(" ROWGUIDCOL");
        string? maske = s.Maske;
        // Each single quote in the mask function is doubled so that the function stays inside the
        // string literal.
        if (maske is { Length: > 0 })
            b.Append(" MASKED WITH (FUNCTION = '").Append(maske.Replace("'", "''", StringComparison.Ordinal)).Append("')");
        if (s.Identitaet)
        {
            // When Zahlentext returns null for the seed or the increment, 1 is used, giving
            // IDENTITY(1,1) when both are missing.
            b.Append(" IDENTITY(").Append(Skripte.Zahlentext(s.Startwert, "Der Startwert") ?? "1")
                .Append(',').Append(Skripte.Zahlentext(s.Schritt, "Die Schrittweite") ?? "1").Append(')');
            if (s.NichtReplizieren) b.Append(" NOT FOR REPLICATION");
        }
        // Every non-computed column has its nullability written explicitly.
        b.Append(s.Nullbar ? " NULL" : " NOT NULL");
        return b.ToString();
    }

    /// <summary>
    /// Die Eigenschaften der Tabelle in einer Zeile; was die Version des
    /// Servers nicht kennt, kommt als NULL.
    /// </summary>
    internal static string KopfAbfrage(Skripte.Ziel z, int version, bool ledger)
    {
        string k = TsqlText.Klammer(z.Db);
        // Catalog columns the server version lacks become typed NULLs, so the header row keeps its
        // eight positions; temporal_type needs version 13 and is_memory_optimized needs 12. An
        // index_id of 0 or 1 finds the heap or clustered index, whose data space is the table's. A
        // lob_data_space_id of 0 is excluded, so a table without a LOB data space yields NULL. The
        // collation is read from sys.databases by name, given as a string literal.
        return "SELECT o.uses_ansi_nulls, "
            + (version >= 13 ? "o.temporal_type" : "CAST(NULL AS int)") + ", "
            + (version >= 12 ? "o.is_memory_optimized" : "CAST(NULL AS int)") + ", "
            + (ledger ? "o.ledger_type" : "CAST(NULL AS int)") + ", "
            + "ds.name, ds.type, lds.name, "
            + "(SELECT d.collation_name FROM sys.databases AS d WHERE d.name = "
            + TsqlText.Literal(z.Db) + ") "
            + "FROM " + k + ".sys.tables AS o "
            + "LEFT JOIN " + k + ".sys.indexes AS ix ON ix.object_id = o.object_id AND ix.index_id IN (0, 1) "
            + "LEFT JOIN " + k + ".sys.data_spaces AS ds ON ds.data_space_id = ix.data_space_id "
            + "LEFT JOIN " + k + ".sys.data_spaces AS lds ON lds.data_space_id = o.lob_data_space_id AND o.lob_data_space_id <> 0 "
            + Skripte.ObjektAuswahl(z.Db, z.S, z.N);
    }

    /// <summary>
    /// Die Standardwerte einer Tabelle, nach ihrer Zeile geordnet.
    /// </summary>
    internal static string VorgabenAbfrage(Skripte.Ziel z)
    {
        string k = TsqlText.Klammer(z.Db);
        // Sorting by column_id and then by name puts the defaults in column order.
        return "SELECT d.name, c.name, d.definition "
            + "FROM " + k + ".sys.default_constraints AS d "
            + "JOIN " + k + ".sys.objects AS o ON o.object_id = d.parent_object_id "
            + "JOIN " + k + ".sys.columns AS c ON c.object_id = d.parent_object_id AND c.column_id = d.parent_column_id "
            + Skripte.ObjektAuswahl(z.Db, z.S, z.N) + " "
            + "ORDER BY c.column_id, d.name";
    }

    /// <summary>
    /// Die Prüfungen einer Tabelle; disabled und not_trusted gehören an
    /// das Skript.
    /// </summary>
    internal static string PruefungenAbfrage(Skripte.Ziel z)
    {
        string k = TsqlText.Klammer(z.Db);
        // ErstellenAsync reads these columns by position: 0 name, 1 definition, 2 is_disabled, 3
        // is_not_trusted, 4 is_not_for_replication.
        return "SELECT k.name, k.definition, k.is_disabled, k.is_not_trusted, k.is_not_for_replication "
            + "FROM " + k + ".sys.check_constraints AS k "
            + "JOIN " + k + ".sys.objects AS o ON o.object_id = k.parent_object_id "
            + Skripte.ObjektAuswahl(z.Db, z.S, z.N) + " "
            + "ORDER BY k.name";
    }
}
