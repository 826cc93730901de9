using System.Globalization;
using Wellavik.Data.PostgreSql;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>
/// Die Abbildung des Felds Server des Profils (rechner, rechner,port, rechner:port oder
/// [IPv6]:port) und der Optionen auf die Verbindungszeichenfolge des Treibers: die festen Bestandteile
/// aus dem Profil, dazu die erlaubten Schlüssel des Treibers aus den Optionen.
/// </summary>
internal static class Profilabbildung
{
    /// <summary>
    /// Sent as the application name, so this tool's sessions show up as such in pg_stat_activity.
    /// </summary>
    internal const string Anwendungsname = "Wellavik.MultiSQLManager";
    internal const int Standardport = 5432;

    /// <summary>
    /// Baut die Verbindungszeichenfolge aus dem Profil. Eine andere Anmeldeart als die per Kennwort ist
    /// nicht unterstützt.
    /// </summary>
    internal static PgConnectionStringBuilder Baue(Verbindungsprofil profil, string? kennwort)
    {
        ArgumentNullException.ThrowIfNull(profil);
        // Checked first, so an unsupported login method fails before the Server field is parsed.
        if (profil.Anmeldeart != Anmeldeart.Kennwort)
        {
            throw new ArgumentException(
                $"Die Anmeldeart {profil.Anmeldeart} gibt es für PostgreSQL nicht: das Plugin meldet sich mit Benutzer und Kennwort an (SCRAM-SHA-256, MD5 oder Klartext über TLS); Windows- und Entra-Anmeldung kennt PostgreSQL so nicht.",
                nameof(profil));
        }

        (string rechner, int? port) = ZerlegeServer(profil.Server);
        var builder = new PgConnectionStringBuilder { Host = rechner, ApplicationName = Anwendungsname };
        // Without a port in the Server field, the builder keeps the driver's default port.
        if (port is { } pruefport)
        {
            builder.Port = pruefport;
        }
        // Empty profile fields are left unset, so the driver's defaults apply.
        if (!string.IsNullOrEmpty(profil.Datenbank))
        {
            builder.Database = profil.Datenbank;
        }
        if (!string.IsNullOrEmpty(profil.Benutzer))
        {
            builder.Username = profil.Benutzer;
        }
        if (!string.IsNullOrEmpty(kennwort))
        {
            builder.Password = kennwort;
        }

        // Die Optionen des Profils kommen als Schlüssel des Treibers dazu; jede wird vorher gegen die
        // Felder des Profils geprüft, ohne Port im Feld Server gegen den Standardport.
        foreach ((string schluessel, string wert) in profil.Optionen)
        {
            // The check runs before each assignment; the first option that breaks a rule stops the
            // build, and no connection string is returned.
            PruefeOption(profil, rechner, port ?? Standardport, schluessel, wert);
            // A key already set from a profile field is overwritten here, but only with an equal
            // value, because PruefeOption rejects any difference.
            builder[schluessel] = wert;
        }

        return builder;
    }

    /// <summary>
    /// Zerlegt das Feld Server (rechner, rechner,port, rechner:port oder [IPv6]:port bzw. [IPv6],port) in
    /// Rechner und Port. Eine Angabe ohne Klammern mit mehr als einem Doppelpunkt gilt als IPv6-Adresse
    /// ohne Port. Der Port muss zwischen 1 und 65535 liegen. Ein Fehler sagt, was am Feld zu ändern ist.
    /// </summary>
    internal static (string Rechner, int? Port) ZerlegeServer(string server)
    {
        // A null Server field is treated like an empty one and fails below with "names no host".
        string text = (server ?? string.Empty).Trim();
        string rechner;
        string? portText = null;
        if (text.StartsWith('['))
        {
            int klammer = text.IndexOf(']', StringComparison.Ordinal);
            if (klammer < 0)
            {
                throw new ArgumentException(
                    "Das Feld Server ist unlesbar: zur „[“ einer IPv6-Adresse fehlt die „]“.", nameof(server));
            }
            // Only the text between the brackets is the host; the brackets themselves are not
            // passed to the driver.
            rechner = text[1..klammer];
            string rest = text[(klammer + 1)..];
            // Neben der Adresse darf nur der Port stehen (":Port" oder ",Port"), und den muss es dann auch
            // geben: eine leere Angabe hinter dem Trennzeichen soll ein Fehler sein, kein Standardport.
            if (rest.Length > 0 && rest[0] == ',' || rest.Length > 0 && rest[0] == ':')
            {
                // An empty port after the separator leaves portText as "", and parsing then
                // rejects it instead of falling back to the default port.
                portText = rest[1..];
            }
            else if (rest.Length > 0)
            {
                throw new ArgumentException(
                    "Das Feld Server ist unlesbar: hinter der IPv6-Adresse in Klammern darf nur „:port“ oder „,port“ stehen.",
                    nameof(server));
            }
        }
        else
        {
            // A comma takes precedence over a colon, so "::1,5433" is read as host "::1" with port
            // 5433.
            int komma = text.IndexOf(',', StringComparison.Ordinal);
            if (komma >= 0)
            {
                rechner = text[..komma];
                portText = text[(komma + 1)..];
            }
            else
            {
                int doppelpunkt = text.IndexOf(':', StringComparison.Ordinal);
                // Ohne Klammern darf die Angabe rechner:port keinen zweiten Doppelpunkt haben; sonst gilt
                // sie als IPv6-Adresse ohne Port.
                if (doppelpunkt >= 0 && text.IndexOf(':', doppelpunkt + 1) < 0)
                {
                    rechner = text[..doppelpunkt];
                    portText = text[(doppelpunkt + 1)..];
                }
                else
                {
                    rechner = text;
                }
            }
        }
        // Trimming here also catches "[ ]" and ",5432", which reach the empty-host check.
        rechner = rechner.Trim();
        if (rechner.Length == 0)
        {
            throw new ArgumentException("Das Feld Server nennt keinen Rechner.", nameof(server));
        }
        if (portText is null)
        {
            return (rechner, null);
        }
        // NumberStyles.None: weder Leerraum noch Vorzeichen; der Wert wird vorher getrimmt.
        if (!int.TryParse(portText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int port) || port < 1 || port > 65535)
        {
            throw new ArgumentException(
                "Das Feld Server ist unlesbar: der Port muss eine ganze Zahl von 1 bis 65535 sein.", nameof(server));
        }
        return (rechner, port);
    }

    /// <summary>
    /// Prüft eine Option so, dass sie den Feldern des Profils nicht widerspricht, kein Kennwort ablegt und
    /// die Verbindungszeichenfolge das Kennwort nicht behalten lässt.
    /// </summary>
    private static void PruefeOption(Verbindungsprofil profil, string rechner, int port, string schluessel, string wert)
    {
        string bekannt;
        try
        {
            // Schluessel maps aliases to the driver's canonical key name, so spelling variants of
            // a key all reach the same case below.
            bekannt = PgConnectionStringBuilder.Schluessel(schluessel);
        }
        catch (ArgumentException)
        {
            throw new ArgumentException($"Der Schlüssel \"{schluessel}\" ist in den Optionen unbekannt.", nameof(profil));
        }
        switch (bekannt)
        {
            case "Password":
                // Refused under every spelling, so a password never ends up in the stored profile
                // options.
                throw new ArgumentException($"Der Schlüssel \"{schluessel}\" ist in den Optionen nicht erlaubt: ein Kennwort wird nicht im Profil abgelegt.", nameof(profil));
            case "Host":
                // Host names are compared without regard to case; the host already comes trimmed
                // from ZerlegeServer.
                PruefeFeld(schluessel, wert, rechner, "Server (Rechner)", profil, StringComparison.OrdinalIgnoreCase);
                break;
            case "Port":
                // The port in the option must match after parsing as a number, so "05432" matches
                // 5432.
                if (!(int.TryParse(wert.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int option) && option == port))
                {
                    throw new ArgumentException($"Der Schlüssel \"{schluessel}\" in den Optionen weicht vom Port des Felds Server ab; das Feld gilt (rechner:port).", nameof(profil));
                }
                break;
            case "Database":
                PruefeFeld(schluessel, wert, profil.Datenbank, "Datenbank", profil, StringComparison.Ordinal);
                break;
            case "Username":
                PruefeFeld(schluessel, wert, profil.Benutzer, "Benutzer", profil, StringComparison.Ordinal);
                break;
            case "Persist Security Info":
                // Only values that count as true are refused; all other values, including unknown
                // ones, are passed to the driver unchanged.
                string normiert = wert.Trim().ToUpperInvariant();
                if (normiert is "TRUE" or "YES" or "ON" or "1")
                {
                    throw new ArgumentException($"Der Schlüssel \"{schluessel}\" mit dem Wert true ist nicht erlaubt: die Verbindungszeichenfolge würde das Kennwort behalten.", nameof(profil));
                }
                break;
            // Weitere Optionen gehen unverändert an den Treiber.
        }
    }

    /// <summary>Eine Option, die ein Feld des Profils nennt, muss mit diesem Feld übereinstimmen.</summary>
    private static void PruefeFeld(string schluessel, string wert, string? feld, string feldname, Verbindungsprofil profil, StringComparison vergleich)
    {
        // If the profile field is empty, the option is always refused, even when its value is
        // empty too.
        if (!string.IsNullOrEmpty(feld) && string.Equals(wert, feld, vergleich))
        {
            return;
        }
        throw new ArgumentException(
            string.IsNullOrEmpty(feld)
                ? $"Der Schlüssel \"{schluessel}\" ist in den Optionen nicht erlaubt: das Profil sieht kein Feld {feldname} vor."
                : $"Der Schlüssel \"{schluessel}\" in den Optionen weicht vom Feld {feldname} des Profils ab; das Feld gilt.",
            nameof(profil));
    }
}
