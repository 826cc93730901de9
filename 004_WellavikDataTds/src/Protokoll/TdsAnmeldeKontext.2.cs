using System.Runtime.CompilerServices;
using Wellavik.Data.Tds;

namespace Wellavik.Data.Tds.Protokoll;

// Was über die Verbindungseinstellungen hinaus zur Anmeldung gehört: fester Zugangstoken oder Token-Rückruf,
// Rückruf für den Gerätecode, SSPI-Fabrik, FQDN-Auflöser für den SPN, Entra-Angaben, ein Haken um den
// ausgehandelten Strom und die Zeitquelle.
internal sealed class TdsAnmeldeKontext
{
    public static readonly TdsAnmeldeKontext Standard = new();

    // Stabile Kennungen je Rückruf-Ziel, solange das Ziel lebt.
    private static readonly ConditionalWeakTable<object, string> Kennungen = new();
    private static long _naechsteKennung;

    public string? AccessToken { get; init; }
    public Func<TdsAuthenticationParameters, CancellationToken, Task<TdsAuthenticationToken>>? AccessTokenCallback { get; init; }
    public Func<TdsDeviceCodeInfo, CancellationToken, Task>? DeviceCodeCallback { get; init; }
    public Func<string, ITdsSspi>? SspiFabrik { get; init; }
    public Func<string, CancellationToken, Task<string>>? FqdnAufloeser { get; init; }
    public TdsEntra? Entra { get; init; }
    public Func<Stream, Stream>? SmpStromHaken { get; init; }

    public TimeProvider? Zeit { get; init; }

    /// <summary>
    /// True for either a fixed token or a token callback.
    /// </summary>
    public bool MitToken => AccessToken is not null || AccessTokenCallback is not null;

    // Zusatz zum Pool-Schlüssel: der feste Token oder die Kennung von Ziel und Methode des Rückrufs;
    // `null` ohne Token.
    public string? PoolZusatz => AccessToken is { } token ? $"T:{token}"
        : AccessTokenCallback is { } ziel ? $"C:{ZielKennung(ziel.Target)}:{ziel.Method.MethodHandle.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}"
        : null;

    /// <summary>
    /// A static callback has no target and always gets "0"; otherwise each live target gets a
    /// number once, and a collected target's entry disappears with it.
    /// </summary>
    private static string ZielKennung(object? ziel) => ziel is null ? "0"
        : Kennungen.GetValue(ziel, _ => Interlocked.Increment(ref _naechsteKennung).ToString(System.Globalization.CultureInfo.InvariantCulture));
}
