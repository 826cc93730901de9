using System.Data.Common;

namespace Wellavik.Data.MySql;

/// <summary>Stellt die Fabrik zum Namen <see cref="InvariantName"/> bereit.</summary>
public sealed class MySqlProviderFactory : DbProviderFactory
{
    /// <summary>Legt den unveränderlichen Namen des Anbieters fest.</summary>
    public const string InvariantName = "Wellavik.Data.MySql";

    /// <summary>Legt die einzige Fabrik fest.</summary>
    public static readonly MySqlProviderFactory Instance = new();

    /// <summary>
    /// The private constructor leaves Instance as the only factory.
    /// </summary>
    private MySqlProviderFactory()
    { }

    /// <inheritdoc/>
    public override DbConnection CreateConnection()
       => new MySqlConnection();

    /// <inheritdoc/>
    public override DbConnectionStringBuilder CreateConnectionStringBuilder()
       => new MySqlConnectionStringBuilder();

    /// <inheritdoc/>
    public override DbCommand CreateCommand()
       => new MySqlCommand();

    /// <inheritdoc/>
    public override DbParameter CreateParameter()
       => new MySqlParameter();

    /// <inheritdoc/>
    public override bool CanCreateBatch => true;

    /// <inheritdoc/>
    public override DbBatch? CreateBatch()
       => new MySqlBatch();

    /// <inheritdoc/>
    public override DbBatchCommand? CreateBatchCommand()
       => new MySqlBatchCommand();

    /// <inheritdoc/>
    public override DbDataSource CreateDataSource(string connectionString)
       => MySqlDataSource.Create(connectionString);
}
