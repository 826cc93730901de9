/*
 * Decodes one-dimensional PostgreSQL array values from their binary or text wire form into CLR
 * arrays. Wert and WertNullbar pick an element reader by the element type's Art and pass it to
 * Feld or Nullbar. Those walk the binary layout through BinaerKopf or tokenise the text form
 * through TextElemente, and hand each element slice to the reader. Text parsing takes two passes:
 * Zaehle counts the elements to size the result, then rewinds so that Naechstes reads them again.
 * A NULL element becomes null in nullable or reference-type results, but an InvalidCastException
 * for value-type arrays.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;

namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>
/// Liest eindimensionale Arrays im Binär- oder Textformat. Ein mehrdimensionales Array meldet
/// eine <see cref="InvalidCastException"/>.
/// </summary>
internal static class PgArrays
{
 /// <summary>Liest das Array als Feld des Elementtyps; unbekannte Elementtypen als Textfeld.</summary>
 public static object? Wert(PgTyp t, bool binaer, ReadOnlySpan<byte> b) => t.Element.Art switch
 {
  PgArt.Bool => Feld<bool>(t, binaer, b, PgWerte.Bool),
  PgArt.Int2 => Feld<short>(t, binaer, b, PgWerte.Int2),
  PgArt.Int4 => Feld<int>(t, binaer, b, PgWerte.Int4),
  PgArt.Int8 => Feld<long>(t, binaer, b, PgWerte.Int8),
  PgArt.Oid => Feld<uint>(t, binaer, b, PgWerte.Oid),
  PgArt.Float4 => Feld<float>(t, binaer, b, PgWerte.Float4),
  PgArt.Float8 => Feld<double>(t, binaer, b, PgWerte.Float8),
  PgArt.Numeric => Feld<decimal>(t, binaer, b, PgWerte.Dezimal),
  PgArt.Char => Feld<char>(t, binaer, b, PgWerte.Zeichen),
  PgArt.Bytea => Feld<byte[]>(t, binaer, b, PgWerte.Bytea),
  PgArt.Date => Feld<DateTime>(t, binaer, b, PgWerte.Datum),
  PgArt.Time => Feld<TimeSpan>(t, binaer, b, PgWerte.Zeit),
  PgArt.TimeTz => Feld<DateTimeOffset>(t, binaer, b, PgWerte.ZeitMitZone),
  PgArt.Timestamp or PgArt.TimestampTz => Feld<DateTime>(t, binaer, b, PgWerte.Zeitpunkt),
  PgArt.Interval => Feld<TimeSpan>(t, binaer, b, PgWerte.Zeitspanne),
  PgArt.Uuid => Feld<Guid>(t, binaer, b, PgWerte.Uuid),
  PgArt.Inet => Feld<IPAddress>(t, binaer, b, (m, bin, w) => PgWerte.Netz(m, bin, w).Item1),
  PgArt.Cidr => Feld<(IPAddress, int)>(t, binaer, b, PgWerte.Netz),
  PgArt.Macaddr => Feld<PhysicalAddress>(t, binaer, b, PgWerte.Mac),
  _ => Feld<string>(t, binaer, b, PgWerte.Text),
 };

 /// <summary>
 /// Liest das Array als Feld NULL-fähiger Elemente (etwa für GetFieldValue&lt;int?[]&gt;); für andere
 /// Elementarten <c>null</c>.
 /// </summary>
 public static object? WertNullbar(PgTyp t, bool binaer, ReadOnlySpan<byte> b) => t.Element.Art switch
 {
  PgArt.Bool => Nullbar<bool>(t, binaer, b, PgWerte.Bool),
  PgArt.Int2 => Nullbar<short>(t, binaer, b, PgWerte.Int2),
  PgArt.Int4 => Nullbar<int>(t, binaer, b, PgWerte.Int4),
  PgArt.Int8 => Nullbar<long>(t, binaer, b, PgWerte.Int8),
  PgArt.Oid => Nullbar<uint>(t, binaer, b, PgWerte.Oid),
  PgArt.Float4 => Nullbar<float>(t, binaer, b, PgWerte.Float4),
  PgArt.Float8 => Nullbar<double>(t, binaer, b, PgWerte.Float8),
  PgArt.Numeric => Nullbar<decimal>(t, binaer, b, PgWerte.Dezimal),
  PgArt.Char => Nullbar<char>(t, binaer, b, PgWerte.Zeichen),
  PgArt.Date => Nullbar<DateTime>(t, binaer, b, PgWerte.Datum),
  PgArt.Time => Nullbar<TimeSpan>(t, binaer, b, PgWerte.Zeit),
  PgArt.TimeTz => Nullbar<DateTimeOffset>(t, binaer, b, PgWerte.ZeitMitZone),
  PgArt.Timestamp or PgArt.TimestampTz => Nullbar<DateTime>(t, binaer, b, PgWerte.Zeitpunkt),
  PgArt.Interval => Nullbar<TimeSpan>(t, binaer, b, PgWerte.Zeitspanne),
  PgArt.Uuid => Nullbar<Guid>(t, binaer, b, PgWerte.Uuid),
  PgArt.Cidr => Nullbar<(IPAddress, int)>(t, binaer, b, PgWerte.Netz),
  _ => null,
 };

 /// <summary>Das gemeinsame Gerüst: den Kopf prüfen und je Element die <c>leser</c>-Fassung anwenden.</summary>
 public static T[] Feld<T>(PgTyp t, bool binaer, ReadOnlySpan<byte> b, ElementLeser<T> leser)
 {
  // The binary layout is dimension count, flags and element OID, then count and lower bound for
  // the one dimension. Each element then follows with a 4-byte length, where -1 means NULL.
  if (binaer)
  {
   var kopf = new BinaerKopf(t, b);
   // Anzahl is already capped by the byte length, so a corrupt count cannot force a huge
   // allocation.
   var feld = new T[kopf.Anzahl];
   var p = kopf.Anfang;
   // Element advances p by ref past each 4-byte length and its data.
   for (var i = 0; i < feld.Length; i++)
    feld[i] = kopf.Element(b, ref p) is {} element
     ? leser(t.Element, true, b.Slice(element.Anfang, element.Laenge))
     : default(T) is null ? default(T)! : throw MitNull(t); // ein Werttyp fasst kein NULL
   // The end check catches bytes left over after Anzahl elements, so a count lower than the
   // elements actually sent is reported.
   kopf.PruefeEnde(b, p);
   return feld;
  }
  // TextElemente may rent a pooled buffer for unescaping, so the finally block must return it even
  // when an element reader throws.
  var elemente = new TextElemente(t, b);
  try
  {
   // Zaehle reads every element once to size the array and then rewinds; the element readers run
   // only in the second pass below.
   var feld = new T[elemente.Zaehle()];
   for (var i = 0; i < feld.Length; i++)
    feld[i] = elemente.Naechstes(out var element)
     ? leser(t.Element, false, element)
     : default(T) is null ? default(T)! : throw MitNull(t);
   return feld;
  }
  finally
  {
   elemente.Dispose();
  }
 }

 /// <summary>Die NULL-fähige Teilmenge: das NULL-Element wird zu <c>null</c>.</summary>
 public static T?[] Nullbar<T>(PgTyp t, bool binaer, ReadOnlySpan<byte> b, ElementLeser<T> leser) where T : struct
 {
  if (binaer)
  {
   var kopf = new BinaerKopf(t, b);
   var feld = new T?[kopf.Anzahl];
   var p = kopf.Anfang;
   // A NULL element just leaves its slot at null, so no MitNull check is needed here.
   for (var i = 0; i < feld.Length; i++)
    if (kopf.Element(b, ref p) is {} element)
     feld[i] = leser(t.Element, true, b.Slice(element.Anfang, element.Laenge));
   kopf.PruefeEnde(b, p);
   return feld;
  }
  var elemente = new TextElemente(t, b);
  try
  {
   var feld = new T?[elemente.Zaehle()];
   for (var i = 0; i < feld.Length; i++)
    if (elemente.Naechstes(out var element))
     feld[i] = leser(t.Element, false, element);
   return feld;
  }
  finally
  {
   elemente.Dispose();
  }
 }

 /// <summary>Der Fehler, wenn ein Array ohne NULL-fähige Teilmenge NULL enthält. Spiegel von <see cref="Mehrdimensional"/>.</summary>
 private static InvalidCastException MitNull(PgTyp t)
  => new("Das Array vom Typ " + t.Name + " enthält NULL; ein Array von Werttypen fasst das nicht – " +
    "GetFieldValue mit einem Array NULL-fähiger Elemente (etwa int?[]) liest es.");

 /// <summary>
 /// Raised both for binary dims above one and for text with nested braces or several bound pairs.
 /// </summary>
 private static InvalidCastException Mehrdimensional(PgTyp t)
  => new("Das Array vom Typ " + t.Name + " hat mehr als eine Dimension; der Treiber liest nur "
    + "eindimensionale Arrays.");

 /// <summary>Der Binärkopf eines eindimensionalen Feldes mit den Grenzen in Byte.</summary>
 private readonly struct BinaerKopf
 {
  private readonly PgTyp _typ;
  /// <summary>
  /// True only when flags is 1; Element rejects a -1 length otherwise.
  /// </summary>
  private readonly bool _mitNull;
  public int Anzahl { get; }
  public int Anfang { get; }

  public BinaerKopf(PgTyp t, ReadOnlySpan<byte> b)
  {
   _typ = t;
   // The first 12 bytes hold dims, flags and element OID.
   if (b.Length < 12) throw PgWerte.Unlesbar(t, "Array-Kopf zu kurz");
   var dims = BinaryPrimitives.ReadInt32BigEndian(b);
   var flags = BinaryPrimitives.ReadInt32BigEndian(b[4..]);
   _mitNull = flags == 1;
   var oid = BinaryPrimitives.ReadUInt32BigEndian(b[8..]);
   // The element OID must match the expected element type, so an array of another element type is
   // reported unreadable rather than misread.
   if (dims is < 0 or > 6 || flags is not (0 or 1) || oid != t.Element.Oid)
    throw PgWerte.Unlesbar(t, "Array-Kopf");
   if (dims > 1) throw Mehrdimensional(t);
   // Zero dimensions is the empty array: no count or bound follows, and PruefeEnde then demands
   // that the buffer ends at byte 12.
   if (dims == 0) { Anzahl = 0; Anfang = 12; return; }
   if (b.Length < 20) throw PgWerte.Unlesbar(t, "Array-Kopf zu kurz");
   var anzahl = BinaryPrimitives.ReadInt32BigEndian(b[12..]);
   // Each element needs at least its 4-byte length, so the count may not exceed (Length − 20) / 4;
   // for 28 bytes that is at most 2 elements.
   if (anzahl < 0 || anzahl > (b.Length - 20) / 4) throw PgWerte.Unlesbar(t, $"Array mit {anzahl} Elementen in {b.Length} Byte");
   // Bytes 16 to 19 hold the lower bound, which is skipped, so the result is always zero-based.
   Anzahl = anzahl; Anfang = 20;
  }

  /// <summary>Nach dem letzten Element: überzählige Bytes melden sich.</summary>
  public void PruefeEnde(ReadOnlySpan<byte> b, int p)
  {
   if (p != b.Length) throw PgWerte.Unlesbar(_typ, $"{b.Length - p} überzählige Bytes nach dem letzten Element");
  }

  /// <summary>Das nächste Element (Anfang, Länge), oder <c>null</c> bei NULL.</summary>
  public (int Anfang, int Laenge)? Element(ReadOnlySpan<byte> b, ref int p)
  {
   if (b.Length - p < 4) throw PgWerte.Unlesbar(_typ, "Array zu kurz");
   var len = BinaryPrimitives.ReadInt32BigEndian(b[p..]);
   p += 4;
   // A -1 length is only valid when the header flags announced NULLs.
   if (len == -1 && !_mitNull) throw PgWerte.Unlesbar(_typ, "NULL-Element, obwohl der Kopf keine NULL ankündigt");
   if (len == -1) return null;
   // Any other negative length, or one reaching past the buffer, is rejected before slicing.
   if (len < 0 || len > b.Length - p) throw PgWerte.Unlesbar(_typ, $"Element mit der Länge {len}");
   var anfang = p; p += len;
   return (anfang, len);
  }
 }

 /// <summary>
 /// Liest die Elemente aus dem Textformat eines Arrays, wahlweise mit vorangestellten Grenzen.
 /// </summary>
 private ref struct TextElemente
 {
  private readonly PgTyp _typ;
  private readonly ReadOnlySpan<byte> _b;
  /// <summary>
  /// Position just after '{'; Zaehle rewinds to it.
  /// </summary>
  private readonly int _anfang;
  private int _p;
  /// <summary>
  /// Set once the closing brace has been consumed.
  /// </summary>
  private bool _ende;
  /// <summary>
  /// Pooled buffer holding the most recent unescaped element; Dispose returns it.
  /// </summary>
  private byte[]? _puffer;

  public TextElemente(PgTyp t, ReadOnlySpan<byte> b)
  {
   _typ = t;
   _b = b;
   // Vorangestellte Grenzen wie [1:3]= werden übersprungen.
   var p = 0;
   // Text with explicit bounds looks like [1:3]={a,b,c}; everything up to the first '=' is
   // skipped.
   if (b.Length > 0 && b[0] == '[')
   {
    var gleich = b.IndexOf((byte)'=');
    if (gleich < 0) throw PgWerte.Unlesbar(t, "Array-Grenzen ohne =");
    // A second '[' before the '=' means bounds for a second dimension, as in [1:2][1:2]=.
    if (b[1..gleich].Contains((byte)'[')) throw Mehrdimensional(t);
    p = gleich + 1;
   }
   if (p >= b.Length || b[p] != '{') throw PgWerte.Unlesbar(t, "Array ohne {");
   _anfang = p + 1; _p = _anfang;
   // For {} the reader is finished at once, so Zaehle returns 0; any byte after that brace is an
   // error.
   _ende = _anfang < b.Length && b[_anfang] == '}';
   if (_ende && _anfang + 1 != b.Length) throw PgWerte.Unlesbar(t, "Zeichen nach dem Array");
  }

  /// <summary>Zählt die Elemente und setzt die Lesestelle zurück.</summary>
  public int Zaehle()
  {
   var anzahl = 0;
   while (!_ende) { Naechstes(out _); anzahl++; }
   // Rewinds to the first element and recomputes _ende the same way the constructor did.
   _p = _anfang; _ende = _b[_anfang] == '}';
   return anzahl;
  }

  /// <summary>Liest das nächste Element; <c>false</c> bei NULL. Ein zitiertes Element kommt ohne Fluchtzeichen zurück.</summary>
  public bool Naechstes(out ReadOnlySpan<byte> wert)
  {
   // Guards against reading more elements than the array holds.
   if (_ende) throw PgWerte.Unlesbar(_typ, "zu wenige Elemente");
   Leer();
   var null_ = false;
   if (_p >= _b.Length) throw PgWerte.Unlesbar(_typ, "Array endet vorzeitig");
   // A '{' where an element should start is a nested array.
   if (_b[_p] == '{') throw Mehrdimensional(_typ);
   // A quoted element runs to the closing quote; a backslash skips the next byte, so \" does not
   // end it.
   if (_b[_p] == '"')
   {
    _p++;
    var anfang = _p; var gequert = false;
    while (_p < _b.Length && _b[_p] != '"')
    {
     // gequert records whether unescaping is needed; without backslashes the slice is returned
     // without a copy.
     if (_b[_p] == '\\') { gequert = true; _p++; }
     _p++;
    }
    if (_p >= _b.Length) throw PgWerte.Unlesbar(_typ, "Anführungszeichen ohne Ende");
    // An unescaped span points into _puffer, so it is only valid until the next element that needs
    // unescaping overwrites it.
    wert = gequert ? Entpacke(_b[anfang.._p]) : _b[anfang.._p];
    _p++;
   }
   else
   {
    // An unquoted element runs to the next ',' or '}' with trailing spaces trimmed. An unquoted
    // NULL in any letter case marks a NULL element, while a quoted "NULL" stays text.
    var anfang = _p;
    while (_p < _b.Length && _b[_p] != ',' && _b[_p] != '}') _p++;
    var ende = _p;
    while (ende > anfang && _b[ende - 1] == ' ') ende--;
    wert = _b[anfang..ende];
    null_ = wert.Length == 4 && Ascii.EqualsIgnoreCase(wert, "NULL"u8);
   }
   Leer();
   if (_p >= _b.Length) throw PgWerte.Unlesbar(_typ, "Array endet vorzeitig");
   // After an element only '}' or ',' may follow; for {"a"x} the byte x fails here.
   if (_b[_p] == '}')
   {
    _ende = true;
    if (_p + 1 != _b.Length) throw PgWerte.Unlesbar(_typ, "Zeichen nach dem Array");
   }
   else if (_b[_p] != ',') throw PgWerte.Unlesbar(_typ, "Trennzeichen fehlt");
   // Steps past the separator or the closing brace.
   _p++;
   return !null_;
  }

  /// <summary>
  /// Only the space character counts as whitespace here.
  /// </summary>
  private void Leer() { while (_p < _b.Length && _b[_p] == ' ') _p++; }

  private ReadOnlySpan<byte> Entpacke(ReadOnlySpan<byte> roh)
  {
   // The buffer is replaced only when a longer element arrives, and the old one goes back to the
   // pool first.
   if (_puffer is null || _puffer.Length < roh.Length)
   {
    if (_puffer is not null) ArrayPool<byte>.Shared.Return(_puffer);
    _puffer = ArrayPool<byte>.Shared.Rent(roh.Length);
   }
   int n = 0;
   // Drops each escaping backslash and keeps the byte after it, so a\"b becomes a"b.
   for (var i = 0; i < roh.Length; i++) { if (roh[i] == '\\' && i + 1 < roh.Length) i++; _puffer[n++] = roh[i]; }
   return _puffer.AsSpan(0, n);
  }

  public void Dispose()
  {
   // Clearing the field keeps a second Dispose from returning the same array to the pool twice.
   if (_puffer is not null) { ArrayPool<byte>.Shared.Return(_puffer); _puffer = null; }
  }
 }
}
