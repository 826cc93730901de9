/*
 * Defines a read-only catalog contract that yields Katalogspalte entries and, optionally, routines
 * for a session. Routines default to an empty list, and the static helper folds flat per-parameter
 * rows into routines, capped at MaximaleEintraege routines and 2100 parameters each.
 */
using System.Runtime.CompilerServices;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>Datenbank-Katalog (read-only).</summary>
public interface IKatalog
{
    /// <summary>Maximale Anzahl von Katalog-Einträgen zur Vermeidung von Ressourcenerschöpfung.</summary>
    public const int MaximaleEintraege = 20_000;

    ValueTask<IReadOnlyList<Katalogspalte>> KatalogAsync(Sitzungskontext kontext, CancellationToken ct);

    /// <summary>Routinen (Funktionen/ Prozeduren) der Datenbank mit extrahierten Parametern.</summary>
    /// <remarks>
    /// Standardmäßig wird <c>Array.Empty&lt;Katalogroutine&gt;()</c> geliefert — kein Fehler.
    /// </remarks>
    ValueTask<IReadOnlyList<Katalogroutine>> RoutinenAsync(Sitzungskontext kontext, CancellationToken ct)
    {
        // Implementers that do not override this return an empty list instead of failing.
        return ValueTask.FromResult<IReadOnlyList<Katalogroutine>>(Array.Empty<Katalogroutine>());
    }

    /// <summary>Faltet Routinen-Rohzeilen (eine Zeile je Parameter) zu Katalogroutinen.</summary>
    /// <remarks>
    /// Eingabe: (Schema, Routinenname, Typ, Definition, Parameterposition, Parametername, Datentyp).
    /// Limitierung via <see cref="MaximaleEintraege"/>.
    /// </remarks>
    static IReadOnlyList<Katalogroutine> Fasse(IEnumerable<(string Schema, string Routinenname, string Typ, string Definition, long? Parameterposition, string Parametername, string Parametertyp)> zeilen)
    {
        ArgumentNullException.ThrowIfNull(zeilen);

        var ergebnis = new List<Katalogroutine>();
        // Null start values make the first row always open a group; with empty input, parameter
        // stays null and an empty list is returned.
        string? schema = null;
        string? routinenname = null;
        List<string>? parameter = null;
        var kopf = (Schema: "", Routinenname: "", Typ: "", Definition: (string?)null);

        foreach (var zeile in zeilen)
        {
            // Grouping only merges adjacent rows, so rows ordered A.f, B.g, A.f yield three
            // routines.
            if (zeile.Schema != schema || zeile.Routinenname != routinenname)
            {
                // Flushes the previous group. Once the cap is hit, later groups are dropped
                // silently while the loop still runs.
                if (parameter != null && ergebnis.Count < MaximaleEintraege)
                {
                    ergebnis.Add(new Katalogroutine(kopf.Schema, kopf.Routinenname, kopf.Typ, parameter, kopf.Definition));
                }

                schema = zeile.Schema;
                routinenname = zeile.Routinenname;
                parameter = new List<string>();
                kopf = (zeile.Schema, zeile.Routinenname, zeile.Typ, zeile.Definition);
            }

            // Rows with null or zero position add no parameter but still create the routine,
            // giving it an empty list.
            if (zeile.Parameterposition is > 0L && parameter!.Count < 2100)
            {
                // For example, name "@x" with type "int" gives "@x int"; an empty name gives just
                // "int".
                parameter.Add(string.IsNullOrEmpty(zeile.Parametername)
                    ? (zeile.Parametertyp ?? "")
                    : zeile.Parametername + " " + zeile.Parametertyp);
            }
        }

        // Flushes the last group, since the loop only flushes when the schema or name changes.
        if (parameter != null && ergebnis.Count < MaximaleEintraege)
        {
            ergebnis.Add(new Katalogroutine(kopf.Schema, kopf.Routinenname, kopf.Typ, parameter, kopf.Definition));
        }

        return ergebnis;
    }
}
