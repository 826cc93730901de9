namespace Wellavik.Data.MySql;

/// <summary>
/// Was LOAD DATA mit einer Zeile tut, deren Schlüssel schon steht.
/// </summary>
public enum MySqlBulkLoaderConflictOption
{
    None,
    Replace,
    Ignore,
}
