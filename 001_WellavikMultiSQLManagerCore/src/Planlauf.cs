using System.Collections.Generic;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Lauf eines Planes: die Stapel, die Stapel des Nachlaufs und die Anweisungen.
/// </summary>
public sealed record Planlauf(
    IReadOnlyList<Stapel> Stapel,
    IReadOnlyList<Stapel> Nachlauf,
    IReadOnlyList<string> Anweisungen);
