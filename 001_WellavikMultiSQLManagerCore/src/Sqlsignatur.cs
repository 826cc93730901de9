namespace Wellavik.MultiSQLManager.Core;

/// <summary>
///     Repraesentiert die Signatur einer SQL-Funktion oder Prozedur.
/// </summary>
public sealed record Sqlsignatur(
    string Name,
    IReadOnlyList<string> Parameter,
    int AktiverParameter,
    string Rueckgabe);
