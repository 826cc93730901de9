namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Obergrenzen und Verhalten eines Skriptlaufs.
/// </summary>
/// <param name="MaxZeilenJeMenge">Höchstzahl gelieferter Zeilen je Ergebnismenge.</param>
/// <param name="MaxZeichenJeWert">Höchstzahl Zeichen je Wert.</param>
/// <param name="BeiFehlerWeiter">Nach einem fehlgeschlagenen Stapel weiterlaufen, null: die Vorgabe des Plugins.</param>
/// <param name="Zeitlimit">Zeitlimit je Befehl in Sekunden, null oder 0: ohne Zeitlimit.</param>
/// <param name="MaxMeldungen">Höchstzahl gemeldeter Meldungen je Art (Fehler, Hinweise) bis zum nächsten Abholen; der Rest wird nur gezählt.</param>
public sealed record Laufoptionen(int MaxZeilenJeMenge, int MaxZeichenJeWert, bool? BeiFehlerWeiter, int? Zeitlimit, int MaxMeldungen)
{
    /// <summary>Die Vorgaben eines Laufs.</summary>
    public static Laufoptionen Vorgabe { get; } = new(10_000, 65535, null, null, 1000);
}
