using System.Collections.Concurrent;
using System.Data.Common;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// SQL-Meldung wie von der Engine geliefert.
/// </summary>
public sealed record Meldung(string Text, int Nummer, byte Klasse, int Status, int Zeile, string Prozedur, bool IstFehler, string? Sqlstate = null);

/// <summary>Spalte des vereinheitlichten Schema-Katalogs.</summary>
public sealed record Katalogspalte(string Schema, string Tabelle, string Spalte, string Datentyp);

/// <summary>
/// Routine (Prozedur/Funktion) des Schema-Katalogs für IntelliSense.
/// </summary>
public sealed record Katalogroutine(string Schema, string Name, string Art, IReadOnlyList<string> Parameter, string? Rueckgabe);

/// <summary>Schema-Katalog für IntelliSense (best effort je Sitzungstyp).</summary>
public interface IKatalog
{
    /// <summary>Maximale Anzahl von Katalogeinträgen, hart begrenzt.</summary>
    public const int MaximaleEintraege = 20000;

    /// <summary>Spalten des vereinheitlichten Katalogs.</summary>
    public ValueTask<IReadOnlyList<Katalogspalte>> KatalogAsync(Sitzungskontext kontext, CancellationToken ct);

    /// <summary>Routinenkatalog für IntelliSense; Standard leer (best effort je Sitzungstyp).</summary>
    public ValueTask<IReadOnlyList<Katalogroutine>> RoutinenAsync(Sitzungskontext kontext, CancellationToken ct)
        => ValueTask.FromResult(Array.Empty<Katalogroutine>() as IReadOnlyList<Katalogroutine>);

    /// <summary>
    /// Setzt zeilenweise gelieferte Routinenparameter zu Routinen zusammen;
    /// Routinen und Parameter je Routine sind hart begrenzt.
    /// </summary>
    public static IReadOnlyList<Katalogroutine> Fasse(
        IEnumerable<(string Schema, string Name, string Art, string Rueckgabe,
                     long? Ordinalzahl, string? Parameter, string Datentyp)> zeilen)
    {
        // Rows must arrive sorted so that all rows of one routine are adjacent. A routine whose
        // rows are split up yields several entries.
        ArgumentNullException.ThrowIfNull(zeilen);
        var ergebnis = new List<Katalogroutine>();
        string? schema = null, name = null;
        List<string>? parameter = null;
        (string Schema, string Name, string Art, string? Rueckgabe) kopf = ("", "", "", null);
        foreach (var (sch, nam, art, rueck, ordinal, parameterName, datentyp) in zeilen)
        {
            if (sch != schema || nam != name)
            {
                // Finishes the previous routine. Once MaximaleEintraege is reached, later routines
                // are still read but dropped without notice.
                if (parameter is not null && ergebnis.Count < MaximaleEintraege)
                    ergebnis.Add(new Katalogroutine(kopf.Schema, kopf.Name, kopf.Art,
                                                    parameter, kopf.Rueckgabe));
                schema = sch; name = nam;
                parameter = new List<string>();
                // Art and Rueckgabe come from the first row of each routine. Later rows of the
                // same routine cannot change them.
                kopf = (sch, nam, art, rueck);
            }
            // Rows with ordinal null or 0 add no parameter. Each routine keeps at most 2100
            // parameters. For example, ordinals 0, 1 ("@a", "int") and 2 (no name, "int") give
            // ["@a int", "int"].
            if (ordinal is > 0 && parameter!.Count < 2100)
                parameter.Add((!string.IsNullOrEmpty(parameterName)
                    ? parameterName + " "
                    : "") + (datentyp ?? ""));
        }
        // Adds the last open routine. Empty input never opens one, so the result is an empty list.
        if (parameter is not null && ergebnis.Count < MaximaleEintraege)
            ergebnis.Add(new Katalogroutine(kopf.Schema, kopf.Name, kopf.Art,
                                            parameter, kopf.Rueckgabe));
        return ergebnis;
    }
}
