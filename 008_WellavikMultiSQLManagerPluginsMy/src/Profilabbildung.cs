using System;
using System.Globalization;
using Wellavik.Data.MySql;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Das Profil auf eine <see cref="MySqlConnectionStringBuilder"/>: die Anmeldung und die Freitext-Optionen zu
/// einer Verbindungszeichenfolge und das Server-Feld zu Rechner und Port.
/// </summary>
/// <remarks>
/// Je Schlüssel weist der Zusammenbau die Option ab, die einem Feld des Profils widerspräche — unbekannter Schlüssel,
/// Kennwort in den Optionen, abweichender Rechner, Port, Datenbank oder Benutzer. Das Server-Feld trägt <c>rechner:port</c>.
/// </remarks>
internal static class Profilabbildung
{
    /// <summary>Der Anwendungsname in der Verbindungszeichenfolge.</summary>
    internal const string Anwendungsname = "Wellavik.MultiSQLManager";

    /// <summary>Der Standardport, wenn das Server-Feld keinen nennt.</summary>
    internal const int Standardport = 3306;

    internal static MySqlConnectionStringBuilder Baue(Verbindungsprofil profil, string kennwort)
    {
        ArgumentNullException.ThrowIfNull(profil);
        // Every value other than Kennwort is rejected before any other field of the profile is read.
        if (profil.Anmeldeart != Anmeldeart.Kennwort)
            throw new ArgumentException($"Die Anmeldeart {profil.Anmeldeart} gibt es für MySQL und MariaDB nicht: das Plugin meldet sich mit Benutzer und Kennwort an (caching_sha2_password, mysql_native_password, client_ed25519); Windows- und Entra-Anmeldung kennt der Treiber nicht.", nameof(profil));

        // The server field is split first because each option is checked against the parsed host
        // and port, not against the raw field.
        var (rechner, port) = ZerlegeServer(profil.Server);
        var zeichenfolge = new MySqlConnectionStringBuilder
        {
            Server = rechner,
            ApplicationName = Anwendungsname,
            GuidFormat = MySqlGuidFormat.Char36,
            AllowUserVariables = true,
            AllowMultiStatements = true,
        };
        // Without a port in the field, the builder keeps its own default.
        if (port is not null) zeichenfolge.Port = port.Value;
        if (!string.IsNullOrEmpty(profil.Datenbank)) zeichenfolge.Database = profil.Datenbank;
        if (!string.IsNullOrEmpty(profil.Benutzer)) zeichenfolge.UserID = profil.Benutzer;
        // An empty password leaves the key unset rather than setting it to an empty value.
        if (!string.IsNullOrEmpty(kennwort)) zeichenfolge.Password = kennwort;

        // Options are applied after the fields, so keys that are not checked override the values
        // set above, such as ApplicationName or AllowMultiStatements.
        foreach (var (schluessel, wert) in profil.Optionen)
        {
            // When the field names no port, an option Port is compared with 3306, so Port=3306
            // passes and Port=3307 is rejected.
            PruefeOption(profil, rechner, port ?? Standardport, schluessel, wert);
            zeichenfolge[schluessel] = wert;
        }
        return zeichenfolge;
    }

    /// <summary>
    /// Das Server-Feld auf Rechner und Port: <c>rechner</c>, <c>rechner:port</c> oder <c>rechner,port</c>; eckig
    /// geklammert sind IPv6-Adressen (<c>[::1]</c> oder <c>[::1]:port</c>), die Klammern gehören nicht zur Adresse.
    /// </summary>
    internal static (string rechner, int? port) ZerlegeServer(string server)
    {
        // A null field is treated as empty and ends in the error that no host is named.
        var feld = (server ?? string.Empty).Trim();
        string gezogen;
        string? portzeichenfolge = null;

        if (feld.StartsWith('['))
        {
            // The first ']' ends the address. Text after it must start with ':' or ','.
            var ende = feld.IndexOf(']', StringComparison.Ordinal);
            if (ende < 0) throw new ArgumentException("Das Feld Server ist unlesbar: zur „[“ einer IPv6-Adresse fehlt die „]“.", nameof(server));
            gezogen = feld[1..ende];
            var dahinter = feld[(ende + 1)..];
            if (dahinter.Length > 0)
            {
                if (dahinter[0] != ',' && dahinter[0] != ':')
                    throw new ArgumentException("Das Feld Server ist unlesbar: hinter der IPv6-Adresse in Klammern darf nur „:port“ oder „,port“ stehen.", nameof(server));
                portzeichenfolge = dahinter[1..];
            }
        }
        else
        {
            // A comma takes precedence over a colon, so fe80::1,3307 gives host fe80::1 and port
            // 3307.
            var komma = feld.IndexOf(',', StringComparison.Ordinal);
            if (komma >= 0)
            {
                gezogen = feld[..komma];
                portzeichenfolge = feld[(komma + 1)..];
            }
            else
            {
                var doppelpunkt = feld.IndexOf(':', StringComparison.Ordinal);
                if (doppelpunkt >= 0 && feld.IndexOf(':', doppelpunkt + 1) < 0) // genau ein Doppelpunkt: Port; mehrere: IPv6 ohne Klammern
                {
                    gezogen = feld[..doppelpunkt];
                    portzeichenfolge = feld[(doppelpunkt + 1)..];
                }
                else gezogen = feld;
            }
        }

        gezogen = gezogen.Trim();
        if (gezogen.Length == 0) throw new ArgumentException("Das Feld Server nennt keinen Rechner.", nameof(server));
        if (portzeichenfolge is null) return (gezogen, null);
        // NumberStyles.None rejects signs and separators such as +80 or 3,306. 0 and values above
        // 65535 are rejected as well.
        if (!int.TryParse(portzeichenfolge.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
            throw new ArgumentException("Das Feld Server ist unlesbar: der Port muss eine ganze Zahl von 1 bis 65535 sein.", nameof(server));
        return (gezogen, port);
    }

    /// <summary>
    /// Einen Freitext-Schlüssel entweder aufnehmen oder das Profil ablehnen.
    /// </summary>
    /// <remarks>
    /// Abgewiesen werden ein unbekannter Schlüssel, ein Kennwort, Persist Security Info mit dem Wert true und
    /// Server, Port, Database oder User ID, wo sie vom entsprechenden Feld des Profils abweichen.
    /// </remarks>
    private static void PruefeOption(Verbindungsprofil profil, string rechner, int port, string schluessel, string wert)
    {
        string token;
        try
        {
            // An ArgumentException from the lookup is reported as an unknown key. The switch
            // compares the returned token, not the key as typed.
            token = MySqlConnectionStringBuilder.Schluessel(schluessel);
        }
        catch (ArgumentException)
        {
            throw new ArgumentException($"Der Schlüssel \"{schluessel}\" ist in den Optionen unbekannt.", nameof(profil));
        }

        switch (token)
        {
            case "Password":
                throw new ArgumentException($"Der Schlüssel \"{schluessel}\" ist in den Optionen nicht erlaubt: ein Kennwort wird nicht im Profil abgelegt.", nameof(profil));
            case "Server":
                // The host is compared case-insensitively against the parsed host, without
                // brackets and without port.
                PruefeFeld(schluessel, wert, rechner, "Server (Rechner)", profil, StringComparison.OrdinalIgnoreCase);
                break;
            case "Port":
                if (!int.TryParse(wert.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var optionsport) || optionsport != port)
                    throw new ArgumentException($"Der Schlüssel \"{schluessel}\" in den Optionen weicht vom Port des Felds Server ab; das Feld gilt (rechner:port).", nameof(profil));
                break;
            case "Database":
                PruefeFeld(schluessel, wert, profil.Datenbank, "Datenbank", profil, StringComparison.Ordinal);
                break;
            case "User ID":
                PruefeFeld(schluessel, wert, profil.Benutzer, "Benutzer", profil, StringComparison.Ordinal);
                break;
            case "Persist Security Info":
                // Only TRUE, YES, ON and 1, in any case, count as true. Any other value passes
                // unchecked.
                var normiert = wert.Trim().ToUpperInvariant();
                if (normiert is "TRUE" or "YES" or "ON" or "1")
                    throw new ArgumentException($"Der Schlüssel \"{schluessel}\" mit dem Wert true ist nicht erlaubt: die Verbindungszeichenfolge würde das Kennwort behalten.", nameof(profil));
                break;
        }
    }

    private static void PruefeFeld(string schluessel, string wert, string feld, string feldname, Verbindungsprofil profil, StringComparison vergleich)
    {
        // If the profile field is empty, the option is rejected whatever its value, even an empty
        // one.
        if (string.IsNullOrEmpty(feld) || !string.Equals(wert, feld, vergleich))
            throw new ArgumentException(
                string.IsNullOrEmpty(feld)
                    ? $"Der Schlüssel \"{schluessel}\" ist in den Optionen nicht erlaubt: das Profil sieht kein Feld {feldname} vor."
                    : $"Der Schlüssel \"{schluessel}\" in den Optionen weicht vom Feld {feldname} des Profils ab; das Feld gilt.",
                nameof(profil));
    }
}
