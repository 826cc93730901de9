using System.Data;

namespace Wellavik.Data.MySql;

/// <summary>
/// Die Schemasammlungen von <see cref="MySqlConnection.GetSchema()"/>: die Liste der Sammlungen selbst, dazu
/// Datenbanken und Tabellen aus <c>information_schema</c>.
/// </summary>
internal static class MySchema
{
    // Name der Sammlung, ihre Abfrage und die Spalten, auf die die Einschränkungen wirken.
    private static readonly (string Name, string Sql, string[] Einschraenkungen)[] Sammlungen =
    [
        ("MetaDataCollections", "", []),
        ("Databases", "SELECT SCHEMA_NAME AS `SCHEMA_NAME`, DEFAULT_CHARACTER_SET_NAME AS `DEFAULT_CHARACTER_SET_NAME`, DEFAULT_COLLATION_NAME AS `DEFAULT_COLLATION_NAME` FROM information_schema.SCHEMATA",
            ["SCHEMA_NAME"]),
        ("Tables", "SELECT TABLE_CATALOG AS `TABLE_CATALOG`, TABLE_SCHEMA AS `TABLE_SCHEMA`, TABLE_NAME AS `TABLE_NAME`, TABLE_TYPE AS `TABLE_TYPE`, ENGINE AS `ENGINE`, TABLE_ROWS AS `TABLE_ROWS`, TABLE_COMMENT AS `TABLE_COMMENT` FROM information_schema.TABLES",
            ["TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "TABLE_TYPE"]),
    ];

    public static DataTable Hole(MySqlConnection verbindung, string collection, string[]? restrictions)
    {
        ArgumentNullException.ThrowIfNull(collection);
        var eintrag = Array.Find(Sammlungen, s => s.Name.Equals(collection, StringComparison.OrdinalIgnoreCase));
        if (eintrag.Name is null)
            throw new NotSupportedException($"Die Schemasammlung „{collection}“ wird nicht unterstützt.");
        if (restrictions is not null && restrictions.Length > eintrag.Einschraenkungen.Length)
            throw new ArgumentException($"Die Sammlung {eintrag.Name} kennt höchstens {eintrag.Einschraenkungen.Length} Einschränkungen.", nameof(restrictions));

        var tabelle = new DataTable(eintrag.Name);
        if (eintrag.Sql.Length == 0)
        {
            tabelle.Columns.Add("CollectionName", typeof(string));
            tabelle.Columns.Add("NumberOfRestrictions", typeof(int));
            tabelle.Columns.Add("NumberOfIdentifierParts", typeof(int));
            foreach (var s in Sammlungen)
                tabelle.Rows.Add(s.Name, s.Einschraenkungen.Length, 0);
            return tabelle;
        }

        // Each given restriction becomes a parameter; null or empty means no restriction.
        using var befehl = verbindung.CreateCommand();
        var bedingungen = new List<string>();
        for (var i = 0; restrictions is not null && i < restrictions.Length; i++)
        {
            if (string.IsNullOrEmpty(restrictions[i]))
                continue;
            bedingungen.Add(eintrag.Einschraenkungen[i] + " = @e" + i);
            befehl.Parameters.AddWithValue("@e" + i, restrictions[i]);
        }
        befehl.CommandText = eintrag.Sql + (bedingungen.Count > 0 ? " WHERE " + string.Join(" AND ", bedingungen) : "");
        using var leser = befehl.ExecuteReader();
        tabelle.Load(leser);
        return tabelle;
    }
}
