namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Ein Stapelabschnitt eines Skripts, wie er im Skript steht.
/// </summary>
/// <param name="Text">Der Text des Stapels.</param>
/// <param name="Startzeile">
/// Die Zeilennummer der ersten Zeile des Stapels im Skript.
/// </param>
/// <param name="Wiederholungen">
/// Wie oft der Stapel ausgeführt wird.
/// </param>
public sealed record Stapel(string Text, int Startzeile, int Wiederholungen);
