/*
 * Hands out TdsConnection objects built from one stored connection string, and clears the pool
 * group keyed by that string when it is disposed. The full string passed in is used for every
 * connection it creates. ConnectionString returns only the form produced by
 * TdsConnectionStringBuilder.OhneKennwort. The open methods create a connection and open it; if
 * opening fails they dispose it before rethrowing, so the caller never receives a half-opened
 * connection. The protected DbDataSource overrides send the generic ADO.NET entry points to these
 * typed methods.
 */
using System.Data.Common;
using Wellavik.Data.Gemeinsam;
using Wellavik.Data.Tds.Protokoll;

namespace Wellavik.Data.Tds;

/// <summary>
/// Eine Quelle eines Pools von Anschlüssen mit SQL Server.
/// </summary>
public sealed class TdsDataSource : DbDataSource
{
    private string _zeichenfolge;
    private readonly string _ohneKennwort;

    public TdsDataSource(string connectionString)
    {
        _zeichenfolge = connectionString;
        // Computed once here. Later changes to _zeichenfolge would not update the string that
        // ConnectionString returns.
        _ohneKennwort = TdsConnectionStringBuilder.OhneKennwort(_zeichenfolge);
    }

    public override string ConnectionString => _ohneKennwort;

    /// <summary>
    /// Each call returns a new connection that is not yet open, and the caller owns it and must
    /// dispose it.
    /// </summary>
    public TdsConnection CreateConnection() => new(_zeichenfolge);

    /// <summary>
    /// Erzeugt eine Verbindung und öffnet sie.
    /// </summary>
    /// <returns>
    /// Die geöffnete Verbindung.
    /// </returns>
    /// <exception cref="Exception">
    /// Das Öffnen schlug fehl; die Verbindung wird verworfen.
    /// </exception>
    public TdsConnection OpenConnection()
    {
        TdsConnection verbindung = CreateConnection();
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

    /// <summary>
    /// Asynchrone Version von <see cref="OpenConnection"/>.
    /// </summary>
    public async ValueTask<TdsConnection> OpenConnectionAsync(CancellationToken cancellationToken = default)
    {
        TdsConnection verbindung = CreateConnection();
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

    protected override void Dispose(bool disposing)
    {
        // The pool group is cleared only on an explicit Dispose, not on a finalizer call where
        // disposing is false.
        if (disposing)
            Pool<TdsAnschluss>.LeereGruppe(_zeichenfolge);
        base.Dispose(disposing);
    }

    protected override ValueTask DisposeAsyncCore()
    {
        Pool<TdsAnschluss>.LeereGruppe(_zeichenfolge);
        return base.DisposeAsyncCore();
    }

    protected override DbConnection CreateDbConnection() => CreateConnection();
    protected override DbConnection OpenDbConnection() => OpenConnection();
    protected override async ValueTask<DbConnection> OpenDbConnectionAsync(CancellationToken cancellationToken = default)
        => await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
}
