using System.Data.Common;
using Wellavik.Data.PostgreSql.Protokoll;

namespace Wellavik.Data.PostgreSql;

/// <summary>
/// Ein Fehler der Datenbank oder der Verbindung zu ihr. Die Angaben des Fehlers (<see cref="SqlState"/> und die übrigen)
/// stehen als Eigenschaften bereit.
/// </summary>
public sealed class PgException : DbException
{
    /// <summary>Die Angaben des Serverfehlers – <see langword="null"/> bei einem Fehler, der nicht vom Server kam.</summary>
    private readonly PgFelder? _felder;

    /// <summary>Baut einen Fehler ohne nähere Angabe.</summary>
    public PgException()
        : this("Unbekannter Fehler.")
    {
    }

    /// <param name="message">Die Meldung.</param>
    public PgException(string message)
        : base(message)
    {
    }

    /// <param name="message">Die Meldung.</param>
    /// <param name="innerException">Der Fehler, der darunterliegt.</param>
    public PgException(string message, Exception? innerException)
        : base(message, innerException)
    {
    }

    /// <summary>Baut den Fehler aus einer Fehlermeldung des Servers.</summary>
    /// <param name="felder">Die Angaben der Fehlermeldung.</param>
    internal PgException(PgFelder felder)
        : base($"{felder.SqlState}: {felder.MessageText}")
    {
        // Only this constructor sets _felder. That is what makes IsServerError true and fills
        // every detail property; all other constructors leave them null, empty or 0.
        _felder = felder;
    }

    /// <summary><see langword="true"/>, gibt der Server diesen Fehler selbst zurück.</summary>
    public bool IsServerError => _felder is not null;

    /// <summary>Der SQLSTATE des Fehlers. Bei einem Fehler ohne ihn (<see cref="IsServerError"/> ist <see langword="false"/>) ist er <see langword="null"/>.</summary>
    public override string? SqlState => _felder?.SqlState;

    /// <summary>Der Ernst des Fehlers – wie das Protokoll des Servers ihn notiert.</summary>
    public string Severity => _felder?.Severity ?? string.Empty;

    /// <summary>Der Ernst unabhängig von der Landessprache.</summary>
    public string InvariantSeverity => _felder?.InvariantSeverity ?? string.Empty;

    /// <summary>Die Meldung selbst. Für einen Fehler ohne den entsprechenden Meldungspunkt wird die eigene Meldung geliefert.</summary>
    public string MessageText => _felder?.MessageText ?? Message;

    /// <summary>Weitere Einzelheiten.</summary>
    public string? Detail => _felder?.Detail;

    /// <summary>Ein Hinweis auf Abhilfe.</summary>
    public string? Hint => _felder?.Hint;

    /// <summary>Die Stelle im SQL-Text als Zeichen-Position ab 1. 0, ist sie nicht bekannt.</summary>
    public int Position => _felder?.Position ?? 0;

    /// <summary>Die Stelle in der inneren Abfrage. 0, ist sie nicht bekannt.</summary>
    public int InternalPosition => _felder?.InternalPosition ?? 0;

    /// <summary>Die innere Abfrage, auf die die <see cref="InternalPosition"/> zeigt.</summary>
    public string? InternalQuery => _felder?.InternalQuery;

    /// <summary>Der PL/pgSQL-Aufrufstapel.</summary>
    public string? Where => _felder?.Where;

    /// <summary>Der Schema-Name des verursachenden Objekts.</summary>
    public string? SchemaName => _felder?.SchemaName;

    /// <summary>Der Tabellenname.</summary>
    public string? TableName => _felder?.TableName;

    /// <summary>Der Spaltenname.</summary>
    public string? ColumnName => _felder?.ColumnName;

    /// <summary>Der Datentypname.</summary>
    public string? DataTypeName => _felder?.DataTypeName;

    /// <summary>Der Beschränkungsname.</summary>
    public string? ConstraintName => _felder?.ConstraintName;

    /// <summary>Die Quelldatei des Servers, die den Fehler gemeldet hat.</summary>
    public string? File => _felder?.File;

    /// <summary>Die Zeile der Quelldatei.</summary>
    public string? Line => _felder?.Line;

    /// <summary>Die Routine in der Quelldatei.</summary>
    public string? Routine => _felder?.Routine;

    /// <summary>Der Befehl des Stapels, aus dem der Fehler kam. <see langword="null"/>, war es ein Fehler außerhalb eines Stapels.</summary>
    public PgBatchCommand? BatchCommand { get; internal set; }

    /// <inheritdoc />
    protected override DbBatchCommand? DbBatchCommand => BatchCommand;
}
