using System.Data.Common;

namespace Wellavik.Data.PostgreSql;

/// <summary>
/// Eine Datenquelle: die Verbindungseinstellungen samt dem eigenen Verbindungspool. Aus ihr kommen
/// Verbindungen, Befehle und Stapel; behält man sie, hat jeder dieser Aufrufe keinen neuen Pool nachzuschauen.
/// Sie ist dauerhaft zu behalten – nicht für jede Verbindung neu zu bauen.
/// </summary>
public sealed class PgDataSource : DbDataSource
{
    /// <summary>Die Einstellungen, wie sie angegeben wurden – nicht gedeutet.</summary>
    private readonly string _zeichenfolge;

    /// <summary>
    /// Set to 1 exactly once on disposal. Read with Volatile so that calls from other threads see
    /// the change.
    /// </summary>
    private int _entsorgt;

    /// <summary>
    /// Kennzeichnet diese Datenquelle im Poolschlüssel, damit ihre Verbindungen einen eigenen Pool bekommen.
    /// </summary>
    private readonly string _kennung = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Parses and checks the settings before anything is stored, so an inconsistent connection
    /// string fails here rather than on the first connection.
    /// </summary>
    private PgDataSource(string connectionString)
    {
        // The builder keeps the parsed values for internal use. The raw string below is what
        // connections and the pool key are built from.
        Einstellungen = new PgConnectionStringBuilder(connectionString);
        Einstellungen.PruefeGesamt();
        // Stored unchanged, with the password, because every connection is built from it. Only the
        // public ConnectionString strips the password.
        _zeichenfolge = connectionString;
    }

    /// <summary>Baut die Datenquelle aus einer Verbindungszeichenfolge.</summary>
    /// <param name="connectionString">Die Verbindungszeichenfolge.</param>
    /// <returns>Die neue Datenquelle.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="connectionString"/> ist <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">Die Zeichenfolge verweist in sich auf Unmögliches.</exception>
    public static PgDataSource Create(string connectionString)
    {
        // Checked here, because the private constructor would otherwise fail inside the builder
        // with a less specific exception.
        ArgumentNullException.ThrowIfNull(connectionString);
        return new(connectionString);
    }

    /// <summary>
    /// Die Verbindungszeichenfolge, mit der diese Datenquelle aufgebaut wurde, ohne das Kennwort.
    /// </summary>
    public override string ConnectionString => PgConnectionStringBuilder.OhneKennwort(_zeichenfolge);

    /// <summary>Die Einstellungen der Datenquelle, gedeutet.</summary>
    internal PgConnectionStringBuilder Einstellungen { get; }

    /// <summary>Baut eine nicht geöffnete Verbindung dieser Datenquelle.</summary>
    /// <returns>Die Verbindung.</returns>
    /// <exception cref="ObjectDisposedException">Die Datenquelle ist entsorgt.</exception>
    public new PgConnection CreateConnection() => (PgConnection)CreateDbConnection();

    /// <summary>Baut eine geöffnete Verbindung dieser Datenquelle.</summary>
    /// <returns>Die geöffnete Verbindung.</returns>
    public new PgConnection OpenConnection()
    {
        // Throws ObjectDisposedException before any connection exists if the data source is
        // disposed.
        var verbindung = CreateConnection();
        try
        {
            // A failed Open must not leak the half-built connection to the caller, so it is
            // disposed before rethrowing.
            verbindung.Open();
            return verbindung;
        }
        catch
        {
            // Dispose releases whatever Open had already taken. The original exception is then
            // rethrown unchanged.
            verbindung.Dispose();
            throw;
        }
    }

    /// <summary>Wie <see cref="OpenConnection"/>, asynchron.</summary>
    /// <param name="cancellationToken">Zum Abbrechen des Öffnens.</param>
    /// <returns>Die geöffnete Verbindung.</returns>
    public new async ValueTask<PgConnection> OpenConnectionAsync(CancellationToken cancellationToken = default)
    {
        // Same pattern as OpenConnection. The connection is disposed asynchronously if opening
        // fails or is cancelled.
        var verbindung = CreateConnection();
        try
        {
            await verbindung.OpenAsync(cancellationToken).ConfigureAwait(false);
            return verbindung;
        }
        catch
        {
            // Runs on cancellation too, so a cancelled open leaves no connection behind.
            await verbindung.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Baut einen Befehl dieser Datenquelle.</summary>
    /// <param name="commandText">Der SQL-Text.</param>
    /// <returns>Der Befehl.</returns>
    /// <exception cref="ObjectDisposedException">Die Datenquelle ist entsorgt.</exception>
    public new PgCommand CreateCommand(string? commandText = null) => new(commandText) { Quelle = PruefeOffen() };

    /// <summary>Baut einen Stapel dieser Datenquelle.</summary>
    /// <returns>Der Stapel.</returns>
    /// <exception cref="ObjectDisposedException">Die Datenquelle ist entsorgt.</exception>
    public new PgBatch CreateBatch() => new() { Quelle = PruefeOffen() };

    /// <inheritdoc />
    protected override DbConnection CreateDbConnection()
    {
        // PoolZusatz carries this source's GUID, so its connections land in a pool no other source
        // or plain connection shares, even with an identical string. PruefeOffen runs first, so a
        // disposed source hands out nothing.
        return new PgConnection(_zeichenfolge) { PoolZusatz = PruefeOffen()._kennung, Quelle = this };
    }

    /// <inheritdoc />
    protected override DbConnection OpenDbConnection() => OpenConnection();

    /// <inheritdoc />
    protected override async ValueTask<DbConnection> OpenDbConnectionAsync(CancellationToken cancellationToken = default)
        => await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

    /// <inheritdoc />
    protected override DbCommand CreateDbCommand(string? commandText = null) => CreateCommand(commandText);

    /// <inheritdoc />
    protected override DbBatch CreateDbBatch() => CreateBatch();

    /// <summary>Leert den Pool dieser Datenquelle.</summary>
    public void Clear() => PgPool.LeereGruppe(PgPool.Schluessel(_zeichenfolge, _kennung));

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        // Clearing the pool touches managed state only, so it is skipped on the finalizer path.
        if (disposing)
        {
            Leere();
        }

        base.Dispose(disposing);
    }

    /// <inheritdoc />
    protected override ValueTask DisposeAsyncCore()
    {
        // The asynchronous path clears the pool as well, before the base disposal.
        Leere();
        return base.DisposeAsyncCore();
    }

    private void Leere()
    {
        // Exchange makes disposal idempotent. Only the first of several or concurrent Dispose
        // calls clears the pool.
        if (Interlocked.Exchange(ref _entsorgt, 1) == 0)
            Clear();
    }

    /// <summary>Wirft, ist die Datenquelle entsorgt; sonst gibt sie sich selbst zurück.</summary>
    internal PgDataSource PruefeOffen()
    {
        // Checked on every creation, so objects cannot be handed out after disposal.
        if (Volatile.Read(ref _entsorgt) != 0)
            throw new ObjectDisposedException(nameof(PgDataSource));

        // Returns itself so callers can check and assign in one expression.
        return this;
    }
}
