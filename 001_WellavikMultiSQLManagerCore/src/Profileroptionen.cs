using System.Collections.Generic;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>Fasst die vom Nutzer verwendeten Profiler-Filter providerübergreifend zusammen.</summary>
public sealed record Profileroptionen(IReadOnlyList<string> Ereignisse, string Datenbank, string Benutzer, string Anwendung, double? MindestdauerMs, string TextEnthaelt);
