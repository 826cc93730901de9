using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;

namespace Wellavik.Data.MySql.Protokoll;

/// <summary>
/// Die Ed25519-Unterschrift (RFC 8032) für die Anmeldung, die die .NET-Laufzeit nicht selbst anbietet.
/// Feldarithmetik modulo 2^255 − 19 in fünf 51-Bit-Gliedern, Skalararithmetik in <see cref="BigInteger"/>.
/// </summary>
internal static partial class Ed25519
{
    /// <summary>Die Ordnung der vom Basispunkt erzeugten Untergruppe.</summary>
    private static readonly BigInteger L =
        BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493",
            CultureInfo.InvariantCulture);

    private static readonly Fe ZweiD = BildeZweiD();
    private static readonly Punkt Basis = BildeBasis();
    private static readonly Punkt Neutral = new(Fe.Null, Fe.Eins, Fe.Eins, Fe.Null);

    /// <summary>Der öffentliche Schlüssel zum Samen.</summary>
    public static byte[] OeffentlicherSchluessel(ReadOnlySpan<byte> samen)
    {
        // The first 32 bytes of SHA-512 of the seed, once clamped, are the secret scalar. The hash
        // and the scalar are zeroed after use.
        var h = SHA512.HashData(samen);
        try
        {
            Span<byte> s = stackalloc byte[32];
            Klemme(h, s);
            var A = Mal(Basis, s);
            var pub = Kodiere(A);
            CryptographicOperations.ZeroMemory(s);
            return pub;
        }
        finally { CryptographicOperations.ZeroMemory(h); }
    }

    /// <summary>Die Signatur der Nachricht mit dem Schlüssel zum Samen.</summary>
    public static byte[] Signiere(ReadOnlySpan<byte> samen, ReadOnlySpan<byte> nachricht)
    {
        var h = SHA512.HashData(samen);
        try { return SigniereMitHash(h, nachricht); }
        finally { CryptographicOperations.ZeroMemory(h); }
    }

    /// <summary>
    /// Der öffentliche Schlüssel, den MariaDBs ed25519-Anmeldung aus dem Kennwort bildet.
    /// </summary>
    public static byte[] OeffentlicherSchluesselMariaDb(ReadOnlySpan<byte> kennwort)
    {
        // MariaDB's login hashes the password, of any length, in place of the 32-byte seed.
        // Everything after that is the same as for OeffentlicherSchluessel.
        var h = SHA512.HashData(kennwort);
        try
        {
            Span<byte> a = stackalloc byte[32];
            Klemme(h, a);
            var pub = Kodiere(Mal(Basis, a));
            CryptographicOperations.ZeroMemory(a);
            return pub;
        }
        finally { CryptographicOperations.ZeroMemory(h); }
    }

    /// <summary>
    /// Die Signatur des Zufalls vom Server mit dem Schlüssel, den MariaDBs ed25519-Anmeldung aus dem Kennwort bildet.
    /// </summary>
    public static byte[] SigniereMariaDb(ReadOnlySpan<byte> kennwort, ReadOnlySpan<byte> scramble)
    {
        var h = SHA512.HashData(kennwort);
        try { return SigniereMitHash(h, scramble); }
        finally { CryptographicOperations.ZeroMemory(h); }
    }

    private static void Klemme(ReadOnlySpan<byte> h, Span<byte> s)
    {
        h[..32].CopyTo(s);
        // Clears the low 3 bits so the scalar is a multiple of 8. s[31] &= 127 clears bit 255 and
        // s[31] |= 64 sets bit 254, which gives every scalar the same highest bit.
        s[0] &= 248;
        s[31] &= 127;
        s[31] |= 64;
    }

    /// <summary>
    /// The three parts are hashed in order, as if joined into one byte string.
    /// </summary>
    private static byte[] Hash(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b, ReadOnlySpan<byte> c)
    {
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA512);
        hasher.AppendData(a);
        hasher.AppendData(b);
        hasher.AppendData(c);
        return hasher.GetHashAndReset();
    }

    /// <summary>Ein Skalar mod L, little-endian gelesen.</summary>
    private static BigInteger Skalar(ReadOnlySpan<byte> bytes) => new BigInteger(bytes, isUnsigned: true, isBigEndian: false) % L;

    /// <summary>
    /// Schreibt einen Skalar modulo L little-endian in 32 Byte.
    /// </summary>
    private static void SchreibeSkalar(BigInteger wert, Span<byte> ziel)
    {
        // The span is cleared because TryWriteBytes writes only as many bytes as the value needs.
        // The upper bytes would otherwise keep old contents.
        ziel.Clear();
        if (!wert.TryWriteBytes(ziel, out _, isUnsigned: true, isBigEndian: false))
        {
            throw new InvalidOperationException("Ein Skalar modulo L passt immer in 32 Byte.");
        }
    }

    /// <summary>Die Summe zweier Punkte in erweiterten Koordinaten (RFC 8032 Abschnitt 5.1.4).</summary>
    private static Punkt Addiere(in Punkt p, in Punkt q)
    {
        // These are the extended-coordinate addition formulas with the precomputed 2·d. Doubling
        // also goes through this method (Q + Q).
        var a = Fe.Mal(Fe.Minus(p.Y, p.X), Fe.Minus(q.Y, q.X));
        var b = Fe.Mal(Fe.Plus(p.Y, p.X), Fe.Plus(q.Y, q.X));
        var c = Fe.Mal(Fe.Mal(p.T, ZweiD), q.T);
        var d = Fe.Mal(Fe.Plus(p.Z, p.Z), q.Z);
        var e = Fe.Minus(b, a);
        var f = Fe.Minus(d, c);
        var g = Fe.Plus(d, c);
        var h = Fe.Plus(b, a);
        return new Punkt(Fe.Mal(e, f), Fe.Mal(g, h), Fe.Mal(f, g), Fe.Mal(e, h));
    }

    /// <summary>
    /// Das Vielfache k·p, Bit für Bit vom höchsten her, ohne Verzweigung nach dem Wert des Bits.
    /// <paramref name="k"/> ist eine 256-Bit-Zahl (little-endian).
    /// </summary>
    private static Punkt Mal(in Punkt p, ReadOnlySpan<byte> k)
    {
        // Starts from the neutral point (0, 1, 1, 0).
        var Q = Neutral;
        // All 256 bits of k are processed, including bits above the size of L. Every call
        // therefore runs the same number of steps.
        for (var i = 255; i >= 0; i--)
        {
            Q = Addiere(Q, Q);
            // Q + p is computed for every bit, so the work done does not depend on the value of
            // the bit.
            var mitP = Addiere(Q, p);
            // The mask is 0 − bit: all ones when the bit is 1, zero when it is 0. Waehle uses it
            // to pick without a branch.
            var bit = 0UL - ((ulong)(k[i >> 3] >> (i & 7)) & 1);
            Q = new Punkt(
                Fe.Waehle(bit, mitP.X, Q.X),
                Fe.Waehle(bit, mitP.Y, Q.Y),
                Fe.Waehle(bit, mitP.Z, Q.Z),
                Fe.Waehle(bit, mitP.T, Q.T));
        }
        return Q;
    }

    /// <summary>2·d mit d = −121665/121666, der Kurvenparameter der Punktaddition.</summary>
    private static Fe BildeZweiD()
    {
        // −121665 is formed as 0 − 121665, because field elements hold no sign.
        var negD = Fe.Minus(Fe.Null, Fe.Klein(121665));
        var nennerInvers = Fe.Invers(Fe.Klein(121666));
        var d = Fe.Mal(negD, nennerInvers);
        return Fe.Plus(d, d);
    }

    private static Punkt BildeBasis()
    {
        // Der Basispunkt nach RFC 8032 Abschnitt 5.1: y = 4/5, x fest vorgegeben.
        var vierFuenftel = Fe.Mal(Fe.Klein(4), Fe.Invers(Fe.Klein(5)));
        var x = Fe.Lies(Convert.FromHexString("1AD5258F602D56C9B2A7259560C72C695CDCD6FD31E2A4C0FE536ECDD3366921"));
        return new Punkt(x, vierFuenftel, Fe.Eins, Fe.Mal(x, vierFuenftel));
    }

    /// <summary>Ein Punkt der Kurve in erweiterten Koordinaten.</summary>
    private readonly record struct Punkt(Fe X, Fe Y, Fe Z, Fe T);

    /// <summary>Ein Element modulo 2^255 − 19 in fünf 51-Bit-Gliedern.</summary>
    private readonly struct Fe
    {
        /// <summary>
        /// The mask is 2^51 − 1, the range of one limb.
        /// </summary>
        private const ulong Maske = 0x7FFFFFFFFFFFFUL;

        private readonly ulong _0, _1, _2, _3, _4;

        private Fe(ulong g0, ulong g1, ulong g2, ulong g3, ulong g4)
        {
            _0 = g0; _1 = g1; _2 = g2; _3 = g3; _4 = g4;
        }

        public static Fe Null => default;
        public static Fe Eins => new(1, 0, 0, 0, 0);
        public static Fe Klein(ulong wert) => new(wert, 0, 0, 0, 0);

        public static Fe Plus(in Fe a, in Fe b) => Trage(
            a._0 + b._0, a._1 + b._1, a._2 + b._2, a._3 + b._3, a._4 + b._4);

        /// <summary>Addiert vorher 2·p, damit kein Glied unter null fällt.</summary>
        public static Fe Minus(in Fe a, in Fe b) => Trage(
            a._0 + 0xFFFFFFFFFFFDAUL - b._0,
            a._1 + 0xFFFFFFFFFFFFEUL - b._1,
            a._2 + 0xFFFFFFFFFFFFEUL - b._2,
            a._3 + 0xFFFFFFFFFFFFEUL - b._3,
            a._4 + 0xFFFFFFFFFFFFEUL - b._4);

        /// <summary>Das Produkt mit 128-Bit-Zwischenergebnissen; was über 2^255 hinausgeht, kommt mit dem Faktor 19 zurück.</summary>
        public static Fe Mal(in Fe a, in Fe b)
        {
            // Each limb of b is multiplied by 19 ahead of time, because 2^255 ≡ 19 (mod p).
            // Product terms that reach past limb 4 wrap around with a factor of 19.
            var b1_19 = b._1 * 19;
            var b2_19 = b._2 * 19;
            var b3_19 = b._3 * 19;
            var b4_19 = b._4 * 19;

            var r0 = (System.UInt128)a._0 * b._0
                   + (System.UInt128)a._1 * b4_19
                   + (System.UInt128)a._2 * b3_19
                   + (System.UInt128)a._3 * b2_19
                   + (System.UInt128)a._4 * b1_19;
            var r1 = (System.UInt128)a._0 * b._1
                   + (System.UInt128)a._1 * b._0
                   + (System.UInt128)a._2 * b4_19
                   + (System.UInt128)a._3 * b3_19
                   + (System.UInt128)a._4 * b2_19;
            var r2 = (System.UInt128)a._0 * b._2
                   + (System.UInt128)a._1 * b._1
                   + (System.UInt128)a._2 * b._0
                   + (System.UInt128)a._3 * b4_19
                   + (System.UInt128)a._4 * b3_19;
            var r3 = (System.UInt128)a._0 * b._3
                   + (System.UInt128)a._1 * b._2
                   + (System.UInt128)a._2 * b._1
                   + (System.UInt128)a._3 * b._0
                   + (System.UInt128)a._4 * b4_19;
            var r4 = (System.UInt128)a._0 * b._4
                   + (System.UInt128)a._1 * b._3
                   + (System.UInt128)a._2 * b._2
                   + (System.UInt128)a._3 * b._1
                   + (System.UInt128)a._4 * b._0;

            // The carries run from r0 up to r4. The carry out of r4 (k) comes back into t0
            // multiplied by 19, and one more carry goes into t1.
            r1 += r0 >> 51; var t0 = (ulong)r0 & Maske;
            r2 += r1 >> 51; var t1 = (ulong)r1 & Maske;
            r3 += r2 >> 51; var t2 = (ulong)r2 & Maske;
            r4 += r3 >> 51; var t3 = (ulong)r3 & Maske;
            var k = r4 >> 51; var t4 = (ulong)r4 & Maske;

            t0 += (ulong)k * 19;
            t1 += t0 >> 51;
            t0 &= Maske;

            return new Fe(t0, t1, t2, t3, t4);
        }

        /// <summary>1/a mod p als a^(p − 2).</summary>
        public static Fe Invers(in Fe a)
        {
            // The exponent is p − 2 = 2^255 − 21. Its 255 bits are all ones except bits 2 and 4
            // (21 = 10101 in binary), so those two steps square without multiplying.
            var t = Eins;
            for (var i = 254; i >= 0; i--)
            {
                t = Mal(t, t);
                if (i == 2 || i == 4) { continue; }
                t = Mal(t, a);
            }
            return t;
        }

        /// <summary>Ohne Verzweigung: <paramref name="ja"/>, wenn alle Bits von <paramref name="maske"/> gesetzt sind, sonst <paramref name="nein"/>.</summary>
        public static Fe Waehle(ulong maske, in Fe ja, in Fe nein) => new(
            nein._0 ^ (maske & (ja._0 ^ nein._0)),
            nein._1 ^ (maske & (ja._1 ^ nein._1)),
            nein._2 ^ (maske & (ja._2 ^ nein._2)),
            nein._3 ^ (maske & (ja._3 ^ nein._3)),
            nein._4 ^ (maske & (ja._4 ^ nein._4)));

        /// <summary>Liest 32 Byte little-endian; das oberste Bit wird ausgeblendet.</summary>
        public static Fe Lies(ReadOnlySpan<byte> bytes)
        {
            // Needs at least 32 bytes. Bit 255 is dropped because w3 >> 12 keeps 52 bits and the
            // mask keeps only 51.
            var w0 = BinaryPrimitives.ReadUInt64LittleEndian(bytes);
            var w1 = BinaryPrimitives.ReadUInt64LittleEndian(bytes[8..]);
            var w2 = BinaryPrimitives.ReadUInt64LittleEndian(bytes[16..]);
            var w3 = BinaryPrimitives.ReadUInt64LittleEndian(bytes[24..]);
            return new Fe(
                w0 & Maske,
                ((w0 >> 51) | (w1 << 13)) & Maske,
                ((w1 >> 38) | (w2 << 26)) & Maske,
                ((w2 >> 25) | (w3 << 39)) & Maske,
                (w3 >> 12) & Maske);
        }

        /// <summary>Schreibt das vollständig reduzierte Element als 32 Byte little-endian.</summary>
        public void Schreibe(Span<byte> ziel)
        {
            // Two carry passes bring every limb below 2^51, so the value is below 2^255.
            var t = Trage(_0, _1, _2, _3, _4);
            t = Trage(t._0, t._1, t._2, t._3, t._4);

            // t ist jetzt kleiner als 2^255, aber noch nicht sicher kleiner als p: einmal bedingt um p verringern.
            var q = (t._0 + 19) >> 51;
            q = (t._1 + q) >> 51;
            q = (t._2 + q) >> 51;
            q = (t._3 + q) >> 51;
            q = (t._4 + q) >> 51;

            var u0 = t._0 + 19 * q;
            var u1 = t._1 + (u0 >> 51);
            u0 &= Maske;
            var u2 = t._2 + (u1 >> 51);
            u1 &= Maske;
            var u3 = t._3 + (u2 >> 51);
            u2 &= Maske;
            var u4 = t._4 + (u3 >> 51);
            u3 &= Maske;
            u4 &= Maske;

            // The five 51-bit limbs are packed into four 64-bit words. Example: the second word
            // holds bits 13 to 50 of u1 followed by the low 26 bits of u2.
            BinaryPrimitives.WriteUInt64LittleEndian(ziel, u0 | (u1 << 51));
            BinaryPrimitives.WriteUInt64LittleEndian(ziel[8..], (u1 >> 13) | (u2 << 38));
            BinaryPrimitives.WriteUInt64LittleEndian(ziel[16..], (u2 >> 26) | (u3 << 25));
            BinaryPrimitives.WriteUInt64LittleEndian(ziel[24..], (u3 >> 39) | (u4 << 12));
        }

        /// <summary>
        /// After this carry pass the limbs are below 2^51, except that g1 may keep a small excess
        /// from the final carry out of g0. The carry out of g4 returns into g0 multiplied by 19.
        /// </summary>
        private static Fe Trage(ulong g0, ulong g1, ulong g2, ulong g3, ulong g4)
        {
            g1 += g0 >> 51; g0 &= Maske;
            g2 += g1 >> 51; g1 &= Maske;
            g3 += g2 >> 51; g2 &= Maske;
            g4 += g3 >> 51; g3 &= Maske;
            g0 += (g4 >> 51) * 19; g4 &= Maske;
            g1 += g0 >> 51; g0 &= Maske;
            return new Fe(g0, g1, g2, g3, g4);
        }
    }
}
