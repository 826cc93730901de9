using System.Buffers.Binary;
using System.Data.SqlTypes;
using System.Globalization;
using System.Text;

namespace Wellavik.Data.Tds.Protokoll;

// Schreibt Parameter als Typinformation und Wert in einen Auftrag.
internal static partial class TdsWerteSchreiber
{
    private const int NVarcharDeckel = 4000;
    private const int VarcharDeckel = 8000;
    private const int VarbinaryDeckel = 8000;

    // 9999-12-31 als Tage seit 0001-01-01.
    private const int TageBis9999 = 3652058;

    // Die Höchstlänge eines Bezeichners.
    private const int BezeichnerDeckel = 128;

    // Die Bytezahl des Zahlenteils eines Dezimalwerts nach der Genauigkeit.
    private static int Zahlbytes(int genauigkeit) =>
        genauigkeit <= 9 ? 4 : genauigkeit <= 19 ? 8 : genauigkeit <= 28 ? 12 : 16;

    // Der Wert nach dem Wandeln. DBNull und offenes Nichts zählen beide als ohne Wert.
    private static object? Inhalt(TdsParameter p) =>
        p.Leitungswert is DBNull ? null : p.Leitungswert;

    // Was der Typ verlangt: Grösse, Genauigkeit und Skalierung für die Deklaration
    // im Auftragskopf und für die Typinformation.
    public static TdsTypWahl Bestimme(TdsParameter p, Encoding zeichensatz)
    {
        if (p.Size < -1) throw Fehler(p, $"die Size {p.Size} ist ungültig (-1 für max, sonst 0 oder grösser)");
        var v = Inhalt(p);

        switch (p.TdsType)
        {
            case TdsType.Decimal:
                // Precision 0 means unspecified and becomes 38, the largest decimal the server
                // accepts.
                var gen = p.Precision == 0 ? (byte)38 : p.Precision;
                // Der Skalierung ohne Angabe entspricht die des Wertes, höchstens die
                // Genauigkeit.
                var sk = p.Scale == 0 && v != null
                    ? (byte)Math.Min(Wandle(v, p, Dezimal).Scale, gen)
                    : p.Scale;
                // Validation comes after the defaults, so an explicit precision above 38 or a
                // scale above the precision is rejected.
                if (gen is > 38 or 0 || sk > gen)
                    throw Fehler(p, $"decimal({gen},{sk}) ist ungültig (Genauigkeit 1 bis 38, Skalierung höchstens die Genauigkeit)");
                return new(p.TdsType, 0, gen, sk);

            case TdsType.Time or TdsType.DateTime2 or TdsType.DateTimeOffset:
                if (p.Scale > 7) throw Fehler(p, $"die Skalierung {p.Scale} ist grösser als 7");
                // Scale 0 is taken as unspecified and becomes 7, the finest step of 100 ns; an
                // explicit scale of 0 therefore cannot be asked for.
                return new(p.TdsType, 0, 0, p.Scale == 0 ? (byte)7 : p.Scale);

            case TdsType.NVarChar or TdsType.VarChar:
                // nvarchar fasst höchstens 4000 Zeichen, varchar 8000 Byte. Ohne Angabe
                // wird ein längerer Wert zu max.
                var nvar = p.TdsType == TdsType.NVarChar;
                int deckel = nvar ? NVarcharDeckel : VarcharDeckel;
                // An explicit size within the cap is kept as is; any other explicit size falls
                // through to max below.
                if (p.Size > 0 && p.Size <= deckel) return new(p.TdsType, p.Size, 0, 0);
                // With no size, a value that fits (or no value) is declared at the full cap so
                // that repeated calls share one declaration; a longer value becomes max (-1).
                var beimNVarchar = p.Size == 0 && (v == null || Einheiten(v, nvar, zeichensatz) <= deckel);
                return new(p.TdsType, beimNVarchar ? deckel : -1, 0, 0);

            case TdsType.Char or TdsType.NChar:
                var nchar = p.TdsType == TdsType.NChar;
                var deckelFest = nchar ? NVarcharDeckel : VarcharDeckel;
                // The fixed types take the given size, else the value's length, at least 1 so an
                // empty string still gives char(1).
                var laenge = p.Size != 0 ? p.Size : v == null ? 1 : Math.Max(1, Einheiten(v, nchar, zeichensatz));
                if (laenge < 0 || laenge > deckelFest)
                    throw Fehler(p, $"die Länge {laenge} passt nicht zu {p.TdsType} (1 bis {deckelFest})");
                return new(p.TdsType, laenge, 0, 0);

            case TdsType.VarBinary:
                if (p.Size > 0 && p.Size <= VarbinaryDeckel) return new(p.TdsType, p.Size, 0, 0);
                // As with the character types, an unsized value that fits gets the full 8000, a
                // longer one max.
                bool beimVarbinary = p.Size == 0 && (v == null || Bytes(v, p).Length <= VarbinaryDeckel);
                return new(p.TdsType, beimVarbinary ? VarbinaryDeckel : -1, 0, 0);

            case TdsType.Binary:
                var bytes = p.Size != 0 ? p.Size : v == null ? 1 : Math.Max(1, Bytes(v, p).Length);
                if (bytes < 0 || bytes > VarbinaryDeckel)
                    throw Fehler(p, $"die Länge {bytes} passt nicht zu binary (1 bis {VarbinaryDeckel})");
                return new(p.TdsType, bytes, 0, 0);

            // Die alten Textarten tragen die Länge des Wertes.
            case TdsType.Text:
                // text counts bytes in the connection encoding; the same count is later used as
                // the buffer size when writing the value.
                return new(p.TdsType, v == null ? 0 : Einheiten(v, false, zeichensatz), 0, 0);
            case TdsType.NText:
                // ntext: die Bytezahl, zwei Byte je Zeichen.
                return new(p.TdsType, v == null ? 0 : Text(v).Length * 2, 0, 0);
            case TdsType.Image:
                return new(p.TdsType, v == null ? 0 : Bytes(v, p).Length, 0, 0);

            // Der Typname wandert in die Folge (die Deklaration lautet auf den Typ), die
            // Länge max (0xffff).
            case TdsType.Udt:
                // Size -1 makes the type information announce max, and the value is then sent as
                // PLP.
                return new(p.TdsType, -1, 0, 0, UdtName(p));

            default:
                return new(p.TdsType, 0, 0, 0);
        }
    }

    // Die Länge eines Zeichenwerts: Zeichen bei den breiten Arten, sonst Byte im Zeichensatz.
    private static int Einheiten(object wert, bool breit, Encoding zeichensatz)
    {
        var text = Text(wert);
        return breit ? text.Length : zeichensatz.GetByteCount(text);
    }

    // Der Typname in bis zu drei Teilen.
    private static TdsUdtName UdtName(TdsParameter p)
    {
        if (string.IsNullOrWhiteSpace(p.UdtTypeName))
            throw Fehler(p, "UdtTypeName fehlt (etwa „geography“ oder „dbo.MeinTyp“)");
        var namen = TdsNamen.Zerlege(p.UdtTypeName, 3);
        if (namen == null)
            throw Fehler(p, $"der Typname „{p.UdtTypeName}“ ist ungültig (Typ, Schema.Typ oder Datenbank.Schema.Typ mit je 1 bis {BezeichnerDeckel} Zeichen)");
        // Missing leading parts stay empty; Eingeklammert leaves them out and the type information
        // writes them as empty texts.
        return namen.Length switch
        {
            1 => new(string.Empty, string.Empty, namen[0]),
            2 => new(string.Empty, namen[0], namen[1]),
            _ => new(namen[0], namen[1], namen[2]),
        };
    }

    // Die Deklaration im Auftragskopf (Typname mit den Zahlen).
    public static string Deklaration(TdsTypWahl w) => w.Typ switch
    {
        TdsType.BigInt => "bigint", TdsType.Bit => "bit", TdsType.Date => "date",
        TdsType.DateTime => "datetime", TdsType.Float => "float", TdsType.Image => "image",
        TdsType.Int => "int", TdsType.Money => "money", TdsType.NText => "ntext",
        TdsType.Real => "real", TdsType.SmallDateTime => "smalldatetime", TdsType.SmallInt => "smallint",
        TdsType.SmallMoney => "smallmoney", TdsType.Text => "text", TdsType.TinyInt => "tinyint",
        TdsType.UniqueIdentifier => "uniqueidentifier", TdsType.Variant => "sql_variant", TdsType.Xml => "xml",
        TdsType.Decimal => Zahlen("decimal", w.Genauigkeit, w.Skalierung),
        TdsType.Time => Zahlen("time", w.Skalierung),
        TdsType.DateTime2 => Zahlen("datetime2", w.Skalierung),
        TdsType.DateTimeOffset => Zahlen("datetimeoffset", w.Skalierung),
        TdsType.Binary => Zahlen("binary", w.Groesse),
        TdsType.Char => Zahlen("char", w.Groesse),
        TdsType.NChar => Zahlen("nchar", w.Groesse),
        TdsType.NVarChar => w.Groesse < 0 ? "nvarchar(max)" : Zahlen("nvarchar", w.Groesse),
        TdsType.VarBinary => w.Groesse < 0 ? "varbinary(max)" : Zahlen("varbinary", w.Groesse),
        TdsType.VarChar => w.Groesse < 0 ? "varchar(max)" : Zahlen("varchar", w.Groesse),
        TdsType.Udt => Eingeklammert(w.Udt),
        _ => throw new ArgumentOutOfRangeException(nameof(w)),
    };

    private static string Zahlen(string name, int a) =>
        string.Create(CultureInfo.InvariantCulture, $"{name}({a})");
    private static string Zahlen(string name, int a, int b) =>
        string.Create(CultureInfo.InvariantCulture, $"{name}({a},{b})");

    // Der Typname in eckigen Klammern, ] verdoppelt.
    private static string Eingeklammert(TdsUdtName n)
    {
        var sb = new StringBuilder();
        foreach (var teil in new[] { n.Datenbank, n.Schema, n.Name })
            if (teil.Length > 0)
                sb.Append(sb.Length > 0 ? ".[" : "[").Append(teil.Replace("]", "]]", StringComparison.Ordinal)).Append(']');
        return sb.ToString();
    }

    // Die Typinformation in der Folge (§2.2.5.4.5): Wert-Art, Breite der Folge (bei den
    // max-Arten 0xffff, bei den breiten Zeichenfeldern doppelt), der Zeichenvorrat der
    // Verbindung, Genauigkeit und Skalierung bei den Dezimalzahlen, Skalierung bei den Zeitarten.
    // Die Zeichenvorrats-Kennung liegt in der VERBINDUNG als Zustand, nicht am Parameter.
    public static void Typinfo(TdsSchreiber s, TdsTypWahl w, TdsSitzung sitzung)
    {
        switch (w.Typ)
        {
            case TdsType.Bit: s.Byte(0x68); s.Byte(1); break;
            case TdsType.TinyInt: s.Byte(0x26); s.Byte(1); break;
            case TdsType.SmallInt: s.Byte(0x26); s.Byte(2); break;
            case TdsType.Int: s.Byte(0x26); s.Byte(4); break;
            case TdsType.BigInt: s.Byte(0x26); s.Byte(8); break;
            case TdsType.Real: s.Byte(0x6d); s.Byte(4); break;
            case TdsType.Float: s.Byte(0x6d); s.Byte(8); break;
            case TdsType.Money: s.Byte(0x6e); s.Byte(8); break;
            case TdsType.SmallMoney: s.Byte(0x6e); s.Byte(4); break;
            case TdsType.DateTime: s.Byte(0x6f); s.Byte(8); break;
            case TdsType.SmallDateTime: s.Byte(0x6f); s.Byte(4); break;
            case TdsType.UniqueIdentifier: s.Byte(0x24); s.Byte(16); break;
            case TdsType.Date: s.Byte(0x28); break;
            case TdsType.Time: s.Byte(0x29); s.Byte(w.Skalierung); break;
            case TdsType.DateTime2: s.Byte(0x2a); s.Byte(w.Skalierung); break;
            case TdsType.DateTimeOffset: s.Byte(0x2b); s.Byte(w.Skalierung); break;

            case TdsType.Decimal:
                s.Byte(0x6c);
                // Length of the decimal field including the sign byte, e.g. precision 10 gives 8 +
                // 1 = 9.
                s.Byte((byte)(Zahlbytes(w.Genauigkeit) + 1));  // das Vorzeichenbyte dazu
                s.Byte(w.Genauigkeit);
                s.Byte(w.Skalierung);
                break;

            case TdsType.Char or TdsType.NChar or TdsType.NVarChar or TdsType.VarChar:
                var breit = w.Typ is TdsType.NChar or TdsType.NVarChar;
                s.Byte(w.Typ switch { TdsType.Char => 0xaf, TdsType.NVarChar => 0xe7, TdsType.VarChar => 0xa7, _ => 0xef });
                // Die Folge zählt breite Zeichen doppelt; 0xffff steht für max.
                s.U16(w.Groesse < 0 ? 0xffff : breit ? w.Groesse * 2 : w.Groesse);
                // Der Zeichenvorrat der Verbindung.
                s.Bytes(sitzung.Sortierung);
                break;

            case TdsType.Binary or TdsType.VarBinary:
                s.Byte(w.Typ == TdsType.VarBinary ? (byte)0xa5 : (byte)0xad);
                s.U16(w.Groesse < 0 ? 0xffff : w.Groesse);
                break;

            // Die alten Textarten (text, ntext, image): Arten-Byte, Länge als Vier Byte
            // und (text, ntext) der Zeichenvorrat der Verbindung darnach.
            case TdsType.Text:
                s.Byte(0x23); s.I32(w.Groesse); s.Bytes(sitzung.Sortierung); break;
            case TdsType.NText:
                s.Byte(0x63); s.I32(w.Groesse); s.Bytes(sitzung.Sortierung); break;
            case TdsType.Image:
                s.Byte(0x22); s.I32(w.Groesse); break;

            // xml trägt ein Schemabyte; hier 0 (kein Schema).
            case TdsType.Xml:
                s.Byte(0xf1); s.Byte(0); break;

            case TdsType.Variant:
                // 8009 is the largest length the server accepts for sql_variant.
                s.Byte(0x62); s.I32(8009); break;

            // udt: die drei Teile des Typnamens (Datenbank, Schema, Typname).
            case TdsType.Udt:
                s.Byte(0xf0);
                s.BText(w.Udt.Datenbank);
                s.BText(w.Udt.Schema);
                s.BText(w.Udt.Name);
                break;
            default: throw new ArgumentOutOfRangeException(nameof(w));
        }
    }

    // Der Wert in der gewählten Deckung.
    public static void Wert(TdsSchreiber s, TdsTypWahl w, TdsParameter p, TdsSitzung sitzung)
    {
        var v = Inhalt(p);
        if (v == null) { NullWert(s, w); return; }

        switch (w.Typ)
        {
            case TdsType.Bit:
                s.Byte(1);
                s.Byte(Wandle(v, p, Logisch) ? (byte)1 : (byte)0);
                break;
            case TdsType.TinyInt: Ganz(s, v, 1, 0, 255, p); break;
            case TdsType.SmallInt: Ganz(s, v, 2, short.MinValue, short.MaxValue, p); break;
            case TdsType.Int: Ganz(s, v, 4, int.MinValue, int.MaxValue, p); break;
            case TdsType.BigInt: Ganz(s, v, 8, long.MinValue, long.MaxValue, p); break;
            case TdsType.Real:
                s.Byte(4);
                BinaryPrimitives.WriteSingleLittleEndian(s.Platz(4), (float)Wandle(v, p, Gleitkomma));
                break;
            case TdsType.Float:
                s.Byte(8);
                BinaryPrimitives.WriteDoubleLittleEndian(s.Platz(8), Wandle(v, p, Gleitkomma));
                break;
            case TdsType.Money: Geld(s, v, true, p); break;
            case TdsType.SmallMoney: Geld(s, v, false, p); break;
            case TdsType.Decimal: Dezimalwert(s, v, w, p); break;
            case TdsType.UniqueIdentifier:
                s.Byte(16);
                // The GUID bytes come in the .NET layout, the first three fields little endian,
                // which is also how the server stores them.
                Wandle(v, p, Eindeutig).TryWriteBytes(s.Platz(16));  // als .NET schreibt (little endian im Block)
                break;
            case TdsType.DateTime: AltesDatum(s, v, p, false); break;
            case TdsType.SmallDateTime: AltesDatum(s, v, p, true); break;

            case TdsType.Date:
                s.Byte(3);
                // 864 000 000 000 Ticks sind ein Tag.
                Tage(s.Platz(3), Wandle(v, p, Zeitpunkt).Ticks / 864_000_000_000);
                break;
            case TdsType.Time:
                Uhrzeit(s, Wandle(v, p, Dauer), w.Skalierung, p);
                break;
            case TdsType.DateTime2:
                DatumUndZeit(s, Wandle(v, p, Zeitpunkt), w.Skalierung, p);
                break;
            case TdsType.DateTimeOffset:
                // Ein DateTimeOffset bleibt, alles andere wird zum Zeitpunkt mit Versatz.
                MitVersatz(s, v is DateTimeOffset o ? o : new(Wandle(v, p, Zeitpunkt)), w.Skalierung, p);
                break;

            // varchar und char in der Codeseite der Verbindung, nvarchar und nchar in UTF-16.
            case TdsType.Char or TdsType.VarChar:
                Zeichen(s, v, w, p, sitzung.Zeichensatz, false);
                break;
            case TdsType.NChar or TdsType.NVarChar:
                Zeichen(s, v, w, p, Encoding.Unicode, true);
                break;

            case TdsType.Binary or TdsType.VarBinary:
                Binaer(s, v, w, p);
                break;

            // Die alten Textarten: die Länge als vier Byte vor dem Inhalt.
            case TdsType.Text: LangerWert(s, v, p, w.Groesse, sitzung.Zeichensatz); break;
            case TdsType.NText: LangerWert(s, v, p, w.Groesse, Encoding.Unicode); break;
            case TdsType.Image: LangerWert(s, v, p, w.Groesse, null); break;

            case TdsType.Xml:
                Plp(s, Encoding.Unicode.GetBytes(Text(v)));
                break;

            // udt: die Bytes des Wertes als PLP.
            case TdsType.Udt:
                Plp(s, Bytes(v, p).Span);
                break;

            // Ein sql_variant (§2.2.5.5.4): Restfolge (trägt die volle Länge), Hauptart,
            // Eignerlänge und Eignerwert.
            case TdsType.Variant:
                Variante(s, v, p, sitzung);
                break;

            default: throw new ArgumentOutOfRangeException(nameof(w));
        }
    }

    private static void NullWert(TdsSchreiber s, TdsTypWahl w)
    {
        switch (w.Typ)
        {
            case TdsType.NVarChar or TdsType.VarBinary or TdsType.VarChar:
                // max als PLP-Null, sonst die kurze Länge 0xffff.
                if (w.Groesse < 0) s.U64(ulong.MaxValue);
                else s.U16((ushort)0xffff);
                break;
            case TdsType.Binary or TdsType.Char or TdsType.NChar:
                // Die festen Felder: die kurze Länge 0xffff.
                if (w.Groesse < 0) s.Byte(0);
                else s.U16((ushort)0xffff);
                break;
            case TdsType.Udt or TdsType.Xml:
                s.U64(ulong.MaxValue);   // PLP-Null
                break;
            // The old text types mark null with a length of -1.
            case TdsType.Image or TdsType.NText or TdsType.Text: s.I32(-1); break;
            // A rest length of zero means null for sql_variant.
            case TdsType.Variant: s.I32(0); break;   // die Restfolge null (§2.2.5.5.4)
            // The fixed-size number, date and time types mark null with a length byte of 0.
            default: s.Byte(0); break;     // die veränderliche Länge null
        }
    }

    // Die Wandlung in die Typdeckung (die Fehlerwörter tragen den Namen bereits).
    private static T Wandle<T>(object v, TdsParameter p, Func<object, T> umwandlung)
    {
        try { return umwandlung(v); }
        catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException)
        { throw Fehler(p, $"„{v}“ lässt sich nicht in {Typname(p)} wandeln", ex); }
    }

    private static long Ganzzahl(object v) => v switch
    {
        long x => x, int x => x, short x => x, byte x => x,
        Enum x => Convert.ToInt64(x, CultureInfo.InvariantCulture),
        IConvertible c => c.ToInt64(CultureInfo.InvariantCulture),
        _ => throw new InvalidCastException()
    };

    private static double Gleitkomma(object v) => v switch
    {
        double x => x, float x => x,
        IConvertible c => c.ToDouble(CultureInfo.InvariantCulture),
        _ => throw new InvalidCastException()
    };

    private static bool Logisch(object v) => v switch
    {
        bool x => x,
        IConvertible c => c.ToBoolean(CultureInfo.InvariantCulture),
        _ => throw new InvalidCastException()
    };

    private static decimal Dezimal(object v) => v switch
    {
        decimal x => x,
        IConvertible c => c.ToDecimal(CultureInfo.InvariantCulture),
        _ => throw new InvalidCastException()
    };

    private static DateTime Zeitpunkt(object v) => v switch
    {
        DateTime x => x,
        DateTimeOffset o => o.DateTime,
        IConvertible c => c.ToDateTime(CultureInfo.InvariantCulture),
        _ => throw new InvalidCastException()
    };

    private static TimeSpan Dauer(object v) => v switch
    {
        TimeSpan x => x,
        DateTime x => x.TimeOfDay,
        DateTimeOffset x => x.TimeOfDay,
        string x => TimeSpan.Parse(x, CultureInfo.InvariantCulture),
        _ => throw new InvalidCastException()
    };

    private static Guid Eindeutig(object v) => v switch
    {
        Guid x => x,
        string x => Guid.Parse(x, CultureInfo.InvariantCulture),
        byte[] { Length: 16 } x => new(x),
        _ => throw new InvalidCastException()
    };

    // money und smallmoney als OLE-Ganzzahl der Einheiten, kaufmännisch auf 4 Stellen gerundet.
    private static long Geldbetrag(object v) =>
        decimal.ToOACurrency(decimal.Round(Dezimal(v), 4, MidpointRounding.AwayFromZero));

    // Eine Ganzzahl mit Prüfung der Spanne; die Breite in der Folge je Art.
    private static void Ganz(TdsSchreiber s, object v, int breite, long min, long max, TdsParameter p)
    {
        var z = Wandle(v, p, Ganzzahl);
        // The range is checked on the long before the narrowing casts below, so those casts never
        // lose bits.
        if (z < min || z > max) throw Fehler(p, $"{z} liegt ausserhalb von {Typname(p)} ({min} bis {max})");
        s.Byte((byte)breite);
        var platz = s.Platz(breite);
        switch (breite)
        {
            case 1: platz[0] = (byte)z; break;
            case 2: BinaryPrimitives.WriteInt16LittleEndian(platz, (short)z); break;
            case 4: BinaryPrimitives.WriteInt32LittleEndian(platz, (int)z); break;
            default: BinaryPrimitives.WriteInt64LittleEndian(platz, z); break;
        }
    }

    private static void Geld(TdsSchreiber s, object v, bool gross, TdsParameter p)
    {
        var einheiten = Wandle(v, p, Geldbetrag);
        // smallmoney holds the unit count in 32 bits, e.g. 214748.3647 is 2_147_483_647 units, the
        // largest accepted value.
        if (!gross && einheiten is < int.MinValue or > int.MaxValue)
            throw Fehler(p, $"„{v}“ liegt ausserhalb von smallmoney");
        // money is written as two 32-bit halves, high word first, each little endian; smallmoney
        // is a single 32-bit value.
        if (gross)  // höheres Wort zuerst
        {
            s.Byte(8);
            s.I32((int)(einheiten >> 32));
            s.I32((int)einheiten);
        }
        else { s.Byte(4); s.I32((int)einheiten); }
    }

    // Die Zahl eines Dezimalbruchs: die Länge, dann das Vorzeichenbyte und der Zahlenteil.
    private static void Dezimalwert(TdsSchreiber s, object v, TdsTypWahl w, TdsParameter p)
    {
        var z = Wandle(v, p, Dezimal);
        var laengen = Zahlbytes(w.Genauigkeit);
        s.Byte((byte)(laengen + 1));
        SchreibeDezimal(s.Platz(laengen + 1), z, w.Genauigkeit, w.Skalierung, p);
    }

    // Das ältere Datum: smalldatetime als zwei Byte für die Tage seit 1900-01-01 und zwei
    // für die Minuten seit Mitternacht (auf die nächste Minute gerundet); datetime als
    // Tage und Zeiteinheiten von SqlDateTime.
    private static void AltesDatum(TdsSchreiber s, object v, TdsParameter p, bool klein)
    {
        var z = Wandle(v, p, Zeitpunkt);
        if (!klein)
        {
            SqlDateTime sql;
            // SqlDateTime rounds to its 1/300-second steps and rejects dates before 1753; its
            // exception is turned into a parameter message.
            try { sql = new(z); }
            catch (SqlTypeException ex) { throw Fehler(p, $"{z:O} liegt ausserhalb von datetime (1753 bis 9999)", ex); }
            s.Byte(8);
            s.I32(sql.DayTicks);
            s.I32(sql.TimeTicks);
            return;
        }
        // Days before 1900-01-01 come out negative and are rejected below, as are days past 65535
        // (the end of 2079).
        long tage = (z.Date - new DateTime(1900, 1, 1)).Days;
        var minuten = (long)Math.Round(z.TimeOfDay.TotalMinutes, MidpointRounding.AwayFromZero);
        // Rounding 23:59:30 or later gives 1440 minutes, which is midnight of the next day, so the
        // day is carried before the range check.
        if (minuten == 1440) { tage++; minuten = 0; }
        if (tage is < 0 or > 65535)
            throw Fehler(p, $"{z:O} liegt ausserhalb von smalldatetime (1900 bis 2079)");
        s.Byte(4);
        BinaryPrimitives.WriteUInt16LittleEndian(s.Platz(2), (ushort)tage);
        BinaryPrimitives.WriteUInt16LittleEndian(s.Platz(2), (ushort)minuten);
    }

    // Die Tage seit dem 1. Januar 1, als drei niedrige Byte.
    private static void Tage(Span<byte> ziel, long tage)
    {
        ziel[0] = (byte)tage; ziel[1] = (byte)(tage >> 8); ziel[2] = (byte)(tage >> 16);
    }

    // Die Bytezahl der Zeit nach Skalierung: 3 bis Skalierung 2, 4 bis 4, sonst 5.
    private static int Zeitbytes(int skalierung) => skalierung is <= 2 ? 3 : skalierung is <= 4 ? 4 : 5;

    // Die Zeiteinheiten der Skalierung, der Mittelwert aufgerundet; erreicht die Rundung
    // einen vollen Tag, wird sie Null im folgenden Tag.
    private static long Zeiteinheiten(long ticksDesTages, int skalierung, out bool naechsterTag)
    {
        // Unit length in ticks for the scale, e.g. scale 7 gives 10_000_000 / 10^7 = 1 tick, scale
        // 3 gives 10_000 ticks (one millisecond), scale 0 gives one second.
        var einheit = 10_000_000L / (long)Zehnerpotenz[skalierung];
        // Adds half a unit before dividing so the midpoint rounds up, e.g. 15_000 ticks at scale 3
        // give (15_000 + 5_000) / 10_000 = 2 units.
        var e = (ticksDesTages + einheit / 2) / einheit;
        // A time just before midnight can round up to a full day; the caller must then add one day
        // and write zero units.
        naechsterTag = e * einheit >= 864_000_000_000;
        return naechsterTag ? 0 : e;
    }

    // Die Bytes der Zeit, niedrige zuerst.
    private static void SchreibeZeit(Span<byte> ziel, long einheiten)
    {
        for (int i = 0; i < ziel.Length; i++, einheiten >>= 8) ziel[i] = (byte)einheiten;
    }

    // Die Uhrzeit für den Typ time.
    private static void Uhrzeit(TdsSchreiber s, TimeSpan zeit, int skalierung, TdsParameter p)
    {
        if (zeit.Ticks is < 0 or >= 864_000_000_000)
            throw Fehler(p, $"{zeit} liegt ausserhalb von time (0 bis unter 24 Stunden)");
        var laenge = Zeitbytes(skalierung);
        s.Byte((byte)laenge);
        // Here the time is truncated, not rounded as in datetime2, because time has no day to
        // carry a rounded midnight into; the range check above already keeps the units below one
        // day.
        SchreibeZeit(s.Platz(laenge), zeit.Ticks / (10_000_000L / (long)Zehnerpotenz[skalierung]));
    }

    // Datum samt Zeit: Zeiteinheiten der Skalierung, dann die Tage seit dem
    // 1. Januar 1 als drei niedrige Byte.
    private static void DatumUndZeit(TdsSchreiber s, DateTime zeit, int skalierung, TdsParameter p)
    {
        long tage = zeit.Ticks / 864_000_000_000;
        // Rounding can carry into the next day, so the day count is only fixed after the carry and
        // is checked against 9999-12-31 afterwards.
        long einheiten = Zeiteinheiten(zeit.Ticks % 864_000_000_000, skalierung, out var rundetUeber);
        tage += rundetUeber ? 1 : 0;
        // Only the upper bound is checked; a DateTime never has negative ticks, so the lower bound
        // cannot be crossed.
        if (tage > TageBis9999)
            throw Fehler(p, $"{zeit:O} liegt nach dem Runden ausserhalb von {Typname(p)}");
        var laenge = Zeitbytes(skalierung);
        s.Byte((byte)(laenge + 3));
        SchreibeZeit(s.Platz(laenge), einheiten);
        Tage(s.Platz(3), tage);
    }

    // Datum, Zeit, Versatz: der Wert in der koordinierten Weltzeit, der Versatz der
    // Eingabe in Minuten zuletzt.
    private static void MitVersatz(TdsSchreiber s, DateTimeOffset wert, int skalierung, TdsParameter p)
    {
        // The date and time parts are sent in UTC, while the offset written last stays that of the
        // input, so the server can restore local time.
        var weltzeit = wert.UtcDateTime;
        long tage = weltzeit.Ticks / 864_000_000_000;
        long einheiten = Zeiteinheiten(weltzeit.Ticks % 864_000_000_000, skalierung, out var rundetUeber);
        tage += rundetUeber ? 1 : 0;
        if (tage > TageBis9999)
            throw Fehler(p, $"{wert:O} liegt nach dem Runden ausserhalb von datetimeoffset");
        var laenge = Zeitbytes(skalierung);
        s.Byte((byte)(laenge + 5));
        SchreibeZeit(s.Platz(laenge), einheiten);
        Tage(s.Platz(3), tage);
        // The cast to short keeps whole minutes; DateTimeOffset only allows offsets in whole
        // minutes up to ±14 hours, so the value always fits.
        BinaryPrimitives.WriteInt16LittleEndian(s.Platz(2), (short)wert.Offset.TotalMinutes);  // der Versatz in Minuten
    }

    // Der Wert als Zeichenfolge: Zeichenfolgen und Zeichen unverändert, sonst invariant
    // formatiert.
    private static string Text(object v) => v switch
    {
        string x => x,
        char[] x => new(x),
        char x => x.ToString(),
        IFormattable x => x.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString() ?? string.Empty,
    };

    // Die Bytefolge eines binären Wertes.
    private static ReadOnlyMemory<byte> Bytes(object v, TdsParameter p) => v switch
    {
        byte[] x => x,
        ReadOnlyMemory<byte> x => x,
        Memory<byte> x => x,
        ArraySegment<byte> x => x,
        _ => throw Fehler(p, v.GetType().Name + " lässt sich nicht in " + Typname(p) + " wandeln"),
    };

    // Zeichen an ihrem Platz: mit kurzer Länge (§2.2.4.4.1) oder lang (PLP, §2.2.4.4.3).
    private static void Zeichen(TdsSchreiber s, object v, TdsTypWahl w, TdsParameter p, Encoding kodierung, bool breit)
    {
        var text = Text(v);
        if (w.Groesse < 0) { PlpText(s, text, kodierung); return; }
        int n = kodierung.GetByteCount(text);
        // Wide types are checked in characters, narrow types in bytes of the connection encoding,
        // matching how the sizes were chosen.
        if ((breit ? text.Length : n) > w.Groesse)
            throw Fehler(p, $"der Wert ist {(breit ? text.Length : n)} {(breit ? "Zeichen" : "Byte")} lang, erlaubt sind {w.Groesse} ({Deklaration(w)})");
        // The short length is the byte count, which for UTF-16 is twice the character count.
        s.U16(n);   // kurze Länge
        kodierung.GetBytes(text.AsSpan(), s.Platz(n));
    }

    // Die Bytefelder mit kurzer Länge oder als PLP, mit Prüfung der Länge.
    private static void Binaer(TdsSchreiber s, object v, TdsTypWahl w, TdsParameter p)
    {
        var daten = Bytes(v, p).Span;
        if (w.Groesse < 0) { Plp(s, daten); return; }
        if (daten.Length > w.Groesse)
            throw Fehler(p, $"der Wert ist {daten.Length} Byte lang, erlaubt sind {w.Groesse} ({Deklaration(w)})");
        s.U16(daten.Length);
        s.Bytes(daten);
    }

    // Der lange Wert nach MS-TDS §2.2.4.4.3: die Gesamtlänge, ein Block mit Länge und
    // Inhalt, zuletzt ein Endblock der Länge 0.
    private static void Plp(TdsSchreiber s, ReadOnlySpan<byte> bytes)
    {
        s.U64((ulong)bytes.Length);
        // An empty value has no data chunk, only the total length 0 and the terminator.
        if (bytes.Length > 0) { s.I32(bytes.Length); s.Bytes(bytes); }
        s.I32(0);
    }

    // Derselbe PLP mit einem Zeichenwert in der gewählten Kodierung (§2.2.4.4.3).
    public static void PlpText(TdsSchreiber s, string text, Encoding kodierung)
    {
        int n = kodierung.GetByteCount(text);
        s.U64((ulong)n);
        if (n > 0)
        {
            s.I32(n);
            kodierung.GetBytes(text.AsSpan(), s.Platz(n));
        }
        s.I32(0);
    }

    // Der Wert der alten Textarten: die Länge als vier Byte, dann der Inhalt.
    private static void LangerWert(TdsSchreiber s, object v, TdsParameter p, int laenge, Encoding? kodierung)
    {
        s.I32(laenge);
        // The buffer reserved is the length chosen by Bestimme; it is exact only when the encoding
        // and the value have not changed since then.
        if (kodierung != null) kodierung.GetBytes(Text(v).AsSpan(), s.Platz(laenge));
        else s.Bytes(Bytes(v, p).Span);
    }

    // Ein sql_variant (MS-TDS §2.2.5.5.4): die Länge des Rests, die Art des Wertes, die
    // Länge der Eigenschaften, die Eigenschaften und der Wert. nvarchar und varbinary
    // fassen höchstens 8000 Byte.
    private static void Variante(TdsSchreiber s, object v, TdsParameter p, TdsSitzung sitzung)
    {
        var rest = new TdsSchreiber(256);
        // A new parameter without a declared type, so the type is taken from the value's .NET
        // type.
        var ei = new TdsParameter(p.ParameterName, v);
        var art = ei.TdsType;
        var wahl = Bestimme(ei, sitzung.Zeichensatz);
        if (art is TdsType.NVarChar or TdsType.VarBinary)
        {
            // nvarchar counts its UTF-16 bytes, varbinary its raw bytes; both are limited to 8000.
            int drin = art == TdsType.NVarChar ? Text(v).Length * 2 : Bytes(v, p).Length;
            if (drin > 8000) throw Fehler(p, $"ein sql_variant fasst höchstens 8000 Byte, der Wert hat {drin}");
            rest.Byte(art == TdsType.NVarChar ? (byte)0xe7 : (byte)0xa5);
            // Property length: five collation bytes plus two for the maximum length with nvarchar,
            // two for the maximum length alone with varbinary.
            rest.Byte((byte)(art == TdsType.NVarChar ? 7 : 2));
            if (art == TdsType.NVarChar) rest.Bytes(sitzung.Sortierung);  // der Zeichenvorrat der Verbindung
            rest.U16(8000);
            if (art != TdsType.NVarChar) rest.Bytes(Bytes(v, p).Span);
            else rest.Unicode(Text(v));
        }
        else
        {
            var wert = new TdsSchreiber(256);
            // The value is written into a scratch writer so its length byte can be left out below.
            Wert(wert, wahl, ei, sitzung);   // die drahtseitige Form in der gewählten Deckung
            byte[] eigner = art switch
            {
                TdsType.Time or TdsType.DateTime2 or TdsType.DateTimeOffset => [wahl.Skalierung],
                TdsType.Decimal => [wahl.Genauigkeit, wahl.Skalierung],
                _ => [],
            };
            rest.Byte(art switch
            {
                TdsType.Bit => 0x32, TdsType.TinyInt => 0x30, TdsType.SmallInt => 0x34,
                TdsType.Int => 0x38, TdsType.BigInt => 0x7f, TdsType.Real => 0x3b,
                TdsType.Float => 0x3e, TdsType.Decimal => 0x6c, TdsType.UniqueIdentifier => 0x24,
                TdsType.Time => 0x29, TdsType.DateTime2 => 0x2a, TdsType.DateTimeOffset => 0x2b,
                _ => throw Fehler(p, v.GetType().Name + " lässt sich nicht als sql_variant senden")
            });
            rest.Byte((byte)eigner.Length);
            rest.Bytes(eigner);
            // sql_variant carries no per-value length byte; the total length in front covers the
            // rest.
            rest.Bytes(wert.Geschrieben.Span[1..]);   // ohne das Längenbyte (§2.2.5.5.4)
        }
        // The total length goes first, so the rest is built in its own writer beforehand.
        s.I32(rest.Laenge);
        s.Bytes(rest.Geschrieben.Span);
    }

    // Der Parametername mit führendem @.
    public static string Name(TdsParameter p) =>
        p.ParameterName.StartsWith('@') || p.ParameterName.Length == 0 ? p.ParameterName : "@" + p.ParameterName;

    // Der Typname in Kleinbuchstaben für die Fehlermeldungen.
    private static string Typname(TdsParameter p) => p.TdsType.ToString().ToLowerInvariant();

    private static ArgumentException Fehler(TdsParameter p, string grund, Exception? ursache = null) =>
        new($"Parameter {Name(p)}: {grund}.", p.ParameterName, ursache);

    // Die Zehnerpotenzen von 10^0 bis 10^38.
    private static readonly UInt128[] Zehnerpotenz = ErzeugeZehnerpotenzen();
    private static UInt128[] ErzeugeZehnerpotenzen()
    {
        var z = new UInt128[39];
        z[0] = 1;
        // 10^38 still fits in UInt128, since 2^128 is about 3.4·10^38.
        for (int i = 1; i < z.Length; i++) z[i] = z[i - 1] * 10;
        return z;
    }
}
