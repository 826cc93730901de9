using System.Diagnostics.CodeAnalysis;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Beschreibt ein Befehlsziel, das beliebigen Text mit einer bewusst angegebenen
/// Zielzugangssprache ausführt.
/// </summary>
[SuppressMessage("Maintainability", "CA1515: Befehlsverträge bleiben öffentliche, anonym testbare Typen")]
public sealed record SprachabfrageZiel(
    string Sprache,
    string? Text = null) : Befehlsziel;
