namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Ein Befehl mit Kennung, Text, Ziel und Aktivierungsstatus.
/// </summary>
public sealed record Befehl(
    string Kennung,
    string Text,
    Befehlsziel Ziel,
    bool Aktiv = true,
    string? Grund = null,
    int Abschnitt = 0);
