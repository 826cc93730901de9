/*
 * Integration tests that run statements, procedures, batches, transactions and the bulk loader
 * through the MySQL driver against the test server, and check the values, counts and exceptions
 * that come back. Each test opens its own connection through Server.Offen. Tables are created
 * TEMPORARY, so they live only in that session. Where a theory passes vorbereitet, the same query
 * runs once as plain text and once after Prepare, so the text and prepared row paths are checked
 * against the same expectations. Several failure tests end with SELECT 1 to show the connection
 * still works.
 */
using System.Data;
using System.Text;

namespace Wellavik.Data.MySql.Tests;

public class AbfrageTests
{
    /// <summary>
    /// One row covering many column types, read from the temporary table bits, which must exist
    /// before this runs. Expected readings: BIT(3) b'101' is 5, the DATETIME(6) fraction .123456 s
    /// is 1,234,560 ticks of 100 ns, and TIME(1) keeps both its negative sign and its half second.
    /// </summary>
    private const string Werte =
        "SELECT CAST(-5 AS SIGNED) AS g, CAST(200 AS UNSIGNED) AS u, CAST(12.345 AS DECIMAL(10,3)) AS d, 1.5e0 AS f, " +
        "'grün' AS t, CAST('2024-02-29 13:14:15.123456' AS DATETIME(6)) AS z, CAST('-838:59:59.5' AS TIME(1)) AS s, " +
        "bits.b, CAST(x'0102' AS BINARY(2)) AS y, NULL AS n, CAST('2024-01-02' AS DATE) AS da FROM bits";

    /// <summary>
    /// GetValue is compared with typed literals, so both paths must box the same .NET types, for
    /// example the UNSIGNED column as a uint and the BIT column as a ulong.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Liest_typisierte_Werte_als_Text_und_binaer(bool vorbereitet)
    {
        using var v = Server.Offen();
        // Both statements go in one command text, and together they create the table and its
        // single BIT row that the query reads.
        Server.Tue(v, "CREATE TEMPORARY TABLE bits (b BIT(3)); INSERT INTO bits VALUES (b'101')");
        using var befehl = new MySqlCommand(Werte, v);
        if (vorbereitet) befehl.Prepare();
        using var leser = befehl.ExecuteReader();
        Assert.True(leser.Read());
        Assert.Equal(-5L, leser.GetInt64(0));
        Assert.Equal(200U, leser.GetValue(1));
        Assert.Equal(12.345m, leser.GetDecimal(2));
        Assert.Equal(1.5, leser.GetDouble(3));
        Assert.Equal("grün", leser.GetString(4));
        Assert.Equal(new DateTime(2024, 2, 29, 13, 14, 15).AddTicks(1234560), leser.GetDateTime(5));
        Assert.Equal(-new TimeSpan(0, 838, 59, 59, 500), leser.GetValue(6));
        Assert.Equal(5UL, leser.GetValue(7));
        Assert.Equal(new byte[] { 1, 2 }, (byte[])leser.GetValue(8));
        Assert.True(leser.IsDBNull(9));
        // A NULL read through GetFieldValue<string> gives null here instead of throwing.
        Assert.Null(leser.GetFieldValue<string>(9));
        Assert.Equal(new DateTime(2024, 1, 2), leser.GetDateTime(10));
        Assert.False(leser.Read());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Parameter_gehen_als_Text_und_vorbereitet(bool vorbereitet)
    {
        using var v = Server.Offen();
        using var befehl = new MySqlCommand("SELECT @a + 1, @b, @c, @d, @e, @g", v);
        befehl.Parameters.AddWithValue("@a", 41);
        // The string holds single and double quotes, a backslash and a non-ASCII letter, and the
        // bytes include 0 and 255, so the values must survive escaping in the text run.
        befehl.Parameters.AddWithValue("@b", "it's \"x\" \\ ü");
        befehl.Parameters.AddWithValue("@c", new byte[] { 0, 255, 39 });
        befehl.Parameters.AddWithValue("@d", new DateTime(2020, 5, 6, 7, 8, 9, 10));
        befehl.Parameters.AddWithValue("@e", 2.5m);
        var guid = Guid.NewGuid();
        befehl.Parameters.AddWithValue("@g", guid);
        if (vorbereitet) befehl.Prepare();
        using var leser = befehl.ExecuteReader();
        Assert.True(leser.Read());
        // Results are read through Convert, so the checks hold whichever numeric or date type each
        // path returns for an expression column.
        Assert.Equal(42L, Convert.ToInt64(leser.GetValue(0)));
        Assert.Equal("it's \"x\" \\ ü", leser.GetString(1));
        Assert.Equal(new byte[] { 0, 255, 39 }, (byte[])leser.GetValue(2));
        Assert.Equal(new DateTime(2020, 5, 6, 7, 8, 9, 10), Convert.ToDateTime(leser.GetValue(3)));
        Assert.Equal(2.5m, Convert.ToDecimal(leser.GetValue(4)));
        // The Guid comes back as text and is compared with its string form.
        Assert.Equal(guid.ToString(), Convert.ToString(leser.GetValue(5)));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Prozedur_gibt_OUT_Parameter_zurueck(bool mitMenge)
    {
        using var v = Server.Offen();
        Server.Tue(v, "DROP PROCEDURE IF EXISTS verdopple");
        // Worked values for x = 5 and y = 1: y becomes 1 + 5 * 2 = 11, z becomes 'x=5', and drei
        // is 5 * 3 = 15.
        Server.Tue(v, "CREATE PROCEDURE verdopple(IN x INT, INOUT y INT, OUT z VARCHAR(20), IN menge INT) " +
            "BEGIN SET y = y + x * 2; SET z = CONCAT('x=', x); IF menge THEN SELECT x * 3 AS drei; END IF; END");
        using var befehl = new MySqlCommand("verdopple", v) { CommandType = CommandType.StoredProcedure };
        befehl.Parameters.AddWithValue("@x", 5);
        befehl.Parameters.Add(new MySqlParameter { ParameterName = "@y", Value = 1, Direction = ParameterDirection.InputOutput });
        befehl.Parameters.Add(new MySqlParameter { ParameterName = "@z", Direction = ParameterDirection.Output });
        // With menge set to 1 the procedure also selects drei, so the reader has a row in one case
        // and none in the other.
        befehl.Parameters.AddWithValue("@menge", mitMenge ? 1 : 0);
        // The reader is disposed before the parameters are checked, and the assertions after the
        // block expect the INOUT and OUT values to be written back by then.
        using (var leser = befehl.ExecuteReader())
        {
            // Die Menge der Prozedur kommt vor den OUT-Parametern, die selbst keine Menge für den Aufrufer sind.
            Assert.Equal(mitMenge, leser.Read());
            if (mitMenge) Assert.Equal(15L, Convert.ToInt64(leser.GetValue(0)));
            Assert.False(leser.NextResult());
        }
        Assert.Equal(11, Convert.ToInt32(befehl.Parameters["@y"].Value));
        Assert.Equal("x=5", befehl.Parameters["@z"].Value);
    }

    [Fact]
    public void Mehrere_Ergebnismengen_und_betroffene_Zeilen()
    {
        using var v = Server.Offen();
        Server.Tue(v, "CREATE TEMPORARY TABLE mengen (a INT)");
        // The INSERT returns no rows, so the reader's first result is the SELECT of 1, 2, 3 and
        // the second is 'zwei'.
        using var befehl = new MySqlCommand("INSERT INTO mengen VALUES (1),(2),(3); SELECT a FROM mengen ORDER BY a; SELECT 'zwei'", v);
        using var leser = befehl.ExecuteReader();
        var zahlen = new List<int>();
        while (leser.Read()) zahlen.Add(leser.GetInt32(0));
        Assert.Equal([1, 2, 3], zahlen);
        Assert.True(leser.NextResult());
        Assert.True(leser.Read());
        Assert.Equal("zwei", leser.GetString(0));
        Assert.False(leser.NextResult());
        // RecordsAffected is read after Close; it counts the three inserted rows, and the SELECTs
        // add nothing to it.
        leser.Close();
        Assert.Equal(3, leser.RecordsAffected);
    }

    [Fact]
    public void Transaktion_bestaetigt_und_zurueckgerollt_mit_Sicherungspunkt()
    {
        using var v = Server.Offen();
        // InnoDB is used because the rollbacks below need a transactional engine.
        Server.Tue(v, "CREATE TEMPORARY TABLE konto (a INT) ENGINE=InnoDB");
        // Trace: 1 is inserted, savepoint merke is set, 3 is inserted and undone by rolling back
        // to merke, and the commit keeps only 1. The second transaction's 2 is rolled back, so
        // GROUP_CONCAT gives "1".
        using (var t = v.BeginTransaction(IsolationLevel.ReadCommitted))
        {
            new MySqlCommand("INSERT INTO konto VALUES (1)", v) { Transaction = t }.ExecuteNonQuery();
            t.Save("merke");
            new MySqlCommand("INSERT INTO konto VALUES (3)", v) { Transaction = t }.ExecuteNonQuery();
            t.Rollback("merke");
            t.Commit();
        }
        using (var t = v.BeginTransaction())
        {
            new MySqlCommand("INSERT INTO konto VALUES (2)", v) { Transaction = t }.ExecuteNonQuery();
            t.Rollback();
        }
        Assert.Equal("1", Convert.ToString(Server.Wert(v, "SELECT GROUP_CONCAT(a) FROM konto")));
    }

    [Fact]
    public void Stapel_meldet_Zeilen_je_Befehl_und_den_Fehlerbefehl()
    {
        using var v = Server.Offen();
        Server.Tue(v, "CREATE TEMPORARY TABLE stapel (id INT AUTO_INCREMENT PRIMARY KEY, a INT)");
        using var stapel = v.CreateBatch();
        var eins = new MySqlBatchCommand("INSERT INTO stapel (a) VALUES (@a), (@a)");
        eins.Parameters.AddWithValue("@a", 7);
        stapel.BatchCommands.Add(eins);
        stapel.BatchCommands.Add(new MySqlBatchCommand("UPDATE stapel SET a = 8 WHERE a = 7"));
        // The INSERT uses @a twice and adds 2 rows of 7, and the UPDATE turns those 2 rows into 8,
        // so the batch total is 4 while each command keeps its own count.
        Assert.Equal(4, stapel.ExecuteNonQuery());
        Assert.Equal(2, eins.RecordsAffected);
        Assert.Equal(2, stapel.BatchCommands[1].RecordsAffected);

        using var falsch = v.CreateBatch();
        falsch.BatchCommands.Add(new MySqlBatchCommand("SELECT 1"));
        var zwei = new MySqlBatchCommand("SELECT * FROM gibt_es_nicht");
        falsch.BatchCommands.Add(zwei);
        // SELECT 1 succeeds and the missing table fails; the exception points back at the exact
        // MySqlBatchCommand instance that failed.
        var fehler = Assert.Throws<MySqlException>(() => falsch.ExecuteNonQuery());
        Assert.Same(zwei, fehler.BatchCommand);
    }

    [Fact]
    public void Serverfehler_kommt_als_MySqlException_und_die_Verbindung_bleibt()
    {
        using var v = Server.Offen();
        // The server's number and SQLSTATE for the missing table come through unchanged, and
        // IsServerError marks the error as coming from the server.
        var fehler = Assert.Throws<MySqlException>(() => Server.Tue(v, "SELECT * FROM gibt_es_nicht"));
        Assert.Equal(1146, fehler.Number);
        Assert.Equal("42S02", fehler.SqlState);
        Assert.True(fehler.IsServerError);
        Assert.Equal(1L, Convert.ToInt64(Server.Wert(v, "SELECT 1")));
    }

    [Fact]
    public async Task Abbruch_beendet_die_laufende_Anfrage_mit_KILL_QUERY()
    {
        using var v = Server.Offen();
        using var befehl = new MySqlCommand("SELECT SLEEP(30)", v);
        // Started asynchronously, so this thread can keep cancelling while the 30-second sleep
        // runs.
        var lauf = befehl.ExecuteScalarAsync();
        // Cancel until the query is out; a cancel before it starts has nothing to hit.
        var uhr = System.Diagnostics.Stopwatch.StartNew();
        // The loop gives up after 20 seconds, before the 30-second sleep would end on its own.
        while (!lauf.IsCompleted && uhr.Elapsed < TimeSpan.FromSeconds(20))
        {
            befehl.Cancel();
            await Task.WhenAny(lauf, Task.Delay(200));
        }
        // The cancelled query must fault with MySqlException, and the same session still answers
        // SELECT 1 afterwards.
        await Assert.ThrowsAsync<MySqlException>(() => lauf);
        Assert.Equal(1L, Convert.ToInt64(Server.Wert(v, "SELECT 1")));
    }

    [Fact]
    public void Massenladen_schickt_den_Strom_ueber_LOAD_DATA_LOCAL()
    {
        // LOAD DATA LOCAL has to be allowed in the connection string before the loader can send
        // client data.
        using var v = Server.Offen("Allow Load Local Infile=true");
        Server.Tue(v, "CREATE TEMPORARY TABLE massen (a INT, b VARCHAR(10))");
        // Tab-separated, newline-ended lines that the loader takes with its default settings;
        // three lines load as three rows.
        using var strom = new MemoryStream(Encoding.UTF8.GetBytes("1\teins\n2\tzwei\n3\tdrei\n"));
        var lader = new MySqlBulkLoader(v) { TableName = "massen", SourceStream = strom };
        Assert.Equal(3, lader.Load());
        Assert.Equal("eins,zwei,drei", Convert.ToString(Server.Wert(v, "SELECT GROUP_CONCAT(b ORDER BY a) FROM massen")));
    }

    [Fact]
    public void Zeitlimit_bricht_ab_und_die_Verbindung_bleibt()
    {
        using var v = Server.Offen();
        // A 1-second CommandTimeout against a 20-second sleep; finishing in under 10 seconds shows
        // that the timeout, not the sleep, ended the call.
        using var befehl = new MySqlCommand("SELECT SLEEP(20)", v) { CommandTimeout = 1 };
        var dauer = System.Diagnostics.Stopwatch.StartNew();
        Assert.Throws<MySqlException>(() => befehl.ExecuteScalar());
        Assert.True(dauer.Elapsed < TimeSpan.FromSeconds(10));
        Assert.Equal(1L, Convert.ToInt64(Server.Wert(v, "SELECT 1")));
    }

    [Fact]
    public void Lange_Parameter_gehen_vorbereitet_als_lange_Daten()
    {
        using var v = Server.Offen();
        // 1.5 million bytes from a Random with a fixed seed, so the data is the same on every run;
        // the server returns its length and MD5, which are compared with the local hash.
        var gross = new byte[1_500_000];
        new Random(3).NextBytes(gross);
        using var befehl = new MySqlCommand("SELECT LENGTH(@p), MD5(@p)", v);
        befehl.Parameters.AddWithValue("@p", gross);
        befehl.Prepare();
        // The same prepared command runs twice, so the large value must also arrive intact when
        // the statement is reused.
        for (var lauf = 0; lauf < 2; lauf++)
        {
            using var leser = befehl.ExecuteReader();
            Assert.True(leser.Read());
            Assert.Equal(gross.Length, Convert.ToInt32(leser.GetValue(0)));
            Assert.Equal(Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData(gross)), leser.GetString(1));
        }
    }

    [Theory]
    [InlineData("", false)]
    [InlineData("Convert Zero DateTime=true", true)]
    public void Nulldatum_wirft_oder_wird_Kleinstwert(string zusatz, bool vorbereitet)
    {
        // Each case pairs a setting with a path: the unprepared run uses default settings, and the
        // prepared run turns on Convert Zero DateTime.
        using var v = Server.Offen(zusatz);
        // An empty sql_mode lets the server store the all-zero date, which strict modes reject.
        Server.Tue(v, "SET SESSION sql_mode = ''");
        Server.Tue(v, "CREATE TEMPORARY TABLE nulldatum (d DATETIME); INSERT INTO nulldatum VALUES ('0000-00-00 00:00:00')");
        using var befehl = new MySqlCommand("SELECT d FROM nulldatum", v);
        if (vorbereitet) befehl.Prepare();
        using var leser = befehl.ExecuteReader();
        Assert.True(leser.Read());
        // The branch tests zusatz, not vorbereitet: default settings must throw
        // InvalidCastException, and Convert Zero DateTime must give DateTime.MinValue.
        if (zusatz.Length == 0)
            Assert.Throws<InvalidCastException>(() => leser.GetDateTime(0));
        else
            Assert.Equal(DateTime.MinValue, leser.GetDateTime(0));
    }

    [Fact]
    public void Warnungen_kommen_ueber_InfoMessage()
    {
        using var v = Server.Offen();
        var meldungen = new List<MySqlError>();
        // Warnings are collected from InfoMessage; CAST('12abc' AS SIGNED) still returns 12 and
        // raises the warning the test looks for.
        v.InfoMessage += (_, e) => meldungen.AddRange(e.Errors);
        Assert.Equal(12L, Convert.ToInt64(Server.Wert(v, "SELECT CAST('12abc' AS SIGNED)")));
        Assert.Contains(meldungen, m => m.Code == 1292);
    }
}
