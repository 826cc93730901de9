using System;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>
/// Erkennt Texte, die ein Kennwort oder einen anderen Geheimwert enthalten können.
/// </summary>
internal static class Kennwortregel
{
    /// <summary>
    /// Die Fundstellen, die einen Text verdächtig machen, bewusst weit gefasst.
    /// </summary>
    private static readonly string[] Muster =
    [
        // Das Wort selbst in gängigen Schreibungen.
        "passw", "passphrase", "kennwort", "pwd",
        "secret", "geheim",

        // Objekte und Funktionen, die Anmeldedaten oder Schlüssel tragen.
        "user mapping", "dblink", "subscription",
        "pgp_sym", "pgp_pub", "encrypt", "decrypt",

        // Schlüsseldateien und gespeicherte Kennwortformen.
        "sslkey", "sslpassword", "scram-sha-256$", "md5",
    ];

    /// <summary>Spürt eine verbotene Fundstelle im Text auf.</summary>
    internal static bool KannKennwortEnthalten(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        foreach (var muster in Muster)
        {
            // The patterns are found anywhere in the text regardless of case, so "md5" also
            // matches inside longer words and names; wrong matches are accepted.
            if (text.Contains(muster, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
