/*
 * Turns the raw bytes of one field value into .NET values, choosing between text parsing and
 * binary little-endian reading by the bin flag the caller passes. Each reader uses the column only
 * for its Typ and for its name in error messages. Malformed input raises the exception built by
 * Unlesbar; the zero date instead follows MyNulldatum. The date and time readers share Teile,
 * Ziffern and Bruchteil, so a value is first split into plain numbers before a DateTime, TimeSpan
 * or string is built.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace Wellavik.Data.MySql.Protokoll;

/// <summary>
/// Dekodiert die Feldwerte des MySQL-Protokolls im Text- (<c>COM_QUERY</c>) und im Binärformat
/// (<c>COM_STMT_EXECUTE</c>).
///
/// Im Textformat ist jeder Wert ASCII; im Binärformat stehen Zahlen little-endian in der Breite ihres Typs, Datum
/// und Zeit ab ihrem Längenbyte.
/// </summary>
internal static class MyWerte
{
    /// <summary>
    /// Every decode error names the column and its type and adds the reason.
    /// </summary>
    private static MySqlException Unlesbar(MySpalte s, string grund)
        => MyFehler.Unlesbar($"ein Wert der Spalte {s.Name} vom Typ {s.Typ}: {grund}");

    /// <summary>Eine Ganzzahl mit Vorzeichen.</summary>
    public static long Ganzzahl(MySpalte s, bool bin, ReadOnlySpan<byte> b)
    {
        // In text rows the number is ASCII digits with an optional leading sign, so "-42" parses
        // to -42.
        if (!bin)
            return long.Parse(b, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        // The binary width must match the type exactly: 1 byte for TINY, 2 for SHORT or YEAR, 4
        // for LONG or INT24, and 8 for LONGLONG; any other pair is rejected. The bytes FE FF read
        // as a signed Short give -2.
        return (s.Typ, b.Length) switch
        {
            (MyFeldtyp.Tiny, 1) => (sbyte)b[0],
            (MyFeldtyp.Short or MyFeldtyp.Year, 2) => BinaryPrimitives.ReadInt16LittleEndian(b),
            (MyFeldtyp.Long or MyFeldtyp.Int24, 4) => BinaryPrimitives.ReadInt32LittleEndian(b),
            (MyFeldtyp.LongLong, 8) => BinaryPrimitives.ReadInt64LittleEndian(b),
            _ => throw Unlesbar(s, $"{b.Length} Byte als Ganzzahl"),
        };
    }

    /// <summary>Eine Ganzzahl ohne Vorzeichen.</summary>
    public static ulong OhneVorzeichen(MySpalte s, bool bin, ReadOnlySpan<byte> b)
    {
        // NumberStyles.None accepts digits only, so a sign in the text is rejected.
        if (!bin)
            return ulong.Parse(b, NumberStyles.None, CultureInfo.InvariantCulture);
        // Uses the same width table as Ganzzahl but reads unsigned, so FE FF as a Short gives
        // 65534.
        return (s.Typ, b.Length) switch
        {
            (MyFeldtyp.Tiny, 1) => b[0],
            (MyFeldtyp.Short or MyFeldtyp.Year, 2) => BinaryPrimitives.ReadUInt16LittleEndian(b),
            (MyFeldtyp.Long or MyFeldtyp.Int24, 4) => BinaryPrimitives.ReadUInt32LittleEndian(b),
            (MyFeldtyp.LongLong, 8) => BinaryPrimitives.ReadUInt64LittleEndian(b),
            _ => throw Unlesbar(s, $"{b.Length} Byte als Ganzzahl ohne Vorzeichen"),
        };
    }

    /// <summary>BIT(n): die rohen Bytes, big-endian, in beiden Protokollen.</summary>
    public static ulong Bit(MySpalte s, ReadOnlySpan<byte> b)
    {
        // More than 8 bytes cannot fit in a ulong.
        if (b.Length > 8)
            throw Unlesbar(s, $"{b.Length} Byte als BIT");
        ulong wert = 0;
        // Each byte is shifted in from the right, so 01 02 yields 0x0102 = 258, and an empty value
        // yields 0.
        foreach (var x in b)
            wert = (wert << 8) | x;
        return wert;
    }

    /// <summary>DECIMAL: in beiden Protokollen als Text.</summary>
    public static decimal Dezimal(MySpalte s, ReadOnlySpan<byte> b)
        => decimal.Parse(b, NumberStyles.Float, CultureInfo.InvariantCulture);

    public static float Float(MySpalte s, bool bin, ReadOnlySpan<byte> b)
    {
        if (!bin)
            return float.Parse(b, NumberStyles.Float, CultureInfo.InvariantCulture);
        // A binary FLOAT is exactly 4 bytes; any other length is rejected instead of being read.
        if (b.Length != 4)
            throw Unlesbar(s, $"{b.Length} Byte als FLOAT");
        return BinaryPrimitives.ReadSingleLittleEndian(b);
    }

    public static double Double(MySpalte s, bool bin, ReadOnlySpan<byte> b)
    {
        if (!bin)
            return double.Parse(b, NumberStyles.Float, CultureInfo.InvariantCulture);
        // A binary DOUBLE must be exactly 8 bytes.
        if (b.Length != 8)
            throw Unlesbar(s, $"{b.Length} Byte als DOUBLE");
        return BinaryPrimitives.ReadDoubleLittleEndian(b);
    }

    /// <summary>
    /// DATE, DATETIME, TIMESTAMP. Binär: Längenbyte (0, 4, 7 oder 11), Jahr (2), Monat, Tag [Stunde, Minute,
    /// Sekunde [Mikrosekunden (4)]]. Text: <c>YYYY-MM-DD[ hh:mm:ss[.ffffff]]</c>.
    /// </summary>
    public static DateTime Zeitpunkt(MySpalte s, bool bin, ReadOnlySpan<byte> b, MyNulldatum nulldatum)
    {
        // Teile validates and splits both formats, so the code below only handles plain numbers.
        var (j, mo, t, h, mi, se, mikro) = Teile(s, bin, b);
        // The zero date cannot be a DateTime: with Kleinstwert it becomes DateTime.MinValue,
        // otherwise reading fails with an InvalidCastException rather than a decode error.
        if (j == 0 && mo == 0 && t == 0)
        {
            return nulldatum == MyNulldatum.Kleinstwert
                ? DateTime.MinValue
                : throw new InvalidCastException(
                    $"Die Spalte {s.Name} enthält das Nulldatum 0000-00-00, das kein DateTime ist (Allow Zero DateTime oder Convert Zero DateTime erlauben es).");
        }
        // Microseconds become ticks at 10 per microsecond, so 500000 adds half a second. A part
        // out of range, such as month 13, makes the DateTime constructor throw.
        return new DateTime(j, mo, t, h, mi, se).AddTicks(mikro * 10L);
    }

    /// <summary>Datum und Zeit als Text, auch das Nulldatum.</summary>
    public static string ZeitpunktText(MySpalte s, bool bin, ReadOnlySpan<byte> b)
    {
        // Text rows are returned as sent, including 0000-00-00.
        if (!bin)
            return Text(b);
        var (j, mo, t, h, mi, se, mikro) = Teile(s, bin, b);
        // Binary parts are rebuilt in the text layout with zero padding. For year 7, month 1, day
        // 5 and microseconds 120 this gives "0007-01-05", then " hh:mm:ss" and ".000120". DATE
        // types stop after the date, and the fraction is added only when it is nonzero.
        var text = string.Create(CultureInfo.InvariantCulture, $"{j:D4}-{mo:D2}-{t:D2}");
        if (s.Typ is MyFeldtyp.Date or MyFeldtyp.NewDate)
            return text;
        text += string.Create(CultureInfo.InvariantCulture, $" {h:D2}:{mi:D2}:{se:D2}");
        return mikro == 0 ? text : text + string.Create(CultureInfo.InvariantCulture, $".{mikro:D6}");
    }

    private static (int J, int Mo, int T, int H, int Mi, int S, int Mikro) Teile(MySpalte s, bool bin, ReadOnlySpan<byte> b)
    {
        if (bin)
        {
            // The first byte gives the length of the rest; an empty field yields -1 so that it
            // fails the check below.
            var n = b.Length > 0 ? b[0] : -1;
            // Length 0 is the zero date, 4 holds only the date, 7 adds hh:mm:ss and 11 adds 4
            // bytes of microseconds; the field must hold exactly n+1 bytes.
            if (n is not (0 or 4 or 7 or 11) || b.Length != n + 1)
                throw Unlesbar(s, $"{b.Length} Byte als Datum");
            // default is all zeros, which Zeitpunkt then treats as the zero date.
            if (n == 0)
                return default;
            // The year is 2 bytes little-endian after the length byte; time parts the length does
            // not cover read as 0.
            return (BinaryPrimitives.ReadUInt16LittleEndian(b[1..]), b[3], b[4],
                n >= 7 ? b[5] : 0, n >= 7 ? b[6] : 0, n >= 7 ? b[7] : 0,
                n == 11 ? (int)BinaryPrimitives.ReadUInt32LittleEndian(b[8..]) : 0);
        }
        // YYYY-MM-DD, then optionally " hh:mm:ss" and ".f" up to six digits.
        if (b.Length < 10 || b[4] != '-' || b[7] != '-' || (b.Length > 10 && (b.Length < 19 || b[10] != ' ' || b[13] != ':' || b[16] != ':')))
            throw Unlesbar(s, $"„{Text(b)}“ als Datum");
        int h = 0, mi = 0, se = 0, mikro = 0;
        // Anything longer than 10 bytes already passed the check for at least 19 bytes with
        // separators at 10, 13 and 16.
        if (b.Length > 10)
        {
            (h, mi, se) = (Ziffern(s, b[11..13]), Ziffern(s, b[14..16]), Ziffern(s, b[17..19]));
            // Whatever follows the seconds must be empty or a fraction.
            mikro = Bruchteil(s, b[19..]);
        }
        return (Ziffern(s, b[..4]), Ziffern(s, b[5..7]), Ziffern(s, b[8..10]), h, mi, se, mikro);
    }

    /// <summary>
    /// TIME. Binär: Längenbyte (0, 8 oder 12), Vorzeichen, Tage (4), Stunde, Minute, Sekunde [Mikrosekunden (4)].
    /// Text: <c>[-]HHH:MM:SS[.ffffff]</c>.
    /// </summary>
    public static TimeSpan Zeit(MySpalte s, bool bin, ReadOnlySpan<byte> b)
    {
        if (bin)
        {
            // A binary TIME has length 0 for zero, 8 for sign, days and hh:mm:ss, and 12 when
            // microseconds are added.
            var n = b.Length > 0 ? b[0] : -1;
            if (n is not (0 or 8 or 12) || b.Length != n + 1)
                throw Unlesbar(s, $"{b.Length} Byte als Zeit");
            if (n == 0)
                return TimeSpan.Zero;
            // The days fill the TimeSpan's day field, so 1 day, 2 h, 0 min and 5 s give
            // 1.02:00:05; a sign byte of 1 negates the span.
            var spanne = new TimeSpan((int)BinaryPrimitives.ReadUInt32LittleEndian(b[2..]), b[6], b[7], b[8])
                + TimeSpan.FromTicks(n == 12 ? BinaryPrimitives.ReadUInt32LittleEndian(b[9..]) * 10L : 0);
            return b[1] == 1 ? -spanne : spanne;
        }
        // A text TIME may exceed 24 hours, for example "-838:59:59", so the hours run up to the
        // first colon rather than a fixed width.
        var negativ = b.Length > 0 && b[0] == '-';
        var rest = negativ ? b[1..] : b;
        var d1 = rest.IndexOf((byte)':');
        // d2 is the second colon's index within rest; with no second colon, IndexOf returns -1 and
        // d2 equals d1, which fails the check below.
        var d2 = d1 < 0 ? -1 : rest[(d1 + 1)..].IndexOf((byte)':') + d1 + 1;
        // This requires at least one hour digit, exactly two minute digits and two second digits.
        if (d1 < 1 || d2 != d1 + 3 || rest.Length < d2 + 3)
            throw Unlesbar(s, $"„{Text(b)}“ als Zeit");
        // Hours above 23 spill into days through the TimeSpan constructor, so 30:00:00 becomes 1
        // day and 6 hours.
        var wert = new TimeSpan(Ziffern(s, rest[..d1]), Ziffern(s, rest[(d1 + 1)..d2]), Ziffern(s, rest[(d2 + 1)..(d2 + 3)]))
            + TimeSpan.FromTicks(Bruchteil(s, rest[(d2 + 3)..]) * 10L);
        return negativ ? -wert : wert;
    }

    /// <summary>Eine Guid aus 36 Zeichen Text (CHAR(36)).</summary>
    public static Guid Guid(MySpalte s, ReadOnlySpan<byte> b)
        => b.Length == 36 && System.Guid.TryParseExact(Encoding.ASCII.GetString(b), "D", out var g)
            ? g
            : throw Unlesbar(s, $"„{Text(b)}“ als Guid");

    /// <summary>VECTOR: float32-Werte, little-endian.</summary>
    public static float[] Vektor(MySpalte s, ReadOnlySpan<byte> b)
    {
        // Each element takes 4 bytes, so 8 bytes give 2 floats and 0 bytes give an empty array.
        if (b.Length % 4 != 0)
            throw Unlesbar(s, $"{b.Length} Byte als VECTOR");
        var werte = new float[b.Length / 4];
        for (var i = 0; i < werte.Length; i++)
            werte[i] = BinaryPrimitives.ReadSingleLittleEndian(b[(i * 4)..]);
        return werte;
    }

    /// <summary>Text in UTF-8.</summary>
    public static string Text(ReadOnlySpan<byte> b) => Encoding.UTF8.GetString(b);

    private static int Ziffern(MySpalte s, ReadOnlySpan<byte> b)
    {
        var wert = 0;
        foreach (var x in b)
        {
            // Only ASCII digits are allowed, with no sign or space; an empty span yields 0.
            if (x is < (byte)'0' or > (byte)'9')
                throw Unlesbar(s, $"„{Text(b)}“ ist keine Zahl");
            wert = wert * 10 + (x - '0');
        }
        return wert;
    }

    // ".ffffff" (1 bis 6 Ziffern) als Mikrosekunden; leer ergibt 0.
    private static int Bruchteil(MySpalte s, ReadOnlySpan<byte> b)
    {
        if (b.IsEmpty)
            return 0;
        // A fraction is a dot followed by 1 to 6 digits, so it is 2 to 7 bytes long.
        if (b[0] != '.' || b.Length is < 2 or > 7)
            throw Unlesbar(s, $"„{Text(b)}“ als Sekundenbruchteil");
        var wert = Ziffern(s, b[1..]);
        // Pads the value to six digits: ".5" is 2 bytes long, so the loop multiplies by 10 five
        // times and gives 500000 microseconds, while ".123456" is used as it stands.
        for (var i = b.Length - 1; i < 6; i++)
            wert *= 10;
        return wert;
    }
}
