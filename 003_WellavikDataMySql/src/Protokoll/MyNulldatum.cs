namespace Wellavik.Data.MySql.Protokoll;

/// <summary>
/// Was ein Nulldatum (0000-00-00) beim Lesen ergibt.
/// </summary>
internal enum MyNulldatum
{
    Fehler,
    Kleinstwert,
}
