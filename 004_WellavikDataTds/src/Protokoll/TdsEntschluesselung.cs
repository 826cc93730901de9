namespace Wellavik.Data.Tds.Protokoll;

/// <summary>
/// Der Schlüsselring einer Lesart: die Schlüsselspeicher des Befehls und der Verbindung, mit
/// denen die Spaltenschlüssel geöffnet werden.
/// </summary>
internal sealed class TdsEntschluesselung
{
    private readonly IReadOnlyDictionary<string, TdsColumnEncryptionKeyStoreProvider>? _befehl;
    private readonly IReadOnlyDictionary<string, TdsColumnEncryptionKeyStoreProvider>? _verbindung;

    /// <summary>
    /// The maps are kept as given, not copied. A null or empty map lets TdsSchluesselring.Oeffne
    /// fall through to the next level.
    /// </summary>
    public TdsEntschluesselung(IReadOnlyDictionary<string, TdsColumnEncryptionKeyStoreProvider>? befehl,
        IReadOnlyDictionary<string, TdsColumnEncryptionKeyStoreProvider>? verbindung) =>
        (_befehl, _verbindung) = (befehl, verbindung);

    /// <summary>Öffnet den Spaltenschlüssel mit dem ersten Anbieter, der ihn öffnen kann.</summary>
    public TdsAead Oeffne(TdsCek cek) => TdsSchluesselring.Oeffne(cek, _befehl, _verbindung);
}
