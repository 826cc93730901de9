using System.Security.Cryptography;

namespace Wellavik.Data.MySql.Protokoll;

/// <summary>
/// Der zweite Teil: die Kodierung eines Punkts und die Signatur aus dem Hash des Schlüssels (RFC 8032 Abschnitt 5.1.6).
/// </summary>
internal static partial class Ed25519
{
    /// <summary>Ein Punkt als 32 Byte: y little-endian, das niedrigste Bit von x in Bit 255.</summary>
    private static byte[] Kodiere(in Punkt p)
    {
        var zi = Fe.Invers(p.Z);
        var x = Fe.Mal(p.X, zi);
        var y = Fe.Mal(p.Y, zi);
        var aus = new byte[32];
        y.Schreibe(aus);
        Span<byte> xb = stackalloc byte[32];
        x.Schreibe(xb);
        aus[31] |= (byte)((xb[0] & 1) << 7);
        return aus;
    }

    /// <summary>
    /// Die Signatur R‖S mit dem 64-Byte-Hash <paramref name="h"/> des Schlüssels: die erste Hälfte ergibt den
    /// geheimen Skalar, die zweite das Präfix der Nonce.
    /// </summary>
    private static byte[] SigniereMitHash(byte[] h, ReadOnlySpan<byte> m)
    {
        Span<byte> s = stackalloc byte[32];
        Span<byte> r = stackalloc byte[32];
        try
        {
            Klemme(h, s);
            var A = Kodiere(Mal(Basis, s));
            var rh = Hash(h.AsSpan(32, 32), m, []);
            var rWert = Skalar(rh);
            CryptographicOperations.ZeroMemory(rh);
            SchreibeSkalar(rWert, r);
            var R = Kodiere(Mal(Basis, r));
            var k = Skalar(Hash(R, A, m));
            var signatur = new byte[64];
            R.CopyTo(signatur, 0);
            SchreibeSkalar((rWert + k * Skalar(s)) % L, signatur.AsSpan(32));
            return signatur;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(s);
            CryptographicOperations.ZeroMemory(r);
        }
    }
}
