using System.Buffers;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;

namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>
/// Dekodiert die Feldwerte des PostgreSQL-Protokolls im Text- und im Binärformat.
///
/// Numerisch ist das im Binärformat ein Ziffernkamm in 10000er-Gruppen, der erst in
/// die textförmige Zahl verwandelt wird.
///
/// Ein Wert, aus dem nichts zu lesen ist, wird als PgException geworfen; ein Wert, den
/// .NET nicht darstellen kann (etwa ein Datum vor Christus), als InvalidCastException.
/// </summary>
internal static class PgWerte
{
  // Die Epochen des Protokolls.
  private static readonly long Epoche = new DateTime(2000, 1, 1).Ticks;
  /// <summary>
  /// Day bounds of DateTime relative to 2000-01-01. DateTime.MinValue is 730119 days earlier, so
  /// MinTage is -730119, and 9999-12-31 gives MaxTage 2921939. A binary date outside these bounds
  /// cannot be built.
  /// </summary>
  private static readonly long MinTage = (DateTime.MinValue.Ticks - Epoche) / TimeSpan.TicksPerDay;
  private static readonly long MaxTage = (DateTime.MaxValue.Date.Ticks - Epoche) / TimeSpan.TicksPerDay;
  /// <summary>
  /// timetz is placed on 0001-01-02 rather than 0001-01-01. A positive offset of up to 14 hours
  /// then still leaves the UTC instant at or after DateTime.MinValue, and a time near 24:00 with a
  /// negative offset stays well below DateTime.MaxValue.
  /// </summary>
  private static readonly long TimeTzTag = new DateTime(1, 1, 2).Ticks;

  private const int DezimalNachkomma = 64;

  public static PgException Unlesbar(PgTyp typ, string grund)
    => new($"Ein Wert vom Typ {typ.Name} ist unlesbar ({grund}).");

  private static PgException Laenge(PgTyp typ, int laenge)
    => Unlesbar(typ, $"{laenge} Byte im Binärformat");

  /// <summary>
  /// bool: im Binärformat ein Byte, im Textformat genau ein Zeichen, t oder f.
  /// </summary>
  public static bool Bool(PgTyp t, bool binaer, ReadOnlySpan<byte> b)
  {
    if (binaer)
    {
      if (b.Length != 1) throw Laenge(t, b.Length);
      return b[0] != 0;
    }

    if (b.Length == 1)
    {
      if (b[0] == 't') return true;
      if (b[0] == 'f') return false;
    }
    throw Unlesbar(t, "weder t noch f");
  }

  public static short Int2(PgTyp t, bool binaer, ReadOnlySpan<byte> b)
  {
    if (binaer)
    {
      if (b.Length != 2) throw Laenge(t, b.Length);
      return BinaryPrimitives.ReadInt16BigEndian(b);
    }
    return short.TryParse(b, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var w) ? w : throw Unlesbar(t, "keine Zahl");
  }

  public static int Int4(PgTyp t, bool binaer, ReadOnlySpan<byte> b)
  {
    if (binaer)
    {
      if (b.Length != 4) throw Laenge(t, b.Length);
      return BinaryPrimitives.ReadInt32BigEndian(b);
    }
    return int.TryParse(b, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var w) ? w : throw Unlesbar(t, "keine Zahl");
  }

  public static long Int8(PgTyp t, bool binaer, ReadOnlySpan<byte> b)
  {
    if (binaer)
    {
      if (b.Length != 8) throw Laenge(t, b.Length);
      return BinaryPrimitives.ReadInt64BigEndian(b);
    }
    return long.TryParse(b, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var w) ? w : throw Unlesbar(t, "keine Zahl");
  }

  public static uint Oid(PgTyp t, bool binaer, ReadOnlySpan<byte> b)
  {
    if (binaer)
    {
      if (b.Length != 4) throw Laenge(t, b.Length);
      return BinaryPrimitives.ReadUInt32BigEndian(b);
    }
    // An OID is unsigned, so no sign is accepted.
    return uint.TryParse(b, NumberStyles.None, CultureInfo.InvariantCulture, out var w) ? w : throw Unlesbar(t, "keine Zahl");
  }

  public static float Float4(PgTyp t, bool binaer, ReadOnlySpan<byte> b)
  {
    if (binaer)
    {
      if (b.Length != 4) throw Laenge(t, b.Length);
      return BinaryPrimitives.ReadSingleBigEndian(b);
    }
    return float.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out var w) ? w : throw Unlesbar(t, "keine Zahl");
  }

  public static double Float8(PgTyp t, bool binaer, ReadOnlySpan<byte> b)
  {
    if (binaer)
    {
      if (b.Length != 8) throw Laenge(t, b.Length);
      return BinaryPrimitives.ReadDoubleBigEndian(b);
    }
    return double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out var w) ? w : throw Unlesbar(t, "keine Zahl");
  }

  /// <summary>numeric als Text: die Zahl, wie der Postgres sie schriebe.</summary>
  public static string NumericText(PgTyp t, bool binaer, ReadOnlySpan<byte> b)
  {
    if (!binaer) return Encoding.UTF8.GetString(b);

    var z = Numerisch.Lies(t, b);
    if (z.Besonders is { } sonder) return sonder;
    return Zahltext(z, z.Dscale);
  }

  /// <summary>Die Zahl als Text mit so vielen Nachkommastellen wie <c>nachkomma</c>.</summary>
  private static string Zahltext(Numerisch z, int nachkomma)
  {
    // The rented buffer may be longer than requested, so only the n written chars are used.
    var puffer = ArrayPool<char>.Shared.Rent(z.Textlaenge(nachkomma));
    try
    {
      var n = z.Schreibe(puffer, nachkomma);
      return new string(puffer, 0, n);
    }
    finally
    {
      ArrayPool<char>.Shared.Return(puffer);
    }
  }

  /// <summary>
  /// numeric als <see cref="decimal"/>: NaN und ±Infinity kennt decimal nicht, und eine Zahl über
  /// seinen Bereich passt nicht hinein.
  /// </summary>
  public static decimal Dezimal(PgTyp t, bool binaer, ReadOnlySpan<byte> b)
  {
    string text;
    if (binaer)
    {
      var z = Numerisch.Lies(t, b);
      if (z.Besonders is { } sonder) throw Sonderzahl(t, sonder);
      // Fraction digits beyond what decimal holds only decide its rounding, so the text stops
      // after DezimalNachkomma of them.
      text = Zahltext(z, Math.Min(z.Dscale, DezimalNachkomma));
    }
    else
    {
      text = Encoding.UTF8.GetString(b);
      if (text is "NaN" or "Infinity" or "-Infinity") throw Sonderzahl(t, text);
    }
    if (!decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var wert))
    {
      // TryParse fails both for text that is no number and for a number beyond decimal; only the
      // second still parses as a double.
      if (double.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out _))
        throw new OverflowException($"Der {t.Name}-Wert liegt ausserhalb von decimal; GetFieldValue<string> liefert ihn als Text.");
      throw Unlesbar(t, "keine Zahl");
    }
    return wert;
  }

  private static InvalidCastException Sonderzahl(PgTyp t, string wert)
    => new($"Der {t.Name}-Wert {wert} lässt sich nicht als decimal darstellen; GetFieldValue<string> liefert ihn.");

  /// <summary>
  /// inet und cidr als Adresse mit Präfixlänge: im Textformat «addr» oder «addr/bits» (ohne
  /// «/bits» die volle Länge), im Binärformat Familie (2 = IPv4, 3 = IPv6), Präfixlänge,
  /// cidr-Merker, Adresslänge und die Adressbytes.
  /// </summary>
  public static (IPAddress Adresse, int Praefix) Netz(PgTyp t, bool binaer, ReadOnlySpan<byte> b)
  {
    if (binaer)
    {
      if (b.Length < 4 || b.Length != 4 + b[3]) throw Laenge(t, b.Length);
      if (!(b[0] == 2 && b[3] == 4 || b[0] == 3 && b[3] == 16)) throw Unlesbar(t, $"Adressfamilie {b[0]} mit {b[3]} Byte");
      return (new IPAddress(b[4..]), b[1]);
    }
    var text = Encoding.UTF8.GetString(b);
    var strich = text.IndexOf('/');
    if (!IPAddress.TryParse(strich < 0 ? text : text[..strich], out var adresse)) throw Unlesbar(t, "keine Adresse");
    if (strich < 0) return (adresse, adresse.AddressFamily == AddressFamily.InterNetwork ? 32 : 128);
    return int.TryParse(text.AsSpan(strich + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var praefix)
      ? (adresse, praefix)
      : throw Unlesbar(t, "keine Präfixlänge");
  }

  /// <summary>
  /// Text, auch aus dem Binärformat: dort ist er dieselbe Bytefolge, nur jsonb stellt
  /// dem Text ein Versionsbyte voran.
  /// </summary>
  public static string Text(PgTyp t, bool binaer, ReadOnlySpan<byte> b)
  {
    // Binary bytes of a type without a decoder are not text, so they are refused instead of being
    // decoded as UTF-8.
    if (binaer && t.Art == PgArt.Unbekannt)
      throw new PgException(
        $"Ein Wert eines Typs ohne Binärdekodierer kam im Binärformat (die Spalte hat sich seit dem letzten Lauf geändert); als Text lässt er sich nicht lesen. GetFieldValue<byte[]> und GetStream liefern die Rohbytes; der nächste Lauf kommt als Text.");

    if (binaer && t.Art == PgArt.Jsonb)
    {
      // Binary jsonb starts with version byte 1, which is not part of the JSON text.
      if (b.Length == 0 || b[0] != 1) throw Unlesbar(t, "jsonb ohne Versionsbyte 1");
      b = b[1..];
    }
    return Encoding.UTF8.GetString(b);
  }

  /// <summary>
  /// char als Zeichen: der Postgres-char ist ein Einzelbyte-Zeichen, im Textformat
  /// auch als oktales Escape «\ooo» geschrieben.
  /// </summary>
  public static char Zeichen(PgTyp t, bool binaer, ReadOnlySpan<byte> b)
  {
    // An empty value is read as '\0'.
    if (b.Length == 0) return '\0';
    if (b.Length == 1) return (char)b[0];
    // "\ooo" is accepted only in text format and only when it is at most 255.
    if (!binaer && b.Length == 4 && b[0] == '\\' && Oktal(b[1..]) is >= 0 and <= 255 and var w)
      return (char)w;
    throw Unlesbar(t, $"{b.Length} Byte für ein Zeichen");
  }

  /// <summary>
  /// bytea: im Binärformat die Rohbytes; im Textformat entweder das Hexformat
  /// \x + zwei Hexziffern pro Byte oder das Escape-Format mit Backslash-Escapes.
  /// </summary>
  public static byte[] Bytea(PgTyp t, bool binaer, ReadOnlySpan<byte> b)
  {
    if (binaer) return b.ToArray();
    var ziel = new byte[ByteaLaenge(t, b)];
    ByteaKopiere(t, b, 0, ziel);
    return ziel;
  }

  public static int ByteaLaenge(PgTyp t, ReadOnlySpan<byte> text)
  {
    if (text.StartsWith("\\x"u8))
    {
      // The hex form needs two digits per byte after the "\x" prefix.
      if ((text.Length - 2) % 2 != 0) throw Unlesbar(t, "ungerade Anzahl Hexziffern");
      return (text.Length - 2) / 2;
    }

    var anzahl = 0;
    for (var i = 0; i < text.Length;)
    {
      i += EscapeSchritt(t, text, i, out _);
      anzahl++;
    }
    return anzahl;
  }

  /// <summary>
  /// Die Bytes ab der Stelle <c>ab</c> aus dem Textformat nach <c>ziel</c>, so viele wie
  /// dort Platz haben; im Hexformat steht jedes Byte an einer eigenen Stelle, also ist
  /// das gezielte Ablesen billig.
  /// </summary>
  public static int ByteaKopiere(PgTyp t, ReadOnlySpan<byte> text, long ab, Span<byte> ziel)
  {
    if (text.StartsWith("\\x"u8))
    {
      var gesamt = (text.Length - 2) / 2;
      // Clamps to the bytes that remain after ab. An ab past the end writes nothing and returns 0.
      var moeglich = (int)Math.Max(0, Math.Min(ziel.Length, gesamt - ab));
      for (var k = 0; k < moeglich; k++)
      {
        // Byte k sits at offset 2 + 2·(ab+k), just after the "\x" prefix.
        var halb = 2 + (int)((ab + k) * 2);
        var hoch = Hex(text[halb]);
        var niedrig = Hex(text[halb + 1]);
        if ((hoch | niedrig) < 0) throw Unlesbar(t, "keine Hexziffer");
        ziel[k] = (byte)((hoch << 4) | niedrig);
      }
      return moeglich;
    }

    var geschrieben = 0;
    long stelle = 0;
    for (var i = 0; i < text.Length && geschrieben < ziel.Length;)
    {
      i += EscapeSchritt(t, text, i, out var b);
      // The escape form has variable width, so it is always scanned from the start. Bytes before
      // ab are decoded but skipped.
      if (stelle++ >= ab) ziel[geschrieben++] = b;
    }
    return geschrieben;
  }

  /// <summary>
  /// date im Binärformat: die Tage seit 2000-01-01 als 32-Bit-Zahl, mit 0x7FFFFFFF für infinity und 0x80000000 für -infinity.
  /// </summary>
  public static DateTime Datum(PgTyp t, bool binaer, ReadOnlySpan<byte> b)
  {
    if (binaer)
    {
      if (b.Length != 4) throw Laenge(t, b.Length);
      var wert = BinaryPrimitives.ReadInt32BigEndian(b);
      return wert switch
      {
        int.MaxValue => DateTime.MaxValue,
        int.MinValue => DateTime.MinValue,
        _ when wert < MinTage || wert > MaxTage => throw Ausserhalb(t),
        _ => new(Epoche + wert * TimeSpan.TicksPerDay),
      };
    }

    // infinity maps to DateTime.MaxValue and -infinity to DateTime.MinValue.
    if (Unendlich(b) is { } besonders) return besonders;
    var p = 0;
    var ticks = DatumsTeil(t, b, ref p);
    PruefeVorChristus(t, b, ref p);
    if (p != b.Length) throw Unlesbar(t, "Zeichen nach dem Datum");
    return new(ticks);
  }

  /// <summary>
  /// time: im Textformat HH:MM:SS mit optionalem Bruchteil, bis 24:00:00 für das Ende
  /// des Tages; im Binärformat die Mikrosekunden seit Mitternacht.
  /// </summary>
  public static TimeSpan Zeit(PgTyp t, bool binaer, ReadOnlySpan<byte> b)
  {
    if (binaer)
    {
      if (b.Length != 8) throw Laenge(t, b.Length);
      var uhr = BinaryPrimitives.ReadInt64BigEndian(b); // Mikrosekunden seit Mitternacht
      if (uhr < 0 || uhr > 86_400_000_000L) throw Unlesbar(t, "ausserhalb eines Tages");
      return new(uhr * TimeSpan.TicksPerMicrosecond);
    }
    var p = 0;
    var ticks = Uhrzeit(t, b, ref p, 24);
    if (p != b.Length) throw Unlesbar(t, "Zeichen nach der Uhrzeit");
    return new(ticks);
  }

  /// <summary>
  /// timetz: die Uhrzeit, dazu ein Versatz (nicht die Zeitzone: der Name fehlt).
  /// Im Textformat direkt hinter der Uhrzeit, im Binärformat als Int32 hinter den acht
  /// Byte der Mikrosekunden, und dieser Versatz ist negativ, wenn die Uhr vorgeht.
  /// </summary>
  public static DateTimeOffset ZeitMitZone(PgTyp t, bool binaer, ReadOnlySpan<byte> b)
  {
    long uhr;
    int versatz;
    if (binaer)
    {
      if (b.Length != 12) throw Laenge(t, b.Length);
      var mikro = BinaryPrimitives.ReadInt64BigEndian(b);
      if (mikro < 0 || mikro > 86_400_000_000L) throw Unlesbar(t, "ausserhalb eines Tages");
      uhr = mikro * TimeSpan.TicksPerMicrosecond;
      // Das Protokoll zählt die Sekunden westlich von UTC, DateTimeOffset östlich.
      versatz = -BinaryPrimitives.ReadInt32BigEndian(b[8..]);
    }
    else
    {
      var p = 0;
      uhr = Uhrzeit(t, b, ref p, 24);
      versatz = Versatz(t, b, ref p);
      if (p != b.Length) throw Unlesbar(t, "Zeichen nach dem Versatz");
    }
    return MitVersatz(t, TimeTzTag + uhr, versatz);
  }

  /// <summary>
  /// timestamp und timestamptz im Binärformat: Mikrosekunden seit 2000-01-01 als
  /// <see cref="long"/>, mit long.MaxValue für infinity und long.MinValue für -infinity.
  ///
  /// timestamptz kommt als UTC zurück; im Textformat wird dazu sein Versatz abgezogen.
  /// </summary>
  public static DateTime Zeitpunkt(PgTyp t, bool binaer, ReadOnlySpan<byte> b)
  {
    var art = t.Art == PgArt.TimestampTz ? DateTimeKind.Utc : DateTimeKind.Unspecified;
    if (binaer)
    {
      if (b.Length != 8) throw Laenge(t, b.Length);
      var mikro = BinaryPrimitives.ReadInt64BigEndian(b);
      return mikro switch
      {
        long.MaxValue => DateTime.SpecifyKind(DateTime.MaxValue, art),
        long.MinValue => DateTime.SpecifyKind(DateTime.MinValue, art),
        _ when mikro < (DateTime.MinValue.Ticks - Epoche) / TimeSpan.TicksPerMicrosecond || mikro > (DateTime.MaxValue.Ticks - Epoche) / TimeSpan.TicksPerMicrosecond
          => throw Ausserhalb(t),
        _ => new(Epoche + mikro * TimeSpan.TicksPerMicrosecond, art),
      };
    }

    if (Unendlich(b) is { } besonders) return DateTime.SpecifyKind(besonders, art);
    var p = 0;
    var ticks = DatumsTeil(t, b, ref p);
    // Text timestamps must have a single space between the date and the time.
    if (p >= b.Length || b[p] != ' ') throw Unlesbar(t, "ohne Uhrzeit");
    p++;
    ticks += Uhrzeit(t, b, ref p, 23);
    if (t.Art == PgArt.TimestampTz)
      ticks -= Versatz(t, b, ref p) * TimeSpan.TicksPerSecond;
    PruefeVorChristus(t, b, ref p);
    if (p != b.Length) throw Unlesbar(t, "Zeichen nach dem Zeitpunkt");
    // The range is checked only after the offset is applied, since a valid local date near either
    // end can move outside DateTime.
    if (ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks) throw Ausserhalb(t);
    return new(ticks, art);
  }

  /// <summary>
  /// interval im Textformat (IntervalStyle postgres): Monate, dann Tage, dann die Uhrzeit
  /// mit ihrem Vorzeichen; im Binärformat sind es die drei 64/32/32-Bit-Zahlen in der
  /// anderen Reihenfolge, Mikrosekunden, Tage und Monate (Tage und Monate sind seit je
  /// getrennt und nicht aufeinander umrechenbar, denn ein Monat hält nicht alle Tage).
  /// </summary>
  public static (int Monate, int Tage, long Uhrzeit) Intervall(PgTyp t, bool binaer, ReadOnlySpan<byte> b)
  {
    if (binaer)
    {
      if (b.Length != 16) throw Laenge(t, b.Length);
      // The binary layout is microseconds, days, months. The tuple returns them in the reverse
      // order.
      return (BinaryPrimitives.ReadInt32BigEndian(b.Slice(12)),
              BinaryPrimitives.ReadInt32BigEndian(b.Slice(8)),
              BinaryPrimitives.ReadInt64BigEndian(b)); // Mikrosekunden
    }

    long monate = 0, tage = 0, uhrzeit = 0; var p = 0;
    while (p < b.Length)
    {
      if (b[p] == ' ') { p++; continue; }
      if (IstUhrzeit(b, p))
      {
        var negativ = b[p] == '-';
        if (b[p] is (byte)'+' or (byte)'-') p++;
        // Interval hours are unbounded, so int.MaxValue serves as the cap.
        var ticks = Uhrzeit(t, b, ref p, int.MaxValue); // eine Uhrzeit ohne Tagesdeckel
        // Ticks are converted to microseconds, so a seventh fraction digit (100 ns) is dropped
        // here.
        uhrzeit += (negativ ? -ticks : ticks) / TimeSpan.TicksPerMicrosecond;
        continue;
      }

      var menge = GanzeZahl(t, b, ref p);
      if (p >= b.Length || b[p] != ' ')
        throw Unlesbar(t, "Einheit fehlt (IntervalStyle postgres erwartet)");
      var von = ++p;
      while (p < b.Length && b[p] is >= (byte)'a' and <= (byte)'z') p++;
      var einheit = b[von..p];
      if (einheit.SequenceEqual("year"u8) || einheit.SequenceEqual("years"u8)) monate += menge * 12;
      else if (einheit.SequenceEqual("mon"u8) || einheit.SequenceEqual("mons"u8)) monate += menge;
      else if (einheit.SequenceEqual("day"u8) || einheit.SequenceEqual("days"u8)) tage += menge;
      else throw Unlesbar(t, "unbekannte Einheit (IntervalStyle postgres erwartet)");
    }
    // Sums are kept in long so that overflow beyond int shows up as an error instead of wrapping.
    if (monate is < int.MinValue or > int.MaxValue || tage is < int.MinValue or > int.MaxValue)
      throw Unlesbar(t, "ausserhalb des Bereichs");
    return ((int)monate, (int)tage, uhrzeit);
  }

  /// <summary>
  /// -1 oder +1, wenn dieser interval infinity oder -infinity ist, 0 sonst. Im
  /// Binärformat ist das ein interval, in dem alle drei Zahlen die kleinste oder größte
  /// ihrer Breite sind.
  /// </summary>
  private static int Unendlichkeit(PgTyp t, bool binaer, ReadOnlySpan<byte> b)
  {
    if (!binaer)
      return b.SequenceEqual("infinity"u8) ? 1 : b.SequenceEqual("-infinity"u8) ? -1 : 0;
    if (b.Length != 16) throw Laenge(t, b.Length);
    var uhrzeit = BinaryPrimitives.ReadInt64BigEndian(b);
    var tage = BinaryPrimitives.ReadInt32BigEndian(b.Slice(8));
    var monate = BinaryPrimitives.ReadInt32BigEndian(b.Slice(12));
    // Only all three fields at their maximum together mean infinity. A single extreme field is an
    // ordinary value.
    if (uhrzeit == long.MaxValue && tage == int.MaxValue && monate == int.MaxValue) return 1;
    if (uhrzeit == long.MinValue && tage == int.MinValue && monate == int.MinValue) return -1;
    return 0;
  }

  /// <summary>
  /// interval als <see cref="TimeSpan"/>: nur, wo er wirklich eine Zeitdauer ist, also
  /// ohne Monate (die keine feste Länge haben) und ohne infinity; alles
  /// andere bliebe eine Lüge.
  /// </summary>
  public static TimeSpan Zeitspanne(PgTyp t, bool binaer, ReadOnlySpan<byte> b)
  {
    var unendlich = Unendlichkeit(t, binaer, b);
    if (unendlich != 0)
      throw new InvalidCastException($"Das interval " + (unendlich > 0 ? "infinity" : "-infinity")
        + " lässt sich nicht als TimeSpan darstellen; GetFieldValue<string> liefert es als Text.");

    var (monate, tage, uhrzeit) = Intervall(t, binaer, b);
    // Months have no fixed length. Any nonzero month count is therefore refused instead of
    // approximated.
    if (monate != 0)
      throw new InvalidCastException(
        $"Ein interval mit Monaten ({monate}) lässt sich nicht als TimeSpan lesen, denn ein Monat hat keine feste Länge; GetFieldValue<string> liefert den Wert als Text.");

    // Days and microseconds can together exceed the range of TimeSpan, so the arithmetic is
    // checked.
    try { return new(checked(tage * TimeSpan.TicksPerDay + uhrzeit * TimeSpan.TicksPerMicrosecond)); }
    catch (OverflowException) { throw new OverflowException("Das interval liegt ausserhalb des Bereichs von TimeSpan."); }
  }

  /// <summary>interval als Text im Stil postgres, etwa «1 year 2 mons 3 days 04:05:06», auch aus dem Binärformat.</summary>
  public static string IntervallText(PgTyp t, bool binaer, ReadOnlySpan<byte> b)
  {
    if (!binaer) return Encoding.UTF8.GetString(b);
    var unendlich = Unendlichkeit(t, binaer, b);
    if (unendlich != 0) return unendlich > 0 ? "infinity" : "-infinity";

    var (monate, tage, uhrzeit) = Intervall(t, binaer, b);
    var text = new StringBuilder();
    var null_ = true; var davorNegativ = false;
    HaengeAn(text, monate / 12, "year", ref null_, ref davorNegativ);
    // C# remainder keeps the sign of the dividend. So -14 months becomes "-1 years -2 mons", not a
    // mix of signs.
    HaengeAn(text, monate % 12, "mon", ref null_, ref davorNegativ);
    HaengeAn(text, tage, "day", ref null_, ref davorNegativ);
    if (null_ || uhrzeit != 0)
    {
      if (!null_) text.Append(' ');
      // The time part gets an explicit "+" only when a negative year, month or day part came
      // before it. A negative time always shows its own "-".
      text.Append(uhrzeit < 0 ? "-" : davorNegativ ? "+" : string.Empty);
      // Der Betrag als vorzeichenlose Zahl, damit auch long.MinValue passt.
      var betrag = uhrzeit < 0 ? unchecked(-(uhrzeit + 1) + 1) : uhrzeit; // auch long.MinValue
      // Splits microseconds into clock parts. For example, 3_723_000_000 µs gives 01:02:03. Hours
      // are not capped at 24, because an interval can hold any number of hours.
      var h = (ulong)betrag / 3_600_000_000UL;
      var m = (ulong)betrag / 60_000_000UL % 60;
      var s = (ulong)betrag / 1_000_000UL % 60;
      var us = (ulong)betrag % 1_000_000UL;
      text.Append(CultureInfo.InvariantCulture, $"{h:00}:{m:00}:{s:00}");
      // Only significant fraction digits are printed. 500000 µs becomes ".5", and a zero fraction
      // is omitted entirely.
      if (us != 0) text.Append('.').Append(us.ToString("000000", CultureInfo.InvariantCulture).TrimEnd('0'));
    }
    return text.ToString();
  }

  /// <summary>
  /// uuid: im Textformat die bindestrichigen 36 Zeichen, im Binärformat 16 Byte in der
  /// Reihenfolge des Ziffernpaars je Byte — Guid.ToByteArray verstellt die ersten drei
  /// Gruppen, also wird die Reihenfolge hier gesetzt.
  /// </summary>
  public static Guid Uuid(PgTyp t, bool binaer, ReadOnlySpan<byte> b)
  {
    if (binaer)
    {
      if (b.Length != 16) throw Laenge(t, b.Length);
      return new Guid(b, bigEndian: true);
    }
    return Utf8Parser.TryParse(b, out Guid wert, out var laenge) && laenge == b.Length
      ? wert
      : throw Unlesbar(t, "keine uuid");
  }

  /// <summary>
  /// macaddr als <see cref="PhysicalAddress"/>: im Binärformat 6 Byte, im Textformat
  /// sechs durch Doppelpunkte getrennte Hexpaare.
  /// </summary>
  public static PhysicalAddress Mac(PgTyp t, bool binaer, ReadOnlySpan<byte> b)
  {
    if (binaer)
    {
      if (b.Length != 6) throw Laenge(t, b.Length);
      return new PhysicalAddress(b.ToArray());
    }
    if (b.Length != 17) throw Unlesbar(t, "keine MAC-Adresse");
    var byte_ = new byte[6];
    for (var i = 0; i < 6; i++)
    {
      var hoch = Hex(b[i * 3]); var niedrig = Hex(b[i * 3 + 1]);
      if ((hoch | niedrig) < 0 || (i < 5 && b[i * 3 + 2] != ':')) throw Unlesbar(t, "keine MAC-Adresse");
      byte_[i] = (byte)((hoch << 4) | niedrig);
    }
    return new PhysicalAddress(byte_);
  }

  // — geteilt ——————————————————————————————————————————————

  private static InvalidCastException Ausserhalb(PgTyp t)
    => new("Der Wert vom Typ " + t.Name + " liegt ausserhalb von DateTime (0001-01-01 bis 9999-12-31); GetFieldValue<string> liefert ihn im Textformat.");

  /// <summary>
  /// infinity und -infinity im Textformat von date, timestamp und timestamptz, als
  /// größter bzw. kleinster <see cref="DateTime"/>.
  /// </summary>
  private static DateTime? Unendlich(ReadOnlySpan<byte> b)
    => b.SequenceEqual("infinity"u8) ? DateTime.MaxValue
     : b.SequenceEqual("-infinity"u8) ? DateTime.MinValue
     : null;

  /// <summary>
  /// Uhrzeit mit Versatz; <see cref="DateTimeOffset"/> kennt nur ganze Minuten bis ±14 Stunden.
  /// </summary>
  private static DateTimeOffset MitVersatz(PgTyp t, long ticks, int versatzSekunden)
  {
    // DateTimeOffset allows only whole minutes up to ±14 hours, and 50400 s is 14 hours.
    if (versatzSekunden % 60 != 0 || Math.Abs(versatzSekunden) > 50400)
      throw new InvalidCastException(
        $"Der Versatz von {versatzSekunden} Sekunden des {t.Name}-Werts lässt sich nicht als DateTimeOffset darstellen (nur ganze Minuten bis ±14 Stunden).");
    return new(ticks, TimeSpan.FromSeconds(versatzSekunden));
  }

  /// <summary>Jahr-Monat-Tag, dann die Grenze gegen die Ausnahmen des Protokolls.</summary>
  private static long DatumsTeil(PgTyp t, ReadOnlySpan<byte> b, ref int p)
  {
    // Up to nine year digits are read so that years beyond 9999 are reported as out of range
    // rather than as unreadable text.
    var jahr = Ziffern(t, b, ref p, 4, 9); // das Protokoll kennt auch Jahre mit mehr als vier Ziffern
    Erwarte(t, b, ref p, (byte)'-');
    var monat = (int)Ziffern(t, b, ref p, 2, 2);
    Erwarte(t, b, ref p, (byte)'-');
    var tag = (int)Ziffern(t, b, ref p, 2, 2);
    // The " BC" suffix is checked before the year range. Otherwise a year like 0044 BC would pass
    // the range check as if it were AD.
    if (p + 3 <= b.Length && b[p..][..3].SequenceEqual(" BC"u8)) throw Ausserhalb(t);
    if (jahr is < 1 or > 9999) throw Ausserhalb(t);
    if (monat is < 1 or > 12 || tag < 1 || tag > DateTime.DaysInMonth((int)jahr, monat))
      throw Unlesbar(t, "kein Datum");
    return new DateTime((int)jahr, monat, tag).Ticks;
  }

  /// <summary>Ein Wert vor Christus («… BC») liegt ausserhalb von DateTime.</summary>
  private static void PruefeVorChristus(PgTyp t, ReadOnlySpan<byte> b, ref int p)
  {
    if (b[p..].SequenceEqual(" BC"u8)) throw Ausserhalb(t);
  }

  /// <summary>Uhrzeit ab der Stelle in Ticks: Stunden, Minuten, Sekunden, optional ein Bruchteil, von dem die ersten sieben Ziffern zählen (mehr fasst ein Tick nicht).</summary>
  private static long Uhrzeit(PgTyp t, ReadOnlySpan<byte> b, ref int p, int stundenDeckel)
  {
    var stunden = Ziffern(t, b, ref p, 2, 12); // ein interval hat mehr als zwei Stundenziffern
    Erwarte(t, b, ref p, (byte)':');
    var minuten = Ziffern(t, b, ref p, 2, 2);
    Erwarte(t, b, ref p, (byte)':');
    var sekunden = Ziffern(t, b, ref p, 2, 2);
    long bruch = 0;
    if (p < b.Length && b[p] == '.')
    {
      p++;
      var von = p; var gewertet = 0;
      while (p < b.Length && b[p] is >= (byte)'0' and <= (byte)'9')
      {
        // A tick is 100 ns, so seven fraction digits are the finest the clock can hold. Further
        // digits are consumed but ignored.
        if (gewertet < 7) { bruch = bruch * 10 + (b[p] - '0'); gewertet++; } // der Rest ist nicht die Uhr, nur eine Druckbreite.
        p++;
      }
      if (p == von) throw Unlesbar(t, "Bruchteil ohne Ziffern");
      // Pads the fraction to seven digits. For example, ".5" becomes 5000000 ticks, which is half
      // a second.
      while (gewertet < 7) { bruch *= 10; gewertet++; }
    }
    // 24:00:00 is accepted only when the cap is 24 and every smaller part is exactly zero.
    // timestamp passes 23, so it never allows hour 24.
    if (stunden > stundenDeckel || minuten > 59 || sekunden > 59
        || (stunden == 24 && stundenDeckel == 24 && (minuten != 0 || sekunden != 0 || bruch != 0)))
      throw Unlesbar(t, "keine Uhrzeit");
    // Checked arithmetic, because interval hours may have up to 12 digits.
    return checked(stunden * TimeSpan.TicksPerHour + minuten * TimeSpan.TicksPerMinute + sekunden * TimeSpan.TicksPerSecond + bruch);
  }

  /// <summary>Der Versatz wie «+02», «-05:30» oder «+05:30:45», in Sekunden östlich von UTC.</summary>
  private static int Versatz(PgTyp t, ReadOnlySpan<byte> b, ref int p)
  {
    if (p >= b.Length || b[p] is not ((byte)'+' or (byte)'-')) throw Unlesbar(t, "ohne Versatz");
    var negativ = b[p++] == '-';
    var sekund = (int)Ziffern(t, b, ref p, 2, 2) * 3600;
    if (p < b.Length && b[p] == ':')
    {
      p++;
      sekund += (int)Ziffern(t, b, ref p, 2, 2) * 60;
      if (p < b.Length && b[p] == ':') { p++; sekund += (int)Ziffern(t, b, ref p, 2, 2); }
    }
    return negativ ? -sekund : sekund;
  }

  private static bool IstUhrzeit(ReadOnlySpan<byte> b, int p)
  {
    // A time component is recognised by digits followed by a colon. A bare number followed by a
    // space is a count with a unit.
    if (p < b.Length && b[p] is (byte)'+' or (byte)'-') p++;
    while (p < b.Length && b[p] is >= (byte)'0' and <= (byte)'9') p++;
    return p < b.Length && b[p] == ':';
  }

  private static long GanzeZahl(PgTyp t, ReadOnlySpan<byte> b, ref int p)
  {
    var von = p;
    if (p < b.Length && b[p] is (byte)'+' or (byte)'-') p++;
    while (p < b.Length && b[p] is >= (byte)'0' and <= (byte)'9') p++;
    return long.TryParse(b[von..p], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var w)
      ? w : throw Unlesbar(t, "keine Zahl");
  }

  private static long Ziffern(PgTyp t, ReadOnlySpan<byte> b, ref int p, int mindestens, int hoechstens)
  {
    long wert = 0; var gewertet = 0;
    // Reading stops at the maximum digit count, so a longer digit run is left for the following
    // check to reject.
    while (p < b.Length && b[p] is >= (byte)'0' and <= (byte)'9' && gewertet < hoechstens)
    {
      wert = wert * 10 + (b[p] - '0');
      p++;
      gewertet++;
    }
    if (gewertet < mindestens) throw Unlesbar(t, "Ziffern fehlen");
    return wert;
  }

  private static void Erwarte(PgTyp t, ReadOnlySpan<byte> b, ref int p, byte zeichen)
  {
    if (p >= b.Length || b[p] != zeichen) throw Unlesbar(t, $"'{(char)zeichen}' erwartet");
    p++;
  }

  private static int Hex(byte z)
    => z is >= (byte)'0' and <= (byte)'9' ? z - '0'
     : z is >= (byte)'a' and <= (byte)'f' ? z - 'a' + 10
     : z is >= (byte)'A' and <= (byte)'F' ? z - 'A' + 10
     : -1;

  /// <summary>Drei oktale Ziffern (das escape-Format schreibt sie immer so), «null» bei einem falschen Zeichen.</summary>
  private static int? Oktal(ReadOnlySpan<byte> drei)
  {
    var wert = 0;
    foreach (var z in drei)
    {
      if (z is < (byte)'0' or > (byte)'7') return null;
      wert = wert * 8 + (z - '0');
    }
    return wert;
  }

  /// <summary>Die Escape-Formen, die ein bytea im escape-Format schreiben kann: ein normales Zeichen, <c>\\</c>, oder <c>\xyz</c> mit oktalem xyz.</summary>
  private static int EscapeSchritt(PgTyp t, ReadOnlySpan<byte> text, int i, out byte wert)
  {
    if (text[i] != '\\') { wert = text[i]; return 1; }
    if (i + 1 < text.Length && text[i + 1] == '\\') { wert = (byte)'\\'; return 2; }
    // i + 3 < Length guarantees all three octal digits are present.
    if (i + 3 < text.Length && Oktal(text[(i + 1)..(i + 4)]) is >= 0 and <= 255 and var w)
    { wert = (byte)w; return 4; }
    throw Unlesbar(t, "ungültige Escape-Folge");
  }

  /// <summary>Hängt einen Teil wie «15 mons» an; folgt ein positiver Teil auf einen negativen, bekommt er ein «+».</summary>
  internal static void HaengeAn(StringBuilder text, int wert, string einheit, ref bool null_, ref bool davorNegativ)
  {
    if (wert == 0) return;
    text.Append(null_ ? string.Empty : " ")
        .Append(davorNegativ && wert > 0 ? "+" : string.Empty)
        .Append(wert.ToString(CultureInfo.InvariantCulture))
        .Append(' ').Append(einheit).Append(wert != 1 ? "s" : string.Empty);
    // Remembers the sign so that the next positive part is written with "+".
    davorNegativ = wert < 0;
    null_ = false;
  }

  /// <summary>numeric im Binärformat: Kopf und Ziffern in 10000er-Gruppen.</summary>
  private readonly ref struct Numerisch
  {
    private readonly PgTyp _typ;
    private readonly ReadOnlySpan<byte> _ziffern;
    private readonly int _anzahl;   // Ziffer
    private readonly int _gewicht;
    private readonly bool _negativ;

    private Numerisch(PgTyp typ, ReadOnlySpan<byte> ziffern, int anzahl, int gewicht, bool negativ, int dscale, string? besonders)
    {
      _typ = typ; _ziffern = ziffern; _anzahl = anzahl; _gewicht = gewicht;
      _negativ = negativ; Dscale = dscale; Besonders = besonders;
    }
    public int Dscale { get; }
    public string? Besonders { get; }

    public static Numerisch Lies(PgTyp t, ReadOnlySpan<byte> b)
    {
      if (b.Length < 8) throw PgWerte.Laenge(t, b.Length);
      var anzahl = BinaryPrimitives.ReadInt16BigEndian(b);
      var gewicht = BinaryPrimitives.ReadInt16BigEndian(b[2..]);
      var vorzeichen = BinaryPrimitives.ReadUInt16BigEndian(b[4..]);
      var dscale = BinaryPrimitives.ReadInt16BigEndian(b[6..]);
      // The header is count, weight, sign and dscale, two bytes each. The length must match
      // exactly 8 plus two bytes per group, so a truncated value never reads beyond its groups.
      if (anzahl < 0 || b.Length != 8 + 2 * anzahl || dscale < 0) throw Unlesbar(t, "Kopf passt nicht zur Länge" );
      string? sonder = vorzeichen switch
      {
        0x0000 or 0x4000 => null,
        0xC000 => "NaN",
        0xD000 => "Infinity",
        0xF000 => "-Infinity",
        _ => throw Unlesbar(t, $"Vorzeichen 0x{vorzeichen:X4}"),
      };
      return new(t, b[8..(8 + 2 * anzahl)], anzahl, gewicht, vorzeichen == 0x4000, dscale, sonder);
    }

    private int Ziffer(int gruppe)
    {
      // Groups outside the transmitted range are implicit zeros. This covers trailing zeros
      // omitted by the sender and a negative weight.
      if (gruppe < 0 || gruppe >= _anzahl) return 0;
      var z = BinaryPrimitives.ReadInt16BigEndian(_ziffern[(gruppe * 2)..]);
      // Each group must be a base-10000 digit.
      if (z is < 0 or > 9999) throw Unlesbar(_typ, $"Ziffer {z}"); // zeigt eine Zahl, die so nicht existiert
      return z;
    }

    private int ErsteGruppe()
    {
      // Leading zero groups are skipped up to the decimal point. If all are zero, the integer part
      // is "0".
      for (var i = 0; i <= _gewicht; i++)
        if (Ziffer(i) != 0) return i;
      return -1;
    }

    public int Vorkommastellen()
    {
      var erste = ErsteGruppe();
      // The integer digits are the width of the first nonzero group plus four per later group. For
      // example, weight 1 with groups [12, 3456] gives 2 + 4 = 6 digits, "123456".
      return erste < 0 ? 1 : Stellen(Ziffer(erste)) + 4 * (_gewicht - erste);
    }

    /// <summary>Textlänge mit Vorzeichen und so vielen Nachkommastellen wie <c>nachkomma</c>.</summary>
    public int Textlaenge(int nachkomma)
      => (_negativ ? 1 : 0) + Vorkommastellen() + (nachkomma > 0 ? 1 + nachkomma : 0);

    /// <summary>
    /// Den Ergebnis-String schreiben, so viele Nachkommastellen wie <c>nachkomma</c> (<see cref="Textlaenge"/> voraus gerechnet).
    /// </summary>
    public int Schreibe(Span<char> ziel, int nachkomma)
    {
      var i = 0;
      if (_negativ) ziel[i++] = '-';
      var erste = ErsteGruppe();
      if (erste < 0) { ziel[i++] = '0'; }
      else
      {
        // Only the first group is written without leading zeros. Every later group is padded to
        // four digits.
        i += Gruppe(ziel[i..], Ziffer(erste), Stellen(Ziffer(erste)));
        for (var g = erste + 1; g <= _gewicht; g++) i += Gruppe(ziel[i..], Ziffer(g), 4);
      }
      if (nachkomma > 0)
      {
        ziel[i++] = '.';
        Span<char> gruppe = stackalloc char[4];
        // Fraction groups start right after the group at the weight.
        var g = _gewicht + 1;
        // The last group is cut to the remaining dscale. For example, dscale 2 with group 0500
        // writes "05".
        for (var schreib = nachkomma; schreib > 0; schreib -= 4)
        {
          Gruppe(gruppe, Ziffer(g), 4);
          var breit = Math.Min(4, schreib);
          gruppe[..breit].CopyTo(ziel[i..]);
          i += breit;
          g++;
        }
      }
      return i;
    }

    private static int Stellen(int wert) => wert < 10 ? 1 : wert < 100 ? 2 : wert < 1000 ? 3 : 4;

    private static int Gruppe(Span<char> ziel, int wert, int stellen)
    {
      for (var i = stellen - 1; i >= 0; i--) { ziel[i] = (char)('0' + wert % 10); wert /= 10; }
      return stellen;
    }
  }
}
