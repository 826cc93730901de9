namespace Wellavik.Data.MySql.Protokoll;

/// <summary>
/// Was der nächste Schritt einer Antwort gebracht hat.
/// </summary>
internal enum MyEreignis
{
    Menge,
    Zeile,
    MengeFertig,
    OhneMenge,
    Ausgabe,
    Ende,
    Abbruch,
}
