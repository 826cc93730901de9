using System.Data.Common;
using System.Text;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

internal static partial class SkripteObjekte
{
    /// <summary>
    /// Das Aufrufskript einer Funktion oder Prozedur mit Platzhaltern für die Argumente. Eine Funktion
    /// nennt nur ihre Eingabeparameter; eine Prozedur erhält für jeden Ausgabeparameter <c>NULL</c>.
    /// <paramref name="art"/> <see cref="Skriptart.Auswaehlen"/> verlangt den Aufruf als Tabellenausdruck.
    /// </summary>
    internal static async ValueTask AufrufAsync(StringBuilder b, DbConnection v, Knoten objekt, Skripte.Ziel z, Skriptart art, TimeProvider zeit, CancellationToken ct)
    {
        // Reading the head fails for a missing or ambiguous function before any text is written.
        Funktionskopf kopf = await FunktionAsync(v, objekt, z, ct).ConfigureAwait(false);
        bool prozedur = objekt.Art == Knotenart.Prozedur;
        Skripte.Kopf(b, prozedur ? "Procedure" : "Function", z.Zweiteilig + "(" + kopf.Argumente + ")", zeit);

        List<string> platzhalter = new();
        foreach (string teil in Argumentteile(kopf.Argumente))
        {
            (string gattung, string? name, string? vorgabe) = Argument(teil);
            // A function call lists only its input arguments, so OUT arguments are left out. A
            // CALL to a procedure needs a position for each OUT argument, filled with NULL. INOUT
            // and VARIADIC arguments get placeholders like IN arguments.
            if (gattung == "OUT")
            {
                if (prozedur)
                    platzhalter.Add("NULL");
                continue;
            }

            // A missing name becomes "Wert"; the default value is passed on to the placeholder.
            platzhalter.Add(Skripte.Platzhalter(name ?? "Wert", vorgabe));
        }

        string argumente = string.Join(", ", platzhalter);
        // Eine Prozedur wird mit CALL aufgerufen; eine Funktion als Ergebnismenge steht als
        // Tabellenausdruck hinter FROM.
        b.Append(prozedur
                ? "CALL "
                : art == Skriptart.Auswaehlen
                    ? "SELECT * FROM "
                    : "SELECT ")
            .Append(z.Zweiteilig).Append('(').Append(argumente).Append(");").Append('\n');
    }

    /// <summary>
    /// Jedes Argument für sich; Kommas in Klammern und in Anführung trennen nicht
    /// (<c>numeric(10,2)</c>, <c>geometry(POINT,4326)</c>).
    /// </summary>
    internal static List<string> Argumentteile(string argumente)
    {
        List<string> teile = new();
        int tief = 0;
        bool anführung = false;
        int beginn = 0;
        // A quote toggles the quoted state, so a doubled quote inside a name toggles twice and
        // leaves it unchanged. Brackets count depth only outside quotes. For example, "a
        // numeric(10,2), b text" yields "a numeric(10,2)" and "b text".
        for (int i = 0; i < argumente.Length; i++)
        {
            char zeichen = argumente[i];
            if (zeichen == '"')
                anführung = !anführung;
            else if (!anführung && zeichen is '(' or '[')
                tief++;
            else if (!anführung && zeichen is ')' or ']')
                tief = Math.Max(0, tief - 1);
            else if (!anführung && tief == 0 && zeichen == ',')
            {
                teile.Add(argumente[beginn..i].Trim());
                beginn = i + 1;
            }
        }

        // The text after the last top-level comma is the final argument. An empty or all-blank
        // argument string yields an empty list, so a function without arguments gets no
        // placeholders.
        string letzter = argumente[beginn..].Trim();
        if (letzter.Length > 0)
            teile.Add(letzter);
        return teile;
    }

    /// <summary>Die Gattung, der Name und der Rest (Typ und Vorgabe) eines Arguments aus <c>pg_get_function_identity_arguments</c>.</summary>
    internal static (string Gattung, string? Name, string? Vorgabe) Argument(string teil)
    {
        string rest = teil.Trim();
        string gattung = "IN";
        // An argument without a mode word counts as IN. The word is matched only when followed by
        // a space, so a name that merely starts with a mode word is not cut.
        foreach (string wort in new[] { "INOUT", "OUT", "IN", "VARIADIC" })
            if (rest.StartsWith(wort + " ", StringComparison.Ordinal))
            {
                gattung = wort;
                rest = rest[(wort.Length + 1)..].TrimStart();
                break;
            }

        if (rest.StartsWith('"'))
        {
            // Ein in Anführung ausgegebener Name steht vor seinem Typ.
            int schluss = 1;
            while (schluss < rest.Length)
            {
                if (rest[schluss] == '"')
                {
                    // A doubled quote is an escaped quote inside the name and is skipped as a
                    // pair. A single quote ends the name.
                    if (schluss + 1 >= rest.Length || rest[schluss + 1] != '"')
                        break;
                    schluss += 2;
                    continue;
                }

                schluss++;
            }

            // A quoted name is followed by a space and then its type. Without that space the
            // quoted text is itself the type, and the argument has no name.
            if (schluss + 1 < rest.Length && rest[schluss + 1] == ' ')
                return (gattung, rest[1..schluss].Replace("\"\"", "\"", StringComparison.Ordinal), rest[(schluss + 2)..].Trim());
            return (gattung, null, rest);
        }

        int rest_leer = rest.IndexOf(' ', StringComparison.Ordinal);
        // A leading word is a name only if it is not the first word of a multi-word type. For
        // example, "character varying" has no name, while "x character varying" gives the name "x"
        // and the rest "character varying".
        if (rest_leer > 0 && !IstTypbeginn(rest[..rest_leer]))
            return (gattung, rest[..rest_leer], rest[(rest_leer + 1)..].Trim());
        return (gattung, null, rest);
    }

    /// <summary>Erste Wörter mehrwortiger Typnamen; ein Argument, das mit ihnen beginnt, hat keinen Namen.</summary>
    private static bool IstTypbeginn(string wort) => wort
        is "character" or "timestamp" or "double" or "time" or "char" or "bit" or "interval" or "national" or "varchar";
}
