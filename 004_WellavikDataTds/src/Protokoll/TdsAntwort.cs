using Wellavik.Data.Tds;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Wellavik.Data.Tds.Protokoll;

/// <summary>
/// Eine Antwort des Servers, Token für Token aus dem Lesepuffer der Leitung gelesen:
/// Spaltenbeschreibungen, Zeilen, Meldungen, Abschlüsse, Rückgabewerte und
/// Umgebungsänderungen. Verschlüsselte Spalten werden beim Entnehmen entschlüsselt.
/// </summary>
internal sealed class TdsAntwort
{
    private const int Spaltendeckel = 4096; // der Wire-Protocol-USHORT-Deckel
    private const ushort BefehlSelect = 0xC1; // C_SELECT in DONE und DONEINPROC
    private const ushort StatusAttention = 0x20;
    private const byte StatusAndererName = 0x20;
    private const int MaxTabellen = 255; // TABNAME: höchstens 255
    private const int FedAuthInfoDeckel = 65536;
    internal const int FehlerDeckel = 10000;
    internal const int AusgabenDeckel = 65535;
    private const ushort StatusRpcImStapel = 0x80;

    private readonly TdsLeitung _leitung;
    private readonly TdsSitzung _sitzung;
    private readonly List<string[]> _tabellen = [];
    private volatile bool _bestaetigt;
    private int _zeilenbytes; // 0: aktuelle Zeile schon entnommen
    private int[] _stelle, _laenge;
    private byte[][] _gross;

    // Die entschlüsselten Werte der aktuellen Zeile, je Spalte.
    private byte[][] _klar;

    public TdsAntwort(TdsLeitung leitung, TdsSitzung sitzung)
    {
        _leitung = leitung;
        _sitzung = sitzung;
        _stelle = Array.Empty<int>();
        _laenge = Array.Empty<int>();
        _gross = Array.Empty<byte[]>();
        _klar = Array.Empty<byte[]>();
        Fehler = [];
        ZeilenBetroffen = -1;
        Ausgaben = [];
    }

    /// <summary>Die Spaltenbeschreibung der Menge (von COLMETADATA bis zum nächsten DONE).</summary>
    public TdsSpalte[] Spalten { get; private set; }

    /// <summary>Die Entschlüsselung dieser Antwort; ohne Spaltenverschlüsselung bleibt sie <c>null</c>.</summary>
    public TdsEntschluesselung Entschluesselung { get; set; }

    /// <summary>
    /// Die Entschlüsselungen der Befehle des Stapels, in Reihenfolge:
    /// je Rückgabemenge wird beim COLMETADATA die des laufenden Befehls gewählt.
    /// <c>null</c> ohne Spaltenverschlüsselung.
    /// </summary>
    public TdsEntschluesselung[] EntschluesselungJeBefehl { get; set; }

    public List<TdsError> Fehler { get; }

    /// <summary>Die bei den DONE-Tokens angezeigten Zeilen; -1 ohne DONE, die sie angibt.</summary>
    public long ZeilenBetroffen { get; private set; }

    /// <summary>Der RETURNSTATUS der Prozedur; <c>null</c> ohne RETURNSTATUS-Token.</summary>
    public int? Rueckgabestatus { get; private set; }

    /// <summary>Die OUTPUT-Werte der Prozedur, in Reihenfolge der Tokens.</summary>
    public List<TdsAusgabe> Ausgaben { get; }

    /// <summary>True, wenn ein DONE mit gesetztem Attention-Bit gekommen ist.</summary>
    public bool Bestaetigt => _bestaetigt;

    /// <summary>True, wenn die Antwort eine Fehlermeldung gebracht hat (ERROR-Token).</summary>
    public bool FehlerGesehen { get; private set; }

    /// <summary>Das SSPI-Token des Servers, <c>null</c> ohne.</summary>
    public byte[] Sspi { get; private set; }

    // Die bestätigten Funktionen (FEATUREEXTACK, je Bit eine Kennung)
    private ulong _bestaetigteFeatures;

    /// <summary>True, wenn der Server die Funktion mit der Kennung bestätigt hat.</summary>
    public bool FeatureBestaetigt(byte kennung) => kennung < 64 && (_bestaetigteFeatures & ((ulong)1 << kennung)) != 0;

    /// <summary>Das FEDAUTHINFO-Token des Servers (Entra-Anmeldung), <c>null</c> ohne.</summary>
    public TdsFedAuthInfo FedAuthInfo { get; private set; }

    private static TdsFedAuthInfo LiesFedAuthInfo(ReadOnlySpan<byte> daten)
    {
        var t = new TdsCursor(daten);
        var anzahl = t.I32Laenge();
        t.Pruefe(anzahl >= 0 && anzahl <= 16, $"FEDAUTHINFO mit {anzahl} Einträgen");
        string stsUrl = null, spn = null;
        for (var i = 0; i < anzahl; i++)
        {
            var id = t.Byte();
            var laenge = t.I32Laenge();
            var stelle = t.I32Laenge();
            if (t.Fehlt) throw TdsFehler.Unlesbar("FEDAUTHINFO kürzer als angegeben");
            // Offsets count from the start of the token data, including the count field. The bound
            // is written as laenge > Length - stelle so that stelle + laenge cannot overflow. An
            // odd length cannot be UTF-16 text.
            if (stelle < 0 || laenge > daten.Length - stelle || (laenge & 1) != 0)
                throw TdsFehler.Unlesbar("FEDAUTHINFO mit Daten ausserhalb des Tokens");
            var wert = System.Text.Encoding.Unicode.GetString(daten.Slice(stelle, laenge));
            if (id == 0x01) stsUrl = wert; // FEDAUTHINFOID_STSURL
            else if (id == 0x02) spn = wert; // FEDAUTHINFOID_SPN
        }
        return new TdsFedAuthInfo(stsUrl, spn);
    }

    // Die Abschnitte eines Befehlsstapels: Rückgabestatus, OUTPUT-Werte und
    // betroffene Zeilen je Abschnitt, einmal an den Stapelgrenzen, einmal an
    // den DONEPROC-Tokens gesammelt.
    private sealed class Strecke
    {
        public long Zeilen = -1;
        public int? Status;
        public List<TdsAusgabe> Ausgaben;

        /// <summary>
        /// -1 means no count yet, so the first count replaces it instead of adding to it: -1, then
        /// 4 gives 4.
        /// </summary>
        public void Zaehle(long zeilen) => Zeilen = Math.Max(Zeilen, 0) + zeilen;

        public void Gib(TdsAusgabe ausgabe) => (Ausgaben ??= []).Add(ausgabe);

        public void Leere()
        {
            Status = null;
            Ausgaben?.Clear();
            Zeilen = -1;
        }

        /// <summary>
        /// The list is handed over with the section and dropped here. Leere and Gib therefore never
        /// touch a list that has been handed out.
        /// </summary>
        public TdsAbschnitt Nimm()
        {
            var abschnitt = new TdsAbschnitt(Status, Ausgaben ?? [], Zeilen);
            Status = null;
            Ausgaben = null;
            Zeilen = -1;
            return abschnitt;
        }

        /// <summary>
        /// The list is copied, so OUTPUT values that later reach the still-open section do not show
        /// up in the snapshot.
        /// </summary>
        public TdsAbschnitt Schau() => new(Status, Ausgaben == null ? [] : [.. Ausgaben], Zeilen);
    }

    private int _abschnittMax;
    private int _grenzen, _procs;
    private readonly List<TdsAbschnitt> _grenzListe = [];
    private readonly List<TdsAbschnitt> _procListe = [];
    private readonly Strecke _grenze = new();
    private readonly Strecke _proc = new();

    public List<TdsAbschnitt> LiefereAbschnitte()
    {
        // With one section, the running stretch is that section. With n sections, the boundaries
        // must have closed exactly n - 1 of them while the last is still running, so n = 3 needs
        // two DONEPROC with the in-batch bit. Without any boundary, the DONEPROC sections count if
        // there are exactly n. Any other count gives an empty list.
        if (_abschnittMax == 1) return [_grenze.Schau()];
        if (_abschnittMax > 1)
        {
            if (_grenzen > 0)
                return _grenzen != _abschnittMax - 1
                    ? []
                    : [.. _grenzListe, _grenze.Schau()];
            if (_procs == _abschnittMax) return [.. _procListe];
        }
        return [];
    }

    /// <summary>Zu welchem Abschnitt jede Fehlermeldung gehört; nur bei Abschnitten geführt.</summary>
    internal List<int> FehlerAbschnitte { get; } = [];

    internal List<string> Spur { get; set; }

    /// <summary>
    /// Bereitet das Lesen der nächsten Antwort vor; <paramref name="abschnitte"/>
    /// ist die Zahl der Abschnitte des Stapels, 0 ohne.
    /// </summary>
    public void Beginne(int abschnitte = 0)
    {
        _abschnittMax = abschnitte;
        _grenzen = _procs = 0;
        _grenzListe.Clear();
        _procListe.Clear();
        FehlerAbschnitte.Clear();
        _grenze.Leere();
        _proc.Leere();
        _leitung.NeueAntwort();
        _zeilenbytes = 0;
        Spalten = null;
        Fehler.Clear();
        ZeilenBetroffen = -1;
        Rueckgabestatus = null;
        _tabellen.Clear();
        Ausgaben.Clear();
        FehlerGesehen = false;
        _bestaetigt = false;
        Sspi = null;
        FedAuthInfo = null;
        _bestaetigteFeatures = 0;
    }

    /// <summary>
    /// Liest bis zur nächsten Zeile. <c>Zeile</c>: Werte über <see cref="IstNull"/>
    /// und <see cref="Wert"/> (müssen vor dem nächsten Aufruf entnommen werden);
    /// <c>Ende</c>: Antwort zu Ende.
    /// </summary>
    public async ValueTask<TdsSchritt> WeiterAsync(CancellationToken abbruch)
    {
        TdsSchritt schritt;
        while (!VersucheWeiter(out schritt))
        {
            // Whether bytes were left over is noted before fetching. If the stream ends while a
            // partial token is buffered, the reply is cut off; only an empty buffer counts as a
            // regular end.
            var leer = _leitung.Verfuegbar.IsEmpty;
            if (!await _leitung.MehrAsync(abbruch).ConfigureAwait(false))
            {
                if (!leer) throw TdsFehler.Unlesbar("die Antwort endet mitten in einem Token");
                return TdsSchritt.Ende;
            }
        }
        return schritt;
    }

    /// <summary>
    /// Liest ab dem Puffer, was dort schon liegt, und meldet, sobald eine Zeile
    /// da ist oder ein Schritt abgeschlossen ist; meldet es nichts, muss mehr
    /// geholt werden.
    /// </summary>
    public bool VersucheWeiter(out TdsSchritt schritt)
    {
        // The row reported by the previous call is consumed only here. Until this call, Wert and
        // IstNull can still slice its bytes out of the read buffer. After it, _stelle points at
        // unrelated bytes.
        if (_zeilenbytes > 0)
        {
            _leitung.Verbrauche(_zeilenbytes);
            _zeilenbytes = 0;
        }
        while (!_leitung.Verfuegbar.IsEmpty)
        {
            var c = new TdsCursor(_leitung.Verfuegbar);
            var ende = Token(ref c);
            // Nothing has been consumed yet, so this token is parsed again from its first byte
            // once more data has arrived. For that reason every branch of Token applies its
            // effects only after checking c.Fehlt.
            if (c.Fehlt) break; // unvollständiges Token: die Leitung holt mehr
            if (ende == TdsSchritt.Zeile)
            {
                _zeilenbytes = c.Stelle; // die Zeile bleibt im Puffer, bis der nächste Aufruf sie verbraucht
                schritt = TdsSchritt.Zeile;
                return true;
            }
            _leitung.Verbrauche(c.Stelle);
            if (ende is { } s)
            {
                schritt = s;
                return true;
            }
        }
        // When false is returned, the step carries no meaning.
        schritt = TdsSchritt.Spalten;
        return false;
    }

    /// <summary>True, wenn die Antwort ganz gelesen ist.</summary>
    public bool ZuEnde => _zeilenbytes == 0 && _leitung.AntwortGanzGelesen;

    /// <summary>True, wenn der Wert in der Spalte <c>NULL</c> ist.</summary>
    public bool IstNull(int spalte) => _laenge[spalte] < 0;

    /// <summary>
    /// Die Bytes des Wertes in der Spalte; bei einer verschlüsselten Spalte
    /// der entschlüsselte Wert.
    /// </summary>
    public ReadOnlySpan<byte> Wert(int spalte)
    {
        if (_laenge[spalte] < 0)
            return default;
        var gross = _gross[spalte];
        // Values in _gross were copied out. The others are sliced from the read buffer and are
        // valid only until the next VersucheWeiter consumes the row.
        var a = gross != null ? gross.AsSpan() : _leitung.Verfuegbar.Slice(_stelle[spalte], _laenge[spalte]);
        var spalte0 = Spalten[spalte];
        var chiffre = spalte0?.Chiffre;
        if (chiffre == null) return a;
        // The value is decrypted on first access, once per column and row. The opened key is kept
        // on the CEK in Geoeffnet, so all columns and rows using that key share one opening.
        if (_klar[spalte] == null)
        {
            var cek = chiffre.Cek;
            var aead = cek.Geoeffnet ??= (Entschluesselung ?? throw new TdsException("Die Spalte ist verschlüsselt, der Befehl entschlüsselt nicht.")).Oeffne(chiffre.Cek);
            _klar[spalte] = TdsSpaltenverschluesselung.Entschluessele(aead, spalte0, a);
        }
        return _klar[spalte];
    }

    /// <summary>Verwirft den Rest der Antwort bis zu ihrem Ende.</summary>
    public async ValueTask VerwerfeRestAsync(CancellationToken abbruch)
    {
        while (await WeiterAsync(abbruch).ConfigureAwait(false) != TdsSchritt.Ende) { }
    }

    /// <summary>
    /// Verwirft Antworten, bis eine die Bestätigung trägt.
    /// </summary>
    public async ValueTask VerwerfeBisBestaetigungAsync()
    {
        // This runs without cancellation. It returns only after a reply whose DONE carried the
        // attention bit, and every reply before that is read to its end and discarded.
        do
        {
            await VerwerfeRestAsync(CancellationToken.None).ConfigureAwait(false);
            if (_bestaetigt) return;
            _leitung.NeueAntwort();
        }
        while (true);
    }

    // Liest das nächste Token von c und meldet, was geschehen ist; null, wenn
    // das Token keinen Schritt abschließt oder unvollständig ist.
    private TdsSchritt? Token(ref TdsCursor c)
    {
        var typ = c.Byte();
        switch (typ)
        {
            case 0x81: // COLMETADATA
                var spalten = LiesSpalten(ref c);
                // 0xFFFF (no metadata) returns null, so the previous column description stays in
                // force and no step is reported.
                if (c.Fehlt || spalten == null) return null;
                _tabellen.Clear(); // COLMETADATA setzt TABNAME außer Kraft
                Spalten = spalten;
                Platz(spalten.Length);
                return TdsSchritt.Spalten;

            case 0xD1 or 0xD2: // ROW | NBCROW
                if (Spalten == null)
                {
                    c.Pruefe(false, "Zeile ohne Spaltenbeschreibung");
                    return null;
                }
                LiesZeile(ref c, Spalten, typ == 0xD2);
                if (c.Fehlt) return null;
                return TdsSchritt.Zeile;

            case 0xAA or 0xAB: // ERROR | INFO
                var t = c.Teil(c.U16());
                if (c.Fehlt) return null;
                var nummer = t.I32();
                var status = t.Byte();
                var klasse = t.Byte();
                string meldungstext, sqlState;
                if (_sitzung.ServerProgramm == "WellavikSQL" || (_sitzung.ServerProgramm.Length == 0 && _sitzung.IstWellavikSql))
                {
                    (meldungstext, sqlState) = TdsError.TrenneSqlstate(t.Unicode(t.U16()));
                }
                else
                {
                    sqlState = null;
                    meldungstext = t.Unicode(t.U16());
                }
                var fehler = new TdsError(nummer, status, klasse,
                    meldungstext, t.Unicode(t.Byte()), t.Unicode(t.Byte()), t.I32(), sqlState);
                // There are two kinds of shortness. If the outer cursor runs short, the token is
                // retried after more data arrives. If the length-prefixed part ends early, the
                // token contradicts its own length and is rejected.
                if (t.Fehlt) throw TdsFehler.Unlesbar("Meldung kürzer als angegeben");
                FehlerGesehen |= typ == 0xAA;
                // The index of the open section equals the number of boundaries closed so far. A
                // single section is 0, and -1 marks a reply read without sections.
                fehler.Abschnitt = _abschnittMax > 1 ? _grenzen : _abschnittMax == 1 ? 0 : -1;
                // Fehler and FehlerAbschnitte stop growing at FehlerDeckel. Entries beyond it are
                // dropped, while FehlerGesehen still records the error.
                if (typ == 0xAA && _abschnittMax > 0 && FehlerAbschnitte.Count < FehlerDeckel)
                    FehlerAbschnitte.Add(fehler.Abschnitt);
                // INFO messages, and errors below class 20 when FehlerAlsMeldung is set, go to the
                // callback instead of into Fehler. FehlerGesehen was already set above in either
                // case.
                if (typ == 0xAB || (_sitzung.FehlerAlsMeldung && fehler.Class < 20))
                    _sitzung.Meldung?.Invoke(fehler);
                else if (Fehler.Count < FehlerDeckel) // Deckel gegen endlos viele Meldungen
                    Fehler.Add(fehler);
                return null;

            case 0xE3: // ENVCHANGE
                var laenge = c.U16();
                // The type byte is looked at through Daten without consuming it. Any other change
                // therefore still starts its sub-cursor at the type byte.
                if (laenge == 1 && !c.Fehlt && c.Rest > 0 && c.Daten[c.Stelle] == 0x0F)
                {
                    // Transaction promoted (Typ 15): die Identität der
                    // beförderten Transaktion folgt hinter der angegebenen Länge.
                    _ = c.Byte();
                    var promotionsLaenge = c.I32();
                    // The length is checked only once it has actually been read. On a short buffer
                    // the value means nothing and the token is retried.
                    if (!c.Fehlt && promotionsLaenge is < 0 or > AusgabenDeckel)
                        throw TdsFehler.Unlesbar("ENVCHANGE 15 mit unmöglicher Länge");
                    var promotion = c.Bytes(promotionsLaenge);
                    // One more byte follows the identity and is skipped, so the cursor ends behind
                    // the whole token.
                    _ = c.Byte();
                    if (!c.Fehlt) _sitzung.Befoerderung = promotion.ToArray();
                    return null;
                }
                // The change is parsed on a sub-cursor of its declared length, so unknown types
                // are skipped whole.
                var umgebung = c.Teil(laenge);
                if (!c.Fehlt) Umgebung(ref umgebung);
                return null;

            case 0xFD or 0xFE or 0xFF: // DONE | DONEPROC | DONEINPROC
                var doneStatus = c.U16();
                var befehl = c.U16();
                var zeilen = c.I64();
                if (c.Fehlt) return null;
                if ((doneStatus & StatusAttention) != 0) _bestaetigt = true;
                Spur?.Add(string.Create(CultureInfo.InvariantCulture, $"{(typ == 0xFE ? "DONEPROC" : typ == 0xFD ? "DONE" : "DONEINPROC")} status=0x{doneStatus:X} befehl={befehl} zeilen={zeilen}"));
                // DONE_COUNT zählt, außer bei DONEPROC und SELECT.
                if ((doneStatus & 0x0010) != 0 && typ != 0xFE && befehl != BefehlSelect)
                    ZeilenBetroffen = Math.Max(ZeilenBetroffen, 0) + zeilen;
                if (_abschnittMax > 0)
                {
                    if ((doneStatus & 0x0010) != 0 && typ != 0xFE && befehl != BefehlSelect)
                    {
                        _grenze.Zaehle(zeilen);
                        _proc.Zaehle(zeilen);
                    }
                    if (typ == 0xFE) // DONEPROC schließt den Abschnitt: Status und Ausgaben
                    {
                        _procs++;
                        Schliesse(_proc, _procListe, _abschnittMax);
                        // The bit marks a procedure inside a batch, so its DONEPROC also ends a
                        // boundary section. At most n - 1 of these are stored, because the last
                        // section stays open for LiefereAbschnitte.
                        if (_abschnittMax > 1 && (doneStatus & StatusRpcImStapel) != 0)
                        {
                            _grenzen++;
                            Schliesse(_grenze, _grenzListe, _abschnittMax - 1);
                        }
                    }
                }
                // Rows that arrive without a new COLMETADATA are therefore rejected, and COLINFO
                // has no set to attach to.
                Spalten = null; // Ende einer Menge
                return TdsSchritt.Abschluss;

            case 0x79: // RETURNSTATUS
                var rueckgabe = c.I32();
                if (!c.Fehlt)
                {
                    Spur?.Add(string.Create(CultureInfo.InvariantCulture, $"RETURNSTATUS {rueckgabe}"));
                    Rueckgabestatus = rueckgabe;
                    _grenze.Status = _proc.Status = rueckgabe;
                }
                return null;

            case 0xAC: // RETURNVALUE: der Wert eines OUTPUT-Parameters
                var ordinal = c.U16();
                var name = c.Unicode(c.Byte());
                c.Weiter(5); // Status, UserType (4)
                var merkmale = c.U16();
                var basis = new TdsSpalte { Name = name };
                TdsTypen.LiesTypinfo(ref c, c.Byte(), basis);
                // Ein verschlüsselter OUTPUT-Parameter bringt seine Kryptoangaben mit;
                // sein Wert bleibt verschlüsselt.
                TdsSpalte kryptoangaben = null;
                if ((merkmale & TdsSpaltenverschluesselung.FlagVerschluesselt) != 0 && _sitzung.Spaltenverschluesselung)
                {
                    kryptoangaben = new TdsSpalte { Name = name };
                    TdsSpaltenverschluesselung.LiesKryptoangaben(ref c, null, kryptoangaben);
                }
                TdsTypen.LiesWert(ref c, basis, out var wertStelle, out var wertLaenge, out var wertGross);
                if (c.Fehlt) return null;
                // NULL gives null. An encrypted value stays as ciphertext together with its crypto
                // metadata.
                var wert = wertLaenge < 0 ? null
                    : kryptoangaben == null ? wertGross != null ? TdsTypen.Wert(basis, wertGross) : TdsTypen.Wert(basis, c.Daten.Slice(wertStelle, wertLaenge))
                    : new TdsVerschluesselterWert(wertGross ?? c.Daten.Slice(wertStelle, wertLaenge).ToArray(), kryptoangaben);
                // Unlike errors, OUTPUT values beyond the cap are not dropped; they end the
                // reading.
                if (Ausgaben.Count >= AusgabenDeckel) throw TdsFehler.Unlesbar($"mehr als {AusgabenDeckel} OUTPUT-Werte in einer Antwort");
                var ausgabe = new TdsAusgabe(ordinal, name, wert);
                Ausgaben.Add(ausgabe);
                // Each value is recorded in the reply and in the open section of both groupings.
                if (_abschnittMax > 0)
                { _grenze.Gib(ausgabe); _proc.Gib(ausgabe); }
                return null;

            case 0xAD: // LOGINACK
                var t2 = c.Teil(c.U16());
                if (c.Fehlt) return null;
                t2.Weiter(5); // Schnittstelle und TDS-Version
                var programm = t2.Unicode(t2.Byte());
                var hauptversion = t2.Byte();
                var nebenversion = t2.Byte();
                // The two bytes are read high byte first: 0x07 0xD0 gives 2000, and with 16 and 0
                // the version reads 16.00.2000.
                var build = t2.Byte() << 8 | t2.Byte();
                if (t2.Fehlt) throw TdsFehler.Unlesbar("LOGINACK kürzer als angegeben");
                _sitzung.ServerProgramm = programm;
                _sitzung.ServerVersion = string.Create(CultureInfo.InvariantCulture, $"{hauptversion:00}.{nebenversion:00}.{build:0000}");
                return null;

            case 0xA4: // TABNAME
            {
                var t3 = c.Teil(c.U16());
                if (!c.Fehlt) LiesTabellennamen(ref t3);
                return null;
            }

            case 0xA5: // COLINFO
            {
                var t4 = c.Teil(c.U16());
                if (!c.Fehlt) LiesSpalteninfo(ref t4);
                return null;
            }

            case 0xA9: // ORDER
                c.Weiter(c.U16());
                return null;

            case 0xED: // SSPI: das SSPI-Token des Servers
            {
                var t5 = c.Teil(c.U16());
                if (!c.Fehlt) Sspi = t5.Daten.ToArray();
                return null;
            }

            case 0xEE: // FEDAUTHINFO: die Anmeldeangaben des Servers (Entra)
            {
                var infoLaenge = c.I32Laenge();
                c.Pruefe(infoLaenge <= FedAuthInfoDeckel, $"FEDAUTHINFO mit {infoLaenge} Byte");
                var t6 = c.Teil(infoLaenge);
                if (!c.Fehlt) FedAuthInfo = LiesFedAuthInfo(t6.Daten);
                return null;
            }

            case 0xE4: // SESSIONSTATE
            {
                var daten = c.Bytes(c.I32Laenge());
                if (!c.Fehlt) _sitzung.Wiederherstellung?.LiesZustand(daten);
                return null;
            }

            case 0xAE: // FEATUREEXTACK
                // The list ends at identifier 0xFF. Each entry's data is skipped by its length,
                // whether it is used or not.
                for (var k = c.Byte(); !c.Fehlt && k != 0xFF; k = c.Byte())
                {
                    var laenge4 = c.I32Laenge();
                    var daten4 = c.Bytes(laenge4);
                    // Identifiers of 64 and above are skipped but not recorded. The shift must
                    // stay below 64, because C# masks a ulong shift count to six bits and 1 << 64
                    // would set bit 0.
                    if (!c.Fehlt && k < 64) _bestaetigteFeatures |= (ulong)1 << k;
                    if (!c.Fehlt && k == TdsWiederherstellung.Feature) _sitzung.Wiederherstellung?.LiesBestaetigung(daten4);
                }
                return null;

            default:
                c.Pruefe(false, $"unbekanntes Token 0x{typ:X2}");
                return null;
        }
    }

    /// <summary>
    /// Eine Abschnittsgrenze: nimmt den Abschnitt in die Liste auf, solange
    /// sie nicht voll ist; sonst wird er verworfen.
    /// </summary>
    private static void Schliesse(Strecke strecke, List<TdsAbschnitt> liste, int deckel)
    {
        if (liste.Count < deckel) liste.Add(strecke.Nimm());
        else strecke.Leere();
    }

    private void LiesTabellennamen(ref TdsCursor t)
    {
        while (t.Rest > 0)
        {
            var teile = t.Byte();
            t.Pruefe(teile is >= 1 and <= 4, $"TABNAME mit {teile} Namensteilen");
            t.Pruefe(_tabellen.Count < MaxTabellen, "TABNAME mit mehr als 255 Tabellen");
            var tabelle = new string[teile];
            for (var i = 0; i < teile && !t.Fehlt; i++)
            {
                var laenge = t.U16();
                t.Pruefe(laenge <= 128, $"TABNAME mit einem Namensteil von {laenge} Zeichen");
                tabelle[i] = t.Unicode(laenge);
            }
            if (t.Fehlt) throw TdsFehler.Unlesbar("TABNAME kürzer als angegeben");
            _tabellen.Add(tabelle);
        }
        // TABNAME can arrive after COLMETADATA, so the columns of the current set are bound to the
        // new table list here.
        if (Spalten != null) // der TABNAME gilt für die laufende Menge
            foreach (var spalte in Spalten)
                spalte.Tabelle = Tabelle(spalte.Tabellennummer);
    }

    private void LiesSpalteninfo(ref TdsCursor t)
    {
        var spalten = Spalten;
        t.Pruefe(spalten != null, "COLINFO ohne Spaltenbeschreibung");
        while (t.Rest > 0)
        {
            var nummer = t.Byte();
            var tabellennummer = t.Byte();
            var flags = t.Byte();
            var name = (flags & StatusAndererName) != 0 ? t.Unicode(t.Byte()) : null;
            if (t.Fehlt) throw TdsFehler.Unlesbar("COLINFO kürzer als angegeben");
            // Column numbers in COLINFO are 1-based.
            if (nummer < 1 || nummer > spalten.Length)
                throw TdsFehler.Unlesbar($"COLINFO nennt die Spalte {nummer}, die Menge hat {spalten.Length}");
            var spalte = spalten[nummer - 1];
            spalte.HatSpalteninfo = true;
            spalte.Tabellennummer = tabellennummer;
            spalte.Tabelle = Tabelle(tabellennummer);
            spalte.Ausdruck = (flags & 4) != 0;
            spalte.Schluessel = (flags & 8) != 0;
            spalte.Versteckt = (flags & 0x10) != 0;
            spalte.Umbenannt = name != null;
            spalte.Basisname = name;
        }
    }

    /// <summary>
    /// Table numbers are 1-based. 0 or a number beyond the list gives null.
    /// </summary>
    private string[] Tabelle(byte nummer) => nummer >= 1 && nummer <= _tabellen.Count ? _tabellen[nummer - 1] : null;

    private TdsSpalte[] LiesSpalten(ref TdsCursor c)
    {
        var anzahl = c.U16();
        if (c.Fehlt || anzahl == 0xFFFF) return null; // keine Metadaten
        c.Pruefe(anzahl > 0 && anzahl <= Spaltendeckel, $"{anzahl} Spalten");
        // Die Entschlüsselung des laufenden Befehls wählen, gezählt an den
        // Abschnittsgrenzen.
        var je = EntschluesselungJeBefehl;
        // The decryption is chosen by the number of boundaries closed so far, so the k-th
        // statement of the batch uses entry k. Past the end of the array there is none.
        if (je != null) Entschluesselung = _grenzen < je.Length ? je[_grenzen] : null;
        var cekTabelle = _sitzung.Spaltenverschluesselung ? TdsSpaltenverschluesselung.LiesCekTabelle(ref c) : null;
        var spalten = new TdsSpalte[anzahl];
        for (var i = 0; i < anzahl && !c.Fehlt; i++)
        {
            var benutzertyp = (uint)c.I32();
            var merkmale = c.U16();
            var spalte = new TdsSpalte { Nullbar = (merkmale & 0x0001) != 0, Merkmale = merkmale, Benutzertyp = benutzertyp };
            var typ = c.Byte();
            TdsTypen.LiesTypinfo(ref c, typ, spalte);
            if (typ is 0x22 or 0x23 or 0x63) // Image, Text, NText: Tabellenname in Teilen
            {
                var teile = c.Byte();
                var namen = new List<string>(teile);
                while (teile > 0 && !c.Fehlt)
                {
                    var teillaenge = c.U16();
                    c.Pruefe(teillaenge <= 128, $"Tabellenname mit einem Teil von {teillaenge} Zeichen");
                    namen.Add(c.Unicode(teillaenge));
                    teile--;
                }
                // A part count of zero gives null, not an empty array.
                spalte.TextTabelle = namen.Count == 0 ? null : namen.ToArray();
            }
            if (cekTabelle != null && (merkmale & TdsSpaltenverschluesselung.FlagVerschluesselt) != 0) // die Spaltenverschlüsselung
            {
                var verschluesselt = new TdsSpalte { Nullbar = spalte.Nullbar, Merkmale = merkmale };
                var chiffre = TdsSpaltenverschluesselung.LiesKryptoangaben(ref c, cekTabelle, verschluesselt);
                // Only then is the column replaced. The new description keeps the wire description
                // in Leitung, which LiesZeile uses to read the raw value that Wert later decrypts.
                if (Entschluesselung != null && chiffre != null) // ohne Entschlüsselung bleibt die Spalte, wie sie ist
                {
                    TdsSpaltenverschluesselung.PruefeChiffre(chiffre);
                    verschluesselt.Chiffre = chiffre;
                    verschluesselt.Leitung = spalte; // Typ des verschlüsselten Werts auf der Leitung
                    spalte = verschluesselt;
                }
            }
            spalte.Name = c.Unicode(c.Byte());
            spalten[i] = spalte;
        }
        return spalten;
    }

    private void LiesZeile(ref TdsCursor c, TdsSpalte[] spalten, bool mitNullmaske)
    {
        // The mask has one bit per column, rounded up to whole bytes. For example, 10 columns take
        // 2 bytes, and column 9 is bit 1 of byte 1.
        ReadOnlySpan<byte> nullmaske = mitNullmaske ? c.Bytes((spalten.Length + 7) / 8) : default;
        for (var i = 0; i < spalten.Length && !c.Fehlt; i++)
        {
            // A null column has no bytes on the wire, so its _stelle is not set.
            if (mitNullmaske && (nullmaske[i >> 3] & (1 << (i & 7))) != 0)
            {
                _laenge[i] = -1;
                _gross[i] = null;
                _klar[i] = null;
            }
            else
            {
                // The decrypted value is cached per row, so it is cleared for every new row.
                _klar[i] = null;
                // Encrypted columns are read with their wire type from Leitung, plain columns with
                // their own description.
                TdsTypen.LiesWert(ref c, spalten[i].Leitung ?? spalten[i], out _stelle[i], out _laenge[i], out _gross[i]);
            }
        }
    }

    // Übernimmt eine Umgebungsänderung des Servers in die Sitzung: Datenbank,
    // Sprache, Paketgröße, Sortierung, Transaktion und Spiegelpartner.
    private void Umgebung(ref TdsCursor t)
    {
        var typ = t.Byte();
        switch (typ)
        {
            case 1:
                var datenbank = t.Unicode(t.Byte());
                if (!t.Fehlt) _sitzung.Datenbank = datenbank;
                break;
            case 2:
                var sprache = t.Unicode(t.Byte());
                if (!t.Fehlt) _sitzung.Sprache = sprache;
                break;
            case 4:
                var text = t.Unicode(t.Byte());
                // NumberStyles.None accepts digits only. A value outside 512 to 32767, or one that
                // does not parse, leaves the packet size unchanged.
                if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var groesse)
                    && groesse is >= 512 and <= short.MaxValue) _leitung.Paketgroesse = groesse;
                break;
            case 7: // SQL collation
                var sortierung = t.Bytes(t.Byte());
                if (!t.Fehlt) _sitzung.SetzeSortierung(sortierung);
                break;
            case 8 or 11: // BeginTransaction oder EnlistDTCTransaction
                // The new value must be an 8-byte transaction identifier, read little-endian. Any
                // other length leaves Transaktion unchanged.
                if (t.Byte() == 8)
                {
                    var id = t.Bytes(8);
                    if (!t.Fehlt) _sitzung.Transaktion = BinaryPrimitives.ReadInt64LittleEndian(id);
                }
                break;
            case 13: // Spiegelpartner der Datenbank
                var partner = t.Unicode(t.Byte());
                // An empty name clears the partner.
                if (!t.Fehlt) _sitzung.FailoverPartner = partner.Length > 0 ? partner : null;
                break;
            case 20: // Routing
                throw new TdsException("Der Server verlangt die Weiterleitung an einen anderen Server: Weiterleitung (ENVCHANGE 20) wird nicht unterstützt (Roadmap K3c).");
            case 9 or 10 or 12 or 17 or 18: // Transaktion beendet
                _sitzung.Transaktion = 0;
                break;
        }
        // This is checked after the switch, so every type that reads past the end of its part is
        // rejected, including types whose value was ignored.
        if (t.Fehlt) throw TdsFehler.Unlesbar("ENVCHANGE kürzer als angegeben");
    }

    /// <summary>
    /// The arrays only grow and are reused by later sets. A smaller set leaves the entries beyond
    /// its column count untouched.
    /// </summary>
    private void Platz(int spalten)
    {
        if (_stelle.Length >= spalten) return;
        _stelle = new int[spalten];
        _laenge = new int[spalten];
        _gross = new byte[spalten][];
        _klar = new byte[spalten][];
    }
}
