namespace Wellavik.Data.Gemeinsam;

using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Buffers;
using System.Text;

/// <summary>
/// Gemeinsame Bausteine für TLS: das Laden eines Zertifikats aus einer Datei und die Prüfung des Serverzertifikats im Rückruf.
/// </summary>
internal static class Tlsaufbau
{
    /// <summary>Die grösste hingenommene Zertifikatsdatei: 1 MB.</summary>
    internal const int MaxDateigroesse = 1024 * 1024;

    /// <summary>Lädt ein Zertifikat aus einer PEM- oder DER-Datei als DER-Bytes; ein leerer Pfad gilt als kein Zertifikat.</summary>
    /// <param name="pfad">Der Pfad.</param>
    /// <param name="der">Die DER-Bytes.</param>
    /// <param name="fehler">Die Meldung des Fehlschlags.</param>
    public static bool LadeDer(string pfad, out byte[]? der, out Tlsfehler fehler)
    {
        der = null;
        fehler = default;
        if (pfad.Length == 0)
            return true;
        try
        {
            byte[] daten;
            using (var strom = new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The rented array may be longer than requested. The bounded read passes only
                // MaxDateigroesse + 1 bytes, so the extra length is never read.
                byte[] puffer = ArrayPool<byte>.Shared.Rent(MaxDateigroesse + 1);
                int anzahl;
                try
                {
                    anzahl = Deckel.LiesGedeckelt(strom, puffer, MaxDateigroesse);
                    // A count of MaxDateigroesse + 1 bytes means the file is over 1 MB, and it is
                    // rejected without reading the rest.
                    if (!Deckel.Passt(anzahl, MaxDateigroesse))
                    {
                        fehler = new Tlsfehler($"die Datei \"{pfad}\" ist grösser als {MaxDateigroesse / 1024} KB und kein Zertifikat.", null);
                        return false;
                    }
                    // The bytes are copied out before the rented array goes back to the pool,
                    // because the array can be reused as soon as it is returned.
                    daten = puffer.AsSpan(0, anzahl).ToArray();
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(puffer);
                }
            }
            // A file with a PEM header anywhere is treated as PEM. Otherwise the bytes are loaded
            // as a single DER certificate.
            using var zertifikat = daten.AsSpan().IndexOf("-----BEGIN CERTIFICATE-----"u8) >= 0
                ? X509Certificate2.CreateFromPem(Encoding.ASCII.GetString(daten))
                : X509CertificateLoader.LoadCertificate(daten);
            // Only the raw DER bytes leave this method. The loaded certificate is disposed at the
            // end of the scope.
            der = zertifikat.RawData;
            return true;
        }
        catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or ArgumentException or NotSupportedException)
        {
            // Only the listed exception types become a Tlsfehler. Any other exception propagates
            // to the caller.
            fehler = new Tlsfehler($"die Datei \"{pfad}\" lässt sich nicht als Zertifikat lesen ({ausnahme.Message}).", ausnahme);
            return false;
        }
    }

    /// <summary>Ob der Name ein gültiger Hostname oder eine IP-Adresse mit höchstens 253 Zeichen ist.</summary>
    public static bool NameGueltig(string name) => name.Length <= 253 && Uri.CheckHostName(name) != UriHostNameType.Unknown;

    /// <summary>Das Urteil über das Serverzertifikat: ein erwartetes Zertifikat muss byte-gleich sein und, wenn ein Prüfname vorliegt, auf ihn passen; sonst gilt ohne Prüfung jedes Zertifikat, ohne Prüfname nur ein fehlerfreies, mit Prüfname eines ohne andere Fehler als den Namensfehler, dessen Name selbst geprüft wird.</summary>
    /// <param name="zertifikat">Das Zertifikat der Gegenseite.</param>
    /// <param name="fehler">Die Fehler der Prüfung durch SslStream.</param>
    /// <param name="pruefen">Ob das Zertifikat geprüft wird.</param>
    /// <param name="erwartet">Das erwartete Zertifikat als DER-Bytes.</param>
    /// <param name="pruefname">Der Name, auf den das Zertifikat passen muss.</param>
    public static bool Gueltig(X509Certificate? zertifikat, SslPolicyErrors fehler, bool pruefen, byte[]? erwartet = null, string? pruefname = null)
    {
        // A pinned certificate skips chain errors entirely. Only byte equality and the optional
        // name check decide.
        if (erwartet != null)
            return zertifikat != null && zertifikat.GetRawCertData().AsSpan().SequenceEqual(erwartet) && (pruefname == null || PasstName(zertifikat, pruefname));
        // Without pinning and without checking, any certificate is accepted, even null or one with
        // errors.
        if (!pruefen)
            return true;
        if (pruefname == null)
            return fehler == SslPolicyErrors.None;
        // Mit Prüfname zählt der Namensfehler von SslStream nicht, der Name wird selbst geprüft.
        return (fehler & ~SslPolicyErrors.RemoteCertificateNameMismatch) == 0 && zertifikat != null && PasstName(zertifikat, pruefname);
    }

    /// <summary>Der Rückruf für SslStream: merkt sich das Zertifikat der Gegenseite und urteilt mit <see cref="Gueltig"/>.</summary>
    /// <param name="pruefen">Ob das Zertifikat geprüft wird.</param>
    /// <param name="erwartet">Das erwartete Zertifikat als DER-Bytes.</param>
    /// <param name="pruefname">Der Name, auf den das Zertifikat passen muss.</param>
    /// <param name="merke">Erhält die rohen Bytes des Zertifikats der Gegenseite.</param>
    public static RemoteCertificateValidationCallback Rueckruf(bool pruefen, byte[]? erwartet, string? pruefname, Action<byte[]?>? merke) =>
        (_, zertifikat, _, fehler) =>
        {
            // The presented bytes are reported before the verdict, including for certificates that
            // end up rejected.
            merke?.Invoke(zertifikat?.GetRawCertData());
            return Gueltig(zertifikat, fehler, pruefen, erwartet, pruefname);
        };

    /// <summary>Ob der Name zum Zertifikat passt; lässt es sich nicht lesen, passt er nicht.</summary>
    private static bool PasstName(X509Certificate zertifikat, string name)
    {
        // Der Name wird an einer eigenen Kopie aus den rohen Bytes geprüft.
        try
        {
            using var kopie = X509CertificateLoader.LoadCertificate(zertifikat.GetRawCertData());
            // Both arguments of MatchesHostname are true, so wildcard names and the common name
            // are both allowed to match.
            return kopie.MatchesHostname(name, true, true);
        }
        catch (Exception ausnahme) when (ausnahme is ArgumentException or System.Security.Cryptography.CryptographicException or NotSupportedException or FormatException) { return false; }
    }
}
