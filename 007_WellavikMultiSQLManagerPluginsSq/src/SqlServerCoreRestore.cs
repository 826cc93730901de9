using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Wellavik.Data.Tds;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Ein Ziel, in das der Server kopieren soll.
/// </summary>
internal sealed record Sicherungsdatei(string Logisch, string Ursprung, string Art);

/// <summary>
/// Die Quelle, aus der ein Wiederherstellen holt.
/// </summary>
internal sealed record Quelle(IReadOnlyList<string> Geraete, int Position, char Typ, string Datenbank);
