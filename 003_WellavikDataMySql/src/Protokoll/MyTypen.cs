/*
 * Maps a column description from the server (field type, flags, character set id and byte length
 * of the definition) to the internal reader kind, and then to a CLR type and a display type name.
 * Art chooses the kind, and both ClrTyp and Typname take that kind as input. As a result, Typname
 * reports BOOL or CHAR(36) only when Art picked Bool or Guid under the caller's two options.
 * Zeichenbreite looks up bytes per character for a collation id and returns 0 for any id it
 * doesn't know. Zeichen and the Guid test divide the byte length by that width. The class holds no
 * state.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Wellavik.Data.MySql.Protokoll;

/// <summary>
/// Wandelt die Feldtypen des Servers in die interne Art der Datenleser.
/// </summary>
internal static class MyTypen
{
    /// <summary>
    /// Der Zeichensatz des Feldes, der in der Spaltendefinition die Binaerdaten kennzeichnet.
    /// </summary>
    public const ushort Binaersatz = 0x3F;

    /// <summary>
    /// Ermittelt die interne Art eines Feldes aus Typ, Flags und Zeichensatz.
    /// </summary>
    /// <param name="typ">Der gemeldete Feldtyp.</param>
    /// <param name="flags">Die gemeldeten Flags.</param>
    /// <param name="zeichensatz">Der Zeichensatz der Spalte.</param>
    /// <param name="laenge">Die Laenge der Definition.</param>
    /// <param name="tinyAlsBool">TINYINT(1) als bool auslesen.</param>
    /// <param name="char36AlsGuid">CHAR(36) als Guid auslesen.</param>
    public static MyArt Art(MyFeldtyp typ, MyFeldflag flags, ushort zeichensatz, uint laenge,
        bool tinyAlsBool, bool char36AlsGuid)
    {
        // This one flag decides signed or unsigned for every integer kind below.
        bool ohneVorzeichen = (flags & MyFeldflag.OhneVorzeichen) != 0;
        // Binary is a character-set test only. It feeds the Guid check and the final Bytes-or-Text
        // choice.
        bool binaer = zeichensatz == Binaersatz;

        switch (typ)
        {
            case MyFeldtyp.Tiny:
                // All three conditions must hold. TINYINT(1) becomes Bool, but TINYINT(1) UNSIGNED
                // becomes Byte and TINYINT(4) becomes SByte even with the option on.
                return tinyAlsBool && laenge == 1 && !ohneVorzeichen
                    ? MyArt.Bool
                    : (ohneVorzeichen ? MyArt.Byte : MyArt.SByte);

            case MyFeldtyp.Short:
                return ohneVorzeichen ? MyArt.UInt16 : MyArt.Int16;

            case MyFeldtyp.Long:
            // Int24 shares the 32-bit kinds, so a MEDIUMINT reads as int or uint.
            case MyFeldtyp.Int24:
                return ohneVorzeichen ? MyArt.UInt32 : MyArt.Int32;

            case MyFeldtyp.LongLong:
                return ohneVorzeichen ? MyArt.UInt64 : MyArt.Int64;

            case MyFeldtyp.Bit:
                // Bit has no signed form, and ClrTyp gives it ulong.
                return MyArt.Bit;

            case MyFeldtyp.Decimal:
            case MyFeldtyp.NewDecimal:
                return MyArt.Dezimal;

            case MyFeldtyp.Float:
                return MyArt.Float;

            case MyFeldtyp.Double:
                return MyArt.Double;

            case MyFeldtyp.Timestamp:
            case MyFeldtyp.Date:
            case MyFeldtyp.DateTime:
            case MyFeldtyp.NewDate:
                // Every date and date-time type becomes Zeitpunkt, so a plain DATE also reads as
                // DateTime.
                return MyArt.Zeitpunkt;

            case MyFeldtyp.Time:
                return MyArt.Zeit;

            case MyFeldtyp.Year:
                return MyArt.Jahr;

            case MyFeldtyp.Null:
                return MyArt.Null;

            case MyFeldtyp.Vector:
                return MyArt.Vektor;

            case MyFeldtyp.Json:
                // Json is always Text, whatever its character set.
                return MyArt.Text;

            case MyFeldtyp.Geometry:
                // Geometry is Bytes even when its character set is not binary.
                return MyArt.Bytes;

            case MyFeldtyp.String:
                // Only the String type with a non-binary character set is tested. Columns flagged
                // Enum or Set are excluded even when their length would fit.
                if (char36AlsGuid && !binaer &&
                    (flags & (MyFeldflag.Enum | MyFeldflag.Set)) == 0)
                {
                    int breite = Zeichenbreite(zeichensatz);
                    // Integer division decides the match. With width 4, lengths 144 through 147
                    // all give 36 and become Guid. An unknown width of 0 skips the test.
                    if (breite > 0 && laenge / (uint)breite == 36)
                    {
                        return MyArt.Guid;
                    }
                }
                // A String that is not a Guid leaves the switch and falls to the Bytes-or-Text
                // choice below.
                break;
        }

        // Reached by every type without its own case (for example VarString or the Enum type) and
        // by non-Guid String. A binary character set yields Bytes, any other yields Text.
        return binaer ? MyArt.Bytes : MyArt.Text;
    }

    /// <summary>
    /// Gibt den CLR-Typ einer Art zurueck.
    /// </summary>
    [return: DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.PublicProperties)]
    public static Type ClrTyp(MyArt art) => art switch
    {
        MyArt.Bool => typeof(bool),
        MyArt.SByte => typeof(sbyte),
        MyArt.Byte => typeof(byte),
        MyArt.Int16 => typeof(short),
        MyArt.UInt16 => typeof(ushort),
        MyArt.Int32 or MyArt.Jahr => typeof(int),
        MyArt.UInt32 => typeof(uint),
        MyArt.Int64 => typeof(long),
        MyArt.UInt64 or MyArt.Bit => typeof(ulong),
        MyArt.Dezimal => typeof(decimal),
        MyArt.Float => typeof(float),
        MyArt.Double => typeof(double),
        MyArt.Zeitpunkt => typeof(DateTime),
        MyArt.Zeit => typeof(TimeSpan),
        MyArt.Text => typeof(string),
        MyArt.Guid => typeof(Guid),
        MyArt.Bytes => typeof(byte[]),
        MyArt.Vektor => typeof(float[]),
        _ => typeof(object),
    };

    /// <summary>
    /// Verfasst die Typbezeichnung einer Spalte.
    /// </summary>
    public static string Typname(MyFeldtyp typ, MyFeldflag flags, MyArt art, uint laenge,
        ushort zeichensatz)
    {
        // These two kinds are checked before the type, so the name follows the reading options
        // rather than the raw field type.
        if (art == MyArt.Bool)
        {
            return "BOOL";
        }
        if (art == MyArt.Guid)
        {
            return "CHAR(36)";
        }

        switch (typ)
        {
            // Tiny reaches this case only when Art did not choose Bool.
            case MyFeldtyp.Tiny: return "TINYINT";
            case MyFeldtyp.Short: return "SMALLINT";
            case MyFeldtyp.Int24: return "MEDIUMINT";
            case MyFeldtyp.Long: return "INT";
            case MyFeldtyp.LongLong: return "BIGINT";
            case MyFeldtyp.Bit: return "BIT";
            case MyFeldtyp.Decimal:
            case MyFeldtyp.NewDecimal: return "DECIMAL";
            case MyFeldtyp.Float: return "FLOAT";
            case MyFeldtyp.Double: return "DOUBLE";
            case MyFeldtyp.Date:
            case MyFeldtyp.NewDate: return "DATE";
            case MyFeldtyp.DateTime: return "DATETIME";
            case MyFeldtyp.Timestamp: return "TIMESTAMP";
            case MyFeldtyp.Time: return "TIME";
            case MyFeldtyp.Year: return "YEAR";
            case MyFeldtyp.Null: return "NULL";
            case MyFeldtyp.Vector: return "VECTOR";
            case MyFeldtyp.Json: return "JSON";
            case MyFeldtyp.Geometry: return "GEOMETRY";
            case MyFeldtyp.Enum: return "ENUM";
            case MyFeldtyp.Set: return "SET";

            default:
                // In the default branch, Bytes can only come from a binary character set, so
                // binary strings and blobs are all named BLOB.
                if (art == MyArt.Bytes)
                {
                    return "BLOB";
                }
                if (typ == MyFeldtyp.String)
                {
                    // A String that carries the Enum or Set flag is named after that flag instead
                    // of CHAR.
                    if ((flags & MyFeldflag.Enum) != 0)
                    {
                        return "ENUM";
                    }
                    if ((flags & MyFeldflag.Set) != 0)
                    {
                        return "SET";
                    }
                    // The length is shown in characters, not bytes. For example, 40 bytes at width
                    // 4 gives CHAR(10). The invariant culture keeps the number independent of the
                    // current culture.
                    return string.Create(CultureInfo.InvariantCulture,
                        $"CHAR({Zeichen(laenge, zeichensatz)})");
                }
                // Every other non-binary type without its own case, such as VarString, is named
                // VARCHAR without a length.
                return "VARCHAR";
        }
    }

    /// <summary>
    /// Ermittelt die Zeichenzahl einer Spaltendefinition aus der Zeichensatzsortierung.
    /// </summary>
    public static uint Zeichen(uint laenge, ushort zeichensatz)
    {
        int breite = Zeichenbreite(zeichensatz);
        // An unknown width of 0 returns the byte length unchanged instead of dividing by zero. For
        // example, 30 bytes at width 3 gives 10.
        return breite <= 0 ? laenge : laenge / (uint)breite;
    }

    /// <summary>
    /// Ermittelt die Zahl der Bytes je Zeichen einer Zeichensatzsortierung.
    /// </summary>
    public static int Zeichenbreite(ushort sortierung) => sortierung switch
    {
        >= 2 and <= 11 or >= 14 and <= 16 or 18 or >= 20 and <= 23 or
        >= 25 and <= 27 or >= 29 and <= 32 or 34 or >= 36 and <= 44 or
        >= 47 and <= 53 or >= 57 and <= 59 or >= 63 and <= 75 or
        >= 77 and <= 82 or 89 or >= 92 and <= 94 or 99 or
        1027 or 1028 or >= 1030 and <= 1035 or 1040 or 1042 or 1046 or
        1049 or 1050 or 1054 or 1056 or >= 1060 and <= 1065 or 1067 or
        1071 or 1074 or 1075 or 1077 or >= 1081 and <= 1083 or
        >= 1088 and <= 1099 or >= 1101 and <= 1106 or 1113 or
        1116 or 1117 => 1,

        1 or 13 or 19 or 24 or 28 or 35 or >= 84 and <= 88 or 90 or
        95 or 96 or >= 128 and <= 151 or 159 or >= 640 and <= 642 or
        1025 or 1037 or 1043 or 1048 or 1052 or 1059 or
        >= 1108 and <= 1112 or 1114 or 1119 or 1120 or 1152 or 1174 => 2,

        12 or 33 or 76 or 83 or 91 or 97 or 98 or >= 192 and <= 215 or
        223 or >= 576 and <= 579 or 1036 or 1057 or 1107 or 1115 or
        1121 or 1122 or 1216 or 1238 => 3,

        45 or 46 or >= 54 and <= 56 or >= 60 and <= 62 or
        >= 101 and <= 124 or >= 160 and <= 183 or >= 224 and <= 250 or
        >= 255 and <= 271 or >= 273 and <= 275 or >= 277 and <= 294 or
        >= 296 and <= 298 or 300 or >= 303 and <= 323 or
        >= 608 and <= 611 or >= 672 and <= 674 or >= 736 and <= 738 or
        1069 or 1070 or >= 1078 and <= 1080 or >= 1084 and <= 1086 or
        1125 or 1147 or 1184 or 1206 or 1248 or 1270 => 4,

        _ => 0,
    };
}
