using System;
using System.Data.Common;

namespace Wellavik.Data.MySql;

/// <summary>Stellt eine fehlgeschlagene Datenbankanfrage bereit.</summary>
public sealed class MySqlException : DbException
{
    private readonly string? _sqlState;
    /// <summary>
    /// Not readonly: SetzeBefehl fills it in after construction, once the failing command in a
    /// batch is known.
    /// </summary>
    private MySqlBatchCommand? _befehl;

    /// <inheritdoc/>
    public MySqlException()
       : this("Unbekannter Fehler.")
    { }

    /// <inheritdoc/>
    public MySqlException(string message)
       : base(message)
    { }

    /// <inheritdoc/>
    public MySqlException(string message, Exception innerException)
       : base(message, innerException)
    { }

    /// <summary>
    /// Only this constructor marks the exception as a server error; the public constructors leave
    /// Number at 0 and SqlState null.
    /// </summary>
    internal MySqlException(int nummer, string? sqlState, string text)
       : base(text)
    {
        Number = nummer;
        _sqlState = sqlState;
        IsServerError = true;
    }

    /// <summary>Legt den Fehlercode fest; es ist derselbe wie der <see cref="DbException.ErrorCode"/>.</summary>
    public int Number { get; }

    /// <summary>Legt den Fehlercode fest.</summary>
    public override int ErrorCode => Number;

    /// <summary>Legt den SQLSTATE fest.</summary>
    public override string? SqlState => _sqlState;

    /// <summary>Legt fest, ob der Server die Anfrage mit einem Fehler beantwortet hat.</summary>
    public bool IsServerError { get; }

    /// <summary>Legt die Anfrage fest, die scheiterte.</summary>
    public MySqlBatchCommand? BatchCommand => _befehl;

    /// <inheritdoc/>
    protected override DbBatchCommand? DbBatchCommand => _befehl;

    internal bool LaesstVerbindung { get; init; }

    /// <summary>
    /// True when the server answered with an error or the exception says the connection stays
    /// usable.
    /// </summary>
    internal bool Harmlos => IsServerError || LaesstVerbindung;

    internal void SetzeBefehl(MySqlBatchCommand befehl, int stelle)
    {
        _befehl = befehl;
        // Stored in Data so the position of the failing command travels with the exception, for
        // example 2 for the third command.
        Data["BatchCommandIndex"] = stelle;
    }
}
