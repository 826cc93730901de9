using System.Globalization;
using System.Runtime.CompilerServices;

namespace Wellavik.Data.Tds.Protokoll;

// Was die Anmeldung von außen statt aus der Verbindungszeichenfolge bekommt.
internal sealed class TdsAnmeldeKontext
{
    public static readonly TdsAnmeldeKontext Standard = new();

    // Ein fertiges Zugangstoken für den Login.
    public string? AccessToken { get; init; }

    // Der Rufer, der ein Zugangstoken beschafft.
    public Func<TdsAuthenticationParameters, CancellationToken, Task<TdsAuthenticationToken>>? AccessTokenCallback { get; init; }

    // Meldet Code und Adresse des Geräteablaufs.
    public Func<TdsDeviceCodeInfo, CancellationToken, Task>? DeviceCodeCallback { get; init; }

    // Erzeugt die SSPI-Sitzung für die Windows-Anmeldung.
    public Func<string, ITdsSspi>? SspiFabrik { get; init; }
    public Func<string, CancellationToken, Task<string>>? FqdnAufloeser { get; init; }

    public TdsEntra? Entra { get; init; }

    // Legt einen Strom um den Transportstrom.
    public Func<Stream, Stream>? SmpStromHaken { get; init; }

    // Die Zeitquelle für Uhr und Warten.
    public TimeProvider Zeit { get; init; }

    // Ob ein Zugangstoken vorliegt.
    public bool MitToken => AccessToken is not null || AccessTokenCallback is not null;

    // Der Zusatz zum Pool-Schlüssel: Verbindungen mit verschiedenen Tokens oder Rufern teilen keinen Pool.
    public string? PoolZusatz => AccessToken is not null
        ? "T:" + AccessToken
        : AccessTokenCallback is { } rufer ? "C:" + ZielKennung(rufer.Target) + ":" + rufer.Method.MethodHandle.Value.ToString(CultureInfo.InvariantCulture) : null;

    // Jedes Ziel eines Delegaten bekommt eine fortlaufende Kennung; gleiche Ziele teilen sie.
    private static string ZielKennung(object? ziel)
    {
        // Static methods have no target and all share "0".
        if (ziel is null) return "0";
        // The table matches by reference and does not keep the target alive. Numbering starts at
        // 1, so it never collides with "0".
        return Kennungen.GetValue(ziel, _ => Interlocked.Increment(ref _naechsteKennung).ToString(CultureInfo.InvariantCulture));
    }

    private static readonly ConditionalWeakTable<object, string> Kennungen = new();

    private static long _naechsteKennung;
}
