namespace Wellavik.Data.MySql.Protokoll;

/// <summary>
/// Die Statusbits des Servers aus OK und EOF (Werte des Protokolls).
/// </summary>
[System.Flags]
internal enum MyStatus : ushort
{
    Keiner = 0,
    InTransaktion = 0x1,
    WeitereErgebnisse = 0x8,
    KeineRueckstriche = 0x200,
    AusgabeParameter = 0x1000,
    SitzungGeaendert = 0x4000,
}
