namespace Wellavik.Data.Tds;

/// <summary>
/// Ein Speicher von Spaltenhauptschlüsseln (Always Encrypted): öffnet und verschlüsselt die
/// Spaltenschlüssel mit dem Hauptschlüssel, den der Schlüsselpfad nennt.
/// </summary>
public abstract class TdsColumnEncryptionKeyStoreProvider
{
    /// <summary>Entschlüsselt einen Spaltenschlüssel mit dem Hauptschlüssel unter <paramref name="masterKeyPath"/>.</summary>
    public abstract byte[] DecryptColumnEncryptionKey(string masterKeyPath, string encryptionAlgorithm, byte[] encryptedColumnEncryptionKey);

    /// <summary>Verschlüsselt einen Spaltenschlüssel mit dem Hauptschlüssel unter <paramref name="masterKeyPath"/>.</summary>
    public abstract byte[] EncryptColumnEncryptionKey(string masterKeyPath, string encryptionAlgorithm, byte[] columnEncryptionKey);

    /// <summary>Wie lange geöffnete Spaltenschlüssel dieses Speichers gelten; <c>null</c> heißt nicht zwischengespeichert.</summary>
    public virtual TimeSpan? ColumnEncryptionKeyCacheTtl { get; set; }
}
