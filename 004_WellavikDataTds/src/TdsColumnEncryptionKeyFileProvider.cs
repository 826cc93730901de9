using System.Security.Cryptography;

namespace Wellavik.Data.Tds;

/// <summary>
/// Der Spaltenhauptschlüssel-Speicher für Schlüsseldateien im PEM-Format, ADO.NET-Name
/// <c>WELLAVIK_SCHLUESSELDATEI</c>. Der Schlüsselpfad-String nennt die Datei mit dem privaten
/// RSA-Schlüssel.
/// </summary>
/// <remarks>
/// <para>
/// Relative Pfade werden am Verzeichnis aus dem Konstruktor aufgelöst, fehlt es, an dem der
/// <c>KSQL_SCHLUESSEL_PFAD</c>-Umgebungsvariable wo gesetzt, sonst wird mit dem relativen Pfad gegen
/// das Arbeitsverzeichnis gearbeitet.
/// </para>
/// <para>
/// Die Dateigrösse wird vor dem Lesen geprüft und gedeckelt.
/// </para>
/// </remarks>
public sealed class TdsColumnEncryptionKeyFileProvider : TdsColumnEncryptionKeyStoreProvider
{
    /// <summary>Der ADO-.NET-Name des Anbieters, zu nehmen bei Pfaden, die in Dateien zeigen.</summary>
    public const string ProviderName = "WELLAVIK_SCHLUESSELDATEI";

    /// <summary>Die grösste Schlüsseldatei: ein RSA-Schlüssel in PEM ist mit ein paar Kilobyte da.</summary>
    private const int Dateideckel = 64 * 1024;

    /// <summary>
    /// Null means the environment variable is consulted instead, on every load.
    /// </summary>
    private readonly string? _directory;

    /// <summary>Der Speicher mit <paramref name="directory"/> als Wurzel der Schlüsselpfade.</summary>
    public TdsColumnEncryptionKeyFileProvider(string? directory = null)
    {
        _directory = directory;
    }

    /// <inheritdoc />
    public override byte[] DecryptColumnEncryptionKey(string masterKeyPath, string encryptionAlgorithm, byte[] encryptedColumnEncryptionKey)
    {
        using RSA privat = Lade(masterKeyPath);
        return TdsRsaCek.Entschluessele(privat, masterKeyPath, encryptionAlgorithm, encryptedColumnEncryptionKey);
    }

    /// <inheritdoc />
    public override byte[] EncryptColumnEncryptionKey(string masterKeyPath, string encryptionAlgorithm, byte[] columnEncryptionKey)
    {
        using RSA privat = Lade(masterKeyPath);
        return TdsRsaCek.Verschluessele(privat, masterKeyPath, encryptionAlgorithm, columnEncryptionKey);
    }

    private RSA Lade(string? pfad)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pfad);
        // The variable is read on each call, so a change applies without a new provider. An empty
        // value counts as unset.
        string? wurzel = _directory ?? Environment.GetEnvironmentVariable("KSQL_SCHLUESSEL_PFAD");
        // A rooted path is used unchanged. Otherwise root "keys" and path "a.pem" give
        // "keys/a.pem".
        string aufgeloest = Path.IsPathRooted(pfad) || string.IsNullOrEmpty(wurzel) ? pfad : Path.Combine(wurzel, pfad);
        var datei = new FileInfo(aufgeloest);
        if (!datei.Exists)
            throw new ArgumentException($"Die Schlüsseldatei „{pfad}“ des Spaltenhauptschlüssels gibt es nicht.", nameof(pfad));
        // The size is checked before anything is read, so a file over 65536 bytes is never loaded.
        if (datei.Length > Dateideckel)
            throw new ArgumentException($"Die Schlüsseldatei „{pfad}“ ist grösser als {Dateideckel} Byte.", nameof(pfad));
        // If the import fails, the RSA object is disposed before the exception is rethrown. On
        // success the caller owns it.
        var rsa = RSA.Create();
        try
        {
            rsa.ImportFromPem(File.ReadAllText(datei.FullName).AsSpan());
            return rsa;
        }
        catch
        {
            rsa.Dispose();
            throw;
        }
    }
}
