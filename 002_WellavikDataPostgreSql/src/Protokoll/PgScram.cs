using System.Security.Cryptography;
using System.Text;
using System.Globalization;

namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>SCRAM-SHA-256, RFC 5802 mit den SHA-256-Abbildungen aus RFC 7677.
/// Reine Kryptologie ohne Gespräch: berechnet die Antworten und prüft, ob der Server das Kennwort kennt.</summary>
internal sealed class PgScram
{
    public const string Verfahren = "SCRAM-SHA-256";
    public const string VerfahrenPlus = "SCRAM-SHA-256-PLUS";

    /// <summary>Die höchste angenommene Zahl der PBKDF2-Durchgänge; höher verweigern.</summary>
    public const int HoechsteDurchgaenge = 1_000_000;

    /// <summary>Takt der Abbruchprüfung in den PBKDF2-Durchgängen; kein beschriebenes Maß.</summary>
    private const int Fristtakt = 4096;

    private readonly string _kennwort;
    private readonly string _name;
    private readonly string _clientNonce;
    private readonly string _gs2Kopf;
    private readonly byte[] _kanaldaten;

    private bool _beantwortet;
    private string _clientErsteOhneKopf = string.Empty;
    private byte[]? _serverSignatur;

    /// <param name="kennwort">Das Kennwort; es wird vor der Schlüsselableitung in Normalform KC gebracht.</param>
    /// <param name="plus">SCRAM-SHA-256-PLUS: Kanalbindung über das Zertifikat des Servers im
    /// TLS-Handschlag (RFC 5802 §6).</param>
    /// <param name="ueberTls">Die Leitung ist TLS-geschützt, ohne dass Kanalbindung genutzt wird.</param>
    /// <param name="zertifikat">Der Inhalt des TLS-Zertifikats; für <paramref name="plus"/> Pflicht.</param>
    /// <param name="nonce">Die Nonce des Clients; ohne Angabe zufällig erzeugt.</param>
    /// <param name="name">Der Benutzername in der ersten Nachricht; vorbelegt mit <c>*</c>.</param>
    public PgScram(string kennwort, bool plus, bool ueberTls, byte[]? zertifikat, string? nonce = null, string name = "*")
    {
        _kennwort = kennwort;
        _name = name;
        // 18 random bytes give a 24-character Base64 nonce with no padding, so it contains no
        // commas.
        _clientNonce = nonce ?? Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));
        if (plus)
        {
            if (zertifikat is null)
            {
                throw new PgException(
                    "SCRAM-SHA-256-PLUS braucht das Zertifikat des Servers, und es fehlt.");
            }
            // The flag p with tls-server-end-point tells the server that channel binding is in
            // use. The bound data is the certificate hash.
            _gs2Kopf = "p=tls-server-end-point,,";
            _kanaldaten = Endpunkthash(zertifikat);
        }
        else
        {
            // y means the client supports binding but thinks the server does not, so a server
            // offering PLUS can spot a downgrade. n means no TLS.
            _gs2Kopf = ueberTls ? "y,," : "n,,";
            _kanaldaten = [];
        }
    }

    public byte[] ErsteNachricht()
    {
        // Kept because the AuthMessage repeats this client-first bare part exactly.
        _clientErsteOhneKopf = $"n={_name},r={_clientNonce}";
        return Encoding.UTF8.GetBytes(_gs2Kopf + _clientErsteOhneKopf);
    }

    /// <summary>Die Antwort des Clients auf die erste Nachricht des Servers. Bricht der <paramref name="abbruch"/>, wirft er
    /// <see cref="OperationCanceledException"/>; die PBKDF2-Arbeit wird im Takt geprüft.</summary>
    public byte[] Antwort(ReadOnlySpan<byte> serverErste, CancellationToken abbruch = default)
    {
        if (_beantwortet || _clientErsteOhneKopf.Length == 0)
        {
            throw Fehler(_beantwortet
                ? "der Server schickt eine zweite erste Nachricht"
                : "die erste Nachricht des Servers kam vor der des Clients");
        }
        // Set before parsing, so even a failed exchange cannot be answered a second time.
        _beantwortet = true;

        string dekodiert;
        try
        {
            // Strict decoder so invalid bytes throw instead of being replaced and then changing
            // the AuthMessage.
            dekodiert = new UTF8Encoding(false, true).GetString(serverErste);
        }
        catch (DecoderFallbackException)
        {
            throw Fehler("die erste Nachricht des Servers ist kein UTF-8");
        }

        string? nonce = null, salzText = null, durchgaengeText = null;
        foreach (var feld in dekodiert.Split(','))
        {
            if (feld.StartsWith("r=", StringComparison.Ordinal))
            {
                nonce = feld[2..];
            }
            else if (feld.StartsWith("s=", StringComparison.Ordinal))
            {
                salzText = feld[2..];
            }
            else if (feld.StartsWith("i=", StringComparison.Ordinal))
            {
                durchgaengeText = feld[2..];
            }
            else if (feld.StartsWith("m=", StringComparison.Ordinal))
            {
                throw Fehler("der Server verlangt eine unbekannte Erweiterung (m=)");
            }
            // Andere Felder werden übergangen.
        }
        if (nonce is null || salzText is null || durchgaengeText is null)
        {
            throw Fehler("der ersten Nachricht des Servers fehlt r, s oder i");
        }
        // The server nonce must extend the client nonce with its own part. An equal nonce would
        // mean the server added nothing.
        if (!nonce.StartsWith(_clientNonce, StringComparison.Ordinal) || nonce.Length == _clientNonce.Length)
        {
            throw Fehler("die Nonce des Servers setzt die des Clients nicht fort");
        }
        // NumberStyles.None rejects signs and whitespace; the upper bound limits how much PBKDF2
        // work a server can demand.
        if (!int.TryParse(durchgaengeText, NumberStyles.None, CultureInfo.InvariantCulture, out var durchgaenge) ||
            durchgaenge is < 1 or > HoechsteDurchgaenge)
        {
            throw Fehler($"die Zahl der Durchgänge \"{Wellavik.Data.Gemeinsam.Deckel.Kurz(durchgaengeText, 20)}\" liegt nicht zwischen 1 und {HoechsteDurchgaenge}");
        }
        byte[] salz;
        try
        {
            salz = Convert.FromBase64String(salzText);
        }
        catch (FormatException)
        {
            throw Fehler("das Salz ist kein Base64");
        }

        var kennwortBytes = Encoding.UTF8.GetBytes(Normalisiere(_kennwort));
        byte[] saltedPassword;
        try
        {
            saltedPassword = Pbkdf2(kennwortBytes, salz, durchgaenge, abbruch);
        }
        finally
        {
            // The password bytes are wiped even when the derivation is cancelled.
            CryptographicOperations.ZeroMemory(kennwortBytes);
        }
        var clientKey = HMACSHA256.HashData(saltedPassword, "Client Key"u8);
        var storedKey = SHA256.HashData(clientKey);
        var serverKey = HMACSHA256.HashData(saltedPassword, "Server Key"u8);
        CryptographicOperations.ZeroMemory(saltedPassword);

        var kanalkopf = Encoding.ASCII.GetBytes(_gs2Kopf);
        // The c= field carries the GS2 header plus the binding data, which is empty without PLUS.
        var kanal = kanalkopf.Concat(_kanaldaten).ToArray();
        var ohneProof = $"c={Convert.ToBase64String(kanal)},r={nonce}";
        // The AuthMessage must use the server message exactly as received, not a re-encoded copy.
        var authMessage = Encoding.UTF8.GetBytes(_clientErsteOhneKopf + "," + dekodiert + "," + ohneProof);

        var proof = HMACSHA256.HashData(storedKey, authMessage);
        for (var i = 0; i < proof.Length; i++)
        {
            // ClientProof = ClientKey XOR HMAC(StoredKey, AuthMessage); the server recovers
            // ClientKey from it and checks it.
            proof[i] ^= clientKey[i];
        }
        _serverSignatur = HMACSHA256.HashData(serverKey, authMessage);
        CryptographicOperations.ZeroMemory(clientKey);
        CryptographicOperations.ZeroMemory(serverKey);

        return Encoding.ASCII.GetBytes(ohneProof + ",p=" + Convert.ToBase64String(proof));
    }

    /// <summary>Prüft die Signatur der Schlussnachricht des Servers. Ohne gültige Signatur wirft sie eine
    /// <see cref="PgException"/>; danach steht fest, der Server kennt das Kennwort.</summary>
    public void PruefeSchluss(ReadOnlySpan<byte> serverSchluss)
    {
        if (_serverSignatur is null)
        {
            throw Fehler("die Schlussnachricht kam vor der ersten Nachricht des Servers");
        }
        // A second final message is rejected even after a successful check.
        if (Bestaetigt)
        {
            throw Fehler("der Server schickt eine zweite Schlussnachricht");
        }
        foreach (var feld in Encoding.UTF8.GetString(serverSchluss).Split(','))
        {
            if (feld.StartsWith("e=", StringComparison.Ordinal))
            {
                throw Fehler($"der Server meldet \"{Wellavik.Data.Gemeinsam.Deckel.Kurz(feld[2..], 200)}\"");
            }
            if (feld.StartsWith("v=", StringComparison.Ordinal))
            {
                byte[] signatur;
                try
                {
                    signatur = Convert.FromBase64String(feld[2..]);
                }
                catch (FormatException)
                {
                    throw Fehler("die Signatur des Servers ist kein Base64");
                }
                // Constant-time comparison, so the timing does not show where the bytes differ.
                if (!CryptographicOperations.FixedTimeEquals(signatur, _serverSignatur))
                {
                    throw Fehler("die Signatur des Servers ist falsch; der Server kennt das Kennwort nicht");
                }
                Bestaetigt = true;
                return;
            }
        }
        throw Fehler("der Schlussnachricht des Servers fehlt die Signatur (v=)");
    }

    public bool Bestaetigt { get; private set; }

    /// <summary>PBKDF2 mit HMAC-SHA-256 (RFC 5802 §2.2), ein Block von 32 Bytes.
    /// Prüft zwischen den Durchgängen auf Abbruch.</summary>
    internal static byte[] Pbkdf2(ReadOnlySpan<byte> kennwort, ReadOnlySpan<byte> salz, int durchgaenge, CancellationToken abbruch)
    {
        abbruch.ThrowIfCancellationRequested();
        using var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, kennwort);
        Span<byte> kette = stackalloc byte[32];
        var summe = new byte[32];
        hmac.AppendData(salz);
        // Block index 1 as a big-endian INT(1). One 32-byte block matches the SHA-256 output
        // length.
        hmac.AppendData([0, 0, 0, 1]);
        hmac.GetHashAndReset(kette);
        kette.CopyTo(summe);
        for (var i = 1; i < durchgaenge; i++)
        {
            // Checks for cancellation every 4096 rounds. Example: 1,000,000 rounds give about 244
            // checks.
            if (i % Fristtakt == 0)
            {
                abbruch.ThrowIfCancellationRequested();
            }
            hmac.AppendData(kette);
            hmac.GetHashAndReset(kette);
            for (var k = 0; k < summe.Length; k++)
            {
                summe[k] ^= kette[k];
            }
        }
        CryptographicOperations.ZeroMemory(kette);
        return summe;
    }

    /// <summary>Der Endpunkt-Hash des Zertifikats für die Kanalbindung (RFC 5929 §4.1):
    /// der Signaturalgorithmus des Zertifikats bestimmt die Prüfsumme; SHA-384 und SHA-512 bleiben,
    /// alles andere ergibt SHA-256.</summary>
    internal static byte[] Endpunkthash(byte[] zertifikat)
    {
        System.Security.Cryptography.X509Certificates.X509Certificate2 x509;
        try
        {
            x509 = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(zertifikat);
        }
        catch (CryptographicException e)
        {
            throw new PgException(
                $"Das Zertifikat des Servers lässt sich für die Kanalbindung nicht lesen ({e.Message}).", e);
        }
        using (x509)
        {
            // RFC 5929: SHA-256 replaces MD5 and SHA-1, and otherwise the certificate's own hash
            // is used.
            return x509.SignatureAlgorithm.Value switch
            {
                "1.2.840.113549.1.1.12" or "1.2.840.10045.4.3.3" => SHA384.HashData(zertifikat),   // sha384
                "1.2.840.113549.1.1.13" or "1.2.840.10045.4.3.4" => SHA512.HashData(zertifikat),   // sha512
                _ => SHA256.HashData(zertifikat),                                                    // sha256 und md5/sha1 nach sha256
            };
        }
    }

    /// <summary>Vereinfachtes SASLprep auf das Kennwort: Normalform KC. Lässt sich der Text nicht
    /// normalisieren, geht er unverändert weiter.</summary>
    private static string Normalisiere(string kennwort)
    {
        try
        {
            return kennwort.Normalize(NormalizationForm.FormKC);
        }
        catch (ArgumentException)
        {
            // If normalization fails, the raw password is used, so both sides must derive it the
            // same way.
            return kennwort;
        }
    }

    private static PgException Fehler(string grund)
        => new($"Die Anmeldung mit SCRAM-SHA-256 ist gescheitert: {grund}.");

}
