using System;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Die Faehigkeiten einer Verbindung — flaggenweise, damit die Nutzeroberflaeche
/// Bereiche genau dann anzeigt, wenn alle ihre Bedürfnisse erfuellt sind.
/// </summary>
[Flags]
public enum Faehigkeit : long
{
    /// <summary>Keine Faehigkeit (noch nicht geprüft oder verweigert).</summary>
    Keine = 0,

    /// <summary>Die Datenbanken und ihre Eigenschaften anzeigen.</summary>
    Datenbanken = 1L << 0,
    /// <summary>Schemas anzeigen.</summary>
    Schemas = 1L << 1,
    /// <summary>Tabellen, Spalten, Schlüssel, Einschraenkungen, Trigger und Indizes anzeigen.</summary>
    Tabellen = 1L << 2,
    /// <summary>Sichten anzeigen.</summary>
    Sichten = 1L << 3,
    /// <summary>Prozeduren anzeigen.</summary>
    Prozeduren = 1L << 4,
    /// <summary>Funktionen anzeigen.</summary>
    Funktionen = 1L << 5,
    /// <summary>Sequenzen anzeigen.</summary>
    Sequenzen = 1L << 6,
    /// <summary>Synonyme anzeigen.</summary>
    Synonyme = 1L << 7,
    /// <summary>Trigger der übergeordneten Objekte anzeigen.</summary>
    Trigger = 1L << 8,
    /// <summary>Indizes anzeigen.</summary>
    Indizes = 1L << 9,
    /// <summary>Statistiken anzeigen.</summary>
    Statistiken = 1L << 10,

    /// <summary>Serveranmeldungen anzeigen.</summary>
    Anmeldungen = 1L << 11,
    /// <summary>Serverrollen anzeigen.</summary>
    Serverrollen = 1L << 12,
    /// <summary>Datenbankrollen anzeigen.</summary>
    Datenbankrollen = 1L << 13,
    /// <summary>Berechtigungen auflisten.</summary>
    Berechtigungen = 1L << 14,
    /// <summary>Verweigerungen auflisten.</summary>
    Verweigern = 1L << 15,

    /// <summary>Sicherungen lesen, anlegen oder ueberwachen.</summary>
    Sicherung = 1L << 16,
    /// <summary>Wiederherstellungen lesen oder anlegen.</summary>
    Wiederherstellung = 1L << 17,
    /// <summary>Wartung ausfuehren (Indize neu aufbauen, Statistiken aktualisieren, ...).</summary>
    Wartung = 1L << 18,
    /// <summary>Offene Sitzungen und laufende Abfragen anzeigen.</summary>
    Aktivitaet = 1L << 19,
    /// <summary>Eine bestehende Sitzung beenden.</summary>
    SitzungBeenden = 1L << 20,

    /// <summary>Agent-Jobs anzeigen und verwalten.</summary>
    AgentJobs = 1L << 21,
    /// <summary>Ledger-Tabellen nachbilden.</summary>
    Ledger = 1L << 22,
    /// <summary>Vektorindex nachbilden.</summary>
    Vektor = 1L << 23,
    /// <summary>JSON-Pfadausdruck-Indizes nachbilden.</summary>
    JsonIndex = 1L << 24,
    /// <summary>Tabellen im grafischen Entwurf aendern.</summary>
    Tabellendesigner = 1L << 25,
    /// <summary>Den Agent starten, beenden oder dessen Laufzeit beeinflussen.</summary>
    AgentLaeuft = 1L << 26,
}
