using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;

namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>
/// Die Senderichtung des Protokolls: .NET-Wert zum Parameterfeld. Zuerst wird die Oid bestimmt, dann entscheidet sie,
/// ob der Wert als Text oder in der Binärform geschrieben wird.
/// </summary>
internal static partial class PgKodierer
{
    private static readonly DateTime Anfang = new(2000, 1, 1);
    /// <summary>
    /// This is the DayNumber of 2000-01-01, the PostgreSQL epoch. date values are counted from it,
    /// so that day itself gives 0 and 1999-12-31 gives -1.
    /// </summary>
    private static readonly int AnfangTag = DateOnly.FromDateTime(Anfang).DayNumber;

    /// <summary>Die Oid zu einem <see cref="PgDbType"/>, mit <see cref="PgDbType.Array"/> die Oid des Arraytyps.</summary>
    public static uint Oid(PgDbType typ)
    {
        if ((typ & PgDbType.Array) != 0)
        {
            // Clearing the top bit strips the Array flag and leaves the element type, so
            // Array|Integer maps to the same case as Integer.
            return (typ & (PgDbType)int.MaxValue) switch
            {
                PgDbType.Boolean => 1000u,
                PgDbType.Bytea => 1001u,
                PgDbType.InternalChar => 1002u,
                PgDbType.Name => 1003u,
                PgDbType.Smallint => 1005u,
                PgDbType.Integer => 1007u,
                PgDbType.Text => 1009u,
                PgDbType.Char => 1014u,
                PgDbType.Varchar => 1015u,
                PgDbType.Bigint => 1016u,
                PgDbType.Real => 1021u,
                PgDbType.Double => 1022u,
                PgDbType.Oid => 1028u,
                PgDbType.Timestamp => 1115u,
                PgDbType.Date => 1182u,
                PgDbType.Time => 1183u,
                PgDbType.TimestampTz => 1185u,
                PgDbType.Interval => 1187u,
                PgDbType.Numeric => 1231u,
                PgDbType.TimeTz => 1270u,
                PgDbType.Uuid => 2951u,
                PgDbType.Json => 199u,
                PgDbType.Jsonb => 3807u,
                PgDbType.Xml => 143u,
                PgDbType.Inet => 1041u,
                PgDbType.Cidr => 651u,
                PgDbType.MacAddr => 1040u,
                _ => throw new ArgumentOutOfRangeException(nameof(typ), $"PgDbType.Array braucht einen bekannten Elementtyp, nicht {typ & (PgDbType)int.MaxValue}."),
            };
        }

        return typ switch
        {
            PgDbType.Unknown => 0u,
            PgDbType.Boolean => 16u,
            PgDbType.Bytea => 17u,
            PgDbType.InternalChar => 18u,
            PgDbType.Name => 19u,
            PgDbType.Bigint => 20u,
            PgDbType.Smallint => 21u,
            PgDbType.Integer => 23u,
            PgDbType.Text => 25u,
            PgDbType.Oid => 26u,
            PgDbType.Json => 114u,
            PgDbType.Xml => 142u,
            PgDbType.Cidr => 650u,
            PgDbType.Real => 700u,
            PgDbType.Double => 701u,
            PgDbType.MacAddr => 829u,
            PgDbType.Inet => 869u,
            PgDbType.Char => 1042u,
            PgDbType.Varchar => 1043u,
            PgDbType.Date => 1082u,
            PgDbType.Time => 1083u,
            PgDbType.Timestamp => 1114u,
            PgDbType.TimestampTz => 1184u,
            PgDbType.Interval => 1186u,
            PgDbType.TimeTz => 1266u,
            PgDbType.Numeric => 1700u,
            PgDbType.Uuid => 2950u,
            PgDbType.Jsonb => 3802u,
            _ => throw new ArgumentOutOfRangeException(nameof(typ), $"Unbekannter PgDbType {(int)typ}."),
        };
    }

    /// <summary>Die Oid, die ein Parameter mitbringt: die gesetzte, sonst aus dem Wert abgeleitet.</summary>
    public static uint OidVon(PgParameter p) => p.TypGesetzt ? Oid(p.PgDbType) : Abgeleitet(p.Value);

    /// <summary>
    /// Welche Oid ein Wert mit sich bringt, wenn kein Typ gesetzt ist: bool, die Ganzzahlen, float, double, decimal,
    /// DateTime nach Kind, DateTimeOffset, DateOnly, TimeOnly, TimeSpan, Guid, Bytefolgen, Netzadressen, PhysicalAddress
    /// und die Arrays der einfachen Typen, auch mit Nullable-Elementen. Alles andere, auch NULL, ergibt 0.
    /// </summary>
    internal static uint Abgeleitet(object? wert) => wert switch
    {
        bool => 16u, // bool
        short or byte or sbyte => 21u, // int2
        int => 23u, // int4
        long => 20u, // int8
        float => 700u, // float4
        double => 701u, // float8
        decimal => 1700u, // numeric
        DateTime d => d.Kind == DateTimeKind.Utc ? 1184u : 1114u, // timestamptz, timestamp
        DateTimeOffset => 1184u, // timestamptz
        DateOnly => 1082u, // date
        TimeOnly => 1083u, // time
        TimeSpan => 1186u, // interval
        Guid => 2950u, // uuid
        byte[] or ReadOnlyMemory<byte> or Memory<byte> or ArraySegment<byte> => 17u, // bytea
        IPAddress or ValueTuple<IPAddress, int> => 869u, // inet
        IPNetwork => 650u, // cidr
        PhysicalAddress => 829u, // macaddr
        bool[] or bool?[] => 1000u, // bool[]
        short[] or short?[] => 1005u, // int2[]
        int[] or int?[] => 1007u, // int4[]
        long[] or long?[] => 1016u, // int8[]
        float[] or float?[] => 1021u, // float4[]
        double[] or double?[] => 1022u, // float8[]
        decimal[] or decimal?[] => 1231u, // numeric[]
        Guid[] or Guid?[] => 2951u, // uuid[]
        byte[][] => 1001u, // bytea[]
        _ => 0u,
    };

    /// <summary>
    /// Ob ein Wert der Oid binär gesendet wird. Unbekannt, text, bpchar, varchar, jsonb, name, json und xml gehen als Text.
    /// </summary>
    public static bool Binaer(uint oid) => oid is not (0 or 25 or 1042 or 1043 or 3802 or 19 or 114 or 142);

    /// <summary>
    /// Der Parameter so, wie er gesendet würde: die Oid, das Binärflag und der Inhalt ohne den Längenkopf.
    /// NULL kommt als null zurück.
    /// </summary>
    public static byte[]? Probe(PgParameter p, out uint oid, out bool binaer)
    {
        oid = OidVon(p);
        binaer = Binaer(oid);
        using var schreiber = new PgSchreiber();
        Schreibe(schreiber, p, oid);
        ReadOnlySpan<byte> feld = schreiber.Inhalt.Span;
        // The field starts with a four-byte big-endian length, and a negative length marks NULL.
        // The returned bytes skip that header, so a three-byte bytea comes back as three bytes.
        return BinaryPrimitives.ReadInt32BigEndian(feld) < 0 ? null : feld[4..].ToArray();
    }

    /// <summary>
    /// Die Meldung eines Sendefehlers um den Parameternamen ergänzen: ein OverflowException bleibt ein solcher,
    /// alles andere wird zum InvalidCastException.
    /// </summary>
    private static Exception Kennzeichne(Exception fehler, PgParameter p)
    {
        string name = p.ParameterName.Length > 0 ? "„" + p.ParameterName + "“" : "ohne Namen";
        string meldung = "Parameter " + name + ": " + fehler.Message;
        // The exception type is kept apart so that callers can tell a value that is out of range
        // from one of the wrong type.
        return fehler is OverflowException ? new OverflowException(meldung, fehler) : new InvalidCastException(meldung, fehler);
    }

    private static InvalidCastException Falsch(object wert, string typ)
    {
        return new InvalidCastException($"Ein Wert vom Typ {wert.GetType().Name} lässt sich nicht als {typ} senden.");
    }

    /// <summary>
    /// Werte der Texttypen als UTF-8: string, char, char[] und ReadOnlyMemory&lt;char&gt;; alles andere wird abgewiesen.
    /// </summary>
    private static void SchreibeTexttyp(PgSchreiber s, object wert, uint oid)
    {
        switch (wert)
        {
            case string text:
                s.Utf8(text.AsSpan());
                break;
            case char c:
                s.Utf8(new ReadOnlySpan<char>(in c));
                break;
            case char[] zeichen:
                s.Utf8(zeichen);
                break;
            case ReadOnlyMemory<char> speicher:
                s.Utf8(speicher.Span);
                break;
            default:
                throw Falsch(wert, PgTypen.Finde(oid).Name);
        }
    }

    /// <summary>
    /// Jeder Ganzzahltyp als long; ein ulong, der nicht in long passt, löst einen OverflowException aus,
    /// andere Typen werden abgewiesen.
    /// </summary>
    private static long Ganz(object wert, string typ) => wert switch
    {
        int v => v,
        long v => v,
        short v => v,
        byte v => v,
        sbyte v => v,
        ushort v => v,
        uint v => v,
        ulong v => checked((long)v),
        _ => throw Falsch(wert, typ),
    };

    /// <summary>
    /// double, float und decimal als double, die Ganzzahltypen über <see cref="Ganz"/>.
    /// </summary>
    private static double Gleitkomma(object wert, string typ) => wert switch
    {
        double v => v,
        float v => v,
        decimal v => (double)v,
        _ => Ganz(wert, typ),
    };

    /// <summary>
    /// Das Vorzeichenwort von numeric für NaN, +Infinity und -Infinity; für endliche Werte null.
    /// </summary>
    private static ushort? Sonderwert(object wert)
    {
        // This may only be reached with a float or a double. Any other boxed type would fail on
        // the unboxing cast.
        double d = wert is float f ? f : (double)wert;
        // These are the sign words numeric uses for NaN (0xC000), +Infinity (0xD000) and -Infinity
        // (0xF000). decimal has no such values, so these cases must be handled before Dezimal.
        return double.IsNaN(d) ? 0xC000 : double.IsPositiveInfinity(d) ? 0xD000 : double.IsNegativeInfinity(d) ? 0xF000 : null;
    }

    /// <summary>
    /// Der Wert für numeric: decimal unverändert, double und float umgewandelt, Ganzzahltypen über <see cref="Ganz"/>.
    /// </summary>
    private static decimal Dezimal(object wert) => wert switch
    {
        decimal d => d,
        double v => (decimal)v,
        float v => (decimal)v,
        _ => (decimal)Ganz(wert, "numeric"),
    };

    /// <summary>
    /// Der Inhalt eines bytea-Werts aus byte[], ReadOnlyMemory&lt;byte&gt;, Memory&lt;byte&gt; oder ArraySegment&lt;byte&gt;.
    /// </summary>
    private static ReadOnlySpan<byte> Bytes(object wert) => wert switch
    {
        byte[] d => d,
        ReadOnlyMemory<byte> d => d.Span,
        Memory<byte> d => d.Span,
        ArraySegment<byte> d => d.AsSpan(),
        _ => throw Falsch(wert, "bytea"),
    };

    /// <summary>
    /// date als Tageszahl seit dem 1. Januar 2000; der größte und der kleinste Wert gehen als infinity und -infinity.
    /// </summary>
    private static int Tage(object wert)
    {
        return wert switch
        {
            DateTime d => d == DateTime.MaxValue ? int.MaxValue : d == DateTime.MinValue ? int.MinValue : DateOnly.FromDateTime(d).DayNumber - AnfangTag,
            DateOnly d => d == DateOnly.MaxValue ? int.MaxValue : d == DateOnly.MinValue ? int.MinValue : d.DayNumber - AnfangTag,
            _ => throw Falsch(wert, "date"),
        };
    }

    /// <summary>
    /// time als Mikrosekunden seit Mitternacht; eine TimeSpan muss zwischen 00:00 und 24:00 liegen.
    /// </summary>
    private static long Uhrzeit(object wert)
    {
        switch (wert)
        {
            case TimeSpan spanne:
                // The upper bound is inclusive, so exactly 24:00 is accepted. Negative spans and
                // spans longer than a day are rejected.
                if (spanne >= TimeSpan.Zero && spanne <= TimeSpan.FromDays(1))
                {
                    return spanne.Ticks / 10;
                }

                throw new InvalidCastException($"time liegt zwischen 00:00 und 24:00, nicht {spanne}.");
            case TimeOnly zeit:
                return zeit.Ticks / 10;
            default:
                throw Falsch(wert, "time");
        }
    }

    /// <summary>
    /// timestamp und timestamptz als Mikrosekunden seit dem 1. Januar 2000. timestamptz nimmt DateTime mit Kind=Utc
    /// und DateTimeOffset, timestamp nur DateTime ohne Kind=Utc; der größte und der kleinste DateTime gehen als
    /// infinity und -infinity.
    /// </summary>
    private static long Zeitpunkt(object wert, bool mitZone)
    {
        DateTime moment;
        switch (wert)
        {
            case DateTime d:
                if (d == DateTime.MaxValue)
                {
                    return long.MaxValue;
                }

                if (d == DateTime.MinValue)
                {
                    return long.MinValue;
                }

                if (mitZone && d.Kind != DateTimeKind.Utc)
                {
                    // Only Kind=Utc may go as timestamptz. Local and Unspecified DateTime values
                    // are rejected rather than shifted silently.
                    throw new InvalidCastException($"timestamp with time zone nimmt nur DateTime mit Kind=Utc (wie Npgsql), nicht Kind={d.Kind}; sonst PgDbType.Timestamp.");
                }

                if (!mitZone && d.Kind == DateTimeKind.Utc)
                {
                    throw new InvalidCastException("timestamp without time zone nimmt kein DateTime mit Kind=Utc (wie Npgsql); dafür PgDbType.TimestampTz.");
                }

                moment = d;
                break;
            // A DateTimeOffset is only accepted for the zoned type, and it is normalised to UTC
            // first so that its offset does not move the instant.
            case DateTimeOffset d when mitZone:
                moment = d.UtcDateTime;
                break;
            default:
                throw Falsch(wert, mitZone ? "timestamp with time zone" : "timestamp without time zone");
        }

        // Ticks are 100 ns, so dividing by 10 gives microseconds since 2000-01-01. One second
        // after the epoch gives 1 000 000, and integer division drops any remaining tick.
        return (moment.Ticks - Anfang.Ticks) / 10;
    }

    private static void Feld(PgSchreiber s, object wert, uint element)
    {
        // A string and a byte[] both implement IList or are scalar payloads, and must not be taken
        // apart into elements. Anything that is not an IList cannot be sent as an array at all.
        if (wert is string or byte[] || wert is not System.Collections.IList liste)
        {
            throw Falsch(wert, PgTypen.Finde(element).Name + "[]");
        }

        if (liste is System.Array array && array.Rank > 1)
        {
            throw new InvalidCastException("Nur eindimensionale Arrays lassen sich senden.");
        }

        if (liste.Count == 0)
        {
            // An empty array goes out with zero dimensions, no NULL flag and only the element oid.
            // No length or lower bound follows.
            s.Int32(0).Int32(0).Int32((int)element);
            return;
        }

        // Ob ein Element NULL ist; Arrays von Werttypen können keines enthalten.
        bool nulllücke = false;
        if (liste is not (int[] or long[] or short[] or double[] or float[] or bool[]))
        {
            foreach (object? eintrag in liste)
            {
                nulllücke |= eintrag is null or DBNull;
            }
        }

        // Eine Dimension, NULL-Flag, Elementtyp, Länge und Untergrenze 1.
        s.Int32(1).Int32(nulllücke ? 1 : 0).Int32((int)element).Int32(liste.Count).Int32(1);
        switch (liste)
        {
            // These fast paths only apply when the element oid matches the CLR type. An int[] sent
            // as int8[], for example, falls through to the general loop, which writes each element
            // through its own length slot.
            case int[] ganz when element == 23:
                foreach (int v in ganz)
                {
                    s.Int32(4).Int32(v);
                }

                break;
            case long[] ganz when element == 20:
                foreach (long v in ganz)
                {
                    s.Int32(8).Int64(v);
                }

                break;
            case double[] zahl when element == 701:
                foreach (double v in zahl)
                {
                    s.Int32(8).Int64(BitConverter.DoubleToInt64Bits(v));
                }

                break;
            default:
                bool binaer = Binaer(element);
                foreach (object? eintrag in liste)
                {
                    if (eintrag is null or DBNull)
                    {
                        s.Int32(-1);
                        continue;
                    }

                    // A placeholder length is reserved before the element and patched afterwards
                    // by TrageLaengeNach, so the element writers never need to know their size in
                    // advance.
                    int länge = s.LaengeFrei();
                    if (!binaer)
                    {
                        // jsonb-Elemente beginnen mit dem Versionsbyte 1.
                        if (element == 3802)
                        {
                            // A binary jsonb value starts with a version byte, 1, before the JSON
                            // text.
                            s.Byte(1);
                        }

                        SchreibeTexttyp(s, eintrag, element);
                    }
                    else
                    {
                        SchreibeBinaer(s, eintrag, element);
                    }

                    s.TrageLaengeNach(länge);
                }

                break;
        }
    }

    private static void SchreibeText(PgSchreiber s, object wert)
    {
        Span<char> ziffern = stackalloc char[64];
        int länge = 0;
        switch (wert)
        {
            case string text:
                s.Utf8(text.AsSpan());
                return;
            case bool b:
                s.Utf8(b ? "true" : "false");
                return;
            // Each case only matches if TryFormat succeeds. 64 characters hold any int, long,
            // round-trip double or decimal text. A failed format falls through to the default
            // case, which uses Textform.
            case int ganz when ganz.TryFormat(ziffern, out länge, default, CultureInfo.InvariantCulture):
            case long lang when lang.TryFormat(ziffern, out länge, default, CultureInfo.InvariantCulture):
            // "R" keeps enough digits for the server to read back the same double.
            case double zahl when zahl.TryFormat(ziffern, out länge, "R", CultureInfo.InvariantCulture):
            case decimal dezimal when dezimal.TryFormat(ziffern, out länge, default, CultureInfo.InvariantCulture):
                s.Utf8(ziffern[..länge]);
                break;
            default:
                s.Utf8(Textform(wert).AsSpan());
                break;
        }
    }

    /// <summary>Die Textform eines Werts in der invarianten Kultur, wie PostgreSQL sie im Textmodus liest.</summary>
    internal static string Textform(object? wert)
    {
        CultureInfo c = CultureInfo.InvariantCulture;
        switch (wert)
        {
            case string text:
                return text;
            case char zeichen:
                return zeichen.ToString();
            case char[] zeichen:
                return new string(zeichen);
            case bool b:
                return b ? "true" : "false";
            case byte or sbyte or short or ushort or int or uint or long or ulong or decimal:
                return ((IFormattable)wert).ToString(null, c);
            case float f:
                return f.ToString("R", c);
            case double zahl:
                return zahl.ToString("R", c);
            case DateTime moment:
                // A UTC value gets "+00" so the server reads it as an instant. Other kinds go
                // without an offset.
                return moment == DateTime.MaxValue ? "infinity" : moment == DateTime.MinValue ? "-infinity" : moment.ToString("yyyy'-'MM'-'dd HH':'mm':'ss", c) + Bruchteil(moment.Ticks % 10000000) + (moment.Kind == DateTimeKind.Utc ? "+00" : string.Empty);
            case DateOnly datum:
                return datum == DateOnly.MaxValue ? "infinity" : datum == DateOnly.MinValue ? "-infinity" : datum.ToString("yyyy'-'MM'-'dd", c);
            case TimeOnly zeit:
                return zeit.ToString("HH':'mm':'ss", c) + Bruchteil(zeit.Ticks % 10000000);
            case TimeSpan spanne:
                return Spanne(spanne);
            case DateTimeOffset tz:
                return tz.ToString("yyyy'-'MM'-'dd HH':'mm':'ss", c) + Bruchteil(tz.Ticks % 10000000) + tz.ToString("zzz", c);
            case Guid kennung:
                return kennung.ToString("D");
            case byte[] or ReadOnlyMemory<byte> or Memory<byte> or ArraySegment<byte>:
                // This is the hex form of bytea text input, with a leading \x and lower-case
                // digits.
                return "\\x" + Convert.ToHexStringLower(Bytes(wert!));
            case IPAddress adresse:
                return adresse.ToString();
            case IPNetwork netz:
                return netz.ToString();
            case ValueTuple<IPAddress, int> paar:
                return string.Create(c, $"{paar.Item1}/{paar.Item2}");
            case PhysicalAddress mac:
                // Hexpaare in Kleinbuchstaben, durch Doppelpunkte getrennt.
                var folge = new System.Text.StringBuilder();
                foreach (byte o in mac.GetAddressBytes())
                {
                    _ = folge.Append(folge.Length > 0 ? ":" : string.Empty).Append(o.ToString("x2", c));
                }

                return folge.ToString();
            case System.Collections.IList liste:
                return Arraytext(liste);
            default:
                throw new InvalidCastException("Einen Wert vom Typ " + wert!.GetType().Name + " kann der Treiber ohne Typ nicht senden; PgDbType setzen oder einen unterstützten Typ verwenden.");
        }
    }

    /// <summary>
    /// Der Arraytext eines eindimensionalen Arrays: jedes Element in Anführungszeichen mit maskierten
    /// Anführungszeichen und Backslashes, NULL ohne.
    /// </summary>
    private static string Arraytext(System.Collections.IList liste)
    {
        if (liste is System.Array array && array.Rank > 1)
        {
            throw new InvalidCastException("Nur eindimensionale Arrays lassen sich senden.");
        }

        var text = new System.Text.StringBuilder("{");
        for (int i = 0; i < liste.Count; i++)
        {
            if (i > 0)
            {
                _ = text.Append(',');
            }

            object? element = liste[i];
            // NULL is written without quotes. A quoted "NULL" would be read as the four-letter
            // string instead.
            if (element is null or DBNull)
            {
                _ = text.Append("NULL");
                continue;
            }

            _ = text.Append('"');
            string voll = Textform(element);
            for (int j = 0; j < voll.Length; j++)
            {
                char z = voll[j];
                // Every element is quoted, so only quotes and backslashes need a backslash before
                // them. Commas and braces inside the quotes stay literal.
                if (z == '"' || z == '\\')
                {
                    _ = text.Append('\\');
                }

                _ = text.Append(z);
            }

            _ = text.Append('"');
        }

        return text.Append('}').ToString();
    }

    /// <summary>
    /// Die Textform eines interval: die Tage nur, wenn es welche gibt, dann die Uhrzeit mit Vorzeichen und Bruchteil.
    /// </summary>
    private static string Spanne(TimeSpan t)
    {
        CultureInfo c = CultureInfo.InvariantCulture;
        int tage = t.Days;
        // Days are taken off first, so the remaining clock part is under one day and keeps the
        // sign of the whole span.
        TimeSpan uhr = t - TimeSpan.FromDays(tage);
        string vorzeichen = uhr < TimeSpan.Zero ? "-" : string.Empty;
        uhr = uhr.Duration();
        string rest = string.Create(c, $"{vorzeichen}{uhr.Hours:00}:{uhr.Minutes:00}:{uhr.Seconds:00}") + Bruchteil(uhr.Ticks % 10000000);
        // For example, -1.02:30:00 gives "-1 days -02:30:00". The day part carries its own sign,
        // and the time part carries its sign separately.
        return tage == 0 ? rest : string.Create(c, $"{tage} days {rest}");
    }

    private static string Bruchteil(long ticks)
    {
        long reststück = ticks / 10;
        // There are six microsecond digits with trailing zeros removed. For example, 1 234 500
        // ticks gives 123450 µs, which is written as ".12345"; anything below one microsecond is
        // dropped.
        return reststück == 0 ? string.Empty : "." + reststück.ToString("000000", CultureInfo.InvariantCulture).TrimEnd('0');
    }
}
