/*
 * Chooses the login path and a library byte from the connection settings in alt and the values in
 * kontext. It checks four sources in a fixed order: a ready token, then a token callback, then
 * Integrated Security, and finally the Authentication setting. Any conflicting combination throws
 * before a path is returned.
 */
namespace Wellavik.Data.Tds.Protokoll;

internal static class TdsAnmeldeweg
{
    /// <summary>
    /// For example, an AccessToken with Authentication NotSpecified and empty User ID and Password
    /// yields (TokenImLogin, 0), but setting AccessTokenCallback as well throws
    /// InvalidOperationException.
    /// </summary>
    public static (TdsWeg Weg, byte Bibliothek) Bestimme(TdsConnectionStringBuilder alt, TdsAnmeldeKontext kontext)
    {
        var wahl = alt.AuthenticationMethod;
        if (kontext.AccessToken is { } geheimnis)
        {
            // An empty token is rejected as an argument error before any conflict with other
            // settings is checked.
            if (geheimnis.Length == 0) throw new ArgumentException("AccessToken ist leer.");
            if (kontext.AccessTokenCallback is not null) throw new InvalidOperationException("AccessToken und AccessTokenCallback schliessen sich aus.");
            if (alt.IntegratedSecurity || wahl is not (TdsAuthentication.NotSpecified or TdsAuthentication.AccessToken) || alt.UserID.Length > 0 || alt.Password.Length > 0) throw new InvalidOperationException("AccessToken lässt sich nicht mit Integrated Security, Authentication, User ID oder Password verbinden.");
            return (TdsWeg.TokenImLogin, 0);
        }
        if (kontext.AccessTokenCallback is not null)
        {
            // Ein Token-Rufer verträgt sich nur ohne Integrated Security und mit den hier aufgezählten Methoden.
            if (alt.IntegratedSecurity || wahl is not (TdsAuthentication.NotSpecified or TdsAuthentication.AccessToken or TdsAuthentication.ActiveDirectoryIntegrated or TdsAuthentication.ActiveDirectoryInteractive or TdsAuthentication.ActiveDirectoryManagedIdentity or TdsAuthentication.ActiveDirectoryDefault))
            {
                throw new InvalidOperationException($"AccessTokenCallback lässt sich nicht mit Integrated Security oder Authentication={alt.Authentication} verbinden.");
            }
            // Every allowed Authentication value on the callback path returns the same pair, so
            // the callback decides how the token is obtained.
            return (TdsWeg.TokenNachInfo, 3);
        }
        // Integrated Security is reached only without a token or callback, and the Authentication
        // value is not checked here.
        if (alt.IntegratedSecurity) return (TdsWeg.Windows, 0);

        // ActiveDirectoryPassword and ActiveDirectoryServicePrincipal give byte 1, and
        // DeviceCodeFlow gives byte 3. An unlisted value such as ActiveDirectoryInteractive, used
        // without a callback, ends in NotSupportedException.
        return wahl switch
        {
            TdsAuthentication.NotSpecified or TdsAuthentication.SqlPassword => (TdsWeg.SqlKennwort, 0),
            TdsAuthentication.ActiveDirectoryPassword or TdsAuthentication.ActiveDirectoryServicePrincipal => (TdsWeg.TokenNachInfo, 1),
            TdsAuthentication.ActiveDirectoryDeviceCodeFlow => (TdsWeg.TokenNachInfo, 3),
            // Authentication=AccessToken nennt nur den Weg; den Token setzt die Anwendung an der Verbindung.
            TdsAuthentication.AccessToken => throw new InvalidOperationException("Authentication=AccessToken verlangt AccessToken oder AccessTokenCallback an der Verbindung."),
            _ => throw new NotSupportedException($"Authentication={alt.Authentication} braucht einen AccessTokenCallback an der Verbindung; der eingebaute Abruf (Browser-Anmeldung, verwaltete Identität, Standardkette) folgt als K3d."),
        };
    }
}
