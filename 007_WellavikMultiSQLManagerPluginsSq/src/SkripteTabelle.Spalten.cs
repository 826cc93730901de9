/*
 * Reads the columns of a table or table type, and the per-index compression of a table, from the
 * catalog; it also writes the comment hints for what the script cannot reproduce. SpaltenAsync
 * runs SpaltenAbfrage, turns each row into a Spalte through LiesSpalte and fails when nothing
 * remains. The Spalte records then feed the CREATE TABLE lines and the statement templates.
 * KomprimierungAsync returns a map from index name to compression, in which the empty name stands
 * for a heap.
 */
using System.Text;

using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Das Skript einer Tabelle, ihrer Spalten und ihrer Schlüssel sowie der
/// Schablonen einer Tabelle und einer Sicht: die Spalten der Tabelle.
/// </summary>
internal static partial class SkripteTabelle
{
    /// <summary>
    /// Die Spalten einer Tabelle oder eines Tabellentyps aus sys.columns,
    /// sys.types und sys.identity_columns.
    /// </summary>
    internal static string SpaltenAbfrage(Skripte.Ziel z, bool vektor, bool tabellentyp = false, bool temporal = false)
    {
        string k = TsqlText.Klammer(z.Db);
        // The row always has 22 columns: features the server lacks are replaced by typed NULLs, so
        // LiesSpalte can read fixed positions 0 to 21 whatever the flags are. The masked_columns
        // join is added only with the temporal flag; otherwise column 21 is a constant NULL. For a
        // table type, the columns are matched through type_table_object_id of sys.table_types
        // instead of sys.objects.
        return "SELECT c.name, t.name, ts.name, t.is_user_defined, c.max_length, c.precision, c.scale, "
            + "c.collation_name, c.is_nullable, c.is_identity, ic.seed_value, ic.increment_value, "
            + "ic.is_not_for_replication, c.is_computed, cc.definition, cc.is_persisted, c.is_rowguidcol, c.is_sparse, "
            + (vektor ? "c.vector_dimensions, " : "CAST(NULL AS int), ")
            + (temporal ? "c.generated_always_type, c.is_hidden, mc.masking_function " : "CAST(NULL AS int), CAST(NULL AS bit), CAST(NULL AS nvarchar(4000)) ")
            + "FROM " + k + ".sys.columns AS c "
            + "JOIN " + k + (tabellentyp ? ".sys.table_types AS o ON o.type_table_object_id = c.object_id" : ".sys.objects AS o ON o.object_id = c.object_id") + " "
            + "JOIN " + k + ".sys.types AS t ON t.user_type_id = c.user_type_id "
            + "JOIN " + k + ".sys.schemas AS ts ON ts.schema_id = t.schema_id "
            + "LEFT JOIN " + k + ".sys.identity_columns AS ic ON ic.object_id = c.object_id AND ic.column_id = c.column_id "
            + "LEFT JOIN " + k + ".sys.computed_columns AS cc ON cc.object_id = c.object_id AND cc.column_id = c.column_id "
            + (temporal ? "LEFT JOIN " + k + ".sys.masked_columns AS mc ON mc.object_id = c.object_id AND mc.column_id = c.column_id " : string.Empty)
            + Skripte.ObjektAuswahl(z.Db, z.S, z.N) + " "
            + "ORDER BY c.column_id";
    }

    internal static async ValueTask<List<Spalte>> SpaltenAsync(
        Sitzungskontext k, Skripte.Ziel z, CancellationToken ct, bool tabellentyp = false)
    {
        // Vector dimensions are requested only when the session reports the vector feature.
        // Generated-always, hidden and mask columns are requested only from major version 13 on.
        List<object?[]> zeilen = await Skripte.LiesAsync(
            k.Verbindung, z.Db, SpaltenAbfrage(z, k.Faehigkeiten.Hat(Faehigkeit.Vektor), tabellentyp, k.Faehigkeiten.Server.Hauptfassung >= 13), ct,
            Skripte.MaxText)
            .ConfigureAwait(false);
        var spalten = new List<Spalte>(zeilen.Count);
        foreach (object?[] zeile in zeilen)
            if (LiesSpalte(zeile) is { } s)
                spalten.Add(s);
        // An empty list covers both a missing object and one whose rows all failed LiesSpalte,
        // which is why the message names both cases.
        if (spalten.Count == 0)
            throw new InvalidOperationException(
                $"Das Objekt {z.Zweiteilig} wurde in der Datenbank \"{z.Db}\" nicht gefunden oder hat keine Spalten.");
        return spalten;
    }

    /// <summary>
    /// TypKlammer and TypVorlage come from the same Skripte.Typ call and differ only in its last
    /// argument. CREATE TABLE uses TypKlammer, and the statement templates use TypVorlage. Erzeugt
    /// is 0, 1 or 2.
    /// </summary>
    internal sealed record Spalte(
        string Name,
        string TypKlammer,
        string TypVorlage,
        string TypName,
        string? Kollation,
        bool Nullbar,
        bool Identitaet,
        string? Startwert,
        string? Schritt,
        bool NichtReplizieren,
        bool Berechnet,
        string? Ausdruck,
        bool Persistiert,
        bool Rowguid,
        bool Spaerlich,
        int Erzeugt = 0,
        bool Versteckt = false,
        long? Laenge = null,
        long? Praezision = null,
        long? Skala = null,
        bool Benutzertyp = false,
        string? TypSchema = null,
        long? Vektor = null,
        string? Maske = null);

    private static Spalte? LiesSpalte(object?[] z)
    {
        // Rows without a column name or type name give no Spalte.
        if (Skripte.Text(z[0], 512) is not { Length: > 0 } name
            || Skripte.Text(z[1], 64) is not { Length: > 0 } typ)
            return null;
        string? typSchema = Skripte.Text(z[2], 512);
        bool benutzertyp = Skripte.Ja(z[3]);
        long? laenge = Skripte.Zahl(z[4]);
        long? praezision = Skripte.Zahl(z[5]);
        long? skala = Skripte.Zahl(z[6]);
        long? vektor = Skripte.Zahl(z[18]);
        // A NULL is_nullable counts as nullable. A computed-column definition longer than
        // Skripte.MaxText becomes null, and SpaltenText then writes (NULL) in its place. Only a
        // generated_always_type of 1 or 2 is kept and any other value becomes 0, so a 1 later
        // produces GENERATED ALWAYS AS ROW START.
        return new Spalte(
            name,
            Skripte.Typ(typ, typSchema, benutzertyp, laenge, praezision, skala, vektor, true),
            Skripte.Typ(typ, typSchema, benutzertyp, laenge, praezision, skala, vektor, false),
            typ,
            Skripte.Text(z[7], 64),
            z[8] is null || Skripte.Ja(z[8]),
            Skripte.Ja(z[9]),
            Skripte.Text(z[10], 40),
            Skripte.Text(z[11], 40),
            Skripte.Ja(z[12]),
            Skripte.Ja(z[13]),
            z[14] is string ausdruck && ausdruck.Length <= Skripte.MaxText
                ? ausdruck : null,
            Skripte.Ja(z[15]),
            Skripte.Ja(z[16]),
            Skripte.Ja(z[17]),
            (int)(Skripte.Zahl(z[19]) is 1 or 2 ? Skripte.Zahl(z[19])!.Value : 0L),
            Skripte.Ja(z[20]),
            laenge,
            praezision,
            skala,
            benutzertyp,
            typSchema,
            vektor,
            MaskenFunktion(z[21]));
    }

    /// <summary>
    /// Der Ausdruck der Maske, höchstens 4000 Zeichen.
    /// </summary>
    private static string? MaskenFunktion(object? wert)
        => wert is string ausdruck
            ? ausdruck.Length > 4000
                ? throw new InvalidOperationException("Die Maskenfunktion einer Spalte ist länger als 4000 Zeichen und lässt sich nicht in ein Skript übernehmen.")
                : ausdruck
            : null;

    /// <summary>
    /// Die Komprimierung eines Index; Gemischt, wenn seine Partitionen
    /// verschiedene Verfahren haben.
    /// </summary>
    internal sealed record Komprimierung(string? Verfahren, bool Gemischt);

    internal static async ValueTask<Dictionary<string, Komprimierung>> KomprimierungAsync(
        Sitzungskontext k, string datenbank, string schema, string tabelle, CancellationToken ct)
    {
        var ergebnis = new Dictionary<string, Komprimierung>(StringComparer.Ordinal);
        int version = k.Faehigkeiten.Server.Hauptfassung;
        // A major version of 0 does not stop the query; only a version from 1 to 9 returns the
        // empty map.
        if (version > 0 && version < 10)
            return ergebnis;        // 2005 und älter kennen die Komprimierung nicht.

        string kl = TsqlText.Klammer(datenbank);
        // Returns one row per index: its name, the number of distinct compression kinds across its
        // partitions, and the alphabetically smallest kind. A heap has no index name, so ISNULL
        // turns it into the empty string, the key under which ErstellenAsync looks up table-level
        // compression. For example, partitions PAGE, PAGE and ROW give a count of 2 and a minimum
        // of PAGE.
        List<object?[]> zeilen = await Skripte.LiesAsync(
            k.Verbindung, datenbank,
            "SELECT ISNULL(i.name, N''), COUNT(DISTINCT p.data_compression_desc), "
            + "MIN(p.data_compression_desc) "
            + "FROM " + kl + ".sys.partitions AS p "
            + "JOIN " + kl + ".sys.indexes AS i ON i.object_id = p.object_id AND i.index_id = p.index_id "
            + "JOIN " + kl + ".sys.objects AS o ON o.object_id = p.object_id "
            + Skripte.ObjektAuswahl(datenbank, schema, tabelle) + " "
            + "GROUP BY i.name",
            ct, Skripte.MaxText)
            .ConfigureAwait(false);
        foreach (object?[] z in zeilen)
            if (Skripte.Text(z[0], 512) is { } index)
            {
                // The kind is upper-cased, and only ROW or PAGE survive; NONE and other kinds give
                // null, so no DATA_COMPRESSION is written. A count above 1 marks the index as
                // mixed, and a missing count is taken as 1. In the PAGE, PAGE, ROW case, Verfahren
                // is PAGE and Gemischt is true.
                string? verfahren = Skripte.Text(z[2], 32)?.ToUpperInvariant();
                ergebnis[index] = new Komprimierung(
                    verfahren is "ROW" or "PAGE" ? verfahren : null,
                    (Skripte.Zahl(z[1]) ?? 1) > 1);
            }
        return ergebnis;
    }

    /// <summary>
    /// The hint is a block comment placed ahead of the CREATE and changes no statement.
    /// </summary>
    internal static void HinweisGemischt(StringBuilder b, string was) =>
        b.Append("/* HINWEIS: ").Append(Skripte.Entschaerfe(was))
            .Append(" hat je Partition eine andere Komprimierung. "
                + "Das Skript bildet das nicht ab; es wird nicht unterstützt. */\r\n");

    /// <summary>
    /// Der Hinweis auf einen partitionierten Schlüssel, dessen
    /// Partitionierung das Skript nicht abbildet.
    /// </summary>
    internal static void HinweisPartitioniert(StringBuilder b, string was) =>
        b.Append("/* HINWEIS: ").Append(Skripte.Entschaerfe(was))
            .Append(" ist partitioniert. Das Skript legt ihn in der "
                + "Standard-Dateigruppe an; die Partitionierung wird nicht unterstützt. */\r\n");
}
