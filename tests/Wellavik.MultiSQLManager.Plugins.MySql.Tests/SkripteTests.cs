using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql.Tests;

public class SkripteTests
{
    [Fact]
    public async Task Jede_Skriptart_laeuft()
    {
        await using var v = await Server.OeffneAsync("pm_skripte", BaumTests.Aufbau);
        // Drop-and-create rebuilds each object from its own definition; the run must end without error.
        (string Pfad, Skriptart[] Arten)[] faelle =
        [
            ("Sichten/sv", [Skriptart.Aendern, Skriptart.LoeschenUndErstellen, Skriptart.ErsteZeilen]),
            ("Programmierbarkeit/Prozeduren/pr", [Skriptart.LoeschenUndErstellen, Skriptart.Ausfuehren]),
            ("Programmierbarkeit/Funktionen/fu", [Skriptart.LoeschenUndErstellen, Skriptart.Ausfuehren]),
            ("Programmierbarkeit/Trigger/tr", [Skriptart.LoeschenUndErstellen]),
            ("Ereignisse/ev", [Skriptart.LoeschenUndErstellen]),
            ("Tabellen/t/Indizes/ix_n", [Skriptart.LoeschenUndErstellen]),
            ("Programmierbarkeit/Sequenzen/sq", [Skriptart.LoeschenUndErstellen]),
            // The table last: dropping it takes its trigger along.
            ("Tabellen/t", [Skriptart.LoeschenUndErstellen, Skriptart.Auswaehlen, Skriptart.ErsteZeilen, Skriptart.ZeilenBearbeiten]),
        ];
        foreach (var (pfad, arten) in faelle)
        {
            var k = await Server.PfadAsync(v, ["Datenbanken", "pm_skripte", .. pfad.Split('/')]);
            foreach (var art in arten)
                await Server.LaufAsync(v, await v.Plugin.SkriptAsync(v.Kontext, k, art, default), ohneFehler: true);
        }
        var t = await Server.PfadAsync(v, "Datenbanken", "pm_skripte", "Tabellen", "t");
        // Templates carry placeholders and are not run; they name every column.
        foreach (var art in new[] { Skriptart.Einfuegen, Skriptart.Aktualisieren })
            Assert.Contains("<k_id, int(11),>", await v.Plugin.SkriptAsync(v.Kontext, t, art, default));
        Assert.Contains("DELETE FROM `t`", await v.Plugin.SkriptAsync(v.Kontext, t, Skriptart.Entfernen, default));
        var db = await Server.PfadAsync(v, "Datenbanken", "pm_skripte");
        Assert.StartsWith("-- Object: Database `pm_skripte`", await v.Plugin.SkriptAsync(v.Kontext, db, Skriptart.Erstellen, default));
        // A kind without that script is refused: a key, whose foreign key no index script could drop.
        var fk = await Server.PfadAsync(v, "Datenbanken", "pm_skripte", "Tabellen", "t", "Schlüssel", "fk_k");
        await Assert.ThrowsAsync<NotSupportedException>(async () => await v.Plugin.SkriptAsync(v.Kontext, fk, Skriptart.Loeschen, default));
    }
}
