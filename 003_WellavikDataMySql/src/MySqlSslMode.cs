namespace Wellavik.Data.MySql;

/// <summary>
/// Values rise as the TLS requirement grows stricter.
/// </summary>
public enum MySqlSslMode
{
    None,           // ohne TLS
    Preferred,      // TLS versuchen, sonst ohne
    Required,       // TLS erzwungen, Zertifikat ungeprüft
    VerifyCA,       // TLS + Zertifikatskette (Name nicht)
    VerifyFull,     // TLS + Kette + Name
}
