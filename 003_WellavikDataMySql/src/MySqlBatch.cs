using System.Data;
using System.Data.Common;
using Wellavik.Data.MySql.Protokoll;

namespace Wellavik.Data.MySql;

/// <summary>
/// Ein MySQL-Stapel: mehrere Befehle, deren Schritte in einem Ablauf an den Server gehen
/// (<see cref="DbBatch" /> ab .NET 6).
/// </summary>
public sealed class MySqlBatch : DbBatch
{

    #region Zustand

    private readonly MySqlBatchCommandCollection _befehle = new();

    private int? _zeitlimit;

    /// <summary>Die Verbindung, an der der Stapel läuft (kann gesetzt sein).</summary>
    private MySqlConnection? _verbindung;

    /// <summary>Wurde der Stapel vorbereitet?</summary>
    private bool _vorbereitet;

    /// <summary>
    /// Die für den Lauf geholte Verbindung der Quelle — hier geparkt, damit
    /// <see cref="Cancel" /> sie erreicht.
    /// </summary>
    private MySqlConnection? _quellVerbindung;

    #endregion

    #region Konstruktion

    /// <summary>Ein neuer, leerer Stapel ohne Verbindung.</summary>
    public MySqlBatch()
    {
    }

    /// <summary>Ein neuer, leerer Stapel an einer Verbindung.</summary>
    public MySqlBatch(MySqlConnection connection)
    {
        _verbindung = connection;
    }

    #endregion

    #region Eigenschaften

    /// <summary>Die Befehle des Stapels.</summary>
    public new MySqlBatchCommandCollection BatchCommands => _befehle;

    /// <inheritdoc />
    protected override DbBatchCommandCollection DbBatchCommands => _befehle;

    /// <summary>Die Verbindung (typisiert).</summary>
    public new MySqlConnection? Connection
    {
        get => _verbindung;
        set => _verbindung = value;
    }

    /// <summary>Die Quelle — nur einrichtbar.</summary>
    internal MySqlDataSource? Quelle { get; init; }

    /// <inheritdoc />
    protected override DbConnection? DbConnection
    {
        get => _verbindung;
        set => _verbindung = (MySqlConnection?)value;
    }

    /// <summary>Die Transaktion des Stapels (typisiert).</summary>
    public new MySqlTransaction? Transaction { get; set; }

    /// <inheritdoc />
    protected override DbTransaction? DbTransaction
    {
        get => Transaction;
        set => Transaction = (MySqlTransaction?)value;
    }

    /// <summary>
    /// Das Zeitlimit in Sekunden; ohne eigenen Wert von der Verbindung oder der Quelle.
    /// </summary>
    public override int Timeout
    {
        get => _zeitlimit
            ?? _verbindung?.Einstellungen.DefaultCommandTimeout
            ?? Quelle?.Einstellungen.DefaultCommandTimeout
            ?? 30;
        set
        {
            if (value < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value), "Das Zeitlimit darf nicht negativ sein.");
            }

            _zeitlimit = value;
        }
    }

    #endregion

    #region Befehle

    /// <summary>Ein neuer, leerer Stapelbefehl.</summary>
    public new MySqlBatchCommand CreateBatchCommand() => new();

    /// <inheritdoc />
    protected override DbBatchCommand CreateDbBatchCommand() => new MySqlBatchCommand();

    #endregion

    #region Abbruch und Vorbereitung

    /// <inheritdoc />
    public override void Cancel()
        => (_verbindung ?? _quellVerbindung)?.BrichAb(this);

    /// <inheritdoc />
    public override void Prepare()
        => PrepareAsync().GetAwaiter().GetResult();

    /// <inheritdoc />
    public override async Task PrepareAsync(CancellationToken cancellationToken = default)
    {
        // Die Vorbereitung haftet an einer Sitzung; ein Stapel der Quelle hat keine eigene.
        if (_verbindung is null && Quelle is not null)
        {
            throw new NotSupportedException(
                "Ein Stapel einer MySqlDataSource ohne eigene Verbindung lässt sich nicht vorbereiten.");
        }

        var verbindung = _verbindung
            ?? throw new InvalidOperationException("Der Stapel hat keine Verbindung.");
        var ablauf = await PlaneAsync(verbindung, vorbereitet: true, cancellationToken).ConfigureAwait(false);
        await verbindung.BereiteVorAsync(ablauf, Timeout, this, cancellationToken).ConfigureAwait(false);
        _vorbereitet = true;
    }

    #endregion

    #region Ausführung

    /// <inheritdoc />
    public override int ExecuteNonQuery()
        => ExecuteNonQueryAsync().GetAwaiter().GetResult();

    /// <inheritdoc />
    public override async Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken = default)
    {
        await using var leser = await StarteAsync(CommandBehavior.Default, cancellationToken).ConfigureAwait(false);
        // Every result is drained so that RecordsAffected covers all commands.
        while (await leser.NextResultAsync(cancellationToken).ConfigureAwait(false))
        {
        }

        return leser.RecordsAffected;
    }

    /// <inheritdoc />
    public override object? ExecuteScalar()
        => ExecuteScalarAsync().GetAwaiter().GetResult();

    /// <inheritdoc />
    public override async Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken = default)
    {
        await using var leser = await StarteAsync(CommandBehavior.Default, cancellationToken).ConfigureAwait(false);
        object? ergebnis = null;
        // Der Skalar ist die erste Zelle der ersten Ergebnismenge; der Rest wird nur gelesen.
        if (leser.FieldCount > 0 && await leser.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            ergebnis = leser.GetValue(0);
        }

        while (await leser.NextResultAsync(cancellationToken).ConfigureAwait(false))
        {
        }

        return ergebnis;
    }

    /// <summary>Startet den Stapel und reicht die Ergebnisse durch.</summary>
    public new MySqlDataReader ExecuteReader(CommandBehavior behavior = CommandBehavior.Default)
        => (MySqlDataReader)ExecuteDbDataReader(behavior);

    /// <inheritdoc />
    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        => ExecuteDbDataReaderAsync(behavior, CancellationToken.None).GetAwaiter().GetResult();

    /// <inheritdoc />
    protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(
        CommandBehavior behavior, CancellationToken cancellationToken)
        => await StarteAsync(behavior, cancellationToken).ConfigureAwait(false);

    #endregion

    #region Hilfsfunktionen

    /// <summary>Startet den Stapel an der eigenen Verbindung oder an einer von der Quelle geholten.</summary>
    private async Task<MySqlDataReader> StarteAsync(CommandBehavior behavior, CancellationToken cancellationToken)
    {
        if (_verbindung is null && Quelle is { } quelle)
        {
            // Ein leerer Stapel bricht ab, bevor eine Verbindung aus dem Pool geholt wird.
            if (_befehle.Count == 0)
            {
                throw new InvalidOperationException("Der Stapel enthält keine Befehle.");
            }

            var geholt = await quelle.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            _quellVerbindung = geholt;
            try
            {
                var ablauf = await PlaneAsync(geholt, _vorbereitet, cancellationToken).ConfigureAwait(false);
                // CloseConnection hands the pooled connection to the reader; disposing the reader
                // returns it to the pool.
                return await geholt.StarteAsync(
                    ablauf, behavior | CommandBehavior.CloseConnection, Timeout, this, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch
            {
                await geholt.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }

        var verbindung = _verbindung
            ?? throw new InvalidOperationException("Der Stapel hat keine Verbindung.");
        var eigenerAblauf = await PlaneAsync(verbindung, _vorbereitet, cancellationToken).ConfigureAwait(false);
        return await verbindung.StarteAsync(eigenerAblauf, behavior, Timeout, this, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Plant jeden Befehl mit seiner Nummer und fügt die Schritte zu einem Ablauf.</summary>
    private async Task<MyAblauf> PlaneAsync(MySqlConnection verbindung, bool vorbereitet, CancellationToken cancellationToken)
    {
        if (_befehle.Count == 0)
        {
            throw new InvalidOperationException("Der Stapel enthält keine Befehle.");
        }

        if (verbindung.State != ConnectionState.Open)
        {
            throw new InvalidOperationException("Die Verbindung ist nicht geöffnet.");
        }

        // A snapshot of the commands: changes to the collection after planning do not affect this
        // run.
        var stapelbefehle = _befehle.Liste.ToList();
        var schritte = new List<MySchritt>();
        for (var i = 0; i < stapelbefehle.Count; i++)
        {
            var befehl = stapelbefehle[i];
            schritte.AddRange(await MyPlanung.PlaneAsync(verbindung, befehl.CommandText, befehl.CommandType,
                befehl.Parameters, vorbereitet, befehl: i, stapelbefehl: befehl, Timeout, zeilenBinaer: false,
                cancellationToken).ConfigureAwait(false));
        }

        return new MyAblauf(schritte, stapelbefehle);
    }

    #endregion
}
