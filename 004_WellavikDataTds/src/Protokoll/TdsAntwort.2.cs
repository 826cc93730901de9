using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace Wellavik.Data.Tds.Protokoll;

/// <summary>Liest eine Antwort des Servers.</summary>
/// <remarks>
/// Nach <see cref="TdsSchritt.Zeile"/> liest der Aufrufer die Werte der Zeile aus
/// <see cref="IstNull(int)"/> und <see cref="Wert(int)"/>; sie gelten bis zum nächsten Aufruf von
/// <see cref="WeiterAsync"/> oder <see cref="VersucheWeiter"/>.
/// </remarks>
internal sealed class TdsAntwort
{
    // Höchstzahl der Spalten einer Ergebnismenge.
    private const int Spaltendeckel = 4096;
    // Höchstzahl der Tabellen eines TABNAME-Tokens.
    private const int MaxTabellen = 255;
    private readonly List<string[]> _tabellen = new();

    private readonly TdsLeitung _leitung;
    private readonly TdsSitzung _sitzung;
    // Die Abschnitte eines Stapels: je Anweisung und je Prozedur.
    private readonly List<TdsAbschnitt> _grenzListe = new();
    private readonly List<TdsAbschnitt> _procListe = new();
    private readonly Strecke _grenze = new();
    private readonly Strecke _proc = new();
    private volatile bool _bestaetigt;
    private const ushort BefehlSelect = 0x00C1;

    private int _zeilenbytes;
    private int[] _stelle;
    private int[] _laenge;
    private byte[]?[] _gross;

    private ulong _bestaetigteFeatures;
    private const ushort StatusAttention = 0x0020;
    private const ushort StatusRpcImStapel = 0x0080;
    // COLINFO: die Spalte trägt einen anderen Namen als in ihrer Tabelle.
    private const byte StatusAndererName = 0x20;
    // Höchstlänge eines FEDAUTHINFO-Tokens.
    private const int FedAuthInfoDeckel = 65536;
    internal const int FehlerDeckel = 10000;
    internal const int AusgabenDeckel = 65535;
    private int _abschnittMax;
    private int _grenzen;
    private int _procs;
    /// <summary>Die Abschnitte, in denen Fehlermeldungen kamen.</summary>
    internal List<int> FehlerAbschnitte { get; } = new();

    // Diagnoseaufzeichnung der gelesenen DONE- und RETURNSTATUS-Tokens. Ein null-Wert schaltet sie ab.
    internal List<string>? Spur { get; set; }

    public TdsAntwort(TdsLeitung leitung, TdsSitzung sitzung)
    {
        _leitung = leitung;
        _sitzung = sitzung;
        _stelle = []; _laenge = []; _gross = [];
    }

    /// <summary>Die Spaltenbeschreibung des weitergeschalteten Abschnitts.</summary>
    public TdsSpalte[]? Spalten { get; private set; }
    /// <summary>Die empfangenen Fehlermeldungen, höchstens <see cref="FehlerDeckel"/>.</summary>
    /// <remarks>
    /// INFO-Meldungen und, wenn die Sitzung <c>FehlerAlsMeldung</c> setzt, Fehler unter Klasse 20
    /// gehen an <c>TdsSitzung.Meldung</c> statt hierher.
    /// </remarks>
    public List<TdsError> Fehler { get; } = new();
    /// <summary>Die Summe der <c>DONE</c>-Zeilenzählungen; -1, wenn keine mitkam.</summary>
    public long ZeilenBetroffen { get; private set; } = -1;
    /// <summary>Der Rückgabewert einer ausgeführten gespeicherten Prozedur, <see langword="null"/> wenn keiner kam.</summary>
    public int? Rueckgabestatus { get; private set; }
    /// <summary>Die OUTPUT-Werte eines weitergeschalteten Abschnitts (RETURNVALUE-Tokens).</summary>
    public List<TdsAusgabe> Ausgaben { get; } = new();

    /// <summary><see langword="true"/>, sobald ein DONE die Bestätigung eines Abbruchs (Attention) meldet.</summary>
    public bool Bestaetigt => _bestaetigt;
    /// <summary><c>true</c>, sobald die Antwort eine Fehlermeldung (ERROR-Token) enthielt.</summary>
    public bool FehlerGesehen { get; private set; }

    /// <summary>Die Daten des letzten SSPI-Tokens.</summary>
    public byte[]? Sspi { get; private set; }
    /// <summary>Die Vertrauensstelle des geforderten Zugriffsschlüssels, aus FEDAUTHINFO.</summary>
    public TdsFedAuthInfo? FedAuthInfo { get; private set; }
    /// <summary>Die Verhandlung: ob der Server ein Merkmal bestätigt hat (FEATUREEXTACK).</summary>
    public bool FeatureBestaetigt(byte kennung)
        => kennung < 64 && (_bestaetigteFeatures & 1UL << kennung) != 0;

    /// <summary>Die Daten des <c>FEDAUTHINFO</c>-Tokens: STS-URL (Kennung 0x01) und SPN (0x02) mit ihrem Inhalt.</summary>
    /// <remarks>
    /// Ein fehlender Eintrag bleibt <c>null</c>; Einträge anderer Kennung bleiben ohne Deutung.
    /// </remarks>
    private static TdsFedAuthInfo LiesFedAuthInfo(ReadOnlySpan<byte> daten)
    {
        TdsCursor cursor = new(daten);
        int anzahl = cursor.I32Laenge();
        // The entry count is limited to 0..16 before the loop runs.
        cursor.Pruefe(anzahl >= 0 && anzahl <= 16, $"FEDAUTHINFO mit {anzahl} Einträgen");
        string? url = null, spn = null;
        for (int i = 0; i < anzahl; i++)
        {
            byte kennung = cursor.Byte();
            int laenge = cursor.I32Laenge();
            int stelle = cursor.I32Laenge();
            if (cursor.Fehlt) throw TdsFehler.Unlesbar("FEDAUTHINFO kürzer als angegeben");
            // Offsets count from the start of the token data, including the entry count. The
            // comparison uses subtraction so stelle + laenge cannot overflow, and an odd length
            // cannot be UTF-16.
            if (stelle < 0 || laenge > daten.Length - stelle || (laenge & 1) != 0) throw TdsFehler.Unlesbar("FEDAUTHINFO mit Daten ausserhalb des Tokens");
            string zeichen = Encoding.Unicode.GetString(daten.Slice(stelle, laenge));
            switch (kennung)
            {
                case 0x01: url = zeichen; break;
                case 0x02: spn = zeichen; break;
            }
        }
        return new TdsFedAuthInfo(url, spn);
    }

    /// <summary>Die Abschnitte des Stapels; leer, wenn ihre Zahl nicht zur in <see cref="Beginne"/> angekündigten passt.</summary>
    public List<TdsAbschnitt> LiefereAbschnitte()
    {
        // With a single section nothing is ever closed, so the running section is returned as a
        // copy through Schau.
        if (_abschnittMax == 1) return [_grenze.Schau()];
        if (_abschnittMax > 1)
        {
            // For n statements, n-1 boundaries are closed and the last one is still running. For
            // example, 3 announced sections need _grenzen == 2 and return two closed sections plus
            // the open one. Any other count returns an empty list.
            if (_grenzen > 0)
                return _grenzen == _abschnittMax - 1
                    ? [.. _grenzListe, _grenze.Schau()]
                    : [];
            // Without statement boundaries, procedure sections must match the announced count
            // exactly.
            if (_procs == _abschnittMax) return [.. _procListe];
        }
        return [];
    }

    /// <summary>Bereitet das Lesen einer neuen Antwort vor; <paramref name="abschnitte"/> &gt; 0 zählt die Abschnitte eines Stapels mit.</summary>
    public void Beginne(int abschnitte = 0)
    {
        _abschnittMax = abschnitte;
        _grenzen = _procs = 0;
        _grenzListe.Clear();
        _procListe.Clear();
        FehlerAbschnitte.Clear();
        _grenze.Leere();
        _proc.Leere();
        // The line is reset before any fields are cleared, so no row bytes from the previous
        // response are consumed later.
        _leitung.NeueAntwort();
        // Any row still open from the previous response is forgotten without being consumed.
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

    /// <summary>Liest bis zum nächsten Schritt der Antwort; <see cref="TdsSchritt.Ende"/>, wenn die Antwort aufgebraucht ist.</summary>
    public async ValueTask<TdsSchritt> WeiterAsync(CancellationToken abbruch)
    {
        TdsSchritt schritt;
        while (!VersucheWeiter(out schritt))
        {
            // This must be read before MehrAsync. An empty buffer at the end of the stream is a
            // normal end, but leftover bytes mean a token was cut off.
            bool leer = _leitung.Verfuegbar.IsEmpty;
            if (!await _leitung.MehrAsync(abbruch).ConfigureAwait(false))
                return leer ? TdsSchritt.Ende : throw TdsFehler.Unlesbar("die Antwort endet mitten in einem Token");
        }
        return schritt;
    }
    /// <summary>Liest den nächsten Schritt aus dem vorliegenden Puffer; <c>false</c>, wenn dafür Daten fehlen.</summary>
    public bool VersucheWeiter(out TdsSchritt schritt)
    {
        // Row bytes stay in the buffer until this next call, so the spans from Wert point into
        // live data for exactly one row; they are released here, before any new token is read.
        if (_zeilenbytes > 0)
        {
            _leitung.Verbrauche(_zeilenbytes);
            _zeilenbytes = 0;
        }
        while (!_leitung.Verfuegbar.IsEmpty)
        {
        TdsCursor c = new(_leitung.Verfuegbar);
        TdsSchritt? s = Token(ref c);
        // A token cut off by the end of the buffer leaves nothing consumed, so it is read again
        // from its first byte once more data has arrived. Every token branch therefore has to
        // change state only after its own Fehlt check.
        if (c.Fehlt) break;
        if (s == TdsSchritt.Zeile)
        {
            // A row is not consumed yet: _stelle holds offsets from the start of Verfuegbar, and
            // consuming now would shift them.
            _zeilenbytes = c.Stelle;
            schritt = TdsSchritt.Zeile;
            return true;
        }
        _leitung.Verbrauche(c.Stelle);
        if (s is not null)
        {
            schritt = s.Value;
            return true;
        }
        }
        // The value is a placeholder; callers look at it only when the method returns true.
        schritt = TdsSchritt.Spalten;
        return false;
    }

    /// <summary><c>true</c>, wenn keine Zeile mehr offensteht und die Antwort ganz gelesen ist.</summary>
    public bool ZuEnde => _zeilenbytes == 0 && _leitung.AntwortGanzGelesen;

    /// <summary>Ob der Wert der Spalte in der aktuellen Zeile NULL ist.</summary>
    public bool IstNull(int spalte) => _laenge[spalte] < 0;
    /// <summary>Die Rohdaten der Spalte in der aktuellen Zeile.</summary>
    public ReadOnlySpan<byte> Wert(int spalte)
        => _laenge[spalte] < 0 ? default
            : _gross[spalte] is not { } g ? _leitung.Verfuegbar.Slice(_stelle[spalte], _laenge[spalte])
                : g.AsSpan();
    /// <summary>Überspringt den Rest der Antwort, ohne ihre Zeilen zu betrachten.</summary>
    public async ValueTask VerwerfeRestAsync(CancellationToken abbruch)
    {
        while (await WeiterAsync(abbruch).ConfigureAwait(false) != TdsSchritt.Ende)
        {
        }
    }
    /// <summary>Verwirft Antworten, bis der Server den Abbruch bestätigt hat.</summary>
    public async ValueTask VerwerfeBisBestaetigungAsync()
    {
        // Each pass reads one whole response. Responses that come before the acknowledging DONE
        // are discarded, and NeueAntwort prepares reading the next one.
        while (true)
        {
            await VerwerfeRestAsync(CancellationToken.None).ConfigureAwait(false);
            if (_bestaetigt) break;
            _leitung.NeueAntwort();
        }
    }

    /// <summary>Das nächste Token.</summary>
    private TdsSchritt? Token(ref TdsCursor c)
    {
        byte b = c.Byte();
        switch (b)
        {
            case 0x81:
                { // COLMETADATA
                    TdsSpalte[]? s = LiesSpalten(ref c);
                    // A COLMETADATA of 0xFFFF comes back as null and is consumed without replacing
                    // the current column description.
                    if (c.Fehlt || s is null) return default;
                    _tabellen.Clear();
                    Spalten = s;
                    // Platz only grows the row buffers, so they are reused across result sets with
                    // fewer columns.
                    Platz(s.Length);
                    return TdsSchritt.Spalten;
                }
            case 0xD1 or 0xD2:
                {
                    if (Spalten is null)
                    {
                        c.Pruefe(false, "Zeile ohne Spaltenbeschreibung");
                        return default;
                    }
                    LiesZeile(ref c, Spalten, b == 0xD2);
                    return c.Fehlt ? (TdsSchritt?)null : TdsSchritt.Zeile;
                }
            case 0xAA or 0xAB:
                {
                    TdsCursor t = c.Teil(c.U16());
                    // If the length prefix itself is missing, wait for more data. A short body
                    // inside a complete length is treated as corrupt below.
                    if (c.Fehlt) return default;
                    // ERROR (0xAA) und INFO (0xAB).
                    int meldung = t.I32();
                    byte stufe = t.Byte();
                    byte status = t.Byte();
                    string text;
                    string? sqlstate;
                    if (_sitzung.ServerProgramm == "WellavikSQL" || _sitzung.ServerProgramm.Length == 0 && _sitzung.IstWellavikSql)
                        (text, sqlstate) = TdsError.TrenneSqlstate(t.Unicode(t.U16()));
                    else
                    {
                        text = t.Unicode(t.U16());
                        sqlstate = null;
                    }

                    TdsError meldungNeu = new(meldung, stufe, status, text, t.Unicode(t.Byte()),
                        t.Unicode(t.Byte()), t.I32(), sqlstate);
                    if (t.Fehlt) throw TdsFehler.Unlesbar("Meldung kürzer als angegeben");
                    FehlerGesehen |= b == 0xAA;
                    // In a counted batch the section index is the number of statement boundaries
                    // closed so far. It is 0 for a single section and -1 when sections are not
                    // counted.
                    meldungNeu.Abschnitt = _abschnittMax > 1 ? _grenzen : _abschnittMax == 1 ? 0 : -1;
                    if (b == 0xAA && _abschnittMax > 0 && FehlerAbschnitte.Count < FehlerDeckel)
                        FehlerAbschnitte.Add(meldungNeu.Abschnitt);
                    // Whatever goes to the callback is not also kept in Fehler; the list stays
                    // capped at FehlerDeckel.
                    if (b == 0xAB || _sitzung.FehlerAlsMeldung && meldungNeu.Class < 20)
                        // Meldungen an den Aufrufer statt aufgehoben.
                        _sitzung.Meldung?.Invoke(meldungNeu);
                    else if (Fehler.Count < FehlerDeckel)
                        Fehler.Add(meldungNeu);
                    return default;
                }
            case 0xE3:
                {
                    TdsCursor t = c.Teil(c.U16());
                    if (!c.Fehlt) Umgebung(ref t);
                    return default;
                }
            case 0xFD or 0xFE or 0xFF:
                // DONE, DONEPROC und DONEINPROC.
                {
                    ushort flags = c.U16();
                    ushort cmd = c.U16();
                    long rowcount = c.I64();
                    if (c.Fehlt) return default;
                    // Once the attention acknowledgement is set, it stays set until Beginne; later
                    // DONEs cannot clear it.
                    _bestaetigt |= (flags & StatusAttention) != 0;
                    Spur?.Add(string.Create(CultureInfo.InvariantCulture, $"{(b == 0xFE ? "DONEPROC" : b == 0xFD ? "DONE" : "DONEINPROC")} status=0x{flags:X} befehl={cmd} zeilen={rowcount}"));
                    // Rows are counted only when the count bit 0x0010 is set, never for DONEPROC,
                    // and never for SELECT. Math.Max turns the -1 "none yet" into 0 first: -1,
                    // then 5 gives 5, then 3 gives 8.
                    if ((flags & 0x0010) != 0 && b != 0xFE && cmd != BefehlSelect)
                        ZeilenBetroffen = Math.Max(ZeilenBetroffen, 0) + rowcount;

                    if (_abschnittMax > 0)
                    {
                        if ((flags & 0x0010) != 0 && b != 0xFE && cmd != BefehlSelect)
                        {
                            _grenze.Zaehle(rowcount);
                            _proc.Zaehle(rowcount);
                        }
                        // DONEPROC closes a procedure section. With the RPC-in-batch flag it also
                        // closes a statement section, because the boundaries then come only from
                        // procedures.
                        if (b == 0xFE)
                        {
                            _procs++;
                            Schliesse(_proc, _procListe, _abschnittMax);
                            // Eine Prozedur im Stapel schliesst auch einen Anweisungsabschnitt.
                            if (_abschnittMax > 1 && (flags & StatusRpcImStapel) != 0)
                            {
                                _grenzen++;
                                Schliesse(_grenze, _grenzListe, _abschnittMax - 1);
                            }
                        }
                    }
                    // After any DONE variant a row needs a fresh COLMETADATA; otherwise it is
                    // rejected as a row without a column description.
                    Spalten = null;
                    return TdsSchritt.Abschluss;
                }
            case 0x79: // RETURNSTATUS: der Rückgabewert einer ausgeführten gespeicherten Prozedur.
                {
                    int status = c.I32();
                    if (!c.Fehlt)
                    {
                        Spur?.Add(string.Create(CultureInfo.InvariantCulture, $"RETURNSTATUS {status}"));
                        Rueckgabestatus = status;
                        _grenze.Status = _proc.Status = status;
                    }
                    return default;
                }
            case 0xAC: // RETURNVALUE: Nummer, Name, Typinfo und Wert eines OUTPUT-Parameters.
                {
                    int nummer = c.U16();
                    string name = c.Unicode(c.Byte());
                    c.Weiter(7); // status, benutzertyp, merkmale
                    TdsSpalte stelle = new() { Name = name };
                    TdsTypen.LiesTypinfo(ref c, c.Byte(), stelle);
                    TdsTypen.LiesWert(ref c, stelle, out int stelleWert, out int laenge, out byte[]? wert);
                    if (c.Fehlt) return default;
                    // A large value arrives as its own array; otherwise it is read from this
                    // token's data at stelleWert.
                    object? ergebnis = laenge < 0 ? null
                        : wert is not null ? TdsTypen.Wert(stelle, wert)
                        : TdsTypen.Wert(stelle, c.Daten.Slice(stelleWert, laenge));
                    // The cap is checked before adding, so Ausgaben never holds more than
                    // AusgabenDeckel values.
                    if (Ausgaben.Count >= AusgabenDeckel)
                        throw TdsFehler.Unlesbar($"mehr als {AusgabenDeckel} OUTPUT-Werte in einer Antwort");
                    TdsAusgabe ausgabe = new(nummer, name, ergebnis);
                    Ausgaben.Add(ausgabe);
                    if (_abschnittMax > 0)
                    {
                        _grenze.Gib(ausgabe);
                        _proc.Gib(ausgabe);
                    }
                    return default;
                }
            case 0xAD: // LOGINACK
                {
                    TdsCursor t = c.Teil(c.U16());
                    if (c.Fehlt) return default;
                    t.Weiter(5); // interface, tds-version
                    string programm = t.Unicode(t.Byte());
                    byte major = t.Byte(), minor = t.Byte();
                    // The build number is read high byte first. For example, major 16, minor 0 and
                    // build 4135 become "16.00.4135".
                    int build = t.Byte() << 8 | t.Byte();
                    if (t.Fehlt) throw TdsFehler.Unlesbar("LOGINACK kürzer als angegeben");
                    _sitzung.ServerProgramm = programm;
                    _sitzung.ServerVersion = string.Create(CultureInfo.InvariantCulture, $"{major:00}.{minor:00}.{build:0000}");
                    return default;
                }
            case 0xA4: // TABNAME: die Tabellen, auf die sich COLINFO bezieht.
                {
                    TdsCursor t = c.Teil(c.U16());
                    if (!c.Fehlt) LiesTabellennamen(ref t);
                    return default;
                }
            case 0xA5: // COLINFO: Herkunft der Spalten (Tabelle, Umbenennung).
                {
                    TdsCursor t = c.Teil(c.U16());
                    if (!c.Fehlt) LiesSpalteninfo(ref t);
                    return default;
                }
            case 0xA9: // ORDER: die Spalten des ORDER BY; gelesen, unverwendet.
                c.Weiter(c.U16());
                return default;
            case 0xED: // SSPI: eine Stufe der Anmeldeaushandlung.
                {
                    TdsCursor t = c.Teil(c.U16());
                    if (!c.Fehlt) Sspi = t.Daten.ToArray();
                    return default;
                }
            case 0xEE: // FEDAUTHINFO: STS-URL und SPN des geforderten Zugriffsschlüssels.
                {
                    int laenge = c.I32Laenge();
                    c.Pruefe(laenge <= FedAuthInfoDeckel, $"FEDAUTHINFO mit {laenge} Byte");
                    TdsCursor t = c.Teil(laenge);
                    if (!c.Fehlt) FedAuthInfo = LiesFedAuthInfo(t.Daten);
                    return default;
                }
            case 0xE4: // SESSIONSTATE: gelesen, unverwendet.
                c.Weiter(c.I32Laenge());
                return default;
            case 0xAE: // FEATUREEXTACK: Bestätigung je angekündigtem Merkmal.
                for (byte merkmal = c.Byte(); !c.Fehlt && merkmal != 0xFF; merkmal = c.Byte())
                {
                    c.Weiter(c.I32Laenge());
                    // Only identifiers below 64 fit the 64-bit mask; higher ones are skipped but
                    // still read past.
                    if (!c.Fehlt && merkmal < 64) _bestaetigteFeatures |= 1UL << merkmal;
                }
                return default;
            default:
                c.Pruefe(false, $"unbekanntes Token 0x{b:X2}");
                return default;
        }
    }

    /// <summary>Den eben abgelaufenen Abschnitt in die Liste einsetzen, bis der Deckel voll ist, Rest verwerfen.</summary>
    private static void Schliesse(Strecke strecke, List<TdsAbschnitt> liste, int deckel)
    {
        // Sections past the cap are dropped, but the strecke is still reset so the next section
        // starts from zero.
        if (liste.Count < deckel) liste.Add(strecke.Nimm());
        else strecke.Leere();
    }

    /// <summary>Die Tabellennamen eines TABNAME-Tokens lesen.</summary>
    private void LiesTabellennamen(ref TdsCursor t)
    {
        while (t.Rest > 0)
        {
            byte teile = t.Byte();
            t.Pruefe(teile >= 1 && teile <= 4, $"TABNAME mit {teile} Namensteilen");
            // The cap is checked before each add, so at most 255 names are kept.
            t.Pruefe(_tabellen.Count < MaxTabellen, "TABNAME mit mehr als 255 Tabellen");
            string[] name = new string[teile];
            for (int i = 0; i < teile && !t.Fehlt; i++)
            {
                ushort laenge = t.U16();
                t.Pruefe(laenge <= 128, $"TABNAME mit einem Namensteil von {laenge} Zeichen");
                name[i] = t.Unicode(laenge);
            }
            if (t.Fehlt) throw TdsFehler.Unlesbar("TABNAME kürzer als angegeben");
            _tabellen.Add(name);
        }
        // Schon beschriebene Spalten erhalten ihre Tabellennamen nachträglich; Nummern sind 1-basiert.
        if (Spalten is { } spalten) foreach (TdsSpalte s in spalten) s.Tabelle = Tabelle(s.Tabellennummer);
    }

    /// <summary>Die Spaltenherkunft eines COLINFO-Tokens in die Spalten des Abschnitts einsetzen.</summary>
    private void LiesSpalteninfo(ref TdsCursor t)
    {
        TdsSpalte[]? spalten = Spalten;
        t.Pruefe(spalten is not null, "COLINFO ohne Spaltenbeschreibung");
        while (t.Rest > 0)
        {
            byte nummer = t.Byte();
            byte tabellennummer = t.Byte();
            byte status = t.Byte(); // Bit 4 Ausdruck, 8 Schlüsselteil, 16 versteckt, 32 mit Basisnamen.
            string? basisname = (status & StatusAndererName) != 0 ? t.Unicode(t.Byte()) : null;
            if (t.Fehlt) throw TdsFehler.Unlesbar("COLINFO kürzer als angegeben");
            // COLINFO column numbers are 1-based and must lie within the current description.
            if (nummer < 1 || nummer > spalten!.Length)
                throw TdsFehler.Unlesbar($"COLINFO nennt die Spalte {nummer}, die Menge hat {spalten!.Length}");
                TdsSpalte stelle = spalten[nummer - 1];
            stelle.HatSpalteninfo = true;
            stelle.Tabellennummer = tabellennummer;
            stelle.Tabelle = Tabelle(tabellennummer);
            stelle.Ausdruck = (status & 0b00000100) != 0;
            stelle.Schluessel = (status & 0b00001000) != 0;
            stelle.Versteckt = (status & 0b00010000) != 0;
            stelle.Umbenannt = basisname is not null;
            stelle.Basisname = basisname;
        }
    }

    /// <summary>Der Name der Tabelle mit der angegebenen Nummer (1-basiert).</summary>
    private string[]? Tabelle(byte nummer)
        => nummer >= 1 && nummer <= _tabellen.Count ? _tabellen[nummer - 1] : null;

    /// <summary>Die Spaltenbeschreibung eines COLMETADATA-Tokens.</summary>
    private static TdsSpalte[]? LiesSpalten(ref TdsCursor c)
    {
        ushort zahl = c.U16();
        // 0xFFFF: keine Spaltenbeschreibung.
        if (c.Fehlt || zahl == 0xFFFF) return null;
        c.Pruefe(zahl > 0 && zahl <= Spaltendeckel, $"{zahl} Spalten");
        TdsSpalte[] spalten = new TdsSpalte[zahl];

        for (int i = 0; i < zahl && !c.Fehlt; i++)
        {
            uint benutzer = (uint)c.I32();
            ushort merkmal = c.U16();
            TdsSpalte stelle = new() { Nullbar = (merkmal & 1) != 0, Merkmale = merkmal, Benutzertyp = benutzer };

            byte typ = c.Byte();
            TdsTypen.LiesTypinfo(ref c, typ, stelle);
            // Only the text, ntext and image types carry a table name between the type info and
            // the column name.
            if (typ is 0x22 or 0x23 or 0x63)
            {
                // Text-, NText- und Image-Spalten nennen nach der Typinfo ihre Tabelle.
                byte teile = c.Byte();
                List<string> tabelle = new(teile);
                for (; teile > 0 && !c.Fehlt; teile--)
                {
                    ushort zeichen = c.U16();
                    c.Pruefe(zeichen <= 128, $"Tabellenname mit einem Teil von {zeichen} Zeichen");
                    tabelle.Add(c.Unicode(zeichen));
                }
                // A table name with zero parts is stored as null rather than an empty array.
                stelle.TextTabelle = tabelle.Count == 0 ? null : [.. tabelle];
            }
            stelle.Name = c.Unicode(c.Byte());
            spalten[i] = stelle;
        }
        return spalten;
    }

    /// <summary>Die Werte einer Zeile lesen, mit Nullmaske bei NBCROW.</summary>
    private void LiesZeile(ref TdsCursor c, TdsSpalte[] spalten, bool mitNullmaske)
    {
        ReadOnlySpan<byte> nullmaske = mitNullmaske ? c.Bytes((spalten.Length + 7) / 8) : [];
        for (int i = 0; i < spalten.Length && !c.Fehlt; i++)
        {
            // The null mask is LSB-first, one bit per column. With 10 columns it takes 2 bytes,
            // and column 9 is bit 1 of byte 1.
            if (mitNullmaske && (nullmaske[i >> 3] & 1 << (i & 7)) != 0)
            {
                // Clearing _gross stops a large value from an earlier row leaking into Wert.
                _laenge[i] = -1;
                _gross[i] = null;
            }
            else TdsTypen.LiesWert(ref c, spalten[i], out _stelle[i], out _laenge[i], out _gross[i]);
        }
    }

    /// <summary>Eine Änderung der Sitzungsumgebung (ENVCHANGE) übernehmen.</summary>
    private void Umgebung(ref TdsCursor t)
    {
        byte art = t.Byte();
        // ENVCHANGE 17 and 18 end the transaction, so the transaction id is reset before the
        // switch, which has no case for them.
        if (art is 17 or 18) _sitzung.Transaktion = 0;
        switch (art)
        {
            case 1: // DATABASE
                string datenbank = t.Unicode(t.Byte());
                if (!t.Fehlt) _sitzung.Datenbank = datenbank;
                break;
            case 2: // LANGUAGE
                break;
            case 3: // CHARSET
                break;
            case 4: // PACKETSIZE
                string paket = t.Unicode(t.Byte());
                // NumberStyles.None rejects signs and whitespace. A value that cannot be parsed,
                // or lies outside 512..32767, leaves the packet size unchanged.
                if (!int.TryParse(paket, NumberStyles.None,
                        CultureInfo.InvariantCulture, out int wert) || wert is < 512 or > 32767) break;
                _leitung.Paketgroesse = wert;
                break;
            case 5: // SORTLOCALEID
                break;
            case 6: // SORTFLAGS
                break;
            case 7: // SQL-COLLATION
                ReadOnlySpan<byte> sort = t.Bytes(t.Byte());
                if (!t.Fehlt) _sitzung.SetzeSortierung(sort);
                break;
            case 8: // BEGIN-TRANSACTION
                // Only an 8-byte transaction descriptor is taken; any other length leaves the
                // transaction unchanged.
                if (t.Byte() != 8) break;
                ReadOnlySpan<byte> transaktion = t.Bytes(8);
                if (!t.Fehlt) _sitzung.Transaktion = BinaryPrimitives.ReadInt64LittleEndian(transaktion);
                break;
            case 9: // COMMIT-TRANSACTION
            case 10: // ROLLBACK-TRANSACTION
                _sitzung.Transaktion = 0;
                break;
            case 13: // FAILOVER PARTNER
                string partner = t.Unicode(t.Byte());
                // An empty partner name is stored as null.
                if (!t.Fehlt) _sitzung.FailoverPartner = partner.Length > 0 ? partner : null;
                break;
            case 20: // ROUTING
                throw new TdsException("Der Server verlangt die Weiterleitung an einen anderen Server: Weiterleitung (ENVCHANGE 20) wird nicht unterstützt (Roadmap K3c).");
            default:
                break;
        }
        // The check runs after the switch, so every branch that reads past the end fails here. A
        // value read before that point may already have been applied.
        if (t.Fehlt) throw TdsFehler.Unlesbar("ENVCHANGE kürzer als angegeben");
    }

    /// <summary>Die Puffer für die Werte einer Zeile auf die Spaltenzahl vergrössern.</summary>
    private void Platz(int spalten)
    {
        if (_stelle.Length < spalten)
        {
            _stelle = new int[spalten];
            _laenge = new int[spalten];
            _gross = new byte[spalten][];
        }
    }

    /// <summary>Was ein Abschnitt seit seiner Eröffnung mitgezählt hat: Rückgabestatus, OUTPUT-Werte und Zeilen.</summary>
    private sealed class Strecke
    {
        public int? Status;
        public List<TdsAusgabe>? Ausgaben;
        /// <summary>
        /// -1 means no count arrived; Zaehle turns it into 0 before adding.
        /// </summary>
        public long Zeilen = -1;

        /// <summary>Zeilen hinzuzählen.</summary>
        public void Zaehle(long zeilen) => Zeilen = Math.Max(Zeilen, 0) + zeilen;

        /// <summary>Einen OUTPUT-Wert einsetzen.</summary>
        public void Gib(TdsAusgabe ausgabe) => (Ausgaben ??= []).Add(ausgabe);

        public void Leere()
        {
            Status = null;
            Ausgaben?.Clear();
            Zeilen = -1;
        }

        public TdsAbschnitt Nimm()
        {
            // Nimm hands over its list and drops the reference, so later Gib calls start a new
            // list. That is why Leere may clear a list in place without touching handed-out
            // sections.
            TdsAbschnitt abschnitt = new(Status, Ausgaben ?? [], Zeilen);
            Status = null;
            Ausgaben = null;
            Zeilen = -1;
            return abschnitt;
        }

        /// <summary>
        /// The list is copied because the running section can still receive values after this call.
        /// </summary>
        public TdsAbschnitt Schau() => new(Status, Ausgaben is null ? [] : [.. Ausgaben], Zeilen);
    }
}
