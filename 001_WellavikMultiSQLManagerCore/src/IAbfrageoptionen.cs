using System.Collections.Generic;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Optionen einer Abfrage, die eine Plattform anbietet, und das Skript, das sie setzt.
/// </summary>
public interface IAbfrageoptionen
{
    /// <summary>Die Optionen, die in dieser Sitzung einstellbar sind.</summary>
    IReadOnlyList<Abfrageoption> Abfrageoptionen(Sitzungskontext kontext);

    /// <summary>Das Skript, das die gewaehlten Werte setzt.</summary>
    string Skript(Sitzungskontext kontext, IReadOnlyDictionary<string, string> werte);
}
