namespace Wellavik.MultiSQLManager.Core;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Optionale Ergänzung einer Verbindung für den grafischen Abfrage-Entwurf:
/// Zielsyntax und Spaltenkatalog.
/// </summary>
public interface ITabellenbearbeitung
{
    /// <summary>Zielsyntax der aktiven Verbindung im Abfrage-Entwurf.</summary>
    SqlDialekt Dialekt { get; }

    /// <summary>Spalten der mit Schema/Katalog aufgelösten Tabelle, nach ordinalem Rang.</summary>
    ValueTask<IReadOnlyList<Tabellenspalte>> SpaltenAsync(
        Sitzungskontext kontext, Knoten tabelle, CancellationToken ct);

    /// <summary>Quotierter Tabellenname des Knotens, gefüllte Teile durch Punkt getrennt.</summary>
    string Tabellenname(Knoten tabelle);

    /// <summary>
    /// Gibt den Grund, aus dem die angemeldete Verbindung nur lesend ist.
    /// Null bedeutet schreibend oder unbekannt. Grundfall für Bearbeiter ohne Prüfung.
    /// </summary>
    string? NurLesenGrund(Sitzungskontext kontext) => null;
}
