using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Wellavik.TdsStandIn;

/// <summary>
/// Der TDS-Typ einer Ergebnisspalte, wie ihn der Treiber liest (TdsTypen.LiesTypinfo): INTN, BITN, FLTN,
/// DECIMALN, GUID, DATE, TIME, DATETIME2, DATETIMEOFFSET, NVARCHAR, BIGVARCHR, BIGVARBINARY.
/// <see cref="Laenge"/> ist bei den Festen die Bytebreite, bei den Zeichen- und Binärtypen die Höchstlänge in Byte,
/// -1 für (max), das als PLP geht.
/// </summary>
internal sealed record Spaltentyp(byte Code, int Laenge = 0, byte Genauigkeit = 0, byte Skalierung = 0)
{
    /// <summary>Latin1_General_CI_AS: Sprache 0x0409, Sortierkennung 52 (Codepage 1252).</summary>
    public static readonly byte[] Sortierung = [0x09, 0x04, 0xD0, 0x00, 0x34];

    public static Encoding Westlich => Encoding.GetEncoding(1252);

    public static Spaltentyp Ganz(int breite) => new(0x26, breite);
    public static readonly Spaltentyp Bit = new(0x68, 1);
    public static Spaltentyp Gleitkomma(int breite) => new(0x6D, breite);
    public static readonly Spaltentyp Text = new(0xE7, 8000);
    public static readonly Spaltentyp LangerText = new(0xE7, -1);

    private bool Plp => Laenge < 0;

    private static int Zahlbytes(int genauigkeit) => genauigkeit <= 9 ? 4 : genauigkeit <= 19 ? 8 : genauigkeit <= 28 ? 12 : 16;

    /// <summary>Der Typ zur deklarierten Spalte der SQLite-Tabelle (T-SQL-Namen); <c>null</c>, wo keiner passt.</summary>
    public static Spaltentyp? AusDeklaration(string? deklaration)
    {
        if (string.IsNullOrWhiteSpace(deklaration)) return null;
        var treffer = Regex.Match(deklaration.Trim().ToLowerInvariant(), @"^([a-z_ ]+?)\s*(?:\(\s*(\w+)\s*(?:,\s*(\d+)\s*)?\))?$");
        if (!treffer.Success) return null;
        var arg = treffer.Groups[2].Value;
        int? zahl = arg == "max" ? -1 : int.TryParse(arg, out var n) ? n : null;
        byte zweite = byte.TryParse(treffer.Groups[3].Value, out var z) ? z : (byte)0;
        return treffer.Groups[1].Value switch
        {
            "bit" or "bool" or "boolean" => Bit,
            "tinyint" => Ganz(1),
            "smallint" => Ganz(2),
            "int" or "integer" or "mediumint" => Ganz(4),
            "bigint" => Ganz(8),
            "real" => Gleitkomma(4),
            "float" or "double" or "double precision" => Gleitkomma(8),
            "decimal" or "numeric" or "dec" => new(treffer.Groups[1].Value == "numeric" ? (byte)0x6C : (byte)0x6A, 0,
                (byte)Math.Clamp(zahl ?? 18, 1, 38), zweite),
            "money" => new(0x6A, 0, 19, 4),
            "smallmoney" => new(0x6A, 0, 10, 4),
            "uniqueidentifier" => new(0x24, 16),
            "date" => new(0x28),
            "time" => new(0x29, 0, 0, Skala(zahl)),
            "datetime2" or "datetime" or "smalldatetime" or "timestamp" => new(0x2A, 0, 0, Skala(zahl)),
            "datetimeoffset" => new(0x2B, 0, 0, Skala(zahl)),
            "nvarchar" or "nchar" or "national varchar" or "national char" => zahl is > 0 and <= 4000 ? new(0xE7, zahl.Value * 2) : zahl == -1 ? LangerText : Text,
            "varchar" or "char" => zahl is > 0 and <= 8000 ? new(0xA7, zahl.Value) : zahl == -1 ? new(0xA7, -1) : new(0xA7, 8000),
            "text" or "ntext" or "clob" => LangerText,
            "varbinary" or "binary" => zahl is > 0 and <= 8000 ? new(0xA5, zahl.Value) : zahl == -1 ? new(0xA5, -1) : new(0xA5, 8000),
            "blob" or "image" => new(0xA5, -1),
            _ => null,
        };
    }

    private static byte Skala(int? zahl) => zahl is >= 0 and <= 7 ? (byte)zahl.Value : (byte)7;

    /// <summary>Der Typ einer Spalte ohne Deklaration, aus ihren ersten Werten (SQLite: long, double, string, byte[]).</summary>
    public static Spaltentyp AusWerten(IEnumerable<object?> werte)
    {
        bool ganz = false, gross = false, komma = false, text = false, binaer = false, lang = false;
        foreach (var wert in werte)
        {
            switch (wert)
            {
                case long l: ganz = true; gross |= l is < int.MinValue or > int.MaxValue; break;
                case double: komma = true; break;
                case string s: text = true; lang |= s.Length > 4000; break;
                case byte[] b: binaer = true; lang |= b.Length > 8000; break;
            }
        }
        if (text || binaer && (ganz || komma)) return lang ? LangerText : Text;
        if (binaer) return new(0xA5, lang ? -1 : 8000);
        if (komma) return Gleitkomma(8);
        if (ganz) return Ganz(gross ? 8 : 4);
        return Text;
    }

    public void SchreibeTypinfo(Puffer p)
    {
        p.Byte(Code);
        switch (Code)
        {
            case 0x26 or 0x68 or 0x6D or 0x24:
                p.Byte((byte)Laenge);
                break;
            case 0x6A or 0x6C:
                p.Byte((byte)(Zahlbytes(Genauigkeit) + 1));
                p.Byte(Genauigkeit);
                p.Byte(Skalierung);
                break;
            case 0x29 or 0x2A or 0x2B:
                p.Byte(Skalierung);
                break;
            case 0xE7 or 0xA7:
                p.U16(Plp ? 0xFFFF : Laenge);
                p.Bytes(Sortierung);
                break;
            case 0xA5:
                p.U16(Plp ? 0xFFFF : Laenge);
                break;
        }
    }

    /// <summary>Wandelt einen SQLite-Wert in den Wert dieses Typs; wirft <see cref="Umwandlungsfehler"/>, wo das nicht geht.</summary>
    public object? Wandle(object? wert)
    {
        if (wert is null) return null;
        try
        {
            return Code switch
            {
                0x26 => Ganzzahl(wert),
                0x68 => wert is string s ? s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1" : Convert.ToDouble(wert, CultureInfo.InvariantCulture) != 0,
                0x6D => Convert.ToDouble(wert, CultureInfo.InvariantCulture),
                0x6A or 0x6C => wert is string t ? decimal.Parse(t, NumberStyles.Float, CultureInfo.InvariantCulture) : Convert.ToDecimal(wert, CultureInfo.InvariantCulture),
                0x24 => wert is byte[] { Length: 16 } g ? new Guid(g) : Guid.Parse(Convert.ToString(wert, CultureInfo.InvariantCulture)!),
                0x28 or 0x2A => DateTime.Parse(Zeichen(wert), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces),
                0x29 => TimeSpan.Parse(Zeichen(wert), CultureInfo.InvariantCulture),
                0x2B => DateTimeOffset.Parse(Zeichen(wert), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal),
                0xE7 or 0xA7 => wert is byte[] b ? Encoding.UTF8.GetString(b) : Zeichen(wert),
                _ => wert is byte[] ? wert : Encoding.UTF8.GetBytes(Zeichen(wert)),
            };
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            throw new Umwandlungsfehler($"Der Wert „{Zeichen(wert)}“ lässt sich nicht in den Spaltentyp 0x{Code:X2} wandeln.");
        }
    }

    private long Ganzzahl(object wert)
    {
        var zahl = wert is string s ? long.Parse(s, CultureInfo.InvariantCulture) : Convert.ToInt64(wert, CultureInfo.InvariantCulture);
        var passt = Laenge switch { 1 => zahl is >= 0 and <= 255, 2 => zahl is >= short.MinValue and <= short.MaxValue, 4 => zahl is >= int.MinValue and <= int.MaxValue, _ => true };
        return passt ? zahl : throw new OverflowException();
    }

    private static string Zeichen(object wert) => wert switch
    {
        string s => s,
        byte[] b => Convert.ToHexString(b),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => wert.ToString() ?? string.Empty,
    };

    /// <summary>Schreibt einen nach <see cref="Wandle"/> gewandelten Wert (oder NULL) im Format des Typs.</summary>
    public void SchreibeWert(Puffer p, object? wert)
    {
        if (wert is null)
        {
            if (Plp) p.U64(ulong.MaxValue);
            else if (Code is 0xE7 or 0xA7 or 0xA5) p.U16(0xFFFF);
            else p.Byte(0);
            return;
        }
        switch (Code)
        {
            case 0x26:
                p.Byte((byte)Laenge);
                var zahl = (long)wert;
                var ziel = p.Platz(Laenge);
                for (var i = 0; i < Laenge; i++, zahl >>= 8) ziel[i] = (byte)zahl;
                break;
            case 0x68:
                p.Byte(1);
                p.Byte((bool)wert ? (byte)1 : (byte)0);
                break;
            case 0x6D:
                p.Byte((byte)Laenge);
                if (Laenge == 4) BinaryPrimitives.WriteSingleLittleEndian(p.Platz(4), (float)(double)wert);
                else BinaryPrimitives.WriteDoubleLittleEndian(p.Platz(8), (double)wert);
                break;
            case 0x6A or 0x6C:
                SchreibeDezimal(p, (decimal)wert);
                break;
            case 0x24:
                p.Byte(16);
                ((Guid)wert).TryWriteBytes(p.Platz(16));
                break;
            case 0x28:
                p.Byte(3);
                Tage(p, (DateTime)wert);
                break;
            case 0x29:
                p.Byte((byte)Zeitbytes);
                Zeit(p, ((TimeSpan)wert).Ticks);
                break;
            case 0x2A:
                var zeitpunkt = (DateTime)wert;
                p.Byte((byte)(Zeitbytes + 3));
                Zeit(p, zeitpunkt.TimeOfDay.Ticks);
                Tage(p, zeitpunkt);
                break;
            case 0x2B:
                var mitVersatz = (DateTimeOffset)wert;
                p.Byte((byte)(Zeitbytes + 5));
                Zeit(p, mitVersatz.UtcDateTime.TimeOfDay.Ticks);
                Tage(p, mitVersatz.UtcDateTime);
                BinaryPrimitives.WriteInt16LittleEndian(p.Platz(2), (short)mitVersatz.Offset.TotalMinutes);
                break;
            case 0xE7 or 0xA7:
                var bytes = Code == 0xE7 ? Encoding.Unicode.GetBytes((string)wert) : Westlich.GetBytes((string)wert);
                SchreibeLaengeUndBytes(p, bytes);
                break;
            default:
                SchreibeLaengeUndBytes(p, (byte[])wert);
                break;
        }
    }

    private void SchreibeLaengeUndBytes(Puffer p, byte[] bytes)
    {
        if (Plp)
        {
            p.U64((ulong)bytes.Length);
            if (bytes.Length > 0) { p.I32(bytes.Length); p.Bytes(bytes); }
            p.I32(0);
            return;
        }
        if (bytes.Length >= 0xFFFF) throw new Umwandlungsfehler($"Ein Wert von {bytes.Length} Byte passt nicht in eine Spalte ohne (max).");
        p.U16(bytes.Length);
        p.Bytes(bytes);
    }

    private int Zeitbytes => Skalierung <= 2 ? 3 : Skalierung <= 4 ? 4 : 5;

    private void Zeit(Puffer p, long ticks)
    {
        var einheiten = ticks / (long)Math.Pow(10, 7 - Skalierung);
        var ziel = p.Platz(Zeitbytes);
        for (var i = 0; i < ziel.Length; i++, einheiten >>= 8) ziel[i] = (byte)einheiten;
    }

    private static void Tage(Puffer p, DateTime zeitpunkt)
    {
        var tage = zeitpunkt.Ticks / TimeSpan.TicksPerDay;
        var ziel = p.Platz(3);
        ziel[0] = (byte)tage;
        ziel[1] = (byte)(tage >> 8);
        ziel[2] = (byte)(tage >> 16);
    }

    /// <summary>DECIMALN: Länge, Vorzeichen (1 positiv), Betrag in 10^-Skalierung little-endian.</summary>
    private void SchreibeDezimal(Puffer p, decimal wert)
    {
        wert = decimal.Round(wert, Math.Min((int)Skalierung, 28), MidpointRounding.AwayFromZero);
        var teile = decimal.GetBits(wert);
        var betrag = ((UInt128)(uint)teile[2] << 64) | ((UInt128)(uint)teile[1] << 32) | (uint)teile[0];
        for (var e = (teile[3] >> 16) & 0xFF; e < Skalierung; e++) betrag *= 10;
        UInt128 grenze = 1;
        for (var i = 0; i < Genauigkeit; i++) grenze *= 10;
        if (betrag >= grenze) throw new Umwandlungsfehler($"Der Wert {wert} passt nicht in decimal({Genauigkeit},{Skalierung}).");
        var bytes = Zahlbytes(Genauigkeit);
        p.Byte((byte)(bytes + 1));
        p.Byte(wert < 0 ? (byte)0 : (byte)1);
        var ziel = p.Platz(bytes);
        for (var i = 0; i < bytes; i++, betrag >>= 8) ziel[i] = (byte)betrag;
    }
}

/// <summary>Ein Wert, der nicht in den Typ seiner Spalte passt.</summary>
internal sealed class Umwandlungsfehler(string text) : Exception(text);

/// <summary>
/// Liest die Typbeschreibung (TYPE_INFO) und den Wert eines Parameters oder einer Massenkopie-Spalte, wie der
/// Treiber sie schreibt (TdsWerteSchreiber.Typinfo/Wert), und gibt den Wert als CLR-Wert für SQLite.
/// </summary>
internal static class Leitungswerte
{
    /// <summary>Typcode, Länge, Genauigkeit, Skalierung einer Typbeschreibung.</summary>
    internal readonly record struct Wiretyp(byte Code, int Laenge, byte Genauigkeit, byte Skalierung);

    public static Wiretyp LiesTyp(Leser l)
    {
        var code = l.Byte();
        switch (code)
        {
            case 0x30 or 0x32 or 0x34 or 0x38 or 0x7F or 0x3B or 0x3E or 0x3C or 0x7A or 0x3D or 0x3A or 0x28:
                return new(code, 0, 0, 0);
            case 0x26 or 0x68 or 0x6D or 0x6E or 0x6F or 0x24:
                return new(code, l.Byte(), 0, 0);
            case 0x6A or 0x6C:
                var laenge = l.Byte();
                var genauigkeit = l.Byte();
                return new(code, laenge, genauigkeit, l.Byte());
            case 0x29 or 0x2A or 0x2B:
                return new(code, 0, 0, l.Byte());
            case 0xA7 or 0xAF or 0xE7 or 0xEF:
                var hoechst = l.U16();
                l.Bytes(5);
                return new(code, hoechst, 0, 0);
            case 0xA5 or 0xAD:
                return new(code, l.U16(), 0, 0);
            case 0x23 or 0x63:
                var groesse = l.I32();
                l.Bytes(5);
                return new(code, groesse, 0, 0);
            case 0x22 or 0x62:
                return new(code, l.I32(), 0, 0);
            case 0xF1:
                if (l.Byte() != 0) { l.Bytes(l.Byte() * 2); l.Bytes(l.Byte() * 2); l.Bytes(l.U16() * 2); }
                return new(code, 0xFFFF, 0, 0);
            default:
                throw new NotSupportedException($"Der TDS-Ersatz kennt den Parametertyp 0x{code:X2} nicht.");
        }
    }

    public static object? LiesWert(Leser l, Wiretyp t)
    {
        switch (t.Code)
        {
            case 0x30: return (long)l.Byte();
            case 0x32: return (long)l.Byte();
            case 0x34: return (long)l.I16();
            case 0x38: return (long)l.I32();
            case 0x7F: return l.I64();
            case 0x3B: return (double)BitConverter.Int32BitsToSingle(l.I32());
            case 0x3E: return BitConverter.Int64BitsToDouble(l.I64());
            case 0x3C: return Geld(l, 8);
            case 0x7A: return Geld(l, 4);
            case 0x3D: return AltesDatum(l, 8);
            case 0x3A: return AltesDatum(l, 4);
            case 0xA7 or 0xAF or 0xE7 or 0xEF or 0xA5 or 0xAD or 0xF1:
            {
                var bytes = t.Laenge == 0xFFFF ? Plp(l) : KurzeBytes(l);
                if (bytes is null) return null;
                return t.Code switch
                {
                    0xA5 or 0xAD => bytes,
                    0xA7 or 0xAF => Spaltentyp.Westlich.GetString(bytes),
                    _ => Encoding.Unicode.GetString(bytes),
                };
            }
            case 0x23 or 0x63 or 0x22:
            {
                var laenge = l.I32();
                if (laenge < 0) return null;
                var bytes = l.Bytes(laenge).ToArray();
                return t.Code == 0x22 ? bytes : t.Code == 0x63 ? Encoding.Unicode.GetString(bytes) : Spaltentyp.Westlich.GetString(bytes);
            }
            case 0x62:
            {
                var laenge = l.I32();
                if (laenge == 0) return null;
                var ende = l.Stelle + laenge;
                var basis = l.Byte();
                var eigenschaften = l.Bytes(l.Byte()).ToArray();
                var rest = ende - l.Stelle;
                object? wert = basis switch
                {
                    0xE7 => Encoding.Unicode.GetString(l.Bytes(rest)),
                    0xA5 => l.Bytes(rest).ToArray(),
                    0x6A or 0x6C => Dezimal(l, rest, eigenschaften[1]),
                    0x29 or 0x2A or 0x2B => Zeitwert(l, basis, eigenschaften[0], rest),
                    0x24 => new Guid(l.Bytes(16)).ToString(),
                    _ => LiesWert(l, new Wiretyp(basis, 0, 0, 0)),
                };
                l.Stelle = ende;
                return wert;
            }
        }
        // Die übrigen tragen ein Längenbyte; 0 ist NULL.
        var n = l.Byte();
        if (n == 0) return null;
        return t.Code switch
        {
            0x26 => n switch { 1 => (long)l.Byte(), 2 => (long)l.I16(), 4 => (long)l.I32(), _ => l.I64() },
            0x68 => (long)(l.Byte() != 0 ? 1 : 0),
            0x6D => n == 4 ? BitConverter.Int32BitsToSingle(l.I32()) : BitConverter.Int64BitsToDouble(l.I64()),
            0x6E => Geld(l, n),
            0x6F => AltesDatum(l, n),
            0x24 => new Guid(l.Bytes(16)).ToString(),
            0x6A or 0x6C => Dezimal(l, n, t.Skalierung),
            0x28 => Text(new DateTime(Tage(l) * TimeSpan.TicksPerDay)).Substring(0, 10),
            _ => Zeitwert(l, t.Code, t.Skalierung, n),
        };
    }

    private static byte[]? KurzeBytes(Leser l)
    {
        var laenge = l.U16();
        return laenge == 0xFFFF ? null : l.Bytes(laenge).ToArray();
    }

    /// <summary>PLP: Gesamtlänge (alles 1 ist NULL), dann Brocken mit Länge bis zum leeren.</summary>
    private static byte[]? Plp(Leser l)
    {
        if (l.U64() == ulong.MaxValue) return null;
        using var daten = new MemoryStream();
        for (var laenge = l.I32(); laenge > 0; laenge = l.I32()) daten.Write(l.Bytes(laenge));
        return daten.ToArray();
    }

    private static double Geld(Leser l, int breite)
    {
        var betrag = breite == 4 ? l.I32() : ((long)l.I32() << 32) | (uint)l.I32();
        return (double)(betrag / 10000m);
    }

    private static string AltesDatum(Leser l, int breite)
    {
        var anfang = new DateTime(1900, 1, 1);
        if (breite == 4)
        {
            var tage = l.U16();
            return Text(anfang.AddDays(tage).AddMinutes(l.U16()));
        }
        var tage8 = l.I32();
        return Text(anfang.AddDays(tage8).AddTicks((long)Math.Round(l.I32() * (TimeSpan.TicksPerSecond / 300d))));
    }

    private static long Tage(Leser l)
    {
        var b = l.Bytes(3);
        return b[0] | (b[1] << 8) | (b[2] << 16);
    }

    /// <summary>time, datetime2, datetimeoffset: Zeit in 10^-Skalierung Sekunden, Tage seit 0001-01-01, Versatz.</summary>
    private static string Zeitwert(Leser l, byte code, byte skalierung, int laenge)
    {
        var zeitbytes = skalierung <= 2 ? 3 : skalierung <= 4 ? 4 : 5;
        var b = l.Bytes(zeitbytes);
        long einheiten = 0;
        for (var i = zeitbytes - 1; i >= 0; i--) einheiten = (einheiten << 8) | b[i];
        var ticks = einheiten * (long)Math.Pow(10, 7 - skalierung);
        if (code == 0x29) return TimeSpan.FromTicks(ticks).ToString("c", CultureInfo.InvariantCulture);
        var zeitpunkt = new DateTime(Tage(l) * TimeSpan.TicksPerDay + ticks);
        if (code == 0x2A) return Text(zeitpunkt);
        var versatz = TimeSpan.FromMinutes(l.I16());
        return new DateTimeOffset(zeitpunkt + versatz, versatz).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFFzzz", CultureInfo.InvariantCulture);
    }

    private static object Dezimal(Leser l, int laenge, byte skalierung)
    {
        var positiv = l.Byte() == 1;
        var b = l.Bytes(laenge - 1);
        UInt128 betrag = 0;
        for (var i = b.Length - 1; i >= 0; i--) betrag = (betrag << 8) | b[i];
        var zahl = (decimal)betrag / (decimal)Math.Pow(10, skalierung);
        return (double)(positiv ? zahl : -zahl);
    }

    /// <summary>Zeitpunkte gehen als Text an SQLite, wie SQLites Datumsfunktionen ihn lesen.</summary>
    public static string Text(DateTime zeitpunkt) => zeitpunkt.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture).TrimEnd('.');
}
