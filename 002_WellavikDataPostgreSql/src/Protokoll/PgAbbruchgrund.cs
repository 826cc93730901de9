namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>
/// Warum eine Sitzung ihre Arbeit abgebrochen hat.
/// </summary>
internal enum PgAbbruchgrund
{
    /// <summary>
    /// Keiner is 0, the default value, meaning no abort has happened.
    /// </summary>
    Keiner,
    Benutzer,
    Zeitlimit,
    Token,
}
