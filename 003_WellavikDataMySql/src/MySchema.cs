/*
 * Answers GetSchema for MySQL connections with one fixed table that lists only MetaDataCollections
 * itself; the connection and the restrictions are not read.
 */
using System.Data;

namespace Wellavik.Data.MySql;

/// <summary>
/// Die Schemasammlungen von <see cref="MySqlConnection.GetSchema()"/>: nur die Liste der Sammlungen selbst.
/// </summary>
internal static class MySchema
{
    public static DataTable Hole(MySqlConnection verbindung, string collection, string[]? restrictions)
    {
        // Any other name, compared ignoring case, throws NotSupportedException; the single row
        // reports zero restrictions and zero identifier parts.
        if (!string.Equals(collection, "MetaDataCollections", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"Die Schemasammlung „{collection}“ wird nicht unterstützt.");
        var tabelle = new DataTable("MetaDataCollections");
        tabelle.Columns.Add("CollectionName", typeof(string));
        tabelle.Columns.Add("NumberOfRestrictions", typeof(int));
        tabelle.Columns.Add("NumberOfIdentifierParts", typeof(int));
        tabelle.Rows.Add("MetaDataCollections", 0, 0);
        return tabelle;
    }
}
