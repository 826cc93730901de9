namespace Wellavik.Data.PostgreSql
{
    /// <summary>
    /// Values rise from 0 to 5 as the TLS requirement grows stricter.
    /// </summary>
    public enum PgSslMode
    {
        Disable = 0,     // SSL/TLS komplett ausgeschaltet
        Allow = 1,     // plain zuerst, dann SSL
        Prefer = 2,     // SSL versuchen, Fallback plain (psql-Default)
        Require = 3,     // SSL erzwungen, aber Cert-Kette nicht validiert
        VerifyCA = 4,     // SSL + Cert-Kette validieren (Host-Name nicht)
        VerifyFull = 5,     // SSL + Cert-Kette + Host-Name validieren
    }
}
