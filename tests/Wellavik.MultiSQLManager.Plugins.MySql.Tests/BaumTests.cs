/*
 * Walks the plugin's object tree from the server node down through every folder of a freshly built
 * database. Each level's children, written as kind and display name in the order returned, are
 * compared with fixed strings. Aufbau is reused by other test classes, while the server-wide user
 * and role are created only here.
 */
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql.Tests;

public class BaumTests
{
    /// <summary>
    /// Server.OeffneAsync appends this text after dropping, creating and selecting the database, so
    /// every object lands in that database; each statement ends in a semicolon and a newline.
    /// </summary>
    internal const string Aufbau =
        "CREATE TABLE k (id INT PRIMARY KEY);\n" +
        "CREATE TABLE t (id INT PRIMARY KEY, k_id INT, n VARCHAR(10), CONSTRAINT fk_k FOREIGN KEY (k_id) REFERENCES k (id), CONSTRAINT ck_n CHECK (n <> ''), INDEX ix_n (n));\n" +
        "CREATE TRIGGER tr BEFORE INSERT ON t FOR EACH ROW SET NEW.n = NEW.n;\n" +
        "CREATE VIEW sv AS SELECT id FROM t;\n" +
        "CREATE PROCEDURE pr() SELECT 1;\n" +
        "CREATE FUNCTION fu() RETURNS INT RETURN 1;\n" +
        "CREATE EVENT ev ON SCHEDULE EVERY 1 DAY DO SELECT 1;\n" +
        "CREATE SEQUENCE sq;\n";

    /// <summary>Users and roles are server-wide, so only this class creates them.</summary>
    private const string Konten =
        "DROP USER IF EXISTS 'pm_nutzer'@'%';\nCREATE USER 'pm_nutzer'@'%' IDENTIFIED BY 'x';\n" +
        "DROP ROLE IF EXISTS pm_rolle;\nCREATE ROLE pm_rolle;\n";

    /// <summary>
    /// Flattens a level into "Art:Anzeigename" joined by commas, so one Assert.Equal checks a whole
    /// level and any change of order fails.
    /// </summary>
    private static async Task<string> KinderAsync(Serververbindung v, Knoten k)
        => string.Join(",", (await v.Plugin.KinderAsync(v.Kontext, k, default)).Select(x => x.Art + ":" + x.Anzeigename));

    [Fact]
    public async Task Baum_auf_jeder_Ebene()
    {
        await using var v = await Server.OeffneAsync("pm_baum", Aufbau + Konten);
        // The first root child is taken as the server node.
        var wurzel = (await v.Plugin.KinderAsync(v.Kontext, null, default))[0];
        Assert.Equal(Knotenart.Server, wurzel.Art);
        Assert.Equal("Datenbankordner:Datenbanken,Sicherheitsordner:Sicherheit", await KinderAsync(v, wurzel));
        Assert.Contains("Datenbank:pm_baum", await KinderAsync(v, await Server.PfadAsync(v, "Datenbanken")));
        var db = await Server.PfadAsync(v, "Datenbanken", "pm_baum");
        Assert.Equal("Tabellenordner:Tabellen,Sichtenordner:Sichten,Programmierbarkeitsordner:Programmierbarkeit,Ereignisordner:Ereignisse",
            await KinderAsync(v, db));
        (string Pfad, string Kinder)[] erwartet =
        [
            ("Tabellen", "Tabelle:k,Tabelle:t"),
            ("Sichten", "Sicht:sv"),
            ("Sichten/sv", "Spaltenordner:Spalten"),
            ("Ereignisse", "Ereignis:ev"),
            ("Programmierbarkeit", "Prozedurordner:Prozeduren,Funktionsordner:Funktionen,Triggerordner:Trigger,Sequenzordner:Sequenzen"),
            ("Programmierbarkeit/Prozeduren", "Prozedur:pr"),
            ("Programmierbarkeit/Funktionen", "Funktion:fu"),
            ("Programmierbarkeit/Trigger", "Trigger:tr"),
            ("Programmierbarkeit/Sequenzen", "Sequenz:sq"),
            ("Tabellen/t", "Spaltenordner:Spalten,Schluesselordner:Schlüssel,Einschraenkungsordner:Einschränkungen,Triggerordner:Trigger,Indexordner:Indizes"),
            ("Tabellen/t/Spalten", "Spalte:id,Spalte:k_id,Spalte:n"),
            ("Tabellen/t/Schlüssel", "Schluessel:fk_k,Schluessel:PRIMARY"),
            ("Tabellen/t/Einschränkungen", "Einschraenkung:ck_n"),
            ("Tabellen/t/Trigger", "Trigger:tr"),
            ("Tabellen/t/Indizes", "Index:fk_k,Index:ix_n,Index:PRIMARY"),
        ];
        // Each path is split on '/' and put after the database path, so "Tabellen/t/Spalten" walks
        // Datenbanken, pm_baum, Tabellen, t, Spalten by display name. fk_k shows up among the
        // indexes as well as among the keys, because the server keeps an index for the foreign key
        // column.
        foreach (var (pfad, kinder) in erwartet)
            Assert.Equal(kinder, await KinderAsync(v, await Server.PfadAsync(v, ["Datenbanken", "pm_baum", .. pfad.Split('/')])));
        // Contains rather than Equal, because accounts are server-wide and others on the same
        // server appear in the list too.
        Assert.Contains("Benutzer:pm_nutzer@%", await KinderAsync(v, await Server.PfadAsync(v, "Sicherheit", "Benutzer")));
        Assert.Contains("Rolle:pm_rolle", await KinderAsync(v, await Server.PfadAsync(v, "Sicherheit", "Rollen")));
    }
}
