using System.Buffers.Binary;
using System.Globalization;

namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>Liest die Antwort auf eine Extended-Query-Anfrage.</summary>
internal sealed class PgAntwort(PgLeitung leitung, PgSitzung sitzung, Action<PgNotice> melde, bool mitDetail, int sekunden, TimeProvider zeit) {

    /// <summary>Nachrichten ohne Ergebnis, nach denen die Antwort als unlesbar gilt.</summary>
    public const int NebenDeckel = 100_000;

    /// <summary>Höchstzahl der Spalten einer RowDescription.</summary>
    public const int SpaltenDeckel = 1_664;

    /// <summary>Längste Zeichenfolge, die aus einer Nachricht gelesen wird.</summary>
    private const int NamenDeckel = 65_536;

    private readonly PgLeitung _leitung = leitung;
    private readonly PgSitzung _sitzung = sitzung;
    private readonly TimeProvider _zeit = zeit;
    private bool _inMenge;
    private bool _kopieAus;
    private bool _kopierFehlerSenden;
    private bool _kopierSync;
    private byte[]? _schritte;
    private int _schritt;
    private bool _vorab;
    private bool _vorabFertig;

    /// <summary>Die Schritte der nächsten Antwort und je Schritt die Anweisung, zu der er gehört.</summary>
    public void Erwarte(byte[] schritte, int[] anweisung) {
        _schritte = schritte;
        _schrittAnweisung = anweisung;
        _schritt = 0;
        // -1 and 0 mark that no error has been assigned to a step for this reply.
        FehlerAnweisung = -1;
        FehlerSchritt = 0;
    }

    /// <summary>Ob der Fehler das Ergebnis eines heil verlaufenen Abbruchs ist.</summary>
    public bool IstHeilerAbbruch(Exception fehler) =>
        Abbruch is { Heil: true, Ergebnis: { } e } && ReferenceEquals(e, fehler);

    /// <summary>Der Anschluss, dessen vorgemerktes Zurücksetzen der nächsten Sendung vorangestellt wird.</summary>
    public PgAnschluss? Zuruecksetzen { get; set; }

    /// <summary>Das Zurücksetzen voranstellen, wenn es für diese Anfrage bestimmt ist.</summary>
    private ReadOnlyMemory<byte> MitZuruecksetzung(ReadOnlyMemory<byte> bytes, out PgAnschluss? anschluss) {
        var a = Zuruecksetzen;
        anschluss = a is { ZuruecksetzenVorgemerkt: true } ? a : null;
        if (anschluss is null)
            return bytes;
        // DISCARD ALL goes in the same write as the request, so the server answers it first;
        // Zurueckgesetzt then sets _vorab so those replies are consumed by Vorab before the real
        // answer.
        var zusammen = new byte[Zuruecksetzung.Length + bytes.Length];
        Zuruecksetzung.CopyTo(zusammen, 0);
        bytes.Span.CopyTo(zusammen.AsSpan(Zuruecksetzung.Length));
        return zusammen;
    }

    /// <summary>Nachbuchen, daß die Antwort auf DISCARD ALL nun vor der eigentlichen Antwort steht.</summary>
    private void Zurueckgesetzt(PgAnschluss? anschluss) {
        if (anschluss is not null) {
            anschluss.ZuruecksetzenVorgemerkt = false;
            _vorab = true;
            _vorabFertig = false;
        }
    }

    /// <summary>Das Zurücksetzen als Bytes.</summary>
    private static byte[] BaueZuruecksetzung() {
        using var wort = new PgSchreiber();
        wort.Beginne((byte)'Q').Text("DISCARD ALL").Ende();
        return wort.Inhalt.ToArray();
    }

    private static readonly byte[] Zuruecksetzung = BaueZuruecksetzung();

    /// <summary>Sendet die Bytes; läuft ein Abbruch mit, wird die Leitung dabei beobachtet.</summary>
    public async ValueTask SendeAsync(ReadOnlyMemory<byte> bytes, CancellationToken abbruch) {
        if (Abbruch is not { } lauf) {
            using var frist = new Gemeinsam.Wartefrist(Sekunden, _zeit, abbruch);
            await _leitung.SendeAsync(MitZuruecksetzung(bytes, out var za), frist.Token).ConfigureAwait(false);
            // The reset flag is cleared only after the send completed; if sending throws, the
            // connection still counts as needing a reset.
            Zurueckgesetzt(za);
            return;
        }
        lauf.VorSenden(abbruch);
        await SendeImLaufAsync(lauf, MitZuruecksetzung(bytes, out var anschluss), abbruch).ConfigureAwait(false);
        Zurueckgesetzt(anschluss);
        lauf.Gesendet();
    }

    private async ValueTask SendeImLaufAsync(PgAbbruch lauf, ReadOnlyMemory<byte> bytes, CancellationToken abbruch) {
        using var frist = new Gemeinsam.Wartefrist(Sekunden, _zeit, abbruch);
        using var anmeldung = lauf.Beobachte(frist.Token, abbruch);
        await _leitung.SendeAsync(bytes, lauf.Leitungstoken).ConfigureAwait(false);
    }

    public PgException? Fehler { get; private set; }
    public long Betroffen => _betroffen;

    /// <summary>Die Anweisung, zu der der laufende Schritt gehört; -1 außerhalb einer erwarteten Folge.</summary>
    public int Anweisung => _schritte is not null && _schritt < _schrittAnweisung.Length ? _schrittAnweisung[_schritt] : -1;

    /// <summary>Die Anweisung, der <see cref="Fehler"/> zugeordnet war; -1, wenn keine.</summary>
    public int FehlerAnweisung { get; private set; } = -1;

    /// <summary>Das Kennzeichen (Schritt.*) des Schritts, dem <see cref="Fehler"/> zugeordnet war; nur sinnvoll, wenn Fehler nicht null.</summary>
    public byte FehlerSchritt { get; private set; }

    /// <summary>Melden, daß die Anweisung mit dieser Folge eine Ergebnismenge mit diesen Spalten liefert.</summary>
    public System.Action<int, PgSpalte[]>? Beschrieben { get; set; }

    /// <summary>Melden, daß die Anweisung mit dieser Folge fertig ist, mit der Zahl der betroffenen Zeilen.</summary>
    public System.Action<int, long>? Fertig { get; set; }

    /// <summary>Die Parametertypen aus der letzten ParameterDescription.</summary>
    public uint[] Parametertypen { get; private set; } = [];

    /// <summary>Die Spalten der Anfrage nach ihrer letzten <c>RowDescription</c>, oder nichts, wo sie keine liefert.</summary>
    public PgSpalte[] Spalten { get; private set; } = [];

    /// <summary>Wartezeit in Sekunden je Warten auf die Leitung; 0 oder weniger ohne Zeitlimit.</summary>
    public int Sekunden { get; set; } = sekunden;

    /// <summary>Der laufende Abbruch, unter dem gesendet und gelesen wird; null ohne.</summary>
    public PgAbbruch? Abbruch { get; set; }

    /// <summary>Das nächste Ereignis der Antwort, wenn nötig nach Warten auf die Leitung.</summary>
    public ValueTask<PgEreignis> NaechstesAsync(CancellationToken abbruch) =>
        Versuche(out var ereignis) ? new(ereignis) : WarteAsync(0, abbruch);

    /// <summary>Die schon empfangene nächste Nachricht, ohne auf die Leitung zu warten; weiter mit <see cref="NaechstesAsync"/>, wenn keine da ist.</summary>
    public bool Versuche(out PgEreignis ereignis) {
        var neben = 0;
        // Stops after NebenDeckel + 1 messages without a result, or when CopyFail must be sent, so
        // the async path can enforce the limit and send.
        for (; neben <= NebenDeckel && _kopierFehlerSenden is false; neben++) {
            if (!_leitung.VersucheNachricht(out var typ))
                break;
            if (Verarbeite(typ) is { } e) {
                ereignis = e;
                return true;
            }
        }
        ereignis = default;
        return false;
    }

    public bool IstNull(int i) => _laenge[i] < 0;
    public ReadOnlySpan<byte> Wert(int i) => _laenge[i] >= 0 ? _leitung.Inhalt.Slice(_start[i], _laenge[i]) : [];

    private int[] _start = [];
    private int[] _laenge = [];
    private long _betroffen = -1;

    /// <summary>
    /// neben counts messages that produced no event; past NebenDeckel the reply is treated as
    /// unreadable rather than read forever.
    /// </summary>
    private async ValueTask<PgEreignis> WarteAsync(int neben, CancellationToken abbruch) {
        while (true) {
            if (neben > NebenDeckel)
                throw PgFehler.Unlesbar($"mehr als {NebenDeckel} Nachrichten ohne Ergebnis");
            if (_kopierFehlerSenden)
                await SendeKopierFehlerAsync(abbruch).ConfigureAwait(false);
            byte typ;
            // A message already buffered is used without waiting or arming a deadline.
            if (_leitung.VersucheNachricht(out typ)) { }
            else if (Abbruch is { } lauf) {
                using var frist = new Gemeinsam.Wartefrist(Sekunden, _zeit, abbruch);
                using var anmeldung = lauf.Beobachte(frist.Token, abbruch);
                typ = await _leitung.LiesNachrichtAsync(lauf.Leitungstoken).ConfigureAwait(false);
            }
            else {
                using var frist = new Gemeinsam.Wartefrist(Sekunden, _zeit, abbruch);
                typ = await _leitung.LiesNachrichtAsync(frist.Token).ConfigureAwait(false);
            }
            if (Verarbeite(typ) is { } ergebnis)
                return ergebnis;
            neben++;
        }
    }

    private PgEreignis? Verarbeite(byte typ) {
        // While the reset reply is pending, every message goes to Vorab; the expected steps of the
        // request are not advanced until ReadyForQuery with idle state ends it.
        if (_vorab)
            return Vorab(typ);
        switch ((char)typ) {
        case 'D':
            if (_inMenge) {
                Vermiss(_leitung.Inhalt);
                return PgEreignis.Zeile;
            }
            throw PgFehler.Unlesbar("DataRow ohne RowDescription");

        case 'T':
            // The statement index is read before Schreite advances the cursor, so the callback
            // gets the statement this message belongs to; the same holds for fuerC.
            var fuerT = Anweisung;
            Schreite(Schritt.Beschreibung, typ);
            Spalten = Beschreibung(_leitung.Inhalt);
            // Rows are only accepted when Execute follows the description; a RowDescription
            // answering Describe before Bind leaves _inMenge false so a DataRow is rejected.
            _inMenge = NaechsterIst(Schritt.Execute);
            if (_inMenge && _schritte is not null)
                Beschrieben?.Invoke(fuerT, Spalten);
            // The offset arrays only grow, so a later narrower result reuses them; entries beyond
            // the current column count are stale and never read.
            if (_start.Length < Spalten.Length) {
                _start = new int[Spalten.Length];
                _laenge = new int[Spalten.Length];
            }
            return PgEreignis.Menge;

        case 'C' or 'I':
            var fuerC = Anweisung;
            Schreite(Schritt.Execute, typ);
            _inMenge = false;
            long betroffen = -1;
            if (typ == (byte)'C')
                betroffen = Kennzeichen(_leitung.Inhalt);
            else
                Leer(typ);
            if (_schritte is not null)
                Fertig?.Invoke(fuerC, betroffen);
            return PgEreignis.Fertig;

        case 'n':
            Schreite(Schritt.Beschreibung, typ);
            Leer(typ);
            return PgEreignis.OhneMenge;

        case 'Z':
            // ReadyForQuery must be the final expected step; arriving earlier means the reply
            // ended too soon.
            if (_schritte is not null) {
                Schreite(Schritt.Sync, typ);
                if (_schritt != _schritte.Length)
                    throw PgFehler.Unlesbar("ReadyForQuery vor dem Ende der Antwort auf Extended Query");
                _schritte = null;
            }
            _inMenge = false;
            _kopieAus = false;
            _sitzung.LiesBereit(_leitung.Inhalt);
            // A running abort may turn the finished reply into its own error once the server is
            // ready again.
            if (Abbruch?.Bereit(Fehler) is { } abbruchFehler)
                throw abbruchFehler;
            return PgEreignis.Bereit;

        case 'E':
            _inMenge = false;
            // Nur der erste Fehler einer Antwort wird seinem Schritt zugeordnet; danach folgt nur noch ReadyForQuery.
            if (Fehler is null && _schritte is not null) {
                FehlerAnweisung = Anweisung;
                FehlerSchritt = _schritt < _schritte.Length ? _schritte[_schritt] : (byte)0;
            }
            Fehler ??= new PgException(PgFelder.Lies(_leitung.Inhalt, typ, mitDetail));
            // After an error the server skips to Sync, so the cursor jumps to the last expected
            // step; the following ReadyForQuery then passes Schreite and the length check.
            if (_schritte is not null)
                _schritt = _schritte.Length - 1;
            return null;

        case 'N':
            melde(new PgNotice(PgFelder.Lies(_leitung.Inhalt, typ, mitDetail)));
            return null;

        case 'S':
            _sitzung.LiesParameter(_leitung.Inhalt);
            return null;

        case 'A':
            var leser = new PgLeser(_leitung.Inhalt, typ);
            leser.Int32();
            leser.Text(NamenDeckel);
            leser.Text(NamenDeckel);
            leser.PruefeEnde();
            return null;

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
            // COPY FROM STDIN wird abgewiesen; in einer erwarteten Folge nur, wenn nach Execute allein Sync bleibt.
            if (_schritte is not null) {
                // CopyInResponse is only answered with CopyFail plus Sync when Execute is next and
                // only Sync remains after it; with Execute at index k, k + 2 must equal the step
                // count.
                if (NaechsterIst(Schritt.Execute) && _schritt + 2 == _schritte.Length) {
                    // The flag is acted on before the next read: Versuche stops scanning and
                    // WarteAsync sends CopyFail first, because the server waits for copy data and
                    // sends nothing more until then.
                    _kopierFehlerSenden = true;
                    _kopierSync = true;
                }
                return null;
            }
            _kopierFehlerSenden = true;
            return null;

        case 'H':
            _kopieAus = true;
            return null;

        case 'd' when _kopieAus:
            return null;

        case 'c' when _kopieAus:
            _kopieAus = false;
            return null;
        }
        throw PgFehler.Unlesbar($"unerwartete Nachricht '{(char)typ}' in der Antwort auf eine Anfrage");
    }

    /// <summary>Das Zurücksetzen der Verbindung aus dem Pool (<c>DISCARD ALL</c>), das für diese Anfrage bestimmt war.</summary>
    /// <remarks>
    /// Ist es gescheitert, so stecken Planvariable, Geldvariable und was der bestellende Code am Anschluss
    /// geändert hat noch in der Sitzung, und der Bestand, aus dem die Verbindung kam, darf sie nicht aufnehmen.
    /// Gewonnen wird aus der Antwort nichts.
    /// </remarks>
    private PgEreignis? Vorab(byte typ) {
        switch ((char)typ) {
        case 'C' when !_vorabFertig:
            var z = new PgLeser(_leitung.Inhalt, typ);
            var zeile = z.Text(NamenDeckel);
            z.PruefeEnde();
            if (zeile != "DISCARD ALL")
                throw PgFehler.Unlesbar($"CommandComplete '{(zeile.Length > 64 ? zeile[..64] : zeile)}' auf DISCARD ALL");
            _vorabFertig = true;
            return null;

        case 'Z' when _vorabFertig:
            _sitzung.LiesBereit(_leitung.Inhalt);
            // A pooled connection must come back idle; any other transaction state after DISCARD
            // ALL makes the reply unreadable.
            if (_sitzung.Transaktionszustand != 'I')
                throw PgFehler.Unlesbar($"ReadyForQuery mit dem Zustand {_sitzung.Transaktionszustand} nach DISCARD ALL");
            _vorab = false;
            return null;

        case 'E':
            var fehler = new PgException(PgFelder.Lies(_leitung.Inhalt, typ, mitDetail));
            var gescheitert = new PgException("Das Zurücksetzen der Verbindung aus dem Pool (DISCARD ALL) ist gescheitert: " + fehler.Message + " Der Befehl ging in derselben Sendung hinaus und wurde möglicherweise trotzdem ausgeführt; die Verbindung ist geschlossen.", fehler);
            // Eine vom laufenden Abbruch verworfene Anfrage (57014) meldet der Abbruch selbst.
            if (fehler.SqlState == "57014" && Abbruch is { } lauf && lauf.Grund != default)
                throw lauf.Verloren(fehler, gescheitert);
            throw gescheitert;

        case 'N':
            melde(new PgNotice(PgFelder.Lies(_leitung.Inhalt, typ, mitDetail)));
            return null;

        case 'S':
            _sitzung.LiesParameter(_leitung.Inhalt);
            return null;
        }
        throw PgFehler.Unlesbar($"unerwartete Nachricht '{(char)typ}' in der Antwort auf DISCARD ALL");
    }

    /// <summary>Ein COPY ... FROM STDIN mit CopyFail abweisen, in einer erwarteten Folge samt Sync.</summary>
    private async ValueTask SendeKopierFehlerAsync(CancellationToken abbruch) {
        _kopierFehlerSenden = false;
        using var wort = new PgSchreiber();
        wort.Beginne((byte)'f').Text("COPY FROM STDIN unterstützt der Treiber Wellavik.Data.PostgreSql nicht.").Ende();
        if (_kopierSync) {
            _kopierSync = false;
            wort.Beginne((byte)'S').Ende();
        }
        if (Abbruch is { } lauf) {
            await SendeImLaufAsync(lauf, wort.Inhalt, abbruch).ConfigureAwait(false);
            return;
        }
        using var frist = new Gemeinsam.Wartefrist(Sekunden, _zeit, abbruch);
        await _leitung.SendeAsync(wort.Inhalt, frist.Token).ConfigureAwait(false);
    }

    private void Leer(byte typ) => new PgLeser(_leitung.Inhalt, typ).PruefeEnde();

    private void Vermiss(ReadOnlySpan<byte> b) {
        if (b.Length < 2)
            throw PgFehler.Unlesbar("DataRow ohne Spaltenzahl");
        int spalten = BinaryPrimitives.ReadInt16BigEndian(b);
        if (spalten != Spalten.Length)
            throw PgFehler.Unlesbar($"DataRow mit {spalten} Werten, RowDescription nennt {Spalten.Length} Spalten");
        var ende = 2;
        for (int i = 0; i < spalten; i++) {
            if (b.Length - ende < 4)
                throw PgFehler.Unlesbar("DataRow zu kurz");
            int laenge = BinaryPrimitives.ReadInt32BigEndian(b[ende..]);
            ende += 4;
            // Offsets point into the current message buffer, so Wert is only valid until the next
            // message is read.
            _start[i] = ende;
            _laenge[i] = laenge;
            // Length -1 marks NULL and stores no bytes; any other negative length or one past the
            // remaining bytes is rejected.
            if (laenge != -1) {
                if (laenge < 0 || laenge > b.Length - ende)
                    throw PgFehler.Unlesbar($"DataRow mit der Länge {laenge} für den Wert {i + 1}, es bleiben {b.Length - ende} Byte");
                ende += laenge;
            }
        }
        // Every byte must be claimed by the values; trailing bytes mean the row does not match its
        // description.
        if (ende != b.Length)
            throw PgFehler.Unlesbar($"{b.Length - ende} überzählige Bytes in DataRow");
    }

    /// <summary>Eine RowDescription lesen.</summary>
    private static PgSpalte[] Beschreibung(ReadOnlySpan<byte> b) {
        var leser = new PgLeser(b, (byte)'T');
        int anzahl = leser.Int16();
        // Each column takes at least 19 bytes (1 name terminator plus 18 fixed bytes), so a count
        // needing more than the rest is refused before allocating; e.g. 10 columns need at least
        // 190 bytes.
        if (anzahl < 0 || anzahl > PgAntwort.SpaltenDeckel || anzahl * 19 > leser.Rest)
            throw PgFehler.Unlesbar($"RowDescription mit {anzahl} Spalten in {b.Length} Byte");
        var spalten = new PgSpalte[anzahl];
        for (int i = 0; i < anzahl; i++) {
            string name = leser.Text(NamenDeckel);
            uint tabelle = (uint)leser.Int32();
            short spalte = leser.Int16();
            uint typ = (uint)leser.Int32();
            short typlaenge = leser.Int16();
            int typmod = leser.Int32();
            short formatcode = leser.Int16();
            if (formatcode is not (0 or 1))
                throw PgFehler.Unlesbar($"RowDescription mit dem Formatcode {formatcode}");
            spalten[i] = new PgSpalte(name, tabelle, spalte, typ, typlaenge, typmod, formatcode == 1);
        }
        leser.PruefeEnde();
        return spalten;
    }

    /// <summary>Ein CommandComplete lesen; die Zahl der betroffenen Zeilen oder -1.</summary>
    private long Kennzeichen(ReadOnlySpan<byte> b) {
        var leser = new PgLeser(b, (byte)'C');
        var befehl = leser.Text(NamenDeckel);
        leser.PruefeEnde();
        int trenner = befehl.IndexOf(' ', StringComparison.Ordinal);
        var wort = trenner < 0 ? befehl.AsSpan() : befehl.AsSpan(0, trenner);
        // Commands that may change types or session settings drop cached column formats of the
        // connection, even without a row count.
        if (AendertSpalten(wort))
            Zuruecksetzen?.Formate.Vergiss();
        // A tag without a space, such as a lone verb, carries no count.
        if (trenner < 0)
            return -1;
        var verb = wort;
        if (!(verb.SequenceEqual("INSERT") || verb.SequenceEqual("UPDATE") || verb.SequenceEqual("DELETE")
            || verb.SequenceEqual("MERGE") || verb.SequenceEqual("COPY") || verb.SequenceEqual("MOVE")))
            return -1;
        // The count is the last word; for INSERT the word before it is an OID and is skipped this
        // way, e.g. "INSERT 0 5" gives 5.
        int letzter = befehl.LastIndexOf(' ');
        if (!ulong.TryParse(befehl.AsSpan(letzter + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var anzahl))
            return -1;
        var betroffen = (long)Math.Min(anzahl, long.MaxValue);
        // The running total starts at -1 meaning "none yet"; Max(…,0) treats that as zero before
        // adding. Each count is clamped to long.MaxValue, so ulong.MaxValue from the server
        // becomes long.MaxValue and the sum saturates instead of wrapping.
        _betroffen = (long)Math.Min((ulong)(Math.Max(_betroffen, 0) + betroffen), long.MaxValue);
        return betroffen;
    }

    /// <summary>Ob der Befehl zwischengespeicherte Spaltenformate ungültig machen kann.</summary>
    internal static bool AendertSpalten(ReadOnlySpan<char> befehl) =>
        befehl.Length switch {
            3 => befehl.SequenceEqual("SET"),
            4 => befehl.SequenceEqual("DROP"),
            5 => befehl.SequenceEqual("ALTER") || befehl.SequenceEqual("RESET"),
            6 => befehl.SequenceEqual("CREATE"),
            7 => befehl.SequenceEqual("DISCARD"),
            8 => befehl.SequenceEqual("ROLLBACK"),
            10 => befehl.SequenceEqual("DEALLOCATE"),
            _ => false,
        };

    private static uint[] Parameterbeschreibung(ReadOnlySpan<byte> b) {
        var leser = new PgLeser(b, (byte)'t');
        // The count is read unsigned, 0 to 65535, and the rest must be exactly 4 bytes per type;
        // e.g. 3 parameters need 12 bytes.
        int anzahl = (ushort)leser.Int16();
        if (anzahl * 4 != leser.Rest)
            throw PgFehler.Unlesbar($"ParameterDescription mit {anzahl} Parametern in {b.Length} Byte");
        var typen = new uint[anzahl];
        for (int i = 0; i < anzahl; i++)
            typen[i] = (uint)leser.Int32();
        leser.PruefeEnde();
        return typen;
    }

    /// <summary>Zum nächsten erwarteten Schritt gehen; die Nachricht muß ihm entsprechen.</summary>
    private void Schreite(byte schritt, byte typ) {
        if (_schritte is null)
            return;
        // The message must match the step at the cursor; outside an expected sequence there is
        // nothing to check.
        if (_schritt >= _schritte.Length || _schritte[_schritt] != schritt)
            throw PgFehler.Unlesbar($"'{(char)typ}' an falscher Stelle der Antwort auf Extended Query");
        _schritt++;
    }

    /// <summary>Ob der nächste erwartete Schritt dieser ist; ohne erwartete Folge immer.</summary>
    private bool NaechsterIst(byte schritt) => _schritte is null || _schritt < _schritte.Length && _schritte[_schritt] == schritt;

    /// <summary>Je erwartetem Schritt die Anweisung, zu der er gehört.</summary>
    private int[] _schrittAnweisung = [];

    /// <summary>Die Kennzeichen der erwarteten Schritte einer Antwort.</summary>
    public static class Schritt {
        public const byte Schliessen = 75;
        public const byte Parse = 80;
        public const byte Parametertypen = 116;
        public const byte Beschreibung = 82;
        public const byte Bind = 66;
        public const byte Execute = 88;
        public const byte Sync = 89;
    }
}
