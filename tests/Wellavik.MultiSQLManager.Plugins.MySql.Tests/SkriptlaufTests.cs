/*
 * Runs scripts through the core's query run and checks how the MySQL plugin behaves. It splits
 * scripts into batches and reports warnings and errors with their script line numbers. After a run
 * it flags a transaction left open. When a designer-style script fails midway, it restores the
 * session sql_mode.
 */
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql.Tests;

public class SkriptlaufTests
{
    [Fact]
    public async Task Skript_mit_Stapeln_und_Meldungen()
    {
        await using var v = await Server.OeffneAsync("pm_lauf");
        var e = await Server.LaufAsync(v,
            "CREATE TABLE t (a INT);\n" +
            "DELIMITER $$\n" +
            "CREATE PROCEDURE p() BEGIN SELECT 1; SELECT 2; END$$\n" +
            "DELIMITER ;\n" +
            "CALL p();\n" +
            "SELECT CAST('x1' AS INT);\n" +
            "SELECT * FROM fehlt;\n" +
            "INSERT INTO t VALUES (1);\n");
        // Five batches: the DELIMITER lines are no batch of their own, and the error ends the run.
        Assert.Equal([1, 3, 5, 6, 7], e.OfType<StapelBegonnen>().Select(s => s.Startzeile));
        Assert.Equal(2, e.OfType<Ergebnismenge>().Count(m => m.Stapel == 3));
        var warnung = Assert.Single(e.OfType<Meldungsereignis>(), m => !m.Meldung.IstFehler);
        Assert.Equal((1292, 6), (warnung.Meldung.Nummer, warnung.ZeileImSkript));
        var fehler = Assert.Single(e.OfType<Meldungsereignis>(), m => m.Meldung.IstFehler);
        Assert.Equal((1146, 7, "42S02"), (fehler.Meldung.Nummer, fehler.ZeileImSkript, fehler.Meldung.Sqlstate));
        Assert.Equal(1, Assert.IsType<LaufBeendet>(e[^1]).Fehler);
        // Zero rows show that the INSERT after the failing SELECT never ran.
        Assert.Equal(0L, Convert.ToInt64(await Server.WertAsync(v, "SELECT COUNT(*) FROM t")));
    }

    [Fact]
    public async Task Offene_Transaktion_wird_nach_dem_Lauf_gemeldet()
    {
        await using var v = await Server.OeffneAsync("pm_tx", "CREATE TABLE t (a INT);");
        var e = await Server.LaufAsync(v, "START TRANSACTION;\nINSERT INTO t VALUES (1);\n");
        Assert.Contains(e.OfType<Meldungsereignis>(), m => m.Meldung.Text.Contains("Transaktion offen"));
        // A second run on the same connection commits, and the notice must then be gone.
        e = await Server.LaufAsync(v, "COMMIT;\n");
        Assert.DoesNotContain(e.OfType<Meldungsereignis>(), m => m.Meldung.Text.Contains("Transaktion offen"));
    }

    [Fact]
    public async Task Abgebrochenes_Designerskript_stellt_sql_mode_wieder_her()
    {
        await using var v = await Server.OeffneAsync("pm_designerlauf", "CREATE TABLE t (a INT);");
        var vorher = await Server.WertAsync(v, "SELECT @@SESSION.sql_mode");
        // The ALTER fails because column a already exists, so the script's own final SET never
        // runs; the restored mode and the message must come from the run itself.
        var e = await Server.LaufAsync(v,
            "SET @msm_designer_sql_mode = @@SESSION.sql_mode;\n" +
            "SET SESSION sql_mode = 'STRICT_ALL_TABLES';\n" +
            "ALTER TABLE t ADD COLUMN a INT;\n" +
            "SET SESSION sql_mode = @msm_designer_sql_mode;\n");
        Assert.Contains(e.OfType<Meldungsereignis>(), m => m.Meldung.Text.Contains("sql_mode der Sitzung ist wieder"));
        Assert.Equal(vorher, await Server.WertAsync(v, "SELECT @@SESSION.sql_mode"));
    }
}
