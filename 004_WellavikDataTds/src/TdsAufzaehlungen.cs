/*
 * Public option enums covering application intent, authentication mode, column encryption for
 * commands and connections, the encryption mode, and parameter data types. Every member has an
 * explicit value, so stored numbers stay the same even if members are reordered.
 */
namespace Wellavik.Data.Tds;

public enum TdsApplicationIntent
{
    ReadWrite = 0,
    ReadOnly = 1,
}

/// <summary>
/// NotSpecified is 0, so a default-initialized value means that no mode was chosen.
/// </summary>
public enum TdsAuthentication
{
    NotSpecified = 0,
    SqlPassword = 1,
    ActiveDirectoryPassword = 2,
    ActiveDirectoryIntegrated = 3,
    ActiveDirectoryInteractive = 4,
    ActiveDirectoryServicePrincipal = 5,
    ActiveDirectoryDeviceCodeFlow = 6,
    ActiveDirectoryManagedIdentity = 7,
    ActiveDirectoryDefault = 8,
    /// <summary>
    /// Anmeldung mit einem Zugriffstoken, das die Anwendung an der Verbindung setzt
    /// (AccessToken oder AccessTokenCallback).
    /// </summary>
    AccessToken = 9,
}

/// <summary>
/// UseConnectionSetting is 0 and is therefore the default value of this enum.
/// </summary>
public enum TdsCommandColumnEncryptionSetting
{
    UseConnectionSetting = 0,
    Enabled = 1,
    ResultSetOnly = 2,
    Disabled = 3,
}

public enum TdsConnectionColumnEncryptionSetting
{
    Disabled = 0,
    Enabled = 1,
}

/// <summary>
/// Optional is 0 and therefore the value of an uninitialized field.
/// </summary>
public enum TdsEncrypt
{
    Optional = 0,
    Mandatory = 1,
    Strict = 2,
}

/// <summary>
/// These numbers are public type ids in name order, and they are not the wire codes in TdsTypcode.
/// </summary>
public enum TdsType
{
    BigInt = 0,
    Binary = 1,
    Bit = 2,
    Char = 3,
    Date = 4,
    DateTime = 5,
    DateTime2 = 6,
    DateTimeOffset = 7,
    Decimal = 8,
    Float = 9,
    Image = 10,
    Int = 11,
    Money = 12,
    NChar = 13,
    NText = 14,
    NVarChar = 15,
    Real = 16,
    SmallDateTime = 17,
    SmallInt = 18,
    SmallMoney = 19,
    Text = 20,
    Time = 21,
    TinyInt = 22,
    Udt = 23,
    UniqueIdentifier = 24,
    VarBinary = 25,
    VarChar = 26,
    Variant = 27,
    Xml = 28,
    Structured = 29,
}
