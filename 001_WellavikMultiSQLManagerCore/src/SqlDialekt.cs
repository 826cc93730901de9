namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Zielsyntax der Entwurfsausgabe, destilliert aus der aktiven Verbindung.
/// </summary>
/// <param name="Bezeichner">Bezeichnerquotierung je Bezeichner</param>
/// <param name="Literal">Literal je Spalte, null wenn kein Typ bekannt ist</param>
/// <param name="Begrenzung">Zeilenbegrenzung des Dialekts</param>
/// <param name="LeereZeile">Body bei leerem Entwurf</param>
public sealed record SqlDialekt(Func<string, string> Bezeichner,
    Func<string, Tabellenspalte, string?> Literal, Zeilenbegrenzung Begrenzung,
    string LeereZeile);
