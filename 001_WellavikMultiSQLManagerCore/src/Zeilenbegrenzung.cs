namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Art einer Zeilenbegrenzung. T-SQL hat <c>TOP n</c> vor der Spaltenliste,
/// PostgreSQL <c>LIMIT n</c> ans Ende.
/// </summary>
public enum Zeilenbegrenzung
{
    /// <summary>T-SQL: <c>TOP n</c> hinter dem <c>SELECT</c>/<c>INSERT</c>/<c>UPDATE</c>/<c>DELETE</c>.</summary>
    Top,
    /// <summary>PostgreSQL: <c>LIMIT n</c> am Ende.</summary>
    Limit,
}
