/*
 * Supplies the SQL Server side of table editing and completion: literal and name formatting,
 * column metadata with key and editability flags, foreign keys, and the catalogue of columns and
 * routines. The metadata readers run fixed queries on the session's connection. Each caps its rows
 * both with TOP in the SQL and again in the read loop. Dialekt bundles the quoting and literal
 * helpers for shared editing code. Column types read by SpaltenAsync carry sizes added by Typtext,
 * which is why Literal matches binary types by prefix.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

internal static class Tabellenbearbeitung
{
    /// <summary>
    /// Cap on columns read per table, applied as TOP in the query and again in the read loop.
    /// </summary>
    private const int MaxSpalten = 1024;

    /// <summary>
    /// Ein Zellwert als Literal einer Anweisung: NULL wörtlich; eine hexadezimale Zeichenkette
    /// zu einer binären Spalte wandert als nackte Zahl, jede andere als gequotete Zeichenkette.
    /// </summary>
    internal static string Literal(string wert, Core.Tabellenspalte spalte)
    {
        if (wert is null) return "NULL";
        var typ = spalte.Datentyp;
        // Types are matched by prefix because SpaltenAsync stores them with their size, such as
        // varbinary(max) or binary(16); image has no size.
        if ((typ.StartsWith("varbinary", StringComparison.OrdinalIgnoreCase) || typ.StartsWith("binary", StringComparison.OrdinalIgnoreCase) || typ.Equals("image", StringComparison.OrdinalIgnoreCase)) && IstHex(wert)) return wert;
        return TsqlText.Literal(wert);
    }

    private static bool IstHex(string wert)
    {
        // A bare binary literal needs the 0x or 0X prefix, an even total length and only hex
        // digits. 0x1A2B passes, while 0xABC and 1A2B are quoted as text. 0x alone also passes.
        if (wert.Length < 2 || wert[0] != '0' || (wert[1] != 'x' && wert[1] != 'X') || wert.Length % 2 != 0) return false;
        for (var i = 2; i < wert.Length; i++) if (!char.IsAsciiHexDigit(wert[i])) return false;
        return true;
    }

    /// <summary>Die dreiteilige Bezeichnung einer Tabelle oder Sicht aus dem Objektverzeichnis.</summary>
    internal static string Tabellenname(Core.Knoten tabelle)
    {
        ArgumentNullException.ThrowIfNull(tabelle);
        var name = tabelle.Objekt;
        // Only table and view nodes naming a database, schema and object are accepted. Anything
        // else throws ArgumentException naming the node's identifier.
        if (tabelle.Art is not (Core.Knotenart.Tabelle or Core.Knotenart.Sicht) || name is null || string.IsNullOrEmpty(name.Datenbank) || string.IsNullOrEmpty(name.Schema) || string.IsNullOrEmpty(name.Name)) throw new ArgumentException($"Der Knoten \"{tabelle.Kennung}\" nennt keine Tabelle mit Datenbank, Schema und Name.", nameof(tabelle));
        return TsqlText.Dreiteilig(name.Datenbank, name.Schema, name.Name);
    }

    /// <summary>
    /// Die Spalten einer Tabelle oder Sicht in der Reihenfolge ihres Ordinalwerts aus den
    /// Systemansichten der Datenbank.
    /// </summary>
    internal static async ValueTask<IReadOnlyList<Core.Tabellenspalte>> SpaltenAsync(Core.Sitzungskontext kontext, Core.Knoten tabelle, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        // Called for its checks only; it throws before any query runs if the node is unusable.
        Tabellenname(tabelle);
        var name = tabelle.Objekt;
        // The bracketed database name prefixes every system view, so the columns come from the
        // table's own database whatever the connection's current one is. Schema and object name go
        // in as quoted literals.
        var datenbank = TsqlText.Klammer(name.Datenbank);
        // Result columns are name, type name, max_length, precision and scale, then 0/1 flags for
        // nullable, identity, computed and primary-key membership. The type is LEFT JOINed, so its
        // name can be NULL.
        var abfrage = "SELECT TOP (" + MaxSpalten.ToString(CultureInfo.InvariantCulture) + ") c.name, t.name, CAST(c.max_length AS int), CAST(c.precision AS int), CAST(c.scale AS int), CAST(c.is_nullable AS int), CAST(c.is_identity AS int), CAST(c.is_computed AS int), CAST(CASE WHEN EXISTS (SELECT 1 FROM " + datenbank + ".sys.indexes AS i JOIN " + datenbank + ".sys.index_columns AS ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id WHERE i.object_id = o.object_id AND i.is_primary_key = 1 AND ic.column_id = c.column_id) THEN 1 ELSE 0 END AS int) FROM " + datenbank + ".sys.columns AS c JOIN " + datenbank + ".sys.objects AS o ON o.object_id = c.object_id JOIN " + datenbank + ".sys.schemas AS s ON s.schema_id = o.schema_id LEFT JOIN " + datenbank + ".sys.types AS t ON t.user_type_id = c.user_type_id WHERE s.name = " + TsqlText.Literal(name.Schema) + " AND o.name = " + TsqlText.Literal(name.Name) + " ORDER BY c.column_id";
        var liste = new List<Core.Tabellenspalte>();
        await using var befehl = kontext.Verbindung.CreateCommand();
        befehl.CommandText = BaumKataloge.Verpacke(abfrage);
        var sparam = befehl.CreateParameter();
        sparam.ParameterName = "@db";
        sparam.Value = name.Datenbank;
        befehl.Parameters.Add(sparam);
        await using var leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // Reading stops at once if the reader returns fewer than nine columns, and after
        // MaxSpalten rows. Rows without a column name are skipped.
        while (leser.FieldCount >= 9 && liste.Count < MaxSpalten && await leser.ReadAsync(ct).ConfigureAwait(false))
        {
            var column = Leserhilfen.Text(leser, 0, leser.FieldCount, 512);
            if (string.IsNullOrEmpty(column)) continue;
            // A missing type name falls back to sql_variant.
            var datentyp = Leserhilfen.Text(leser, 1, leser.FieldCount, 512) ?? "sql_variant";
            // A NULL flag compares unequal to 1 and so counts as false.
            var nullbar = Leserhilfen.Zahl(leser, 5, 9) == 1;
            var identitaet = Leserhilfen.Zahl(leser, 6, 9) == 1;
            var berechnet = Leserhilfen.Zahl(leser, 7, 9) == 1;
            // Checked on the raw type name, before Typtext adds any size.
            var versioniert = datentyp == "timestamp" || datentyp == "rowversion";
            // Typtext adds sizes: max_length 100 on nvarchar gives nvarchar(50), since the value
            // counts bytes. A length of -1 gives (max), and decimal with precision 18 and scale 2
            // gives decimal(18,2). The fourth argument is the primary-key flag. The last is true
            // only for columns that are neither identity, computed nor timestamp/rowversion.
            liste.Add(new Core.Tabellenspalte(column, Typtext(datentyp, Leserhilfen.Zahl(leser, 2, 9) ?? 0, Leserhilfen.Zahl(leser, 3, 9) ?? 0, Leserhilfen.Zahl(leser, 4, 9) ?? 0), nullbar, Leserhilfen.Zahl(leser, 8, 9) == 1, !identitaet && !berechnet && !versioniert));
        }
        return liste;
    }

    /// <summary>Die Fremdschlüssel einer Tabelle, je Schlüssel mit seinen Spalten und den Zielspalten.</summary>
    internal static async ValueTask<IReadOnlyList<Core.Fremdschluessel>> FremdschluesselAsync(Core.Sitzungskontext kontext, Core.Knoten tabelle, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        // Called only for its checks, as in SpaltenAsync.
        Tabellenname(tabelle);
        var z = Skripte.Ziel.Von(tabelle);
        var zeilen = await Skripte.LiesAsync(kontext.Verbindung, z.Db, SkripteTabelle.FremdschluesselAbfrage(z), ct).ConfigureAwait(false);
        // Each row becomes a five-part tuple of cells 0, 7, 5, 6 and 8, in that order, with
        // missing text as an empty string. Core.Fremdschluessel.Aus builds the keys from these
        // tuples.
        return Core.Fremdschluessel.Aus(zeilen.Select(r => (
            Skripte.Text(Dialoge.Zelle(r, 0)) ?? "", Skripte.Text(Dialoge.Zelle(r, 7)) ?? "",
            Skripte.Text(Dialoge.Zelle(r, 5)) ?? "", Skripte.Text(Dialoge.Zelle(r, 6)) ?? "",
            Skripte.Text(Dialoge.Zelle(r, 8)) ?? "")));
    }

    /// <summary>
    /// Dialect for the shared editing code: bracket quoting for names, this class's Literal for
    /// values, TOP for row limits, and the text DEFAULT VALUES.
    /// </summary>
    internal static readonly Core.SqlDialekt Dialekt = new(TsqlText.Klammer, Literal, Core.Zeilenbegrenzung.Top, "DEFAULT VALUES");

    /// <summary>
    /// Schemata, Objekte und Spalten samt Datentyp aus der Informationsschemasicht;
    /// begrenzt auf 20 000 Zeilen.
    /// </summary>
    internal static async ValueTask<IReadOnlyList<Core.Katalogspalte>> KatalogAsync(Core.Sitzungskontext kontext, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        var liste = new List<Core.Katalogspalte>();
        await using var befehl = kontext.Verbindung.CreateCommand();
        // Uses the connection's current database, unlike SpaltenAsync. Ordering by schema, table
        // and ordinal keeps each table's columns together and in declaration order.
        befehl.CommandText = "SELECT TOP (" + 20000.ToString(CultureInfo.InvariantCulture) + ") TABLE_SCHEMA, TABLE_NAME, COLUMN_NAME, DATA_TYPE FROM INFORMATION_SCHEMA.COLUMNS ORDER BY TABLE_SCHEMA, TABLE_NAME, ORDINAL_POSITION";
        await using var leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (leser.FieldCount >= 4 && liste.Count < 20000 && await leser.ReadAsync(ct).ConfigureAwait(false))
        {
            var schema = Leserhilfen.Text(leser, 0, 4, 512);
            // Rows missing a schema, object or column name are skipped; a missing data type
            // becomes an empty string.
            if (schema is null) continue;
            var obj = Leserhilfen.Text(leser, 1, 4, 512);
            if (obj is null) continue;
            var col = Leserhilfen.Text(leser, 2, 4, 512);
            if (col is null) continue;
            liste.Add(new Core.Katalogspalte(schema, obj, col, Leserhilfen.Text(leser, 3, 4, 512) ?? ""));
        }
        return liste;
    }

    /// <summary>
    /// Gespeicherte Prozeduren und Funktionen samt ihren Parametern aus der
    /// Informationsschemasicht; begrenzt auf 20 000 Zeilen.
    /// </summary>
    internal static async ValueTask<IReadOnlyList<Core.Katalogroutine>> RoutinenAsync(Core.Sitzungskontext kontext, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        var zeilen = new List<(string Schema, string Name, string Art, string Rueckgabe, long? Ordinal, string Parameter, string Datentyp)>();
        await using var befehl = kontext.Verbindung.CreateCommand();
        // The LEFT JOIN gives one row per parameter, and one row with NULL parameter fields for a
        // routine without parameters. The 20 000 cap counts these rows, so the parameter list of
        // the last routine read can be cut short.
        befehl.CommandText = "SELECT TOP (" + 20000.ToString(CultureInfo.InvariantCulture) + ") r.ROUTINE_SCHEMA, r.ROUTINE_NAME, r.ROUTINE_TYPE, r.DATA_TYPE, p.ORDINAL_POSITION, p.PARAMETER_NAME, p.DATA_TYPE FROM INFORMATION_SCHEMA.ROUTINES AS r LEFT JOIN INFORMATION_SCHEMA.PARAMETERS AS p ON p.SPECIFIC_SCHEMA = r.SPECIFIC_SCHEMA AND p.SPECIFIC_NAME = r.SPECIFIC_NAME ORDER BY r.ROUTINE_SCHEMA, r.ROUTINE_NAME, p.ORDINAL_POSITION";
        await using var leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (leser.FieldCount >= 7 && zeilen.Count < 20000 && await leser.ReadAsync(ct).ConfigureAwait(false))
        {
            var schema = Leserhilfen.Text(leser, 0, 7, 512);
            if (schema is null) continue;
            var name = Leserhilfen.Text(leser, 1, 7, 512);
            if (name is null) continue;
            // Only schema and name are required. The routine type defaults to an empty string,
            // while return type, ordinal, parameter name and parameter type stay null when absent.
            zeilen.Add((schema, name, Leserhilfen.Text(leser, 2, 7, 32) ?? "", Leserhilfen.Text(leser, 3, 7, 512), Leserhilfen.Zahl(leser, 4, 7), Leserhilfen.Text(leser, 5, 7, 512), Leserhilfen.Text(leser, 6, 7, 512)));
        }
        // Core.IKatalog.Fasse receives the rows in query order.
        return Core.IKatalog.Fasse(zeilen);
    }

    /// <summary>Die Anzeige eines Datentyps aus seinen Grössen.</summary>
    internal static string Typtext(string typ, long laenge, long praezision, long skala) => typ switch
    {
        "varchar" or "char" or "varbinary" or "binary" => typ + "(" + (laenge < 0 ? "max" : laenge.ToString(CultureInfo.InvariantCulture)) + ")",
        "nvarchar" or "nchar" => typ + "(" + (laenge < 0 ? "max" : (laenge / 2).ToString(CultureInfo.InvariantCulture)) + ")",
        "decimal" or "numeric" => typ + "(" + praezision.ToString(CultureInfo.InvariantCulture) + "," + skala.ToString(CultureInfo.InvariantCulture) + ")",
        "time" or "datetime2" or "datetimeoffset" => typ + "(" + skala.ToString(CultureInfo.InvariantCulture) + ")",
        _ => typ,
    };
}
