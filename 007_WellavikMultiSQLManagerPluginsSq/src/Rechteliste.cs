/*
 * Maps each securable class name, such as DATABASE or SERVER ROLE, to the permission names listed
 * for it. The table is built once from pipe-separated strings into frozen, ordinal, case-sensitive
 * collections. Bekannt accepts a pair only when Gueltig approves the permission's form and the
 * class's set contains it. Gueltig checks form alone: capitals A to Z, single inner spaces, at
 * most 64 characters, and none of the words in Sperrwoerter. Alle and Klassen expose the table
 * itself.
 */
using System.Collections.Frozen;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Die Rechte der T-SQL-Rechteanweisung, je Klasse sicherbarer Elemente.
/// </summary>
internal static class Rechteliste
{
    /// <summary>
    /// Built by Baue during type initialisation; lookups are ordinal, so "database" finds no class.
    /// </summary>
    private static readonly FrozenDictionary<string, FrozenSet<string>> Je = Baue();

    /// <summary>
    /// Keywords of the GRANT, DENY and REVOKE syntax; Gueltig rejects a permission that contains
    /// any of them as a whole word.
    /// </summary>
    private static readonly string[] Sperrwoerter =
        ["TO", "ON", "FROM", "AS", "WITH", "FOR", "OPTION", "CASCADE", "GRANT", "DENY", "REVOKE"];

    /// <summary>
    /// Die bekannten Klassen.
    /// </summary>
    internal static IEnumerable<string> Klassen => Je.Keys;

    /// <summary>
    /// Gehört das Recht zur Klasse?
    /// </summary>
    internal static bool Bekannt(string? klasse, string? recht)
    {
        // Gueltig runs before the lookup, so a null or malformed permission never reaches the
        // sets; both the class and the permission lookups are case-sensitive.
        return klasse is not null && recht is not null && Gueltig(recht)
               && Je.TryGetValue(klasse, out var rechte) && rechte.Contains(recht);
    }

    /// <summary>
    /// Geht das Recht durch die Anweisung?
    /// </summary>
    internal static bool Gueltig(string recht)
    {
        // Example: "", a 65-character text, " SELECT" and "SELECT " all fail here.
        if (string.IsNullOrEmpty(recht) || recht.Length > 64
            || recht[0] == ' ' || recht[^1] == ' ')
        {
            return false;
        }

        // leer marks that the previous character was a space, so "VIEW  DEFINITION" with two
        // spaces is rejected.
        var leer = false;

        foreach (var zeichen in recht)
        {
            if (zeichen == ' ')
            {
                if (leer)
                {
                    return false;
                }

                leer = true;
            }
            else
            {
                leer = false;

                // Only ASCII capitals pass, so "select", digits, brackets, quotes and semicolons
                // all fail.
                if (zeichen is < 'A' or > 'Z')
                {
                    return false;
                }
            }
        }

        // Since spaces are single and none sit at either end, Split yields no empty words.
        var woerter = recht.Split(' ');

        for (var i = 0; i < woerter.Length; i++)
        {
            // OPTION is allowed only as the last word right after SESSION, as in "ALTER ANY EVENT
            // SESSION OPTION"; "SELECT OPTION" or "OPTION" alone still fail.
            if (woerter[i] == "OPTION" && i == woerter.Length - 1 && i > 0
                && woerter[i - 1] == "SESSION")
            {
                continue;
            }

            // Whole-word, case-sensitive match, so "ONLINE" or "TOKEN" does not count as "ON" or
            // "TO".
            if (Sperrwoerter.Contains(woerter[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Alle Rechte der Klasse, oder keines bei einer unbekannten.
    /// </summary>
    internal static IReadOnlyCollection<string> Alle(string klasse)
    {
        // Returns the frozen set itself for a known class and an empty collection for an unknown
        // one.
        return Je.TryGetValue(klasse, out var rechte) ? rechte : [];
    }

    /// <summary>
    /// Runs once, from the static initialiser of Je.
    /// </summary>
    private static FrozenDictionary<string, FrozenSet<string>> Baue()
    {
        // Each value lists one class's permissions separated by '|', so a permission name cannot
        // contain '|'; the key "SERVER ROLE" holds a space.
        var rohdaten = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["DATABASE"] = "ADMINISTER DATABASE BULK OPERATIONS|ALTER|ALTER ANY APPLICATION ROLE|ALTER ANY ASSEMBLY|ALTER ANY ASYMMETRIC KEY|ALTER ANY CERTIFICATE|ALTER ANY COLUMN ENCRYPTION KEY|ALTER ANY COLUMN MASTER KEY|ALTER ANY CONTRACT|ALTER ANY DATABASE AUDIT|ALTER ANY DATABASE DDL TRIGGER|ALTER ANY DATABASE EVENT NOTIFICATION|ALTER ANY DATABASE EVENT SESSION|ALTER ANY DATABASE EVENT SESSION ADD EVENT|ALTER ANY DATABASE EVENT SESSION ADD TARGET|ALTER ANY DATABASE EVENT SESSION DISABLE|ALTER ANY DATABASE EVENT SESSION DROP EVENT|ALTER ANY DATABASE EVENT SESSION DROP TARGET|ALTER ANY DATABASE EVENT SESSION ENABLE|ALTER ANY DATABASE EVENT SESSION OPTION|ALTER ANY DATABASE SCOPED CONFIGURATION|ALTER ANY DATASPACE|ALTER ANY EXTERNAL DATA SOURCE|ALTER ANY EXTERNAL FILE FORMAT|ALTER ANY EXTERNAL JOB|ALTER ANY EXTERNAL LANGUAGE|ALTER ANY EXTERNAL LIBRARY|ALTER ANY EXTERNAL MIRROR|ALTER ANY EXTERNAL MODEL|ALTER ANY EXTERNAL STREAM|ALTER ANY FULLTEXT CATALOG|ALTER ANY INFORMATION PROTECTION|ALTER ANY MASK|ALTER ANY MESSAGE TYPE|ALTER ANY REMOTE SERVICE BINDING|ALTER ANY ROLE|ALTER ANY ROUTE|ALTER ANY SCHEMA|ALTER ANY SECURITY POLICY|ALTER ANY SENSITIVITY CLASSIFICATION|ALTER ANY SERVICE|ALTER ANY SYMMETRIC KEY|ALTER ANY USER|ALTER LEDGER|ALTER LEDGER CONFIGURATION|AUTHENTICATE|BACKUP DATABASE|BACKUP LOG|CHECKPOINT|CONNECT|CONNECT REPLICATION|CONTROL|CREATE AGGREGATE|CREATE ANY DATABASE EVENT SESSION|CREATE ASSEMBLY|CREATE ASYMMETRIC KEY|CREATE CERTIFICATE|CREATE CONTRACT|CREATE DATABASE|CREATE DATABASE DDL EVENT NOTIFICATION|CREATE DEFAULT|CREATE EXTERNAL LANGUAGE|CREATE EXTERNAL LIBRARY|CREATE EXTERNAL MODEL|CREATE FULLTEXT CATALOG|CREATE FUNCTION|CREATE MESSAGE TYPE|CREATE PROCEDURE|CREATE QUEUE|CREATE REMOTE SERVICE BINDING|CREATE ROLE|CREATE ROUTE|CREATE RULE|CREATE SCHEMA|CREATE SERVICE|CREATE SYMMETRIC KEY|CREATE SYNONYM|CREATE TABLE|CREATE TYPE|CREATE USER|CREATE VIEW|CREATE XML SCHEMA COLLECTION|DELETE|DROP ANY DATABASE EVENT SESSION|ENABLE LEDGER|EXECUTE|EXECUTE ANY EXTERNAL ENDPOINT|EXECUTE ANY EXTERNAL SCRIPT|INSERT|KILL DATABASE CONNECTION|REFERENCES|SELECT|SHOWPLAN|SUBSCRIBE QUERY NOTIFICATIONS|TAKE OWNERSHIP|UNMASK|UPDATE|VIEW ANY COLUMN ENCRYPTION KEY DEFINITION|VIEW ANY COLUMN MASTER KEY DEFINITION|VIEW ANY SENSITIVITY CLASSIFICATION|VIEW CRYPTOGRAPHICALLY SECURED DEFINITION|VIEW DATABASE PERFORMANCE STATE|VIEW DATABASE SECURITY AUDIT|VIEW DATABASE SECURITY STATE|VIEW DATABASE STATE|VIEW DEFINITION|VIEW LEDGER CONTENT|VIEW PERFORMANCE DEFINITION|VIEW SECURITY DEFINITION",
            ["ENDPOINT"] = "ALTER|CONNECT|CONTROL|TAKE OWNERSHIP|VIEW DEFINITION",
            ["LOGIN"] = "ALTER|CONTROL|IMPERSONATE|VIEW DEFINITION",
            ["OBJECT"] = "ALTER|CONTROL|DELETE|EXECUTE|INSERT|RECEIVE|REFERENCES|SELECT|TAKE OWNERSHIP|UNMASK|UPDATE|VIEW CHANGE TRACKING|VIEW DEFINITION",
            ["ROLE"] = "ALTER|CONTROL|TAKE OWNERSHIP|VIEW DEFINITION",
            ["SCHEMA"] = "ALTER|CONTROL|CREATE SEQUENCE|DELETE|EXECUTE|INSERT|REFERENCES|SELECT|TAKE OWNERSHIP|UNMASK|UPDATE|VIEW CHANGE TRACKING|VIEW DEFINITION",
            ["SERVER"] = "ADMINISTER BULK OPERATIONS|ALTER ANY AVAILABILITY GROUP|ALTER ANY CONNECTION|ALTER ANY CREDENTIAL|ALTER ANY DATABASE|ALTER ANY ENDPOINT|ALTER ANY EVENT NOTIFICATION|ALTER ANY EVENT SESSION|ALTER ANY EVENT SESSION ADD EVENT|ALTER ANY EVENT SESSION ADD TARGET|ALTER ANY EVENT SESSION DISABLE|ALTER ANY EVENT SESSION DROP EVENT|ALTER ANY EVENT SESSION DROP TARGET|ALTER ANY EVENT SESSION ENABLE|ALTER ANY EVENT SESSION OPTION|ALTER ANY LINKED SERVER|ALTER ANY LOGIN|ALTER ANY SERVER AUDIT|ALTER ANY SERVER ROLE|ALTER RESOURCES|ALTER SERVER STATE|ALTER SETTINGS|ALTER TRACE|AUTHENTICATE SERVER|CONNECT ANY DATABASE|CONNECT SQL|CONTROL SERVER|CREATE ANY DATABASE|CREATE ANY EVENT SESSION|CREATE AVAILABILITY GROUP|CREATE DDL EVENT NOTIFICATION|CREATE ENDPOINT|CREATE LOGIN|CREATE SERVER ROLE|CREATE TRACE EVENT NOTIFICATION|DROP ANY EVENT SESSION|EXTERNAL ACCESS ASSEMBLY|IMPERSONATE ANY LOGIN|SELECT ALL USER SECURABLES|SHUTDOWN|UNSAFE ASSEMBLY|VIEW ANY CRYPTOGRAPHICALLY SECURED DEFINITION|VIEW ANY DATABASE|VIEW ANY DEFINITION|VIEW ANY ERROR LOG|VIEW ANY PERFORMANCE DEFINITION|VIEW ANY SECURITY DEFINITION|VIEW SERVER PERFORMANCE STATE|VIEW SERVER SECURITY AUDIT|VIEW SERVER SECURITY STATE|VIEW SERVER STATE",
            ["SERVER ROLE"] = "ALTER|CONTROL|TAKE OWNERSHIP|VIEW DEFINITION",
            ["TYPE"] = "CONTROL|EXECUTE|REFERENCES|TAKE OWNERSHIP|VIEW DEFINITION",
            ["USER"] = "ALTER|CONTROL|IMPERSONATE|VIEW DEFINITION",
        };

        var ergebnis = new Dictionary<string, FrozenSet<string>>(StringComparer.Ordinal);

        foreach (var (klasse, rechte) in rohdaten)
        {
            // Ordinal set per class; a name listed twice would collapse into one entry.
            ergebnis[klasse] = rechte.Split('|').ToFrozenSet(StringComparer.Ordinal);
        }

        // Keeps the ordinal comparer, matching the case-sensitive lookups in Bekannt and Alle.
        return ergebnis.ToFrozenDictionary(StringComparer.Ordinal);
    }
}
