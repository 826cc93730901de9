namespace Wellavik.Data.MySql.Protokoll;

/// <summary>
/// Als welcher .NET-Wert eine Spalte gelesen wird.
/// </summary>
internal enum MyArt
{
    Null,
    Bool,
    SByte,
    Byte,
    Int16,
    UInt16,
    Int32,
    UInt32,
    Int64,
    UInt64,
    Bit,
    Dezimal,
    Float,
    Double,
    Zeitpunkt,
    Zeit,
    Jahr,
    Text,
    Json,
    Bytes,
    Guid,
    Vektor,
}
