using Wellavik.Data.Tds.Protokoll;

namespace Wellavik.Data.Tds;

/// <summary>
/// Eine laufende oder die nächste Anfrage am Upload einer Verbindung.
/// </summary>
/// <param name="Text">Der Anfragetext. Leer, wenn die Nutzlast ein RPC-Stapel ist
/// (<see cref="TdsRpc.BaueStapel"/>).</param>
/// <param name="MitOptionen">Ob das Ergebnis-Rahmenformat gesetzt wird (Seitenweise
/// Lesung).</param>
/// <param name="Nutzlast">Die fertige Nutzlast; ist sie gesetzt, ersetzt sie den
/// Text der Anfragenachricht.</param>
/// <param name="NachAntwort">Eine Rückrahme, die die Sitzung zugunsten des Aufrufers
/// auswertet, bevor er den Leser erhält, also nach dem letzten Paket.</param>
/// <param name="Abschnitte">Bei einem Stapel die Zahl der Befehle; sonst 0.</param>
/// <param name="Entschluesselung">Die Entschlüsselung der Antwort; <c>null</c> ohne Spaltenverschlüsselung.</param>
/// <param name="EntschluesselungJeBefehl">Bei einem Stapel die Entschlüsselung je Befehl; sonst <c>null</c>.</param>
internal sealed record TdsAnfrage(
    string Text,
    Memory<byte>? Nutzlast,
    bool MitOptionen,
    Action<TdsAntwort> NachAntwort,
    int Abschnitte = 0,
    TdsEntschluesselung? Entschluesselung = null,
    TdsEntschluesselung[]? EntschluesselungJeBefehl = null);
