/*
 * Checks connecting to the MariaDB test server and what capability detection reports for the main
 * user: product, version, flags and account. It also checks that a non-password login kind is
 * refused, and so is an option that conflicts with the profile. A restricted user must lack ending
 * foreign sessions, with a reason given.
 */
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql.Tests;

public class VerbindungTests
{
    [Fact]
    public async Task Verbinden_und_Erkennen()
    {
        await using var v = await Server.OeffneAsync();
        var f = v.Faehigkeiten;
        Assert.Equal("MariaDB", f.Server.Produkt);
        Assert.True(f.Server.Hauptfassung >= 10);
        Assert.True(f.Hat(Faehigkeit.Tabellen | Faehigkeit.Sichten | Faehigkeit.Serverrollen | Faehigkeit.Sequenzen | Faehigkeit.Wartung | Faehigkeit.SitzungBeenden));
        Assert.False(f.Hat(Faehigkeit.Verweigern));
        Assert.Contains("DENY", f.Gruende[Faehigkeit.Verweigern]);
        // Merkmale carries the connected account as user@host.
        Assert.Equal("wellavik@%", f.Server.Merkmale["aktueller_benutzer"]);
    }

    [Fact]
    public async Task Andere_Anmeldeart_wird_abgewiesen()
    {
        var fehler = await Assert.ThrowsAsync<Verbindungsfehler>(async () =>
            await Serververbindung.OeffneAsync(Server.Plugin, Server.Profil(art: Anmeldeart.Windows), "x", default));
        Assert.Contains("Anmeldeart Windows", fehler.Message);
    }

    [Fact]
    public async Task Ohne_Verwalterrecht_fehlt_das_Beenden_fremder_Sitzungen()
    {
        await using var v = await Server.OeffneEingeschraenktAsync();
        Assert.False(v.Faehigkeiten.Hat(Faehigkeit.SitzungBeenden));
        Assert.Contains("CONNECTION ADMIN", v.Faehigkeiten.Gruende[Faehigkeit.SitzungBeenden]);
        Assert.True(v.Faehigkeiten.Hat(Faehigkeit.Tabellen));
    }

    [Fact]
    public async Task Option_gegen_das_Profil_wird_abgewiesen()
    {
        // The profile's address already carries the port as host:port, so a Port option
        // contradicts it and the connection must be refused.
        var profil = Server.Profil() with { Optionen = new Dictionary<string, string> { ["Port"] = "1" } };
        await Assert.ThrowsAsync<Verbindungsfehler>(async () => await Serververbindung.OeffneAsync(Server.Plugin, profil, "x", default));
    }
}
