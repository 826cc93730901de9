namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Benutzerentwurf einzelner Tabellen, in Core gehalten und unverändert persistiert.
/// Die abgeleiteten Zustände GUI und Rohtext sind nicht Teil des Modells.
/// </summary>
/// <param name="Spalten">Geordnetes Glied für das Glied, leer fällt auf * zurück</param>
/// <param name="Gruppieren">Gruppierung des Ausgabesatzes statt Einzelzeilen</param>
/// <param name="Zeilen">Obergrenze der Ausgabezeilen, null für keine eigene Angabe</param>
/// <param name="Eindeutig">SELECT DISTINCT je Ausgabesatz</param>
public sealed record Abfrageentwurf(IReadOnlyList<Entwurfspalte> Spalten, bool Gruppieren,
    int? Zeilen, bool Eindeutig);

/// <summary>Fremdschlüssel einer Tabelle, destilliert für die Abfragefläche.</summary>
/// <param name="Name">Constraintname</param>
/// <param name="Spalten">Eigene Spalten, gleich vielen Zielspalten</param>
/// <param name="Zielschema">Schema der Zieltabelle, leer bei Tabellen ohne Schemabegriff</param>
/// <param name="Zieltabelle">Name der Zieltabelle</param>
/// <param name="Zielspalten">Zuordnungsreihenfolge</param>
public sealed record Fremdschluessel(string Name, IReadOnlyList<string> Spalten,
    string Zielschema, string Zieltabelle, IReadOnlyList<string> Zielspalten)
{
    /// <summary>Obergrenze je Tabelle, darüber aufgeführte Schlüssel werden ausgelassen.</summary>
    public const int Maximal = 256;

    /// <summary>
    /// Baut die Schlüsselliste aus flach geordneten Zeilen, je Schlüsselposition
    /// eine Zeile in Reihenfolge des Schlüsselnamens.
    /// </summary>
    /// <param name="zeilen">Name, Eigene Spalte, Zielschema (leer bei ohne), Zieltabelle, Zielspalte</param>
    public static IReadOnlyList<Fremdschluessel> Aus(
        IEnumerable<(string Name, string Spalte, string Schema,
            string Tabelle, string Ziel)> zeilen)
    {
        ArgumentNullException.ThrowIfNull(zeilen);
        var liste = new List<Fremdschluessel>();
        string? name = null, schema = null, tabelle = null;
        var spalten = new List<string>(); var ziele = new List<string>();
        void Schliesse()
        {
            // Keys after the 256th are dropped, but their rows are still read. The spread copies
            // the lists, so the Clear below does not empty the stored key.
            if (name is not null && tabelle is not null && spalten.Count > 0
                && liste.Count < Maximal)
                liste.Add(new Fremdschluessel(name, [.. spalten],
                    schema!, tabelle, [.. ziele]));
            spalten.Clear(); ziele.Clear();
        }
        foreach (var (n, s, sc, t, z) in zeilen)
        {
            // A row missing its name, own column, table or target column is skipped and does not
            // close the current key. Only the schema may be empty.
            if (n is not { Length: > 0 } || s is not { Length: > 0 }
                || t is not { Length: > 0 } || z is not { Length: > 0 }) continue;
            // A key ends when the name or the target table changes, so rows of one key must be
            // adjacent, and a name that reappears later yields a second entry. Example: rows
            // fk1/a, fk1/b, fk2/c give two keys, fk1 with columns a and b.
            if (!string.Equals(n, name, StringComparison.Ordinal)
                || !string.Equals(t, tabelle, StringComparison.Ordinal))
            {
                Schliesse();
                name = n; schema = sc; tabelle = t;
            }
            spalten.Add(s); ziele.Add(z);
        }
        // Closes the last group, which no later change of name would flush.
        Schliesse();
        return liste;
    }
}
