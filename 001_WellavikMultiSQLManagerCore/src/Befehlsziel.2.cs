namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Was der erkannte Befehl bewirken soll — der Aktions-Teil des kanonischen Szenarios
/// (§0.4 Wirkung 2).
/// </summary>
/// <remarks>
/// Mit <see cref="FilterZiel"/> erhält der Server die Abfrage unverändert (§0.9); mit
/// <see cref="AusfuehrenZiel"/> wird ein Befehl nach erfolgter Prüfung ausgeführt (§4.0).
/// Jede weitere Behandlung kommt als eigener Fall dazu, wenn dafür ein Vorgang dokumentiert ist
/// (KONTINUITAET.md D9).
/// </remarks>
public abstract record Befehlsziel;
