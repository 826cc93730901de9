namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Art des Dialogs, den ein Befehl oeffnet. Die Ansicht oeffnet den passenden
/// Dialog ueber ein einheitliches Modell.
/// </summary>
public enum Dialogart
{
    /// <summary>Eigenschaften eines bestehenden Objekts oeffnen.</summary>
    Eigenschaften,
    /// <summary>Neues Objekt anlegen.</summary>
    Neu,
    /// <summary>Tabelle oder Sicht im grafischen Entwurf aendern.</summary>
    Entwerfen,
    /// <summary>Sicherung anlegen.</summary>
    Sichern,
    /// <summary>Wiederherstellung vorbereiten.</summary>
    Wiederherstellen,
    /// <summary>Rechte eines Benutzers oder einer Rolle verwalten.</summary>
    Berechtigungen,
    /// <summary>Offene Sitzungen und gerade laufende Abfragen sehen.</summary>
    Aktivitaet,
    /// <summary>Geschichte: Sicherungen, Rahmen und aehnliches.</summary>
    Verlauf,
}
