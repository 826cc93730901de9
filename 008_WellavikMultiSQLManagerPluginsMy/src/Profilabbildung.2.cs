using Wellavik.Data.MySql;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Die Abbildung des Verbindungsprofils auf die Verbindungszeichenfolge von MySQL und MariaDB.
/// </summary>
internal static class Profilabbildung
{
    /// <summary>Die Anwendungskennung, mit der die Server die Sitzungen ausweisen.</summary>
    internal const string Anwendungsname = "Wellavik.MultiSQLManager";

    /// <summary>Der Port, auf dem die Server standardmäßig lauschen.</summary>
    internal const int Standardport = 3306;

    /// <summary>
    /// Baut aus dem Profil den Baustein der Verbindungszeichenfolge.
    /// </summary>
    /// <param name="profil">Das Profil.</param>
    /// <param name="kennwort">Das Kennwort, das nur für diesen Aufbau im Speicher liegt; kann leer sein.</param>
    /// <returns>Der gefestigte Baustein.</returns>
    /// <exception cref="ArgumentException">
    /// Die Anmeldeart gibt es für MySQL und MariaDB nicht oder ein Optionsschlüssel widerspricht dem
    /// Profil oder legt ein Kennwort im Profil ab.
    /// </exception>
    internal static MySqlConnectionStringBuilder Baue(Verbindungsprofil profil, string? kennwort)
    {
        ArgumentNullException.ThrowIfNull(profil);
        // Only password logon is accepted; any other logon type fails before the connection string
        // is built.
        if (profil.Anmeldeart != Anmeldeart.Kennwort)
        {
            throw new ArgumentException($"Die Anmeldeart {profil.Anmeldeart} gibt es für MySQL und MariaDB nicht: das Plugin meldet sich mit Benutzer und Kennwort an (caching_sha2_password, mysql_native_password, client_ed25519); Windows- und Entra-Anmeldung kennt der Treiber nicht.", nameof(profil));
        }
        var (rechner, port) = ZerlegeServer(profil.Server);
        var baustein = new MySqlConnectionStringBuilder
        {
            Server = rechner,
            ApplicationName = Anwendungsname,
            GuidFormat = MySqlGuidFormat.None,
            AllowUserVariables = true,
            // Das Plugin schneidet die Stapel zur besseren Statusrückmeldung selbst: der zusammenhängende
            // Text eines Stapels geht ohnehin an den Server.
            AllowMultiStatements = true,
        };
        // With no port in the Server field, the builder keeps the driver default.
        if (port is { } p)
        {
            baustein.Port = p;
        }
        if (!string.IsNullOrEmpty(profil.Datenbank))
        {
            baustein.Database = profil.Datenbank;
        }
        if (!string.IsNullOrEmpty(profil.Benutzer))
        {
            baustein.UserID = profil.Benutzer!;
        }
        // An empty password is never set, so the connection string carries no Password key.
        if (!string.IsNullOrEmpty(kennwort))
        {
            baustein.Password = kennwort;
        }
        // Profile options are applied after the fields, so each one is checked first; without the
        // check an option could quietly override the host, port, database or user.
        foreach (var (schluessel, wert) in profil.Optionen)
        {
            // Without an explicit port, the option check compares against 3306.
            PruefeOption(profil, rechner, port ?? Standardport, schluessel, wert);
            baustein[schluessel] = wert;
        }
        return baustein;
    }

    /// <summary>
    /// Zerlegt das Feld Server in den Rechner und den Port.
    /// </summary>
    /// <param name="server">Das Feld Server des Profils; kann leer sein.</param>
    /// <returns>Der Rechner und der Port; der Port ist null, wenn das Feld keinen nennt.</returns>
    /// <exception cref="ArgumentException">Der Zuschnitt des Felds ist unlesbar.</exception>
    internal static (string Rechner, int? Port) ZerlegeServer(string? server)
    {
        var feld = (server ?? string.Empty).Trim();
        string rechner;
        string? portteil = null;
        // The opening bracket is checked first, because the colons inside an IPv6 address would
        // otherwise be read as a port separator.
        if (feld.StartsWith('['))
        {
            // Die Klammerung der IPv6-Adressen, wie sie Bedienung und Profildatei schreiben.
            var zu = feld.IndexOf(']', StringComparison.Ordinal);
            if (zu < 0)
            {
                throw new ArgumentException("Das Feld Server ist unlesbar: zur „[“ einer IPv6-Adresse fehlt die „]“.", nameof(server));
            }
            rechner = feld[1..zu];
            var nachher = feld[(zu + 1)..];
            if (nachher.Length > 0)
            {
                // Mit : oder , hinter der Klammerung: [::1]:3307.
                if (nachher[0] is not (',' or ':'))
                {
                    throw new ArgumentException("Das Feld Server ist unlesbar: hinter der IPv6-Adresse in Klammern darf nur „:port“ oder „,port“ stehen.", nameof(server));
                }
                // The port part may be empty here; the parse below then rejects it.
                portteil = nachher[1..];
            }
        }
        else
        {
            // Mit dem Komma folgt der Port (rechner,port).
            var komma = feld.IndexOf(',', StringComparison.Ordinal);
            // A comma wins over a colon. Example: "host,3307" gives host and 3307.
            if (komma >= 0)
            {
                rechner = feld[..komma];
                portteil = feld[(komma + 1)..];
            }
            else
            {
                var doppelpunkt = feld.IndexOf(':', StringComparison.Ordinal);
                // Exactly one colon means host:port. Two or more colons without brackets are read
                // as a bare IPv6 address with no port, so "::1" stays whole.
                if (doppelpunkt >= 0 && feld.IndexOf(':', doppelpunkt + 1) < 0)
                {
                    // Ein einzelner Doppelpunkt: rechner:port. Mehrere, ohne Klammerung: eine Adresse.
                    rechner = feld[..doppelpunkt];
                    portteil = feld[(doppelpunkt + 1)..];
                }
                else
                {
                    rechner = feld;
                }
            }
        }
        rechner = rechner.Trim();
        if (rechner.Length == 0)
        {
            throw new ArgumentException("Das Feld Server nennt keinen Rechner.", nameof(server));
        }
        if (portteil is null)
        {
            return (rechner, null);
        }
        // NumberStyles.None rejects signs, spaces and separators, so "+3306" and "3,306" fail;
        // only 1 to 65535 passes.
        if (!int.TryParse(portteil.Trim(), global::System.Globalization.NumberStyles.None,
            global::System.Globalization.CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
        {
            throw new ArgumentException("Das Feld Server ist unlesbar: der Port muss eine ganze Zahl von 1 bis 65535 sein.", nameof(server));
        }
        return (rechner, port);
    }

    /// <summary>
    /// Prüft einen Optionsschlüssel: der Treiber löst ihn auf, das Profil läßt ihn zu.
    /// </summary>
    /// <exception cref="ArgumentException">Der Schlüssel ist unbekannt oder widerspricht dem Profil.</exception>
    private static void PruefeOption(Verbindungsprofil profil, string rechner, int port, string schluessel, string wert)
    {
        string kanonisch;
        try
        {
            // Auflösen und Kanonisieren in einem Wurf.
            kanonisch = MySqlConnectionStringBuilder.Schluessel(schluessel);
        }
        catch (ArgumentException)
        {
            throw new ArgumentException($"Der Schlüssel \"{schluessel}\" ist in den Optionen unbekannt.", nameof(profil));
        }
        switch (kanonisch)
        {
            // A password is always rejected here under every alias, so it can never end up stored
            // in the profile.
            case "Password":
                throw new ArgumentException($"Der Schlüssel \"{schluessel}\" ist in den Optionen nicht erlaubt: ein Kennwort wird nicht im Profil abgelegt.", nameof(profil));
            case "Server":
                // Host names are compared without regard to case. Database and user names are
                // compared case-sensitively.
                PruefeFeld(schluessel, wert, rechner, "Server (Rechner)", profil, StringComparison.OrdinalIgnoreCase);
                break;
            case "Port":
                // The option has to name the same port that is in effect, 3306 if none was given,
                // or it is rejected.
                if (!int.TryParse(wert.Trim(), global::System.Globalization.NumberStyles.None,
                    global::System.Globalization.CultureInfo.InvariantCulture, out var optport) || optport != port)
                {
                    throw new ArgumentException($"Der Schlüssel \"{schluessel}\" in den Optionen weicht vom Port des Felds Server ab; das Feld gilt (rechner:port).", nameof(profil));
                }
                break;
            case "Database":
                PruefeFeld(schluessel, wert, profil.Datenbank, "Datenbank", profil, StringComparison.Ordinal);
                break;
            case "User ID":
                PruefeFeld(schluessel, wert, profil.Benutzer, "Benutzer", profil, StringComparison.Ordinal);
                break;
            case "Persist Security Info":
                {
                var szu = wert.Trim().ToUpperInvariant();
                // These are the spellings treated as true. Any other value, false included, passes
                // unchanged to the builder.
                if (szu is "TRUE" or "YES" or "ON" or "1")
                {
                    throw new ArgumentException($"Der Schlüssel \"{schluessel}\" mit dem Wert true ist nicht erlaubt: die Verbindungszeichenfolge würde das Kennwort behalten.", nameof(profil));
                }
                break;
            }
        }
    }

    /// <summary>
    /// Prüft einen Optionsschlüssel gegen ein Feld des Profils: leer heißt unzulässig, verschieden
    /// unzulässig, gleich gilt das Feld in seiner Schreibung.
    /// </summary>
    /// <param name="schluessel">Der Schlüssel, der in der Fehlermeldung steht.</param>
    /// <param name="wert">Der Wert des Schlüssels in den Optionen.</param>
    /// <param name="feld">Der Wert des Felds im Profil; null oder leer heißt: das Feld ist nicht vorgesehen.</param>
    /// <param name="feldname">Der Name des Felds für die Fehlermeldungen.</param>
    /// <param name="profil">Das Profil, dessen Name in einer Fehlermeldung steht.</param>
    /// <param name="vergleich">Die Schreibungsregel des Felds.</param>
    /// <exception cref="ArgumentException">Der Schlüssel widerspricht dem Profil.</exception>
    private static void PruefeFeld(string schluessel, string wert, string? feld, string feldname,
        Verbindungsprofil profil, StringComparison vergleich)
    {
        // An option is accepted only when the profile field is set and equal to it; an empty field
        // together with the option is always rejected.
        if (!string.IsNullOrEmpty(feld) && string.Equals(wert, feld, vergleich))
        {
            return;
        }
        throw new ArgumentException(string.IsNullOrEmpty(feld)
            ? $"Der Schlüssel \"{schluessel}\" ist in den Optionen nicht erlaubt: das Profil sieht kein Feld {feldname} vor."
            : $"Der Schlüssel \"{schluessel}\" in den Optionen weicht vom Feld {feldname} des Profils ab; das Feld gilt.",
            nameof(profil));
    }
}
