/*
 * Builds connection strings for the test server from environment variables and offers three
 * shortcuts on top of them: open a connection, run a scalar query, and run a non-query. A missing
 * variable throws InvalidOperationException naming it, instead of producing an incomplete
 * connection string.
 */
namespace Wellavik.Data.MySql.Tests;

/// <summary>Der MariaDB-Server der Tests, aus den Variablen, die .ci/dienste/mariadb.sh setzt.</summary>
internal static class Server
{
    private static string Wert(string name) => Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException($"{name} fehlt: der Test braucht den Server aus .ci/dienste/mariadb.sh.");

    /// <summary>
    /// ed25519 swaps in the second user and password. zusatz goes last, so it can repeat a key set
    /// earlier, as the wrong-password test does with Password.
    /// </summary>
    public static string Zeichenfolge(string zusatz = "", bool ed25519 = false) =>
        $"Server={Wert("WELLAVIK_MY_HOST")};Port={Wert("WELLAVIK_MY_PORT")};Database={Wert("WELLAVIK_MY_DATABASE")};" +
        (ed25519
            ? $"User ID={Wert("WELLAVIK_MY_ED_USER")};Password={Wert("WELLAVIK_MY_ED_PASSWORD")};"
            : $"User ID={Wert("WELLAVIK_MY_USER")};Password={Wert("WELLAVIK_MY_PASSWORD")};") + zusatz;

    public static MySqlConnection Offen(string zusatz = "")
    {
        var v = new MySqlConnection(Zeichenfolge(zusatz));
        v.Open();
        return v;
    }

    public static object? Wert(MySqlConnection v, string sql)
    {
        using var befehl = v.CreateCommand();
        befehl.CommandText = sql;
        return befehl.ExecuteScalar();
    }

    public static int Tue(MySqlConnection v, string sql)
    {
        using var befehl = new MySqlCommand(sql, v);
        return befehl.ExecuteNonQuery();
    }
}
