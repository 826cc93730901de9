/*
 * Runs a DO block that raises five notices through Core's Abfragelauf on the shared PostgreSQL
 * server, and checks that only the first notices arrive as messages while the rest are folded into
 * one closing count.
 */
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql.Tests;

/// <summary>Core's Meldungsgrenze eines Laufs, an einem Server, der Hinweise schickt.</summary>
[Collection(nameof(Server))]
public sealed class Laufgrenzen(Server s)
{
    [Fact]
    public async Task HinweiseUeberDerGrenzeWerdenNurGezaehlt()
    {
        var ereignisse = await Abfragelauf.AusfuehrenAsync(s.Plugin, s.Kontext,
            "DO $$BEGIN FOR i IN 1..5 LOOP RAISE NOTICE 'hinweis %', i; END LOOP; END$$;",
            new Laufoptionen(10, 100, null, null, 2), CancellationToken.None).ToListAsync();
        var meldungen = ereignisse.OfType<Meldungsereignis>().Select(m => m.Meldung.Text).ToList();
        // With the options' last value of 2, two notices pass and a summary follows: 5 − 2 = 3
        // dropped, yet the run ends with no errors.
        Assert.Equal(3, meldungen.Count);
        Assert.Contains("hinweis 2", meldungen[1]);
        Assert.Equal("… 3 weitere Meldungen verworfen.", meldungen[2]);
        Assert.Equal(0, Assert.IsType<LaufBeendet>(ereignisse[^1]).Fehler);
    }
}
