using System.Data.Common;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Eine über ihr Plugin geöffnete und erkannte Serververbindung mit ihrem Sitzungskontext.
/// </summary>
public sealed class Serververbindung : IAsyncDisposable
{
    private Serververbindung(IServerPlugin plugin, Verbindungsprofil profil, string? kennwort, Sitzungskontext kontext)
    {
        Plugin = plugin;
        Profil = profil;
        Kennwort = kennwort;
        Kontext = kontext;
    }

    /// <summary>Das Plugin, das die Verbindung erbringt.</summary>
    public IServerPlugin Plugin { get; }

    /// <summary>Das Profil, mit dem verbunden wurde.</summary>
    public Verbindungsprofil Profil { get; }

    /// <summary>Das Kennwort der Anmeldung, für die Zugangssprachen (<see cref="ISprachzugaenge"/>).</summary>
    public string? Kennwort { get; }

    /// <summary>Verbindung und Fähigkeiten für die Aufrufe des Plugins.</summary>
    public Sitzungskontext Kontext { get; }

    /// <summary>Die erkannten Fähigkeiten des Servers.</summary>
    public Faehigkeiten Faehigkeiten => Kontext.Faehigkeiten;

    /// <summary>Die geöffnete Verbindung.</summary>
    public DbConnection Verbindung => Kontext.Verbindung;

    /// <summary>
    /// Lässt das Plugin die Verbindung des Profils erzeugen, öffnet sie und erkennt den Server.
    /// Scheitert das, ist die Verbindung wieder geschlossen und ein <see cref="Verbindungsfehler"/> geworfen.
    /// </summary>
    public static async ValueTask<Serververbindung> OeffneAsync(
        IServerPlugin plugin, Verbindungsprofil profil, string? kennwort, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(plugin);
        ArgumentNullException.ThrowIfNull(profil);
        DbConnection? verbindung = null;
        try
        {
            verbindung = plugin.ErzeugeVerbindung(profil, kennwort ?? "");
            await verbindung.OpenAsync(ct).ConfigureAwait(false);
            var faehigkeiten = await plugin.ErkenneAsync(verbindung, ct).ConfigureAwait(false);
            var kontext = new Sitzungskontext(verbindung, faehigkeiten) { Nebenverbindungen = new Nebenverbindungen() };
            return new Serververbindung(plugin, profil, kennwort, kontext);
        }
        catch (Exception fehler)
        {
            if (verbindung is not null)
                await verbindung.DisposeAsync().ConfigureAwait(false);
            if (fehler is OperationCanceledException or Verbindungsfehler)
                throw;
            throw new Verbindungsfehler(fehler.Message);
        }
    }

    /// <summary>Schließt erst die Nebenverbindungen, dann die Verbindung.</summary>
    public async ValueTask DisposeAsync()
    {
        if (Kontext.Nebenverbindungen is { } neben)
            await neben.DisposeAsync().ConfigureAwait(false);
        await Verbindung.DisposeAsync().ConfigureAwait(false);
    }
}
