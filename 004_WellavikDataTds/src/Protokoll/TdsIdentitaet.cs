/*
 * Builds a text key for the current OS user: on Windows the account SID prefixed "sid:", otherwise
 * "user:" with the user name.
 */
using System.Security.Principal;

namespace Wellavik.Data.Tds.Protokoll;

internal static class TdsIdentitaet
{
    public static string Aktuelle()
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var identitaet = WindowsIdentity.GetCurrent();
                // A null SID or a thrown exception falls through to the user-name form.
                if (identitaet.User is { } sid) { return "sid:" + sid.Value; }
            }
            catch (System.Exception) { /* nicht unter Windows aufgelöst — dann die Umgebung */ }
        }

        var kerberos = Environment.GetEnvironmentVariable("KRB5CCNAME");
        // The Kerberos cache name is appended only when KRB5CCNAME is set and not empty.
        return "user:" + Environment.UserName + (kerberos is { Length: > 0 } ? "|krb5:" + kerberos : string.Empty);
    }
}
