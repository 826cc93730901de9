/*
 * Checks the PostgreSQL driver against the running test server: SCRAM login with and without TLS,
 * how SSL modes treat the certificate, the server's code for a bad password, pooled session reuse,
 * the data source and schema queries. Tests confirm what the driver negotiated by asking the
 * server itself, through pg_stat_ssl and pg_backend_pid.
 */
using System.Data;

namespace Wellavik.Data.PostgreSql.Tests;

public class VerbindungTests
{
    [Fact]
    public void Oeffnet_mit_Scram_ohne_Tls()
    {
        using var verbindung = Server.Offen("SSL Mode=Disable;Require Auth=ScramSHA256");
        Assert.Equal(ConnectionState.Open, verbindung.State);
        // Comparing current_user with WELLAVIK_PG_USER shows the session runs as the configured
        // user; pg_stat_ssl then shows this backend's link has no TLS.
        Assert.Equal(Environment.GetEnvironmentVariable("WELLAVIK_PG_USER"), Server.Skalar(verbindung, "SELECT current_user"));
        Assert.Equal(false, Server.Skalar(verbindung, "SELECT ssl FROM pg_stat_ssl WHERE pid = pg_backend_pid()"));
    }

    /// <summary>Require checks the certificate unless Trust Server Certificate is set (PgAnmeldung.Entscheide).</summary>
    [Fact]
    public void Oeffnet_mit_Tls_bei_Require()
    {
        // This first open lacks Trust Server Certificate, so the certificate check must make it
        // throw; Pooling=false also gives it a different string from the second open.
        Assert.Throws<PgException>(() => Server.Offen("SSL Mode=Require;Pooling=false"));
        using var verbindung = Server.Offen("SSL Mode=Require;Trust Server Certificate=true");
        Assert.Equal(true, Server.Skalar(verbindung, "SELECT ssl FROM pg_stat_ssl WHERE pid = pg_backend_pid()"));
    }

    [Fact]
    public void VerifyFull_weist_das_selbstsignierte_Zertifikat_ab()
    {
        using var verbindung = new PgConnection(Server.Zeichenfolge("SSL Mode=VerifyFull;Pooling=false"));
        Assert.Throws<PgException>(() => verbindung.Open());
        Assert.NotEqual(ConnectionState.Open, verbindung.State);
    }

    [Fact]
    public void Falsches_Passwort_meldet_28P01()
    {
        // The second Password key comes after the valid one and wins, so the server answers with
        // SQLSTATE 28P01, invalid password.
        var zeichenfolge = Server.Zeichenfolge("SSL Mode=Disable;Pooling=false") + ";Password=falsch";
        using var verbindung = new PgConnection(zeichenfolge);
        var fehler = Assert.Throws<PgException>(() => verbindung.Open());
        Assert.Equal("28P01", fehler.SqlState);
    }

    [Fact]
    public void Pool_gibt_dieselbe_Sitzung_wieder()
    {
        // An application name of its own gives this test a pool group of its own.
        var zeichenfolge = Server.Zeichenfolge("SSL Mode=Disable;Application Name=pooltest");
        int erste;
        using (var verbindung = new PgConnection(zeichenfolge))
        {
            verbindung.Open();
            // ProcessID is the backend pid; getting the same pid after dispose and reopen shows
            // the first session went back to the pool.
            erste = verbindung.ProcessID;
        }
        using (var verbindung = new PgConnection(zeichenfolge))
        {
            verbindung.Open();
            Assert.Equal(erste, verbindung.ProcessID);
        }
    }

    [Fact]
    public async Task Datenquelle_leiht_Verbindungen_und_fuehrt_Befehle_aus()
    {
        await using var quelle = PgDataSource.Create(Server.Zeichenfolge());
        await using (var verbindung = await quelle.OpenConnectionAsync())
        {
            Assert.Equal(ConnectionState.Open, verbindung.State);
        }
        await using var befehl = quelle.CreateCommand("SELECT 41 + 1");
        Assert.Equal(42, await befehl.ExecuteScalarAsync());
    }

    [Fact]
    public void GetSchema_liefert_Sammlungen_und_Katalogtabellen()
    {
        using var verbindung = Server.Offen();
        var tabelle = Server.Tabelle();
        Server.Skalar(verbindung, $"CREATE TABLE {tabelle} (id int PRIMARY KEY, name text)");
        Assert.Contains(verbindung.GetSchema().Rows.Cast<DataRow>(), r => (string)r["CollectionName"] == "Columns");
        // The restrictions are catalog, schema and table; null leaves the catalog open, so only
        // the new table in public can match.
        var zeilen = verbindung.GetSchema("Tables", [null!, "public", tabelle]).Rows;
        Assert.Equal(tabelle, Assert.Single(zeilen.Cast<DataRow>())["table_name"]);
        Assert.Equal(2, verbindung.GetSchema("Columns", [null!, null!, tabelle]).Rows.Count);
        Assert.Throws<ArgumentException>(() => verbindung.GetSchema("Gibtsnicht"));
    }
}
