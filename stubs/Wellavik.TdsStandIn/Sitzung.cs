/*
 * Runs each TDS connection against its own in-memory SQLite database rather than a SQL Server
 * engine, so batch text is executed with SQLite's SQL dialect and semantics, and only login,
 * batches, sp_executesql RPCs, transaction requests and bulk loads are answered.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace Wellavik.TdsStandIn;

/// <summary>
/// Eine Verbindung des Treibers: Anmeldung, dann die Anfragen der Reihe nach gegen eine eigene SQLite-Datenbank
/// im Speicher. Ein eigener Strang liest die Pakete, damit ein ATTENTION auch mitten in einer Antwort ankommt.
/// </summary>
internal sealed partial class Sitzung
{
    private const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    private const int Mehr = 0x01, Fehlerbit = 0x02, Zaehlung = 0x10, Abbruchbit = 0x20, RpcImStapel = 0x80;
    private const int BefehlSelect = 0xC1;
    /// <summary>Die Nummer der Fehler, die der Ersatz selbst meldet (nicht SQLite).</summary>
    private const int EigenerFehler = 50000;
    private const string Programmname = "Wellavik TDS-Ersatz";

    private static int _naechsteSpid = 50;
    private static long _transaktionen;

    private readonly Socket _buchse;
    private readonly string _benutzer, _kennwort;
    private readonly Leitung _leitung;
    private readonly Antwort _antwort;
    private readonly Channel<Nachricht> _eingang = Channel.CreateUnbounded<Nachricht>();
    private SqliteConnection _sqlite = null!;
    private sqlite3 _db = null!;

    /// <summary>1, sobald ein ATTENTION kam und noch nicht in einer laufenden Antwort bestätigt ist.</summary>
    private int _abbruch;
    /// <summary>Wie viele ATTENTION schon in einer laufenden Antwort bestätigt sind (ihre Nachricht folgt noch).</summary>
    private int _quittiert;

    private string _datenbank = "master", _anfangsdatenbank = "master";
    private bool _nurFormat, _ohneZaehlung, _zurueckgenommen;
    private long _transaktion;
    private string? _massenziel;

    public Sitzung(Socket buchse, string benutzer, string kennwort)
    {
        _buchse = buchse;
        _benutzer = benutzer;
        _kennwort = kennwort;
        _leitung = new Leitung(new NetworkStream(buchse, ownsSocket: true)) { Spid = (ushort)Interlocked.Increment(ref _naechsteSpid) };
        _antwort = new Antwort(_leitung);
    }

    public async Task LaufeAsync()
    {
        try
        {
            if (!await AnmeldenAsync()) return;
            _sqlite = new SqliteConnection("Data Source=:memory:");
            _sqlite.Open();
            _db = _sqlite.Handle!;
            RichteEin();
            var leser = LiesAsync();
            await foreach (var nachricht in _eingang.Reader.ReadAllAsync()) await BearbeiteAsync(nachricht);
            await leser;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"SPID {_leitung.Spid}: {e.Message}");
        }
        finally
        {
            _buchse.Dispose();
            _sqlite?.Dispose();
        }
    }

    /// <summary>Liest die Pakete; ein ATTENTION setzt den Abbruch und unterbricht SQLite sofort.</summary>
    private async Task LiesAsync()
    {
        try
        {
            while (await _leitung.LiesAsync() is { } nachricht)
            {
                if (nachricht.Art == 0x06)
                {
                    Volatile.Write(ref _abbruch, 1);
                    raw.sqlite3_interrupt(_db);
                }
                await _eingang.Writer.WriteAsync(nachricht);
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or Protokollfehler) { }
        finally { _eingang.Writer.TryComplete(); }
    }

    /// <summary>Nimmt einen ausstehenden Abbruch an: die laufende Antwort endet mit DONE(attn).</summary>
    private bool Abgebrochen()
    {
        if (Interlocked.Exchange(ref _abbruch, 0) == 0) return false;
        _quittiert++;
        return true;
    }

    // ---- Anmeldung -----------------------------------------------------------------------------

    private async Task<bool> AnmeldenAsync()
    {
        var vor = await _leitung.LiesAsync();
        if (vor is null || vor.Art != 0x12) return false;
        // PRELOGIN: VERSION (Byte 6 = 0), ENCRYPTION = 2 (nicht unterstützt), INSTOPT, MARS = 0.
        (byte Option, byte[] Wert)[] optionen = [(0x00, [16, 0, 0x03, 0xE8, 0, 0]), (0x01, [2]), (0x02, [0]), (0x04, [0])];
        var stelle = optionen.Length * 5 + 1;
        foreach (var (option, wert) in optionen)
        {
            _antwort.Byte(option);
            BinaryPrimitives.WriteUInt16BigEndian(_antwort.Platz(2), (ushort)stelle);
            BinaryPrimitives.WriteUInt16BigEndian(_antwort.Platz(2), (ushort)wert.Length);
            stelle += wert.Length;
        }
        _antwort.Byte(0xFF);
        foreach (var (_, wert) in optionen) _antwort.Bytes(wert);
        await _antwort.EndeAsync();

        var anmeldung = await _leitung.LiesAsync();
        if (anmeldung is null || anmeldung.Art != 0x10) return false;
        var d = anmeldung.Daten;
        string Wort(int i)
        {
            var versatz = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(36 + i * 4));
            var laenge = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(38 + i * 4));
            if (i == 2)
            {
                // Das Kennwort: jedes Byte mit 0xA5 verknüpft und die Halbbytes getauscht, hier rückwärts.
                var bytes = d.AsSpan(versatz, laenge * 2).ToArray();
                for (var b = 0; b < bytes.Length; b++)
                {
                    var x = bytes[b] ^ 0xA5;
                    bytes[b] = (byte)((x << 4) | (x >> 4));
                }
                return Encoding.Unicode.GetString(bytes);
            }
            return Encoding.Unicode.GetString(d, versatz, laenge * 2);
        }
        var benutzer = Wort(1);
        // Integrated (Windows) logins are always refused here, whereas SQL Server can accept them;
        // only the single user name and password passed to the constructor get in, with the name
        // compared case-insensitively.
        var windows = (d[25] & 0x80) != 0;
        if (windows || !string.Equals(benutzer, _benutzer, StringComparison.OrdinalIgnoreCase) || Wort(2) != _kennwort)
        {
            _antwort.Meldung(0xAA, 18456, 1, 14, $"Login failed for user '{benutzer}'.");
            _antwort.Done(Done, Fehlerbit, 0, 0);
            await _antwort.EndeAsync();
            return false;
        }
        var groesse = BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(8));
        groesse = groesse == 0 ? 4096 : Math.Clamp(groesse, 512, 32767);
        var bank = Wort(8);
        _datenbank = _anfangsdatenbank = bank.Length > 0 ? bank : "master";

        _antwort.Umgebung(1, _datenbank, "master");
        _antwort.Umgebung(7, Spaltentyp.Sortierung, []);
        _antwort.Umgebung(2, "us_english", string.Empty);
        // LOGINACK: Schnittstelle 1, TDS 7.4, Programmname, Version 16.0.1000.
        _antwort.Byte(0xAD);
        _antwort.U16(1 + 4 + 1 + Programmname.Length * 2 + 4);
        _antwort.Byte(1);
        _antwort.Bytes([0x74, 0x00, 0x00, 0x04]);
        _antwort.BText(Programmname);
        _antwort.Bytes([16, 0, 0x03, 0xE8]);
        _antwort.Umgebung(4, groesse.ToString(CultureInfo.InvariantCulture), "4096");
        _antwort.Done(Done, 0, 0, 0);
        await _antwort.EndeAsync();
        _leitung.Paketgroesse = groesse;
        return true;
    }

    // ---- Anfragen ------------------------------------------------------------------------------

    /// <summary>Das letzte DONE einer Antwort.</summary>
    private readonly record struct Schluss(byte Token, int Status, int Befehl = 0, long Zeilen = 0);

    private async Task BearbeiteAsync(Nachricht nachricht)
    {
        if (nachricht.Art == 0x06)
        {
            if (_quittiert > 0) { _quittiert--; return; }
            Volatile.Write(ref _abbruch, 0);
            _antwort.Done(Done, Abbruchbit, 0, 0);
            await _antwort.EndeAsync();
            return;
        }
        if ((nachricht.Status & Leitung.Zuruecksetzen) != 0) SetzeZurueck();
        var warOffen = raw.sqlite3_get_autocommit(_db) == 0;
        _zurueckgenommen = false;
        Schluss schluss;
        try
        {
            schluss = nachricht.Art switch
            {
                0x01 => await StapelAsync(nachricht.Daten),
                0x03 => await RpcAsync(nachricht.Daten),
                0x0E => Transaktion(nachricht.Daten),
                0x07 => Massenkopie(nachricht.Daten),
                _ => throw new Protokollfehler($"Nachrichtenart 0x{nachricht.Art:X2}"),
            };
        }
        catch (Exception e) when (e is not (IOException or SocketException or ObjectDisposedException or Protokollfehler))
        {
            // Was der Ersatz nicht kann (ein Parametertyp, eine Prozedur), geht als Fehler zurück, nicht als Abbruch der Leitung.
            _antwort.Meldung(0xAA, EigenerFehler, 1, 16, e.Message);
            schluss = new(Done, Fehlerbit);
        }
        // Transaktionsbeginn und -ende meldet ENVCHANGE 8 bzw. 9/10 mit dem Deskriptor.
        var offen = raw.sqlite3_get_autocommit(_db) == 0;
        if (offen && !warOffen)
        {
            _transaktion = Interlocked.Increment(ref _transaktionen);
            _antwort.Umgebung(8, BitConverter.GetBytes(_transaktion), []);
        }
        else if (!offen && warOffen)
        {
            _antwort.Umgebung(_zurueckgenommen ? (byte)10 : (byte)9, [], BitConverter.GetBytes(_transaktion));
            _transaktion = 0;
        }
        _antwort.Done(schluss.Token, schluss.Status, schluss.Befehl, schluss.Zeilen);
        await _antwort.EndeAsync();
    }

    /// <summary>RESETCONNECTION: offene Transaktion zurück, temporäre Tabellen weg, Datenbank und Optionen wie nach der Anmeldung.</summary>
    private void SetzeZurueck()
    {
        if (raw.sqlite3_get_autocommit(_db) == 0) Fuehre("ROLLBACK");
        var weg = new List<string>();
        using (var befehl = _sqlite.CreateCommand())
        {
            befehl.CommandText = "SELECT type, name FROM temp.sqlite_master WHERE type IN ('table', 'view')";
            using var leser = befehl.ExecuteReader();
            while (leser.Read()) weg.Add($"DROP {leser.GetString(0).ToUpperInvariant()} temp.{Bezeichner(leser.GetString(1))}");
        }
        foreach (var sql in weg) Fuehre(sql);
        _datenbank = _anfangsdatenbank;
        _nurFormat = _ohneZaehlung = false;
        _massenziel = null;
        _transaktion = 0;
    }

    private void Fuehre(string sql)
    {
        using var befehl = _sqlite.CreateCommand();
        befehl.CommandText = sql;
        befehl.ExecuteNonQuery();
    }

    /// <summary>Ein Name in SQLite-Anführungszeichen.</summary>
    private static string Bezeichner(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>Überspringt ALL_HEADERS (die Gesamtlänge zählt sich selbst mit).</summary>
    private static Leser OhneKopf(byte[] daten)
    {
        var leser = new Leser(daten);
        leser.Stelle = leser.I32();
        return leser;
    }

    /// <summary>SQLBatch: Text in UTF-16 hinter ALL_HEADERS; je Anweisung ein DONE, das letzte ohne „mehr“.</summary>
    private async Task<Schluss> StapelAsync(byte[] daten)
    {
        var leser = OhneKopf(daten);
        var text = leser.Unicode(leser.Rest / 2);
        Schluss? offen = null;
        var ausgang = await FuehreAusAsync(text, new Dictionary<string, object?>(), (status, befehl, zeilen) =>
        {
            if (offen is { } o) _antwort.Done(o.Token, o.Status | Mehr, o.Befehl, o.Zeilen);
            offen = new(Done, status, befehl, zeilen);
        });
        if (ausgang == Ausgang.Abbruch)
        {
            if (offen is { } o) _antwort.Done(o.Token, o.Status | Mehr, o.Befehl, o.Zeilen);
            return new(Done, Abbruchbit);
        }
        return offen ?? new(Done, 0);
    }

    /// <summary>
    /// RPC: sp_executesql (Kennung 10) mit @stmt, @params und den Parametern; mehrere RPCs durch 0xFF getrennt.
    /// Je RPC DONEINPROC je Anweisung, RETURNSTATUS, RETURNVALUE je OUTPUT-Parameter, dann DONEPROC.
    /// </summary>
    private async Task<Schluss> RpcAsync(byte[] daten)
    {
        var l = OhneKopf(daten);
        while (true)
        {
            var namenslaenge = l.U16();
            // Any procedure id other than 10 becomes "?" and is refused below, whereas SQL Server
            // also runs the other well-known procedures it addresses by id, such as sp_prepare and
            // sp_execute.
            var prozedur = namenslaenge == 0xFFFF ? (l.U16() == 10 ? "sp_executesql" : "?") : l.Unicode(namenslaenge);
            l.U16(); // Optionen
            var parameter = new List<(string Name, byte Status, Leitungswerte.Wiretyp Typ, object? Wert, byte[] Roh)>();
            while (l.Rest > 0 && l.Daten[l.Stelle] is not (0xFF or 0xFE))
            {
                var name = l.Unicode(l.Byte());
                var status = l.Byte();
                var anfang = l.Stelle;
                var typ = Leitungswerte.LiesTyp(l);
                var wert = Leitungswerte.LiesWert(l, typ);
                parameter.Add((name, status, typ, wert, daten[anfang..l.Stelle]));
            }
            var letzter = l.Rest == 0;
            if (!letzter) l.Byte();

            Ausgang ausgang;
            if (prozedur.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && parameter.Count > 0 && parameter[0].Wert is string text)
            {
                var werte = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in parameter.Skip(2)) werte[p.Name] = p.Wert;
                ausgang = await FuehreAusAsync(text, werte, (status, befehl, zeilen) => _antwort.Done(DoneInProc, status | Mehr, befehl, zeilen));
            }
            else
            {
                _antwort.Meldung(0xAA, EigenerFehler, 1, 16, $"Der TDS-Ersatz kennt die Prozedur „{prozedur}“ nicht (nur sp_executesql).");
                ausgang = Ausgang.Fehler;
            }
            if (ausgang == Ausgang.Abbruch) return new(Done, Abbruchbit);
            _antwort.Byte(0x79);
            _antwort.I32(0);
            // OUTPUT-Parameter: SQLite setzt keine Variablen, sie kommen mit dem Wert zurück, mit dem sie kamen.
            for (var i = 0; i < parameter.Count; i++)
            {
                if ((parameter[i].Status & 1) == 0) continue;
                _antwort.Byte(0xAC);
                _antwort.U16(i);
                _antwort.BText(parameter[i].Name);
                _antwort.Byte(1);
                _antwort.I32(0);
                _antwort.U16(0);
                _antwort.Bytes(parameter[i].Roh);
            }
            var schluss = new Schluss(DoneProc, ausgang == Ausgang.Fehler ? Fehlerbit : 0);
            if (letzter) return schluss;
            _antwort.Done(schluss.Token, schluss.Status | Mehr | RpcImStapel, 0, 0);
        }
    }

    /// <summary>Transaktionsanfrage: 5 Beginn, 7 Festschreiben, 8 Zurücknehmen (auch zu einem Sicherungspunkt), 9 Sicherungspunkt.</summary>
    private Schluss Transaktion(byte[] daten)
    {
        var l = OhneKopf(daten);
        var art = l.U16();
        // SQL Server applies the requested isolation level to the new transaction; this stub reads
        // the byte and discards it.
        if (art == 5) l.Byte(); // Isolationsstufe: SQLite kennt nur eine
        var name = art is 5 or 7 or 8 or 9 ? l.Unicode(l.Byte() / 2) : string.Empty;
        var bezeichner = Bezeichner(name);
        var sql = art switch
        {
            5 => "BEGIN",
            7 => "COMMIT",
            8 => name.Length > 0 ? "ROLLBACK TO " + bezeichner : "ROLLBACK",
            9 => "SAVEPOINT " + bezeichner,
            _ => throw new NotSupportedException($"Der TDS-Ersatz kennt die Transaktionsanfrage {art} nicht."),
        };
        try
        {
            Fuehre(sql);
            _zurueckgenommen = art == 8;
            return new(Done, 0);
        }
        catch (SqliteException e)
        {
            // The error number sent is SQLite's extended result code, not a SQL Server message
            // number, so client code that matches specific SQL Server error numbers will not
            // recognise these errors.
            _antwort.Meldung(0xAA, e.SqliteExtendedErrorCode, 1, 16, e.Message);
            return new(Done, Fehlerbit);
        }
    }

    /// <summary>
    /// BULKLOAD nach „INSERT BULK tabelle (…)“: COLMETADATA, ROW-Token, DONE; die Zeilen gehen in einer
    /// Sicherung als INSERT in die angekündigte Tabelle.
    /// </summary>
    private Schluss Massenkopie(byte[] daten)
    {
        var l = new Leser(daten);
        if (l.Byte() != 0x81) throw new Protokollfehler("Massenkopie ohne COLMETADATA");
        var anzahl = l.U16();
        var typen = new Leitungswerte.Wiretyp[anzahl];
        var namen = new string[anzahl];
        for (var i = 0; i < anzahl; i++)
        {
            l.I32();
            l.U16();
            typen[i] = Leitungswerte.LiesTyp(l);
            if (typen[i].Code is 0x22 or 0x23 or 0x63)
                for (var teile = l.Byte(); teile > 0; teile--) l.Unicode(l.U16());
            namen[i] = l.Unicode(l.Byte());
        }
        var ziel = _massenziel;
        _massenziel = null;
        if (ziel is null)
        {
            _antwort.Meldung(0xAA, EigenerFehler, 1, 16, "Massenkopie ohne vorherige Ankündigung (INSERT BULK).");
            return new(Done, Fehlerbit);
        }
        using var befehl = _sqlite.CreateCommand();
        befehl.CommandText = $"INSERT INTO {ziel} ({string.Join(", ", namen.Select(Bezeichner))}) " +
                             $"VALUES ({string.Join(", ", Enumerable.Range(0, anzahl).Select(i => "@p" + i))})";
        for (var i = 0; i < anzahl; i++) befehl.Parameters.Add(new SqliteParameter("@p" + i, null));
        long zeilen = 0;
        Fuehre("SAVEPOINT massenkopie");
        try
        {
            while (l.Rest > 0)
            {
                var token = l.Byte();
                if (token == 0xFD) { l.Bytes(12); continue; }
                if (token != 0xD1) throw new Protokollfehler($"Massenkopie mit Token 0x{token:X2}");
                for (var i = 0; i < anzahl; i++) befehl.Parameters[i].Value = Leitungswerte.LiesWert(l, typen[i]) ?? DBNull.Value;
                befehl.ExecuteNonQuery();
                zeilen++;
            }
            Fuehre("RELEASE massenkopie");
            return new(Done, _ohneZaehlung ? 0 : Zaehlung, 0, zeilen);
        }
        catch (SqliteException e)
        {
            Fuehre("ROLLBACK TO massenkopie");
            Fuehre("RELEASE massenkopie");
            _antwort.Meldung(0xAA, e.SqliteExtendedErrorCode, 1, 16, e.Message);
            return new(Done, Fehlerbit);
        }
    }
}
