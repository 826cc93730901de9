/*
 * Resolves a column master key path to a certificate with a private RSA key and hands that key to
 * TdsRsaCek to wrap or unwrap a column encryption key. Both operations parse the path, look up the
 * certificate through the lookup delegate, take its RSA private key and dispose certificate and
 * key when done. The lookup delegate defaults to searching the My store of the named location, and
 * the internal constructor lets another lookup take its place.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Wellavik.Data.Tds;

/// <summary>
/// Der Spaltenhauptschlüssel-Speicher auf Windows, ADO.NET-Name <c>MSSQL_CERTIFICATE_STORE</c>. Der
/// private Schlüssel liegt in einem Zertifikat des Windows-Zertifikatsspeichers; der
/// Schlüsselpfad-String ist
/// <c>CurrentUser|LocalMachine/My/&lt;Fingerabdruck des Zertifikats&gt;</c>.
/// </summary>
/// <remarks>
/// <para>
/// Die Ver- und die Entschlüsselung des Spaltenschlüssels selbst ist die <see cref="TdsRsaCek">gemeinsame
/// RSA-OAEP-Verpackung</see>; hier bleibt nur die Schlüsselbeschaffung. Benutzt wird der
/// RSA-Teil des privaten Schlüssels (<see cref="RSA"/>); ein Zertifikat ohne privaten RSA-Schlüssel
/// besteht die Prüfung nicht.
/// </para>
/// </remarks>
public sealed class TdsColumnEncryptionCertificateStoreProvider : TdsColumnEncryptionKeyStoreProvider
{
    /// <summary>Der ADO.NET-Name des Anbieters.</summary>
    public const string ProviderName = "MSSQL_CERTIFICATE_STORE";

    private readonly Func<StoreLocation, string, X509Certificate2?> _suche;

    /// <summary>Der Speicher mit dem Windows-Zertifikatsspeicher als Quelle.</summary>
    public TdsColumnEncryptionCertificateStoreProvider() : this(Suche) { }

    /// <summary>
    /// Accepts any lookup taking a store location and a thumbprint; a null result from it is
    /// reported as a missing certificate.
    /// </summary>
    internal TdsColumnEncryptionCertificateStoreProvider(Func<StoreLocation, string, X509Certificate2?> suche)
    {
        _suche = suche;
    }

    /// <inheritdoc />
    public override byte[] DecryptColumnEncryptionKey(string masterKeyPath, string encryptionAlgorithm, byte[] encryptedColumnEncryptionKey)
    {
        using X509Certificate2 zertifikat = Zertifikat(masterKeyPath);
        using RSA privat = zertifikat.GetRSAPrivateKey()
            ?? throw new ArgumentException($"Das Zertifikat „{masterKeyPath}“ hat keinen privaten RSA-Schlüssel.", nameof(masterKeyPath));
        return TdsRsaCek.Entschluessele(privat, masterKeyPath, encryptionAlgorithm, encryptedColumnEncryptionKey);
    }

    /// <inheritdoc />
    public override byte[] EncryptColumnEncryptionKey(string masterKeyPath, string encryptionAlgorithm, byte[] columnEncryptionKey)
    {
        using X509Certificate2 zertifikat = Zertifikat(masterKeyPath);
        using RSA privat = zertifikat.GetRSAPrivateKey()
            ?? throw new ArgumentException($"Das Zertifikat „{masterKeyPath}“ hat keinen privaten RSA-Schlüssel.", nameof(masterKeyPath));
        // Encryption also needs the private key, because TdsRsaCek signs the wrapped key with it.
        return TdsRsaCek.Verschluessele(privat, masterKeyPath, encryptionAlgorithm, columnEncryptionKey);
    }

    private X509Certificate2 Zertifikat(string pfad)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pfad);
        string[] teile = pfad.Split('/');
        // The path needs exactly three slash-separated parts, My in the middle matched
        // case-insensitively, and a non-empty thumbprint: "LocalMachine/My/AB12" passes, while
        // "CurrentUser/My/" or a path with a fourth segment throws.
        if (teile.Length != 3 || !teile[1].Equals("My", StringComparison.OrdinalIgnoreCase) || teile[2].Length == 0)
        {
            throw new ArgumentException($"Der Pfad „{pfad}“ des Spaltenhauptschlüssels ist ungültig; erwartet ist CurrentUser/My/<Fingerabdruck> oder LocalMachine/My/<Fingerabdruck>.", nameof(pfad));
        }
        // The location compares without case, so "currentuser" and "CurrentUser" both select
        // StoreLocation.CurrentUser.
        StoreLocation ort = teile[0].ToUpperInvariant() switch
        {
            "CURRENTUSER" => StoreLocation.CurrentUser,
            "LOCALMACHINE" => StoreLocation.LocalMachine,
            _ => throw new ArgumentException($"Der Speicherort „{teile[0]}“ ist ungültig; erlaubt sind CurrentUser und LocalMachine.", nameof(pfad)),
        };
        return _suche(ort, teile[2]) ?? throw new ArgumentException($"Das Zertifikat „{pfad}“ des Spaltenhauptschlüssels gibt es im Zertifikatsspeicher nicht.", nameof(pfad));
    }

    private static X509Certificate2? Suche(StoreLocation ort, string fingerabdruck)
    {
        using var speicher = new X509Store(StoreName.My, ort);
        // The store must already exist and is only read.
        speicher.Open(OpenFlags.OpenExistingOnly | OpenFlags.ReadOnly);
        X509Certificate2Collection alle = speicher.Certificates;
        // validOnly false lets expired or unchained certificates match; when several match, the
        // first is returned.
        X509Certificate2Collection gefunden = alle.Find(X509FindType.FindByThumbprint, fingerabdruck, validOnly: false);
        X509Certificate2? treffer = gefunden.Count > 0 ? gefunden[0] : null;
        // Every enumerated certificate except the returned reference is disposed, leaving the
        // returned one to the caller, which disposes it through its using.
        foreach (X509Certificate2 zertifikat in alle)
        {
            if (!ReferenceEquals(zertifikat, treffer))
                zertifikat.Dispose();
        }
        return treffer;
    }
}
