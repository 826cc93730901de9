/*
 * Reads the server's answer to one query as a state machine. It takes one packet at a time and
 * yields events: a finished statement, the start of a result set, a row, the end of a set, or the
 * end of the whole answer. Versuche only consumes packets that are already buffered on the line,
 * while NaechstesAsync waits for the next packet through Frist. After a Zeile event, Vermesse
 * records where each value of the current row lies so that IstNull and Wert can read it. When OUT
 * parameters are expected and the session runs without EOF packets, a row is copied aside until
 * the following packet shows whether it belongs to the OUT-parameter set.
 */
namespace Wellavik.Data.MySql.Protokoll;

using System.Collections.Generic;

///<summary>
///Liest die Antwort auf eine Anfrage als Folge von Ereignissen aus <see cref="Versuche"/> und
///<see cref="NaechstesAsync"/>; die Werte einer Zeile vermisst <see cref="Vermesse"/>.
///</summary>
internal sealed class MyAntwort {
 /// <summary>
 /// Normal order is Kopf, Spalten, SpaltenEof (only with EOF packets), Zeilen, then back to Kopf
 /// for a further result or on to Nachspann and Ende; Vorschau1 and Vorschau2 are entered only when
 /// EOF packets are off and OUT parameters are expected.
 /// </summary>
 private enum Stand : byte { Kopf, Spalten, SpaltenEof, Zeilen, Nachspann, Ende,
  //OUT-Parameter einer Prozedur
  AusgabeZeile, AusgabeEnde,
  //Ohne EOF nach den Spalten stellt sich erst nach der ersten Zeile heraus, ob die Menge die
  //OUT-Parameter trägt; deshalb wird eine Zeile gepuffert.
  Vorschau1, Vorschau2 }

 /// <summary>
 /// Upper limit passed to LaengeKodiertInt when reading the column count of a result set.
 /// </summary>
 public const int Spaltendeckel = 65535;

 private readonly MyLeitung _leitung;
 private readonly MySitzung _sitzung;
 private readonly MyLesart _lesart;
 private Stand _stand;
 /// <summary>
 /// Number of column definitions read so far, used as the index into Spalten.
 /// </summary>
 private int _gelesen;
 private readonly bool _ausgaben;
 private int _kopieLaenge;
 /// <summary>
 /// _ausKopie makes Zeilenbytes read the copy; _kopieWartet means a copied row still has to be
 /// delivered; _paketOffen means the packet on the line must be processed once more without reading
 /// a new one.
 /// </summary>
 private bool _ausKopie, _kopieWartet, _paketOffen, _ausgabeMenge;
 /// <summary>
 /// Indexed by column, where a length of -1 marks NULL; Bereite only ever enlarges these arrays, so
 /// they are reused by later result sets.
 /// </summary>
 private int[] _start = System.Array.Empty<int>();
 private int[] _laenge = System.Array.Empty<int>();
 private byte[] _kopie = System.Array.Empty<byte>();

 public MySpalte[] Spalten { get; private set; } = System.Array.Empty<MySpalte>();

 public MyAntwort(MyLeitung leitung, MySitzung sitzung, MyFrist frist, MyLesart lesart, bool binaer, bool ausgaben = false) {
  _leitung = leitung; _sitzung = sitzung; Frist = frist; _lesart = lesart;
  Binaer = binaer; _ausgaben = ausgaben;
 }

 public MyFrist Frist { get; }
 public bool Binaer { get; }
 /// <summary>
 /// Stays null until the first OK header arrives, then sums the affected rows of every OK header in
 /// the answer.
 /// </summary>
 public ulong? Betroffen { get; private set; }
 public long LetzteId { get; private set; }
 public int Warnungen { get; private set; }
 public MyOk Ende { get; private set; }
 public MySqlException? Fehler { get; private set; }
 public Exception? Abbruchausnahme { get; private set; }
 public bool ZuEnde => _stand == Stand.Ende;

 ///<summary>
 ///Liest das nächste Ereignis aus dem Puffer, ohne zu warten; <c>false</c>, wenn dort kein ganzes Paket
 ///mehr liegt.
 ///</summary>
 public bool Versuche(out MyEreignis ereignis) {
  while (true) {
   // The order below matters: a waiting copied row is delivered before the held packet is
   // processed again, and only then is a new packet taken from the line.
   if (_stand == Stand.Ende) { ereignis = MyEreignis.Ende; return true; }
   // Nachspann yields one final Ende event and then settles into Ende.
   if (_stand == Stand.Nachspann) { _stand = Stand.Ende; ereignis = MyEreignis.Ende; return true; }
   if (_kopieWartet) {
    _kopieWartet = false;
    _ausKopie = true;
    ereignis = MyEreignis.Zeile;
    return true;
   }
   _ausKopie = false;
   if (_paketOffen) {
    _paketOffen = false;
    if (Verarbeite() is { } abgeschlossen) { ereignis = abgeschlossen; return true; }
    continue;
   }
   if (!_leitung.VersuchePaket()) {
    // The event is a placeholder here; callers must check the false result.
    ereignis = MyEreignis.Menge;
    return false;
   }
   Frist.Zaehle();
   // A null result means the packet was consumed without producing an event, so the loop goes on
   // to the next one.
   if (Verarbeite() is { } abgeschlossen2) { ereignis = abgeschlossen2; return true; }
  }
 }

 ///<summary>
 ///Liefert das nächste Ereignis und liest dafür bei Bedarf weitere Pakete von der Leitung.
 ///</summary>
 public async ValueTask<MyEreignis> NaechstesAsync(CancellationToken abbruch) {
  while (true) {
   if (Versuche(out MyEreignis ereignis)) {
    return ereignis;
   }
   // Once a packet has been read, it is processed directly and its event returned; a null result
   // sends the loop back to Versuche.
   await Frist.LiesAsync(_leitung, abbruch).ConfigureAwait(false);
   _ausKopie = false;
   if (Verarbeite() is { } abgeschlossen) {
    return abgeschlossen;
   }
  }
 }

 public bool IstNull(int spalte) => _laenge[spalte] < 0;
 /// <summary>
 /// Only valid after Vermesse for the current row, because it slices the same buffer that Vermesse
 /// measured.
 /// </summary>
 public ReadOnlySpan<byte> Wert(int spalte) => Zeilenbytes.Slice(_start[spalte], _laenge[spalte]);

 ///<summary>Hält die Lage der Werte der Zeile im Lesepuffer oder in der Kopie fest.</summary>
 public void Vermesse() {
  if (Binaer) {
   VermesseBinaer(Zeilenbytes);
  } else {
   VermesseText(Zeilenbytes);
  }
 }

 private ReadOnlySpan<byte> Zeilenbytes => _ausKopie
  ? System.MemoryExtensions.AsSpan<byte>(_kopie, 0, _kopieLaenge) : _leitung.Inhalt;

 ///<summary>Verarbeitet das Paket im Puffer; liefert ein Ereignis, sobald eines vorliegt.</summary>
 private MyEreignis? Verarbeite() {
  ReadOnlySpan<byte> inhalt = _leitung.Inhalt;
  switch (_stand) {
  case Stand.Kopf:
   return Kopf(inhalt);
  case Stand.Spalten:
   Spalten[_gelesen++] = MySpalte.Lies(inhalt, _lesart);
   if (_gelesen == Spalten.Length) {
    //Ohne CLIENT_DEPRECATE_EOF folgt den Spaltendefinitionen ein EOF-Paket.
    if (!_sitzung.OhneEof) {
     _stand = Stand.SpaltenEof;
    } else if (_ausgaben) {
     Bereite();
     _stand = Stand.Vorschau1;
    } else {
     return MengeBeginnt();
    }
   }
   return null;
  case Stand.SpaltenEof:
   if (!MyPakete.IstEnde(inhalt)) {
    throw MyFehler.Unlesbar("nach den Spaltendefinitionen fehlt das EOF-Paket");
   }
   (int, MyStatus) eof = MyPakete.LiesEof(inhalt);
   // The status flags of this EOF packet tell whether the set that follows carries OUT parameters.
   _ausgabeMenge = (eof.Item2 & MyStatus.AusgabeParameter) != 0;
   if (_ausgaben && _ausgabeMenge) {
    Bereite();
    _stand = Stand.AusgabeZeile;
    return null;
   }
   return MengeBeginnt();
  case Stand.Zeilen:
   return Zeilenpaket(inhalt);
  case Stand.AusgabeZeile:
   if (IstFehler(inhalt)) {
    return Zeilenpaket(inhalt);
   }
   if (MyPakete.IstEnde(inhalt)) {
    throw MyFehler.Unlesbar("die Menge der OUT-Parameter hat keine Zeile");
   }
   // The single OUT-parameter row is copied so that it stays available after the end packet has
   // been read.
   Kopiere(inhalt);
   _stand = Stand.AusgabeEnde;
   return null;
  case Stand.AusgabeEnde:
   if (IstFehler(inhalt)) {
    return Zeilenpaket(inhalt);
   }
   if (!MyPakete.IstEnde(inhalt)) {
    throw MyFehler.Unlesbar("die Menge der OUT-Parameter hat mehr als eine Zeile");
   }
   MengeEndet(inhalt);
   // Makes Vermesse read the copied OUT row rather than the end packet that is now on the line.
   _ausKopie = true;
   return MyEreignis.AusgabeZeile;
  case Stand.Vorschau1:
   if (IstFehler(inhalt)) {
    return Zeilenpaket(inhalt);
   }
   if (MyPakete.IstEnde(inhalt)) {
    // Without EOF packets the set ends with an OK packet, and only its AusgabeParameter flag shows
    // that this set held the OUT parameters.
    if ((MyPakete.LiesOk(inhalt, _sitzung.Faehigkeiten).Status & MyStatus.AusgabeParameter) != 0) {
     _ausgabeMenge = true;
     _stand = Stand.AusgabeZeile;
     return null;
    }
    //Eine leere Zeilenmenge: das Endpaket bleibt im Puffer und wird als Zeilenpaket verarbeitet.
    _stand = Stand.Zeilen;
    // The next Versuche processes this same end packet in the Zeilen state and yields MengeFertig.
    _paketOffen = true;
    return MyEreignis.Menge;
   }
   Kopiere(inhalt);
   _stand = Stand.Vorschau2;
   return null;
  case Stand.Vorschau2:
   // A second packet that ends the set with the OUT flag means the one copied row was the
   // OUT-parameter row.
   if (MyPakete.IstEnde(inhalt)
    && (MyPakete.LiesOk(inhalt, _sitzung.Faehigkeiten).Status & MyStatus.AusgabeParameter) != 0) {
    MengeEndet(inhalt);
    _ausKopie = true;
    return MyEreignis.AusgabeZeile;
   }
   // For an ordinary set the order is: Menge now, then the copied row as Zeile, then the held
   // packet processed again as a row or as the end.
   _stand = Stand.Zeilen;
   _kopieWartet = true;
   _paketOffen = true;
   return MyEreignis.Menge;
  default:
   throw MyFehler.Unlesbar("ein Paket nach dem Ende der Antwort");
  }
 }

 private MyEreignis? Kopf(ReadOnlySpan<byte> inhalt) {
  if (inhalt.IsEmpty) {
   throw MyFehler.Unlesbar("ein leeres Paket als Antwort auf eine Anfrage");
  }
  // The first byte decides the case: 0x00 is OK, 0xFF is an error, 0xFB is a file request, and
  // anything else is a length-encoded column count.
  switch (inhalt[0]) {
  case 0x00:
   MyOk ok = MyPakete.LiesOk(inhalt, _sitzung.Faehigkeiten);
   _sitzung.Merke(in ok);
   Ende = ok;
   // Several statements add up, so OK packets reporting 3 and 2 affected rows leave Betroffen at
   // 5.
   Betroffen = (Betroffen ?? 0) + ok.BetroffeneZeilen;
   // A later OK with an id of 0 keeps the last non-zero id.
   if (ok.LetzteId != 0) {
    LetzteId = (long)ok.LetzteId;
   }
   Warnungen = ok.Warnungen;
   _stand = (ok.Status & MyStatus.WeitereErgebnisse) != 0 ? Stand.Kopf : Stand.Nachspann;
   Bereit();
   return MyEreignis.Fertig;
  case 0xFF:
   Fehler = MyPakete.LiesFehler(inhalt);
   _stand = Stand.Ende;
   Bereit();
   return MyEreignis.Ende;
  case 0xFB:
   throw MyFehler.Unlesbar("der Server verlangt eine lokale Datei (LOAD DATA LOCAL), obwohl der Client CLIENT_LOCAL_FILES nicht gesetzt hat");
  default:
   MyLeser leser = new MyLeser(inhalt, "Spaltenzahl");
   int zahl = leser.LaengeKodiertInt(Spaltendeckel);
   leser.PruefeEnde();
   if (zahl == 0) {
    throw MyFehler.Unlesbar("eine Ergebnismenge mit 0 Spalten");
   }
   Spalten = new MySpalte[zahl];
   _gelesen = 0;
   _stand = Stand.Spalten;
   return null;
  }
 }

 ///<summary>Bereitet die Lagetabellen für die Zeilen vor und liefert den Beginn der Menge.</summary>
 private MyEreignis MengeBeginnt() {
  Bereite();
  _stand = Stand.Zeilen;
  return MyEreignis.Menge;
 }

 private void Bereite() {
  int anzahl = Spalten.Length;
  // Arrays are replaced only when a set has more columns than ever before, for example 4 columns
  // followed by 6.
  if (_start.Length < anzahl) {
   _start = new int[anzahl];
   _laenge = new int[anzahl];
  }
 }

 private static bool IstFehler(ReadOnlySpan<byte> inhalt)
  => inhalt.Length > 0 && inhalt[0] == 0xFF;

 ///<summary>Kopiert ein Paket in den mitwachsenden Kopierpuffer.</summary>
 private void Kopiere(ReadOnlySpan<byte> inhalt) {
  if (_kopie.Length < inhalt.Length) {
   // The buffer has at least 256 bytes, so short rows do not cause repeated allocations.
   _kopie = new byte[System.Math.Max(inhalt.Length, 256)];
  }
  inhalt.CopyTo(System.MemoryExtensions.AsSpan<byte>(_kopie));
  _kopieLaenge = inhalt.Length;
 }

 private MyEreignis Zeilenpaket(ReadOnlySpan<byte> inhalt) {
  if (inhalt.Length > 0 && inhalt[0] == 0xFF) {
   Fehler = MyPakete.LiesFehler(inhalt);
   _stand = Stand.Ende;
   Bereit();
   return MyEreignis.Ende;
  }
  if (MyPakete.IstEnde(inhalt)) {
   MengeEndet(inhalt);
   return MyEreignis.MengeFertig;
  }
  // Any other packet is a row; its values are measured only when Vermesse is called.
  return MyEreignis.Zeile;
 }

 private void MengeEndet(ReadOnlySpan<byte> inhalt) {
  //Ohne CLIENT_DEPRECATE_EOF endet die Menge mit einem EOF-, sonst mit einem OK-Paket.
  MyStatus status;
  if (_sitzung.OhneEof) {
   MyOk ok = MyPakete.LiesOk(inhalt, _sitzung.Faehigkeiten);
   _sitzung.Merke(in ok);
   Ende = ok;
   Warnungen = ok.Warnungen;
   status = ok.Status;
  } else {
   (int, MyStatus) eof = MyPakete.LiesEof(inhalt);
   // An EOF packet carries only a warning count and a status, so Ende is built with zero rows and
   // a zero id.
   _sitzung.Status = eof.Item2;
   Ende = new MyOk(0, 0, eof.Item2, eof.Item1, string.Empty, null);
   Warnungen = eof.Item1;
   status = eof.Item2;
  }
  // After an OUT-parameter set the answer goes back to Kopf even without the WeitereErgebnisse
  // flag, so the next packet is read as a header.
  bool ausgabe = _ausgabeMenge || (status & MyStatus.AusgabeParameter) != 0;
  _ausgabeMenge = false;
  _stand = (status & MyStatus.WeitereErgebnisse) != 0 || ausgabe ? Stand.Kopf : Stand.Nachspann;
  Bereit();
 }

 ///<summary>
 ///Hält am Ende der Antwort die Ausnahme eines Abbruchs fest, den die Frist ausgelöst hat.
 ///</summary>
 private void Bereit() {
  // The exception is recorded only once the answer has reached Nachspann or Ende.
  if (Frist.Abbruch is { } abbruch && _stand is Stand.Nachspann or Stand.Ende) {
   Abbruchausnahme = abbruch.Bereit(Fehler);
  }
 }

 //Im Textprotokoll steht 0xFB für NULL.

 private void VermesseText(ReadOnlySpan<byte> inhalt) {
  MyLeser leser = new MyLeser(inhalt, "Zeile");
  for (int spalte = 0; spalte < Spalten.Length; spalte++) {
   // Every other value is a length-encoded string, and its start points past the length prefix.
   if (leser.Spitze() == 0xFB) {
    leser.Byte();
    _laenge[spalte] = -1;
   } else {
    int lange = leser.LaengeImRest();
    _start[spalte] = leser.Stelle;
    _laenge[spalte] = lange;
    leser.Bytes(lange);
   }
  }
  leser.PruefeEnde();
 }

 // Im Binärprotokoll liegt NULL als Bit in einer Maske mit zwei Bits Versatz.
 private void VermesseBinaer(ReadOnlySpan<byte> inhalt) {
  MyLeser leser = new MyLeser(inhalt, "Binärzeile");
  byte kopf = leser.Byte();
  if (kopf != 0x00) {
   throw MyFehler.Unlesbar($"eine Binärzeile beginnt mit 0x{kopf:X2} statt 0x00");
  }
  // The bitmap starts at bit 2, so n columns need (n+9)/8 bytes; with 7 columns that is 2 bytes,
  // and column 6 uses bit 8, which is bit 0 of byte 1.
  ReadOnlySpan<byte> nullbits = leser.Bytes((Spalten.Length + 9) / 8);
  for (int spalte = 0; spalte < Spalten.Length; spalte++) {
   int bit = spalte + 2;
   if ((nullbits[bit / 8] & (1 << (bit % 8))) != 0) {
    _laenge[spalte] = -1;
    continue;
   }
   int lange;
   switch (Spalten[spalte].Typ) {
   case MyFeldtyp.Tiny:
    lange = 1;
    break;
   case MyFeldtyp.Short:
   case MyFeldtyp.Year:
    lange = 2;
    break;
   case MyFeldtyp.Long:
   case MyFeldtyp.Float:
   case MyFeldtyp.Int24:
    lange = 4;
    break;
   case MyFeldtyp.Double:
   case MyFeldtyp.LongLong:
    lange = 8;
    break;
   case MyFeldtyp.Timestamp:
   case MyFeldtyp.Date:
   case MyFeldtyp.DateTime:
   case MyFeldtyp.NewDate:
    // Laengenbyte only peeks, so the value includes its own length byte; a length byte of 7 gives
    // 8 bytes in all.
    lange = 1 + Laengenbyte(ref leser, "eines Datums", 0, 4, 7, 11);
    break;
   case MyFeldtyp.Time:
    lange = 1 + Laengenbyte(ref leser, "einer Zeit", 0, 8, 12, 12);
    break;
   case MyFeldtyp.Null:
    throw MyFehler.Unlesbar("ein Wert für eine Spalte vom Typ NULL in einer Binärzeile");
   default:
    // Strings, decimals, blobs and other variable types carry a length-encoded prefix, which is
    // skipped before the value starts.
    lange = leser.LaengeImRest();
    int mitte = leser.Stelle;
    _start[spalte] = mitte;
    _laenge[spalte] = lange;
    leser.Bytes(lange);
    continue;
   }
   _start[spalte] = leser.Stelle;
   _laenge[spalte] = lange;
   leser.Bytes(lange);
  }
  leser.PruefeEnde();
 }

 /// <summary>
 /// Reads the length byte without advancing the reader and accepts only the four allowed values.
 /// </summary>
 private static int Laengenbyte(ref MyLeser leser, string was, int a, int b, int c, int d) {
  int wert = leser.Spitze();
  if (wert != a && wert != b && wert != c && wert != d) {
   throw MyFehler.Unlesbar($"die Länge {wert} {was} im Paket Binärzeile ist ungültig");
  }
  return wert;
 }
}
