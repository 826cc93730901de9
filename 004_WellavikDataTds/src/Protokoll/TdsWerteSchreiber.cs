namespace Wellavik.Data.Tds.Protokoll;

using System;
using System.Buffers.Binary;
using System.Data.SqlTypes;
using System.Globalization;
using System.Text;

/// <summary>Wählt zu einem <see cref="TdsParameter"/> die Typinformation und schreibt den Wert im TDS-Format.</summary>
/// <remarks>
/// Wählen ist von Schreiben getrennt: der Aufrufer braucht den gewählten Typ vorher (für die Deklaration und die
/// Sortierung), und genau dieselbe Wahl muss beim Schreiben von Typinformation und Wert gelten – sonst stehen
/// die Bytes nicht, wo der Server sie erwartet.
/// </remarks>
internal static partial class TdsWerteSchreiber
{
    // Die Längendeckel der Typen (MS-TDS): alles darüber geht in die lange Form (max).
    // nvarchar zählt Zeichen, nicht Byte.
    private const int NVarcharDeckel = 4000;
    /// <summary>
    /// varchar and varbinary caps count bytes.
    /// </summary>
    private const int VarcharDeckel = 8000;
    private const int VarbinaryDeckel = 8000;

    // Der letzte Tag vor 10000-01-01 (datetime2, MS-TDS 2.2.5.5.1.7) – der äusserste, den der Server noch annimmt.
    private const int TageBis9999 = 3652058;

    // Deckel eines Bezeichners im Namen eines benutzerdefinierten Typs (MS-TDS 2.2.5.7.4, B_VARCHAR).
    private const int BezeichnerDeckel = 128;

    /// <summary>Anzahl der Datenbytes einer decimal-Zahl: nach der Genauigkeit gestuft, nicht nach dem Wert.</summary>
    private static int Zahlbytes(int genauigkeit) => genauigkeit <= 9 ? 4
                                                   : genauigkeit <= 19 ? 8
                                                   : genauigkeit <= 28 ? 12
                                                   : 16;

    /// <summary>Der Wert, wie der Aufrufer ihn übergeben hat (<see cref="DBNull.Value"/> ⇒ <c>null</c>).</summary>
    private static object? Inhalt(TdsParameter p)
        => p.Leitungswert is DBNull ? null : p.Leitungswert;

    /// <summary>Wählt den vom Parameter geforderten Leitungstyp.</summary>
    /// <remarks>
    /// <para>
    /// <c>decimal</c> ohne Angaben bekommt die Genauigkeit 38 und die Skalierung des Wertes; <c>datetime2</c>,
    /// <c>time</c> und <c>datetimeoffset</c> ohne Angabe die Skalierung 7.
    /// </para>
    /// <para>
    /// Die Längen der variablen Typen wachsen mit dem Wert: ohne Angabe der kurze Deckel, wenn der Wert hineinpasst,
    /// sonst die lange Form (max).
    /// </para>
    /// </remarks>
    public static TdsTypWahl Bestimme(TdsParameter p, Encoding zeichensatz)
    {
        // -1 means max. Any other negative value is rejected before a type is chosen.
        if (p.Size < -1)
            throw Fehler(p, $"die Size {p.Size} ist ungültig (-1 für max, sonst 0 oder grösser)");

        var wert = Inhalt(p);

        switch (p.TdsType)
        {
            case TdsType.Decimal:
            {
                // Standard: Genauigkeit 38, Skalierung nach dem Wert (nie mehr als die Genauigkeit).
                var genauigkeit = p.Precision == 0 ? (byte)38 : p.Precision;
                // A scale of 0 counts as unset. The scale then comes from the value, e.g. 1.250m
                // has scale 3 and gives decimal(38,3). An unconvertible value already fails here.
                var skalierung = p.Scale != 0 || wert is null
                    ? p.Scale
                    : (byte)Math.Min(Wandle<decimal>(wert, p, Dezimal).Scale, genauigkeit);

                if (genauigkeit is 0 or > 38 || skalierung > genauigkeit)
                    throw Fehler(p, $"decimal({genauigkeit},{skalierung}) ist ungültig " +
                        "(Genauigkeit 1 bis 38, Skalierung höchstens die Genauigkeit)");

                return new(p.TdsType, 0, genauigkeit, skalierung);
            }

            case TdsType.DateTime2 or TdsType.DateTimeOffset or TdsType.Time:
                if (p.Scale > 7)
                    throw Fehler(p, $"die Skalierung {p.Scale} ist grösser als 7");
                // Scale 0 counts as unset and becomes 7.
                return new(p.TdsType, 0, 0, p.Scale == 0 ? (byte)7 : p.Scale);

            case TdsType.NVarChar or TdsType.VarChar:
            {
                var deckel = p.TdsType == TdsType.NVarChar ? NVarcharDeckel : VarcharDeckel;
                // A Size within the cap is taken as given, without checking the value; Zeichen
                // checks the length when writing.
                if (p.Size is > 0 and var l && l <= deckel)
                    return new(p.TdsType, p.Size);

                // Gross, ohne es gesagt zu haben: die lange Form (PLP).
                var lang = p.Size == 0 && (wert is null || Einheiten(wert, p.TdsType == TdsType.NVarChar, zeichensatz) <= deckel);
                return new(p.TdsType, lang ? deckel : -1);
            }

            case TdsType.Char or TdsType.NChar:
            {
                var deckel = p.TdsType == TdsType.NChar ? NVarcharDeckel : VarcharDeckel;

                // Ungesagt zählt der Wert (leer ⇒ die kleinste feste Länge: char(0) gibt es nicht).
                var anzahl = p.Size != 0 ? p.Size : wert is null ? 1 : Math.Max(1, Einheiten(wert, p.TdsType == TdsType.NChar, zeichensatz));
                if (anzahl is < 0 || anzahl > deckel)
                    throw Fehler(p, $"die Länge {anzahl} passt nicht zu {p.TdsType} (1 bis {deckel})");

                return new(p.TdsType, anzahl);
            }

            case TdsType.VarBinary:
                if (p.Size is > 0 and var l2 && l2 <= VarbinaryDeckel)
                    return new(p.TdsType, p.Size);
                return new(p.TdsType, p.Size == 0 && (wert is null || Bytes(wert, p).Length <= VarbinaryDeckel) ? VarbinaryDeckel : -1);

            case TdsType.Binary:
            {
                var anzahl = p.Size != 0 ? p.Size : wert is null ? 1 : Math.Max(1, Bytes(wert, p).Length);
                if (anzahl is < 0 or > VarbinaryDeckel)
                    throw Fehler(p, $"die Länge {anzahl} passt nicht zu binary (1 bis {VarbinaryDeckel})");
                return new(p.TdsType, anzahl);
            }

            case TdsType.Text:
                // text counts bytes in the given encoding. LangerWert later encodes with the
                // session encoding, so both must be the same.
                return new(p.TdsType, wert is null ? 0 : Einheiten(wert, false, zeichensatz));
            case TdsType.NText:
                // ntext ist UTF-16: zwei Byte je Zeichen.
                return new(p.TdsType, wert is null ? 0 : Text(wert).Length * 2);
            case TdsType.Image:
                return new(p.TdsType, wert is null ? 0 : Bytes(wert, p).Length);

            case TdsType.Udt:
                return new(p.TdsType, -1, 0, 0, UdtName(p));

            case TdsType.Structured:
                // The table plan is made once here, so Typinfo and Wert work from the same plan.
                return new(p.TdsType, 0, 0, 0, null, TdsTabellenwert.Plane(p, zeichensatz));

            default:
                return new(p.TdsType);
        }
    }

    /// <summary>
    /// Anzahl der Einheiten des Wertes: Zeichen für <paramref name="breit"/> (nvarchar), sonst Byte in der
    /// Kodierung der Sitzung.
    /// </summary>
    private static int Einheiten(object wert, bool breit, Encoding zeichensatz)
    {
        // String length counts UTF-16 code units, so a surrogate pair counts as two characters.
        var text = Text(wert);
        return breit ? text.Length : zeichensatz.GetByteCount(text);
    }

    /// <summary>
    /// Der Name des benutzerdefinierten Typs aus <see cref="TdsParameter.UdtTypeName"/>: ein-, zwei- oder
    /// dreiteilig; ein ungültiger Name ist ein Fehler.
    /// </summary>
    private static TdsUdtName UdtName(TdsParameter p)
    {
        if (string.IsNullOrWhiteSpace(p.UdtTypeName))
            throw Fehler(p, "UdtTypeName fehlt (etwa „geography“ oder „dbo.MeinTyp“)");

        // Zerlege yields no parts when the name is invalid or has more than three parts.
        if (TdsNamen.Zerlege(p.UdtTypeName!, 3) is not { } teile)
            throw Fehler(p, $"der Typname „{p.UdtTypeName}“ ist ungültig " +
                $"(Typ, Schema.Typ oder Datenbank.Schema.Typ mit je 1 bis {BezeichnerDeckel} Zeichen)");

        // Der Name ist <datenbank>.<schema>.<typ> mit leeren Teilen für Weggelassenes (MS-TDS 2.2.5.7.4).
        return teile.Length switch
        {
            1 => new(string.Empty, string.Empty, teile[0]),
            2 => new(string.Empty, teile[0], teile[1]),
            _ => new(teile[0], teile[1], teile[2]),
        };
    }

    /// <summary>
    /// Die Deklaration im tSQL-Format: der Typ einer Variablen oder eines Parameters.
    /// </summary>
    public static string Deklaration(TdsTypWahl w)
        => w.Typ switch
        {
            TdsType.BigInt => "bigint",
            TdsType.Bit => "bit",
            TdsType.Date => "date",
            TdsType.DateTime => "datetime",
            TdsType.Float => "float",
            TdsType.Image => "image",
            TdsType.Int => "int",
            TdsType.Money => "money",
            TdsType.NText => "ntext",
            TdsType.Real => "real",
            TdsType.SmallDateTime => "smalldatetime",
            TdsType.SmallInt => "smallint",
            TdsType.SmallMoney => "smallmoney",
            TdsType.Text => "text",
            TdsType.TinyInt => "tinyint",
            TdsType.UniqueIdentifier => "uniqueidentifier",
            TdsType.Variant => "sql_variant",
            TdsType.Xml => "xml",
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
            TdsType.Udt => Eingeklammert(w.Udt!),
            TdsType.Structured => w.Tabelle!.Name.Name.Length > 0
                ? Eingeklammert(w.Tabelle.Name) + " READONLY"
                : throw new ArgumentException("Ein Tabellenwert in einem Textbefehl (sp_executesql) braucht TypeName; " +
                    "nur eine Prozedur kennt den Tabellentyp selbst.", nameof(w)),
            _ => throw new ArgumentOutOfRangeException(nameof(w)),
        };

    /// <summary>
    /// Invariant culture keeps the declaration text the same in every culture.
    /// </summary>
    private static string Zahlen(string name, int a)
        => string.Create(CultureInfo.InvariantCulture, $"{name}({a})");

    private static string Zahlen(string name, int a, int b)
        => string.Create(CultureInfo.InvariantCulture, $"{name}({a},{b})");

    /// <summary>Der dreiteilige Name, mit eckigen Klammern gequotet (die innere Klammer verdoppelt, Regel des Servers).</summary>
    private static string Eingeklammert(TdsUdtName n)
    {
        var sb = new StringBuilder();
        // Empty parts are left out, e.g. ("", "dbo", "Typ") gives [dbo].[Typ]. A ']' inside a part
        // is doubled, so a]b gives [a]]b].
        foreach (var teil in new[] { n.Datenbank, n.Schema, n.Name })
            if (teil.Length > 0)
                sb.Append(sb.Length > 0 ? ".[" : "[").Append(teil.Replace("]", "]]", StringComparison.Ordinal)).Append(']');
        return sb.ToString();
    }

    /// <summary>
    /// Schreibt die <b>Typinformation</b> der Wahl (MS-TDS 2.2.5.5.1.2), hinter dem Namen des Parameters.
    /// </summary>
    /// <param name="sortierung">
    /// Sortierung der Zeichenkette; ohne Angabe die der Sitzung.
    /// </param>
    public static void Typinfo(TdsSchreiber s, TdsTypWahl w, TdsSitzung sitzung, byte[]? sortierung = null)
    {
        switch (w.Typ)
        {
            case TdsType.Bit: s.Byte(0x68); s.Byte(1); break;
            case TdsType.TinyInt: s.Byte(0x26); s.Byte(1); break;
            case TdsType.SmallInt: s.Byte(0x26); s.Byte(2); break;
            case TdsType.Int: s.Byte(0x26); s.Byte(4); break;
            case TdsType.BigInt: s.Byte(0x26); s.Byte(8); break;
            case TdsType.Real: s.Byte(0x6D); s.Byte(4); break;
            case TdsType.Float: s.Byte(0x6D); s.Byte(8); break;
            case TdsType.Money: s.Byte(0x6E); s.Byte(8); break;
            case TdsType.SmallMoney: s.Byte(0x6E); s.Byte(4); break;
            case TdsType.DateTime: s.Byte(0x6F); s.Byte(8); break;
            case TdsType.SmallDateTime: s.Byte(0x6F); s.Byte(4); break;
            case TdsType.UniqueIdentifier: s.Byte(0x24); s.Byte(16); break;
            case TdsType.Date: s.Byte(0x28); break;

            case TdsType.Time:
                s.Byte(0x29); s.Byte(w.Skalierung);
                break;
            case TdsType.DateTime2:
                s.Byte(0x2A); s.Byte(w.Skalierung);
                break;
            case TdsType.DateTimeOffset:
                s.Byte(0x2B); s.Byte(w.Skalierung);
                break;

            case TdsType.Decimal:
                // The length byte is the data bytes plus one sign byte, e.g. precision 18 gives 8
                // + 1 = 9. Dezimalwert must write the same count.
                s.Byte(0x6C); s.Byte((byte)(Zahlbytes(w.Genauigkeit) + 1)); s.Byte(w.Genauigkeit); s.Byte(w.Skalierung);
                break;

            case TdsType.Char or TdsType.NChar or TdsType.NVarChar or TdsType.VarChar:
            {
                var breit = w.Typ is TdsType.NChar or TdsType.NVarChar;
                s.Byte(w.Typ switch
                {
                    TdsType.Char => (byte)0xAF,
                    TdsType.VarChar => (byte)0xA7,
                    TdsType.NVarChar => (byte)0xE7,
                    _ => (byte)0xEF, // NChar
                });

                // FFFF ⇒ die lange Form (PLP) mit 8-Byte-Länge vor jedem Wert.
                s.U16(w.Groesse < 0 ? 0xFFFF : breit ? w.Groesse * 2 : w.Groesse);

                // Only the character types carry collation bytes after the length; binary has
                // none.
                s.Bytes(sortierung ?? sitzung.Sortierung);
                break;
            }

            case TdsType.Binary or TdsType.VarBinary:
                s.Byte(w.Typ == TdsType.VarBinary ? (byte)0xA5 : (byte)0xAD);
                s.U16(w.Groesse < 0 ? 0xFFFF : w.Groesse);
                break;

            case TdsType.Text: s.Byte(0x23); s.I32(w.Groesse); s.Bytes(sitzung.Sortierung); break;
            case TdsType.NText: s.Byte(0x63); s.I32(w.Groesse); s.Bytes(sitzung.Sortierung); break;
            case TdsType.Image: s.Byte(0x22); s.I32(w.Groesse); break;

            case TdsType.Xml: s.Byte(0xF1); s.Byte(0); break;      // kein Schemaname, keine Sammlung
            case TdsType.Variant: s.Byte(0x62); s.I32(8009); break;

            case TdsType.Udt:
                // Typinformation eines UDT (MS-TDS 2.2.5.5.1.2, UDTTYPE) mit dem dreiteiligen Typnamen
                // (MS-TDS 2.2.5.7.4): Datenbank, Schema und Name als B_VARCHAR.
                s.Byte(0xF0);
                s.BText(w.Udt!.Datenbank);
                s.BText(w.Udt.Schema);
                s.BText(w.Udt.Name);
                break;

            case TdsType.Structured:
                // Tabellenwert: die TVP_TYPE_INFO-Form (MS-TDS 2.2.5.5.1.2, TVPTYPE)
                w.Tabelle!.SchreibeTypinfo(s, sitzung);
                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(w));
        }
    }

    /// <summary>
    /// Schreibt den Wert der Wahl (die Form der Wahl bestimmt, was gültige Werte sind).
    /// </summary>
    /// <remarks>
    /// Wert <see cref="DBNull"/> oder <c>null</c> = NULL mit der Breite des Typs. Zeichenketten dürfen eine
    /// CLR-Zeichenkette, ein Zeichenfeld, <see cref="IFormattable"/> (⇒ invariant) oder <see cref="object.ToString"/>
    /// sein. Binärwerte <see cref="byte"/>-Feld, <see cref="ReadOnlyMemory{Byte}"/>, <see cref="Memory{Byte}"/> oder
    /// <see cref="ArraySegment{Byte}"/>.
    /// </remarks>
    public static void Wert(TdsSchreiber s, TdsTypWahl w, TdsParameter p, TdsSitzung sitzung)
    {
        // A table-valued parameter writes its rows before the NULL check, so it never goes through
        // NullWert.
        if (w.Tabelle is { } tabelle)
        {
            tabelle.SchreibeZeilen(s, sitzung);
            return;
        }

        var v = Inhalt(p);
        if (v is null)
        {
            NullWert(s, w);
            return;
        }

        switch (w.Typ)
        {
            case TdsType.Bit:
                s.Byte(1);
                s.Byte((byte)(Wandle<bool>(v, p, Logisch) ? 1 : 0));
                break;

            case TdsType.TinyInt: Ganz(s, v, 1, 0, byte.MaxValue, p); break;
            case TdsType.SmallInt: Ganz(s, v, 2, short.MinValue, short.MaxValue, p); break;
            case TdsType.Int: Ganz(s, v, 4, int.MinValue, int.MaxValue, p); break;
            case TdsType.BigInt: Ganz(s, v, 8, long.MinValue, long.MaxValue, p); break;

            case TdsType.Real:
                s.Byte(4);
                BinaryPrimitives.WriteSingleLittleEndian(s.Platz(4), (float)Wandle<double>(v, p, Gleitkomma));
                break;
            case TdsType.Float:
                s.Byte(8);
                BinaryPrimitives.WriteDoubleLittleEndian(s.Platz(8), Wandle<double>(v, p, Gleitkomma));
                break;

            case TdsType.Money or TdsType.SmallMoney:
                Geld(s, v, w.Typ == TdsType.Money, p);
                break;

            case TdsType.Decimal:
                Dezimalwert(s, v, w, p);
                break;

            case TdsType.UniqueIdentifier:
                s.Byte(16);
                Wandle<Guid>(v, p, Eindeutig).TryWriteBytes(s.Platz(16));
                break;

            case TdsType.DateTime: AltesDatum(s, v, p, false); break;
            case TdsType.SmallDateTime: AltesDatum(s, v, p, true); break;

            case TdsType.Date:
                s.Byte(3);
                // Integer division drops the time of day; the count runs from 0001-01-01 and takes
                // three bytes.
                Tage(s.Platz(3), Wandle<DateTime>(v, p, Zeitpunkt).Ticks / TimeSpan.TicksPerDay);
                break;

            case TdsType.Time:
                Uhrzeit(s, Wandle<TimeSpan>(v, p, Dauer), w.Skalierung, p);
                break;

            case TdsType.DateTime2:
                DatumUndZeit(s, Wandle<DateTime>(v, p, Zeitpunkt), w.Skalierung, p);
                break;

            case TdsType.DateTimeOffset:
                // A plain DateTime gets its offset from its Kind: UTC gives zero, and local or
                // unspecified gives the local offset.
                MitVersatz(s, v is DateTimeOffset dto ? dto : new DateTimeOffset(Wandle<DateTime>(v, p, Zeitpunkt)), w.Skalierung, p);
                break;

            case TdsType.Char or TdsType.VarChar:
                Zeichen(s, v, w, p, sitzung.Zeichensatz, breit: false);
                break;

            case TdsType.NChar or TdsType.NVarChar:
                // nchar/nvarchar always use UTF-16, whatever the session encoding is.
                Zeichen(s, v, w, p, Encoding.Unicode, breit: true);
                break;

            case TdsType.Binary or TdsType.VarBinary:
                Binaer(s, v, w, p);
                break;

            case TdsType.Text:
                LangerWert(s, v, p, w.Groesse, sitzung.Zeichensatz);
                break;

            case TdsType.NText:
                LangerWert(s, v, p, w.Groesse, Encoding.Unicode);
                break;

            case TdsType.Image:
                LangerWert(s, v, p, w.Groesse, null);
                break;

            case TdsType.Xml:
                // XML als UTF-16 in der langen Form (PLP)
                Plp(s, Encoding.Unicode.GetBytes(Text(v)));
                break;

            case TdsType.Udt:
                // UDT als langer Wert (PLP, MS-TDS 2.2.5.4.4): Länge(UInt64) ‖ Brocken ‖ UInt32(0)
                Plp(s, Bytes(v, p).Span);
                break;

            case TdsType.Variant:
                Variante(s, v, p, sitzung);
                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(w));
        }
    }

    /// <summary>
    /// NULL mit der Breite des Typs (MS-TDS 2.2.5.5.1.8): PLP-NULL bei (n)var* (max), xml und UDT; 0xFFFF bei der
    /// kurzen Form der Zeichen- und Binärtypen; -1 bei text/ntext/image; 0 bei sql_variant; sonst ein Nullbyte.
    /// </summary>
    private static void NullWert(TdsSchreiber s, TdsTypWahl w)
    {
        switch (w.Typ)
        {
            // Order matters: the (max) forms and xml/udt must match first, because they use the
            // 8-byte PLP NULL instead of the 2-byte one.
            case TdsType.NVarChar or TdsType.VarChar or TdsType.VarBinary when w.Groesse < 0:
            case TdsType.Udt or TdsType.Xml:
                s.U64(0xFFFFFFFFFFFFFFFF);
                break;

            case TdsType.NVarChar or TdsType.VarChar or TdsType.VarBinary or TdsType.NChar or TdsType.Char or TdsType.Binary when w.Groesse >= 0:
                s.U16(0xFFFF);
                break;

            case TdsType.Image or TdsType.Text or TdsType.NText:
                s.I32(-1);
                break;

            case TdsType.Variant:
                s.I32(0); // Null-Wert von sql_variant: Länge 0
                break;

            default:
                s.Byte(0);
                break;
        }
    }

    /// <summary>Wandelt mit verständlicher Fehlernachricht statt der nackten Laufzeitausnahme.</summary>
    private static T Wandle<T>(object v, TdsParameter p, Func<object, T> umwandlung)
    {
        // Only conversion failures become a parameter error; other exceptions pass through
        // unchanged.
        try { return umwandlung(v); }
        catch (Exception e) when (e is InvalidCastException or FormatException or OverflowException)
        {
            throw Fehler(p, $"„{v}“ lässt sich nicht in {Typname(p)} wandeln", e);
        }
    }
}

/// <summary>
/// Die Kodierung der Werte (MS-TDS 2.2.5.5.1.8).
/// </summary>
internal static partial class TdsWerteSchreiber
{
    private static long Ganzzahl(object v)
        => v switch
        {
            long i => i,
            int i => i,
            short i => i,
            byte i => i,
            Enum e => Convert.ToInt64(e, CultureInfo.InvariantCulture), // der abgelegte Wert, nicht der Name
            IConvertible c => c.ToInt64(CultureInfo.InvariantCulture),
            _ => throw new InvalidCastException(),
        };

    private static double Gleitkomma(object v)
        => v switch
        {
            double d => d,
            float f => f,
            IConvertible c => c.ToDouble(CultureInfo.InvariantCulture),
            _ => throw new InvalidCastException(),
        };

    private static bool Logisch(object v)
        => v is bool b ? b : v is IConvertible c ? c.ToBoolean(CultureInfo.InvariantCulture) : throw new InvalidCastException();

    private static decimal Dezimal(object v)
        => v is decimal d ? d : v is IConvertible c ? c.ToDecimal(CultureInfo.InvariantCulture) : throw new InvalidCastException();

    private static DateTime Zeitpunkt(object v)
        => v switch
        {
            DateTime d => d,
            DateTimeOffset o => o.DateTime,
            IConvertible c => c.ToDateTime(CultureInfo.InvariantCulture),
            _ => throw new InvalidCastException(),
        };

    private static TimeSpan Dauer(object v)
        => v switch
        {
            TimeSpan t => t,
            DateTime d => d.TimeOfDay,
            DateTimeOffset o => o.TimeOfDay,
            string s => TimeSpan.Parse(s, CultureInfo.InvariantCulture),
            _ => throw new InvalidCastException(),
        };

    private static Guid Eindeutig(object v)
        => v switch
        {
            Guid g => g,
            string s => Guid.Parse(s, CultureInfo.InvariantCulture),
            byte[] b when b.Length == 16 => new(b), // die ersten drei Felder little-endian
            _ => throw new InvalidCastException(),
        };

    /// <summary>Geldbetrag als Ganzzahl x 10^-4 (decimal.ToOACurrency = exakt dieses Verfahren).</summary>
    private static long Geldbetrag(object v)
        => decimal.ToOACurrency(decimal.Round(Dezimal(v), 4, MidpointRounding.AwayFromZero));

    private static void Ganz(TdsSchreiber s, object v, int breite, long min, long max, TdsParameter p)
    {
        var i = Wandle<long>(v, p, Ganzzahl);
        if (i < min || i > max)
            throw Fehler(p, $"{i} liegt ausserhalb von {Typname(p)} ({min} bis {max})");

        // One length byte, then the value little-endian. The range check above keeps the narrowing
        // casts below from truncating.
        s.Byte((byte)breite);
        var z = s.Platz(breite);
        switch (breite)
        {
            // tinyint is unsigned, 0 to 255.
            case 1: z[0] = (byte)i; break;
            case 2: BinaryPrimitives.WriteInt16LittleEndian(z, (short)i); break;
            case 4: BinaryPrimitives.WriteInt32LittleEndian(z, (int)i); break;
            default: BinaryPrimitives.WriteInt64LittleEndian(z, i); break;
        }
    }

    private static void Geld(TdsSchreiber s, object v, bool gross, TdsParameter p)
    {
        var betrag = Wandle<long>(v, p, Geldbetrag);
        // smallmoney holds the amount in 10^-4 units as an Int32, so the largest value is
        // 214748.3647.
        if (!gross && betrag is < int.MinValue or > int.MaxValue)
            throw Fehler(p, $"„{v}“ liegt ausserhalb von smallmoney");

        if (gross)
        {
            // zuerst die oberen 32 Bit, dann die unteren
            s.Byte(8);
            s.I32((int)(betrag >> 32));
            s.I32((int)betrag);
        }
        else
        {
            s.Byte(4);
            s.I32((int)betrag);
        }
    }

    private static void Dezimalwert(TdsSchreiber s, object v, TdsTypWahl w, TdsParameter p)
    {
        var zahl = Wandle<decimal>(v, p, Dezimal);
        var bytes = Zahlbytes(w.Genauigkeit);

        // The same length as in Typinfo: Zahlbytes of the chosen precision plus the sign byte, not
        // the size the value needs.
        s.Byte((byte)(bytes + 1));
        SchreibeDezimal(s.Platz(bytes + 1), zahl, w.Genauigkeit, w.Skalierung, p);
    }

    /// <summary>
    /// Schreibt decimal/numeric: ein Vorzeichenbyte (1 positiv, 0 negativ), dann den auf
    /// <paramref name="skal"/> Stellen gerundeten Betrag als ganze Zahl, little-endian.
    /// </summary>
    private static void SchreibeDezimal(Span<byte> ziel, decimal zahl, byte gen, byte skal, TdsParameter p)
    {
        Span<int> teile = stackalloc int[4];
        decimal.GetBits(zahl, teile);
        var betrag = ((UInt128)(uint)teile[2] << 64) | ((UInt128)(uint)teile[1] << 32) | (uint)teile[0];
        var stellen = (teile[3] >> 16) & 0xFF;
        if (skal < stellen)
        {
            // Kaufmännisch gerundet, wie decimal.Round mit AwayFromZero.
            var teiler = Zehnerpotenz[stellen - skal];
            var rest = betrag % teiler;
            betrag /= teiler;
            if (rest * 2 >= teiler) betrag++;
        }
        else
        {
            // 10^38 passt noch in UInt128; was darüber hinausgeht, passt in keine Genauigkeit.
            try { betrag = checked(betrag * Zehnerpotenz[skal - stellen]); }
            catch (OverflowException e) { throw Fehler(p, $"{zahl} passt nicht in decimal({gen},{skal})", e); }
        }
        if (betrag >= Zehnerpotenz[gen])
            throw Fehler(p, $"{zahl} passt nicht in decimal({gen},{skal})");
        ziel[0] = (byte)(zahl < 0 ? 0 : 1);
        for (var i = 1; i < ziel.Length; i++)
        {
            ziel[i] = (byte)betrag;
            betrag >>= 8;
        }
    }

    /// <summary>datetime über SqlDateTime (Tage und Ticks, 1753-9999); smalldatetime als Tage und Minuten (1900-2079).</summary>
    private static void AltesDatum(TdsSchreiber s, object v, TdsParameter p, bool klein)
    {
        var zeit = Wandle<DateTime>(v, p, Zeitpunkt);

        // SqlDateTime rounds to datetime's own tick and supplies days and ticks since 1900. Its
        // range exception becomes a parameter error.
        if (!klein)
        {
            SqlDateTime wert;
            try { wert = new(zeit); }
            catch (SqlTypeException e) { throw Fehler(p, $"{zeit:O} liegt ausserhalb von datetime (1753 bis 9999)", e); }

            s.Byte(8);
            s.I32(wert.DayTicks);
            s.I32(wert.TimeTicks);
            return;
        }

        // smalldatetime: Tage seit 1900-01-01 und Minutenzahl des Tages; die halbe Minute rundet auf (Überlauf auf
        // den folgenden Tag).
        var tage = (zeit.Date - new DateTime(1900, 1, 1)).Days;
        // A half minute rounds up, so 23:59:30 gives 1440, which becomes minute 0 of the next day
        // below.
        var minuten = (long)Math.Round(zeit.TimeOfDay.TotalMinutes, MidpointRounding.AwayFromZero);
        if (minuten == 1440)
        {
            tage++;
            minuten = 0;
        }

        // The range check comes after the carry, so a value rounded past the last day is rejected.
        // Days before 1900-01-01 are negative and also fail.
        if (tage is < 0 or > ushort.MaxValue)
            throw Fehler(p, $"{zeit:O} liegt ausserhalb von smalldatetime (1900 bis 2079)");

        s.Byte(4);
        BinaryPrimitives.WriteUInt16LittleEndian(s.Platz(2), (ushort)tage);
        BinaryPrimitives.WriteUInt16LittleEndian(s.Platz(2), (ushort)minuten);
    }

    private static void Tage(Span<byte> ziel, long tage)
    {
        ziel[0] = (byte)tage;
        ziel[1] = (byte)(tage >> 8);
        ziel[2] = (byte)(tage >> 16);
    }

    /// <summary>Bytes eines Zeitwertes bei der gegebenen Skalierung (MS-TDS: 3/4/5 Byte).</summary>
    private static int Zeitbytes(int skalierung) => skalierung <= 2 ? 3 : skalierung <= 4 ? 4 : 5;

    /// <summary>
    /// Die Ticks des Tages in Einheiten der Skalierung, gerundet. Erreicht das Runden den folgenden Tag, wird die
    /// Zeit 0 und der Überlauf gemeldet; der Aufrufer zählt ihn als Tag dazu.
    /// </summary>
    private static long Zeiteinheiten(long ticksDesTages, int skalierung, out bool naechsterTag)
    {
        // The unit is 10^(7−scale) ticks, e.g. 1 tick at scale 7 and 10000000 ticks at scale 0.
        // The scale must lie in 0 to 7, which Bestimme enforces.
        var takt = TimeSpan.TicksPerSecond / (long)Zehnerpotenz[skalierung];
        // Adding half a unit before the integer division rounds half up, e.g. 15000 ticks at scale
        // 3 becomes 2 units.
        var einheiten = (ticksDesTages + takt / 2) / takt;

        // The carry test comes after rounding, because rounding can reach midnight. At scale 3 the
        // unit is 10000 ticks. 23:59:59.9996 is 863999996000 ticks, which rounds to 86400000
        // units, and 86400000 × 10000 equals TicksPerDay. So the time becomes 0 and the caller
        // adds a day.
        naechsterTag = einheiten * takt >= TimeSpan.TicksPerDay;
        return naechsterTag ? 0 : einheiten;
    }

    private static void SchreibeZeit(Span<byte> ziel, long einheiten)
    {
        for (var i = 0; i < ziel.Length; i++, einheiten >>= 8)
            ziel[i] = (byte)einheiten;
    }

    private static void Uhrzeit(TdsSchreiber s, TimeSpan zeit, int skalierung, TdsParameter p)
    {
        if (zeit.Ticks is < 0 or >= TimeSpan.TicksPerDay)
            throw Fehler(p, $"{zeit} liegt ausserhalb von time (0 bis unter 24 Stunden)");

        // Scale 0–2 takes 3 bytes, 3–4 takes 4 and 5–7 takes 5. The largest unit count per scale
        // fits, e.g. 8640000 < 2^24 at scale 2.
        var bytes = Zeitbytes(skalierung);
        s.Byte((byte)bytes);
        // This division truncates instead of rounding. Because the ticks are checked to be under
        // one day, the result never reaches the next day.
        SchreibeZeit(s.Platz(bytes), zeit.Ticks / (TimeSpan.TicksPerSecond / (long)Zehnerpotenz[skalierung]));
    }

    private static void DatumUndZeit(TdsSchreiber s, DateTime zeit, int skalierung, TdsParameter p)
    {
        var tage = zeit.Ticks / TimeSpan.TicksPerDay;
        var einheiten = Zeiteinheiten(zeit.Ticks % TimeSpan.TicksPerDay, skalierung, out var ueberlauf);
        // The day carried over by rounding counts before the range check, so 9999-12-31
        // 23:59:59.9999999 at a small scale fails instead of wrapping.
        tage += ueberlauf ? 1 : 0;

        // The three-byte day count runs from 0001-01-01. TageBis9999 is the last accepted day.
        if (tage > TageBis9999)
            throw Fehler(p, $"{zeit:O} liegt nach dem Runden ausserhalb von {Typname(p)}");

        var bytes = Zeitbytes(skalierung);
        // One length byte covers the time bytes plus three date bytes, then plus two offset bytes
        // for datetimeoffset.
        s.Byte((byte)(bytes + 3));
        SchreibeZeit(s.Platz(bytes), einheiten);
        Tage(s.Platz(3), tage);
    }

    private static void MitVersatz(TdsSchreiber s, DateTimeOffset wert, int skalierung, TdsParameter p)
    {
        var ort = wert.UtcDateTime; // die Zeit in UTC, dazu der Versatz
        var tage = ort.Ticks / TimeSpan.TicksPerDay;
        var einheiten = Zeiteinheiten(ort.Ticks % TimeSpan.TicksPerDay, skalierung, out var ueberlauf);
        tage += ueberlauf ? 1 : 0;

        if (tage > TageBis9999)
            throw Fehler(p, $"{wert:O} liegt nach dem Runden ausserhalb von datetimeoffset");

        var bytes = Zeitbytes(skalierung);
        s.Byte((byte)(bytes + 5));
        SchreibeZeit(s.Platz(bytes), einheiten);
        Tage(s.Platz(3), tage);
        // DateTimeOffset offsets are whole minutes within ±14 hours, so the Int16 cast is exact.
        BinaryPrimitives.WriteInt16LittleEndian(s.Platz(2), (short)wert.Offset.TotalMinutes);
    }

    /// <summary>Der Wert als Zeichenkette (<see cref="IFormattable"/> invariant, sonst <see cref="object.ToString"/>).</summary>
    private static string Text(object v) => v switch
    {
        string s => s,
        char[] c => new string(c),
        char c => c.ToString(),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString() ?? string.Empty,
    };

    /// <summary>Bytewert eines Parameters (byte-Feld, ReadOnlyMemory(byte), Memory(byte) oder ArraySegment(byte)).</summary>
    private static ReadOnlyMemory<byte> Bytes(object v, TdsParameter p) => v switch
    {
        byte[] b => b,
        ReadOnlyMemory<byte> m => m,
        Memory<byte> m => m,
        ArraySegment<byte> a => a,
        _ => throw Fehler(p, $"{v.GetType().Name} lässt sich nicht in {Typname(p)} wandeln"),
    };

    /// <summary>
    /// char/nchar/varchar/nvarchar: die Bytes mit UInt16-Länge; (max) als langer Wert.
    /// Eine zu kurze Angabe ist ein Irrtum des Aufrufers, kein Grund zum stillen Beschneiden.
    /// </summary>
    private static void Zeichen(TdsSchreiber s, object v, TdsTypWahl w, TdsParameter p, Encoding kodierung, bool breit)
    {
        var text = Text(v);

        // langer Wert (PLP) mit bekannter Länge
        if (w.Groesse < 0)
        {
            PlpText(s, text, kodierung);
            return;
        }

        // Computed before the check because varchar/char limits count bytes, while the prefix
        // always holds bytes.
        var bytes = kodierung.GetByteCount(text);
        // n-types compare characters and others compare bytes, so nvarchar(10) accepts 10
        // characters, written as 20 bytes.
        if ((breit ? text.Length : bytes) > w.Groesse)
            throw Fehler(p, $"der Wert ist {(breit ? text.Length : bytes)} {(breit ? "Zeichen" : "Byte")} lang, " +
                $"erlaubt sind {w.Groesse} ({Deklaration(w)})");

        s.U16(bytes);
        kodierung.GetBytes(text.AsSpan(), s.Platz(bytes));
    }

    /// <summary>binary/varbinary: die Bytes mit UInt16-Länge; (max) als langer Wert.</summary>
    private static void Binaer(TdsSchreiber s, object v, TdsTypWahl w, TdsParameter p)
    {
        var bytes = Bytes(v, p).Span;

        // langer Wert (PLP) mit bekannter Länge
        if (w.Groesse < 0)
        {
            Plp(s, bytes);
            return;
        }

        if (bytes.Length > w.Groesse)
            throw Fehler(p, $"der Wert ist {bytes.Length} Byte lang, erlaubt sind {w.Groesse} ({Deklaration(w)})");

        s.U16(bytes.Length);
        s.Bytes(bytes);
    }

    /// <summary>Lange (PLP) Werte: Gesamtlänge als UInt64, ein Brocken mit UInt32-Länge, dann der leere Schlussbrocken.</summary>
    internal static void Plp(TdsSchreiber s, ReadOnlySpan<byte> bytes)
    {
        // The total length is known up front, so the value goes in one chunk. An empty value gives
        // length 0 and only the terminator, which differs from the all-ones PLP NULL.
        s.U64((ulong)bytes.Length);
        if (bytes.Length > 0)
        {
            s.I32(bytes.Length);
            s.Bytes(bytes);
        }
        // The zero-length chunk ends the value; without it the server keeps reading chunks.
        s.I32(0);
    }

    /// <summary>Wie Plp, aber aus der Zeichenkette in der gegebenen Kodierung.</summary>
    public static void PlpText(TdsSchreiber s, string text, Encoding kodierung)
    {
        var bytes = kodierung.GetByteCount(text);
        s.U64((ulong)bytes);
        if (bytes > 0)
        {
            s.I32(bytes);
            kodierung.GetBytes(text.AsSpan(), s.Platz(bytes));
        }
        s.I32(0);
    }

    /// <summary>text/ntext/image: 0xFFFFFFFF = NULL.</summary>
    /// <remarks>
    /// Länge als Int32, dann die Bytes; text in der Kodierung der Sitzung, ntext UTF-16, image die Bytes selbst.
    /// </remarks>
    private static void LangerWert(TdsSchreiber s, object v, TdsParameter p, int laenge, Encoding? kodierung)
    {
        // The length comes from Bestimme and must equal the bytes GetBytes produces. That holds
        // only if Bestimme counted with the same encoding: the session encoding for text, and two
        // bytes per char for ntext.
        s.I32(laenge);

        if (kodierung is null)
        {
            s.Bytes(Bytes(v, p).Span);
            return;
        }

        // Platz takes exactly laenge bytes, so the encoded text must fill them.
        kodierung.GetBytes(Text(v).AsSpan(), s.Platz(laenge));
    }

    /// <summary>
    /// sql_variant (MS-TDS 2.2.5.5.1.8): Länge(4) ‖ Basistypnummer(1) ‖ Anzahl der Eigenschaftsbyte(1) ‖
    /// Eigenschaftsbyte ‖ Rohwert im Format des Basistyps.
    /// </summary>
    /// <remarks>
    /// nvarchar trägt als Eigenschaften die Sortierung und die Höchstlänge, varbinary nur die Höchstlänge;
    /// decimal Genauigkeit und Skalierung, die Zeittypen die Skalierung. Andere Basistypen sind ein Fehler.
    /// </remarks>
    private static void Variante(TdsSchreiber s, object v, TdsParameter p, TdsSitzung sitzung)
    {
        var rumpf = new TdsSchreiber(256);

        // The inner parameter is built from the name and value alone, so Size, Precision and Scale
        // of p do not carry over into the variant.
        var innerer = new TdsParameter(p.ParameterName, v);
        var typ = innerer.TdsType;
        // Bestimme runs before the branch, so an invalid value is rejected even on the
        // nvarchar/varbinary path, which does not use wahl.
        var wahl = Bestimme(innerer, sitzung.Zeichensatz);

        if (typ is TdsType.NVarChar or TdsType.VarBinary)
        {
            // nvarchar mit Sortierung, dazu die Höchstlänge als UInt16
            var lang = typ == TdsType.NVarChar ? Text(v).Length * 2 : Bytes(v, p).Length;
            // This length is in bytes, so nvarchar allows at most 4000 characters here.
            if (lang > 8000)
                throw Fehler(p, $"ein sql_variant fasst höchstens 8000 Byte, der Wert hat {lang}");

            rumpf.Byte(typ == TdsType.NVarChar ? (byte)0xE7 : (byte)0xA5);
            // 7 is five collation bytes plus the two-byte maximum length; this count holds only if
            // Sortierung has five bytes. varbinary carries only the two-byte maximum length.
            rumpf.Byte((byte)(typ == TdsType.NVarChar ? 7 : 2));

            if (typ == TdsType.NVarChar)
                rumpf.Bytes(sitzung.Sortierung);

            rumpf.U16(8000);
            if (typ == TdsType.NVarChar)
                rumpf.Unicode(Text(v));
            else
                rumpf.Bytes(Bytes(v, p).Span);
        }
        else
        {
            var kopf = new TdsSchreiber(256);
            // The value is written as its own base type into a separate buffer. The length byte
            // Wert prepends is dropped when copying.
            Wert(kopf, wahl, innerer, sitzung);

            var eigenschaften = typ switch
            {
                TdsType.Time or TdsType.DateTime2 or TdsType.DateTimeOffset => new[] { wahl.Skalierung },
                TdsType.Decimal => new[] { wahl.Genauigkeit, wahl.Skalierung },
                _ => Array.Empty<byte>(),
            };

            rumpf.Byte(typ switch
            {
                TdsType.Bit => (byte)0x32,
                TdsType.TinyInt => (byte)0x30,
                TdsType.SmallInt => (byte)0x34,
                TdsType.Int => (byte)0x38,
                TdsType.BigInt => (byte)0x7F,
                TdsType.Real => (byte)0x3B,
                TdsType.Float => (byte)0x3E,
                TdsType.Decimal => (byte)0x6C,
                TdsType.UniqueIdentifier => (byte)0x24,
                TdsType.Time => (byte)0x29,
                TdsType.DateTime2 => (byte)0x2A,
                TdsType.DateTimeOffset => (byte)0x2B,
                _ => throw Fehler(p, $"{v.GetType().Name} lässt sich nicht als sql_variant senden"),
            });
            rumpf.Byte((byte)eigenschaften.Length);
            rumpf.Bytes(eigenschaften);
            rumpf.Bytes(kopf.Geschrieben.Span.Slice(1)); // ohne das Längenbyte, das Wert vorangestellt hat
        }

        // The leading length counts the base type byte, the property count, the properties and the
        // raw value, but not itself.
        s.I32(rumpf.Laenge);
        s.Bytes(rumpf.Geschrieben.Span);
    }

    /// <summary>Parametername mit @-Präfix (ein leerer Name bleibt leer).</summary>
    public static string Name(TdsParameter p)
        => p.ParameterName.StartsWith('@') || p.ParameterName.Length == 0 ? p.ParameterName : "@" + p.ParameterName;

    /// <summary>Der Leitungstyp für die Fehlernachrichten.</summary>
    private static string Typname(TdsParameter p) => p.TdsType.ToString().ToLowerInvariant();

    /// <summary>
    /// <see cref="ArgumentException"/> mit dem Parameter als Bezug.
    /// </summary>
    internal static ArgumentException Fehler(TdsParameter p, string grund, Exception? ursache = null)
        => new($"Parameter {Name(p)}: {grund}.", p.ParameterName, ursache);

    private static UInt128[] ErzeugeZehnerpotenzen()
    {
        // 39 entries, 10^0 to 10^38, one per decimal precision. 10^38 still fits in UInt128.
        var potenzen = new UInt128[39];
        potenzen[0] = UInt128.One;
        for (var i = 1; i < potenzen.Length; i++)
            potenzen[i] = potenzen[i - 1] * 10u;
        return potenzen;
    }

    private static readonly UInt128[] Zehnerpotenz = ErzeugeZehnerpotenzen();
}
