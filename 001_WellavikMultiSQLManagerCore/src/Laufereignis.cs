namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Ein einzelnes Ereignis beim Ausführen eines Skripts.
/// </summary>
/// <remarks>
/// Die Anwendung bekommt Meldungen, gestartete Stapel und Ergebnismengen nicht als Ergebnis des
/// Aufrufs, sondern hintereinander als Folge dieser Ereignisse.  Jede Untersorte trägt den Stapel,
/// auf den sie sich bezieht.
/// </remarks>
public abstract record Laufereignis
{
}

/// <summary>
/// Ein Stapel wurde gestartet.
/// </summary>
/// <param name="Nummer">Laufende Nummer des Stapels.</param>
/// <param name="Startzeile">Zeile im Skript, mit der der Stapel beginnt.</param>
public sealed record StapelBegonnen(int Nummer, int Startzeile) : Laufereignis;

/// <summary>
/// Eine Spalte einer Ergebnismenge.
/// </summary>
/// <param name="Name">Name der Spalte, so wie der Server sie liefert.</param>
/// <param name="Datentyp">Datentyp auf dem Server, als Name.</param>
/// <param name="ClrTyp">Entsprechender Typ im gehosteten Lauf.</param>
public sealed record Ergebnisspalte(string Name, string Datentyp, Type ClrTyp);

/// <summary>
/// Die Zeilen, die ein Stapel zurücklieferte (eine Rückgabemenge des Stapels).
/// </summary>
/// <param name="Stapel">Stapel, zu dem diese Ergebnismenge gehört.</param>
/// <param name="Spalten">Spalten der Ergebnismenge.</param>
/// <param name="Zeilen">Zeilen dieser Menge, die Werte in der Reihenfolge von <paramref name="Spalten"/>.</param>
/// <param name="ZeilenGesamt">Gesamtzahl der Zeilen der Menge.</param>
/// <param name="Abgeschnitten">Wahr, wenn nicht alle Zeilen der Menge geliefert wurden.</param>
public sealed record Ergebnismenge(
    int Stapel,
    IReadOnlyList<Ergebnisspalte> Spalten,
    IReadOnlyList<object?[]> Zeilen,
    long ZeilenGesamt,
    bool Abgeschnitten) : Laufereignis;

/// <summary>
/// Eine Meldung vom Server.
/// </summary>
/// <param name="Stapel">Stapel, in dem die Meldung auftrat.</param>
/// <param name="Meldung">Meldung, so wie der Server sie liefert.</param>
/// <param name="ZeileImSkript">Zeile im Skript, in der die Meldung entstand.</param>
public sealed record Meldungsereignis(int Stapel, Meldung Meldung, int ZeileImSkript) : Laufereignis;

/// <summary>
/// Ein Stapel hat Zeilen betroffen (der Server meldet die Anzahl geänderter Zeilen eines Befehls).
/// </summary>
/// <param name="Stapel">Stapel, zu dem die Anzahl gehört.</param>
/// <param name="Anzahl">Anzahl der betroffenen Zeilen.</param>
public sealed record ZeilenBetroffen(int Stapel, int Anzahl) : Laufereignis;

/// <summary>
/// Ein Stapel ist zu Ende gelaufen.
/// </summary>
/// <param name="Nummer">Laufende Nummer des Stapels.</param>
/// <param name="Dauer">Laufzeit des Stapels.</param>
/// <param name="Fehlgeschlagen">Wahr, wenn der Stapel Fehler meldete.</param>
public sealed record StapelBeendet(int Nummer, TimeSpan Dauer, bool Fehlgeschlagen) : Laufereignis;

/// <summary>
/// Der Lauf ist zu Ende – das letzte Ereignis jedes Laufs.
/// </summary>
/// <param name="Dauer">Laufzeit des ganzen Laufs.</param>
/// <param name="Fehler">Anzahl der gemeldeten Fehler.</param>
/// <param name="Abgebrochen">Wahr, wenn der Lauf abgebrochen wurde.</param>
public sealed record LaufBeendet(TimeSpan Dauer, int Fehler, bool Abgebrochen) : Laufereignis;
