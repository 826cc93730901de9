namespace Wellavik.Data.Tds;

/// <summary>Die Angaben, mit denen <see cref="TdsConnection.AccessTokenCallback"/> einen Zugriffstoken ausstellt.</summary>
public sealed class TdsAuthenticationParameters
{
    /// <summary>Die Ressource (SPN des Servers aus FEDAUTHINFO).</summary>
    public string? Resource { get; init; }

    /// <summary>Die Autorität (STS-URL aus FEDAUTHINFO).</summary>
    public string? Authority { get; init; }

    /// <summary>Der erreichte Server.</summary>
    public string? ServerName { get; init; }

    /// <summary>Die Datenbank der Anmeldung.</summary>
    public string? DatabaseName { get; init; }

    /// <summary>Der Benutzer der Verbindungszeichenfolge.</summary>
    public string? UserId { get; init; }

    /// <summary>Die Anmeldeart.</summary>
    public TdsAuthentication Authentication { get; init; }

    /// <summary>Das Verbindungszeitlimit in Sekunden.</summary>
    public int ConnectionTimeout { get; init; }
}
