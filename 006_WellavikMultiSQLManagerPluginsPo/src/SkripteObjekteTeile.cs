using System.Data.Common;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

internal static partial class SkripteObjekte
{
    /// <summary>Kopf einer Funktion oder Prozedur — Argumente, Besitzer und Kommentar (<see cref="FunktionAsync"/>).</summary>
    internal sealed record Funktionskopf(string Argumente, string? Besitzer, string? Kommentar);

    /// <summary>Der Schlüssel, der den Index an dieser Tabelle trägt; <see cref="SchluesselVonIndexAsync"/>.</summary>
    private sealed record Schluessel(string Name, string Definition);
}
