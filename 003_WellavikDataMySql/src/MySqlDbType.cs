/*
 * Lists the MySQL types a parameter can be declared as; no member has an explicit value, so Bool
 * is 0 and Null is 32, and inserting a member renumbers every later one.
 */
namespace Wellavik.Data.MySql;

/// <summary>
/// MySQL-Datentypen eines Parameters.
/// </summary>
public enum MySqlDbType
{
    Bool,
    Byte,
    UByte,
    Int16,
    UInt16,
    Int24,
    UInt24,
    Int32,
    UInt32,
    Int64,
    UInt64,
    Bit,
    Decimal,
    NewDecimal,
    Double,
    Float,
    String,
    VarChar,
    Blob,
    TinyBlob,
    MediumBlob,
    LongBlob,
    Binary,
    VarBinary,
    Geometry,
    Date,
    Newdate,
    DateTime,
    Timestamp,
    Time,
    Year,
    Guid,
    Null,
}
