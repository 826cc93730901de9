using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Ereignisse einer Sitzung mitschneiden.
/// </summary>
public interface IProfiler
{
    /// <summary>Der Grund, warum der Mitschnitt nicht verfuegbar ist, sonst leer.</summary>
    string ProfilerGrund(Sitzungskontext kontext);

    /// <summary>Beschreibt, was der Mitschnitt dieser Plattform bietet.</summary>
    Profilerbeschreibung Profilerbeschreibung(Sitzungskontext kontext);

    /// <summary>Startet einen Mitschnitt mit den gewaehlten Optionen.</summary>
    ValueTask<IProfilerlauf> StarteProfilerAsync(Sitzungskontext kontext, Profileroptionen optionen, CancellationToken ct);
}

/// <summary>
/// Ein laufender Mitschnitt; beim Freigeben wird er beendet.
/// </summary>
public interface IProfilerlauf : IAsyncDisposable
{
    /// <summary>
    /// The run ends when it is disposed, so a caller must dispose every started run, also after a
    /// failed read.
    /// </summary>
    string Name { get; }

    /// <summary>Liest die seit dem letzten Aufruf angefallenen Ereignisse.</summary>
    ValueTask<IReadOnlyList<Profilerereignis>> LiesAsync(CancellationToken ct);
}
