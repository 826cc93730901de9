namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Wie der Datenbankserver die von ihm zurückgegebenen Fehlernummern zeigt.
/// </summary>
public interface IFehlernummern
{
    /// <summary>
    /// Ob <paramref name="ausnahme"/> die gegebene Nummer trägt.
    /// </summary>
    bool TraegtNummer(Exception ausnahme, int nummer);

    /// <summary>
    /// Ob <paramref name="ausnahme"/> den gegebenen SQLSTATE trägt.
    /// </summary>
    /// <remarks>
    /// Standardimplementierung: nicht.
    /// </remarks>
    public bool TraegtSqlstate(Exception ausnahme, string sqlstate) => false;
}
