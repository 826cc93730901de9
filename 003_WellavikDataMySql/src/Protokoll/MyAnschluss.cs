using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.Data.Gemeinsam;

namespace Wellavik.Data.MySql.Protokoll;

/// <summary>Eine offene Verbindung des Protokolls als Poolleitung: die <see cref = "MyLeitung" />, die <see cref = "MySitzung" /> und die Vorbereitungen auf dieser einen Verbindung, samt dem Zurücksetzen vor der nächsten Verwendung.</summary>
internal sealed class MyAnschluss : IPoolleitung, IDisposable, IMyVorabpruefung
{
    /// <summary>Der Befehl, der nach dem Zurücksetzen den Zeichensatz und die Sortierung der Verbindung wieder setzt.</summary>
    internal const string SetNames = "SET NAMES utf8mb4 COLLATE utf8mb4_general_ci";

    /// <summary>Die Befehlsart für das Zurücksetzen der Verbindung (<c>COM_RESET_CONNECTION</c>), vom Server mit OK beantwortet.</summary>
    internal const byte BefehlReset = 31;

    private readonly MySqlConnectionStringBuilder _einstellungen;
    private readonly TimeProvider _zeit;

    // Was vor dem nächsten Befehl erledigt wird: das Zurücksetzen, der Benutzerwechsel oder nichts.
    private MyAnschluss.Vormerkung _vormerkung;
    // Die Datenbank, die der Stapel des Zurücksetzens wählt; sie gilt erst mit ihrer Bestätigung.
    private string _vorabDatenbank;

    /// <summary>Die offenen Vorbereitungen dieser Verbindung.</summary>
    public MyVorbereitungen Vorbereitungen { get; } = new();

    /// <summary>Die Vorbereitungen dieser Verbindung, die noch auf dem Server freigegeben werden müssen.</summary>
    public List<uint> ZuSchliessen { get; } = new();

    /// <summary>Die bekannte Parameterliste je Prozedur dieser Verbindung.</summary>
    public Dictionary<string, List<(string Name, ParameterDirection Richtung)>> Prozeduren { get; } = new(StringComparer.Ordinal);

    /// <summary>Ob der Server <c>COM_RESET_CONNECTION</c> kennt: MySQL ab Version 5.7.3, MariaDB ab Version 10.2.4. Eine unlesbare Fassung zählt als nein.</summary>
    public static bool KenntZuruecksetzen(string fassung, bool mariaDb)
    {
        var zahl = MyBefehlstext.Fassungszahl(fassung);
        // The thresholds are the versions above written as one number: 5.7.3 as 50703 and 10.2.4
        // as 100204. A zero from the parse fails the first test, so a version that cannot be read
        // never selects the reset.
        return zahl > 0 && zahl >= (mariaDb ? 100204 : 50703);
    }

    public MyAnschluss(MyLeitung leitung, MySitzung sitzung, MySqlConnectionStringBuilder einstellungen, TimeProvider zeit, int poolstand)
    {
        Leitung = leitung;
        Sitzung = sitzung;
        _einstellungen = einstellungen;
        _zeit = zeit;
        Poolstand = poolstand;
        Geboren = Environment.TickCount64;
    }

    /// <summary>Meldet sich beim Ziel an und liefert die neue Verbindung.</summary>
    public static async Task<MyAnschluss> VerbindeAsync(MySqlConnectionStringBuilder einstellungen, TimeProvider zeit, int deckel, int poolstand, IPEndPoint ziel, CancellationToken abbruch)
    {
        var (leitung, sitzung) = await new MyAnmeldung(einstellungen, zeit, abbruch) { Ziel = ziel }.VerbindeAsync(deckel).ConfigureAwait(false);
        return new(leitung, sitzung, einstellungen, zeit, poolstand);
    }

    /// <summary>Die Verbindung zum Server.</summary>
    public MyLeitung Leitung { get; }

    /// <summary>Der Zustand der Sitzung nach der Anmeldung.</summary>
    public MySitzung Sitzung { get; }

    /// <inheritdoc />
    public int Poolstand { get; }

    /// <inheritdoc />
    public long Geboren { get; }

    /// <inheritdoc />
    public long LetzteNutzung { get; set; }

    /// <inheritdoc />
    public bool Verloren { get; set; }

    /// <inheritdoc />
    public bool ZuruecksetzenVorgemerkt => _vormerkung != Vormerkung.Keine;

    /// <inheritdoc />
    public bool Ruhig => !Verloren && !Sitzung.IstWellavikSql && Leitung.Leer && (Sitzung.Status & MyStatus.InTransaktion) == 0;

    /// <inheritdoc />
    public void Zuruecksetzen()
    {
        // Both the reset and the new login drop the statements and procedure state on the server.
        // No handle kept here stays valid, and none is left to close.
        Vorbereitungen.Leere();
        ZuSchliessen.Clear();
        Prozeduren.Clear();
        // Ohne Datenbank in den Einstellungen lässt sich eine gewählte Datenbank nur mit dem Benutzerwechsel wieder abwählen.
        var datenbankAbwaehlen = _einstellungen.Database.Length == 0 && Sitzung.Datenbank.Length > 0;
        // The batched reset is used only when the server knows it and no database has to be
        // deselected. Every other case logs in again.
        _vormerkung = KenntZuruecksetzen(Sitzung.ServerVersion, Sitzung.IstMariaDb) && !datenbankAbwaehlen ? Vormerkung.Reset : Vormerkung.Benutzerwechsel;
        Sitzung.Datenbank = _einstellungen.Database;
    }

    /// <inheritdoc />
    public async ValueTask VorDemBefehlAsync(CancellationToken abbruch)
    {
        // The mark is cleared before the work, so the reset runs at most once even when it throws.
        // A failure closes the connection.
        var vormerkung = _vormerkung;
        _vormerkung = Vormerkung.Keine;
        if (vormerkung == Vormerkung.Reset)
        {
            var stapel = new List<byte>(64);
            // Zurücksetzen, Zeichensatz und gegebenenfalls Datenbank gehen als ein Stapel hinaus; die Antworten prüft Pruefe.
            MyLeitung.HaengeBefehlAn(stapel, [BefehlReset]);
            // COM_QUERY
            MyLeitung.HaengeBefehlAn(stapel, [3, .. Encoding.UTF8.GetBytes(SetNames)]);
            // One reply for the reset and one for SET NAMES; COM_INIT_DB adds a third.
            var bestaetigungen = 2;
            _vorabDatenbank = null;
            if (_einstellungen.Database.Length > 0)
            {
                _vorabDatenbank = _einstellungen.Database;
                // COM_INIT_DB
                MyLeitung.HaengeBefehlAn(stapel, [2, .. Encoding.UTF8.GetBytes(_vorabDatenbank)]);
                bestaetigungen++;
            }
            // Nothing is sent or awaited here. The batch goes out together with the next command,
            // and its replies reach Pruefe in batch order.
            Leitung.MerkeVorab(stapel.ToArray(), bestaetigungen, this);
            return;
        }
        if (vormerkung != Vormerkung.Benutzerwechsel)
        {
            return;
        }
        try
        {
            await new MyAnmeldung(_einstellungen, _zeit, abbruch).WechsleAsync(Leitung, Sitzung).ConfigureAwait(false);
        }
        catch (MySqlException x) when (x.IsServerError)
        {
            // The new login finishes before the command is sent, so the command cannot have run.
            throw Gescheitert("COM_CHANGE_USER", x, ausgefuehrt: false);
        }
        Sitzung.Datenbank = _einstellungen.Database;
    }

    // Die Antworten auf den Stapel des Zurücksetzens, in ihrer Reihenfolge.
    void IMyVorabpruefung.Pruefe(ReadOnlySpan<byte> inhalt, int stelle)
    {
        // Position 0 is the reset, 1 is SET NAMES and 2 is COM_INIT_DB, matching the order the
        // batch was built in.
        var name = stelle == 0 ? "COM_RESET_CONNECTION" : stelle == 1 ? SetNames : "COM_INIT_DB";
        if (inhalt.Length > 0 && inhalt[0] == MyPakete.Err)
        {
            throw Gescheitert(name, MyPakete.LiesFehler(inhalt), ausgefuehrt: true);
        }
        if (inhalt.Length == 0 || inhalt[0] != MyPakete.Ok)
        {
            throw MyFehler.Unlesbar($"die Antwort auf {name} beim Zurücksetzen der Verbindung ist kein OK-Paket");
        }
        var ok = MyPakete.LiesOk(inhalt, Sitzung.Faehigkeiten);
        // An open transaction after a reset step means the session was not cleared. The connection
        // must not be handed out in that state.
        if ((ok.Status & MyStatus.InTransaktion) != 0)
        {
            throw MyFehler.Unlesbar($"nach {name} beim Zurücksetzen der Verbindung meldet der Server noch eine Transaktion");
        }
        Sitzung.Merke(in ok);
        // Die Datenbank gilt erst nach ihrer Bestätigung.
        if (stelle == 2 && _vorabDatenbank is { } datenbank)
        {
            Sitzung.Datenbank = datenbank;
        }
    }

    private static MySqlException Gescheitert(string name, MySqlException fehler, bool ausgefuehrt)
    {
        return new(
            $"Das Zurücksetzen der Verbindung aus dem Pool ist gescheitert ({name}: Fehler {fehler.Number}, {fehler.Message}).{(ausgefuehrt ? " Der Befehl danach ging in derselben Sendung hinaus und wurde möglicherweise trotzdem ausgeführt." : string.Empty)} Die Verbindung wird geschlossen.",
            fehler);
    }

    public void Dispose()
    {
        if (!Verloren)
        {
            // The flag is set before the quit, so a second Dispose sends no second quit.
            Verloren = true;
            MyAnmeldung.SendeQuit(Leitung);
        }
        Leitung.Dispose();
    }

    private enum Vormerkung
    {
        Keine,
        Reset,
        Benutzerwechsel,
    }
}
