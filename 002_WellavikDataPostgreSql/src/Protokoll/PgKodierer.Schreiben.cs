using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>
/// Der schreibende Teil: ein Parameterfeld von Bind, mit Längenkopf, als Text oder in der Binärform der Oid.
/// </summary>
internal static partial class PgKodierer
{
    /// <summary>
    /// Schreibt ein Parameterfeld: die Länge als Int32 (−1 für NULL), dann den Wert, binär, wenn <see cref="Binaer"/>
    /// die Oid so schickt, sonst als Text.
    /// </summary>
    public static void Schreibe(PgSchreiber s, PgParameter p, uint oid)
    {
        object? wert = p.Value;
        if (wert is null or DBNull)
        {
            s.Int32(-1);
            return;
        }

        // The length is patched in after the value, as in Feld.
        int länge = s.LaengeFrei();
        try
        {
            if (Binaer(oid))
            {
                SchreibeBinaer(s, wert, oid);
            }
            else if (oid == 0)
            {
                // Without a type the server reads the text form and infers the type from the
                // statement.
                SchreibeText(s, wert);
            }
            else
            {
                SchreibeTexttyp(s, wert, oid);
            }
        }
        catch (Exception fehler) when (fehler is InvalidCastException or OverflowException)
        {
            throw Kennzeichne(fehler, p);
        }

        s.TrageLaengeNach(länge);
    }

    /// <summary>Die Binärform eines Werts zur Oid, ohne Längenkopf.</summary>
    private static void SchreibeBinaer(PgSchreiber s, object wert, uint oid)
    {
        switch (oid)
        {
            case 16:
                s.Byte(wert is bool b ? (byte)(b ? 1 : 0) : throw Falsch(wert, "boolean"));
                break;
            case 18:
                SchreibeTexttyp(s, wert, oid);
                break;
            case 21:
                s.Int16(checked((short)Ganz(wert, "smallint")));
                break;
            case 23:
                s.Int32(checked((int)Ganz(wert, "integer")));
                break;
            case 20:
                s.Int64(Ganz(wert, "bigint"));
                break;
            case 26:
                s.Int32(unchecked((int)checked((uint)Ganz(wert, "oid"))));
                break;
            case 700:
                s.Int32(BitConverter.SingleToInt32Bits((float)Gleitkomma(wert, "real")));
                break;
            case 701:
                s.Int64(BitConverter.DoubleToInt64Bits(Gleitkomma(wert, "double precision")));
                break;
            case 1700:
                Numerisch(s, wert);
                break;
            case 17:
                s.Bytes(Bytes(wert));
                break;
            case 1082:
                s.Int32(Tage(wert));
                break;
            case 1083:
                s.Int64(Uhrzeit(wert));
                break;
            case 1266:
                if (wert is not DateTimeOffset tz)
                {
                    throw Falsch(wert, "time with time zone");
                }

                // The protocol counts the offset in seconds west of UTC, DateTimeOffset east.
                s.Int64(tz.TimeOfDay.Ticks / 10).Int32(-(int)tz.Offset.TotalSeconds);
                break;
            case 1114:
            case 1184:
                s.Int64(Zeitpunkt(wert, oid == 1184));
                break;
            case 1186:
                if (wert is not TimeSpan spanne)
                {
                    throw Falsch(wert, "interval");
                }

                // Microseconds below one day, the days, and no months: a TimeSpan has none.
                s.Int64((spanne.Ticks % TimeSpan.TicksPerDay) / 10).Int32(spanne.Days).Int32(0);
                break;
            case 2950:
                if (wert is not Guid kennung)
                {
                    throw Falsch(wert, "uuid");
                }

                Span<byte> roh = stackalloc byte[16];
                kennung.TryWriteBytes(roh, bigEndian: true, out _);
                s.Bytes(roh);
                break;
            case 869:
            case 650:
                Netz(s, wert, oid == 650);
                break;
            case 829:
                s.Bytes(wert is PhysicalAddress mac ? mac.GetAddressBytes() : throw Falsch(wert, "macaddr"));
                break;
            default:
                if (PgTypen.Finde(oid) is { Art: PgArt.Array, Element: { } element })
                {
                    Feld(s, wert, element.Oid);
                    break;
                }

                throw Falsch(wert, PgTypen.Finde(oid).Name);
        }
    }

    /// <summary>
    /// numeric binär: Gruppenzahl, Gewicht der ersten Gruppe, Vorzeichen, Nachkommastellen, dann die Ziffern in
    /// 10000er-Gruppen. NaN und ±Infinity eines double oder float gehen als ihr Vorzeichenwort.
    /// </summary>
    private static void Numerisch(PgSchreiber s, object wert)
    {
        if (wert is float or double && Sonderwert(wert) is { } sonder)
        {
            s.Int16(0).Int16(0).Int16(unchecked((short)sonder)).Int16(0);
            return;
        }

        decimal zahl = Dezimal(wert);
        string text = Math.Abs(zahl).ToString(CultureInfo.InvariantCulture);
        int punkt = text.IndexOf('.');
        string ganz = punkt < 0 ? text : text[..punkt];
        string bruch = punkt < 0 ? string.Empty : text[(punkt + 1)..];
        // The integer digits are padded on the left and the fraction on the right to whole groups
        // of four, so 12.5 becomes the groups 0012 and 5000 with weight 0.
        ganz = ganz.PadLeft((ganz.Length + 3) / 4 * 4, '0');
        string ziffern = ganz + bruch.PadRight((bruch.Length + 3) / 4 * 4, '0');
        int gewicht = ganz.Length / 4 - 1;
        int von = 0;
        int bis = ziffern.Length / 4;
        // Leading zero groups only lower the weight, trailing ones are implied.
        while (von < bis && ziffern.AsSpan(von * 4, 4).SequenceEqual("0000"))
        {
            von++;
            gewicht--;
        }

        while (bis > von && ziffern.AsSpan((bis - 1) * 4, 4).SequenceEqual("0000"))
        {
            bis--;
        }

        s.Int16((short)(bis - von)).Int16((short)(von == bis ? 0 : gewicht)).Int16(zahl < 0 ? (short)0x4000 : (short)0).Int16((short)bruch.Length);
        for (int g = von; g < bis; g++)
        {
            s.Int16(short.Parse(ziffern.AsSpan(g * 4, 4), NumberStyles.None, CultureInfo.InvariantCulture));
        }
    }

    /// <summary>inet und cidr binär: Familie (2 = IPv4, 3 = IPv6), Präfixlänge, cidr-Merker, Adresslänge, Adresse.</summary>
    private static void Netz(PgSchreiber s, object wert, bool cidr)
    {
        (IPAddress adresse, int praefix) = wert switch
        {
            IPAddress a => (a, a.AddressFamily == AddressFamily.InterNetwork ? 32 : 128),
            ValueTuple<IPAddress, int> paar => paar,
            IPNetwork netz => (netz.BaseAddress, netz.PrefixLength),
            _ => throw Falsch(wert, cidr ? "cidr" : "inet"),
        };
        byte[] roh = adresse.GetAddressBytes();
        s.Byte(roh.Length == 4 ? (byte)2 : (byte)3).Byte((byte)praefix).Byte(cidr ? (byte)1 : (byte)0).Byte((byte)roh.Length).Bytes(roh);
    }
}
