namespace Wellavik.Data.Tds.Protokoll;

/// <summary>
/// TDS-Nachrichtenart im Kopf, gemäß MS-TDS.
/// </summary>
internal enum TdsMessageType : byte
{
    SqlBatch = 0x01,
    PreTds7Login = 0x02,
    Rpc = 0x03,
    TabularResult = 0x04,
    Attention = 0x06,
    BulkLoad = 0x07,
    TransactionManagerRequest = 0x0E,
    Login7 = 0x10,
    PreLogin = 0x12,
}

/// <summary>
/// These codes are not members of TdsMessageType; they are cast so they can be used wherever the
/// enum is expected.
/// </summary>
internal static class TdsNachricht
{
    public const TdsMessageType Sspi = (TdsMessageType)0x11;
    public const TdsMessageType FedAuth = (TdsMessageType)0x08;
}

/// <summary>Weg der Anmeldung.</summary>
internal enum TdsWeg
{
    SqlKennwort,
    Windows,
    TokenImLogin,
    TokenNachInfo,
}

/// <summary>
/// Keiner is the default value.
/// </summary>
internal enum Abbruchgrund { Keiner, Benutzer, Zeitlimit, Token }

/// <summary>
/// Datenart eines Wertes, unabhängig von der Typkennung auf der Leitung.
/// </summary>
internal enum TdsArt : byte
{
    Bit,
    TinyInt,
    SmallInt,
    Int,
    BigInt,
    Real,
    Float,
    Money,
    SmallMoney,
    Decimal,
    Numeric,
    UniqueIdentifier,
    DateTime,
    SmallDateTime,
    Date,
    Time,
    DateTime2,
    DateTimeOffset,
    Char,
    VarChar,
    Text,
    NChar,
    NVarChar,
    NText,
    Binary,
    VarBinary,
    Image,
    Xml,
    Udt,
    Variant,
}

/// <summary>
/// Art der Längenangabe eines Wertes oder Typs.
/// </summary>
internal enum TdsLaengenart : byte
{
    /// <summary>
    /// Members have no explicit values, so their order fixes their numbers.
    /// </summary>
    Fest,
    Byte,
    UShort,
    Plp,
    Textzeiger,
    Variante,
}

/// <summary>
/// Typkennungen auf der Leitung. Werte nach MS-TDS.
/// </summary>
internal static class TdsTypcode
{
    // Feste Längen
    public const byte TinyInt = 0x30;
    /// <summary>
    /// These are fixed wire codes, not contiguous; each value must match the protocol exactly.
    /// </summary>
    public const byte Bit = 0x32;
    public const byte SmallInt = 0x34;
    public const byte Int = 0x38;
    public const byte BigInt = 0x7F;
    public const byte Real = 0x3B;
    public const byte Float = 0x3E;
    public const byte Money = 0x3C;
    public const byte SmallMoney = 0x7A;
    public const byte DateTime = 0x3D;
    public const byte SmallDateTime = 0x3A;
    public const byte Date = 0x28;

    // Längenvariabel mit einem Bytewert
    public const byte IntN = 0x26;
    public const byte BitN = 0x68;
    public const byte Guid = 0x24;
    public const byte FloatN = 0x6D;
    public const byte MoneyN = 0x6E;
    public const byte DateTimeN = 0x6F;
    public const byte DecimalN = 0x6A;
    public const byte NumericN = 0x6C;
    public const byte TimeN = 0x29;
    public const byte DateTime2N = 0x2A;
    public const byte DateTimeOffsetN = 0x2B;

    // Längenvariabel mit einem Zweibytewert
    public const byte BigVarChar = 0xA7;
    public const byte BigChar = 0xAF;
    public const byte NVarChar = 0xE7;
    public const byte NChar = 0xEF;
    public const byte BigVarBinary = 0xA5;
    public const byte BigBinary = 0xAD;

    // Längenvariabel mit Textzeigern
    public const byte Text = 0x23;
    public const byte NText = 0x63;
    public const byte Image = 0x22;

    // Längenvariabel, PLP
    public const byte Xml = 0xF1;
    public const byte Udt = 0xF0;

    // Sonderfall
    public const byte Variant = 0x62;
}

/// <summary>
/// Welcher Abschnitt einer Ergebnismenge als nächstes kommt.
/// </summary>
internal enum TdsSchritt
{
    /// <summary>
    /// Spalten is the default value, so a fresh state expects column metadata first.
    /// </summary>
    Spalten,
    Zeile,
    Abschluss,
    Ende,
}

/// <summary>
/// Tokenkennungen, die der Massenkopierstrom selbst schreibt (MS-TDS).
/// </summary>
internal enum TdsTokenart : byte
{
    Spaltenmetadaten = 0x81,
    Zeile = 0xD1,
    Stellenende = 0xFD, // DONE
}

/// <summary>
/// Merkmale einer Spalte in COLMETADATA.
/// </summary>
[Flags]
internal enum TdsColumnFlags : ushort
{
    None = 0,
    Nullable = 0x0001,
    Encrypted = 0x0800,
}

/// <summary>
/// Status eines DONE-Tokens.
/// </summary>
internal enum TdsStellenart : ushort
{
    Keine = 0,
}
