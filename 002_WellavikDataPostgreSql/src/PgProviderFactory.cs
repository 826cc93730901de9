using System.Data.Common;

namespace Wellavik.Data.PostgreSql;

/// <summary>
/// Die Fabrik des PostgreSQL-Anbieters – für die, die den Anbieter über seine unveränderliche Kennung
/// heraussuchen und Verbindungen, Befehle und Parameter von ihr bauen lassen.
/// </summary>
public sealed class PgProviderFactory : DbProviderFactory
{
    /// <summary>Die unveränderliche Kennung des Anbieters.</summary>
    public const string InvariantName = "Wellavik.Data.PostgreSql";

    /// <summary>Die einzige Instanz der Fabrik.</summary>
    public static readonly PgProviderFactory Instance = new();

    /// <summary>Die Fabrik wird nur über <see cref="Instance"/> geholt.</summary>
    private PgProviderFactory()
    {
    }

    /// <inheritdoc/>
    public override DbConnection CreateConnection()
        => new PgConnection();

    /// <inheritdoc/>
    public override DbConnectionStringBuilder CreateConnectionStringBuilder()
        => new PgConnectionStringBuilder();

    /// <inheritdoc/>
    public override DbCommand CreateCommand()
        => new PgCommand();

    /// <inheritdoc/>
    public override DbParameter CreateParameter()
        => new PgParameter();

    /// <inheritdoc/>
    public override bool CanCreateBatch
        => true;

    /// <inheritdoc/>
    public override DbBatch CreateBatch()
        => new PgBatch();

    /// <inheritdoc/>
    public override DbBatchCommand CreateBatchCommand()
        => new PgBatchCommand();

    /// <inheritdoc/>
    public override DbDataSource CreateDataSource(string connectionString)
        => PgDataSource.Create(connectionString);
}
