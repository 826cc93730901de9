/*
 * Tests that open, authenticate and pool connections and use a data source against the MariaDB
 * test server. Two tests set Pooling=false to force a fresh login, while the pool test turns
 * pooling on to check that a returned session is reset before reuse.
 */
using System.Data;

namespace Wellavik.Data.MySql.Tests;

public class VerbindungTests
{
    [Theory]
    [InlineData("SslMode=None", false)]
    [InlineData("SslMode=Required", false)]
    [InlineData("SslMode=None", true)]
    public void Oeffnet_mit_Kennwort_Ed25519_und_Tls(string zusatz, bool ed25519)
    {
        // With pooling off, each case logs in anew, so TLS and the chosen authentication are
        // actually negotiated.
        using var v = new MySqlConnection(Server.Zeichenfolge(zusatz + ";Pooling=false", ed25519));
        v.Open();
        Assert.Equal(ConnectionState.Open, v.State);
        var tls = (string?)Server.Wert(v, "SELECT VARIABLE_VALUE FROM information_schema.SESSION_STATUS WHERE VARIABLE_NAME = 'Ssl_cipher'");
        // Ssl_cipher is empty without TLS, so a non-empty value must appear exactly in the
        // Required case.
        Assert.Equal(zusatz.Contains("Required"), !string.IsNullOrEmpty(tls));
        // CURRENT_USER() returns user@host, so the prefix shows which account logged in.
        Assert.StartsWith(Environment.GetEnvironmentVariable(ed25519 ? "WELLAVIK_MY_ED_USER" : "WELLAVIK_MY_USER") + "@",
            (string?)Server.Wert(v, "SELECT CURRENT_USER()"));
        v.Close();
        Assert.Equal(ConnectionState.Closed, v.State);
    }

    [Fact]
    public void Falsches_Kennwort_wirft_den_Serverfehler()
    {
        using var v = new MySqlConnection(Server.Zeichenfolge("Password=falsch;Pooling=false"));
        var fehler = Assert.Throws<MySqlException>(() => v.Open());
        Assert.Equal(1045, fehler.Number);
        Assert.True(fehler.IsServerError);
        Assert.Equal(ConnectionState.Closed, v.State);
    }

    [Theory]
    [InlineData("")] // COM_RESET_CONNECTION, SET NAMES und COM_INIT_DB in einem Stapel
    [InlineData("Database=;")] // ohne Datenbank in den Einstellungen: COM_CHANGE_USER
    public void Pool_setzt_die_Sitzung_vor_der_Wiederverwendung_zurueck(string zusatz)
    {
        // Application Name ends in zusatz.Length, so the two cases get different connection
        // strings and do not share pooled sessions. "Database=;" comes after the configured
        // database and empties it.
        var zeichenfolge = Server.Zeichenfolge(zusatz + "Pooling=true;Allow User Variables=true;Application Name=pool" + zusatz.Length);
        int faden;
        using (var v = new MySqlConnection(zeichenfolge))
        {
            v.Open();
            // ServerThread identifies the server session, and the second open must get the same
            // one back from the pool.
            faden = v.ServerThread;
            Server.Tue(v, "USE mysql; SET @wellavik = 5");
        }
        using (var v = new MySqlConnection(zeichenfolge))
        {
            v.Open();
            // Dieselbe Sitzung kommt aus dem Pool, ihre Variablen und ihre Datenbank sind zurückgesetzt.
            Assert.Equal(faden, v.ServerThread);
            Assert.Equal(DBNull.Value, Server.Wert(v, "SELECT @wellavik"));
            // Without a database in the settings, the reset session has none, so DATABASE() is
            // NULL and the as string cast gives null.
            Assert.Equal(zusatz.Length == 0 ? Environment.GetEnvironmentVariable("WELLAVIK_MY_DATABASE") : null,
                Server.Wert(v, "SELECT DATABASE()") as string);
        }
    }

    [Fact]
    public async Task Datenquelle_verleiht_Verbindungen_fuer_Befehl_und_Stapel()
    {
        // Commands and batches created from the data source run without a connection being opened
        // by hand.
        await using var quelle = MySqlDataSource.Create(Server.Zeichenfolge());
        await using var befehl = quelle.CreateCommand("SELECT 40 + 2");
        Assert.Equal(42L, Convert.ToInt64(await befehl.ExecuteScalarAsync()));
        await using var stapel = quelle.CreateBatch();
        stapel.BatchCommands.Add(new MySqlBatchCommand("SELECT 7"));
        Assert.Equal(7L, Convert.ToInt64(await stapel.ExecuteScalarAsync()));
        await using var v = await quelle.OpenConnectionAsync();
        Assert.Equal(ConnectionState.Open, v.State);
    }

    [Fact]
    public void GetSchema_liefert_die_Sammlungen()
    {
        using var v = Server.Offen();
        // GetSchema() without a name lists the collections, starting with MetaDataCollections;
        // asking for the Tables collection throws NotSupportedException.
        Assert.Equal("MetaDataCollections", v.GetSchema().Rows[0]["CollectionName"]);
        Assert.Throws<NotSupportedException>(() => v.GetSchema("Tables"));
    }
}
