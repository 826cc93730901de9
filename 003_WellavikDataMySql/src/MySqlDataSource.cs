using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.Data.Gemeinsam;
using Wellavik.Data.MySql.Protokoll;

namespace Wellavik.Data.MySql;

/// <summary>
/// Hält von Anfang an Zeichenfolge und Einstellungen bereit, um sie nicht für jede Verbindung zu zerlegen.
/// </summary>
public sealed class MySqlDataSource : DbDataSource
{
    /// <summary>
    /// Kept with the password so that every connection opened from this source still gets the full
    /// string; only ConnectionString hides it.
    /// </summary>
    private readonly string _zeichenfolge;
    /// <summary>
    /// Set to 1 exactly once by Leere; read by PruefeOffen so that nothing new is created after
    /// disposal.
    /// </summary>
    private int _entsorgt;
    // Kennung nur für die eigenen Verbindungen im Anschlußvorrat
    private readonly string _kennung = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Parsing and checking once here means a malformed string fails at Create, and each connection
    /// reuses the parsed settings.
    /// </summary>
    private MySqlDataSource(string connectionString)
    {
        Einstellungen = new MySqlConnectionStringBuilder(connectionString);
        // Fehler in der Zeichenfolge kommen gleich hier heraus, nicht bei der ersten Verbindung erst
        Einstellungen.PruefeGesamt();
        _zeichenfolge = connectionString;
    }

    /// <summary>Stellt eine neue Verbindungsquelle je Zeichenfolge vor.</summary>
    public static MySqlDataSource Create(string connectionString)
    {
        ArgumentNullException.ThrowIfNull(connectionString);
        return new MySqlDataSource(connectionString);
    }

    /// <inheritdoc/>
    public override string ConnectionString => MySqlConnectionStringBuilder.OhneKennwort(_zeichenfolge);

    internal MySqlConnectionStringBuilder Einstellungen { get; }

    /// <inheritdoc/>
    public new MySqlConnection CreateConnection()
       => (MySqlConnection)CreateDbConnection();

    /// <summary>Stellt eine Verbindung bereit und öffnet sie zugleich.</summary>
    public MySqlConnection OpenConnection()
    {
        // A connection that fails to open is disposed here, so the caller never receives a
        // half-open one.
        var verbindung = CreateConnection();
        try
        {
            verbindung.Open();
            return verbindung;
        }
        catch
        {
            verbindung.Dispose();
            throw;
        }
    }

    /// <summary>Stellt eine Verbindung bereit und öffnet sie zugleich.</summary>
    /// <param name="cancellationToken">Bricht das Warten auf Verbindung und Anmeldung ab.</param>
    public new async ValueTask<MySqlConnection> OpenConnectionAsync(CancellationToken cancellationToken = default)
    {
        // Same rule as the synchronous path: on failure or cancellation the connection is disposed
        // before the exception continues.
        var verbindung = CreateConnection();
        try
        {
            await verbindung.OpenAsync(cancellationToken).ConfigureAwait(false);
            return verbindung;
        }
        catch
        {
            await verbindung.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <inheritdoc/>
    public new MySqlCommand CreateCommand(string? commandText = null)
       => new(commandText, null) { Quelle = PruefeOffen() };

    /// <summary>Stellt einen leeren Stoß zur Ausführung bereit.</summary>
    public new MySqlBatch CreateBatch()
       => new() { Quelle = PruefeOffen() };

    /// <inheritdoc/>
    protected override DbConnection CreateDbConnection()
       => new MySqlConnection(_zeichenfolge) { PoolZusatz = PruefeOffen()._kennung, Quelle = this };

    /// <inheritdoc/>
    protected override DbConnection OpenDbConnection()
       => OpenConnection();

    /// <inheritdoc/>
    protected override async ValueTask<DbConnection> OpenDbConnectionAsync(CancellationToken cancellationToken = default)
       => await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

    /// <inheritdoc/>
    protected override DbCommand CreateDbCommand(string? commandText = null)
       => CreateCommand(commandText);

    /// <inheritdoc/>
    protected override DbBatch CreateDbBatch()
       => CreateBatch();

    /// <summary>Leert den Anschlußvorrat dieser Quelle.</summary>
    public void Clear()
       => Pool<MyAnschluss>.LeereGruppe(MyPool.Schluessel(_zeichenfolge, _kennung));

    /// <inheritdoc/>
    protected override void Dispose(bool disposing)
    {
        // The pool is cleared only on explicit disposal, not from a finalizer path.
        if (disposing)
        {
            Leere();
        }

        base.Dispose(disposing);
    }

    /// <inheritdoc/>
    protected override ValueTask DisposeAsyncCore()
    {
        // Leere runs here as well as in Dispose; the exchange inside makes the second call a
        // no-op.
        Leere();
        return base.DisposeAsyncCore();
    }

    private void Leere()
    {
        // Exchange returns the old value, so only the first of several concurrent or repeated
        // disposals clears the pool.
        if (Interlocked.Exchange(ref _entsorgt, 1) == 0)
        {
            Clear();
        }
    }

    // Eine entsorgte Quelle legt keinen weiteren Befehl und keine weitere Verbindung an
    internal MySqlDataSource PruefeOffen()
        => Volatile.Read(ref _entsorgt) == 0
           ? this
           : throw new ObjectDisposedException(nameof(MySqlDataSource));
}
