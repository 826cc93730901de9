/*
 * Sends all collected batch commands in one request, as a sequence of RPC calls on a
 * TdsConnection. Every execute method, synchronous ones by blocking on the async version, goes
 * through StarteAsync. StarteAsync hands the connection a builder delegate (Baue) and a callback
 * that stores the reader. Baue checks each command, rewrites it through TdsCommand.MitOptionen,
 * packs the entries with TdsRpc.BaueStapel and keeps a snapshot of the sent commands. After the
 * last packet, the per-command affected row counts are written back to those commands in send
 * order.
 */
using System.Data;
using System.Data.Common;
using Wellavik.Data.Tds.Protokoll;

namespace Wellavik.Data.Tds;

/// <summary>
/// Ein Stapel von Befehlen, der in einer einzelnen Anfrage gesendet wird.
/// </summary>
/// <remarks>
/// Die Befehle werden als Folge serverseitiger Prozeduraufrufe (RPC) gesendet.
/// </remarks>
public class TdsBatch : DbBatch
{
    /// <summary>
    /// Baue reads the inner list only when the request is built, so commands added afterwards do
    /// not belong to a batch already sent.
    /// </summary>
    private readonly TdsBatchCommandCollection _befehle = [];

    /// <summary>
    /// Null means no limit of its own, so Timeout falls back to the connection or to 30.
    /// </summary>
    private int? _zeitlimit;
    private TdsConnection? _verbindung;
    private TdsTransaction? _transaktion;
    /// <summary>
    /// Written by the reader callback in StarteAsync and read by Cancel; volatile so that Cancel
    /// sees the latest reader.
    /// </summary>
    private volatile TdsDataReader? _leser;
    /// <summary>
    /// Snapshot of the commands in send order: index i matches stapel.Zeilen[i], and the reader
    /// callback passes this array to the reader as Stapelbefehle.
    /// </summary>
    private TdsBatchCommand[] _gesendet = [];

    /// <summary>Legt einen Stapel ohne Verbindung an.</summary>
    public TdsBatch()
    {
    }

    /// <summary>Legt einen Stapel mit der Verbindung und, ist sie angegeben, der
    /// Transaktion an.</summary>
    public TdsBatch(TdsConnection connection, TdsTransaction? transaction = null)
    {
        _verbindung = connection;
        _transaktion = transaction;
    }

    /// <summary>Die Befehle des Stapels.</summary>
    public new TdsBatchCommandCollection BatchCommands => _befehle;

    /// <inheritdoc/>
    protected override DbBatchCommandCollection DbBatchCommands => _befehle;

    /// <summary>Die Verbindung, auf der der Stapel läuft.</summary>
    public new TdsConnection? Connection
    {
        get => _verbindung;
        set => _verbindung = value;
    }

    /// <inheritdoc/>
    protected override DbConnection? DbConnection
    {
        get => _verbindung;
        set => _verbindung = (TdsConnection?)value;
    }

    /// <summary>Die Transaktion des Stapels; eine beendete zählt nicht.</summary>
    public new TdsTransaction? Transaction
    {
        // A transaction with IstBeendet set is reported as null, so StarteAsync then starts the
        // request without one.
        get => _transaktion is { IstBeendet: true } ? null : _transaktion;
        set => _transaktion = value;
    }

    /// <inheritdoc/>
    protected override DbTransaction? DbTransaction
    {
        get => Transaction;
        set => Transaction = (TdsTransaction?)value;
    }

    /// <summary>Das Zeitlimit des Stapels in Sekunden; ohne eigenes das der Verbindung,
    /// ohne Verbindung 30.</summary>
    public override int Timeout
    {
        // With no own limit and a connection CommandTimeout of 15 this gives 15; with neither it
        // gives 30. A set value of 0 passes the check below.
        get => _zeitlimit ?? _verbindung?.CommandTimeout ?? 30;
        set
        {
            if (value < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value), "Das Zeitlimit darf nicht negativ sein.");
            }

            _zeitlimit = value;
        }
    }

    /// <summary>Bildet einen Stapelbefehl.</summary>
    public TdsBatchCommand CreateBatchCommand() => new();

    /// <inheritdoc/>
    protected override DbBatchCommand CreateDbBatchCommand() => new TdsBatchCommand();

    /// <inheritdoc/>
    public override void Cancel() => _leser?.Abbrechen(Abbruchgrund.Benutzer).GetAwaiter().GetResult();

    /// <summary>Ohne Wirkung: ein RPC-Stapel braucht keine Vorbereitung.</summary>
    public override void Prepare()
    {
    }

    /// <summary>Ohne Wirkung: ein RPC-Stapel braucht keine Vorbereitung.</summary>
    public override Task PrepareAsync(CancellationToken cancellationToken = default) =>
        Task.CompletedTask;

    /// <inheritdoc/>
    public override int ExecuteNonQuery() => ExecuteNonQueryAsync().GetAwaiter().GetResult();

    /// <inheritdoc/>
    public override async Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken = default)
    {
        // sammeln is true here and pairs with WirfGesammelte, which runs only after every result
        // set has been drained.
        TdsDataReader leser = await StarteAsync(CommandBehavior.Default, sammeln: true, cancellationToken)
            .ConfigureAwait(false);
        await using (leser.ConfigureAwait(false))
        {
            // Reads past every result set, so RecordsAffected is read only after the whole batch
            // has been consumed.
            while (await leser.NextResultAsync(cancellationToken).ConfigureAwait(false))
            {
            }

            leser.WirfGesammelte();
            return leser.RecordsAffected;
        }
    }

    /// <inheritdoc/>
    public override object? ExecuteScalar() => ExecuteScalarAsync().GetAwaiter().GetResult();

    /// <inheritdoc/>
    public override async Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken = default)
    {
        TdsDataReader leser = await StarteAsync(CommandBehavior.Default, sammeln: true, cancellationToken)
            .ConfigureAwait(false);
        await using (leser.ConfigureAwait(false))
        {
            // Only the first row of the first result set is looked at; an empty first result gives
            // null, and the remaining results are still drained below.
            object? erg = await leser.ReadAsync(cancellationToken).ConfigureAwait(false)
                ? Skalar(leser)
                : null;

            while (await leser.NextResultAsync(cancellationToken).ConfigureAwait(false))
            {
            }

            leser.WirfGesammelte();
            return erg;
        }
    }

    /// <summary>Der Wert, den <see cref="ExecuteScalarAsync"/> liefert: der erste Wert
    /// der gelesenen Zeile.</summary>
    internal virtual object? Skalar(TdsDataReader leser) => leser.GetValue(0);

    /// <inheritdoc/>
    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
    {
        return ExecuteDbDataReaderAsync(behavior, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <inheritdoc/>
    protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(
        CommandBehavior behavior, CancellationToken cancellationToken)
    {
        // sammeln is false here, and the caller receives the open reader directly.
        return await StarteAsync(behavior, false, cancellationToken).ConfigureAwait(false);
    }

    private Task<TdsDataReader> StarteAsync(CommandBehavior behavior, bool sammeln, CancellationToken cancellationToken)
    {
        // Fails before anything is built or sent.
        TdsConnection verbindung = _verbindung
            ?? throw new InvalidOperationException("Der Stapel hat keine Verbindung.");

        // Baue runs only when the connection invokes the delegate; the callback stores the reader
        // for Cancel and attaches the current _gesendet snapshot.
        return verbindung.StarteAnfrageAsync(
            Transaction,
            () => Baue(verbindung, behavior),
            behavior,
            sammeln,
            Timeout,
            leser =>
            {
                _leser = leser;
                leser.Stapelbefehle = _gesendet;
            },
            cancellationToken);
    }

    /// <summary>Setzt den RPC-Stapel auf die Verbindung zusammen.</summary>
    private TdsAnfrage Baue(TdsConnection verbindung, CommandBehavior behavior)
    {
        List<TdsBatchCommand> befehle = _befehle.Liste;
        // An empty batch is rejected, so no empty RPC payload is ever sent.
        if (befehle.Count == 0)
        {
            throw new InvalidOperationException("Der Stapel enthält keine Befehle.");
        }

        var eintraege = new List<(string Text, CommandType Art, TdsParameterCollection Parameter, bool Uebernimmt)>(
            befehle.Count);
        bool seitenweise = false;

        for (int i = 0; i < befehle.Count; i++)
        {
            TdsBatchCommand befehl = befehle[i];
            // Checked per command; the first invalid type or blank text stops the build before any
            // payload exists.
            TdsCommand.PruefeArt(befehl.CommandType);
            if (string.IsNullOrWhiteSpace(befehl.CommandText))
            {
                throw new InvalidOperationException($"Der Befehl {i + 1} des Stapels hat keinen Text.");
            }

            (string text, CommandType art, bool mitOpt, bool uebernimmt) =
                TdsCommand.MitOptionen(behavior, befehl.CommandText, befehl.CommandType, befehl.Parameters);

            // The rewritten text and type go into the entry, while the parameters stay the
            // command's own collection.
            eintraege.Add((text, art, befehl.Parameters, uebernimmt));
            // If any single command needs the result framing, the whole request is sent with
            // options.
            seitenweise |= mitOpt;
            befehl.Vergiss();
        }

        // The session from the connection is passed along with the entries into the RPC payload.
        TdsRpcStapel stapel = TdsRpc.BaueStapel(eintraege, verbindung.Sitzung);
        // A copy, so later edits to the collection cannot shift the index pairing with
        // stapel.Zeilen.
        TdsBatchCommand[] gesendet = [.. befehle];
        _gesendet = gesendet;

        return new TdsAnfrage(
            Text: string.Empty,
            Nutzlast: stapel.Nutzlast,
            MitOptionen: seitenweise,
            NachAntwort: antwort =>
            {
                // The batch must absorb the response first; only then does Zeilen hold one count
                // per command, e.g. three commands give Zeilen[0..2] for gesendet[0..2].
                stapel.Uebernimm(antwort);
                for (int i = 0; i < gesendet.Length; i++)
                {
                    gesendet[i].SetzeBetroffen(stapel.Zeilen[i]);
                }
            },
            Abschnitte: stapel.Anzahl);
    }
}
