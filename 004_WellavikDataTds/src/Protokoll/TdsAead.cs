/*
 * Encrypts and decrypts single cell values under SQL Server column encryption. The constructor
 * derives three keys from a 32-byte column key by HMAC-SHA256 over UTF-16 label texts.
 * Verschluessele builds a cell from a version byte, a 32-byte MAC, a 16-byte IV and AES-CBC
 * ciphertext. Entschluessele checks the format and the MAC before it decrypts. Both directions use
 * Marke, so the MAC input layout must stay the same in each.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Wellavik.Data.Tds.Protokoll {
    /// <summary>
    /// Der Spaltenverschlüsselungsalgorithmus des SQL-Servers mit den Schlüsseln, die sich
    /// aus dem Spaltenschlüssel errechnen. Das Verfahren ist nach AEAD_AES_256_CBC_HMAC_SHA256
    /// festgeschrieben, Kennung 2 in ALGORITHMNAME und ENCRYPTION_ALGORITHM; es arbeitet
    /// mit genau 32 Byte Schlüssellänge.
    /// </summary>
    internal sealed class TdsAead {
        public const byte Kennung = 2;
        private const String Name = "AEAD_AES_256_CBC_HMAC_SHA256";
        /// <summary>
        /// The header is version byte, MAC and IV, so the ciphertext starts at offset 49.
        /// </summary>
        private const Int32 Kopf = 1 + 32 + 16;

        private readonly Byte[] _verschluesselung, _mac, _iv;

        public TdsAead(Byte[] cek) {
            if (cek.Length != 32)
                throw new TdsException($"Ein Spaltenschlüssel für {Name} hat 32 Byte, nicht {cek.Length}.");
            _verschluesselung = Ableite(cek, "encryption");
            _mac = Ableite(cek, "MAC");
            _iv = Ableite(cek, "IV");
        }

        private static Byte[] Ableite(Byte[] cek, String zweck)
            => HMACSHA256.HashData(cek, Encoding.Unicode.GetBytes($"Microsoft SQL Server cell {zweck} key with encryption algorithm:{Name} and key length:256"));

        /// <summary>Die Zellenlänge zu einer Klartextlänge.</summary>
        public static Int32 Laenge(Int32 n) => Kopf + ((n / 16) + 1) * 16;

        public Byte[] Verschluessele(ReadOnlySpan<Byte> klartext, Boolean deterministisch) {
            // PKCS7 always adds padding. A 20-byte plaintext gives 32 bytes of ciphertext and an
            // 81-byte cell. A 16-byte plaintext also gets a full extra block and an 81-byte cell.
            var zelle = new Byte[Laenge(klartext.Length)];
            var iv = zelle.AsSpan(33, 16);
            if (deterministisch) {
                Span<Byte> marke = stackalloc Byte[32];
                // The IV comes from an HMAC of the plaintext under the IV key, so equal plaintexts
                // give equal cells.
                HMACSHA256.HashData(_iv, klartext, marke);
                marke[..16].CopyTo(iv);
            } else {
                RandomNumberGenerator.Fill(iv);
            }
            using (var aes = Aes.Create()) {
                aes.Key = _verschluesselung;
                aes.EncryptCbc(klartext, iv, zelle.AsSpan(Kopf), PaddingMode.PKCS7);
            }
            zelle[0] = 1;
            // The MAC covers the IV and ciphertext from offset 33 and is written into bytes 1 to
            // 32.
            Marke(zelle.AsSpan(33), zelle.AsSpan(1, 32));
            return zelle;
        }

        public Byte[] Entschluessele(ReadOnlySpan<Byte> zelle) {
            // Rejects cells shorter than the header plus one block, cells with a version byte
            // other than 1, and ciphertext that is not a multiple of 16.
            if (zelle.Length < Kopf + 16 || zelle[0] != 1 || (zelle.Length - Kopf) % 16 != 0)
                throw new TdsException($"Der verschlüsselte Wert hat nicht das Format von {Name}.");
            Span<Byte> marke = stackalloc Byte[32];
            Marke(zelle[33..], marke);
            // The comparison takes the same time wherever the bytes differ, and decryption runs
            // only after it passes.
            if (!CryptographicOperations.FixedTimeEquals(marke, zelle.Slice(1, 32)))
                throw new TdsException("Der MAC des verschlüsselten Werts stimmt nicht (falscher Spaltenschlüssel oder verfälschter Wert).");
            using (var aes = Aes.Create()) {
                aes.Key = _verschluesselung;
                return aes.DecryptCbc(zelle[Kopf..], zelle.Slice(33, 16), PaddingMode.PKCS7);
            }
        }

        private void Marke(ReadOnlySpan<Byte> ivUndChiffrat, Span<Byte> ziel) {
            using var prüfung = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, _mac);
            // A byte 1 goes before and after the IV and ciphertext.
            prüfung.AppendData(stackalloc Byte[] { 1 });
            prüfung.AppendData(ivUndChiffrat);
            prüfung.AppendData(stackalloc Byte[] { 1 });
            prüfung.GetHashAndReset(ziel);
        }
    }
}
