namespace Wellavik.Data.MySql.Protokoll;

/// <summary>
/// Die Merkmale einer Spalte im Protokoll (Werte des Protokolls).
/// </summary>
[System.Flags]
internal enum MyFeldflag : ushort
{
    NichtNull = 1,
    Primaerschluessel = 2,
    Eindeutig = 4,
    Blob = 16,
    OhneVorzeichen = 32,
    Enum = 256,
    Automatisch = 512,
    Set = 2048,
}
