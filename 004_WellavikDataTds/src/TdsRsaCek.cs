using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Wellavik.Data.Tds;

/// <summary>
/// Die Verpackung des symmetrischen Spaltenschlüssels bei Spaltenhauptschlüssel-Speichern, deren
/// zuständiges Stück der private RSA-Schlüssel in einem X.509-Zertifikat oder einer Schlüsseldatei ist.
/// </summary>
/// <remarks>
/// Das Format ist, in Bytes:
/// <list type="bullet">
/// <item>Byte 0: die Version, <c>0x01</c>;</item>
/// <item>Bytes 1 und 2: die Länge des Schlüsselpfads (Little Endian); der Schlüsselpfad wird in
///   Kleinbuchstaben (<see cref="string.ToLowerInvariant()"/>) mit <see cref="Encoding.Unicode"/>
///   in Bytes umgesetzt;</item>
/// <item>Bytes 3 und 4: die Länge des mit OAEP und SHA-1 verschlüsselten Spaltenschlüssels
///   (Little Endian);</item>
/// <item>ab Byte 5: der Schlüsselpfad, danach der mit OAEP und SHA-1 verschlüsselte Spaltenschlüssel;</item>
/// <item>zuletzt: die Signatur – PKCS#1 v1.5 mit SHA-256 – über alle Bytes davor.</item>
/// </list>
/// </remarks>
internal static class TdsRsaCek
{
    /// <summary>Der Name des Chiffrieralgorithmus, den die Verpackung kennt.</summary>
    public const string Algorithmus = "RSA_OAEP";

    /// <summary>Packt den verschlüsselten Spaltenschlüssel <paramref name="ek"/> aus und bestätigt und löst seinen Schlüssel mit <paramref name="rsa"/> auf.</summary>
    public static byte[] Entschluessele(RSA rsa, string pfad, string algorithmus, byte[] ek)
    {
        PruefeAlgorithmus(algorithmus);
        ArgumentNullException.ThrowIfNull(ek);
        int schluessellaenge = rsa.KeySize / 8;
        // Fewer than 5 bytes cannot hold the version and both length fields.
        if (ek.Length < 5 || ek[0] != 0x01)
            throw new ArgumentException("Der verschlüsselte Spaltenschlüssel hat nicht das Format 0x01.", nameof(ek));
        int schlossPfadLaenge = BinaryPrimitives.ReadUInt16LittleEndian(ek.AsSpan(1));
        int schlossLaenge = BinaryPrimitives.ReadUInt16LittleEndian(ek.AsSpan(3));
        int signiert = 5 + schlossPfadLaenge + schlossLaenge;
        // Both the wrapped key and the trailing signature are exactly the key size in bytes. With
        // a 2048-bit key and a 20-character path: 5 + 40 + 256 = 301 signed bytes, plus a 256-byte
        // signature gives 557.
        if (schlossLaenge != schluessellaenge || ek.Length != signiert + schluessellaenge)
            throw new ArgumentException($"Der verschlüsselte Spaltenschlüssel passt nicht zur Länge des Spaltenhauptschlüssels „{pfad}“.", nameof(ek));
        // The signature is checked before decrypting, so an altered envelope is rejected without
        // touching the wrapped key.
        if (!rsa.VerifyData(ek.AsSpan(0, signiert), ek.AsSpan(signiert), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new CryptographicException($"Die Signatur des verschlüsselten Spaltenschlüssels stimmt nicht (Spaltenhauptschlüssel „{pfad}“).");
        return rsa.Decrypt(ek.AsSpan(5 + schlossPfadLaenge, schlossLaenge), RSAEncryptionPadding.OaepSHA1);
    }

    /// <summary>Packt den symmetrischen Spaltenschlüssel <paramref name="cek"/> ein und unterzeichnet die Verpackung mit <paramref name="rsa"/>.</summary>
    public static byte[] Verschluessele(RSA rsa, string pfad, string algorithmus, byte[] cek)
    {
        PruefeAlgorithmus(algorithmus);
        ArgumentNullException.ThrowIfNull(cek);
        // The path is lower-cased and written as UTF-16, 2 bytes per character, so the signed
        // bytes do not depend on its casing.
        byte[] pfadBytes = Encoding.Unicode.GetBytes(pfad.ToLowerInvariant());
        byte[] verschluesselt = rsa.Encrypt(cek, RSAEncryptionPadding.OaepSHA1);
        var signiert = new byte[5 + pfadBytes.Length + verschluesselt.Length];
        signiert[0] = 0x01;
        // The two-byte fields hold at most 65535; a 2048-bit key puts 256 here.
        BinaryPrimitives.WriteUInt16LittleEndian(signiert.AsSpan(1), (ushort)pfadBytes.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(signiert.AsSpan(3), (ushort)verschluesselt.Length);
        pfadBytes.CopyTo(signiert, 5);
        verschluesselt.CopyTo(signiert, 5 + pfadBytes.Length);
        // The signature covers header, path and wrapped key, and is key-size long, which
        // Entschluessele relies on to find it.
        byte[] signatur = rsa.SignData(signiert, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var erg = new byte[signiert.Length + signatur.Length];
        signiert.CopyTo(erg, 0);
        signatur.CopyTo(erg, signiert.Length);
        return erg;
    }

    private static void PruefeAlgorithmus(string algorithmus)
    {
        // The comparison ignores case, so "rsa_oaep" passes. A null name fails the comparison and
        // throws.
        if (!Algorithmus.Equals(algorithmus, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"Der Spaltenschlüssel ist mit „{algorithmus}“ verschlüsselt; der Schlüsselspeicher kennt nur {Algorithmus}.", nameof(algorithmus));
    }
}
