using System.Text;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Verpackt in TSQL zusammengebaute Zeichenketten so, dass ein Bezeichner aus ihnen
/// nicht mehr als ein Bezeichner wird und eine Zeichenkette nicht mehr als eine
/// Zeichenkette.
/// </summary>
public static class TsqlText
{
    /// <summary>
    /// Macht aus einem Bezeichner einen, der in das TSQL-Programm passt, klammert ihn also
    /// ein und verdoppelt in ihm vorkommende schließende Klammern, damit nicht mehr nötig
    /// ist, als ihrer zwei hintereinander zu setzen.
    /// </summary>
    public static string Klammer(string bezeichner)
    {
        ArgumentNullException.ThrowIfNull(bezeichner);

        // A closing bracket inside the name is doubled so it cannot end the bracket early. For
        // example, "a]b" becomes "[a]]b]". Opening brackets need no escaping.
        return "[" + bezeichner.Replace("]", "]]", StringComparison.Ordinal) + "]";
    }

    /// <summary>
    /// Macht aus einer Zeichenkette eine Zeichenkettenkonstante, indem es sie in Hochkommas setzt
    /// und in ihr vorkommende Hochkommas verdoppelt.
    /// </summary>
    public static string Literal(string? wert)
    {
        // Null becomes the unquoted keyword NULL, not a string.
        if (wert == null) return "NULL";

        // The N prefix makes the literal Unicode. For example, "O'Brien" becomes N'O''Brien'.
        return "N'" + wert.Replace("'", "''", StringComparison.Ordinal) + "'";
    }

    /// <summary>Macht aus einem Namen und einem Schema einen zweiteiligen Namen für TSQL.</summary>
    public static string Zweiteilig(string schema, string name)
    {
        // Null or empty schema yields a one-part name.
        return string.IsNullOrEmpty(schema) ? Klammer(name) : Klammer(schema) + "." + Klammer(name);
    }

    /// <summary>Macht aus einer Datenbank und einem Namen einen dreiteiligen Namen für TSQL.</summary>
    public static string Dreiteilig(string datenbank, string schema, string name)
    {
        return string.IsNullOrEmpty(datenbank) ? Zweiteilig(schema, name) : Klammer(datenbank) + "." + Zweiteilig(schema, name);
    }

    /// <summary>
    /// Zerlegt einen höchstens vierteilig geschriebenen Namen in seine Teile.
    /// </summary>
    /// <returns>
    /// Die Teile in der geschriebenen Reihenfolge. Ein ausgelassener Teil ist leer.
    /// </returns>
    public static IReadOnlyList<string> Namensteile(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        var teile = new List<string>(capacity: 4);
        var i = 0;

        while (true)
        {
            while (i < name.Length && char.IsWhiteSpace(name[i])) i++;
            string teil;

            // Ein in Klammern gesetzter Teil, in dem verdoppelte Klammern für sich stehende stehen.
            if (i < name.Length && name[i] == '[')
            {
                var geschrieben = new StringBuilder();
                i++;
                var geschlossen = false;
                while (i < name.Length)
                {
                    if (name[i] == ']')
                    {
                        // Inside brackets, "]]" stands for one literal "]", which reverses what
                        // Klammer writes. A single "]" closes the part.
                        if (i + 1 < name.Length && name[i + 1] == ']')
                        {
                            geschrieben.Append(']');
                            i += 2;
                            continue;
                        }
                        geschlossen = true;
                        i++;
                        break;
                    }
                    geschrieben.Append(name[i++]);
                }
                if (!geschlossen) throw Nicht(name, "Eine Klammer wird nicht geschlossen.");
                teil = geschrieben.ToString();
            }
            else
            {
                var anfang = i;
                while (i < name.Length && (char.IsLetterOrDigit(name[i]) || name[i] is '_' or '#' or '$' or '@')) i++;
                // An unbracketed part may be empty. For example, "db..t" yields "db", "" and "t".
                teil = name[anfang..i];
            }

            // Hinter dem Teil darf nur noch Leerraum stehen, bevor der nächste kommt.
            while (i < name.Length && char.IsWhiteSpace(name[i])) i++;

            teile.Add(teil);
            // The check runs after adding the part, so a fifth part such as the "e" in "a.b.c.d.e"
            // is rejected.
            if (teile.Count > 4) throw Nicht(name, "Er hat mehr als vier Teile.");

            if (i >= name.Length) break;
            // The reported position counts from 1.
            if (name[i] != '.') throw Nicht(name, "Unerwartetes Zeichen an Stelle " + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + ".");
            i++;
        }

        // A trailing dot or an empty input leaves the last part empty. Only inner parts may be
        // left out.
        if (teile[^1].Length == 0) throw Nicht(name, "Der letzte Teil ist leer.");

        return teile;
    }

    /// <summary>
    /// Macht aus einem möglicherweise mehrteilig geschriebenen Namen einen, den TSQL so annimmt,
    /// indem jeder Teil einzeln eingeklammert wird – auch die Teile, die im Quelltext gar keine
    /// Klammern haben. Ein leerer Teil bleibt leer, denn er steht für "hier fehlt etwas".
    /// </summary>
    public static string MehrteiligerName(string name)
    {
        var teile = Namensteile(name);
        var geschrieben = new StringBuilder();

        for (var i = 0; i < teile.Count; i++)
        {
            if (i > 0) geschrieben.Append('.');
            // Empty parts keep their dots. For example, "db..t" becomes "[db]..[t]".
            if (teile[i].Length > 0) geschrieben.Append(Klammer(teile[i]));
        }
        return geschrieben.ToString();
    }

    private static InvalidOperationException Nicht(string name, string grund)
    {
        // The name is cut to 60 characters and line breaks are replaced, which keeps the message
        // on one line.
        var gekuerzt = name.Length > 60 ? name[..60] + "…" : name;
        return new InvalidOperationException("Der Name \"" + gekuerzt.Replace('\r', '?').Replace('\n', '?') + "\" lässt sich nicht zerlegen: " + grund);
    }
}
