using Wellavik.Data.PostgreSql.Protokoll;

namespace Wellavik.Data.PostgreSql;

/// <summary>
/// Eine Meldung des Servers, die zu keinem Fehler gehört, etwa der <c>NOTICE</c>- und der <c>WARNING</c>-Zweig des <c>RAISE</c>
/// in einer Funktion oder Prozedur. Sie sagt nichts über Erfolg oder Scheitern.
/// </summary>
public sealed class PgNotice
{
    /// <summary>Die Angaben der Meldung.</summary>
    private readonly PgFelder _felder;

    /// <summary>Baut die Meldung aus ihren Angaben.</summary>
    /// <param name="felder">Die Angaben der Meldung.</param>
    internal PgNotice(PgFelder felder)
    {
        // Unlike PgException, a notice always has its fields, so no property here needs a null
        // fallback.
        _felder = felder;
    }

    /// <summary>Der Fünfbuchstabenschlüssel des Befundes nach dem SQL-Standard.</summary>
    public string SqlState => _felder.SqlState;

    /// <summary>Die Schwere der Bemerkung, in der Sprache des Servers.</summary>
    public string Severity => _felder.Severity;

    /// <summary>Die Schwere unabhängig von der Sprache des Servers.</summary>
    public string InvariantSeverity => _felder.InvariantSeverity;

    /// <summary>Die Meldung selbst.</summary>
    public string MessageText => _felder.MessageText;

    /// <summary>Weitere Einzelheiten.</summary>
    public string? Detail => _felder.Detail;

    /// <summary>Ein Hinweis auf Abhilfe.</summary>
    public string? Hint => _felder.Hint;

    /// <summary>Die Stelle im SQL-Text als Zeichen-Position ab 1; sonst 0.</summary>
    public int Position => _felder.Position;

    /// <summary>Die Stelle in der inneren Abfrage.</summary>
    public int InternalPosition => _felder.InternalPosition;

    /// <summary>Die innere Abfrage, auf die die <see cref="InternalPosition"/> zeigt.</summary>
    public string? InternalQuery => _felder.InternalQuery;

    /// <summary>Der Aufrufstapel der auslösenden PL/pgSQL-Funktion.</summary>
    public string? Where => _felder.Where;

    /// <summary>Der Schema-Name des Objekts, auf das sich die Bemerkung bezieht.</summary>
    public string? SchemaName => _felder.SchemaName;

    /// <summary>Der Tabellenname.</summary>
    public string? TableName => _felder.TableName;

    /// <summary>Der Spaltenname.</summary>
    public string? ColumnName => _felder.ColumnName;

    /// <summary>Der Datentypname.</summary>
    public string? DataTypeName => _felder.DataTypeName;

    /// <summary>Der Beschränkungsname.</summary>
    public string? ConstraintName => _felder.ConstraintName;

    /// <summary>Die Quelldatei des Servers, die die Bemerkung gemeldet hat.</summary>
    public string? File => _felder.File;

    /// <summary>Die Zeile der Quelldatei.</summary>
    public string? Line => _felder.Line;

    /// <summary>Die Routine in der Quelldatei.</summary>
    public string? Routine => _felder.Routine;

    /// <inheritdoc />
    public override string ToString() => $"{Severity}: {MessageText}";
}
