/*
 * A singleton ADO.NET factory identified by InvariantName. Each Create method returns a new,
 * unconfigured Tds object, batches are supported, and CreateDataSource builds a TdsDataSource from
 * the given connection string.
 */
using System.Data.Common;

namespace Wellavik.Data.Tds;

public sealed class TdsProviderFactory : DbProviderFactory
{
    public const string InvariantName = "Wellavik.Data.Tds";

    public static readonly TdsProviderFactory Instance = new();

    /// <summary>
    /// Being private, it leaves Instance as the only object of this type.
    /// </summary>
    private TdsProviderFactory() { }

    public override DbConnection CreateConnection() => new TdsConnection();
    public override DbCommand CreateCommand() => new TdsCommand();

    public override bool CanCreateBatch => true;
    public override DbBatch CreateBatch() => new TdsBatch();
    public override DbBatchCommand CreateBatchCommand() => new TdsBatchCommand();

    public override DbParameter CreateParameter() => new TdsParameter();
    public override DbConnectionStringBuilder CreateConnectionStringBuilder() => new TdsConnectionStringBuilder();

    public bool CanCreateDataSource => true;
    public override DbDataSource CreateDataSource(string connectionString) => new TdsDataSource(connectionString);
}
