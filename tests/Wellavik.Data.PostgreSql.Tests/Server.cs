/*
 * Builds the PostgreSQL test server's connection string from the WELLAVIK_PG_* environment
 * variables and throws as soon as one is missing. Shared helpers open a connection with extra keys
 * appended, run one statement for its scalar, and make a table name that no other test uses.
 */
namespace Wellavik.Data.PostgreSql.Tests;

/// <summary>Der PostgreSQL-Server der Tests, wie .ci/dienste/postgres.sh ihn startet (WELLAVIK_PG_*).</summary>
internal static class Server
{
    /// <summary>
    /// An empty value counts as missing, so a half-set environment fails naming the variable
    /// instead of building a string with an empty field.
    /// </summary>
    private static string Wert(string name)
        => Environment.GetEnvironmentVariable(name) is { Length: > 0 } wert
            ? wert
            : throw new InvalidOperationException($"{name} fehlt: der Test braucht den Server aus .ci/dienste/postgres.sh.");

    /// <summary>Die Verbindungszeichenfolge zum Testserver, mit <paramref name="zusatz"/> dahinter.</summary>
    public static string Zeichenfolge(string zusatz = "SSL Mode=Disable")
        => $"Host={Wert("WELLAVIK_PG_HOST")};Port={Wert("WELLAVIK_PG_PORT")};Username={Wert("WELLAVIK_PG_USER")};" +
           $"Password={Wert("WELLAVIK_PG_PASSWORD")};Database={Wert("WELLAVIK_PG_DATABASE")};{zusatz}";

    public static PgConnection Offen(string zusatz = "SSL Mode=Disable")
    {
        var verbindung = new PgConnection(Zeichenfolge(zusatz));
        verbindung.Open();
        return verbindung;
    }

    public static object? Skalar(PgConnection verbindung, string sql)
    {
        using var befehl = new PgCommand(sql, verbindung);
        return befehl.ExecuteScalar();
    }

    /// <summary>Ein Tabellenname, den kein anderer Test benutzt.</summary>
    public static string Tabelle() => "t_" + Guid.NewGuid().ToString("N")[..12];
}
