using System.Data;
using System.Data.Common;
using Wellavik.Data.MySql.Protokoll;

namespace Wellavik.Data.MySql;

/// <summary>
/// Ein Befehl über einer Verbindung oder einer Quelle. Die Verbindung plant ihn bei jedem Lauf in Schritte
/// (<see cref="MyPlanung"/>) und führt sie aus.
/// </summary>
public sealed class MySqlCommand : DbCommand
{
    private string _text = string.Empty;
    private CommandType _art = CommandType.Text;
    private int? _zeitlimit;
    private MySqlConnection? _verbindung;
    private bool _vorbereitet;

    public MySqlCommand()
    {
    }

    public MySqlCommand(string? commandText, MySqlConnection? connection = null)
    {
        // A null text is stored as empty so that CommandText never returns null; running it then
        // fails in MyPlanung.
        _text = commandText ?? string.Empty;
        _verbindung = connection;
    }

    /// <summary>
    /// Die Quelle (<see cref="MySqlDataSource"/>), von der der Befehl ausgeführt wird, solange er keine eigene Verbindung hat.
    /// </summary>
    internal MySqlDataSource? Quelle { get; init; }

    /// <summary>
    /// Die verliehene Sitzung, falls der Befehl von einer Quelle ausgeführt wurde – damit <see cref="Cancel"/> sie erreicht.
    /// </summary>
    private MySqlConnection? _quellVerbindung;

    [System.Diagnostics.CodeAnalysis.AllowNull]
    public override string CommandText
    {
        get => _text;
        set => _text = value ?? string.Empty;
    }

    public override int CommandTimeout
    {
        // Order: own value, then the connection's settings, then the source's, then 30 seconds.
        // Zero is accepted and means no limit.
        get => _zeitlimit ?? _verbindung?.Einstellungen.DefaultCommandTimeout ?? Quelle?.Einstellungen.DefaultCommandTimeout ?? 30;
        set { if (value < 0) throw new ArgumentOutOfRangeException(nameof(value), "Das Zeitlimit darf nicht negativ sein."); _zeitlimit = value; }
    }

    public override CommandType CommandType
    {
        get => _art;
        set { if (!Enum.IsDefined(value)) throw new ArgumentOutOfRangeException(nameof(value), "Unbekannte Befehlsart."); _art = value; }
    }

    public override bool DesignTimeVisible { get; set; }

    public override UpdateRowSource UpdatedRowSource { get; set; }

    public new MySqlConnection? Connection
    {
        get => _verbindung;
        set => _verbindung = value;
    }

    protected override DbConnection? DbConnection
    {
        get => _verbindung;
        set => _verbindung = (MySqlConnection?)value;
    }

    protected override DbParameterCollection DbParameterCollection => Parameters;

    public new MySqlParameterCollection Parameters { get; } = new();

    public new MySqlTransaction? Transaction { get; set; }

    protected override DbTransaction? DbTransaction
    {
        get => Transaction;
        set => Transaction = (MySqlTransaction?)value;
    }

    public new MySqlParameter CreateParameter() => new();

    protected override DbParameter CreateDbParameter() => CreateParameter();

    /// <summary>
    /// Bricht den laufenden Befehl der verbundenen (oder der von der Quelle verliehenen) Sitzung ab.
    /// </summary>
    public override void Cancel() => (_verbindung ?? _quellVerbindung)?.BrichAb(this);

    /// <summary>Lässt die Anweisungen des Befehls vom Server vorbereiten.</summary>
    public override void Prepare() => PrepareAsync(CancellationToken.None).GetAwaiter().GetResult();

    public override async Task PrepareAsync(CancellationToken cancellationToken = default)
    {
        // A prepared statement belongs to one session; a source-only command would lose it with
        // the borrowed session.
        if (_verbindung is null && Quelle is not null)
            throw new NotSupportedException("Ein Befehl einer MySqlDataSource ohne eigene Verbindung lässt sich nicht vorbereiten.");
        var verbindung = _verbindung ?? throw new InvalidOperationException("Der Befehl hat keine Verbindung.");
        var ablauf = await PlaneAsync(verbindung, vorbereitet: true, cancellationToken).ConfigureAwait(false);
        await verbindung.BereiteVorAsync(ablauf, CommandTimeout, this, cancellationToken).ConfigureAwait(false);
        // Set only after the server accepted the preparation; from then on every run goes binary.
        _vorbereitet = true;
    }

    public override int ExecuteNonQuery() => ExecuteNonQueryAsync(CancellationToken.None).GetAwaiter().GetResult();

    public override async Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken)
    {
        await using var leser = await StarteAsync(CommandBehavior.Default, cancellationToken).ConfigureAwait(false);
        // Drains every result so that RecordsAffected covers all statements, not only the first.
        while (await leser.NextResultAsync(cancellationToken).ConfigureAwait(false)) { }
        return leser.RecordsAffected;
    }

    public override object? ExecuteScalar() => ExecuteScalarAsync(CancellationToken.None).GetAwaiter().GetResult();

    public override async Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken)
    {
        await using var leser = await StarteAsync(CommandBehavior.Default, cancellationToken).ConfigureAwait(false);
        object? wert = null;
        // A statement that returns no columns yields null; only the first column of the first row
        // is kept.
        if (leser.FieldCount > 0 && await leser.ReadAsync(cancellationToken).ConfigureAwait(false))
            wert = leser.GetValue(0);
        // Remaining results are still consumed so that the session is ready for the next command.
        while (await leser.NextResultAsync(cancellationToken).ConfigureAwait(false)) { }
        return wert;
    }

    /// <summary>Führt den Befehl aus und liefert den Leser.</summary>
    public new MySqlDataReader ExecuteReader() => (MySqlDataReader)ExecuteDbDataReader(CommandBehavior.Default);

    public new MySqlDataReader ExecuteReader(CommandBehavior behavior) => (MySqlDataReader)ExecuteDbDataReader(behavior);

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        => ExecuteDbDataReaderAsync(behavior, CancellationToken.None).GetAwaiter().GetResult();

    protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken)
        => await StarteAsync(behavior, cancellationToken).ConfigureAwait(false);

    private Task<MySqlDataReader> StarteAsync(CommandBehavior behavior, CancellationToken cancellationToken)
    {
        // Ein Befehl ohne eigene Verbindung von einer MySqlDataSource läuft auf einer verliehenen Sitzung;
        // der Leser schließt sie mit.
        if (_verbindung is null && Quelle is { } quelle)
            return StarteAusQuelleAsync(quelle, behavior, cancellationToken);

        return StarteAufAsync(_verbindung ?? throw new InvalidOperationException("Der Befehl hat keine Verbindung."), behavior, cancellationToken);
    }

    private async Task<MySqlDataReader> StarteAusQuelleAsync(MySqlDataSource quelle, CommandBehavior behavior, CancellationToken cancellationToken)
    {
        var verbindung = await quelle.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // Kept after the run too, so Cancel reaches the session most recently borrowed.
        _quellVerbindung = verbindung;
        // CloseConnection makes disposing the reader return the borrowed session.
        try { return await StarteAufAsync(verbindung, behavior | CommandBehavior.CloseConnection, cancellationToken).ConfigureAwait(false); }
        catch { await verbindung.DisposeAsync().ConfigureAwait(false); throw; }
    }

    private async Task<MySqlDataReader> StarteAufAsync(MySqlConnection verbindung, CommandBehavior behavior, CancellationToken cancellationToken)
    {
        var ablauf = await PlaneAsync(verbindung, _vorbereitet, cancellationToken).ConfigureAwait(false);
        return await verbindung.StarteAsync(ablauf, behavior, CommandTimeout, besitzer: this, cancellationToken).ConfigureAwait(false);
    }

    private async Task<MyAblauf> PlaneAsync(MySqlConnection verbindung, bool vorbereitet, CancellationToken cancellationToken)
    {
        // Checked before reading Sitzung, which is only meaningful on an open connection.
        if (verbindung.State != ConnectionState.Open)
            throw new InvalidOperationException("Die Verbindung ist nicht geöffnet.");
        // COM_QUERY rows are text; no connection setting asks for binary rows.
        var schritte = await MyPlanung.PlaneAsync(verbindung, _text, _art, Parameters, vorbereitet, befehl: 0,
            stapelbefehl: null, CommandTimeout, zeilenBinaer: false, cancellationToken).ConfigureAwait(false);
        return new MyAblauf(schritte);
    }
}
