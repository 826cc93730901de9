/*
 * Builds the script text for a SQLite tree node. The node kind becomes an object keyword, and then
 * the script is either the CREATE text stored in sqlite_schema or a DROP, SELECT, INSERT, UPDATE
 * or DELETE template laid out from the column list. Columns come from Baum.SpaltenlisteAsync on
 * the session's connection. Names are double-quoted by Bezeichner, and values become placeholders
 * of the form <Name, Typ,>. A script kind that the node kind does not allow throws
 * NotSupportedException, and a missing object throws InvalidOperationException.
 */
using System.Text;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.Sqlite;

/// <summary>
/// Die Skripte zu einem Knoten: der CREATE-Text aus <c>sqlite_schema</c>, das DROP nach der Art des
/// Objekts und die Vorlagen für SELECT, INSERT, UPDATE und DELETE aus den Spalten.
/// </summary>
internal static class Skripte
{
    internal static async ValueTask<string> ErzeugeAsync(Sitzungskontext kontext, Knoten objekt, Skriptart art, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        ArgumentNullException.ThrowIfNull(objekt);
        // The name must be non-null and non-empty, so a node without an Objekt fails here before
        // any query runs.
        var name = objekt.Objekt?.Name is { Length: > 0 } n ? n : throw new ArgumentException("Der Knoten nennt keinen Namen.", nameof(objekt));
        // This keyword goes straight into DROP text and, lower-cased, filters the type column of
        // sqlite_schema, which holds "table", "view", "index" and "trigger".
        var typ = objekt.Art switch
        {
            Knotenart.Tabelle => "TABLE",
            Knotenart.Sicht => "VIEW",
            Knotenart.Index => "INDEX",
            Knotenart.Trigger => "TRIGGER",
            _ => throw new NotSupportedException($"Für einen Knoten der Art {objekt.Art} gibt es kein Skript."),
        };
        var b = new StringBuilder();
        switch (art)
        {
            case Skriptart.Erstellen:
                b.Append(await CreateAsync(kontext, typ, name, ct).ConfigureAwait(false)).Append(";\n");
                break;
            case Skriptart.Loeschen:
                // IF EXISTS lets the script run without error even when the object is already
                // gone.
                b.Append("DROP ").Append(typ).Append(" IF EXISTS ").Append(Bezeichner(name)).Append(";\n");
                break;
            case Skriptart.LoeschenUndErstellen:
                // The CREATE text is read first, so an object that is gone yields no lone DROP.
                var create = await CreateAsync(kontext, typ, name, ct).ConfigureAwait(false);
                b.Append("DROP ").Append(typ).Append(" IF EXISTS ").Append(Bezeichner(name)).Append(";\n")
                 .Append(create).Append(";\n");
                break;
            // The when guard covers both patterns, so Auswaehlen or ErsteZeilen on an Index or
            // Trigger node falls through to default and throws.
            case Skriptart.Auswaehlen or Skriptart.ErsteZeilen
                when objekt.Art is Knotenart.Tabelle or Knotenart.Sicht:
                b.Append("SELECT ");
                var spalten = await SpaltenAsync(kontext, name, ct).ConfigureAwait(false);
                // Columns are separated by a leading comma on each new line: columns a and b give
                // SELECT "a", a newline, ,"b", and then FROM "t".
                for (var i = 0; i < spalten.Count; i++)
                    b.Append(i == 0 ? "" : "\n      ,").Append(Bezeichner(spalten[i].Name));
                b.Append("\n  FROM ").Append(Bezeichner(name));
                // Only ErsteZeilen adds the limit. Auswaehlen selects every row.
                if (art == Skriptart.ErsteZeilen)
                    b.Append("\n LIMIT 1000");
                b.Append(";\n");
                break;
            case Skriptart.Einfuegen when objekt.Art == Knotenart.Tabelle:
                var einfuegen = await SpaltenAsync(kontext, name, ct).ConfigureAwait(false);
                b.Append("INSERT INTO ").Append(Bezeichner(name)).Append('\n');
                // Each column gets its own line. The first opens the parenthesis and the last
                // closes it, so a single column a gives ("a").
                for (var i = 0; i < einfuegen.Count; i++)
                    b.Append(i == 0 ? "           (" : "           ,").Append(Bezeichner(einfuegen[i].Name))
                     .Append(i == einfuegen.Count - 1 ? ")" : "").Append('\n');
                b.Append("     VALUES\n");
                // This uses the same layout as the column list, but with placeholders, and the
                // last line ends in ");" to finish the statement.
                for (var i = 0; i < einfuegen.Count; i++)
                    b.Append(i == 0 ? "           (" : "           ,").Append(Platzhalter(einfuegen[i].Name, einfuegen[i].Typ))
                     .Append(i == einfuegen.Count - 1 ? ");" : "").Append('\n');
                break;
            case Skriptart.Aktualisieren when objekt.Art == Knotenart.Tabelle:
                var aendern = await SpaltenAsync(kontext, name, ct).ConfigureAwait(false);
                b.Append("UPDATE ").Append(Bezeichner(name)).Append('\n');
                // Every column is set, for example column id of type INTEGER gives SET "id" = <id,
                // INTEGER,>.
                for (var i = 0; i < aendern.Count; i++)
                    b.Append(i == 0 ? "   SET " : "      ,").Append(Bezeichner(aendern[i].Name)).Append(" = ")
                     .Append(Platzhalter(aendern[i].Name, aendern[i].Typ)).Append('\n');
                // The WHERE condition is left as a placeholder for the user to fill in.
                b.Append(" WHERE <Suchbedingungen,,>;\n");
                break;
            case Skriptart.Entfernen when objekt.Art == Knotenart.Tabelle:
                b.Append("DELETE FROM ").Append(Bezeichner(name)).Append('\n')
                 .Append("      WHERE <Suchbedingungen,,>;\n");
                break;
            default:
                throw new NotSupportedException($"Das Skript {art} gibt es für einen Knoten der Art {objekt.Art} nicht.");
        }
        return b.ToString();
    }

    /// <summary>Der CREATE-Text des Objekts, so wie SQLite ihn gespeichert hat.</summary>
    private static async ValueTask<string> CreateAsync(Sitzungskontext kontext, string typ, string name, CancellationToken ct)
    {
        await using var befehl = kontext.Verbindung.CreateCommand();
        befehl.CommandText = "SELECT sql FROM sqlite_schema WHERE type = $typ AND name = $name";
        Baum.Parameter(befehl, "$typ", typ.ToLowerInvariant());
        Baum.Parameter(befehl, "$name", name);
        // With no matching row, ExecuteScalarAsync gives null. A row whose sql is NULL gives
        // DBNull, which "as string" also turns into null, so both cases throw.
        return await befehl.ExecuteScalarAsync(ct).ConfigureAwait(false) as string
            ?? throw new InvalidOperationException($"Das Objekt {Bezeichner(name)} gibt es nicht (mehr) oder es hat keinen CREATE-Text.");
    }

    /// <summary>Die Spalten; ohne Spalten gibt es die Tabelle oder Sicht nicht.</summary>
    private static async ValueTask<List<(string Name, string Typ)>> SpaltenAsync(Sitzungskontext kontext, string name, CancellationToken ct)
    {
        // An empty column list is taken to mean that the table or view no longer exists.
        var spalten = await Baum.SpaltenlisteAsync(kontext.Verbindung, name, ct).ConfigureAwait(false);
        return spalten.Count > 0 ? spalten
            : throw new InvalidOperationException($"Die Tabelle oder Sicht {Bezeichner(name)} gibt es nicht (mehr).");
    }

    /// <summary>Doubled quotes keep the name exact, so "a""b" stands for a"b.</summary>
    internal static string Bezeichner(string name) => '"' + name.Replace("\"", "\"\"", StringComparison.Ordinal) + '"';

    /// <summary>
    /// Ein Platzhalter der Form <c>&lt;Name, Typ,&gt;</c>; Zeichen, die ihn stören, werden zu <c>_</c>
    /// (ein Komma nur im Namen).
    /// </summary>
    private static string Platzhalter(string name, string typ)
    {
        // Quotes, semicolons and angle brackets become underscores. Commas are replaced only in
        // the name (komma false), so name a,b gives a_b while type DECIMAL(10,2) keeps its comma.
        static string Sauber(string text, bool komma) =>
            string.Concat(text.Select(c => c is '"' or '\'' or ';' or '<' or '>' || c == ',' && !komma ? '_' : c));
        return $"<{Sauber(name, false)}, {Sauber(typ, true)},>";
    }
}
