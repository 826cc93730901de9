/*
 * Maps Postgres type OIDs to PgTyp descriptors that hold the wire OID, the server's type name, the
 * PgArt kind that selects handling, and the CLR type for values. Array descriptors are built by
 * Feld from an element descriptor, so each array's name is the element name plus "[]", and the
 * array keeps a reference to its element. Finde resolves an OID through a hand-written switch, and
 * any OID not listed falls back to Unbekannt. Anzeigename then combines the resolved type, the raw
 * OID and the column's type modifier into the name the server would show. A descriptor added as a
 * field is only reachable once its OID is also added to the switch in Finde.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;

namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>
/// Statischer Typkatalog der von Wellavik unterstützten Postgres-Typen.
/// Es gibt keinen Zugriff auf <c>pg_type</c>; nur diese wenigen Typen werden erkannt,
/// alles andere bleibt als Text mit seiner OID.
/// </summary>
internal static class PgTypen
{
    /// <summary>
    /// Several text-like server types (name, json, xml, unknown, character, character varying)
    /// share PgArt.Text and string, so they are handled alike and differ only in OID and name.
    /// </summary>
    public static readonly PgTyp Bool = new(16, "boolean", PgArt.Bool, typeof(bool));
    public static readonly PgTyp Bytea = new(17, "bytea", PgArt.Bytea, typeof(byte[]));
    /// <summary>
    /// The quotes are part of the name, so the single-byte type shows as "char" and stays distinct
    /// from character (1042).
    /// </summary>
    public static readonly PgTyp Char = new(18, "\"char\"", PgArt.Char, typeof(char));
    public static readonly PgTyp Name = new(19, "name", PgArt.Text, typeof(string));
    public static readonly PgTyp Int8 = new(20, "bigint", PgArt.Int8, typeof(long));
    public static readonly PgTyp Int2 = new(21, "smallint", PgArt.Int2, typeof(short));
    public static readonly PgTyp Int4 = new(23, "integer", PgArt.Int4, typeof(int));
    public static readonly PgTyp Text = new(25, "text", PgArt.Text, typeof(string));
    public static readonly PgTyp Oid = new(26, "oid", PgArt.Oid, typeof(uint));
    public static readonly PgTyp Json = new(114, "json", PgArt.Text, typeof(string));
    public static readonly PgTyp Xml = new(142, "xml", PgArt.Text, typeof(string));
    /// <summary>
    /// Cidr values become a tuple of address and prefix length, while Inet (869) maps to a bare
    /// IPAddress.
    /// </summary>
    public static readonly PgTyp Cidr = new(650, "cidr", PgArt.Cidr, typeof((IPAddress Adresse, int Praefix)));
    public static readonly PgTyp Float4 = new(700, "real", PgArt.Float4, typeof(float));
    public static readonly PgTyp Float8 = new(701, "double precision", PgArt.Float8, typeof(double));
    /// <summary>
    /// OID 705 is a real server type and is not the fallback: only Unbekannt (OID 0) has
    /// PgArt.Unbekannt, although both carry the name "unknown".
    /// </summary>
    public static readonly PgTyp Unknown = new(705, "unknown", PgArt.Text, typeof(string));
    public static readonly PgTyp Macaddr = new(829, "macaddr", PgArt.Macaddr, typeof(PhysicalAddress));
    public static readonly PgTyp Inet = new(869, "inet", PgArt.Inet, typeof(IPAddress));
    public static readonly PgTyp Bpchar = new(1042, "character", PgArt.Text, typeof(string));
    public static readonly PgTyp Varchar = new(1043, "character varying", PgArt.Text, typeof(string));
    public static readonly PgTyp Date = new(1082, "date", PgArt.Date, typeof(DateTime));
    public static readonly PgTyp Time = new(1083, "time without time zone", PgArt.Time, typeof(TimeSpan));
    public static readonly PgTyp Timestamp = new(1114, "timestamp without time zone", PgArt.Timestamp, typeof(DateTime));
    public static readonly PgTyp TimestampTz = new(1184, "timestamp with time zone", PgArt.TimestampTz, typeof(DateTime));
    public static readonly PgTyp Interval = new(1186, "interval", PgArt.Interval, typeof(TimeSpan));
    public static readonly PgTyp TimeTz = new(1266, "time with time zone", PgArt.TimeTz, typeof(DateTimeOffset));
    public static readonly PgTyp Numeric = new(1700, "numeric", PgArt.Numeric, typeof(decimal));
    /// <summary>
    /// Void maps to DBNull because it carries no value.
    /// </summary>
    public static readonly PgTyp Void = new(2278, "void", PgArt.Void, typeof(DBNull));
    public static readonly PgTyp Uuid = new(2950, "uuid", PgArt.Uuid, typeof(Guid));
    /// <summary>
    /// Unlike Json (114), which is plain PgArt.Text, Jsonb has its own kind, though both map to
    /// string.
    /// </summary>
    public static readonly PgTyp Jsonb = new(3802, "jsonb", PgArt.Jsonb, typeof(string));

    /// <summary>Ein noch nicht aufgelöster Typ.</summary>
    public static readonly PgTyp Unbekannt = new(0, "unknown", PgArt.Unbekannt, typeof(string));

    /// <summary>
    /// Static readonly fields initialise in textual order, so every element field must be declared
    /// above its array; otherwise Feld would receive null and throw on element.Name during type
    /// initialisation.
    /// </summary>
    private static readonly PgTyp BoolArray = Feld(1000, Bool, typeof(bool[]));
    private static readonly PgTyp ByteaArray = Feld(1001, Bytea, typeof(byte[][]));
    private static readonly PgTyp CharArray = Feld(1002, Char, typeof(char[]));
    private static readonly PgTyp NameArray = Feld(1003, Name, typeof(string[]));
    private static readonly PgTyp Int2Array = Feld(1005, Int2, typeof(short[]));
    private static readonly PgTyp Int4Array = Feld(1007, Int4, typeof(int[]));
    private static readonly PgTyp TextArray = Feld(1009, Text, typeof(string[]));
    private static readonly PgTyp BpcharArray = Feld(1014, Bpchar, typeof(string[]));
    private static readonly PgTyp VarcharArray = Feld(1015, Varchar, typeof(string[]));
    private static readonly PgTyp Int8Array = Feld(1016, Int8, typeof(long[]));
    private static readonly PgTyp Float4Array = Feld(1021, Float4, typeof(float[]));
    private static readonly PgTyp Float8Array = Feld(1022, Float8, typeof(double[]));
    private static readonly PgTyp OidArray = Feld(1028, Oid, typeof(uint[]));
    private static readonly PgTyp TimestampArray = Feld(1115, Timestamp, typeof(DateTime[]));
    private static readonly PgTyp DateArray = Feld(1182, Date, typeof(DateTime[]));
    private static readonly PgTyp TimeArray = Feld(1183, Time, typeof(TimeSpan[]));
    private static readonly PgTyp TimestampTzArray = Feld(1185, TimestampTz, typeof(DateTime[]));
    private static readonly PgTyp IntervalArray = Feld(1187, Interval, typeof(TimeSpan[]));
    private static readonly PgTyp NumericArray = Feld(1231, Numeric, typeof(decimal[]));
    private static readonly PgTyp TimeTzArray = Feld(1270, TimeTz, typeof(DateTimeOffset[]));
    private static readonly PgTyp UuidArray = Feld(2951, Uuid, typeof(Guid[]));
    /// <summary>
    /// The json, xml and cidr arrays have OIDs outside the 1000 block (199, 143, 651), so their
    /// descriptors are keyed by these numbers and not by any range.
    /// </summary>
    private static readonly PgTyp JsonArray = Feld(199, Json, typeof(string[]));
    private static readonly PgTyp JsonbArray = Feld(3807, Jsonb, typeof(string[]));
    private static readonly PgTyp XmlArray = Feld(143, Xml, typeof(string[]));
    private static readonly PgTyp InetArray = Feld(1041, Inet, typeof(IPAddress[]));
    private static readonly PgTyp CidrArray = Feld(651, Cidr, typeof((IPAddress Adresse, int Praefix)[]));
    private static readonly PgTyp MacaddrArray = Feld(1040, Macaddr, typeof(PhysicalAddress[]));

    /// <summary>Findet den Typ zu einer OID; unbekannte OIDs ergeben <see cref="Unbekannt"/>.</summary>
    public static PgTyp Finde(uint oid) => oid switch
    {
        16 => Bool,
        17 => Bytea,
        18 => Char,
        19 => Name,
        20 => Int8,
        21 => Int2,
        23 => Int4,
        25 => Text,
        26 => Oid,
        114 => Json,
        142 => Xml,
        650 => Cidr,
        700 => Float4,
        701 => Float8,
        705 => Unknown,
        829 => Macaddr,
        869 => Inet,
        1042 => Bpchar,
        1043 => Varchar,
        1082 => Date,
        1083 => Time,
        1114 => Timestamp,
        1184 => TimestampTz,
        1186 => Interval,
        1266 => TimeTz,
        1700 => Numeric,
        2278 => Void,
        2950 => Uuid,
        3802 => Jsonb,
        1000 => BoolArray,
        1001 => ByteaArray,
        1002 => CharArray,
        1003 => NameArray,
        1005 => Int2Array,
        1007 => Int4Array,
        1009 => TextArray,
        1014 => BpcharArray,
        1015 => VarcharArray,
        1016 => Int8Array,
        1021 => Float4Array,
        1022 => Float8Array,
        1028 => OidArray,
        1115 => TimestampArray,
        1182 => DateArray,
        1183 => TimeArray,
        1185 => TimestampTzArray,
        1187 => IntervalArray,
        1231 => NumericArray,
        1270 => TimeTzArray,
        2951 => UuidArray,
        199 => JsonArray,
        3807 => JsonbArray,
        143 => XmlArray,
        1041 => InetArray,
        651 => CidrArray,
        1040 => MacaddrArray,
        _ => Unbekannt,
    };

    /// <summary>Der von Postgres zurückgegebene Typname zu einem Typ samt Typisierung.</summary>
    public static string Anzeigename(PgTyp typ, uint oid, int typmod)
    {
        // A type that Finde could not resolve has no usable name, so the raw OID is shown as
        // digits, for example oid 3614 gives "3614".
        if (typ.Art == PgArt.Unbekannt)
        {
            return oid.ToString(CultureInfo.InvariantCulture);
        }

        // A negative typmod, usually -1, means the column has no modifier, so the plain name is
        // returned.
        if (typmod < 0)
        {
            return typ.Name;
        }

        // Only the base OIDs are matched, so array types and all other types fall to the plain
        // name. For character types the typmod includes a 4-byte header, so varchar(20) arrives as
        // 24 and becomes "character varying(20)". For numeric, typmod minus 4 packs the precision
        // in the high 16 bits and the scale in the low 16 bits: numeric(10,2) arrives as 655366,
        // which gives 655362, then 10 and 2. Character and numeric typmods below 4 fall to the
        // plain name. The time and timestamp types use the typmod directly as their
        // fractional-second precision.
        return typ.Oid switch
        {
            1042 or 1043 when typmod >= 4 => string.Create(CultureInfo.InvariantCulture, $"{typ.Name}({typmod - 4})"),
            1700 when typmod >= 4 => string.Create(CultureInfo.InvariantCulture, $"numeric({((typmod - 4) >> 16) & 0xFFFF},{(typmod - 4) & 0xFFFF})"),
            1083 => string.Create(CultureInfo.InvariantCulture, $"time({typmod}) without time zone"),
            1266 => string.Create(CultureInfo.InvariantCulture, $"time({typmod}) with time zone"),
            1114 => string.Create(CultureInfo.InvariantCulture, $"timestamp({typmod}) without time zone"),
            1184 => string.Create(CultureInfo.InvariantCulture, $"timestamp({typmod}) with time zone"),
            _ => typ.Name,
        };
    }

    /// <summary>
    /// Builds an array descriptor with PgArt.Array that points back to its element. The attribute
    /// keeps the public fields and properties of the CLR type visible to trimming analysis.
    /// </summary>
    private static PgTyp Feld(uint oid, PgTyp element, [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.PublicProperties)] Type clrTyp)
        => new(oid, element.Name + "[]", PgArt.Array, clrTyp, element);
}
