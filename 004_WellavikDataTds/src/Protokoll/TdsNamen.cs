using System.Text;

namespace Wellavik.Data.Tds.Protokoll;

internal static class TdsNamen
{
    /// <summary>Höchstlänge eines einzelnen Namensteils.</summary>
    public const int Teildeckel = 128;

    /// <summary>
    /// Zerlegt einen mehrteiligen Namen an den Punkten. Ein Teil in eckigen Klammern wird entklammert,
    /// <c>]]</c> darin steht für ein eingebettetes <c>]</c>; ungeklammerte Teile werden am Ende von Zwischenräumen befreit.
    /// Ein unlesbarer Name, ein leerer oder zu langer Teil oder mehr als <paramref name="hoechstens"/> Teile ergeben <c>null</c>.
    /// </summary>
    public static string[] Zerlege(string name, int hoechstens)
    {
        var teile = new List<string>();
        int i = 0;
        while (true)
        {
            // Leading whitespace is skipped before every part, including after a dot.
            while (i < name.Length && char.IsWhiteSpace(name[i])) { i++; }    // führende Zwischenräume jedes Teils überspringen
            var teil = new StringBuilder();
            if (i < name.Length && name[i] == '[')   // geklammerter Teil
            {
                i++;
                while (true)
                {
                    // An unclosed bracket makes the name unreadable and returns null.
                    if (i >= name.Length) { return null; }
                    if (name[i] == ']')
                    {
                        // A doubled close bracket stands for one literal bracket, e.g. [a]]b]
                        // gives a]b.
                        if (i + 1 < name.Length && name[i + 1] == ']') { teil.Append(']'); i += 2; continue; }
                        i++; // schließende Klammer abstreifen
                        break;
                    }
                    teil.Append(name[i++]);
                }
                while (i < name.Length && char.IsWhiteSpace(name[i])) { i++; }
                // After the closing bracket only whitespace, a dot or the end may follow; [a]x
                // returns null.
                if (i < name.Length && name[i] != '.') { return null; }   // es folgt noch mehr — nicht ganz auflösbar
            }
            else
            {
                while (i < name.Length && name[i] != '.') { teil.Append(name[i++]); }
                // Only trailing whitespace is cut; inner spaces of an unbracketed part stay.
                while (teil.Length > 0 && char.IsWhiteSpace(teil[teil.Length - 1])) { teil.Length--; }
            }
            // Empty parts, as in a..b or a trailing dot, parts over 128 characters, and too many
            // parts all give null.
            if (teil.Length is > Teildeckel or 0 || teile.Count >= hoechstens) { return null; }
            teile.Add(teil.ToString());
            if (i >= name.Length) { break; }
            // A trailing dot leads to one more round, which yields an empty part and null.
            i++; // Punkt abknabbern
        }
        return teile.ToArray();
    }

    /// <summary>Fügt die Teile als geklammerte, gepunktete Reihe zusammen; Schließklammern im Inneren werden verdoppelt.</summary>
    public static string Klammere(string[] teile)
    {
        var ausgabe = new StringBuilder();
        for (int n = 0; n < teile.Length; n++)
        {
            // Each part is always bracketed and inner close brackets doubled, so Zerlege reads the
            // result back to the same parts.
            ausgabe.Append(n > 0 ? ".[" : "[").Append(teile[n].Replace("]", "]]")).Append(']');
        }
        return ausgabe.ToString();
    }
}
