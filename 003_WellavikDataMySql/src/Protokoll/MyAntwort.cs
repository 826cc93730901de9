using System;
using System.Buffers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.Data.Gemeinsam;

namespace Wellavik.Data.MySql.Protokoll;

/// <summary>Die Antwort auf einen Befehl: die Folge der Ergebnismengen und die Zeilen der gerade laufenden, gelesen von der <see cref = "MyLeitung" />. Verlangt der Server eine lokale Datei (<c>LOAD DATA LOCAL</c>), sendet die Antwort sie aus der <see cref = "MyDateiquelle" />.</summary>
internal sealed class MyAntwort
{
    /// <summary>Die höchste Spaltenzahl, die eine Ergebnismenge haben darf.</summary>
    public const int Spaltendeckel = 65535;

    /// <summary>Die Größe der Stücke, in denen eine lokale Datei an den Server geht.</summary>
    internal const int Dateistueck = 64 * 1024;

    private readonly MyLeitung _leitung;
    private readonly MySitzung _sitzung;
    private readonly MyLesart _lesart;
    private Stand _stand;
    private int _gelesen;

    // Die laufende Zeile: die Stelle im Paket und die Länge je Spalte, -1 für NULL. Dazu die Kopie eines Pakets, wenn eine Zeile über den nächsten Paketabruf hinaus gebraucht wird.
    private int[] _start = [];
    private int[] _laenge = [];
    private byte[] _kopie = [];
    private readonly bool _ausgaben;
    private int _kopieLaenge;
    private bool _ausKopie;
    private bool _kopieWartet;
    private bool _paketOffen;
    // Die laufende Menge enthält die Ausgabeparameter einer Prozedur.
    private bool _ausgabeMenge;
    private readonly MyDateiquelle _dateien;
    // Der Name der lokalen Datei, die der Server verlangt hat und die noch zu senden ist.
    private string _verlangt;

    /// <summary>Die Spalten der laufenden Ergebnismenge.</summary>
    public MySpalte[] Spalten { get; private set; } = [];

    public MyAntwort(MyLeitung leitung, MySitzung sitzung, MyFrist frist, MyLesart lesart, bool binaer, bool ausgaben = false, MyDateiquelle dateien = null)
    {
        _dateien = dateien;
        _leitung = leitung;
        _sitzung = sitzung;
        Frist = frist;
        _lesart = lesart;
        Binaer = binaer;
        _ausgaben = ausgaben;
    }

    /// <summary>Die Frist, unter der die Antwort gelesen und eine lokale Datei gesendet wird.</summary>
    public MyFrist Frist { get; }

    /// <summary>Die Zeilen kommen im Binärprotokoll (<c>COM_STMT_EXECUTE</c>) statt im Textprotokoll (<c>COM_QUERY</c>).</summary>
    public bool Binaer { get; }

    /// <summary>Die Summe der betroffenen Zeilen aus den OK-Paketen; null, solange keines kam.</summary>
    public ulong? Betroffen { get; private set; }

    /// <summary>Die zuletzt vom Server vergebene Kennung.</summary>
    public long LetzteId { get; private set; }

    /// <summary>Die Anzahl der Warnungen.</summary>
    public int Warnungen { get; private set; }

    /// <summary>Das zuletzt gelesene OK-Paket.</summary>
    public MyOk Ende { get; private set; }

    /// <summary>Der Fehler, mit dem der Server geantwortet hat.</summary>
    public MySqlException Fehler { get; private set; }

    /// <summary>Die Ausnahme eines Abbruchs, die am Ende der Antwort bereitsteht.</summary>
    public Exception Abbruchausnahme { get; private set; }

    /// <summary>Die Antwort ist vollständig gelesen.</summary>
    public bool ZuEnde => _stand == Stand.Ende;

    /// <summary>Das nächste Ereignis aus den schon empfangenen Bytes, ohne zu warten; false, wenn dafür weitere Daten nötig sind.</summary>
    public bool Versuche(out MyEreignis ereignis)
    {
        while (true)
        {
            // Eine verlangte lokale Datei sendet erst NaechstesAsync.
            if (_verlangt is not null)
            {
                // A requested file is sent only by NaechstesAsync, so this synchronous path never
                // does file or network I/O. The event value is meaningless whenever false is
                // returned.
                ereignis = MyEreignis.Menge;
                return false;
            }
            if (_stand == Stand.Ende)
            {
                ereignis = MyEreignis.Ende;
                return true;
            }
            if (_stand == Stand.Nachspann)
            {
                // After the final OK already reported Ende, the next call reports Ende once more
                // and settles the state.
                _stand = Stand.Ende;
                ereignis = MyEreignis.Ende;
                return true;
            }
            // A row held back in the copy is delivered before the packet that is still waiting in
            // the receive buffer.
            if (_kopieWartet)
            {
                _kopieWartet = false;
                _ausKopie = true;
                ereignis = MyEreignis.Zeile;
                return true;
            }
            _ausKopie = false;
            if (_paketOffen)
            {
                // Das Paket liegt noch im Empfangsraum und wird jetzt verarbeitet.
                _paketOffen = false;
                // Null means the packet was consumed without an event, so the loop goes on to the
                // next one.
                if (Verarbeite() is { } ausOffenemPaket)
                {
                    ereignis = ausOffenemPaket;
                    return true;
                }
                continue;
            }
            if (!_leitung.VersuchePaket())
            {
                ereignis = MyEreignis.Menge;
                return false;
            }
            Frist.Zaehle();
            if (Verarbeite() is { } verarbeitet)
            {
                ereignis = verarbeitet;
                return true;
            }
        }
    }

    /// <summary>Das nächste Ereignis; liest bei Bedarf weiter und sendet eine vom Server verlangte lokale Datei.</summary>
    public async ValueTask<MyEreignis> NaechstesAsync(CancellationToken abbruch)
    {
        while (true)
        {
            if (Versuche(out var ereignis))
            {
                return ereignis;
            }
            if (_verlangt is { } name)
            {
                _verlangt = null;
                await SendeDateiAsync(name, abbruch).ConfigureAwait(false);
                continue;
            }
            await Frist.LiesAsync(_leitung, abbruch).ConfigureAwait(false);
            // A fresh packet replaced the receive buffer, so rows are read from there again.
            _ausKopie = false;
            if (Verarbeite() is { } verarbeitet)
            {
                return verarbeitet;
            }
        }
    }

    /// <summary>Diese Spalte ist NULL.</summary>
    public bool IstNull(int spalte) => _laenge[spalte] < 0;

    /// <summary>Die Bytes des Werts dieser Spalte in der laufenden Zeile.</summary>
    public ReadOnlySpan<byte> Wert(int spalte) => Zeilenbytes.Slice(_start[spalte], _laenge[spalte]);

    /// <summary>Vermisst die laufende Zeile: Stelle und Länge jeder Spalte.</summary>
    public void Vermesse()
    {
        if (Binaer)
        {
            VermesseBinaer(Zeilenbytes);
        }
        else
        {
            VermesseText(Zeilenbytes);
        }
    }

    // Die Bytes der laufenden Zeile: aus der Kopie oder aus dem Empfangsraum.
    private ReadOnlySpan<byte> Zeilenbytes => _ausKopie ? _kopie.AsSpan(0, _kopieLaenge) : _leitung.Inhalt;

    private MyEreignis? Verarbeite()
    {
        var inhalt = _leitung.Inhalt;
        switch (_stand)
        {
            case Stand.Kopf:
                return Kopf(inhalt);
            case Stand.Spalten:
                // Once the last column is read, the EOF protocol still expects an EOF packet.
                // Without it, a result set requested with output parameters goes into the preview
                // states.
                Spalten[_gelesen++] = MySpalte.Lies(inhalt, _lesart);
                if (_gelesen < Spalten.Length)
                {
                    return null;
                }
                if (!_sitzung.OhneEof)
                {
                    _stand = Stand.SpaltenEof;
                    return null;
                }
                if (_ausgaben)
                {
                    Bereite();
                    _stand = Stand.Vorschau1;
                    return null;
                }
                return MengeBeginnt();
            case Stand.SpaltenEof:
                if (!MyPakete.IstEnde(inhalt))
                {
                    throw MyFehler.Unlesbar("nach den Spaltendefinitionen fehlt das EOF-Paket");
                }
                var (_, status) = MyPakete.LiesEof(inhalt);
                // With EOF packets, the status after the columns already shows whether this set
                // holds the output parameters.
                _ausgabeMenge = (status & MyStatus.AusgabeParameter) != 0;
                if (_ausgaben && _ausgabeMenge)
                {
                    Bereite();
                    _stand = Stand.AusgabeZeile;
                    return null;
                }
                return MengeBeginnt();
            case Stand.Zeilen:
                return Zeilenpaket(inhalt);
            case Stand.AusgabeZeile:
                if (IstFehler(inhalt))
                {
                    return Zeilenpaket(inhalt);
                }
                if (MyPakete.IstEnde(inhalt))
                {
                    throw MyFehler.Unlesbar("die Menge der OUT-Parameter hat keine Zeile");
                }
                // The row is copied because the end packet that follows overwrites the receive
                // buffer before the row is handed out.
                Kopiere(inhalt);
                _stand = Stand.AusgabeEnde;
                return null;
            case Stand.AusgabeEnde:
                if (IstFehler(inhalt))
                {
                    return Zeilenpaket(inhalt);
                }
                if (!MyPakete.IstEnde(inhalt))
                {
                    throw MyFehler.Unlesbar("die Menge der OUT-Parameter hat mehr als eine Zeile");
                }
                MengeEndet(inhalt);
                _ausKopie = true;
                return MyEreignis.Ausgabe;
            case Stand.Vorschau1:
                // Ohne EOF-Pakete zeigt erst das Ende der Menge, ob sie die Ausgabeparameter enthält; darum wird die erste Zeile zurückgehalten.
                if (IstFehler(inhalt))
                {
                    return Zeilenpaket(inhalt);
                }
                if (MyPakete.IstEnde(inhalt))
                {
                    if ((MyPakete.LiesOk(inhalt, _sitzung.Faehigkeiten).Status & MyStatus.AusgabeParameter) != 0)
                    {
                        _ausgabeMenge = true;
                        _stand = Stand.AusgabeZeile;
                        return null;
                    }
                    // The set is empty. Menge is reported now, and the end packet stays open, so
                    // the next call reports it as MengeFertig.
                    _stand = Stand.Zeilen;
                    _paketOffen = true;
                    return MyEreignis.Menge;
                }
                Kopiere(inhalt);
                _stand = Stand.Vorschau2;
                return null;
            case Stand.Vorschau2:
                if (MyPakete.IstEnde(inhalt) && (MyPakete.LiesOk(inhalt, _sitzung.Faehigkeiten).Status & MyStatus.AusgabeParameter) != 0)
                {
                    MengeEndet(inhalt);
                    _ausKopie = true;
                    return MyEreignis.Ausgabe;
                }
                // This is an ordinary set. With rows A and B, the events are Menge, then A from
                // the copy, then B from the still-open packet.
                _stand = Stand.Zeilen;
                _kopieWartet = true;
                _paketOffen = true;
                return MyEreignis.Menge;
            default:
                throw MyFehler.Unlesbar("ein Paket nach dem Ende der Antwort");
        }
    }

    private async ValueTask SendeDateiAsync(string name, CancellationToken abbruch)
    {
        // Null from Oeffne means this command does not allow the file. Only a stream opened here,
        // marked by eigen, is disposed.
        var (quelle, eigen) = _dateien.Oeffne(name) ?? throw new MySqlException($"Der Server verlangt die lokale Datei \"{name}\", die dieser Befehl nicht freigibt (LOAD DATA LOCAL); die Verbindung wird geschlossen.");
        var puffer = ArrayPool<byte>.Shared.Rent(Dateistueck);
        try
        {
            int gelesen;
            do
            {
                gelesen = 0;
                // Each chunk is filled completely before it is sent, and a short chunk ends the
                // loop. 150 KiB goes out as 64, 64 and 22 KiB. Exactly 128 KiB ends with a read of
                // zero. An empty file sends only the closing empty packet.
                while (gelesen < Dateistueck)
                {
                    // The pooled buffer can be longer than Dateistueck; only that much is ever
                    // used.
                    var n = await quelle.ReadAsync(puffer.AsMemory(gelesen, Dateistueck - gelesen), abbruch).ConfigureAwait(false);
                    if (n == 0)
                    {
                        break;
                    }
                    gelesen += n;
                }
                if (gelesen == 0)
                {
                    break;
                }
                await Frist.SendeAsync(_leitung, puffer.AsMemory(0, gelesen), false, abbruch).ConfigureAwait(false);
            }
            while (gelesen >= Dateistueck);
            // Das Ende der Datei meldet ein leeres Paket.
            await Frist.SendeAsync(_leitung, ReadOnlyMemory<byte>.Empty, false, abbruch).ConfigureAwait(false);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(puffer);
            if (eigen)
            {
                await quelle.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    private MyEreignis? Kopf(ReadOnlySpan<byte> inhalt)
    {
        if (inhalt.IsEmpty)
        {
            throw MyFehler.Unlesbar("ein leeres Paket als Antwort auf eine Anfrage");
        }
        switch (inhalt[0])
        {
            case MyPakete.Ok:
                var ok = MyPakete.LiesOk(inhalt, _sitzung.Faehigkeiten);
                _sitzung.Merke(in ok);
                Ende = ok;
                // With several statements, the affected rows add up across the OK packets. An id
                // of zero leaves an earlier one in place.
                Betroffen = (Betroffen ?? 0) + ok.BetroffeneZeilen;
                if (ok.LetzteId != 0)
                {
                    LetzteId = (long)ok.LetzteId;
                }
                Warnungen = ok.Warnungen;
                // The more-results flag sends the reader back to the header for the next result.
                _stand = (ok.Status & MyStatus.WeitereErgebnisse) != 0 ? Stand.Kopf : Stand.Nachspann;
                Bereit();
                return MyEreignis.Ende;
            case MyPakete.Err:
                Fehler = MyPakete.LiesFehler(inhalt);
                _stand = Stand.Ende;
                Bereit();
                // An error in place of the header reports Abbruch. An error among the rows reports
                // Ende with Fehler set.
                return MyEreignis.Abbruch;
            case MyPakete.LokaleDatei:
                // Der Server verlangt eine lokale Datei; gesendet wird sie in NaechstesAsync.
                if (_dateien is null || (_sitzung.Faehigkeiten & MyFaehigkeit.LokaleDateien) == 0)
                {
                    throw MyFehler.Unlesbar("der Server verlangt eine lokale Datei (LOAD DATA LOCAL), obwohl der Client CLIENT_LOCAL_FILES nicht gesetzt hat");
                }
                // The file name is the rest of the packet after the 0xFB byte, decoded as UTF-8.
                _verlangt = Encoding.UTF8.GetString(inhalt[1..]);
                return null;
            default:
                var leser = new MyLeser(inhalt, "Spaltenzahl");
                // The column count is capped at 65535, and the packet must hold nothing after it.
                var spaltenzahl = leser.LaengeKodiertInt(Spaltendeckel);
                leser.PruefeEnde();
                if (spaltenzahl == 0)
                {
                    throw MyFehler.Unlesbar("eine Ergebnismenge mit 0 Spalten");
                }
                Spalten = new MySpalte[spaltenzahl];
                _gelesen = 0;
                _stand = Stand.Spalten;
                return null;
        }
    }

    private MyEreignis MengeBeginnt()
    {
        Bereite();
        _stand = Stand.Zeilen;
        return MyEreignis.Menge;
    }

    /// <summary>
    /// The arrays only ever grow and are reused across sets, so they can be longer than Spalten.
    /// </summary>
    private void Bereite()
    {
        var n = Spalten.Length;
        if (_start.Length < n)
        {
            _start = new int[n];
            _laenge = new int[n];
        }
    }

    private static bool IstFehler(ReadOnlySpan<byte> inhalt) => inhalt.Length > 0 && inhalt[0] == MyPakete.Err;

    private void Kopiere(ReadOnlySpan<byte> inhalt)
    {
        if (_kopie.Length < inhalt.Length)
        {
            // The copy is at least 256 bytes and only grows, so small rows do not reallocate.
            _kopie = new byte[Math.Max(inhalt.Length, 256)];
        }
        inhalt.CopyTo(_kopie);
        _kopieLaenge = inhalt.Length;
    }

    private MyEreignis Zeilenpaket(ReadOnlySpan<byte> inhalt)
    {
        if (inhalt.Length > 0 && inhalt[0] == MyPakete.Err)
        {
            Fehler = MyPakete.LiesFehler(inhalt);
            _stand = Stand.Ende;
            Bereit();
            return MyEreignis.Ende;
        }
        if (!MyPakete.IstEnde(inhalt))
        {
            return MyEreignis.Zeile;
        }
        MengeEndet(inhalt);
        return MyEreignis.MengeFertig;
    }

    private void MengeEndet(ReadOnlySpan<byte> inhalt)
    {
        MyStatus status;
        if (_sitzung.OhneEof)
        {
            var ok = MyPakete.LiesOk(inhalt, _sitzung.Faehigkeiten);
            _sitzung.Merke(in ok);
            Ende = ok;
            Warnungen = ok.Warnungen;
            status = ok.Status;
        }
        else
        {
            var (warnungen, st) = MyPakete.LiesEof(inhalt);
            _sitzung.Status = st;
            Ende = new(0, 0, st, warnungen, "", null);
            Warnungen = warnungen;
            status = st;
        }
        // Nach einer Menge mit Ausgabeparametern folgt noch das abschließende OK-Paket.
        var binaerNoch = _ausgabeMenge || (status & MyStatus.AusgabeParameter) != 0;
        _ausgabeMenge = false;
        _stand = (status & MyStatus.WeitereErgebnisse) != 0 || binaerNoch ? Stand.Kopf : Stand.Nachspann;
        Bereit();
    }

    /// <summary>Hält die Ausnahme eines Abbruchs bereit, sobald die Antwort zu Ende ist.</summary>
    private void Bereit()
    {
        // The exception is prepared only once the response has reached its end.
        if (Frist.Abbruch is { } abbruch && _stand is Stand.Ende or Stand.Nachspann)
        {
            Abbruchausnahme = abbruch.Bereit(Fehler);
        }
    }

    private void VermesseText(ReadOnlySpan<byte> inhalt)
    {
        var leser = new MyLeser(inhalt, "Zeile");
        for (var spalte = 0; spalte < Spalten.Length; spalte++)
        {
            // 0xFB steht für NULL.
            if (leser.Spitze() == MyLeser.NullMarke)
            {
                // The NULL marker is consumed, so the next column starts after it.
                leser.Byte();
                _laenge[spalte] = -1;
            }
            else
            {
                var laenge = leser.LaengeImRest();
                _start[spalte] = leser.Stelle;
                _laenge[spalte] = laenge;
                leser.Bytes(laenge);
            }
        }
        leser.PruefeEnde();
    }

    private void VermesseBinaer(ReadOnlySpan<byte> inhalt)
    {
        var leser = new MyLeser(inhalt, "Binärzeile");
        var kopf = leser.Byte();
        if (kopf != 0x00)
        {
            throw MyFehler.Unlesbar($"eine Binärzeile beginnt mit 0x{kopf:X2} statt 0x00");
        }
        // Die NULL-Bitmaske der Binärzeile beginnt um zwei Bits versetzt.
        var flaggen = leser.Bytes((Spalten.Length + 9) / 8);
        for (var spalte = 0; spalte < Spalten.Length; spalte++)
        {
            if ((flaggen[(spalte + 2) / 8] & (1 << ((spalte + 2) % 8))) != 0)
            {
                _laenge[spalte] = -1;
                continue;
            }
            var laenge = Spalten[spalte].Typ switch
            {
                MyFeldtyp.Tiny => 1,
                MyFeldtyp.Short or MyFeldtyp.Year => 2,
                MyFeldtyp.Long or MyFeldtyp.Float or MyFeldtyp.Int24 => 4,
                MyFeldtyp.Double or MyFeldtyp.LongLong => 8,
                MyFeldtyp.Timestamp or MyFeldtyp.Date or MyFeldtyp.DateTime or MyFeldtyp.NewDate => 1 + Laengenbyte(ref leser, "eines Datums", 0, 4, 7, 11),
                MyFeldtyp.Time => 1 + Laengenbyte(ref leser, "einer Zeit", 0, 8, 12, 12),
                MyFeldtyp.Null => throw MyFehler.Unlesbar("ein Wert für eine Spalte vom Typ NULL in einer Binärzeile"),
                // Alle übrigen Typen kommen mit vorangestellter Länge.
                _ => leser.LaengeImRest(),
            };
            _start[spalte] = leser.Stelle;
            _laenge[spalte] = laenge;
            leser.Bytes(laenge);
        }
        leser.PruefeEnde();
    }

    private static int Laengenbyte(ref MyLeser leser, string was, params int[] gueltig)
    {
        var laenge = leser.Spitze();
        foreach (var g in gueltig)
        {
            if (laenge == g)
            {
                return laenge;
            }
        }
        throw MyFehler.Unlesbar($"die Länge {laenge} {was} im Paket Binärzeile ist ungültig");
    }

    private enum Stand : byte
    {
        Kopf,
        Spalten,
        SpaltenEof,
        Zeilen,
        Nachspann,
        Ende,
        AusgabeZeile,
        AusgabeEnde,
        Vorschau1,
        Vorschau2,
    }
}
