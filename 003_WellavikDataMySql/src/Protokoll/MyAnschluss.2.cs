namespace Wellavik.Data.MySql.Protokoll;

using System.Buffers.Binary;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using Wellavik.Data.Gemeinsam;

///<summary>
///Ein geöffnetes MySQL-Anschluss mit seiner Vorbereitungstabelle (<see cref="Vorbereitungen"/>), den
///noch zu schließenden Kennungen (<see cref="ZuSchliessen"/>) und den vom Server gelesenen
///Prozeduren (<see cref="Prozeduren"/>).
///</summary>
internal sealed class MyAnschluss : IPoolleitung, IDisposable, IMyVorabpruefung {
 public MyVorbereitungen Vorbereitungen { get; } = new MyVorbereitungen();

 ///<summary>
 ///Die vorgemerkten Kennungen, die noch zu schließen sind.
 ///</summary>
 public List<uint> ZuSchliessen { get; } = new List<uint>();

 ///<summary>
 ///Die Parametertabellen der Prozeduren, die die Verbindung bereits gelesen hat, nach ihrem Namen.
 ///</summary>
 public Dictionary<string, List<(string Name, ParameterDirection Richtung)>> Prozeduren { get; } =
  new Dictionary<string, List<(string, ParameterDirection)>>(StringComparer.Ordinal);

 internal const string SetNames = "SET NAMES utf8mb4 COLLATE utf8mb4_general_ci";

 internal const byte BefehlReset = 0x1F;

 private readonly MySqlConnectionStringBuilder _einstellungen;
 private readonly TimeProvider _zeit;
 private Vormerkung _vormerkung;
 private string? _vorabDatenbank;

 internal MyAnschluss(MyLeitung leitung, MySitzung sitzung, MySqlConnectionStringBuilder einstellungen,
  TimeProvider zeit, int poolstand) {
  Leitung = leitung; Sitzung = sitzung; _einstellungen = einstellungen; _zeit = zeit;
  Poolstand = poolstand; Geboren = Environment.TickCount64;
 }

 ///<summary>
 ///Verbindet, meldet an und liefert das neue Anschluss.
 ///</summary>
 public static async Task<MyAnschluss> VerbindeAsync(MySqlConnectionStringBuilder einstellungen,
  TimeProvider zeit, int deckel, int poolstand, IPEndPoint ziel, CancellationToken abbruch) {
  (MyLeitung, MySitzung) verbindung = await new MyAnmeldung(einstellungen, zeit, abbruch) {
   Ziel = ziel,
  }.VerbindeAsync(deckel).ConfigureAwait(false);
  return new MyAnschluss(verbindung.Item1, verbindung.Item2, einstellungen, zeit, poolstand);
 }

 public MyLeitung Leitung { get; }
 public MySitzung Sitzung { get; }
 public int Poolstand { get; }
 public long Geboren { get; }

 ///<inheritdoc/>
 public long LetzteNutzung { get; set; }

 ///<summary>
 ///Meldet, dass das Anschluss verworfen ist.
 ///</summary>
 public bool Verloren { get; set; }

 private enum Vormerkung {
  Keine = 0,
  Reset = 1,
  Benutzerwechsel = 2,
 }

 ///<summary>
 ///Ist ein Zurücksetzen bei der nächsten Nutzung vorgemerkt.
 ///</summary>
 public bool ZuruecksetzenVorgemerkt => _vormerkung != Vormerkung.Keine;

 ///<inheritdoc/>
 public bool Ruhig => !Verloren && !Sitzung.IstWellavikSql && Leitung.Leer
  && (Sitzung.Status & MyStatus.InTransaktion) == 0;

 ///<summary>
 ///Kennt ein Server dieser Fassung COM_RESET_CONNECTION: MySQL ab 5.7.3, MariaDB ab 10.2.4;
 ///ist die <c>Fassungszahl</c> nicht größer als 0, gilt das Paket als unbekannt.
 ///</summary>
 public static bool KenntZuruecksetzen(string fassung, bool mariaDb) {
  int zahl = MyBefehlstext.Fassungszahl(fassung);
  // Versions are compared as one number, for example 5.7.3 as 50703 and MariaDB 10.2.4 as 100204;
  // a result of 0 or less means the version could not be read, and the reset then falls back to a
  // user change.
  return zahl > 0 && zahl >= (mariaDb ? 100204 : 50703);
 }

 ///<summary>
 ///Leert die Tabellen des Anschlusses und merkt das Zurücksetzen vor der nächsten Nutzung vor: mit
 ///COM_RESET_CONNECTION, wenn der Server das Paket kennt, sonst oder wenn eine gewählte Datenbank ohne
 ///Vorgabe in den Einstellungen verlassen werden muss, mit COM_CHANGE_USER.
 ///</summary>
 public void Zuruecksetzen() {
  Vorbereitungen.Leere();
  ZuSchliessen.Clear();
  Prozeduren.Clear();
  bool wechsel = _einstellungen.Database.Length == 0 && Sitzung.Datenbank.Length > 0;
  // Without a configured database the session would keep the one chosen by the last user, and
  // COM_RESET_CONNECTION does not leave it, so in that case the reset falls back to
  // COM_CHANGE_USER.
  _vormerkung = KenntZuruecksetzen(Sitzung.ServerVersion, Sitzung.IstMariaDb) && !wechsel
   ? Vormerkung.Reset : Vormerkung.Benutzerwechsel;
  // The session already takes the configured database here, before the reset has been sent, so the
  // pool sees the state the next command will find.
  Sitzung.Datenbank = _einstellungen.Database;
 }

 ///<summary>
 ///Führt vor dem ersten Paket eines Befehls das vorgemerkte Zurücksetzen aus: COM_RESET_CONNECTION,
 ///SET NAMES und gegebenenfalls COM_INIT_DB werden als Vorabsendung bei der Leitung vorgemerkt und ihre
 ///Antworten in <see cref="IMyVorabpruefung.Pruefe"/> geprüft; ein Benutzerwechsel läuft sofort mit
 ///COM_CHANGE_USER.
 ///</summary>
 public async ValueTask VorDemBefehlAsync(CancellationToken abbruch) {
  Vormerkung vormerkung = _vormerkung;
  // The mark is cleared before anything is sent, so a failed reset is not tried again on the next
  // command; the thrown error closes the connection instead.
  _vormerkung = Vormerkung.Keine;
  switch (vormerkung) {
  case Vormerkung.Reset:
   List<byte> inhalt = new List<byte>(64);
   MyLeitung.HaengeBefehlAn(inhalt, new byte[] { BefehlReset });
   // Counts the packets queued below, two for reset and SET NAMES, plus one when COM_INIT_DB is
   // added; it must match what is appended, since each reply is checked in turn.
   int zahl = 2;
   MyLeitung.HaengeBefehlAn(inhalt,
    MyBefehlstext.Kodiere(MySqlBefehl.Anfrage, Encoding.UTF8.GetBytes("SET NAMES utf8mb4 COLLATE utf8mb4_general_ci")));
   // The database is kept in a field because its reply is checked later in Pruefe, after this
   // method has returned.
   _vorabDatenbank = _einstellungen.Database.Length > 0 ? _einstellungen.Database : null;
   if (_vorabDatenbank is not null) {
    MyLeitung.HaengeBefehlAn(inhalt,
     MyBefehlstext.Kodiere(MySqlBefehl.InitDb, Encoding.UTF8.GetBytes(_vorabDatenbank)));
    ++zahl;
   }
   // The packets are only queued here and go out together with the next command, so a failure only
   // shows up once that command has already been sent.
   Leitung.MerkeVorab(inhalt.ToArray(), zahl, this);
   break;
  case Vormerkung.Benutzerwechsel:
   try {
    await new MyAnmeldung(_einstellungen, _zeit, abbruch).WechsleAsync(Leitung, Sitzung)
     .ConfigureAwait(false);
   } catch (MySqlException ausnahme) when (ausnahme.IsServerError) {
    // A failed COM_CHANGE_USER ran on its own before the command, so the message does not say the
    // command may have run.
    throw Gescheitert("COM_CHANGE_USER", ausnahme, false);
   }
   Sitzung.Datenbank = _einstellungen.Database;
   break;
  }
 }

 void IMyVorabpruefung.Pruefe(ReadOnlySpan<byte> inhalt, int stelle) {
  // The position gives the reply's order in the queued batch: 0 reset, 1 SET NAMES, 2 COM_INIT_DB.
  string name = stelle == 0 ? "COM_RESET_CONNECTION" : stelle == 1 ? SetNames : "COM_INIT_DB";
  if (inhalt.Length > 0 && inhalt[0] == 0xFF) {
   // Passes true because the queued command went out in the same batch and may have run despite
   // the failed reset.
   throw Gescheitert(name, MyPakete.LiesFehler(inhalt), true);
  }
  if (inhalt.Length == 0 || inhalt[0] != 0x00) {
   throw MyFehler.Unlesbar("die Antwort auf " + name + " beim Zurücksetzen der Verbindung ist kein OK-Paket");
  }
  MyOk ok = MyPakete.LiesOk(inhalt, Sitzung.Faehigkeiten);
  //Eine nach dem Zurücksetzen noch offene Transaktion darf nicht an den nächsten Aufrufer gehen.
  if ((ok.Status & MyStatus.InTransaktion) != 0) {
   throw MyFehler.Unlesbar("nach " + name + " beim Zurücksetzen der Verbindung meldet der Server noch eine Transaktion");
  }
  Sitzung.Merke(in ok);
  // The session takes the database only once the server has confirmed COM_INIT_DB.
  if (stelle == 2 && _vorabDatenbank is { } datenbank) {
   Sitzung.Datenbank = datenbank;
  }
 }

 private static MySqlException Gescheitert(string name, MySqlException fehler, bool ausgefuehrt) =>
  new($"Das Zurücksetzen der Verbindung aus dem Pool ist gescheitert ({name}: Fehler {fehler.Number}, {fehler.Message})."
   + (ausgefuehrt ? " Der Befehl danach ging in derselben Sendung hinaus und wurde möglicherweise trotzdem "
    + "ausgeführt." : string.Empty)
   + " Die Verbindung wird geschlossen.", fehler);

 public void Dispose() {
  if (!Verloren) {
   Verloren = true;
   // COM_QUIT is sent only once; a connection already marked lost just has its line disposed.
   MyAnmeldung.SendeQuit(Leitung);
  }
  Leitung.Dispose();
 }
}
