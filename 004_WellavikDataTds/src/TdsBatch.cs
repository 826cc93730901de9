using System.Data;
using System.Data.Common;
using Wellavik.Data.Tds.Protokoll;

namespace Wellavik.Data.Tds;

/// <summary>
/// Mehrere TSQL-Anweisungen, die in einer Anfrage laufen.
/// </summary>
public class TdsBatch : DbBatch
{
    /// <summary>
    /// Der eigene Zeitlimit, <c>null</c> folgt dem der Verbindung.
    /// </summary>
    private int? _zeitlimit;

    /// <summary>
    /// Die Verbindung des Stapels.
    /// </summary>
    private TdsConnection? _verbindung;

    /// <summary>
    /// Die Transaktion des Stapels.
    /// </summary>
    private TdsTransaction? _transaktion;

    /// <summary>
    /// Der offene Leser des Stapels, <c>null</c> ohne Aufruf.
    /// </summary>
    private volatile TdsDataReader? _leser;

    /// <summary>
    /// Die Befehle des Stapels.
    /// </summary>
    private readonly TdsBatchCommandCollection _befehle = new();

    /// <summary>
    /// Die Befehle, die der letzte Aufruf zugrunde legte, in der Reihenfolge der Trefferquoten.
    /// </summary>
    private TdsBatchCommand[] _gesendet = [];

    /// <summary>
    /// Erzeugt einen leeren Stapel.
    /// </summary>
    public TdsBatch()
    {
    }

    /// <summary>
    /// Erzeugt einen Stapel auf einer Verbindung.
    /// </summary>
    /// <param name="connection">
    /// Die Verbindung.
    /// </param>
    /// <param name="transaction">
    /// Die Transaktion.
    /// </param>
    public TdsBatch(TdsConnection connection, TdsTransaction? transaction = null)
    {
        _verbindung = connection;
        _transaktion = transaction;
    }

    /// <summary>
    /// Die Befehle des Stapels.
    /// </summary>
    /// <remarks>
    /// Die Sammlung nimmt nur <seealso cref="TdsBatchCommand"/> auf, <seealso cref="DbBatchCommandCollection"/> hebt den
    /// Typ auf.
    /// </remarks>
    public TdsBatchCommandCollection BatchCommands => _befehle;

    /// <inheritdoc />
    protected override DbBatchCommandCollection DbBatchCommands => _befehle;

    /// <summary>
    /// Die Verbindung des Stapels.
    /// </summary>
    public TdsConnection? Connection
    {
        get => _verbindung;
        set => _verbindung = value;
    }

    /// <inheritdoc />
    protected override DbConnection? DbConnection
    {
        get => _verbindung;
        set => _verbindung = (TdsConnection?)value;
    }

    /// <summary>
    /// Die Transaktion des Stapels.
    /// </summary>
    public new TdsTransaction? Transaction
    {
        // ?? binds tighter than ?:, so this reads (IstBeendet ?? false) ? null : _transaktion.
        // Once the transaction reports it has ended, the batch sees no transaction and runs
        // without one. With no transaction the result is null either way.
        get => _transaktion?.IstBeendet ?? false ? null : _transaktion;
        set => _transaktion = value;
    }

    /// <inheritdoc />
    protected override DbTransaction? DbTransaction
    {
        get => Transaction;
        set => Transaction = (TdsTransaction?)value;
    }

    /// <inheritdoc/>
    /// <remarks>
    /// <para>
    /// <c>set</c> setzt das Zeitlimit für diesen Stapel.
    /// </para>
    /// <para>
    /// <c>get</c> geht ohne ein Zeitlimit des Stapels denselben Weg wie der Befehl: Die Verbindung gilt, fehlt sie,
    /// der Standard von dreißig.
    /// </para>
    /// </remarks>
    public override int Timeout
    {
        // The fallback runs in this order: the batch's own limit, then the connection's
        // CommandTimeout, then 30. For example, a batch with no limit of its own and no connection
        // reports 30.
        get => _zeitlimit ?? _verbindung?.CommandTimeout ?? 30;
        set
        {
            // Zero passes this check; only negative values are rejected.
            if (value < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value), "Das Zeitlimit darf nicht negativ sein.");
            }

            _zeitlimit = value;
        }
    }

    /// <summary>
    /// Erzeugt einen leeren Stapelbefehl.
    /// </summary>
    /// <returns>
    /// Der Stapelbefehl.
    /// </returns>
    public new TdsBatchCommand CreateBatchCommand()
    {
        return new TdsBatchCommand();
    }

    /// <inheritdoc />
    protected override DbBatchCommand CreateDbBatchCommand()
    {
        return new TdsBatchCommand();
    }

    /// <inheritdoc/>
    public override void Cancel()
    {
        // The volatile field is read once, so the null check and the call act on the same reader
        // even if a new call replaces it meanwhile. Without an open reader, Cancel does nothing.
        var leser = _leser;
        if (leser is null)
        {
            return;
        }

        // Blocks the calling thread until the abort task finishes.
        leser.Abbrechen(Protokoll.Abbruchgrund.Benutzer).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    /// <remarks>
    /// Ein Stapel wird mit seinen Anweisungsbündeln gesendet, die nicht vorbereitet werden, der Aufruf tut nichts.
    /// </remarks>
    public override void Prepare()
    {
    }

    /// <inheritdoc />
    /// <remarks>
    /// Siehe <seealso cref="Prepare"/>.
    /// </remarks>
    public override Task PrepareAsync(CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public override int ExecuteNonQuery()
    {
        return ExecuteNonQueryAsync(CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public override async Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken = default)
    {
        // sammeln is true because this reader never reaches the caller.
        var leser = await StarteAsync(CommandBehavior.Default, true, cancellationToken).ConfigureAwait(false);
        await using var entsorgung = leser.ConfigureAwait(false);

        // Die Treffer addieren sich über alle Anweisungsanfragen.
        while (await leser.NextResultAsync(cancellationToken).ConfigureAwait(false))
        {
        }

        // Runs only after every result has been drained, so it acts on the whole response, not on
        // part of it.
        leser.WirfGesammelte();

        return leser.RecordsAffected;
    }

    /// <inheritdoc />
    public override object? ExecuteScalar()
    {
        return ExecuteScalarAsync(CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public override async Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken = default)
    {
        var leser = await StarteAsync(CommandBehavior.Default, true, cancellationToken).ConfigureAwait(false);
        await using var entsorgung = leser.ConfigureAwait(false);

        // Der erste Wert der ersten Zeile des ersten Resultats, der Rest wird gelesen.
        bool einZeile = await leser.ReadAsync(cancellationToken).ConfigureAwait(false);
        // If the first result has no row, the value is null, not DBNull.
        object? skalar = einZeile ? Skalar(leser) : null;
        // The later results are still read to the end, so the whole response is consumed before
        // the reader is disposed.
        while (await leser.NextResultAsync(cancellationToken).ConfigureAwait(false))
        {
        }

        leser.WirfGesammelte();

        return skalar;
    }

    /// <summary>
    /// Der Wert, den <seealso cref="ExecuteScalar"/> aus der ersten Zeile liest.
    /// </summary>
    /// <param name="leser">Der Leser.</param>
    /// <returns>Der Wert der ersten Spalte.</returns>
    internal virtual object? Skalar(TdsDataReader leser)
    {
        return leser.GetValue(0);
    }

    /// <inheritdoc />
    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
    {
        return ExecuteDbDataReaderAsync(behavior, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken)
    {
        // sammeln is false here, because the caller reads the results itself.
        return await StarteAsync(behavior, false, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Startet den Stapel und gibt seinen Leser.
    /// </summary>
    /// <param name="behavior">Das Verhalten.</param>
    /// <param name="sammeln">Ob alle Strom- und Parameterbündel gesammelt werden.</param>
    /// <param name="cancellationToken">Der Abbruch.</param>
    /// <returns>Der Leser.</returns>
    private async Task<TdsDataReader> StarteAsync(CommandBehavior behavior, bool sammeln, CancellationToken cancellationToken)
    {
        var verbindung = _verbindung ?? throw new InvalidOperationException("Der Stapel hat keine Verbindung.");

        // Encryption is settled before the request starts. Baue only receives the finished arrays
        // and awaits nothing itself.
        var (entschluesselung, chiffren) = await VerschluesselungAsync(verbindung, behavior, cancellationToken).ConfigureAwait(false);
        // Baue is passed as a factory, so its checks (empty batch, empty text) raise from inside
        // StarteAnfrageAsync, not here.
        return await verbindung.StarteAnfrageAsync(Transaction, () => Baue(verbindung, behavior, entschluesselung, chiffren), behavior, sammeln, Timeout, leser =>
        {
            // This reader is the one Cancel aborts. _gesendet is read when the callback runs, not
            // when StarteAsync is entered.
            _leser = leser;
            leser.Stapelbefehle = _gesendet;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Beschreibt die Verschlüsselung der Befehle, die den Zielspalten zuordnet.
    /// </summary>
    /// <param name="verbindung">
    /// Die Verbindung.
    /// </param>
    /// <param name="behavior">
    /// Das Verhalten.
    /// </param>
    /// <param name="abbruch">
    /// Der Abbruch.
    /// </param>
    /// <returns>
    /// Die Entschlüsselung und die Chiffren der RPC-Bündel.
    /// </returns>
    private async Task<(TdsEntschluesselung[]? Entschluesselung, IReadOnlyDictionary<string, (TdsChiffre Schluessel, TdsAead Verfahren)>[]? Chiffren)> VerschluesselungAsync(TdsConnection verbindung, CommandBehavior behavior, CancellationToken abbruch)
    {
        // Both arrays are indexed like the command list and created only on first need. They stay
        // null when no command encrypts, and slots of commands that don't encrypt stay null.
        var befehle = _befehle.Liste;
        TdsEntschluesselung[]? entschluesselung = null;
        IReadOnlyDictionary<string, (TdsChiffre Schluessel, TdsAead Verfahren)>[]? chiffren = null;
        for (int i = 0; i < befehle.Count; i++)
        {
            var befehl = befehle[i];
            var (entschluesseln, beschreiben) = TdsCommand.Verschluesselung(befehl.ColumnEncryptionSetting, verbindung, befehl.CommandType, befehl.Parameters);
            if (!entschluesseln)
            {
                continue;
            }

            entschluesselung ??= new TdsEntschluesselung[befehle.Count];
            entschluesselung[i] = new TdsEntschluesselung(null, verbindung.Schluesselspeicher);

            // beschreiben is only looked at after entschluesseln, so every chiffren slot has a
            // matching entschluesselung slot.
            if (beschreiben)
            {
                chiffren ??= new IReadOnlyDictionary<string, (TdsChiffre Schluessel, TdsAead Verfahren)>[befehle.Count];
                // Commands are described one after another, using the batch's transaction and
                // timeout.
                chiffren[i] = await TdsCommand.BeschreibeAsync(verbindung, befehl.CommandText, befehl.CommandType, befehl.Parameters, behavior, Transaction, Timeout, entschluesselung[i], abbruch).ConfigureAwait(false);
            }
        }

        return (entschluesselung, chiffren);
    }

    /// <summary>
    /// Baut die Anfrage der Anweisungsbündel aus den Befehlen.
    /// </summary>
    /// <param name="verbindung">Die Verbindung.</param>
    /// <param name="behavior">Das Verhalten.</param>
    /// <param name="entschluesselung">
    /// Die Entschlüsselung je Befehl, <c>null</c> ohne Verschlüsselung.
    /// </param>
    /// <param name="chiffren">
    /// Die Chiffren je Befehl, <c>null</c> ohne beschriebene Befehle.
    /// </param>
    /// <returns>Die Anfrage.</returns>
    private TdsAnfrage Baue(TdsConnection verbindung, CommandBehavior behavior, TdsEntschluesselung[]? entschluesselung, IReadOnlyDictionary<string, (TdsChiffre Schluessel, TdsAead Verfahren)>[]? chiffren)
    {
        var befehle = _befehle.Liste;
        // An empty batch is rejected only here, when the request is built, not when commands are
        // added or removed.
        if (befehle.Count == 0)
        {
            throw new InvalidOperationException("Der Stapel enthält keine Befehle.");
        }

        // Je Befehl Text, Art, Parameter, Rückgabe und Chiffren.
        var anweisungen = new List<(string Text, CommandType Art, TdsParameterCollection? Parameter, bool Rueckgabe, IReadOnlyDictionary<string, (TdsChiffre Schluessel, TdsAead Verfahren)>? Chiffren)>(befehle.Count);
        bool mitOptionen = false;
        for (int i = 0; i < befehle.Count; i++)
        {
            var befehl = befehle[i];
            TdsCommand.PruefeArt(befehl.CommandType);
            // Text that is only whitespace counts as missing. The message numbers commands from 1.
            if (string.IsNullOrWhiteSpace(befehl.CommandText))
            {
                throw new InvalidOperationException($"Der Befehl {i + 1} des Stapels hat keinen Text.");
            }

            var (text, art, befehlMitOptionen, rueckgabe) = TdsCommand.MitOptionen(behavior, befehl.CommandText, befehl.CommandType, befehl.Parameters);
            anweisungen.Add((text, art, befehl.Parameters, rueckgabe, chiffren?[i]));
            // One command asking for options is enough to set them for the whole request.
            mitOptionen |= befehlMitOptionen;

            // Die Trefferquote des Befehls steht erst nach dem RPC-Aufruf, ein neuer Aufruf löst den alten Wert.
            befehl.Vergiss();
        }

        var stapel = TdsRpc.BaueStapel(anweisungen, verbindung.Sitzung);
        // This is a snapshot of the list. Commands added, removed or reordered after sending don't
        // shift which command receives which row count.
        var befehle2 = befehle.ToArray();
        _gesendet = befehle2;
        return new TdsAnfrage(string.Empty, stapel.Nutzlast, mitOptionen, antwort =>
        {
            stapel.Uebernimm(antwort);

            // Die Trefferquoten je Befehl am Ende der Zeilenzählung des Bündels.
            for (int i = 0; i < befehle2.Length; i++)
            {
                // The counts are matched by position: stapel.Zeilen[i] belongs to befehle2[i].
                befehle2[i].SetzeBetroffen(stapel.Zeilen[i]);
            }
        }, stapel.Anzahl, null, entschluesselung);
    }
}
