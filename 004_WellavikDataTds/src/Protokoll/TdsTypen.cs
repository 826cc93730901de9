using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Data.SqlTypes;
using System.Text;

namespace Wellavik.Data.Tds.Protokoll;

/// <summary>
/// Listet und versteht die Datentypen, die SQL Server im Ergebnis schickt.
/// </summary>
/// <remarks>
/// <para>
/// Der Protokollkopf liefert pro Spalte einen Typcode und dazu, je nach Art des
/// Typs, eine Hoechstlaenge, eine Genauigkeit, die Sortierung oder die Bezeichner
/// eines benutzerdefinierten Typs.
/// </para>
/// <para>
/// Die Wertbytes werden hierbei nie mitgelesen.
/// </para>
/// </remarks>
internal static partial class TdsTypen
{
    /// <summary>
    /// Die feste Wertlaenge, die SQL Server in assembly_qualified_name eintraegt.
    /// </summary>
    private const int AssemblyDeckel = 4000;

    /// <summary>
    /// Indexed by 7 minus the scale: scale 7 multiplies by 1 and scale 0 by 10000000.
    /// </summary>
    private static readonly long[] Zehnerpotenz =
        [1L, 10L, 100L, 1000L, 10000L, 100000L, 1000000L, 10000000L];

    private static string Bezeichner(
        ref TdsCursor c, int laenge, string was, int deckel = 128)
    {
        // The length is checked against the limit before any characters are read.
        c.Pruefe(laenge <= deckel, $"{was} mit {laenge} Zeichen");
        return c.Unicode(laenge);
    }

    /// <summary>
    /// Creating the cache registers the code-page provider before Lade can ever run. Without that
    /// provider, GetEncoding knows none of the 437, 850 or 125x pages.
    /// </summary>
    private static readonly ConcurrentDictionary<int, Encoding> Kodierungen = Anlegen();

    /// <summary>
    /// Liest die Typbeschreibung einer Spalte aus dem Kopf.
    /// </summary>
    /// <param name="c">Die Leseposition.</param>
    /// <param name="typ">Der Typcode.</param>
    public static void LiesTypinfo(ref TdsCursor c, byte typ, TdsSpalte s)
    {
        switch (typ)
        {
            case 0x30: Fest(s, TdsArt.TinyInt, 1); return;
            case 0x32: Fest(s, TdsArt.Bit, 1); return;
            case 0x34: Fest(s, TdsArt.SmallInt, 2); return;
            case 0x38: Fest(s, TdsArt.Int, 4); return;
            case 0x7F: Fest(s, TdsArt.BigInt, 8); return;
            case 0x3B: Fest(s, TdsArt.Real, 4); return;
            case 0x3E: Fest(s, TdsArt.Float, 8); return;
            case 0x3C: Fest(s, TdsArt.Money, 8); return;
            case 0x7A: Fest(s, TdsArt.SmallMoney, 4); return;
            case 0x3D: Fest(s, TdsArt.DateTime, 8); return;
            case 0x3A: Fest(s, TdsArt.SmallDateTime, 4); return;

            // date sends no length byte in its type description.
            case 0x28: // date
                LaengeImByte(s, TdsArt.Date);
                return;

            case 0x26: // intn
                {
                    byte laenge = c.Byte();
                    c.Pruefe(laenge is 1 or 2 or 4 or 8, $"intn({laenge})");
                    LaengeImByte(s, laenge switch
                    {
                        1 => TdsArt.TinyInt,
                        2 => TdsArt.SmallInt,
                        4 => TdsArt.Int,
                        _ => TdsArt.BigInt,
                    });
                    return;
                }

            case 0x68: // bitn
                // The declared length is skipped here. Each row carries its own length byte.
                c.Byte();
                LaengeImByte(s, TdsArt.Bit);
                return;

            case 0x24: // uniqueidentifier
                c.Byte();
                LaengeImByte(s, TdsArt.UniqueIdentifier);
                return;

            case 0x6D: // fltn
                // Width 4 means real; any other width is read as float.
                LaengeImByte(s, c.Byte() == 4 ? TdsArt.Real : TdsArt.Float);
                return;

            case 0x6E: // moneyn
                LaengeImByte(s, c.Byte() == 4 ? TdsArt.SmallMoney : TdsArt.Money);
                return;

            case 0x6F: // datetimn
                LaengeImByte(s, c.Byte() == 4 ? TdsArt.SmallDateTime : TdsArt.DateTime);
                return;

            case 0x6A: // decimaln
            case 0x6C: // numericn
                c.Byte();
                s.Genauigkeit = c.Byte();
                s.Skalierung = c.Byte();
                // Precision must be 1 to 38 and scale no larger than precision.
                c.Pruefe(s.Genauigkeit is > 0 and <= 38 && s.Skalierung <= s.Genauigkeit,
                    $"decimal({s.Genauigkeit},{s.Skalierung})");
                LaengeImByte(s, typ == 0x6A ? TdsArt.Decimal : TdsArt.Numeric);
                return;

            case 0x29: // time
            case 0x2A: // datetime2
            case 0x2B: // datetimeoffset
                // These types carry only a scale in the header. The byte width follows from it
                // through Zeitbytes.
                s.Skalierung = c.Byte();
                c.Pruefe(s.Skalierung <= 7, $"Skalierung {s.Skalierung}");
                LaengeImByte(s, typ switch
                {
                    0x29 => TdsArt.Time,
                    0x2A => TdsArt.DateTime2,
                    _ => TdsArt.DateTimeOffset,
                });
                return;

            case 0xA7: // varchar
            case 0xAF: // char
            case 0xE7: // nvarchar
            case 0xEF: // nchar
                {
                    ushort hoechst = c.U16();
                    System.ReadOnlySpan<byte> sortierung = c.Bytes(5);
                    // When the cursor ran short, the column is left without a type.
                    if (c.Fehlt) return;
                    s.Art = typ switch
                    {
                        0xA7 => TdsArt.VarChar,
                        0xAF => TdsArt.Char,
                        0xE7 => TdsArt.NVarChar,
                        _ => TdsArt.NChar,
                    };
                    s.Hoechst = hoechst;
                    // A maximum of 0xFFFF marks a max type, whose value comes in PLP chunks.
                    s.Laengenart = hoechst == 0xFFFF ? TdsLaengenart.Plp : TdsLaengenart.UShort;
                    // Only char and varchar need a code page. The n-types are always UTF-16.
                    s.Kodierung = typ is 0xA7 or 0xAF ? Kodierung(sortierung) : null;
                    // The spread copies the five bytes, so the column does not keep a span into
                    // the packet buffer.
                    s.Sortierung = [.. sortierung];
                    return;
                }

            case 0xA5: // varbinary
            case 0xAD: // binary
                {
                    ushort hoechst = c.U16();
                    s.Art = typ == 0xAD ? TdsArt.Binary : TdsArt.VarBinary;
                    s.Hoechst = hoechst;
                    s.Laengenart = hoechst == 0xFFFF ? TdsLaengenart.Plp : TdsLaengenart.UShort;
                    return;
                }

            case 0x23: // text
            case 0x63: // ntext
                {
                    // Skips the 4-byte maximum length.
                    c.Weiter(sizeof(int));
                    System.ReadOnlySpan<byte> sortierung = c.Bytes(5);
                    if (c.Fehlt) return;
                    s.Art = typ == 0x23 ? TdsArt.Text : TdsArt.NText;
                    s.Laengenart = TdsLaengenart.Textzeiger;
                    s.Hoechst = int.MaxValue;
                    s.Kodierung = typ == 0x23 ? Kodierung(sortierung) : null;
                    return;
                }

            case 0x22: // image
                c.Weiter(sizeof(int));
                s.Art = TdsArt.Image;
                s.Laengenart = TdsLaengenart.Textzeiger;
                s.Hoechst = int.MaxValue;
                return;

            case 0xF1: // xml
                // A nonzero byte means three schema names follow. The collection name has a 2-byte
                // length.
                if (c.Byte() != 0)
                {
                    s.XmlDatenbank = Bezeichner(ref c, c.Byte(), "xml-Datenbank");
                    s.XmlSchema = Bezeichner(ref c, c.Byte(), "xml-Schema");
                    s.XmlSammlung = Bezeichner(ref c, c.U16(), "xml-Schemasammlung");
                }
                s.Art = TdsArt.Xml;
                s.Laengenart = TdsLaengenart.Plp;
                // -1 means the length is unbounded.
                s.Hoechst = -1;
                return;

            case 0xF0: // udt
                s.UdtLaenge = c.U16();
                s.UdtDatenbank = Bezeichner(ref c, c.Byte(), "UDT-Datenbank");
                s.UdtSchema = Bezeichner(ref c, c.Byte(), "UDT-Schema");
                s.UdtName = Bezeichner(ref c, c.Byte(), "UDT-Name");
                // The assembly name may be up to 4000 characters; the other names may be up to
                // 128.
                s.UdtAssembly = Bezeichner(ref c, c.U16(), "UDT-Assembly", AssemblyDeckel);
                // The three-part name is built only when both database and schema are present;
                // otherwise it is the bare name.
                s.UdtTypname = s.UdtDatenbank.Length > 0 && s.UdtSchema.Length > 0
                    ? $"{s.UdtDatenbank}.{s.UdtSchema}.{s.UdtName}"
                    : s.UdtName;
                s.WellavikTyp = IstWellavikTyp(s.UdtAssembly);
                s.Art = TdsArt.Udt;
                s.Laengenart = TdsLaengenart.Plp;
                s.Hoechst = -1;
                return;

            case 0x62: // sql_variant
                c.Weiter(sizeof(int));
                s.Art = TdsArt.Variant;
                s.Laengenart = TdsLaengenart.Variante;
                return;

            default:
                // An unknown code is reported through Pruefe and the column stays unchanged.
                c.Pruefe(false, $"Datentyp 0x{typ:X2}");
                return;
        }
    }

    /// <summary>
    /// Liest die Laenge eines Wertes.
    /// </summary>
    /// <param name="s">Der Wert gehoert zu dieser Spalte.</param>
    /// <param name="c">Die Leseposition. Zeigt hinterher hinter den Wert.</param>
    /// <param name="stelle">Anfang des Wertes im gepufferten Paket.</param>
    /// <param name="laenge">Laenge in Bytes. <c>-1</c> ist der NULL-Wert.</param>
    /// <param name="gross">Der Wert bei PLP, sonst <c>null</c>.</param>
    public static void LiesWert(ref TdsCursor c, TdsSpalte s, out int stelle, out int laenge, out byte[]? gross)
    {
        // Every early return leaves the out values meaning NULL.
        stelle = 0;
        laenge = -1;
        gross = null;

        switch (s.Laengenart)
        {
            case TdsLaengenart.Fest:
                laenge = s.Hoechst;
                break;
            case TdsLaengenart.Byte:
                {
                    byte n = c.Byte();
                    // For byte-length types, a length of 0 means NULL.
                    laenge = n == 0 ? -1 : n;
                    break;
                }
            case TdsLaengenart.UShort:
                {
                    ushort n = c.U16();
                    laenge = n == 0xFFFF ? -1 : n;
                    break;
                }
            case TdsLaengenart.Plp:
                gross = c.Plp();
                laenge = gross?.Length ?? -1;
                return;
            case TdsLaengenart.Textzeiger:
                {
                    byte zeiger = c.Byte();
                    // A text pointer length of 0 means NULL, and nothing else follows it.
                    if (zeiger == 0)
                        return;

                    // Skips the text pointer and the 8-byte timestamp that follows it. After that
                    // comes the 4-byte value length.
                    c.Weiter(zeiger + 8);
                    laenge = c.I32Laenge();
                    break;
                }
            default:
                {
                    int n = c.I32Laenge();
                    // Only the variant case reads its length this way. A length of 0 counts as
                    // NULL.
                    laenge = n > 0 ? n : -1;
                    break;
                }
        }

        // Only a non-NULL value moves the cursor and sets stelle. A PLP value has already returned
        // with stelle 0 and its bytes in gross.
        if (laenge >= 0)
        {
            stelle = c.Stelle;
            c.Weiter(laenge);
        }
    }

    /// <summary>
    /// Wandelt einen Wert vom Draht in das, was an der Abfrage zurueck soll.
    /// </summary>
    /// <param name="s">Die Spalte. <paramref name="b"/> traegt ihren Typ.</param>
    /// <param name="b">Der Wert.</param>
    public static object Wert(TdsSpalte s, System.ReadOnlySpan<byte> b) => s.Art switch
    {
        TdsArt.Bit => Bit(b),
        TdsArt.TinyInt => TinyInt(b),
        TdsArt.SmallInt => Int16(b),
        TdsArt.Int => Int32(b),
        TdsArt.BigInt => Int64(b),
        TdsArt.Real => Real(b),
        TdsArt.Float => Float(b),
        TdsArt.Money or TdsArt.SmallMoney => Geld(b),
        TdsArt.Decimal or TdsArt.Numeric => Dezimal(s, b).Value,
        TdsArt.UniqueIdentifier => Eindeutig(b),
        TdsArt.DateTime or TdsArt.SmallDateTime or TdsArt.Date or TdsArt.DateTime2 => Zeitpunkt(s, b),
        TdsArt.Time => Uhrzeit(s, b),
        TdsArt.DateTimeOffset => MitVersatz(s, b),
        TdsArt.Char or TdsArt.VarChar or TdsArt.Text or TdsArt.NChar or TdsArt.NVarChar or TdsArt.NText
            or TdsArt.Xml => Zeichen(s, b),
        TdsArt.Variant => Variante(b),
        TdsArt.Udt when s.WellavikTyp => Zeichen(s, b),
        _ => b.ToArray(),
    };

    /// <summary>
    /// Nimmt eine feste Wertlaenge fuer die Spalte ab.
    /// </summary>
    /// <param name="b">Der Wert.</param>
    /// <returns>Der Wert.</returns>
    public static bool Bit(System.ReadOnlySpan<byte> b) => Breite(b, 1)[0] != 0;

    /// <summary>
    /// Nimmt eine feste Wertlaenge fuer die Spalte ab.
    /// </summary>
    /// <param name="b">Der Wert.</param>
    /// <returns>Der Wert.</returns>
    public static byte TinyInt(System.ReadOnlySpan<byte> b) => Breite(b, 1)[0];

    /// <summary>
    /// Nimmt eine feste Wertlaenge fuer die Spalte ab.
    /// </summary>
    /// <param name="b">Der Wert.</param>
    /// <returns>Der Wert.</returns>
    public static short Int16(System.ReadOnlySpan<byte> b) => BinaryPrimitives.ReadInt16LittleEndian(Breite(b, 2));

    /// <summary>
    /// Nimmt eine feste Wertlaenge fuer die Spalte ab.
    /// </summary>
    /// <param name="b">Der Wert.</param>
    /// <returns>Der Wert.</returns>
    public static int Int32(System.ReadOnlySpan<byte> b) => BinaryPrimitives.ReadInt32LittleEndian(Breite(b, 4));

    /// <summary>
    /// Nimmt eine feste Wertlaenge fuer die Spalte ab.
    /// </summary>
    /// <param name="b">Der Wert.</param>
    /// <returns>Der Wert.</returns>
    public static long Int64(System.ReadOnlySpan<byte> b) => BinaryPrimitives.ReadInt64LittleEndian(Breite(b, 8));

    /// <summary>
    /// Nimmt eine feste Wertlaenge fuer die Spalte ab.
    /// </summary>
    /// <param name="b">Der Wert.</param>
    /// <returns>Der Wert.</returns>
    public static float Real(System.ReadOnlySpan<byte> b) => BinaryPrimitives.ReadSingleLittleEndian(Breite(b, 4));

    /// <summary>
    /// Nimmt eine feste Wertlaenge fuer die Spalte ab.
    /// </summary>
    /// <param name="b">Der Wert.</param>
    /// <returns>Der Wert.</returns>
    public static double Float(System.ReadOnlySpan<byte> b) => BinaryPrimitives.ReadDoubleLittleEndian(Breite(b, 8));

    /// <summary>
    /// Nimmt eine feste Wertlaenge fuer die Spalte ab.
    /// </summary>
    /// <param name="b">Der Wert.</param>
    /// <returns>Der Wert.</returns>
    public static System.Guid Eindeutig(System.ReadOnlySpan<byte> b) => new(Breite(b, 16));

    /// <summary>
    /// Liest <c>money</c> und <c>smallmoney</c>: Ganzzahlen in Zehntausendsteln.
    /// </summary>
    /// <param name="b">Der Wert.</param>
    /// <returns>Der Wert.</returns>
    public static decimal Geld(System.ReadOnlySpan<byte> b) => b.Length switch
    {
        4 => decimal.FromOACurrency(BinaryPrimitives.ReadInt32LittleEndian(b)),
        8 => decimal.FromOACurrency(
            ((long)BinaryPrimitives.ReadInt32LittleEndian(b) << 32)
            | BinaryPrimitives.ReadUInt32LittleEndian(b[4..])),
        _ => throw TdsFehler.Unlesbar("money"),
    };

    /// <summary>
    /// Liest <c>decimal</c> und <c>numeric</c>: ein Vorzeichenbyte (1 positiv), dann 4, 8, 12 oder
    /// 16 Byte Betrag, little-endian.
    /// </summary>
    /// <param name="s">Genauigkeit und Skalierung kommen von dieser Spalte.</param>
    /// <param name="b">Der Wert.</param>
    /// <returns>Der Wert.</returns>
    public static SqlDecimal Dezimal(TdsSpalte s, System.ReadOnlySpan<byte> b)
    {
        if (b.Length is not (5 or 9 or 13 or 17))
            throw TdsFehler.Unlesbar(s.Typname);
        System.Span<int> teile = stackalloc int[4];
        for (var i = 0; i < (b.Length - 1) / 4; i++)
            teile[i] = BinaryPrimitives.ReadInt32LittleEndian(b[(1 + i * 4)..]);
        try
        {
            return new SqlDecimal(s.Genauigkeit, s.Skalierung, b[0] == 1, teile[0], teile[1], teile[2], teile[3]);
        }
        catch (SqlTypeException)
        {
            throw TdsFehler.Unlesbar(s.Typname);
        }
    }

    /// <summary>
    /// Liefert den Zeitpunkt.
    /// </summary>
    /// <param name="s">Der Zeitpunkt gehoert zu dieser Spalte.</param>
    /// <param name="b">Der Wert.</param>
    /// <returns>Der Wert.</returns>
    public static System.DateTime Zeitpunkt(TdsSpalte s, System.ReadOnlySpan<byte> b)
    {
        try
        {
            switch (s.Art)
            {
                case TdsArt.SmallDateTime:
                    Breite(b, 4);
                    // smalldatetime is a ushort day count from 1900 plus a ushort count of
                    // minutes. SqlDateTime wants 1/300-second ticks, so one minute becomes 18000.
                    return new SqlDateTime(
                            BinaryPrimitives.ReadUInt16LittleEndian(b),
                            BinaryPrimitives.ReadUInt16LittleEndian(b[2..]) * SqlDateTime.SQLTicksPerMinute)
                        .Value;

                case TdsArt.DateTime:
                    Breite(b, 8);
                    return new SqlDateTime(
                            BinaryPrimitives.ReadInt32LittleEndian(b),
                            BinaryPrimitives.ReadInt32LittleEndian(b[4..]))
                        .Value;

                case TdsArt.Date:
                    return Tage(Breite(b, 3));

                default:
                    {
                        int zeitLaenge = Zeitbytes(s);
                        Breite(b, zeitLaenge + 3);
                        // datetime2 puts the time bytes first and the 3 date bytes after them. At
                        // scale 7 that is 5 + 3 = 8 bytes.
                        return Tage(b[zeitLaenge..]).AddTicks(Ticks(s, b[..zeitLaenge]));
                    }
            }
        }
        catch (SqlTypeException)
        {
            throw TdsFehler.Unlesbar(s.Typname);
        }
    }

    /// <summary>
    /// Liefert die Uhrzeit.
    /// </summary>
    /// <param name="s">Die Uhrzeit gehoert zu dieser Spalte.</param>
    /// <param name="b">Der Wert.</param>
    /// <returns>Der Wert.</returns>
    public static System.TimeSpan Uhrzeit(TdsSpalte s, System.ReadOnlySpan<byte> b)
        => System.TimeSpan.FromTicks(Ticks(s, Breite(b, Zeitbytes(s))));

    /// <summary>
    /// Liefert den Zeitpunkt mit Versatz.
    /// </summary>
    /// <param name="s">Der Zeitpunkt gehoert zu dieser Spalte.</param>
    /// <param name="b">Der Wert.</param>
    /// <returns>Der Wert.</returns>
    public static System.DateTimeOffset MitVersatz(TdsSpalte s, System.ReadOnlySpan<byte> b)
    {
        int zeitLaenge = Zeitbytes(s);
        // datetimeoffset adds a signed 2-byte offset in minutes after the date. The limit of 840
        // minutes is 14 hours.
        Breite(b, zeitLaenge + 5);
        short versatz = BinaryPrimitives.ReadInt16LittleEndian(b[(zeitLaenge + 3)..]);
        if (versatz < -840 || versatz > 840)
            throw TdsFehler.Unlesbar("Zeitzonenversatz");

        // Date and time on the wire are UTC. The offset is applied only by ToOffset.
        System.DateTime ort = Tage(b.Slice(zeitLaenge, 3)).AddTicks(Ticks(s, b[..zeitLaenge]));
        try
        {
            // ToOffset can move a value near 0001 or 9999 outside the calendar, which throws
            // ArgumentOutOfRangeException.
            return new System.DateTimeOffset(ort, System.TimeSpan.Zero)
                .ToOffset(System.TimeSpan.FromMinutes(versatz));
        }
        catch (System.ArgumentOutOfRangeException)
        {
            throw TdsFehler.Unlesbar("datetimeoffset ausserhalb des Kalenders");
        }
    }

    /// <summary>
    /// Prueft, ob ein benutzerdefinierter Typ einer unserer eigenen Typen ist.
    /// </summary>
    /// <param name="assembly">Der Eintrag <c>assembly_qualified_name</c>.</param>
    internal static bool IstWellavikTyp(string assembly)
    {
        if (string.IsNullOrEmpty(assembly))
            return false;

        // Name, Assembly, Version, Kultur, Schluessel.
        string[] teile = assembly.Split(',');
        if (teile.Length < 2)
            return false;

        // The second comma-separated part is the assembly name, compared without regard to case.
        // For example, "Ns.Typ, Wellavik.SqlTypes, Version=…" matches.
        string name = teile[1].Trim();
        return name.Equals("Wellavik.Global.SqlTypes", System.StringComparison.OrdinalIgnoreCase)
            || name.Equals("Wellavik.SqlTypes", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Liest einen Textwert als Zeichenkette.
    /// </summary>
    /// <param name="s">Die Spalte.</param>
    /// <param name="b">Der Wert.</param>
    /// <returns>Der Wert als Text.</returns>
    public static string Zeichen(TdsSpalte s, System.ReadOnlySpan<byte> b) => s.Art switch
    {
        TdsArt.Char or TdsArt.VarChar or TdsArt.Text
            => s.Kodierung!.GetString(b),

        TdsArt.NChar or TdsArt.NVarChar or TdsArt.NText
            => Encoding.Unicode.GetString(b),

        // Ein eigener benutzerdefinierter Typ kommt als UTF-8.
        TdsArt.Udt
            => Encoding.UTF8.GetString(b),

        // xml ist utf-16le mit BOM; wir wollen den BOM-freien String haben
        TdsArt.Xml => Encoding.Unicode.GetString(b).TrimStart('\uFEFF'),

        _ => Encoding.Unicode.GetString(b),
    };

    /// <summary>
    /// Liefert die Kodierung des Textes aus der Sortierkennung.
    /// </summary>
    /// <param name="sortierung">
    /// Fuenf Byte: Sprache mit Merkmalen und Sortierkennung.
    /// </param>
    public static Encoding Kodierung(System.ReadOnlySpan<byte> sortierung)
    {
        // The first four collation bytes hold the language id in the low 16 bits and flags above
        // it. Byte 4 is the SQL sort id.
        uint kennung = BinaryPrimitives.ReadUInt32LittleEndian(sortierung);

        // Sortierung mit UTF-8.
        if ((kennung & 0x0400_0000) != 0)
            return Encoding.UTF8;

        int kodierung = SortierkennungCodepage(sortierung[4]);
        // A known SQL sort id decides the code page. Sort id 0 falls back to the language, for
        // example 0x0419 gives 1251 and any unlisted language gives 1252.
        return Kodierungen.GetOrAdd(kodierung != 0 ? kodierung : SpracheCodepage((int)kennung & 0xFFFF), Lade);
    }

    /// <summary>
    /// Die Codepage, auf die die SQL-Server-Sortierung die Text kodiert.
    /// </summary>
    private static int SortierkennungCodepage(byte kennung) => kennung switch
    {
        >= 30 and <= 34 => 437,                                  // SQL_*_CP437_*
        >= 40 and <= 44 or 49 or >= 55 and <= 61 => 850,         // SQL_*_CP850_*
        >= 51 and <= 54 => 1252,                                 // SQL_Latin1_General_*
        >= 81 and <= 96 => 1250,                                 // SQL_*_1250_*
        >= 105 and <= 108 => 1251,                               // SQL_*_1251_*
        113 or 114 or 120 or 122 or 124 => 1253,                 // SQL_*_1253_*
        129 or 130 => 1254,                                      // SQL_*_1254_*
        137 or 138 => 1255,                                      // SQL_*_1255_*
        145 or 146 => 1256,                                      // SQL_*_1256_*
        >= 153 and <= 160 => 1257,                               // SQL_*_1257_*
        >= 183 and <= 186 or >= 210 and <= 217 => 1252,          // weitere SQL-Sortierungen auf 1252
        _ => 0, // keine SQL-Sortierung: die Sprache entscheidet
    };

    /// <summary>
    /// Die Codepage zur Sprachkennung der Sortierung.
    /// </summary>
    private static int SpracheCodepage(int sprache) => sprache switch
    {
        0x041E => 874,          // Thai
        0x0411 => 932,          // Japanisch
        0x0804 => 936,          // chinesisch, vereinfacht
        0x0412 => 949,          // Koreanisch
        0x0404 or 0x0C04 or 0x1404 => 950, // chinesisch, traditionell
        0x0405 or 0x040E or 0x0415 or 0x0418 or 0x041A or 0x041B or 0x041C or
        0x0424 or 0x0442 or 0x081A or 0x141A => 1250, // Mitteleuropa
        0x0419 or 0x0422 or 0x042F or 0x043F or 0x0444 or 0x046D or 0x0485 or
        0x082C or 0x0C1A or 0x201A => 1251, // kyrillisch
        0x0408 => 1253,         // Griechisch
        0x041F or 0x042C or 0x0443 => 1254, // Türkisch
        0x040D => 1255,         // Hebräisch
        0x0401 or 0x0420 or 0x0429 or 0x0480 or 0x048C => 1256, // Arabisch
        0x0425 or 0x0426 or 0x0427 => 1257, // Baltisch
        0x042A => 1258,         // Vietnamesisch
        _ => 1252,              // Westeuropa
    };

    private static ConcurrentDictionary<int, Encoding> Anlegen()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return new ConcurrentDictionary<int, Encoding>();
    }

    private static Encoding Lade(int codepage)
    {
        Encoding e;
        try
        {
            e = Encoding.GetEncoding(codepage);
        }
        catch (System.Exception ex) when (ex is System.ArgumentException or System.NotSupportedException)
        {
            // Unbekannte Codepage: Westeuropa statt einer Ausnahme.
            e = Encoding.GetEncoding(1252);
        }

        // Zeichen, die die Codepage nicht kennt, werden beim Kodieren ersetzt.
        e = (Encoding)e.Clone();
        e.EncoderFallback = EncoderFallback.ReplacementFallback;
        return e;
    }

    /// <summary>
    /// Liest eine <c>sql_variant</c>: zuerst ihren Grundtyp, dann den Wert.
    /// </summary>
    private static object Variante(System.ReadOnlySpan<byte> inhalt)
    {
        var c = new TdsCursor(inhalt);
        // Layout: base type byte, property byte count, that many property bytes, then the value.
        byte typ = c.Byte();
        // The properties get their own cursor, so reading fewer of them than were sent does not
        // shift the value.
        var info = new TdsCursor(c.Bytes(c.Byte()));
        if (c.Fehlt)
            throw TdsFehler.Unlesbar("sql_variant");

        var s = new TdsSpalte();
        switch (typ)
        {
            case 0x6A: // decimaln
            case 0x6C: // numericn
                s.Art = typ == 0x6A ? TdsArt.Decimal : TdsArt.Numeric;
                s.Genauigkeit = info.Byte();
                s.Skalierung = info.Byte();
                break;

            case 0x29: // time
            case 0x2A: // datetime2
            case 0x2B: // datetimeoffset
                s.Art = typ switch
                {
                    0x29 => TdsArt.Time,
                    0x2A => TdsArt.DateTime2,
                    _ => TdsArt.DateTimeOffset,
                };
                s.Skalierung = info.Byte();
                info.Pruefe(s.Skalierung <= 7, "Skalierung");
                break;

            case 0xA7: // varchar
            case 0xAF: // char
                {
                    s.Art = typ == 0xA7 ? TdsArt.VarChar : TdsArt.Char;
                    var sortierung = info.Bytes(5);
                    // Fehlt is checked first because Kodierung always reads five bytes.
                    s.Kodierung = info.Fehlt ? throw TdsFehler.Unlesbar("sql_variant") : Kodierung(sortierung);
                    break;
                }

            case 0xE7 or 0xEF: // nvarchar, nchar
                // nchar and nvarchar decode the same way, so both become NVarChar.
                s.Art = TdsArt.NVarChar;
                break;

            case 0xA5 or 0xAD: // varbinary, binary
                s.Art = TdsArt.VarBinary;
                break;

            case 0x30: s.Art = TdsArt.TinyInt; break;
            case 0x32: s.Art = TdsArt.Bit; break;
            case 0x34: s.Art = TdsArt.SmallInt; break;
            case 0x38: s.Art = TdsArt.Int; break;
            case 0x7F: s.Art = TdsArt.BigInt; break;
            case 0x3B: s.Art = TdsArt.Real; break;
            case 0x3E: s.Art = TdsArt.Float; break;
            case 0x3C: s.Art = TdsArt.Money; break;
            case 0x7A: s.Art = TdsArt.SmallMoney; break;
            case 0x3D: s.Art = TdsArt.DateTime; break;
            case 0x3A: s.Art = TdsArt.SmallDateTime; break;
            case 0x28: s.Art = TdsArt.Date; break;
            case 0x24: s.Art = TdsArt.UniqueIdentifier; break;

            default:
                throw TdsFehler.Unlesbar($"sql_variant mit Grundtyp 0x{typ:X2}");
        }
        // The value starts after all property bytes, however many of them were used.
        return Wert(s, inhalt[c.Stelle..]);
    }

    /// <summary>
    /// Stellt einen festen Typ in den Kopf.
    /// </summary>
    private static void Fest(TdsSpalte s, TdsArt art, int laenge)
    {
        s.Art = art;
        // For fixed types Hoechst is the byte length that LiesWert takes as the value length.
        s.Hoechst = laenge;
        s.Laengenart = TdsLaengenart.Fest;
    }

    /// <summary>
    /// Stellt einen Typ mit Bytelaenge in den Kopf.
    /// </summary>
    private static void LaengeImByte(TdsSpalte s, TdsArt art)
    {
        s.Art = art;
        // Hoechst is not set here, because each row brings its own length byte.
        s.Laengenart = TdsLaengenart.Byte;
    }

    /// <summary>
    /// Wie viele Byte die Zeitkomponente einnehmen.
    /// </summary>
    private static int Zeitbytes(TdsSpalte s) => s.Skalierung <= 2 ? 3 : s.Skalierung <= 4 ? 4 : 5;

    /// <summary>
    /// Die Zeit an diesem Tag, in Ticks.
    /// </summary>
    private static long Ticks(TdsSpalte s, System.ReadOnlySpan<byte> b)
    {
        // The 3 to 5 time bytes are copied into a zeroed 8-byte buffer so they read as one
        // little-endian 64-bit number with zero upper bytes.
        System.Span<byte> bytes = stackalloc byte[8];
        bytes.Clear();
        b.CopyTo(bytes);
        // The time field counts units of 10^-scale seconds, so multiplying by 10^(7-scale) gives
        // 100 ns ticks. At scale 3, 12:34:56.789 arrives as 45296789 and becomes 452967890000
        // ticks.
        long t = (long)BinaryPrimitives.ReadUInt64LittleEndian(bytes) * Zehnerpotenz[7 - s.Skalierung];
        // 864000000000 ticks is one full day. A time of day must stay below it.
        if (t >= 24L * 60 * 60 * 10_000_000)
            throw TdsFehler.Unlesbar("Uhrzeit über 24 Stunden");

        return t;
    }

    /// <summary>
    /// Der Tag ab dem 1.1.0001, in drei Byte.
    /// </summary>
    private static System.DateTime Tage(System.ReadOnlySpan<byte> b)
    {
        // The day number is 3 bytes little-endian, counted from 1 Jan 0001. 3652058 is the day
        // number of 31 Dec 9999, the last day DateTime can hold.
        int tage = b[0] | (b[1] << 8) | (b[2] << 16);
        if (tage > 3652058)
            throw TdsFehler.Unlesbar("Datum nach 9999");

        return System.DateTime.MinValue.AddDays(tage);
    }

    /// <summary>
    /// Stellt sicher, dass der Wert die Laenge hat, die der Typ mitgebracht hat.
    /// </summary>
    private static System.ReadOnlySpan<byte> Breite(System.ReadOnlySpan<byte> b, int soll)
    {
        // The length must match exactly. A value that is too short or too long fails alike.
        if (b.Length != soll)
            throw TdsFehler.Unlesbar($"{b.Length} statt {soll} Byte");

        return b;
    }
}

/// <summary>
/// Der Name eines benutzerdefinierten Typs: Datenbank, Schema und Name.
/// </summary>
internal sealed record TdsUdtName(string Datenbank, string Schema, string Name);
