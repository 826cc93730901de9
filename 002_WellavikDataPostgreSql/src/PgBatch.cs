using System.Data;
using System.Data.Common;
using Wellavik.Data.PostgreSql.Protokoll;

namespace Wellavik.Data.PostgreSql;

/// <summary>
/// Ein PostgreSQL-Stapel: mehrere Befehle, die in einer Runde ans Datenbanksystem gehen
/// (<see cref="DbBatch" /> ab .NET 6, wie Npgsqls <c>NpgsqlBatch</c>).
/// </summary>
public sealed class PgBatch : DbBatch
{

    #region Zustand

    private readonly PgBatchCommandCollection _befehle = new();

    private int? _zeitlimit;

    /// <summary>Die Verbindung, an der der Stapel läuft (kann gesetzt sein).</summary>
    private PgConnection? _verbindung;

    /// <summary>Wurde der Stapel vorbereitet (Npgsqls Unterschied zur normalen Ausführung)?</summary>
    private bool _vorbereitet;

    /// <summary>
    /// Die für den Lauf geholte Verbindung des Datenspeichers — hier geparkt, damit
    /// <see cref="Cancel" /> sie erreicht.
    /// </summary>
    private PgConnection? _quellVerbindung;

    #endregion

    #region Konstruktion

    /// <summary>Ein neuer, leerer Stapel ohne Verbindung.</summary>
    public PgBatch()
    {
    }

    /// <summary>Ein neuer, leerer Stapel an einer Verbindung (Npgsqls <c>NpgsqlBatch(connection)</c>).</summary>
    public PgBatch(PgConnection connection)
    {
        _verbindung = connection;
    }

    #endregion

    #region Eigenschaften

    /// <summary>Die Befehle (eigene wie bei Npgsqls <c>BatchCommands</c>).</summary>
    public new PgBatchCommandCollection BatchCommands => _befehle;

    /// <inheritdoc />
    protected override DbBatchCommandCollection DbBatchCommands => _befehle;

    /// <summary>Die Verbindung (Npgsqls <c>Connection</c>, typisiert).</summary>
    public new PgConnection? Connection
    {
        get => _verbindung;
        set => _verbindung = value;
    }

    /// <summary>Der Datenspeicher — nur einrichtbar (Npgsqls internes <c>DataSource</c>-Setter).</summary>
    internal PgDataSource? Quelle { get; init; }

    /// <inheritdoc />
    protected override DbConnection? DbConnection
    {
        get => _verbindung;
        set => _verbindung = (PgConnection?)value;
    }

    /// <summary>Die Transaktion des Stapels (Npgsqls <c>Transaction</c>, typisiert).</summary>
    public new PgTransaction? Transaction { get; set; }

    /// <inheritdoc />
    protected override DbTransaction? DbTransaction
    {
        get => Transaction;
        set => Transaction = (PgTransaction?)value;
    }

    /// <summary>
    /// Das Zeitlimit in Sekunden (Npgsqls <c>Timeout</c>); ohne eigenen Wert vom Zugriffspfad
    /// (Verbindung oder Datenspeicher), wie bei Npgsql.
    /// </summary>
    public override int Timeout
    {
        // Resolution order: own value, then the connection's settings, then the data source's,
        // else 30 seconds. Setting 0 is stored as 0 and is not replaced by a fallback.
        get => _zeitlimit
            ?? _verbindung?.Einstellungen.CommandTimeout
            ?? Quelle?.Einstellungen.CommandTimeout
            ?? 30;
        set
        {
            // Only negatives are rejected; once set, the value can never go back to null, so the
            // fallback chain no longer applies.
            if (value < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value), "Das Zeitlimit darf nicht negativ sein.");
            }

            _zeitlimit = value;
        }
    }

    #endregion

    #region Befehle

    /// <summary>Ein neuer, leerer Stapelbefehl (Npgsqls <c>CreateBatchCommand</c>).</summary>
    public PgBatchCommand CreateBatchCommand() => new();

    /// <inheritdoc />
    protected override DbBatchCommand CreateDbBatchCommand() => new PgBatchCommand();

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
        // Npgsql: ein Stapel eines Datenspeichers ohne eigene Verbindung lässt sich nicht
        // vorbereiten — die Vorbereitung haftet an einer Sitzung.
        if (_verbindung is null && Quelle is not null)
        {
            // Preparation belongs to one session, but each run in the pool branch may get a
            // different pooled connection.
            throw new NotSupportedException(
                "Ein Stapel einer PgDataSource ohne eigene Verbindung lässt sich nicht vorbereiten " +
                "(wie bei Npgsql).");
        }

        var (verbindung, auftrag) = Plane(vorbereiten: true);
        await verbindung.BereiteVorAsync(auftrag, Timeout, cancellationToken, this).ConfigureAwait(false);
        // Set only after preparation succeeded; a failed or cancelled prepare leaves later runs
        // unprepared.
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
        do
        {
            // Wie Npgsql: nur den letzten Befehl des gelesenen Ablaufs werten — sonst zählte
            // ein einzelnes INSERT … VALUES (a),(b) nur eine geänderte Zeile.
            while (await leser.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
            }
        } while (await leser.NextResultAsync(cancellationToken).ConfigureAwait(false));

        // Both loops run to the end of all results before RecordsAffected is read, so every
        // command's completion has been processed. Each result's rows are skipped, not returned.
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
        do
        {
            // Wie ExecuteNonQuery: der Skalar gehört dem letzten Befehl des Ablaufs.
            var hatZeile = leser.FieldCount > 0 && await leser.ReadAsync(cancellationToken).ConfigureAwait(false);
            ergebnis = hatZeile ? leser.GetValue(0) : null;
        } while (await leser.NextResultAsync(cancellationToken).ConfigureAwait(false));

        return ergebnis;
    }

    /// <summary>
    /// Startet den Stapel und reicht die Ergebnisse durch (Npgsqls
    /// <c>NpgsqlBatch.ExecuteReader</c>).
    /// </summary>
    public new PgDataReader ExecuteReader(CommandBehavior behavior = CommandBehavior.Default)
        => (PgDataReader)ExecuteDbDataReader(behavior);

    /// <inheritdoc />
    protected override System.Data.Common.DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        => ExecuteDbDataReaderAsync(behavior, CancellationToken.None).GetAwaiter().GetResult();

    /// <inheritdoc />
    protected override async Task<System.Data.Common.DbDataReader> ExecuteDbDataReaderAsync(
        CommandBehavior behavior, CancellationToken cancellationToken)
        => await StarteAsync(behavior, cancellationToken).ConfigureAwait(false);

    #endregion

    #region Hilfsfunktionen

    /// <summary>
    /// Startet den Stapel (Npgsql: <c>NpgsqlBatch.Start</c>) — an der eigenen Verbindung oder an
    /// einer aus dem Datenspeicher geholten.
    /// </summary>
    private async Task<PgDataReader> StarteAsync(CommandBehavior behavior, CancellationToken cancellationToken)
    {
        // Pool branch: only when no connection was set and the batch came from a data source. An
        // explicitly set connection always wins over the data source.
        if (_verbindung is null && Quelle is { } quelle)
        {
            // Ein leerer Stapel bricht ab, bevor eine Verbindung aus dem Pool geholt wird.
            if (_befehle.Count == 0)
            {
                throw new InvalidOperationException("Der Stapel enthält keine Befehle.");
            }

            var geholt = await quelle.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            // Stored before the start so Cancel can reach the pooled connection while the run is
            // in flight. It is never cleared, so a later Cancel still targets this connection.
            _quellVerbindung = geholt;
            try
            {
                var (verbindung, auftrag) = Plane(geholt, _vorbereitet);
                // CloseConnection hands the pooled connection to the reader; disposing the reader
                // returns it to the pool.
                return await verbindung.StarteErweitertAsync(
                    auftrag, behavior | CommandBehavior.CloseConnection, Timeout, cancellationToken, this)
                    .ConfigureAwait(false);
            }
            catch
            {
                // Nur beim Fehlschlag des Starts (wie Npgsql) — holt der Leser ab, gehört
                // die Verbindung ihm (und kehrt mit CloseConnection in den Pool zurück).
                await geholt.DisposeAsync().ConfigureAwait(false);
                // On success the connection must not be disposed here, because the returned reader
                // still reads from it.
                throw;
            }
        }

        // Own-connection branch: no CloseConnection is added, so the caller's connection stays
        // open after the reader is closed.
        var (eigeneVerbindung, eigenerAuftrag) = Plane(_vorbereitet);
        return await eigeneVerbindung.StarteErweitertAsync(eigenerAuftrag, behavior, Timeout, cancellationToken, this)
            .ConfigureAwait(false);
    }

    /// <summary>Baut den Auftrag auf der eigenen Verbindung.</summary>
    private (PgConnection Verbindung, PgAuftrag Auftrag) Plane(bool vorbereiten)
    {
        var verbindung = _verbindung
            ?? throw new InvalidOperationException("Der Stapel hat keine Verbindung.");
        return Plane(verbindung, vorbereiten);
    }

    /// <summary>Baut den Auftrag auf einer bestimmten Verbindung (auch für den Pool-Zweig).</summary>
    private (PgConnection Verbindung, PgAuftrag Auftrag) Plane(PgConnection verbindung, bool vorbereiten)
    {
        if (_befehle.Count == 0)
        {
            throw new InvalidOperationException("Der Stapel enthält keine Befehle.");
        }

        // Applies to the pooled connection too; OpenConnectionAsync is expected to return it in
        // the open state.
        if (verbindung.State != ConnectionState.Open)
        {
            throw new InvalidOperationException("Die Verbindung ist nicht geöffnet.");
        }

        // A snapshot of the commands: changes to the collection after planning do not affect this
        // run.
        var auftrag = PgAuftrag.Fuer(_befehle.Liste.ToArray(), verbindung.Sitzung, vorbereiten);
        return (verbindung, auftrag);
    }

    #endregion
}
