namespace Wellavik.Data.MySql;

/// <summary>
/// Wie eine Guid in der Datenbank steht.
/// </summary>
public enum MySqlGuidFormat
{
    Default,
    None,
    Char36,
}
