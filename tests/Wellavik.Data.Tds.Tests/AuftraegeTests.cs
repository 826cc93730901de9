/*
 * Runs the TDS driver end to end against the server named by the WELLAVIK_TDS_* variables: login,
 * typed reading, parameters, several result sets, server errors, cancel, timeouts, batches,
 * transactions, bulk copy, pooling and the data source. Zeichenfolge builds each connection string
 * through the builder, so tests only append keys, and Offen and Skalar are the shared shortcuts
 * for opening a connection and fetching one value. Its default Pooling=false gives most tests a
 * session of their own.
 */
using System.Data;
using Wellavik.Data.Tds;

namespace Wellavik.Data.Tds.Tests;

/// <summary>
/// Die Aufträge des Treibers gegen den TDS-Stellvertreter (stubs/, gestartet von .ci/dienste/tds.sh;
/// er reicht das SQL an SQLite weiter). Ohne dessen Umgebungsvariablen scheitern die Tests.
/// </summary>
public class AuftraegeTests
{
    /// <summary>
    /// Only an unset variable throws; an empty value is passed on into the connection string.
    /// </summary>
    private static string Umgebung(string name)
        => Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException($"{name} fehlt: der TDS-Stellvertreter läuft nicht (.ci/dienste/tds.sh).");

    /// <summary>Die Zeichenfolge zum Stellvertreter: SQL-Anmeldung, Encrypt optional (er kann kein TLS).</summary>
    internal static string Zeichenfolge(string zusatz = "Pooling=false", string? kennwort = null)
        => new TdsConnectionStringBuilder
        {
            DataSource = $"{Umgebung("WELLAVIK_TDS_HOST")},{Umgebung("WELLAVIK_TDS_PORT")}",
            UserID = Umgebung("WELLAVIK_TDS_USER"),
            Password = kennwort ?? Umgebung("WELLAVIK_TDS_PASSWORD"),
            Encrypt = TdsEncrypt.Optional,
            ConnectTimeout = 10,
            CommandTimeout = 10,
        }.ConnectionString + ";" + zusatz;

    private static TdsConnection Offen(string zusatz = "Pooling=false")
    {
        var verbindung = new TdsConnection(Zeichenfolge(zusatz));
        verbindung.Open();
        return verbindung;
    }

    private static object? Skalar(TdsConnection verbindung, string sql)
    {
        using var befehl = new TdsCommand(sql, verbindung);
        return befehl.ExecuteScalar();
    }

    [Fact]
    public async Task Oeffnen_mit_SQL_Anmeldung()
    {
        await using var verbindung = new TdsConnection(Zeichenfolge());
        await verbindung.OpenAsync();
        Assert.Equal(ConnectionState.Open, verbindung.State);
        Assert.NotEmpty(verbindung.ServerVersion);
        // Nach dem Öffnen zeigt die Zeichenfolge kein Kennwort mehr.
        Assert.DoesNotContain(Umgebung("WELLAVIK_TDS_PASSWORD"), verbindung.ConnectionString);
        await verbindung.CloseAsync();
        Assert.Equal(ConnectionState.Closed, verbindung.State);
    }

    [Fact]
    public void Falsches_Kennwort_wird_abgewiesen()
    {
        // The GUID suffix makes the wrong password unique, and Pooling=false from the default
        // string keeps the failed attempt out of any pool.
        using var verbindung = new TdsConnection(Zeichenfolge(kennwort: "falsch-" + Guid.NewGuid()));
        // The method group verbindung.Open serves as the Action; a non-zero Number shows the
        // server's error code reached the exception.
        var fehler = Assert.Throws<TdsException>(verbindung.Open);
        Assert.NotEqual(0, fehler.Number);
        Assert.Equal(ConnectionState.Closed, verbindung.State);
    }

    [Fact]
    public void Typisiertes_Lesen()
    {
        using var verbindung = Offen();
        using var befehl = new TdsCommand("SELECT 42 AS zahl, 'Wellavik' AS text, 2.5 AS bruch, NULL AS leer", verbindung);
        using var leser = befehl.ExecuteReader();
        Assert.Equal(4, leser.FieldCount);
        // GetName returns the alias as written, while GetOrdinal below finds ZAHL for zahl, so
        // name lookup ignores case.
        Assert.Equal("text", leser.GetName(1));
        Assert.Equal(typeof(string), leser.GetFieldType(1));
        // The literal 2.5 is typed as double, and its type name is float, the 8-byte floating type
        // of TDS.
        Assert.Equal(typeof(double), leser.GetFieldType(2));
        Assert.Equal("float", leser.GetDataTypeName(2));
        Assert.True(leser.Read());
        // Convert.ToInt64 keeps the check independent of whether the integer comes back as int or
        // long.
        Assert.Equal(42L, Convert.ToInt64(leser.GetValue(leser.GetOrdinal("ZAHL"))));
        Assert.Equal("Wellavik", leser.GetString(1));
        Assert.Equal(2.5, leser.GetDouble(2));
        Assert.True(leser.IsDBNull(3));
        Assert.Equal(DBNull.Value, leser.GetValue(3));
        Assert.False(leser.Read());
    }

    [Fact]
    public void Parameter_gehen_als_sp_executesql()
    {
        using var verbindung = Offen();
        using var befehl = new TdsCommand("SELECT @zahl + 1, @text", verbindung);
        // Adding parameters makes the text go through sp_executesql; the NVarChar value with
        // umlauts checks that Unicode text survives the round trip.
        befehl.Parameters.Add(new TdsParameter("@zahl", TdsType.Int) { Value = 41 });
        befehl.Parameters.Add(new TdsParameter("@text", TdsType.NVarChar) { Value = "äöü", Size = 10 });
        using var leser = befehl.ExecuteReader();
        Assert.True(leser.Read());
        Assert.Equal(42L, Convert.ToInt64(leser.GetValue(0)));
        Assert.Equal("äöü", leser.GetString(1));
    }

    [Fact]
    public void Mehrere_Ergebnismengen()
    {
        using var verbindung = Offen();
        // The two statements give two result sets: the first has one row in column a, the second
        // has the rows 2 and 3.
        using var befehl = new TdsCommand("SELECT 1 AS a; SELECT 2 AS b UNION ALL SELECT 3", verbindung);
        using var leser = befehl.ExecuteReader();
        Assert.True(leser.Read());
        Assert.Equal("a", leser.GetName(0));
        // Read returns false at the end of each set; NextResult moves to the next set and returns
        // false once none is left.
        Assert.False(leser.Read());
        Assert.True(leser.NextResult());
        Assert.True(leser.HasRows);
        var werte = new List<long>();
        while (leser.Read()) werte.Add(Convert.ToInt64(leser.GetValue(0)));
        Assert.Equal([2L, 3L], werte);
        Assert.False(leser.NextResult());
    }

    [Fact]
    public void Serverfehler_als_TdsException_mit_Nummer()
    {
        using var verbindung = Offen();
        var fehler = Assert.Throws<TdsException>(() => Skalar(verbindung, "SELECT * FROM gibt_es_nicht"));
        // A missing table must give a server error number other than zero and a message that names
        // the table.
        Assert.NotEqual(0, fehler.Number);
        Assert.Contains("gibt_es_nicht", fehler.Message);
        // Ein Fehler unter Klasse 20 lässt die Verbindung brauchbar.
        Assert.Equal(ConnectionState.Open, verbindung.State);
        Assert.Equal(7L, Convert.ToInt64(Skalar(verbindung, "SELECT 7")));
    }

    [Fact]
    public void Abbrechen_beendet_den_Leser_und_laesst_die_Verbindung_brauchbar()
    {
        using var verbindung = Offen();
        // The recursive CTE yields 5000 rows, so many remain unread when Cancel runs after the
        // first Read.
        using (var befehl = new TdsCommand("WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 5000) SELECT i FROM n", verbindung))
        using (var leser = befehl.ExecuteReader())
        {
            Assert.True(leser.Read());
            befehl.Cancel();
            // After Cancel, reading on must throw a TdsException whose message contains
            // abgebrochen, not end quietly.
            var fehler = Assert.Throws<TdsException>(() => { while (leser.Read()) { } });
            Assert.Contains("abgebrochen", fehler.Message);
        }
        // Command and reader are already disposed here; the same connection must still run a new
        // query after the cancel.
        Assert.Equal(7L, Convert.ToInt64(Skalar(verbindung, "SELECT 7")));
    }

    [Fact]
    public void Zeitlimit_bricht_mit_Fehler_minus_2_ab()
    {
        using var verbindung = Offen();
        // Das Zeitlimit gilt je Warten auf den Server, nicht für die Zeit zwischen zwei Read.
        using (var befehl = new TdsCommand("SELECT 1 UNION ALL SELECT 2", verbindung) { CommandTimeout = 1 })
        using (var leser = befehl.ExecuteReader())
        {
            Assert.True(leser.Read());
            // 1500 ms lies past the one-second limit, so the second Read succeeding shows the wait
            // between reads is not counted.
            Thread.Sleep(1500);
            Assert.True(leser.Read());
        }
        // Counting to a billion runs far past one second, so ExecuteScalar must fail with Number
        // -2, the timeout code, and the connection is reused afterwards.
        using (var befehl = new TdsCommand("WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 1000000000) SELECT COUNT(*) FROM n", verbindung) { CommandTimeout = 1 })
            Assert.Equal(-2, Assert.Throws<TdsException>(() => befehl.ExecuteScalar()).Number);
        Assert.Equal(7L, Convert.ToInt64(Skalar(verbindung, "SELECT 7")));
    }

    [Fact]
    public void Stapel_meldet_Zeilen_je_Befehl_und_den_fehlerhaften_Befehl()
    {
        using var verbindung = Offen();
        using (var anlegen = new TdsCommand("CREATE TABLE posten (nr INTEGER)", verbindung))
            anlegen.ExecuteNonQuery();
        // The first command inserts 1 through @a, the second copies posten into itself, so each
        // affects one row and ExecuteNonQuery returns the sum, 2.
        using var stapel = verbindung.CreateBatch();
        var erster = new TdsBatchCommand { CommandText = "INSERT INTO posten VALUES (@a)" };
        erster.Parameters.Add(new TdsParameter("@a", TdsType.Int) { Value = 1 });
        var zweiter = new TdsBatchCommand { CommandText = "INSERT INTO posten SELECT nr FROM posten" };
        stapel.BatchCommands.Add(erster);
        stapel.BatchCommands.Add(zweiter);
        Assert.Equal(2, stapel.ExecuteNonQuery());
        // RecordsAffected is kept per command: (1, 1), because when the second INSERT runs posten
        // holds only the first row.
        Assert.Equal((1, 1), (erster.RecordsAffected, zweiter.RecordsAffected));
        var falsch = new TdsBatchCommand { CommandText = "INSERT INTO fehlt VALUES (1)" };
        stapel.BatchCommands.Add(falsch);
        // A third command on a missing table makes the batch fail, and BatchCommand must be that
        // very object, so callers can tell which command broke.
        Assert.Same(falsch, Assert.Throws<TdsException>(() => stapel.ExecuteNonQuery()).BatchCommand);
    }

    [Fact]
    public void Transaktion_festgeschrieben_und_zurueckgenommen()
    {
        using var verbindung = Offen();
        using (var anlegen = new TdsCommand("CREATE TABLE konto (betrag INTEGER)", verbindung))
            anlegen.ExecuteNonQuery();
        // Each round inserts one row of 10; the first commits and the second rolls back, so
        // COUNT(*) ends at 1.
        foreach (var festschreiben in new[] { true, false })
        {
            using var transaktion = verbindung.BeginTransaction();
            using var einfuegen = new TdsCommand("INSERT INTO konto VALUES (10)", verbindung) { Transaction = transaktion };
            Assert.Equal(1, einfuegen.ExecuteNonQuery());
            if (festschreiben) transaktion.Commit();
            else transaktion.Rollback();
        }
        Assert.Equal(1L, Convert.ToInt64(Skalar(verbindung, "SELECT COUNT(*) FROM konto")));
        // Ohne Transaktion am Befehl weist die Verbindung ihn ab, solange eine läuft.
        using var offen = verbindung.BeginTransaction();
        Assert.Throws<InvalidOperationException>(() => Skalar(verbindung, "SELECT 1"));
    }

    [Fact]
    public void Datenbank_wechseln()
    {
        using var verbindung = Offen();
        verbindung.ChangeDatabase("zweite");
        Assert.Equal("zweite", verbindung.Database);
    }

    [Fact]
    public async Task Massenkopie_fuegt_die_Zeilen_ein()
    {
        using var verbindung = Offen();
        using (var anlegen = new TdsCommand("CREATE TABLE ziel (nr INT, name NVARCHAR(20))", verbindung))
            anlegen.ExecuteNonQuery();
        // Three rows do not divide evenly by a Stapelgroesse of 2, and the null name in the second
        // row must still be written as a row.
        var kopierer = new TdsMassenkopierer(verbindung) { Zieltabelle = "ziel", Stapelgroesse = 2 };
        var zeilen = new List<IReadOnlyList<object?>> { new object?[] { 1, "eins" }, new object?[] { 2, null }, new object?[] { 3, "drei" } };
        Assert.Equal(3, await kopierer.SchreibeAsync(["nr", "name"], zeilen));
        Assert.Equal(3L, Convert.ToInt64(Skalar(verbindung, "SELECT COUNT(*) FROM ziel")));
        Assert.Equal("drei", Skalar(verbindung, "SELECT name FROM ziel WHERE nr = 3"));
    }

    [Fact]
    public void Pool_gibt_dieselbe_Leitung_wieder()
    {
        // The GUID in the application name gives this test a pool group of its own, so the first
        // open cannot take a connection pooled by another test.
        var zeichenfolge = Zeichenfolge("Pooling=true;Application Name=pooltest-" + Guid.NewGuid());
        int spid;
        using (var erste = new TdsConnection(zeichenfolge))
        {
            erste.Open();
            // ServerProcessId names the server session; the second open must get this same session
            // back from the pool.
            spid = erste.ServerProcessId;
        }
        using (var zweite = new TdsConnection(zeichenfolge))
        {
            zweite.Open();
            Assert.Equal(spid, zweite.ServerProcessId);
            Assert.Equal(1L, Convert.ToInt64(Skalar(zweite, "SELECT 1")));
            // ClearPool empties the pool for this string, so once zweite is disposed the third
            // open must start a new session with another id.
            TdsConnection.ClearPool(zweite);
        }
        using var dritte = new TdsConnection(zeichenfolge);
        dritte.Open();
        Assert.NotEqual(spid, dritte.ServerProcessId);
    }

    [Fact]
    public async Task Datenquelle_oeffnet_Verbindungen_und_Befehle()
    {
        await using var quelle = TdsProviderFactory.Instance.CreateDataSource(Zeichenfolge());
        // The data source's ConnectionString must hide the password too, as a connection's does
        // after opening.
        Assert.DoesNotContain(Umgebung("WELLAVIK_TDS_PASSWORD"), quelle.ConnectionString);
        await using var befehl = quelle.CreateCommand("SELECT 5");
        Assert.Equal(5L, Convert.ToInt64(await befehl.ExecuteScalarAsync()));
        await using var verbindung = await quelle.OpenConnectionAsync();
        Assert.Equal(ConnectionState.Open, verbindung.State);
    }
}
