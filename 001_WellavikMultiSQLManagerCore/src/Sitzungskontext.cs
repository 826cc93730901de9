using System.Data.Common;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Bündelt die pro Abfrage angefragten Schnittstellen einer geöffneten Verbindung mit ihren Fähigkeiten.
/// </summary>
/// <param name="Verbindung">Geöffnete, fertig authentifizierte Verbindung.</param>
/// <param name="Faehigkeiten">
/// Datengetriebene Bündelung der Fähigkeiten: welche Dialektklasse sie trägt und welche optionalen Schnittstellen er erfüllt.
/// </param>
public sealed record Sitzungskontext(DbConnection Verbindung, Faehigkeiten Faehigkeiten)
{
    /// <summary>
    /// Optionale Schnittstellen, die der Plugin-Dialekt zu <see cref="DbConnection"/> implementiert – eine Abfrage nutzt sie, ohne jeden Anbietertyp zu kennen.
    /// </summary>
    public Nebenverbindungen? Nebenverbindungen { get; init; }
}
