namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Beschreibt ein Datenbank-Plugin: Kennung, Anzeigename, die Invariante des Treibers,
/// den Standardport einer neuen Verbindung und die Abfragesprache.
/// </summary>
public sealed record PluginInfo(
    string Kennung,
    string Anzeigename,
    string TreiberInvariante,
    int Standardport,
    string Abfragesprache);
