using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace Wellavik.TdsStandIn;

/// <summary>
/// Was das SQL-Server-Plugin (007) beim Verbinden, an der Wurzel des Baums und nach jedem Lauf fragt: die Funktionen
/// und <c>@@</c>-Werte als SQLite-Funktionen, <c>N'…'</c> als gewöhnliche Zeichenkette, <c>sys.configurations</c>
/// ohne Agenten. Der Ersatz gibt sich dabei als er selbst zu erkennen.
/// </summary>
internal sealed partial class Sitzung
{
    private const string Fassung = "16.0.1000.0";

    /// <summary>Kommentare, Zeichenketten und [Namen] bleiben, wie sie sind; ein N vor einer Zeichenkette fällt weg, @@name wird zum Aufruf.</summary>
    [GeneratedRegex(@"--[^\r\n]*|/\*[\s\S]*?\*/|'(?:[^']|'')*'|\[(?:[^\]]|\]\])*\]|\bN(?=')|@@(\w+)", RegexOptions.IgnoreCase)]
    private static partial Regex Tsql();

    private static string AlsSqlite(string sql) => Tsql().Replace(sql, m =>
        m.Groups[1].Success ? "\"@@" + m.Groups[1].Value + "\"()" : m.Value is "N" or "n" ? string.Empty : m.Value);

    /// <summary>Legt die Funktionen und das Schema <c>sys</c> auf der Verbindung an.</summary>
    private void RichteEin()
    {
        Fuehre("ATTACH ':memory:' AS sys");
        Fuehre("CREATE TABLE sys.configurations (name TEXT NOT NULL, value_in_use INTEGER NOT NULL)");
        _sqlite.CreateFunction("@@VERSION", () => $"{Programmname} {Fassung} (SQLite {raw.sqlite3_libversion().utf8_to_string()})");
        _sqlite.CreateFunction("@@SPID", () => (long)_leitung.Spid);
        _sqlite.CreateFunction("@@TRANCOUNT", () => raw.sqlite3_get_autocommit(_db) == 0 ? 1L : 0L);
        _sqlite.CreateFunction("SUSER_SNAME", () => _benutzer);
        _sqlite.CreateFunction("SERVERPROPERTY", (string? name) => name?.ToUpperInvariant() switch
        {
            "PRODUCTVERSION" => Fassung,
            "PRODUCTMAJORVERSION" => Fassung[..Fassung.IndexOf('.')],
            "EDITION" => Programmname,
            "ENGINEEDITION" => 2L,
            _ => (object?)null,
        });
        // Die eine Anmeldung des Ersatzes darf alles: sie ist sysadmin und hat jedes Recht an dem, was es gibt.
        _sqlite.CreateFunction("IS_SRVROLEMEMBER", (string? rolle) => rolle?.ToLowerInvariant() is "sysadmin" or "public" ? 1L : 0L);
        _sqlite.CreateFunction("HAS_PERMS_BY_NAME", (string? sicherbar, string? klasse, string? recht) =>
            sicherbar is null ? 1L : string.Equals(klasse, "OBJECT", StringComparison.OrdinalIgnoreCase) && ObjektId(sicherbar) is not null ? 1L : (long?)null);
        _sqlite.CreateFunction("OBJECT_ID", (string? name) => name is null ? null : ObjektId(name));
        _sqlite.CreateFunction("SCHEMA_ID", (string? name) => SchemaId(name));
    }

    /// <summary>Die Zeilennummer im Katalog des Schemas (ohne Schema: main); NULL, wo Schema oder Objekt fehlen.</summary>
    private long? ObjektId(string name)
    {
        var teile = name.Split('.').Select(t => t.Trim().TrimStart('[').TrimEnd(']')).ToArray();
        var schema = teile.Length > 1 ? teile[^2] : "main";
        if (SchemaId(schema) is null) return null;
        return Skalar($"SELECT rowid FROM {Bezeichner(schema)}.sqlite_schema WHERE name = $name", teile[^1]);
    }

    /// <summary>Die Nummer des SQLite-Schemas (main, temp, sys, …); NULL, wo es keins gibt.</summary>
    private long? SchemaId(string? name) => Skalar("SELECT seq FROM pragma_database_list WHERE name = $name", name);

    private long? Skalar(string sql, string? name)
    {
        using var befehl = _sqlite.CreateCommand();
        befehl.CommandText = sql;
        befehl.Parameters.Add(new SqliteParameter("$name", (object?)name ?? DBNull.Value));
        return befehl.ExecuteScalar() is long wert ? wert : null;
    }
}
