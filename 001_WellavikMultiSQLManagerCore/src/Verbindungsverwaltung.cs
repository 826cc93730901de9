using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Eine Serververbindung, die das Programm als Ganzes geöffnet hat.
/// </summary>
/// <param name="Kennung">Vom Programm vergebene, eindeutige Kennung der Offen-Sitzung, keine GUI-Bezeichnung.</param>
public sealed record OffeneVerbindung(string Kennung, Verbindungsprofil Profil, Serververbindung Verbindung);

/// <summary>
/// Hält die vom Programm als Ganzes geöffneten Serververbindungen und stellt sie begrenzt nebenläufigen Aufrufen bereit.
/// </summary>
/// <remarks>
/// Das Programm hält mehrere Verbindungen nebeneinander und erlaubt auf jeder höchstens einen Aufruf zur Zeit, so dass die Quellen einander nicht im Weg stehen.
/// </remarks>
public sealed class Verbindungsverwaltung : IAsyncDisposable
{
    /// <summary>
    /// Höchstzahl gleichzeitig offener Verbindungen.
    /// </summary>
    public const int MaximaleVerbindungen = 256;
    private readonly ConcurrentDictionary<string, Eintrag> _verbindungen;
    private PluginRegister _register;
    private int _hoechstens;
    private int _naechste;
    private int _verworfen;

    /// <summary>
    /// Richtet die Verwaltung ein.
    /// </summary>
    /// <param name="register">Geladene Serverplugins, über die sich die zu einem Profil gehörende Verbindung erbringen lässt.</param>
    /// <param name="hoechstens">Höchstzahl gleichzeitig offener Verbindungen, leer: <see cref="MaximaleVerbindungen"/>.</param>
    public Verbindungsverwaltung(PluginRegister register, int hoechstens = MaximaleVerbindungen)
    {
        _register = register;
        // The value is not checked; with zero or less, the count test in VerbindeAsync refuses
        // every connection.
        _hoechstens = hoechstens;
        _verbindungen = new ConcurrentDictionary<string, Eintrag>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Wird vor dem Abreißen einer Verbindung aufgerufen, mit der Kennung.
    /// </summary>
    public Func<string, ValueTask>? VorDemTrennen { get; set; }

    /// <summary>
    /// Tatsächlich geöffnete Kennungen.
    /// </summary>
    public IReadOnlyCollection<string> Kennungen =>
        new ReadOnlyCollection<string>(_verbindungen.Keys.ToArray());

    /// <summary>
    /// Öffnet mit dem Profil eine Serververbindung und merkt sie unter einer neuen Kennung.
    /// </summary>
    /// <param name="profil">Zugangsdaten; das zugehörige Plugin liefert die Verbindung.</param>
    /// <param name="kennwort">Dazugehöriges Kennwort oder ein anderes Anmeldegeheimnis.</param>
    /// <param name="ct">Lösen bricht den Verbindungsaufbau ab.</param>
    /// <returns>Kennung und Verbindung der Sitzung.</returns>
    public async ValueTask<OffeneVerbindung> VerbindeAsync(Verbindungsprofil profil, string? kennwort, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(profil);
        if (Volatile.Read(in _verworfen) != 0)
            throw new Verbindungsfehler("Die Verbindungen werden geschlossen.");
        var plugin = _register.Finde(profil.PluginKennung) ?? throw new Verbindungsfehler(
            $"Das Plugin „{Kuerze(profil.PluginKennung)}“ des Profils ist nicht geladen.");
        if (_verbindungen.Count >= _hoechstens)
            throw new Verbindungsfehler($"Es sind schon {_hoechstens} Verbindungen offen.");
        // The ID is assigned only after opening succeeds, so a failed or cancelled open stores
        // nothing.
        var verbindung = await Serververbindung.OeffneAsync(plugin, profil, kennwort, ct).ConfigureAwait(false);
        // IDs run "v1", "v2", …; Interlocked gives concurrent opens distinct numbers.
        var kennung = "v" + Interlocked.Increment(ref _naechste).ToString(System.Globalization.CultureInfo.InvariantCulture);
        var offen = new OffeneVerbindung(kennung, profil, verbindung);
        // Each connection has its own semaphore with count 1, so at most one holder uses it at a
        // time.
        _verbindungen[kennung] = new Eintrag(offen, new SemaphoreSlim(1, 1));
        // Ein paralleles DisposeAsync kann die Sammlung schon leer geräumt haben, bevor der Eintrag hereingelegt war.
        // Die nachträgliche Prüfung trennt die Verbindung dann selbst wieder ab.
        if (Volatile.Read(in _verworfen) != 0)
        {
            // Removes and disposes the entry just added before reporting the failure.
            await TrenneAsync(kennung).ConfigureAwait(false);
            throw new Verbindungsfehler("Die Verbindungen werden geschlossen.");
        }
        return offen;
    }

    /// <summary>
    /// Sucht eine offene Verbindung nach ihrer Kennung.
    /// </summary>
    public bool Versuche(string kennung, [NotNullWhen(true)] out OffeneVerbindung? offen)
    {
        // out is null exactly when false is returned, matching NotNullWhen(true).
        if (_verbindungen.TryGetValue(kennung, out var eintrag)) { offen = eintrag.Offen; return true; }
        offen = null;
        return false;
    }
    /// <summary>
    /// Führt den Aufruf mit der Verbindung der Kennung aus – wartet dafür, falls die Verbindung gerade einen anderen Aufruf bearbeitet, und hält sie für die Dauer frei.
    /// </summary>
    /// <param name="kennung">Kennung der geöffneten Verbindung.</param>
    /// <param name="aufruf">Aufruf mit der geöffneten Verbindung, ab dann ohne anderen.</param>
    /// <param name="ct">Lösen verlässt das Warten auf die Verbindung und den Aufruf.</param>
    /// <returns>Ergebnis des Aufrufs.</returns>
    public async Task<T> MitVerbindungAsync<T>(
        string kennung, Func<Serververbindung, CancellationToken, ValueTask<T>> aufruf, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(aufruf);
        // await using releases the semaphore when the call returns, throws or is cancelled.
        await using var sperre = await SperreAsync(kennung, ct).ConfigureAwait(false);
        return await aufruf(sperre.Verbindung, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Legt die geöffnete Verbindung der Kennung vorübergehend für eigene Aufrufe frei und liefert sie in einer Sperre, die der Aufrufer mit <see langword="await using"/> wieder freigibt.
    /// </summary>
    /// <param name="kennung">Kennung der geöffneten Verbindung.</param>
    /// <param name="ct">Lösen verlässt das Warten auf die Verbindung; eine schon gelieferte Sperre lässt sich nicht nachträglich loslösen.</param>
    public async ValueTask<Verbindungssperre> SperreAsync(string kennung, CancellationToken ct)
    {
        if (!_verbindungen.TryGetValue(kennung, out var eintrag))
            throw new Verbindungsfehler("Die Verbindung „" + Kuerze(kennung) + "“ ist nicht offen.");
        try
        {
            // Cancellation here throws before the semaphore is taken, so nothing has to be
            // released.
            await eintrag.Sperre.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            // Das Trennen hat die Sperre schon abgeräumt.
            throw new Verbindungsfehler("Die Verbindung „" + Kuerze(kennung) + "“ wurde getrennt.");
        }
        if (!_verbindungen.ContainsKey(kennung))
        {
            // Das Trennen hat die Sperre weitergereicht; sie geht an den nächsten Wartenden weiter.
            eintrag.Sperre.Release();
            throw new Verbindungsfehler("Die Verbindung „" + Kuerze(kennung) + "“ wurde getrennt.");
        }
        // From here the caller owns the release, through disposing the returned lock.
        return new Verbindungssperre(eintrag.Offen.Verbindung, eintrag.Sperre);
    }

    /// <summary>
    /// Schließt die Verbindung und tilgt sie aus der Verwaltung; eine unbekannte Kennung gilt als getrennt.
    /// </summary>
    public async Task<bool> TrenneAsync(string kennung)
    {
        // TryRemove hands the entry to only one caller, so concurrent disconnects of the same ID
        // close it once and the others return false. From here on, SperreAsync no longer finds the
        // ID.
        if (!_verbindungen.TryRemove(kennung, out var eintrag)) return false;
        // Ein paralleler Aufruf wartet noch, er merkt das Schließen nach der Freigabe an der fehlenden Kennung.
        var frei = await eintrag.Sperre.WaitAsync(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
        // The wait above lasts at most 30 seconds. After that, teardown continues without holding
        // the semaphore, and frei stays false.
        try
        {
            // The handler is read once, so the null check and the call use the same delegate even
            // if the property is set concurrently.
            var vorher = VorDemTrennen;
            if (vorher is not null) await vorher(kennung).ConfigureAwait(false);
            // The hook runs before disposal, while the connection is still open.
            await eintrag.Offen.Verbindung.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            // Die erlangte Sperre wird freigegeben, damit Wartende das Trennen merken; ohne sie gibt der hängende Aufruf sie frei.
            if (frei) eintrag.Sperre.Release();
        }
        return true;
    }

    /// <summary>
    /// Keeps messages short, e.g. a 100-character ID becomes its first 64 characters plus "…".
    /// </summary>
    private static string Kuerze(string text) =>
        text.Length <= 64 ? text : text[..64] + "…";

    /// <summary>
    /// Schließt alle geöffneten Verbindungen.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Only the first call tears down; later calls return at once. The flag is set before the
        // loop, so VerbindeAsync refuses new connections from now on, both at its start and after
        // inserting.
        if (Interlocked.Exchange(ref _verworfen, 1) != 0) return;
        // Iterates a fixed copy of the IDs while TrenneAsync removes entries.
        foreach (var kennung in _verbindungen.Keys.ToArray())
            await TrenneAsync(kennung).ConfigureAwait(false);
    }

    private sealed record Eintrag(OffeneVerbindung Offen, SemaphoreSlim Sperre);
}

/// <summary>
/// Hält eine geöffnete Serververbindung für eigene Aufrufe; die Verwaltung gibt sie für die Zeit der Sperre keinem anderen Aufruf.
/// </summary>
public sealed class Verbindungssperre : IAsyncDisposable
{
    private readonly SemaphoreSlim _sperre;
    private int _frei;

    internal Verbindungssperre(Serververbindung verbindung, SemaphoreSlim sperre)
    {
        Verbindung = verbindung;
        _sperre = sperre;
    }

    /// <summary>
    /// Geöffnete Verbindung der Sperre; sie bleibt für die Zeit der Sperre frei für eigene Aufrufe.
    /// </summary>
    public Serververbindung Verbindung { get; }

    /// <summary>
    /// Gibt die Verbindung frei.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        // Exchange makes repeated disposal release only once; a second Release on a semaphore with
        // maximum 1 would throw SemaphoreFullException.
        if (Interlocked.Exchange(ref _frei, 1) == 0)
        {
            try
            {
                _sperre.Release();
            }
            catch (ObjectDisposedException)
            {
                // Die Verwaltung hat die Verbindung schon beim Abreißen entzogen, die Sperre hält dann nicht mehr.
            }
        }
        return ValueTask.CompletedTask;
    }
}
