namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>
/// Ein gelesener Posten eines ACL-Texts: Empfänger (leer für PUBLIC), Erteiler und die Rechte, je
/// Recht mit der Angabe, ob es weitergegeben werden darf.
/// </summary>
internal sealed record Aclposten(string Empfaenger, string Erteiler, Dictionary<string, bool> Rechte);
