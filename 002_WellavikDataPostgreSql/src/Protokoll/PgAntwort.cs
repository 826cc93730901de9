/*
 * Reads the server's reply to one request on a PostgreSQL connection, message by message, and
 * turns it into events such as a described result set, a row, a completed command or the ready
 * state. For an Extended Query batch, Erwarte sets the expected order of steps; every incoming
 * message must match the next step, and a parallel array ties each step to its statement so
 * callbacks and errors can be attributed. SendeAsync can put a DISCARD ALL query in front of the
 * request, and its reply is consumed in Vorab mode before the real reply. COPY requests are
 * answered from the read loop: incoming data is either streamed from KopierStrom or refused with
 * CopyFail, and outgoing COPY data is skipped.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using Wellavik.Data.Gemeinsam;

namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>
/// Liest die Antwort auf eine Anfrage.
/// </summary>
/// <remarks>
/// Bei einem Fehler endet die Antwort hinter <c>ReadyForQuery</c>.
/// </remarks>
internal sealed class PgAntwort
{
  /// <summary>
  /// Limits how many messages without an event one read may consume: Versuche stops after
  /// NebenDeckel plus one messages, and WarteAsync throws once its counter passes the limit.
  /// </summary>
  public const int NebenDeckel = 100_000;
  /// <summary>
  /// Upper bound for the column count of a RowDescription, checked in Beschreibung.
  /// </summary>
  public const int SpaltenDeckel = 1664;
  /// <summary>
  /// Length limit handed to PgLeser.Text for names, command tags and notification texts.
  /// </summary>
  private const int NamenDeckel = 65_536;

  private readonly PgLeitung _leitung;
  private readonly PgSitzung _sitzung;
  private readonly Action<PgNotice> _melde;
  private readonly bool _mitDetail;
  private readonly TimeProvider _zeit;
  /// <summary>
  /// Null means no Extended Query order is expected, and then Schreite accepts every message.
  /// </summary>
  private byte[]? _schritte;
  private int _schritt;
  /// <summary>
  /// _inMenge allows DataRow between a RowDescription that leads to an Execute and the matching
  /// completion; _kopieAus marks a running COPY OUT whose data is dropped.
  /// </summary>
  private bool _inMenge, _kopieAus;
  /// <summary>
  /// Set in Verarbeite when the server asks for copy data and carried out in WarteAsync before the
  /// next read, because sending needs the asynchronous path.
  /// </summary>
  private bool _kopierFehlerSenden, _kopierSync;
  private bool _kopierDatenSenden;
  private const int Kopierstueck = 65_536;
  /// <summary>
  /// _vorab is set while the DISCARD ALL reply is still due, and _vorabFertig is set once its
  /// CommandComplete has arrived.
  /// </summary>
  private bool _vorab, _vorabFertig;
  /// <summary>
  /// Offset and length of each value of the current DataRow inside the connection's message
  /// content; the arrays only grow and are reused for later rows.
  /// </summary>
  private int[] _start = [], _laenge = [];
  /// <summary>
  /// Minus one means no row count yet; otherwise it is the sum over all counted commands.
  /// </summary>
  private long _betroffen = -1;
  private int[] _schrittAnweisung = [];

  /// <summary>
  /// The DISCARD ALL simple query, encoded once and put in front of a request by MitZuruecksetzung.
  /// </summary>
  private static readonly byte[] Zuruecksetzung = BaueZuruecksetzung();

  /// <summary>Stellt die erwarteten Schritte einer Antwort auf Extended Query ein.</summary>
  /// <param name="schritte">Die Meldungen der Antwort, als eins der <c>Schritt.*</c></param>
  /// <param name="anweisung">Zu jedem Schritt die Nummer der Anweisung, zu der er gehört.</param>
  public void Erwarte(byte[] schritte, int[] anweisung)
  {
    // Example: Parse, Bind, Describe, Execute and Sync for one statement give the steps P, B, R,
    // X, Y with the statement numbers 0, 0, 0, 0, 0.
    _schritte = schritte;
    _schrittAnweisung = anweisung;
    _schritt = 0;
    FehlerAnweisung = -1;
    FehlerSchritt = 0;
  }

  /// <summary>Die Anweisung, über die gerade geredet wird.</summary>
  public int Anweisung => _schritte != null && _schritt < _schrittAnweisung.Length ? _schrittAnweisung[_schritt] : -1;

  /// <summary>Der Schritt, bei dem der Fehler kam.</summary>
  public byte FehlerSchritt { get; private set; }

  public PgAnschluss? Zuruecksetzen { get; set; }
  public PgSpalte[] Spalten { get; private set; } = [];
  public uint[] Parametertypen { get; private set; } = [];

  public Action<int, PgSpalte[]>? Beschrieben { get; set; }
  public Action<int, long>? Fertig { get; set; }
  public Stream? KopierStrom { get; set; }
  public PgAbbruch? Abbruch { get; set; }
  /// <summary>
  /// True only when the abort flow reports Heil and its Ergebnis is this very exception instance.
  /// </summary>
  public bool IstHeilerAbbruch(Exception fehler) => Abbruch is { Heil: true, Ergebnis: { } ergebnis } && ReferenceEquals(ergebnis, fehler);

  /// <summary>Die Anweisung, die für den gemeldeten Fehler steht, oder <c>-1</c>.</summary>
  public int FehlerAnweisung { get; private set; } = -1;

  /// <summary>
  /// Die Frist in Sekunden.
  /// </summary>
  public int Sekunden { get; set; }
  public PgException? Fehler { get; private set; }
  public long Betroffen => _betroffen;

  /// <summary>
  /// A negative length, minus one in DataRow, means SQL NULL, and then Wert returns an empty span.
  /// </summary>
  public bool IstNull(int i) => _laenge[i] < 0;
  public ReadOnlySpan<byte> Wert(int i) => _laenge[i] >= 0 ? _leitung.Inhalt.Slice(_start[i], _laenge[i]) : default;

  public PgAntwort(PgLeitung leitung, PgSitzung sitzung, Action<PgNotice> melde, bool mitDetail, int sekunden, TimeProvider zeit)
  {
    _leitung = leitung;
    _sitzung = sitzung;
    _melde = melde;
    _mitDetail = mitDetail;
    Sekunden = sekunden;
    _zeit = zeit;
  }

  /// <summary>
  /// Ensures the message is the next expected step and moves on; any step out of order is a
  /// protocol error.
  /// </summary>
  private void Schreite(byte schritt, byte typ)
  {
    if (_schritte == null) return;
    if (_schritt >= _schritte.Length || _schritte[_schritt] != schritt)
      throw PgFehler.Unlesbar($"'{(char)typ}' an falscher Stelle der Antwort auf Extended Query");
    _schritt++;
  }

  /// <summary>
  /// Without an expected order this is always true, so in a simple query every RowDescription opens
  /// a result set.
  /// </summary>
  private bool NaechsterIst(byte schritt) => _schritte == null || _schritt < _schritte.Length && _schritte[_schritt] == schritt;

  /// <summary>Sendet, bei vorgemerktem Zurücksetzen mit <c>DISCARD ALL</c> davor.</summary>
  public async ValueTask SendeAsync(ReadOnlyMemory<byte> bytes, CancellationToken abbruch)
  {
    // Without an abort flow the send is bounded by a Wartefrist of Sekunden; with one, the flow is
    // told before and after, and the send uses its line token.
    var lauf = Abbruch;
    if (lauf == null)
    {
      using var frist = new Wartefrist(Sekunden, _zeit, abbruch);
      await _leitung.SendeAsync(MitZuruecksetzung(bytes, out var anschluss), frist.Token).ConfigureAwait(false);
      // Runs only after a successful send, so when the send throws, the reset mark of the
      // connection stays set.
      Zurueckgesetzt(anschluss);
    }
    else
    {
      lauf.VorSenden(abbruch);
      await SendeImLaufAsync(lauf, MitZuruecksetzung(bytes, out var anschluss), abbruch).ConfigureAwait(false);
      Zurueckgesetzt(anschluss);
      lauf.Gesendet();
    }
  }

  private ReadOnlyMemory<byte> MitZuruecksetzung(ReadOnlyMemory<byte> bytes, out PgAnschluss? anschluss)
  {
    // The mark is only read here, and the combined bytes are copied into a new array so both
    // messages go out in one send.
    anschluss = Zuruecksetzen is { ZuruecksetzenVorgemerkt: true } z ? z : null;
    if (anschluss == null) return bytes;
    var bisher = new byte[Zuruecksetzung.Length + bytes.Length];
    Zuruecksetzung.CopyTo(bisher, 0);
    bytes.Span.CopyTo(bisher.AsSpan(Zuruecksetzung.Length));
    return bisher;
  }

  private void Zurueckgesetzt(PgAnschluss? anschluss)
  {
    if (anschluss == null) return;
    // Clears the mark and switches the reader into Vorab mode, so CommandComplete and
    // ReadyForQuery of DISCARD ALL are consumed before the request's own reply.
    anschluss.ZuruecksetzenVorgemerkt = false;
    _vorab = true;
    _vorabFertig = false;
  }

  private static byte[] BaueZuruecksetzung()
  {
    using var schreiber = new PgSchreiber();
    schreiber.Beginne((byte)'Q').Text("DISCARD ALL").Ende();
    return schreiber.Inhalt.ToArray();
  }

  private async ValueTask SendeImLaufAsync(PgAbbruch lauf, ReadOnlyMemory<byte> bytes, CancellationToken abbruch)
  {
    using var frist = new Wartefrist(Sekunden, _zeit, abbruch);
    // Ties the deadline and the caller's token to the flow; the send then waits on the flow's
    // Leitungstoken.
    using var anmeldung = lauf.Beobachte(frist.Token, abbruch);
    await _leitung.SendeAsync(bytes, lauf.Leitungstoken).ConfigureAwait(false);
  }

  /// <summary>
  /// Die nächste Meldung der Antwort.
  /// </summary>
  public ValueTask<PgEreignis> NaechstesAsync(CancellationToken abbruch)
  {
    if (Versuche(out var ereignis)) return new ValueTask<PgEreignis>(ereignis);
    return WarteAsync(0, abbruch);
  }

  /// <summary>
  /// Die nächste Meldung, wenn sie schon im Leitungspuffer steht.
  /// </summary>
  public bool Versuche(out PgEreignis ereignis)
  {
    // Takes only messages already in the buffer and stops before reading when a copy send is
    // pending, since that needs WarteAsync; on false the event is only a placeholder.
    for (var neben = 0; neben <= NebenDeckel && !_kopierFehlerSenden && !_kopierDatenSenden; neben++)
    {
      if (!_leitung.VersucheNachricht(out var typ)) break;
      if (Verarbeite(typ) is { } e) { ereignis = e; return true; }
    }
    ereignis = PgEreignis.Menge;
    return false;
  }

  private async ValueTask<PgEreignis> WarteAsync(int neben, CancellationToken abbruch)
  {
    while (true)
    {
      // Der Deckel begrenzt die Nachrichten ohne Ergebnis, die Frist das Warten auf jede einzelne.
      if (neben > NebenDeckel) throw PgFehler.Unlesbar($"mehr als {NebenDeckel} Nachrichten ohne Ergebnis");
      // Pending copy messages go out before the next read, because the server waits for them
      // before it answers further.
      if (_kopierFehlerSenden) await SendeKopierFehlerAsync(abbruch).ConfigureAwait(false);
      if (_kopierDatenSenden) await SendeKopierDatenAsync(abbruch).ConfigureAwait(false);
      byte typ;
      if (!_leitung.VersucheNachricht(out typ))
      {
        using var frist = new Wartefrist(Sekunden, _zeit, abbruch);
        if (Abbruch is { } lauf)
        {
          using var anmeldung = lauf.Beobachte(frist.Token, abbruch);
          typ = await _leitung.LiesNachrichtAsync(lauf.Leitungstoken).ConfigureAwait(false);
        }
        else
        {
          typ = await _leitung.LiesNachrichtAsync(frist.Token).ConfigureAwait(false);
        }
      }
      // Messages that give no event, such as notices or ParseComplete, only raise the counter.
      if (Verarbeite(typ) is { } ereignis) return ereignis;
      neben++;
    }
  }

  private PgEreignis? Verarbeite(byte typ)
  {
    // While the DISCARD ALL reply is due, every message is checked against it alone.
    if (_vorab) return Vorab(typ);
    switch ((char)typ)
    {
      case 'D':
        if (!_inMenge) throw PgFehler.Unlesbar("DataRow ohne RowDescription");
        Vermiss(_leitung.Inhalt);
        return PgEreignis.Zeile;
      case 'T':
      {
        var anweisung = Anweisung;
        Schreite(Schritt.Beschreibung, typ);
        Spalten = Beschreibung(_leitung.Inhalt);
        // Rows are only expected when the next step is Execute; a RowDescription for a Describe
        // without Execute opens no set.
        _inMenge = NaechsterIst(Schritt.Execute);
        if (_inMenge && _schritte != null) Beschrieben?.Invoke(anweisung, Spalten);
        if (_start.Length < Spalten.Length)
        {
          _start = new int[Spalten.Length];
          _laenge = new int[Spalten.Length];
        }
        return PgEreignis.Menge;
      }
      case 'C':
      case 'I':
      {
        var anweisung = Anweisung;
        Schreite(Schritt.Execute, typ);
        _inMenge = false;
        long anzahl = -1;
        // EmptyQueryResponse has no body and no row count, so the result is minus one.
        if (typ == (byte)'C') anzahl = Kennzeichen(_leitung.Inhalt);
        else Leer(typ);
        if (_schritte != null) Fertig?.Invoke(anweisung, anzahl);
        return PgEreignis.Fertig;
      }
      case 'n':
        Schreite(Schritt.Beschreibung, typ);
        Leer(typ);
        return PgEreignis.OhneMenge;
      case 'Z':
        if (_schritte != null)
        {
          Schreite(Schritt.Sync, typ);
          // Sync must be the last expected step; an earlier ReadyForQuery means the order was
          // broken.
          if (_schritt != _schritte.Length) throw PgFehler.Unlesbar("ReadyForQuery vor dem Ende der Antwort auf Extended Query");
          _schritte = null;
        }
        _inMenge = false;
        _kopieAus = false;
        _sitzung.LiesBereit(_leitung.Inhalt);
        // The abort flow can turn the ready state, given the stored error, into an exception to
        // throw.
        if (Abbruch?.Bereit(Fehler) is { } bereitFehler) throw bereitFehler;
        return PgEreignis.Bereit;
      case 'E':
        _inMenge = false;
        // Only the first error records its statement and step; later errors keep them.
        if (Fehler == null && _schritte != null)
        {
          FehlerAnweisung = Anweisung;
          FehlerSchritt = _schritt < _schritte.Length ? _schritte[_schritt] : (byte)0;
        }
        Fehler ??= new PgException(PgFelder.Lies(_leitung.Inhalt, typ, _mitDetail));
        // After an error the server skips to Sync, so the cursor jumps to the last step and the
        // coming ReadyForQuery matches; the error stays in Fehler and reading goes on.
        if (_schritte != null) _schritt = _schritte.Length - 1;
        return null;
      case 'N':
        _melde(new PgNotice(PgFelder.Lies(_leitung.Inhalt, typ, _mitDetail)));
        return null;
      case 'S':
        _sitzung.LiesParameter(_leitung.Inhalt);
        return null;
      case 'A':
      {
        // NotificationResponse is checked for process number, channel and payload and then
        // dropped.
        var leser = new PgLeser(_leitung.Inhalt, typ);
        leser.Int32();
        leser.Text(NamenDeckel);
        leser.Text(NamenDeckel);
        leser.PruefeEnde();
        return null;
      }
      case '1':
        Schreite(Schritt.Parse, typ);
        Leer(typ);
        return null;
      case '2':
        Schreite(Schritt.Bind, typ);
        Leer(typ);
        return null;
      case '3':
        Schreite(Schritt.Schliessen, typ);
        Leer(typ);
        return null;
      case 't':
        Schreite(Schritt.Parametertypen, typ);
        Parametertypen = Parameterbeschreibung(_leitung.Inhalt);
        return null;
      case 'G':
        if (_schritte != null)
        {
          // In Extended Query, a refusal with CopyFail plus Sync is sent only when Execute is the
          // second to last step; with P, B, R, X, Y the cursor is 3 and 3 + 2 equals 5.
          if (_schritt < _schritte.Length && _schritte[_schritt] == Schritt.Execute && _schritt + 2 == _schritte.Length)
          {
            _kopierFehlerSenden = true;
            _kopierSync = true;
          }
          return null;
        }
        // In a simple query, data is streamed when a source is set, otherwise COPY FROM STDIN is
        // refused.
        if (KopierStrom != null) _kopierDatenSenden = true;
        else _kopierFehlerSenden = true;
        return null;
      case 'H':
        _kopieAus = true;
        return null;
      case 'd':
        // Copy data and CopyDone outside a COPY OUT fall through to the error at the end.
        if (_kopieAus) return null;
        break;
      case 'c':
        if (_kopieAus)
        {
          _kopieAus = false;
          return null;
        }
        break;
    }
    throw PgFehler.Unlesbar($"unerwartete Nachricht '{(char)typ}' in der Antwort auf eine Anfrage");
  }

  private PgEreignis? Vorab(byte typ)
  {
    switch ((char)typ)
    {
      // The first CommandComplete must carry the tag DISCARD ALL; a different tag is cut to 64
      // characters for the message.
      case 'C' when !_vorabFertig:
      {
        var leser = new PgLeser(_leitung.Inhalt, typ);
        var befehl = leser.Text(NamenDeckel);
        leser.PruefeEnde();
        if (befehl != "DISCARD ALL")
          throw PgFehler.Unlesbar("CommandComplete '" + (befehl.Length > 64 ? befehl.Substring(0, 64) : befehl) + "' auf DISCARD ALL");
        _vorabFertig = true;
        return null;
      }
      case 'Z' when _vorabFertig:
        _sitzung.LiesBereit(_leitung.Inhalt);
        // After the reset the session must be idle, transaction state I.
        if (_sitzung.Transaktionszustand != 'I')
          throw PgFehler.Unlesbar($"ReadyForQuery mit dem Zustand {_sitzung.Transaktionszustand} nach DISCARD ALL");
        _vorab = false;
        return null;
      case 'E':
      {
        var fehler = new PgException(PgFelder.Lies(_leitung.Inhalt, typ, _mitDetail));
        var gescheitert = new PgException("Das Zurücksetzen der Verbindung aus dem Pool (DISCARD ALL) ist gescheitert: " + fehler.Message + " Der Befehl ging in derselben Sendung hinaus und wurde möglicherweise trotzdem ausgeführt; die Verbindung ist geschlossen.", fehler);
        // SQLSTATE 57014 means the query was canceled; with a reason set on the flow, it builds
        // the exception that is thrown.
        if (fehler.SqlState == "57014" && Abbruch is { } lauf && lauf.Grund != default)
          throw lauf.Verloren(fehler, gescheitert);
        throw gescheitert;
      }
      case 'N':
        _melde(new PgNotice(PgFelder.Lies(_leitung.Inhalt, typ, _mitDetail)));
        return null;
      case 'S':
        _sitzung.LiesParameter(_leitung.Inhalt);
        return null;
    }
    throw PgFehler.Unlesbar($"unerwartete Nachricht '{(char)typ}' in der Antwort auf DISCARD ALL");
  }

  private async ValueTask SendeKopierFehlerAsync(CancellationToken abbruch)
  {
    // Cleared before sending, so the refusal goes out at most once even if the send fails.
    _kopierFehlerSenden = false;
    using var schreiber = new PgSchreiber();
    schreiber.Beginne((byte)'f').Text("COPY FROM STDIN unterstützt der Treiber Wellavik.Data.PostgreSql nicht.").Ende();
    if (_kopierSync)
    {
      _kopierSync = false;
      // In Extended Query, the Sync goes into the same send, and the server then answers with
      // ReadyForQuery.
      schreiber.Beginne((byte)'S').Ende();
    }
    if (Abbruch is { } lauf)
    {
      await SendeImLaufAsync(lauf, schreiber.Inhalt, abbruch).ConfigureAwait(false);
      return;
    }
    using var frist = new Wartefrist(Sekunden, _zeit, abbruch);
    await _leitung.SendeAsync(schreiber.Inhalt, frist.Token).ConfigureAwait(false);
  }

  private async ValueTask SendeKopierDatenAsync(CancellationToken abbruch)
  {
    _kopierDatenSenden = false;
    // The source is taken and cleared, so each stream is sent for one COPY only.
    var strom = KopierStrom!;
    KopierStrom = null;
    var puffer = ArrayPool<byte>.Shared.Rent(Kopierstueck);
    try
    {
      while (true)
      {
        int gelesen;
        try
        {
          gelesen = await strom.ReadAsync(puffer.AsMemory(0, Kopierstueck), abbruch).ConfigureAwait(false);
        }
        catch (Exception fehler) when (fehler is IOException or ObjectDisposedException)
        {
          await SendeKopierAbbruchAsync("Die Quelldaten liessen sich nicht lesen: " + fehler.Message, abbruch).ConfigureAwait(false);
          return;
        }
        // Zero bytes read is the end of the source, and CopyDone then closes the COPY.
        if (gelesen == 0) break;
        using var stueck = new PgSchreiber();
        stueck.Beginne((byte)'d').Bytes(puffer.AsSpan(0, gelesen)).Ende();
        await SendeWeiterAsync(stueck.Inhalt, abbruch).ConfigureAwait(false);
      }
      using var fertig = new PgSchreiber();
      fertig.Beginne((byte)'c').Ende();
      await SendeWeiterAsync(fertig.Inhalt, abbruch).ConfigureAwait(false);
    }
    finally
    {
      // The rented buffer is cleared on return so copied data does not stay in the shared pool.
      ArrayPool<byte>.Shared.Return(puffer, true);
    }
  }

  private async ValueTask SendeKopierAbbruchAsync(string grund, CancellationToken abbruch)
  {
    using var schreiber = new PgSchreiber();
    schreiber.Beginne((byte)'f').Text(grund).Ende();
    await SendeWeiterAsync(schreiber.Inhalt, abbruch).ConfigureAwait(false);
  }

  private async ValueTask SendeWeiterAsync(ReadOnlyMemory<byte> bytes, CancellationToken abbruch)
  {
    if (Abbruch is { } lauf)
    {
      await SendeImLaufAsync(lauf, bytes, abbruch).ConfigureAwait(false);
      return;
    }
    using var frist = new Wartefrist(Sekunden, _zeit, abbruch);
    await _leitung.SendeAsync(bytes, frist.Token).ConfigureAwait(false);
  }

  private void Leer(byte typ) => new PgLeser(_leitung.Inhalt, typ).PruefeEnde();

  /// <summary>
  /// Example: two values, a NULL and three bytes, take 2 + 4 + 4 + 3 = 13 bytes; the starts come
  /// out as 6 and 10, and the final position 13 must equal the length.
  /// </summary>
  private void Vermiss(ReadOnlySpan<byte> zeile)
  {
    if (zeile.Length < 2) throw PgFehler.Unlesbar("DataRow ohne Spaltenzahl");
    int anzahl = BinaryPrimitives.ReadInt16BigEndian(zeile);
    if (anzahl != Spalten.Length)
      throw PgFehler.Unlesbar($"DataRow mit {anzahl} Werten, RowDescription nennt {Spalten.Length} Spalten");
    var stelle = 2;
    for (var i = 0; i < anzahl; i++)
    {
      if (zeile.Length - stelle < 4) throw PgFehler.Unlesbar("DataRow zu kurz");
      var laenge = BinaryPrimitives.ReadInt32BigEndian(zeile.Slice(stelle));
      stelle += 4;
      _start[i] = stelle;
      _laenge[i] = laenge;
      if (laenge == -1) continue;
      if (laenge < 0 || laenge > zeile.Length - stelle)
        throw PgFehler.Unlesbar($"DataRow mit der Länge {laenge} für den Wert {i + 1}, es bleiben {zeile.Length - stelle} Byte");
      stelle += laenge;
    }
    if (stelle != zeile.Length) throw PgFehler.Unlesbar($"{zeile.Length - stelle} überzählige Bytes in DataRow");
  }

  private static PgSpalte[] Beschreibung(ReadOnlySpan<byte> inhalt)
  {
    var leser = new PgLeser(inhalt, (byte)'T');
    int anzahl = leser.Int16();
    // Each column needs at least 19 bytes: the name terminator plus 4, 2, 4, 2, 4 and 2 bytes of
    // fields, so an impossible count fails before allocation.
    if (anzahl < 0 || anzahl > SpaltenDeckel || anzahl * 19 > leser.Rest)
      throw PgFehler.Unlesbar($"RowDescription mit {anzahl} Spalten in {inhalt.Length} Byte");
    var spalten = new PgSpalte[anzahl];
    for (var i = 0; i < anzahl; i++)
    {
      var name = leser.Text(NamenDeckel);
      var tabelle = (uint)leser.Int32();
      var spalte = leser.Int16();
      var typ = (uint)leser.Int32();
      var groesse = leser.Int16();
      var modifikator = leser.Int32();
      var format = leser.Int16();
      // Format code 0 is text and 1 is binary; PgSpalte gets true for binary.
      if (format is not (0 or 1)) throw PgFehler.Unlesbar($"RowDescription mit dem Formatcode {format}");
      spalten[i] = new PgSpalte(name, tabelle, spalte, typ, groesse, modifikator, format == 1);
    }
    leser.PruefeEnde();
    return spalten;
  }

  private long Kennzeichen(ReadOnlySpan<byte> inhalt)
  {
    var leser = new PgLeser(inhalt, (byte)'C');
    var kennzeichen = leser.Text(NamenDeckel);
    leser.PruefeEnde();
    // Example: the tag INSERT 0 5 gives the command INSERT and the number after the last space, 5;
    // _betroffen goes from minus one to 5, while SELECT 3 returns minus one because SELECT is not
    // counted.
    var leer = kennzeichen.IndexOf(' ', StringComparison.Ordinal);
    var befehl = leer < 0 ? kennzeichen.AsSpan() : kennzeichen.AsSpan(0, leer);
    // Commands that can change session state or tables make the pooled connection forget its
    // cached formats.
    if (AendertSpalten(befehl)) Zuruecksetzen?.Formate.Vergiss();
    if (leer < 0) return -1;
    if (!(befehl is "INSERT" or "UPDATE" or "DELETE" or "MERGE" or "COPY" or "MOVE")) return -1;
    var zahl = kennzeichen.LastIndexOf(' ');
    if (!ulong.TryParse(kennzeichen.AsSpan(zahl + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var roh)) return -1;
    // Counts above long.MaxValue are capped, and the running total is capped the same way.
    var anzahl = (long)Math.Min(roh, (ulong)long.MaxValue);
    _betroffen = (long)Math.Min((ulong)(Math.Max(_betroffen, 0) + anzahl), (ulong)long.MaxValue);
    return anzahl;
  }

  internal static bool AendertSpalten(ReadOnlySpan<char> befehl) =>
    befehl is "ALTER" or "RESET" or "CREATE" or "DROP" or "SET" or "DISCARD" or "DEALLOCATE" or "ROLLBACK";

  private static uint[] Parameterbeschreibung(ReadOnlySpan<byte> inhalt)
  {
    var leser = new PgLeser(inhalt, (byte)'t');
    // The count is read as unsigned 16 bits, so up to 65535, and the rest must be exactly four
    // bytes per parameter.
    int anzahl = (ushort)leser.Int16();
    if (anzahl * 4 != leser.Rest)
      throw PgFehler.Unlesbar($"ParameterDescription mit {anzahl} Parametern in {inhalt.Length} Byte");
    var typen = new uint[anzahl];
    for (var i = 0; i < anzahl; i++) typen[i] = (uint)leser.Int32();
    leser.PruefeEnde();
    return typen;
  }

  /// <summary>Die Schritte einer Antwort auf Extended Query.</summary>
  public static class Schritt
  {
    public const byte Schliessen = (byte)'K';
    public const byte Parse = (byte)'P';
    public const byte Parametertypen = (byte)'t';
    public const byte Beschreibung = (byte)'R';
    public const byte Bind = (byte)'B';
    public const byte Execute = (byte)'X';
    public const byte Sync = (byte)'Y';
  }
}
