using System.Buffers.Binary;

namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>Der Sitzungszustand, den der Server über ParameterStatus, BackendKeyData und ReadyForQuery meldet.
/// Keine SQL- oder Transaktionssteuerung liegt hier.</summary>
internal sealed class PgSitzung
{
    /// <summary>Die höchste Zahl verschiedener ParameterStatus: unbegrenztes Wachstum unter
    /// fremdem Einfluss wäre Speicherverweigerung von außen.</summary>
    public const int ParameterDeckel = 1000;

    /// <summary>Der Deckel für Name und Wert eines ParameterStatus; Längeres wird als Vorschau gekürzt.</summary>
    public const int ParameterWertDeckel = 64 * 1024;

    private readonly Dictionary<string, string> _parameter = new(StringComparer.Ordinal);

    /// <summary>
    /// The cancel key from BackendKeyData; empty until that message arrives.
    /// </summary>
    public byte[] Geheimnis { get; private set; } = [];

    public IReadOnlyDictionary<string, string> Parameter => _parameter;

    /// <summary>Die Prozess-ID aus BackendKeyData.</summary>
    public int ProzessId { get; private set; }

    /// <summary>
    /// Starts at 'I' (idle) until the first ReadyForQuery.
    /// </summary>
    public char Transaktionszustand { get; private set; } = 'I';

    /// <summary>Die Version des Servers aus dem ParameterStatus server_version. Leer, solange keiner
    /// gemeldet ist.</summary>
    public string ServerVersion => _parameter.TryGetValue("server_version", out var version) ? version : string.Empty;

    public string Anmeldeverfahren { get; set; } = "keine";

    public bool IstWellavikSql { get; set; }

    public void LiesParameter(ReadOnlySpan<byte> inhalt)
    {
        var leser = new PgLeser(inhalt, (byte)'S');
        var name = leser.Text(ParameterWertDeckel);
        var wert = leser.Text(ParameterWertDeckel);
        leser.PruefeEnde();

        // Updating a known name is always allowed; only new names count against the limit.
        if (_parameter.Count >= ParameterDeckel && !_parameter.ContainsKey(name))
        {
            throw PgFehler.Unlesbar($"mehr als {ParameterDeckel} verschiedene ParameterStatus");
        }
        _parameter[name] = wert;
    }

    public void LiesSchluessel(ReadOnlySpan<byte> inhalt)
    {
        var leser = new PgLeser(inhalt, (byte)'K');
        ProzessId = leser.Int32();
        var geheimnis = leser.Rest;
        // Allows 4 to 256 bytes: older protocol versions send 4, and newer ones send longer keys.
        if (geheimnis is < 4 or > 256)
        {
            throw PgFehler.Unlesbar($"BackendKeyData mit einem Schlüssel von {leser.Rest} Byte");
        }
        Geheimnis = leser.RestBytes().ToArray();
    }

    public void LiesBereit(ReadOnlySpan<byte> inhalt)
    {
        var leser = new PgLeser(inhalt, (byte)'Z');
        var zustand = leser.Byte();
        leser.PruefeEnde();
        // Only I, T and E are valid states; anything else means the stream is out of step.
        if (zustand is not ((byte)'I' or (byte)'T' or (byte)'E'))
        {
            throw PgFehler.Unlesbar($"ReadyForQuery mit dem Zustand 0x{zustand:X2}");
        }
        Transaktionszustand = (char)zustand;
    }
}
