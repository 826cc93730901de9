using System.Data.Common;
using Wellavik.Data.Gemeinsam;
using Wellavik.Data.Tds.Protokoll;

namespace Wellavik.Data.Tds;

/// <summary>
/// Fasst wiederkehrende Arbeit mit einer Verbindungszeichenfolge zusammen.
/// </summary>
/// <remarks>
/// Die Verbindungen dieser Quelle benutzen den Verbindungs-Pool des Treibers; die Wahl des Verbindungs-Pools steht in der Zeichenfolge.
/// Werden Verbindungen geschlossen, leert die Quelle den Pool für diese Zeichenfolge nicht — das hingegen tut <see cref="Dispose()"/>.
/// </remarks>
public sealed class TdsDataSource : DbDataSource
{
    private string _verbindungszeichenfolge; // der Rohtext; die Verbindungen brauchen das Kennwort
    private readonly string _ohneKennwort; // die Fassung, die anderen zu sehen ist

    /// <summary>
    /// Legt eine Quelle für eine Verbindungszeichenfolge an.
    /// </summary>
    /// <exception cref="ArgumentException">Eine Eigenschaft der Zeichenfolge ist unzulässig.</exception>
    public TdsDataSource(string connectionString)
    {
        _verbindungszeichenfolge = connectionString;
        // Computed once here, so ConnectionString never exposes the password.
        _ohneKennwort = TdsConnectionStringBuilder.OhneKennwort(_verbindungszeichenfolge);
    }

    /// <summary>
    /// Die Verbindungszeichenfolge, ohne das Kennwort.
    /// </summary>
    public override string ConnectionString => _ohneKennwort;

    /// <summary>
    /// Legt eine ungeöffnete Verbindung an.
    /// </summary>
    public TdsConnection CreateConnection() => new(_verbindungszeichenfolge);

    /// <summary>
    /// Öffnet eine Verbindung.
    /// </summary>
    /// <exception cref="TdsException">Die Verbindung konnte nicht geöffnet werden.</exception>
    public TdsConnection OpenConnection()
    {
        var verbindung = CreateConnection();
        try
        {
            // If Open fails, the connection is disposed before rethrowing, so a half-opened
            // connection is never handed out or left open. throw keeps the original stack.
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
    /// Öffnet eine Verbindung.
    /// </summary>
    /// <exception cref="TdsException">Die Verbindung konnte nicht geöffnet werden.</exception>
    public async ValueTask<TdsConnection> OpenConnectionAsync(CancellationToken cancellationToken = default)
    {
        var verbindung = CreateConnection();
        try
        {
            await verbindung.OpenAsync(cancellationToken).ConfigureAwait(false);
            return verbindung;
        }
        catch
        {
            // The same cleanup as OpenConnection, awaited so the failed connection is disposed
            // before the exception leaves.
            await verbindung.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <inheritdoc/>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The pool group is keyed by the raw string, password included, so the stripped form
            // would not find it. This happens only on explicit disposal, not from a finalizer.
            Pool<TdsAnschluss>.LeereGruppe(_verbindungszeichenfolge);
        }

        base.Dispose(disposing);
    }

    /// <inheritdoc/>
    protected override ValueTask DisposeAsyncCore()
    {
        // The asynchronous path empties the same group, so both ways of disposing clear the pool.
        Pool<TdsAnschluss>.LeereGruppe(_verbindungszeichenfolge);
        return base.DisposeAsyncCore();
    }

    /// <inheritdoc/>
    protected override DbConnection CreateDbConnection() => CreateConnection();

    /// <inheritdoc/>
    protected override DbConnection OpenDbConnection() => OpenConnection();

    /// <inheritdoc/>
    protected override async ValueTask<DbConnection> OpenDbConnectionAsync(CancellationToken cancellationToken = default) =>
        await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
}
