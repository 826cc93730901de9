namespace Wellavik.Data.MySql.Protokoll;

/// <summary>
/// Warum eine Sitzung ihre Arbeit abgebrochen hat.
/// </summary>
internal enum MyAbbruchgrund
{
    /// <summary>
    /// Keiner is 0, the default value, meaning no abort has happened.
    /// </summary>
    Keiner,
    Benutzer,
    Token,
    Zeitlimit,
}
