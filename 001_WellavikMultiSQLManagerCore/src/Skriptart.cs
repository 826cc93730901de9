/*
 * Thirteen script kinds offered by the script menu; SkriptAsync takes one to pick which script it
 * builds.
 */
namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Die Arten des Skriptarten-Menues.
/// </summary>
public enum Skriptart
{
    Erstellen,
    Aendern,
    Loeschen,
    LoeschenUndErstellen,
    Auswaehlen,
    Einfuegen,
    Aktualisieren,
    Entfernen,
    Ausfuehren,
    ErsteZeilen,
    ZeilenBearbeiten,
    Starten,
    Beenden,
}
