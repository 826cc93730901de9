/*
 * Runs SQL text or stored procedures over a TdsConnection by handing a deferred request builder to
 * the connection's StarteAnfrageAsync, which returns a streaming TdsDataReader. Each synchronous
 * Execute method blocks on its async counterpart. The builder runs Baue, which rejects
 * TableDirect, wraps the text in SET statements for KeyInfo or SchemaOnly, and adds an RPC payload
 * where parameters need one. ExecuteNonQuery and ExecuteScalar read every result set to the end
 * and then call WirfGesammelte before returning. The started reader is stored through a callback
 * in _leser, so that Cancel can reach it.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

using Wellavik.Data.Tds.Protokoll;

namespace Wellavik.Data.Tds;

/// <summary>
/// SQL-Befehl – Hülle über <see cref="TdsConnection.StarteAnfrageAsync"/>:
/// Streaming-Reader, Parameter, Skalar/NonQuery,
/// <see cref="Cancel"/>, <see cref="Prepare"/> no-op.
/// </summary>
public class TdsCommand : DbCommand
{
    /// <summary>
    /// Volatile, because Cancel may read this field on a thread other than the one whose callback
    /// assigned it.
    /// </summary>
    private volatile TdsDataReader? _leser;
    private string _text = string.Empty;
    private readonly TdsParameterCollection _parameter = new();
    /// <summary>
    /// Null means no timeout has been set on the command, so the getter falls back to the
    /// connection's value.
    /// </summary>
    private int? _zeitlimit;
    private TdsConnection? _verbindung;
    private TdsTransaction? _transaktion;

    /// <inheritdoc />
    public override CommandType CommandType { get; set; } = CommandType.Text;

    /// <summary>
    /// Ein neuer, leerer SQL-Befehl.
    /// </summary>
    public TdsCommand()
    {
    }

    /// <summary>
    /// Ein SQL-Befehl mit Text und optional einer Verbindung.
    /// </summary>
    /// <param name="commandText">Der CommandText.</param>
    /// <param name="connection">Die Verbindung; optional.</param>
    public TdsCommand(string commandText, TdsConnection? connection = null)
    {
        _text = commandText ?? string.Empty;
        _verbindung = connection;
    }

    /// <inheritdoc />
    [AllowNull]
    public override string CommandText
    {
        get => _text;
        set => _text = value ?? string.Empty;
    }

    /// <inheritdoc />
    public override int CommandTimeout
    {
        // With no value set and no connection, this yields 30; an explicit 0 is returned as 0.
        get => _zeitlimit ?? _verbindung?.CommandTimeout ?? 30;
        set
        {
            if (value < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(value), "Das Zeitlimit darf nicht negativ sein.");
            }

            _zeitlimit = value;
        }
    }

    /// <inheritdoc />
    public override bool DesignTimeVisible { get; set; }

    /// <inheritdoc />
    public override UpdateRowSource UpdatedRowSource { get; set; }

    /// <summary>
    /// Die Verbindung dieses Befehls.
    /// </summary>
    public new TdsConnection? Connection
    {
        get => _verbindung;
        set => _verbindung = value;
    }

    /// <summary>
    /// Die Parameter dieses Befehls.
    /// </summary>
    public new TdsParameterCollection Parameters => _parameter;

    /// <inheritdoc />
    protected override DbConnection? DbConnection
    {
        get => _verbindung;
        // The explicit cast throws InvalidCastException for any connection that is not a
        // TdsConnection.
        set => _verbindung = (TdsConnection?)value;
    }

    /// <inheritdoc />
    protected override DbParameterCollection DbParameterCollection => _parameter;

    /// <inheritdoc />
    protected override DbTransaction? DbTransaction
    {
        get => Transaction;
        set => Transaction = (TdsTransaction?)value;
    }

    /// <summary>
    /// Die zugeordnete Transaktion.
    /// </summary>
    public new TdsTransaction? Transaction
    {
        // A transaction flagged IstBeendet reads as null, so StarteAsync never passes a finished
        // transaction on.
        get => _transaktion is { IstBeendet: false } ? _transaktion : null;
        set => _transaktion = value;
    }

    /// <inheritdoc />
    public new TdsParameter CreateParameter() => new();

    /// <inheritdoc />
    protected override DbParameter CreateDbParameter() => new TdsParameter();

    /// <inheritdoc />
    public override void Cancel()
    {
        var leser = _leser;
        // Does nothing when no reader has started yet; otherwise it blocks until Abbrechen
        // completes.
        leser?.Abbrechen(Wellavik.Data.Tds.Protokoll.Abbruchgrund.Benutzer).GetAwaiter().GetResult();
    }

    /// <summary>
    /// No-op – der Server bereitet pro Ausführung vor.
    /// </summary>
    public override void Prepare()
    {
        // bewusst leer
    }

    /// <inheritdoc />
    public override int ExecuteNonQuery() =>
        ExecuteNonQueryAsync(CancellationToken.None).GetAwaiter().GetResult();

    /// <inheritdoc />
    public override async Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken)
    {
        // Passes true for sammeln; WirfGesammelte is called only after every result set has been
        // drained.
        var leser = await StarteAsync(CommandBehavior.Default, true, cancellationToken)
            .ConfigureAwait(false);
        await using var _ = leser.ConfigureAwait(false);
        // Moving through every result set lets RecordsAffected count the rows of each statement,
        // not just the first.
        while (await leser.NextResultAsync(cancellationToken).ConfigureAwait(false))
        {
            // Zeilen relaxed verwerfen; RecordsAffected sammelt sich.
        }

        leser.WirfGesammelte();
        return leser.RecordsAffected;
    }

    /// <inheritdoc />
    public override object? ExecuteScalar() =>
        ExecuteScalarAsync(CancellationToken.None).GetAwaiter().GetResult();

    /// <inheritdoc />
    public override async Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken)
    {
        var leser = await StarteAsync(CommandBehavior.Default, true, cancellationToken)
            .ConfigureAwait(false);
        await using var _ = leser.ConfigureAwait(false);
        // Takes only the first column of the first row; an empty first result gives null.
        var ergebnis = await leser.ReadAsync(cancellationToken).ConfigureAwait(false)
            ? Skalar(leser)
            : (object?)null;
        while (await leser.NextResultAsync(cancellationToken).ConfigureAwait(false))
        {
            // Restliche Ergebnismengen wie unter SqlClient relaxed verwerfen.
        }

        leser.WirfGesammelte();
        return ergebnis;
    }

    /// <summary>
    /// Virtual hook for turning the first column into the scalar result.
    /// </summary>
    internal virtual object? Skalar(TdsDataReader leser) => leser.GetValue(0);

    /// <inheritdoc />
    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) =>
        ExecuteDbDataReaderAsync(behavior, CancellationToken.None).GetAwaiter().GetResult();

    /// <inheritdoc />
    protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(
        CommandBehavior behavior, CancellationToken cancellationToken) =>
        await StarteAsync(behavior, false, cancellationToken).ConfigureAwait(false);

    // Verhaltensoptionen: Vorspann = FMTONLY OFF, dann die gewünschten
    // Optionen; Endung = Abschaltung dieser Optionen. Ohne Optionen null.
    internal static (string Praefix, string Endung)? Optionen(CommandBehavior behavior)
    {
        // Example: KeyInfo|SchemaOnly gives the prefix " SET FMTONLY OFF; SET NO_BROWSETABLE ON;
        // SET FMTONLY ON; " and the suffix " SET FMTONLY OFF; SET NO_BROWSETABLE OFF;", which
        // switches the options off in reverse order.
        var ein = string.Empty;
        var aus = string.Empty;

        if ((behavior & CommandBehavior.KeyInfo) != 0)
        {
            ein += " SET NO_BROWSETABLE ON;";
        }

        if ((behavior & CommandBehavior.SchemaOnly) != 0)
        {
            ein += " SET FMTONLY ON;";
            aus += " SET FMTONLY OFF;";
        }

        if ((behavior & CommandBehavior.KeyInfo) != 0)
        {
            aus += " SET NO_BROWSETABLE OFF;";
        }

        // Null tells MitOptionen to leave the text and command type unchanged.
        return ein.Length == 0 ? null : (" SET FMTONLY OFF;" + ein + " ", aus);
    }

    private Task<TdsDataReader> StarteAsync(
        CommandBehavior behavior, bool sammeln, CancellationToken cancellationToken)
    {
        // The connection is checked before anything is built or sent.
        var verbindung = _verbindung ?? throw new System.InvalidOperationException(
            "Der Befehl hat keine Verbindung.");

        // Baue runs only when the connection invokes the lambda, and the callback stores the new
        // reader for Cancel.
        return verbindung.StarteAnfrageAsync(
            Transaction,
            () => Baue(verbindung, behavior),
            behavior,
            sammeln,
            CommandTimeout,
            leser => _leser = leser,
            cancellationToken);
    }

    private TdsAnfrage Baue(TdsConnection verbindung, CommandBehavior behavior)
    {
        PruefeArt(CommandType);
        var (text, art, neu, mitAusgabe) = MitOptionen(behavior, _text, CommandType, _parameter);
        // A plain text batch is sent unless output values are wanted or TdsRpc.Braucht requires an
        // RPC for these parameters.
        var rpc = mitAusgabe || TdsRpc.Braucht(art, _parameter)
            ? TdsRpc.Baue(text, art, _parameter, verbindung.Sitzung, mitAusgabe)
            : null;
        // The output callback is attached only when the RPC reports output, so that Uebernimm can
        // copy values back.
        return new TdsAnfrage(
            text,
            rpc?.Nutzlast,
            neu,
            rpc is { HatAusgabe: true } ? rpc.Uebernimm : null);
    }

    internal static void PruefeArt(CommandType art)
    {
        if (art == CommandType.TableDirect)
        {
            // Called first in Baue, so TableDirect fails before any text is rewritten.
            throw new NotSupportedException(
                "CommandType.TableDirect wird nicht unterstützt (SqlClient kennt es ebenso wenig).");
        }
    }

    internal static (string Text, CommandType Art, bool Neu, bool MitAusgabe)
        MitOptionen(
            CommandBehavior behavior, string text, CommandType art, TdsParameterCollection parameter)
    {
        var optionen = Optionen(behavior);
        if (optionen is null)
        {
            return (text, art, false, false);
        }

        var (praefix, endung) = optionen.Value;
        // Return values are requested only for stored procedures outside SchemaOnly, because a
        // FMTONLY run executes nothing.
        var mitAusgabe = art == CommandType.StoredProcedure &&
            (behavior & CommandBehavior.SchemaOnly) == 0 &&
            TdsRpc.HatRueckgabe(parameter);
        // Stored procedures are rewritten into text through ProzedurAlsText, since the SET prefix
        // cannot precede an RPC call.
        var neu = art == CommandType.StoredProcedure ? praefix + TdsRpc.ProzedurAlsText(text, parameter, mitAusgabe) : praefix + text;
        // Example: "SELECT 1" with KeyInfo becomes " SET FMTONLY OFF; SET NO_BROWSETABLE ON;
        // SELECT 1\n SET NO_BROWSETABLE OFF;" with type Text and Neu set to true.
        return (neu + "\n" + endung, CommandType.Text, true, mitAusgabe);
    }
}
