/*
 * Writes one non-null parameter value through MySchreiber, choosing the wire form from the value's
 * runtime type. Signed integers reuse the unsigned writer of the same width, and floats go as raw
 * bits. Decimals and Guids are sent as length-encoded text, and byte buffers as length-encoded
 * bytes. Date and time values go through Zeitpunkt and Zeit.
 */
using System.Globalization;

namespace Wellavik.Data.MySql.Protokoll;

// Der zweite Teil: ein einzelner Wert im Binaerprotokoll, passend zu Typ().
internal static partial class MyKodierer
{
    // Schreibt einen Wert, der nicht NULL ist, in der Form, die Typ() fuer ihn ansagt.
    private static void Schreibe(MySchreiber s, object wert)
    {
        switch (wert)
        {
            case bool b: s.Byte(b ? (byte)1 : (byte)0); break;
            case sbyte v: s.Byte((byte)v); break;
            case byte v: s.Byte(v); break;
            case short v: s.UInt16((ushort)v); break;
            case ushort v: s.UInt16(v); break;
            // The cast keeps the bit pattern: -5 becomes 0xFFFFFFFB, the same four bytes.
            case int v: s.UInt32((uint)v); break;
            case uint v: s.UInt32(v); break;
            case long v: s.UInt64((ulong)v); break;
            case ulong v: s.UInt64(v); break;
            case float v: s.UInt32(BitConverter.SingleToUInt32Bits(v)); break;
            case double v: s.UInt64(BitConverter.DoubleToUInt64Bits(v)); break;
            // Invariant culture keeps the separator a dot, so 1.5m is always written as "1.5".
            case decimal v: s.TextLaengeKodiert(v.ToString(CultureInfo.InvariantCulture)); break;
            case string v: s.TextLaengeKodiert(v); break;
            case byte[] v: s.BytesLaengeKodiert(v); break;
            case ReadOnlyMemory<byte> v: s.BytesLaengeKodiert(v.Span); break;
            case Memory<byte> v: s.BytesLaengeKodiert(v.Span); break;
            // A DateOnly is sent as a DateTime at midnight of that day.
            case DateOnly v: Zeitpunkt(s, v.ToDateTime(TimeOnly.MinValue)); break;
            case System.DateTime v: Zeitpunkt(s, v); break;
            case TimeSpan v: Zeit(s, v); break;
            case TimeOnly v: Zeit(s, v.ToTimeSpan()); break;
            // Guid geht als Text mit 36 Zeichen (Char36).
            case Guid v: s.TextLaengeKodiert(v.ToString("D")); break;
            default: throw new NotSupportedException($"Der Parametertyp {wert.GetType().Name} wird nicht unterstützt.");
        }
    }
}
