/*
 * Adapts the shared Tlsaufbau helpers to TDS. It loads an expected DER certificate from a path,
 * decides the TLS validation result, and checks host names. Failures become TdsException, with the
 * connection-string keyword in the message.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Wellavik.Data.Gemeinsam;

namespace Wellavik.Data.Tds.Protokoll;

/// <summary>
/// Vertrauensprüfung für TLS von TDS.
/// </summary>
internal static class TdsZertifikat
{
    public static byte[] LadeDer(string pfad)
    {
        if (!Wellavik.Data.Gemeinsam.Tlsaufbau.LadeDer(
            pfad,
            out var der,
            out var fehler))
        {
            // Keeps the inner cause when one is reported, so the underlying exception stays
            // reachable.
            throw fehler.Ursache is null
                ? new TdsException("ServerCertificate: " + fehler.Text)
                : new TdsException("ServerCertificate: " + fehler.Text, fehler.Ursache);
        }

        return der;
    }

    public static bool Gueltig(
        X509Certificate? zertifikat,
        SslPolicyErrors fehler,
        bool pruefen,
        byte[] erwartet,
        string pruefname)
    {
        // All checking is done by Tlsaufbau.Gueltig, and its result is returned unchanged.
        return Wellavik.Data.Gemeinsam.Tlsaufbau.Gueltig(
            zertifikat,
            fehler,
            pruefen,
            erwartet,
            pruefname);
    }

    public static void PruefeName(string name)
    {
        // A rejected name is put into the message only after passing through Deckel.Kurz with 64.
        if (!Wellavik.Data.Gemeinsam.Tlsaufbau.NameGueltig(name))
        {
            throw new TdsException(
                $"HostNameInCertificate: \"{Deckel.Kurz(name, 64)}\" ist kein gültiger Rechnername.");
        }
    }
}
