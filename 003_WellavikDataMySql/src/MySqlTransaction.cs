/*
 * Wraps one transaction on a MySQL connection: commit, rollback and savepoint calls each send one
 * SQL statement over that connection, and the synchronous forms block on the asynchronous ones.
 * The field _verbindung doubles as the open flag. It is cleared after a successful COMMIT or
 * ROLLBACK, when the connection is found closed, on dispose, or through VomServerBeendet. Beende
 * also calls TransaktionFertig on the connection, whereas VomServerBeendet only records a reason
 * that later calls report. Disposing an unfinished transaction rolls it back.
 */
using System.Data;
using System.Data.Common;

namespace Wellavik.Data.MySql;

/// <summary>
/// Eine Transaktion auf einer MySQL-Verbindung.
/// </summary>
public sealed class MySqlTransaction : DbTransaction
{
    private readonly System.Data.IsolationLevel _stufe;
    /// <summary>
    /// Null once the transaction is finished; IsolationLevel and the commit, rollback and savepoint
    /// calls then throw, while Connection just returns null.
    /// </summary>
    private MySqlConnection? _verbindung;
    /// <summary>
    /// Set only by VomServerBeendet; when present, Abgeschlossen reports it in a MySqlException
    /// instead of an InvalidOperationException.
    /// </summary>
    private string? _vomServerBeendet;

    internal MySqlTransaction(MySqlConnection verbindung, System.Data.IsolationLevel stufe)
    {
        _verbindung = verbindung;
        _stufe = stufe;
    }

    public new MySqlConnection? Connection => _verbindung;

    protected override DbConnection? DbConnection => _verbindung;

    public override System.Data.IsolationLevel IsolationLevel
    {
        get
        {
            if (_verbindung is null)
            {
                throw Abgeschlossen();
            }
            return _stufe;
        }
    }

    public override bool SupportsSavepoints => true;

    /// <summary>
    /// Solange dies <c>true</c> ist (innerhalb von <see cref="CommitAsync"/> und
    /// <see cref="RollbackAsync"/>), hält die Verbindung einen Mißerfolg dieses Befehls
    /// für das Ende der Transaktion.
    /// </summary>
    internal bool Schliesst { get; private set; }

    public override void Commit() => CommitAsync(CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Offen() runs before AbschliessenAsync starts, so a finished transaction throws synchronously
    /// here and no COMMIT is sent.
    /// </summary>
    public override Task CommitAsync(CancellationToken cancellationToken = default)
        => AbschliessenAsync(Offen(), "COMMIT", cancellationToken);

    public override void Rollback() => RollbackAsync(CancellationToken.None).GetAwaiter().GetResult();

    public override Task RollbackAsync(CancellationToken cancellationToken = default)
        => AbschliessenAsync(Offen(), "ROLLBACK", cancellationToken);

    public override void Save(string savepointName) => SaveAsync(savepointName, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Savepoint statements go through FuehreAusAsync, which neither sets Schliesst nor calls
    /// Beende, so a failed savepoint statement leaves the transaction open.
    /// </summary>
    public override Task SaveAsync(string savepointName, CancellationToken cancellationToken = default)
        => FuehreAusAsync("SAVEPOINT " + Bezeichner(savepointName), cancellationToken);

    public override void Rollback(string savepointName)
        => RollbackAsync(savepointName, CancellationToken.None).GetAwaiter().GetResult();

    public override Task RollbackAsync(string savepointName, CancellationToken cancellationToken = default)
        => FuehreAusAsync("ROLLBACK TO SAVEPOINT " + Bezeichner(savepointName), cancellationToken);

    public override void Release(string savepointName) => ReleaseAsync(savepointName, CancellationToken.None).GetAwaiter().GetResult();

    public override Task ReleaseAsync(string savepointName, CancellationToken cancellationToken = default)
        => FuehreAusAsync("RELEASE SAVEPOINT " + Bezeichner(savepointName), cancellationToken);

    protected override void Dispose(bool disposing)
    {
        // Wer eine offene Transaktion wegwerfen läßt, will sie nicht bestätigen.
        if (disposing)
        {
            // Blocks on the asynchronous rollback so that synchronous Dispose has the same effect
            // as DisposeAsync.
            RollbackBeimEndeAsync().GetAwaiter().GetResult();
        }
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        await RollbackBeimEndeAsync().ConfigureAwait(false);
        await base.DisposeAsync().ConfigureAwait(false);
    }

    private async Task RollbackBeimEndeAsync()
    {
        // Works on a local copy because _verbindung may be null after the steps below, while the
        // connection is still needed for Close and Abreissen.
        var verbindung = _verbindung;
        if (verbindung is null)
        {
            return; // schon abgeschlossen (oder vom Server beendet)
        }
        if (verbindung.State != ConnectionState.Open)
        {
            Beende(); // die Verbindung ist weg: der Server räumt selbst auf
            return;
        }
        try
        {
            // A server error while closing a pending reader is ignored; any other failure closes
            // the connection, and the State checks below then skip the rollback.
            await verbindung.SchliesseLeserAsync().ConfigureAwait(false);
        }
        catch (MySqlException f) when (f.IsServerError)
        {
            // ein Serverfehler beim Beenden des Lesers: ignorieren
        }
        catch (Exception)
        {
            verbindung.Close();
        }
        // Both the field and the state are checked again, since the steps above may have ended the
        // transaction or closed the connection.
        if (_verbindung is not null && verbindung.State == ConnectionState.Open)
        {
            verbindung.PruefeTransaktion();
        }
        try
        {
            if (_verbindung is not null && verbindung.State == ConnectionState.Open)
            {
                // A failed rollback tears the connection down through Abreissen instead of
                // throwing out of Dispose.
                await AbschliessenAsync(verbindung, "ROLLBACK", CancellationToken.None)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
            verbindung.Abreissen();
        }
        // Runs on every path, so a second Dispose returns at the null check.
        Beende();
    }

    /// <summary>
    /// Gives the isolation statement and the start statement for a level. Unspecified falls back to
    /// REPEATABLE READ, and Snapshot uses REPEATABLE READ with START TRANSACTION WITH CONSISTENT
    /// SNAPSHOT. Chaos and any unlisted value throw NotSupportedException.
    /// </summary>
    internal static (string Stufe, string Beginn) Beginn(System.Data.IsolationLevel stufe) => stufe switch
    {
        System.Data.IsolationLevel.ReadUncommitted => (
            "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED", "START TRANSACTION"),
        System.Data.IsolationLevel.ReadCommitted => (
            "SET TRANSACTION ISOLATION LEVEL READ COMMITTED", "START TRANSACTION"),
        System.Data.IsolationLevel.Unspecified or System.Data.IsolationLevel.RepeatableRead => (
            "SET TRANSACTION ISOLATION LEVEL REPEATABLE READ", "START TRANSACTION"),
        System.Data.IsolationLevel.Serializable => (
            "SET TRANSACTION ISOLATION LEVEL SERIALIZABLE", "START TRANSACTION"),
        System.Data.IsolationLevel.Snapshot => (
            "SET TRANSACTION ISOLATION LEVEL REPEATABLE READ", "START TRANSACTION WITH CONSISTENT SNAPSHOT"),
        _ => throw new NotSupportedException($"Die Isolationsstufe {stufe} gibt es in MySQL nicht."),
    };

    internal void VomServerBeendet(string? grund)
    {
        // A null reason gets the default text, so Abgeschlossen always has a reason to report
        // after this call.
        _vomServerBeendet = grund
            ?? "der Server meldet keine offene Transaktion mehr: implizites COMMIT durch DDL, LOCK TABLES u. a. oder COMMIT/ROLLBACK über SQL";
        // Unlike Beende, this does not call TransaktionFertig on the connection.
        _verbindung = null;
    }

    internal void Beende()
    {
        var verbindung = _verbindung;
        // Clearing the field before notifying makes any later call a no-op, so the connection is
        // notified at most once.
        _verbindung = null;
        verbindung?.TransaktionFertig(this);
    }

    private MySqlConnection Offen()
    {
        var verbindung = _verbindung;
        // The check runs only on an open connection. The field is then read again, not the local
        // copy, so a change to _verbindung made during the check is seen.
        if (verbindung is not null && verbindung.State == ConnectionState.Open)
        {
            verbindung.PruefeTransaktion();
        }
        if (_verbindung is null || _verbindung.State != ConnectionState.Open)
        {
            throw Abgeschlossen();
        }
        return _verbindung;
    }

    private Exception Abgeschlossen()
    {
        var grund = _vomServerBeendet;
        if (grund is null)
        {
            return new InvalidOperationException(
                "Die Transaktion ist schon abgeschlossen (oder ihre Verbindung geschlossen).");
        }
        // Die Verbindung selbst ist noch brauchbar und bleibt erhalten.
        return new MySqlException("Die Transaktion wurde vom Server beendet (" + grund + "); COMMIT und ROLLBACK sind nicht mehr möglich.")
        {
            LaesstVerbindung = true,
        };
    }

    private async Task AbschliessenAsync(MySqlConnection verbindung, string sql, CancellationToken abbruch)
    {
        Schliesst = true;
        try
        {
            await new MySqlCommand(sql, verbindung).ExecuteNonQueryAsync(abbruch).ConfigureAwait(false);
            // Beende runs only after success. If the statement fails while the connection stays
            // open, the transaction remains open and Commit or Rollback can be called again.
            Beende();
        }
        finally
        {
            Schliesst = false;
            // A failure that also closed the connection ends the transaction here; after success,
            // Beende already ran and this call does nothing.
            if (verbindung.State != ConnectionState.Open)
            {
                Beende();
            }
        }
    }

    private async Task FuehreAusAsync(string sql, CancellationToken abbruch)
    {
        await new MySqlCommand(sql, Offen()).ExecuteNonQueryAsync(abbruch).ConfigureAwait(false);
    }

    private static string Bezeichner(string name)
    {
        // Null throws ArgumentNullException and empty throws ArgumentException. A name with a null
        // character is rejected too, before Backticks quotes it.
        ArgumentException.ThrowIfNullOrEmpty(name);
        if (name.Contains('\0', StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Der Name eines Sicherungspunkts darf kein Nullzeichen enthalten.", nameof(name));
        }
        return Protokoll.MyBefehlstext.Backticks(name);
    }
}
