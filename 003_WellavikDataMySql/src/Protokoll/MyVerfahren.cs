/*
 * Builds the authentication response bytes for several password plugins from the password and the
 * server's scramble. The native and caching_sha2 methods XOR a hash of the password with a hash
 * that mixes in the salt. Klartext yields null-terminated UTF-8, which Rsa then XORs with the salt
 * and encrypts with the server's public key. Salz requires at least 20 scramble bytes and uses
 * only the first 20. Password bytes are zeroed after use.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Wellavik.Data.MySql;

namespace Wellavik.Data.MySql.Protokoll;

/// <summary>
/// Die Uebermittlungsverfahren zum Kennwort beim Anmelden.
/// </summary>
internal static class MyVerfahren
{
    /// <summary>
    /// Die Zahl der Salzbytes, die die Verfahren nutzen.
    /// </summary>
    public const int Salzlaenge = 20;

    /// <summary>AuthMoreData von caching_sha2_password: der Schnellweg gelang.</summary>
    public const byte SchnellwegEin = 3;

    /// <summary>AuthMoreData von caching_sha2_password: das ganze Kennwort wird gebraucht.</summary>
    public const byte VollwegFolgt = 4;

    /// <summary>
    /// Verknuepft das Kennwort nach mysql_native_password.
    /// </summary>
    public static byte[] Nativ(string kennwort, ReadOnlySpan<byte> scramble)
    {
        // An empty password returns an empty response before Salz runs, so a short scramble does
        // not throw in this case.
        if (kennwort.Length == 0)
        {
            return Array.Empty<byte>();
        }

        ReadOnlySpan<byte> salz = Salz(scramble);
        byte[] kennwortBytes = Encoding.UTF8.GetBytes(kennwort);
        byte[] stufe1 = SHA1Hash(kennwortBytes);
        // The first stage is SHA-1 of the password, and the second is SHA-1 of that hash.
        byte[] stufe2 = SHA1Hash(stufe1);

        byte[] antwort;
        using (var kette = IncrementalHash.CreateHash(HashAlgorithmName.SHA1))
        {
            // Salt goes first, then the second stage. CachingSha2 uses the reverse order.
            kette.AppendData(salz);
            kette.AppendData(stufe2);
            antwort = kette.GetHashAndReset();
        }

        // Both hashes are 20 bytes, so the loop XORs the whole first stage in place, and that
        // buffer becomes the response.
        for (int i = 0; i < stufe1.Length; i++)
        {
            stufe1[i] ^= antwort[i];
        }

        CryptographicOperations.ZeroMemory(kennwortBytes);
        // The first stage is not cleared here because it is the returned response.
        CryptographicOperations.ZeroMemory(stufe2);
        return stufe1;
    }

    /// <summary>
    /// Verknuepft das Kennwort nach caching_sha2_password.
    /// </summary>
    public static byte[] CachingSha2(string kennwort, ReadOnlySpan<byte> scramble)
    {
        if (kennwort.Length == 0)
        {
            return Array.Empty<byte>();
        }

        ReadOnlySpan<byte> salz = Salz(scramble);
        byte[] kennwortBytes = Encoding.UTF8.GetBytes(kennwort);
        byte[] stufe1 = SHA256.HashData(kennwortBytes);
        byte[] stufe2 = SHA256.HashData(stufe1);

        byte[] antwort;
        using (var kette = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            // The second stage goes first, then the salt.
            kette.AppendData(stufe2);
            kette.AppendData(salz);
            antwort = kette.GetHashAndReset();
        }

        // Both SHA-256 results are 32 bytes, so the response is 32 bytes long.
        for (int i = 0; i < stufe1.Length; i++)
        {
            stufe1[i] ^= antwort[i];
        }

        CryptographicOperations.ZeroMemory(kennwortBytes);
        CryptographicOperations.ZeroMemory(stufe2);
        return stufe1;
    }

    /// <summary>
    /// Gibt das Kennwort im Klartext mit Nullendung zurueck.
    /// </summary>
    public static byte[] Klartext(string kennwort)
    {
        // A null character would end the password early on the server side, so it is rejected here
        // instead of being sent cut short.
        if (kennwort.Contains('\0'))
        {
            throw new MySqlException(
                "Das Kennwort enthält ein Nullzeichen; der Server läse es nur bis dorthin.");
        }
        // The extra byte stays 0 from array creation and serves as the terminator. For example,
        // "abc" gives 4 bytes.
        var daten = new byte[Encoding.UTF8.GetByteCount(kennwort) + 1];
        Encoding.UTF8.GetBytes(kennwort.AsSpan(), daten);
        return daten;
    }

    /// <summary>
    /// Verpackt das Kennwort mit dem oeffentlichen Schluessel des Servers nach OAEP.
    /// </summary>
    public static byte[] Rsa(string kennwort, ReadOnlySpan<byte> scramble, string pem,
        string herkunft)
    {
        ReadOnlySpan<byte> salz = Salz(scramble);
        byte[] daten = Klartext(kennwort);
        try
        {
            // The salt repeats every 20 bytes, and the terminator is included. For a 5-character
            // ASCII password, the terminator at index 5 is XORed with salt[5].
            for (int i = 0; i < daten.Length; i++)
            {
                daten[i] ^= salz[i % salz.Length];
            }
            using RSA schluessel = RSA.Create();
            try
            {
                schluessel.ImportFromPem(pem.AsSpan());
                // Failures from a malformed PEM or from encryption itself are rewrapped with the
                // key's origin.
                return schluessel.Encrypt(daten, RSAEncryptionPadding.OaepSHA1);
            }
            catch (Exception ausnahme) when (ausnahme is ArgumentException
                                                or CryptographicException)
            {
                throw new MySqlException(
                    $"Der öffentliche RSA-Schlüssel des Servers ({herkunft}) ist unbrauchbar: " +
                    ausnahme.Message,
                    ausnahme);
            }
        }
        finally
        {
            // The XORed buffer is cleared whether encryption succeeded or threw.
            CryptographicOperations.ZeroMemory(daten);
        }
    }

    /// <summary>
    /// Signiert das Salz fuer die MariaDB-Erweiterung <c>ed25519</c>.
    /// </summary>
    public static byte[] Ed25519MariaDb(string kennwort, ReadOnlySpan<byte> scramble)
    {
        byte[] kennwortBytes = Encoding.UTF8.GetBytes(kennwort);
        try
        {
            return Protokoll.Ed25519.SigniereMariaDb(kennwortBytes, scramble);
        }
        finally
        {
            // The password bytes are zeroed even if signing throws.
            CryptographicOperations.ZeroMemory(kennwortBytes);
        }
    }

    /// <summary>
    /// Nimmt die ersten zwanzig Byte des Salzes.
    /// </summary>
    private static ReadOnlySpan<byte> Salz(ReadOnlySpan<byte> scramble)
    {
        // A shorter scramble throws. A longer one is cut to its first 20 bytes.
        if (scramble.Length < Salzlaenge)
        {
            throw MyFehler.Unlesbar($"das Salz hat nur {scramble.Length} Byte, nötig sind {Salzlaenge}");
        }
        return scramble[..Salzlaenge];
    }

    /// <summary>
    /// Hasht die Daten mit SHA-1.
    /// </summary>
    private static byte[] SHA1Hash(byte[] daten) => SHA1.HashData(daten);
}
