using System.Data;
using System.Data.Common;
using Wellavik.Data.PostgreSql.Protokoll;

namespace Wellavik.Data.PostgreSql;

/// <summary>
/// Ein Befehl über einer Verbindung oder einer Quelle. Der zuletzt geplante Auftrag wird wiederverwendet, solange er
/// zu Text, Art, Parametern und Sitzung passt.
/// </summary>
public sealed class PgCommand : DbCommand
{
    private string _text = string.Empty;
    private CommandType _art = CommandType.Text;
    private int? _zeitlimit;
    private PgConnection? _verbindung;
    private bool _vorbereitet;
    private PgAuftrag? _plan;

    public PgCommand()
    {
    }

    public PgCommand(string? commandText, PgConnection? connection = null)
    {
        // A null text is stored as empty so that CommandText never returns null; running it then
        // fails in PruefeText.
        _text = commandText ?? string.Empty;
        _verbindung = connection;
    }

    /// <summary>
    /// Die Quelle (<see cref="PgDataSource"/>), von der der Befehl ausgeführt wird, solange er keine eigene Verbindung hat.
    /// </summary>
    internal PgDataSource? Quelle { get; init; }

    /// <summary>
    /// Die verliehene Sitzung, falls der Befehl von einer Quelle ausgeführt wurde – damit <see cref="Cancel"/> sie erreicht.
    /// </summary>
    private PgConnection? _quellVerbindung;

    // Der zuletzt geplante Auftrag des Befehls.
    internal PgAuftrag? Plan => _plan;

    /// <summary>
    /// Die Daten für COPY … FROM STDIN: ein COPY läuft als einfache Anfrage, und deren Antwort liest sie von hier;
    /// ohne Strom weist der Treiber die Kopie ab.
    /// </summary>
    internal Stream? KopierStrom { get; set; }

    public sealed override string CommandText
    {
        get => _text;
        [param: System.Diagnostics.CodeAnalysis.AllowNull]
        set => _text = value ?? string.Empty;
    }

    public sealed override int CommandTimeout
    {
        // Order: own value, then the connection's settings, then the source's, then 30 seconds.
        // Zero is accepted and passed on as is.
        get => _zeitlimit ?? _verbindung?.Einstellungen.CommandTimeout ?? Quelle?.Einstellungen.CommandTimeout ?? 30;
        set { if (value < 0) throw new ArgumentOutOfRangeException(nameof(value), "Das Zeitlimit darf nicht negativ sein."); _zeitlimit = value; }
    }

    public sealed override CommandType CommandType
    {
        get => _art;
        set { if (!Enum.IsDefined(value)) throw new ArgumentOutOfRangeException(nameof(value), "Unbekannte Befehlsart."); _art = value; }
    }

    public sealed override bool DesignTimeVisible { get; set; }

    public sealed override UpdateRowSource UpdatedRowSource { get; set; }

    public new PgConnection? Connection
    {
        get => _verbindung;
        set => _verbindung = value;
    }

    protected sealed override DbConnection? DbConnection
    {
        get => _verbindung;
        // The cast throws InvalidCastException for a connection of another provider; null is
        // accepted.
        set => _verbindung = (PgConnection?)value;
    }

    protected sealed override DbParameterCollection DbParameterCollection => Parameters;

    public new PgParameterCollection Parameters { get; } = new();

    public new PgTransaction? Transaction { get; set; }

    protected sealed override DbTransaction? DbTransaction
    {
        get => Transaction;
        // As with the connection, only a PgTransaction or null can be assigned.
        set => Transaction = (PgTransaction?)value;
    }

    public new PgParameter CreateParameter() => new();

    protected sealed override DbParameter CreateDbParameter() => CreateParameter();

    /// <summary>
    /// Bricht den laufenden Auftrag der verbundenen (oder, bei einem von einer Quelle ausgeführten Befehl, der verliehenen)
    /// Sitzung ab.
    /// </summary>
    public sealed override void Cancel() => (_verbindung ?? _quellVerbindung)?.BrichAb(this);

    /// <summary>Lässt den Befehlstext von der Verbindung vorbereiten.</summary>
    public sealed override void Prepare() => PrepareAsync(CancellationToken.None).GetAwaiter().GetResult();

    public sealed override async Task PrepareAsync(CancellationToken cancellationToken = default)
    {
        // A source-only command would prepare on a borrowed session that goes back at once, so the
        // prepared statement would be lost.
        if (_verbindung is null && Quelle is not null)
            // Ohne eigene Verbindung gibt es keine Sitzung, die die Vorbereitung behalten könnte.
            throw new NotSupportedException("Ein Befehl einer PgDataSource ohne eigene Verbindung lässt sich nicht vorbereiten (wie bei Npgsql).");
        var (verbindung, plan) = Plane(vorbereiten: true);
        await verbindung.BereiteVorAsync(plan, CommandTimeout, cancellationToken, this).ConfigureAwait(false);
        // Set only after the server accepted the preparation; from then on even parameterless text
        // takes the extended path with a prepared plan.
        _vorbereitet = true;
    }

    public sealed override int ExecuteNonQuery() => ExecuteNonQueryAsync(CancellationToken.None).GetAwaiter().GetResult();

    public sealed override async Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken)
    {
        await using var leser = await StarteAsync(CommandBehavior.Default, cancellationToken).ConfigureAwait(false);
        // Drains every result so that RecordsAffected covers all statements, not only the first.
        while (await leser.NextResultAsync(cancellationToken).ConfigureAwait(false)) { }
        return leser.RecordsAffected;
    }

    public sealed override object? ExecuteScalar() => ExecuteScalarAsync(CancellationToken.None).GetAwaiter().GetResult();

    public sealed override async Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken)
    {
        await using var leser = await StarteAsync(CommandBehavior.Default, cancellationToken).ConfigureAwait(false);
        object? wert = null;
        // A statement that returns no columns yields null rather than throwing; only the first
        // column of the first row is kept.
        if (leser.FieldCount > 0 && await leser.ReadAsync(cancellationToken).ConfigureAwait(false))
            wert = leser.GetValue(0);
        // Remaining results are still consumed so that the session is left ready for the next
        // command.
        while (await leser.NextResultAsync(cancellationToken).ConfigureAwait(false)) { }
        return wert;
    }

    /// <summary>Führt den Befehl aus und liefert den Leser.</summary>
    public new PgDataReader ExecuteReader() => (PgDataReader)ExecuteDbDataReader(CommandBehavior.Default);

    public new PgDataReader ExecuteReader(CommandBehavior behavior) => (PgDataReader)ExecuteDbDataReader(behavior);

    protected sealed override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        => ExecuteDbDataReaderAsync(behavior, CancellationToken.None).GetAwaiter().GetResult();

    protected sealed override async Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken)
        => await StarteAsync(behavior, cancellationToken).ConfigureAwait(false);

    private Task<PgDataReader> StarteAsync(CommandBehavior behavior, CancellationToken cancellationToken)
    {
        // Ein Befehl ohne eigene Verbindung von einer PgDataSource läuft auf einer von der Quelle verliehenen Sitzung –
        // den Reader schließt dann die verliehene Sitzung mit.
        if (_verbindung is null && Quelle is { } quelle)
            return StarteAusQuelleAsync(quelle, behavior, cancellationToken);

        return StarteAuf(_verbindung ?? throw new InvalidOperationException("Der Befehl hat keine Verbindung."), behavior, cancellationToken);
    }

    private async Task<PgDataReader> StarteAusQuelleAsync(PgDataSource quelle, CommandBehavior behavior, CancellationToken cancellationToken)
    {
        // Checked before borrowing, so an empty text or TableDirect fails without taking a session
        // from the source.
        PruefeText();
        var verbindung = await quelle.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // Kept after the run too, so Cancel on a later run from the source reaches the session
        // most recently borrowed.
        _quellVerbindung = verbindung; // Cancel() erreicht den Auftrag durch diese (verliehene) Sitzung
        // CloseConnection is added so that disposing the reader returns the borrowed session; the
        // caller never sees that connection.
        try { return await StarteAuf(verbindung, behavior | CommandBehavior.CloseConnection, cancellationToken).ConfigureAwait(false); }
        catch { await verbindung.DisposeAsync().ConfigureAwait(false); throw; }
    }

    private Task<PgDataReader> StarteAuf(PgConnection verbindung, CommandBehavior behavior, CancellationToken cancellationToken)
    {
        // Parameterloser, unvorbereiteter Text läuft als einfache Anfrage, wenn die Verbindung einfache Anfragen verlangt
        // oder der Text nicht aus einer einzelnen Anweisung besteht; sonst als erweiterte Anfrage.
        if (_art == CommandType.Text && Parameters.Count == 0 && !_vorbereitet)
        {
            PruefeText();
            // Simple-query mode on the connection wins first; otherwise text holding more than one
            // statement must go as a simple query, since only a single statement is planned.
            if (verbindung.EinfacheAbfragen || !Einzeln(verbindung))
                return verbindung.StarteAsync(_text, behavior, CommandTimeout, cancellationToken, this);
        }
        return verbindung.StarteErweitertAsync(Plane(verbindung, _vorbereitet), behavior, CommandTimeout, cancellationToken, this);
    }

    // Zwischenspeicher für `PgBefehlstext.EinzelneAnweisung` je Text und Rückstrichart.
    private string? _einzelText;
    private bool _einzelRueckstrich;
    private bool _einzeln;

    private bool Einzeln(PgConnection verbindung)
    {
        // The answer depends on how the session treats backslashes, so the cache is keyed on that
        // setting as well as the text.
        var rueckstrich = PgAuftrag.Rueckstrich(verbindung.Sitzung);
        // The cache compares the string by reference, not by content: a new string with equal text
        // is re-parsed once, which is cheap and never returns a stale answer.
        if (!ReferenceEquals(_einzelText, _text) || _einzelRueckstrich != rueckstrich)
        {
            _einzeln = PgBefehlstext.EinzelneAnweisung(_text, rueckstrich);
            _einzelText = _text;
            _einzelRueckstrich = rueckstrich;
        }
        return _einzeln;
    }

    private (PgConnection verbindung, PgAuftrag plan) Plane(bool vorbereiten)
    {
        var verbindung = _verbindung ?? throw new InvalidOperationException("Der Befehl hat keine Verbindung.");
        return (verbindung, Plane(verbindung, vorbereiten));
    }

    private PgAuftrag Plane(PgConnection verbindung, bool vorbereiten)
    {
        PruefeText();
        // Checked before reading Sitzung, which is only meaningful on an open connection.
        if (verbindung.State != ConnectionState.Open)
            throw new InvalidOperationException("Die Verbindung ist nicht geöffnet.");
        var sitzung = verbindung.Sitzung;
        // Ein zuvor geplanter Auftrag wird wiederverwendet, solange er noch passt.
        if (_plan is { } jetzt && jetzt.Passt(_text, _art, Parameters, sitzung, vorbereiten))
            return jetzt;
        var plan = PgAuftrag.Fuer(_text, _art, Parameters, sitzung, vorbereiten);
        _plan = plan;
        return plan;
    }

    private void PruefeText()
    {
        if (_art == CommandType.TableDirect)
            throw new NotSupportedException("CommandType.TableDirect wird nicht unterstützt (Npgsql kennt es seit Fassung 6 ebenso wenig).");
        if (_text.Length == 0)
            throw new InvalidOperationException("Der Befehl hat keinen Text (CommandText ist leer).");
    }
}
