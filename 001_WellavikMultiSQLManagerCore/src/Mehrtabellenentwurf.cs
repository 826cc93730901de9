namespace Wellavik.MultiSQLManager.Core;

/// <summary>Benutzerentwurf einer Tabelle, die Spalten sind im Glied des Entwurfs.</summary>
/// <param name="Name">Tabellenname</param>
/// <param name="Alias">Optionaler Alias, leer nimmt den Namen</param>
/// <param name="Spalten">Spaltenkatalog, auf den das Glied zeigt</param>
public sealed record Entwurfstabelle(string Name, string Alias,
    IReadOnlyList<Tabellenspalte> Spalten);

/// <summary>
/// Benutzerverknüpfung zweier Tabellenspalten des Entwurfs.
/// </summary>
/// <param name="Links">Linke Seite der Gleichheit, mit vollem Tabellenbezug</param>
/// <param name="Rechts">Rechte Seite, mit vollem Tabellenbezug</param>
/// <param name="Art">Art des Joins</param>
public sealed record Verknuepfung(string Links, string Rechts, Verknuepfungsart Art);

/// <summary>
/// Benutzerentwurf mehrerer Tabellen samt Verknüpfungen und globalem Abschluss,
/// in Core gehalten und unverändert persistiert.
/// Die abgeleiteten Zustände GUI und Rohtext sind nicht Teil des Modells.
/// </summary>
/// <param name="Tabellen">Geordnete Tabellen, erste ist die Grundtabelle</param>
/// <param name="Verknuepfungen">Eine Verknüpfung je einzelner Gleichheit</param>
/// <param name="Entwurf">Globaler Abschluss, Spalten gelten für die Auswahl</param>
public sealed record Mehrtabellenentwurf(IReadOnlyList<Entwurfstabelle> Tabellen,
    IReadOnlyList<Verknuepfung> Verknuepfungen, Abfrageentwurf Entwurf);
