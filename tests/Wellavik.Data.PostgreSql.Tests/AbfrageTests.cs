/*
 * Integration tests for the PostgreSQL driver covering typed reads, parameters, numeric limits,
 * key info from the catalog, multiple result sets, transactions, batches, COPY, notices,
 * cancellation and server errors. Each test opens its own connection through Server.Offen. Tests
 * that need a table create a regular table named by Server.Tabelle, and one test opens a second
 * connection to see only committed data. The value tests loop over an unprepared and a prepared
 * run on one connection, so the text and binary read paths must give equal .NET values. Several
 * failure tests end by checking that the connection still answers SELECT 1.
 */
using System.Data;
using System.Net;
using System.Text;

namespace Wellavik.Data.PostgreSql.Tests;

public class AbfrageTests
{
    /// <summary>
    /// Eighteen columns in one row. Expected mappings: timestamptz '13:14:15+02' becomes 11:14:15
    /// UTC, the bytea hex literal gives bytes 1, 2 and 255, cidr reads as an (IPAddress, prefix)
    /// pair, an int array containing NULL reads as int?[], and interval '1 day 02:03:04.5' reads as
    /// a TimeSpan.
    /// </summary>
    private const string Werte =
        "SELECT 7::int2, 42::int4, 9000000000::int8, 12345.6789::numeric, -0.0001::numeric, 'wört'::text, true, " +
        "date '2024-02-29', time '13:14:15.5', timestamp '2024-02-29 13:14:15.25', timestamptz '2024-02-29 13:14:15+02', " +
        "'6f9619ff-8b86-d011-b42d-00c04fc964ff'::uuid, '\\x0102ff'::bytea, inet '192.168.1.5', cidr '10.0.0.0/8', " +
        "ARRAY[1, NULL, 3], ARRAY[1.5, 2.25]::numeric[], interval '1 day 02:03:04.5'";

    /// <summary>
    /// A statement the driver does not know yet reads its values as text; a prepared one knows its
    /// columns and reads them as binary.
    /// </summary>
    [Fact]
    public void Liest_getypte_Werte_als_Text_und_binaer()
    {
        using var verbindung = Server.Offen();
        // A new PgCommand is made for each run, so Prepare is called only in the second one.
        foreach (var vorbereitet in new[] { false, true })
        {
            using var befehl = new PgCommand(Werte, verbindung);
            if (vorbereitet) befehl.Prepare();
            using var leser = befehl.ExecuteReader();
            Assert.True(leser.Read());
            Assert.Equal((short)7, leser.GetInt16(0));
            Assert.Equal(42, leser.GetInt32(1));
            Assert.Equal(9000000000L, leser.GetInt64(2));
            Assert.Equal(12345.6789m, leser.GetDecimal(3));
            // GetValue is compared with a decimal literal, so numeric must come back boxed as a
            // decimal with the four fraction digits of -0.0001.
            Assert.Equal(-0.0001m, leser.GetValue(4));
            Assert.Equal("wört", leser.GetString(5));
            Assert.True(leser.GetBoolean(6));
            Assert.Equal(new DateTime(2024, 2, 29), leser.GetDateTime(7));
            Assert.Equal(new TimeSpan(0, 13, 14, 15, 500), leser.GetValue(8));
            Assert.Equal(new DateTime(2024, 2, 29, 13, 14, 15, 250), leser.GetDateTime(9));
            Assert.Equal(new DateTime(2024, 2, 29, 11, 14, 15, DateTimeKind.Utc), leser.GetDateTime(10));
            Assert.Equal(Guid.Parse("6f9619ff-8b86-d011-b42d-00c04fc964ff"), leser.GetGuid(11));
            Assert.Equal(new byte[] { 1, 2, 255 }, leser.GetFieldValue<byte[]>(12));
            Assert.Equal(IPAddress.Parse("192.168.1.5"), leser.GetValue(13));
            Assert.Equal((IPAddress.Parse("10.0.0.0"), 8), leser.GetFieldValue<(IPAddress, int)>(14));
            Assert.Equal(new int?[] { 1, null, 3 }, leser.GetFieldValue<int?[]>(15));
            Assert.Equal(new[] { 1.5m, 2.25m }, leser.GetValue(16));
            Assert.Equal(new TimeSpan(1, 2, 3, 4, 500), leser.GetValue(17));
        }
    }

    /// <summary>
    /// NaN has no decimal form and throws InvalidCastException. 1e40 is beyond decimal's range of
    /// about 7.9e28 and throws OverflowException. Both must happen in the text run and in the
    /// binary run.
    /// </summary>
    [Theory]
    [InlineData("'NaN'::numeric", typeof(InvalidCastException))]
    [InlineData("1e40::numeric", typeof(OverflowException))]
    public void Numeric_ausserhalb_von_decimal_wirft(string ausdruck, Type fehler)
    {
        using var verbindung = Server.Offen();
        foreach (var vorbereitet in new[] { false, true })
        {
            using var befehl = new PgCommand("SELECT " + ausdruck, verbindung);
            if (vorbereitet) befehl.Prepare();
            using var leser = befehl.ExecuteReader();
            Assert.True(leser.Read());
            Assert.Throws(fehler, () => leser.GetDecimal(0));
        }
    }

    [Fact]
    public void Parameter_gehen_binaer_und_als_Text_hin_und_zurueck()
    {
        using var verbindung = Server.Offen();
        // Positional $1 to $10 have no type set, so the driver infers each one from its value.
        // GetValue must then return the same value and .NET type that was sent. Only $10 carries a
        // cast.
        using var befehl = new PgCommand("SELECT $1, $2, $3, $4, $5, $6, $7, $8, $9, $10::text", verbindung);
        object[] werte =
        [
            -12.5m, Guid.NewGuid(), new byte[] { 0, 7 }, IPAddress.Parse("::1"), new DateTime(2020, 1, 2, 3, 4, 5),
            new TimeSpan(2, 3, 4, 5), new[] { 1, 2, 3 }, 3000000000L, true, "text",
        ];
        foreach (var wert in werte) befehl.Parameters.Add(new PgParameter { Value = wert });
        using var leser = befehl.ExecuteReader();
        Assert.True(leser.Read());
        for (var i = 0; i < werte.Length; i++) Assert.Equal(werte[i], leser.GetValue(i));
    }

    [Fact]
    public void Benannte_Parameter_und_NULL()
    {
        using var verbindung = Server.Offen();
        // @a appears twice and binds both times, giving 20 + 1 = 21 and 20 * 2 = 40. Parameter b
        // is added without @ and still matches @b, and its DBNull makes IS NULL true.
        using var befehl = new PgCommand("SELECT @a::int + 1, @b::text IS NULL, @a::int * 2", verbindung);
        befehl.Parameters.Add(new PgParameter("@a", 20));
        befehl.Parameters.Add(new PgParameter("b", DBNull.Value));
        using var leser = befehl.ExecuteReader();
        Assert.True(leser.Read());
        Assert.Equal(21, leser.GetInt32(0));
        Assert.True(leser.GetBoolean(1));
        Assert.Equal(40, leser.GetInt32(2));
    }

    [Theory]
    [InlineData("abc", typeof(InvalidCastException))]
    [InlineData(70000, typeof(OverflowException))]
    public void Unpassender_Parameterwert_nennt_den_Parameter(object wert, Type fehler)
    {
        using var verbindung = Server.Offen();
        using var befehl = new PgCommand("SELECT @zahl", verbindung);
        // The parameter is declared Smallint: "abc" cannot be converted, and 70000 is above the
        // smallint maximum of 32767. Either way the message names @zahl, and the connection still
        // works afterwards.
        befehl.Parameters.Add(new PgParameter("@zahl", PgDbType.Smallint) { Value = wert });
        var ausnahme = Assert.Throws(fehler, () => befehl.ExecuteScalar());
        Assert.Contains("@zahl", ausnahme.Message);
        Assert.Equal(1, Server.Skalar(verbindung, "SELECT 1"));
    }

    [Fact]
    public void KeyInfo_liest_die_Katalogdaten_der_Spalten()
    {
        using var verbindung = Server.Offen();
        var tabelle = Server.Tabelle();
        // serial gives an auto-increment primary key, and name is NOT NULL UNIQUE; KeyInfo must
        // report all of this in the column schema.
        Server.Skalar(verbindung, $"CREATE TABLE {tabelle} (id serial PRIMARY KEY, name text NOT NULL UNIQUE)");
        // name is aliased to n, yet its base column, table and the public schema are still found,
        // while the constant 1 has no base table.
        using var befehl = new PgCommand($"SELECT id, name AS n, 1 AS x FROM {tabelle}", verbindung);
        using var leser = befehl.ExecuteReader(CommandBehavior.KeyInfo);
        var spalten = leser.GetColumnSchema();
        Assert.True(spalten[0].IsKey);
        Assert.True(spalten[0].IsAutoIncrement);
        Assert.False(spalten[1].IsKey);
        Assert.True(spalten[1].IsUnique);
        Assert.False(spalten[1].AllowDBNull);
        Assert.Equal(("name", tabelle, "public"), (spalten[1].BaseColumnName, spalten[1].BaseTableName, spalten[1].BaseSchemaName));
        Assert.True(spalten[1].IsAliased);
        Assert.Null(spalten[2].BaseTableName);
    }

    /// <summary>numeric goes out in base-10000 groups; each value hits another case of the grouping.</summary>
    [Theory]
    [InlineData("0")]
    [InlineData("-12.5")]
    [InlineData("0.0001")]
    [InlineData("10000")]
    [InlineData("123456789012.000123")]
    public void Numeric_Parameter_kommt_unveraendert_an(string text)
    {
        using var verbindung = Server.Offen();
        using var befehl = new PgCommand("SELECT $1::text", verbindung);
        // Values are parsed with the invariant culture and must come back as the same text, scale
        // included. For example, 123456789012.000123 splits into the groups 1234, 5678 and 9012
        // before the point and 0001 and 2300 after it, and must print six fraction digits again.
        befehl.Parameters.Add(new PgParameter { Value = decimal.Parse(text, System.Globalization.CultureInfo.InvariantCulture) });
        Assert.Equal(text, befehl.ExecuteScalar());
    }

    [Fact]
    public void Mehrere_Ergebnismengen()
    {
        using var verbindung = Server.Offen();
        // The second statement returns two columns and two rows, so the second Read lands on ('c',
        // 'd').
        using var befehl = new PgCommand("SELECT 1; SELECT 'a', 'b' UNION ALL SELECT 'c', 'd'", verbindung);
        using var leser = befehl.ExecuteReader();
        Assert.True(leser.Read());
        Assert.Equal(1, leser.GetInt32(0));
        Assert.True(leser.NextResult());
        Assert.Equal(2, leser.FieldCount);
        Assert.True(leser.Read());
        Assert.True(leser.Read());
        Assert.Equal("d", leser.GetString(1));
        Assert.False(leser.NextResult());
    }

    [Fact]
    public void Transaktion_bestaetigt_und_zurueckgerollt()
    {
        using var verbindung = Server.Offen();
        var tabelle = Server.Tabelle();
        Server.Skalar(verbindung, $"CREATE TABLE {tabelle} (n int)");
        using (var transaktion = verbindung.BeginTransaction())
        {
            // Server.Skalar runs on the connection without naming the transaction and still takes
            // part in it, because the transaction belongs to the server session.
            Server.Skalar(verbindung, $"INSERT INTO {tabelle} VALUES (1)");
            transaktion.Commit();
        }
        using (var transaktion = verbindung.BeginTransaction())
        {
            Server.Skalar(verbindung, $"INSERT INTO {tabelle} VALUES (2)");
            transaktion.Rollback();
        }
        // A second connection sees only committed rows: 1 was committed and 2 rolled back, giving
        // "1".
        using var andere = Server.Offen();
        Assert.Equal("1", Server.Skalar(andere, $"SELECT string_agg(n::text, ',') FROM {tabelle}"));
    }

    [Fact]
    public void Stapel_fuehrt_Befehle_nacheinander_aus()
    {
        using var verbindung = Server.Offen();
        var tabelle = Server.Tabelle();
        Server.Skalar(verbindung, $"CREATE TABLE {tabelle} (n int)");
        using var stapel = verbindung.CreateBatch();
        // $1 and $2 bind to this batch command's own parameters, 5 and 6.
        var einfuegen = new PgBatchCommand($"INSERT INTO {tabelle} VALUES ($1), ($2)");
        einfuegen.Parameters.Add(new PgParameter { Value = 5 });
        einfuegen.Parameters.Add(new PgParameter { Value = 6 });
        stapel.BatchCommands.Add(einfuegen);
        stapel.BatchCommands.Add(new PgBatchCommand($"SELECT sum(n) FROM {tabelle}"));
        // The INSERT yields no rows, so the scalar comes from the SELECT: 5 + 6 = 11, as a long
        // because sum over int gives bigint.
        Assert.Equal(11L, stapel.ExecuteScalar());
    }

    [Fact]
    public void Kopie_zum_und_vom_Client()
    {
        using var verbindung = Server.Offen();
        var tabelle = Server.Tabelle();
        Server.Skalar(verbindung, $"CREATE TABLE {tabelle} (n int, t text)");
        using (var befehl = new PgCommand($"COPY {tabelle} FROM STDIN", verbindung))
        {
            // KopierStrom supplies the data for COPY FROM STDIN: two tab-separated lines give two
            // rows.
            befehl.KopierStrom = new MemoryStream(Encoding.UTF8.GetBytes("1\teins\n2\tzwei\n"));
            Assert.Equal(2, befehl.ExecuteNonQuery());
        }
        using (var befehl = new PgCommand($"COPY {tabelle} TO STDOUT", verbindung))
        {
            // COPY TO STDOUT without a stream still returns the row count of 2.
            Assert.Equal(2, befehl.ExecuteNonQuery());
        }
        Assert.Equal("zwei", Server.Skalar(verbindung, $"SELECT t FROM {tabelle} WHERE n = 2"));
        // Without a stream the copy is refused, and the connection stays usable.
        using (var befehl = new PgCommand($"COPY {tabelle} FROM STDIN", verbindung))
        {
            Assert.Equal("57014", Assert.Throws<PgException>(() => befehl.ExecuteNonQuery()).SqlState);
        }
        // The refused copy added nothing, so the count stays 2.
        Assert.Equal(2L, Server.Skalar(verbindung, $"SELECT count(*) FROM {tabelle}"));
    }

    [Fact]
    public void Meldungen_kommen_als_Notice()
    {
        using var verbindung = Server.Offen();
        var meldungen = new List<PgNotice>();
        // RAISE NOTICE arrives through the Notice event, with % replaced by 42.
        verbindung.Notice += (_, e) => meldungen.Add(e.Notice);
        Server.Skalar(verbindung, "DO $$BEGIN RAISE NOTICE 'hallo %', 42; END$$");
        var meldung = Assert.Single(meldungen);
        Assert.Equal("hallo 42", meldung.MessageText);
        Assert.Equal("00000", meldung.SqlState);
    }

    [Fact]
    public async Task Abbruch_einer_laufenden_Abfrage()
    {
        using var verbindung = Server.Offen();
        using var befehl = new PgCommand("SELECT pg_sleep(30)", verbindung);
        // ExecuteNonQuery is synchronous, so it runs inside Task.Run while this method keeps
        // cancelling.
        var lauf = Task.Run(() => befehl.ExecuteNonQuery());
        // Cancel until the query is out; a cancel before it starts has nothing to hit.
        var uhr = System.Diagnostics.Stopwatch.StartNew();
        while (!lauf.IsCompleted && uhr.Elapsed < TimeSpan.FromSeconds(20))
        {
            befehl.Cancel();
            await Task.WhenAny(lauf, Task.Delay(200));
        }
        // The cancelled query fails with the SQLSTATE the server uses for a cancelled statement,
        // and the connection stays open and usable.
        var fehler = await Assert.ThrowsAsync<PgException>(() => lauf);
        Assert.Equal("57014", fehler.SqlState);
        Assert.Equal(ConnectionState.Open, verbindung.State);
        Assert.Equal(1, Server.Skalar(verbindung, "SELECT 1"));
    }

    [Fact]
    public void Serverfehler_kommt_als_PgException()
    {
        using var verbindung = Server.Offen();
        // Division by zero arrives as SQLSTATE 22012 with severity ERROR, and the connection still
        // answers SELECT 1 afterwards.
        var fehler = Assert.Throws<PgException>(() => Server.Skalar(verbindung, "SELECT 1 / 0"));
        Assert.Equal("22012", fehler.SqlState);
        Assert.True(fehler.IsServerError);
        Assert.Equal("ERROR", fehler.InvariantSeverity);
        Assert.Equal(1, Server.Skalar(verbindung, "SELECT 1"));
    }
}
