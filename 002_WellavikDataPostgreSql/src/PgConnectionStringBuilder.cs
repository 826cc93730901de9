/*
 * Validates and reads a Postgres connection string. Every keyword passes through a fixed alias
 * table to one canonical key, so the indexer, ContainsKey, Remove and TryGetValue all store and
 * find entries under that key. Writes through the indexer check each single value against a range,
 * a boolean spelling or an allowed name list before storing it. Typed properties read the stored
 * text back and fall back to a default when the key is absent. Checks that span several keys live
 * in PruefeGesamt, and RequireAuth lists are interpreted by Erlaubt and AusdruecklichErlaubt.
 */
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Wellavik.Data.PostgreSql;

/// <summary>
/// Verbindungszeichenfolge für Postgres mit festen Schlüsseln und ihren gleichbedeutenden Schreibweisen.
/// </summary>
public sealed class PgConnectionStringBuilder : DbConnectionStringBuilder
{
    /// <summary>
    /// Names accepted in a RequireAuth list, matched ignoring case; PruefeVerfahren rejects any
    /// other name and lists these in its message.
    /// </summary>
    private static readonly string[] Verfahren =
        ["Password", "MD5", "GSS", "SSPI", "ScramSHA256", "None"];

    // Je Schlüssel genau eine kanonische Fassung. Zwei Schlüssel, die dasselbe bedeuten
    // (z. B. Host und Server), sind dadurch für die Prüfungen unten dieselben Schlüssel.
    private static readonly Dictionary<string, string> Synonyme =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Host"] = "Host", ["Server"] = "Host",
            ["Port"] = "Port",
            ["Database"] = "Database", ["DB"] = "Database",
            ["Username"] = "Username", ["User Name"] = "Username", ["UserId"] = "Username",
            ["User Id"] = "Username", ["UID"] = "Username",
            ["Password"] = "Password", ["PSW"] = "Password", ["PWD"] = "Password",
            ["SSL Mode"] = "SSL Mode", ["SslMode"] = "SSL Mode",
            ["Trust Server Certificate"] = "Trust Server Certificate", ["TrustServerCertificate"] = "Trust Server Certificate",
            ["Timeout"] = "Timeout",
            ["Command Timeout"] = "Command Timeout", ["CommandTimeout"] = "Command Timeout",
            ["Pooling"] = "Pooling",
            ["Minimum Pool Size"] = "Minimum Pool Size", ["MinPoolSize"] = "Minimum Pool Size",
            ["Maximum Pool Size"] = "Maximum Pool Size", ["MaxPoolSize"] = "Maximum Pool Size",
            ["Connection Idle Lifetime"] = "Connection Idle Lifetime", ["ConnectionIdleLifetime"] = "Connection Idle Lifetime",
            ["Application Name"] = "Application Name", ["ApplicationName"] = "Application Name",
            ["Search Path"] = "Search Path", ["SearchPath"] = "Search Path",
            ["Include Error Detail"] = "Include Error Detail", ["IncludeErrorDetail"] = "Include Error Detail",
            ["Persist Security Info"] = "Persist Security Info", ["PersistSecurityInfo"] = "Persist Security Info",
            ["Require Auth"] = "Require Auth", ["RequireAuth"] = "Require Auth",
            ["Channel Binding"] = "Channel Binding", ["ChannelBinding"] = "Channel Binding",
        };

    /// <summary>Leere Verbindungsdaten, die nachfolgend gesetzt werden.</summary>
    public PgConnectionStringBuilder()
    {
    }

    /// <summary>Zerlegt eine vorhandene Verbindungszeichenfolge.</summary>
    public PgConnectionStringBuilder(string connectionString)
    {
        // A null argument is replaced by an empty string before it reaches the ConnectionString
        // setter.
        ConnectionString = connectionString ?? string.Empty;
    }

    /// <summary>Liest oder setzt einen Wert unter seiner kanonischen Fassung; null entfernt ihn.</summary>
    public override object this[string keyword]
    {
        // Unknown keywords throw here through Schluessel, unlike ContainsKey, Remove and
        // TryGetValue, which answer false for them.
        get => base[Schluessel(keyword)];
        [param: AllowNull]
        set
        {
            // The keyword is made canonical first, so setting "Server" and later "Host" overwrites
            // one entry rather than storing two.
            var schluessel = Schluessel(keyword);
            if (value == null)
            {
                // Assigning null removes the entry, after which the typed property reads its
                // default again; no validation runs for removal.
                base.Remove(schluessel);
                return;
            }

            // Validation runs on the invariant-culture text before storing, so a rejected value
            // leaves the previous entry untouched. A bool true arrives as "True", which Wahrheit
            // accepts; keys without a case in Pruefe, such as Host, are stored unchecked.
            Pruefe(schluessel, Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
            // The original object is stored, not its text; readers convert it back through Text.
            base[schluessel] = value;
        }
    }

    /// <summary>Name des Postgres-Rechners.</summary>
    public string Host
    {
        get => Text("Host", "localhost");
        set => this["Host"] = value;
    }

    /// <summary>TCP-Port des Postgres-Rechners.</summary>
    public int Port
    {
        // Zahl parses the stored text, so an absent Port reads as 5432, and a stored one has
        // passed the 1 to 65535 check on write.
        get => Zahl("Port", 5432);
        set => this["Port"] = value;
    }

    /// <summary>Datenbankname.</summary>
    public string Database
    {
        get => Text("Database", string.Empty);
        set => this["Database"] = value;
    }

    /// <summary>Name der Postgres-Rolle.</summary>
    public string Username
    {
        get => Text("Username", string.Empty);
        set => this["Username"] = value;
    }

    /// <summary>Kennwort der Rolle.</summary>
    public string Password
    {
        get => Text("Password", string.Empty);
        set => this["Password"] = value;
    }

    /// <summary>TLS-Modus.</summary>
    public PgSslMode SslMode
    {
        // Parsing ignores case, so a stored "verifyfull" reads as VerifyFull; an absent key reads
        // as Prefer.
        get => Enum.Parse<PgSslMode>(Text("SSL Mode", "Prefer"), ignoreCase: true);
        // Stored as the member name; an undefined cast value turns into digits, which Pruefe
        // rejects.
        set => this["SSL Mode"] = value.ToString();
    }

    /// <summary>Zertifikat des Servers nicht prüfen.</summary>
    public bool TrustServerCertificate
    {
        // An absent key reads as false; Wahr also accepts the yes/no, on/off and 1/0 spellings.
        get => Wahr("Trust Server Certificate");
        set => this["Trust Server Certificate"] = value;
    }

    /// <summary>Frist für den Verbindungsaufbau.</summary>
    public int Timeout
    {
        get => Zahl("Timeout", 15);
        set => this["Timeout"] = value;
    }

    /// <summary>Frist für Befehle.</summary>
    public int CommandTimeout
    {
        get => Zahl("Command Timeout", 30);
        set => this["Command Timeout"] = value;
    }

    /// <summary>Verbindungen sammeln und wiederverwenden.</summary>
    public bool Pooling
    {
        // Pooling is the only boolean property here whose absence reads as true.
        get => Wahr("Pooling", vorgabe: true);
        set => this["Pooling"] = value;
    }

    /// <summary>Mindestgrösse des Sammelbehälters.</summary>
    public int MinPoolSize
    {
        // Each pool size is range-checked alone on write; Minimum not exceeding Maximum is only
        // enforced by PruefeGesamt, since either can be set first.
        get => Zahl("Minimum Pool Size", 0);
        set => this["Minimum Pool Size"] = value;
    }

    /// <summary>Obergrenze des Sammelbehälters.</summary>
    public int MaxPoolSize
    {
        get => Zahl("Maximum Pool Size", 100);
        set => this["Maximum Pool Size"] = value;
    }

    /// <summary>Lebensdauer einer unbenutzten Verbindung.</summary>
    public int ConnectionIdleLifetime
    {
        get => Zahl("Connection Idle Lifetime", 300);
        set => this["Connection Idle Lifetime"] = value;
    }

    /// <summary>Name, unter dem sich die Anwendung gegenüber Postgres anmeldet.</summary>
    public string ApplicationName
    {
        get => Text("Application Name", string.Empty);
        set => this["Application Name"] = value;
    }

    /// <summary>Schemata der Vorgabesuche.</summary>
    public string SearchPath
    {
        get => Text("Search Path", string.Empty);
        set => this["Search Path"] = value;
    }

    /// <summary>Fehlerdetails einbeziehen.</summary>
    public bool IncludeErrorDetail
    {
        get => Wahr("Include Error Detail");
        set => this["Include Error Detail"] = value;
    }

    /// <summary>Kennwort in der Verbindungszeichenfolge behalten.</summary>
    public bool PersistSecurityInfo
    {
        get => Wahr("Persist Security Info");
        set => this["Persist Security Info"] = value;
    }

    /// <summary>Erlaubte oder mit ! verbotene Anmeldeverfahren, durch Kommas getrennt.</summary>
    public string RequireAuth
    {
        // Returned as stored; PruefeVerfahren has checked its names on write, and Erlaubt and
        // AusdruecklichErlaubt interpret it.
        get => Text("Require Auth", string.Empty);
        set => this["Require Auth"] = value;
    }

    /// <summary>Kanal-Bindung für SCRAM.</summary>
    public PgChannelBinding ChannelBinding
    {
        get => Enum.Parse<PgChannelBinding>(Text("Channel Binding", "Prefer"), ignoreCase: true);
        set => this["Channel Binding"] = value.ToString();
    }

    /// <summary>
    /// Prüfungen über mehrere Schlüssel; einzelne Werte prüft bereits <see cref="this[string]"/>.
    /// </summary>
    internal void PruefeGesamt()
    {
        // Reads use defaults, so with only Minimum Pool Size=200 set, 200 is compared with the
        // default 100 and this throws. The checks run in order and the first failing one throws.
        if (MinPoolSize > MaxPoolSize)
        {
            throw new ArgumentException(
                $"Minimum Pool Size ({MinPoolSize}) darf nicht grösser sein als Maximum Pool Size ({MaxPoolSize}).");
        }

        // Trust Server Certificate only conflicts with the two verifying modes; with Require or a
        // lower mode it is accepted.
        if (TrustServerCertificate && SslMode is PgSslMode.VerifyCA or PgSslMode.VerifyFull)
        {
            throw new ArgumentException(
                $"Trust Server Certificate=true widerspricht SSL Mode={SslMode}: dort wird das Zertifikat immer geprüft.");
        }

        // Only Require conflicts, and only with Disable; Prefer binding or Allow mode still pass.
        if (ChannelBinding == PgChannelBinding.Require && SslMode == PgSslMode.Disable)
        {
            throw new ArgumentException(
                "Channel Binding=Require widerspricht SSL Mode=Disable: ohne TLS gibt es keinen Kanal, an den SCRAM sich binden könnte.");
        }

        // A comma anywhere in Host is rejected, e.g. "db1,db2".
        if (Host.Contains(',', StringComparison.Ordinal))
        {
            throw new NotSupportedException("Mehrere Rechner in Host werden noch nicht unterstützt.");
        }
    }

    /// <summary>Ob das Anmeldeverfahren nach <see cref="RequireAuth"/> zulässig ist.</summary>
    internal bool Erlaubt(string name)
    {
        var wert = RequireAuth;
        // An empty list allows every method.
        if (wert.Length == 0)
        {
            return true;
        }

        var verbot = false;
        var gefunden = false;
        foreach (var eintrag in wert.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // verbot is overwritten by each entry, so the result follows the last entry's sign;
            // PruefeVerfahren refuses mixed lists in the indexer, so for values stored through it
            // all entries share that sign.
            verbot = eintrag.StartsWith('!');
            var vergleich = verbot ? eintrag[1..] : eintrag;
            if (vergleich.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                gefunden = true;
            }
        }
        // With "!MD5,!Password" and name "GSS" nothing matches and the list forbids, so the result
        // is true; with "ScramSHA256" and name "md5" nothing matches in an allow list, so false.
        return verbot ? !gefunden : gefunden;
    }

    /// <summary>Ob das Anmeldeverfahren in <see cref="RequireAuth"/> ausdrücklich erlaubt ist.</summary>
    internal bool AusdruecklichErlaubt(string name)
    {
        var wert = RequireAuth;
        // An empty or forbid list never counts as explicit permission: "!MD5" yields false here
        // even for ScramSHA256, while Erlaubt would yield true.
        if (wert.Length == 0 || wert.TrimStart().StartsWith('!'))
        {
            return false;
        }

        return Erlaubt(name);
    }

    internal static string OhneKennwort(string zeichenfolge)
    {
        var builder = new PgConnectionStringBuilder(zeichenfolge);
        // The input comes back unchanged when Persist Security Info is true or no Password entry
        // was found to remove; otherwise the builder's rebuilt string without it is returned.
        if (builder.PersistSecurityInfo || !builder.Remove("Password") )
        {
            return zeichenfolge;
        }
        return builder.ConnectionString;
    }

    /// <summary>
    /// Keys arrive canonical, so aliases need no cases; any key without a case here, such as Host,
    /// Database or Search Path, passes unchecked.
    /// </summary>
    private static void Pruefe(string schluessel, string wert)
    {
        switch (schluessel)
        {
            case "Port":
                Bereich(schluessel, wert, 1, 65535);
                break;

            case "Timeout":
                // Timeout and Minimum Pool Size accept 0, while Maximum Pool Size and Connection
                // Idle Lifetime start at 1.
                Bereich(schluessel, wert, 0, 1024);
                break;

            case "Command Timeout":
                Bereich(schluessel, wert, 0, int.MaxValue);
                break;

            case "Minimum Pool Size":
                Bereich(schluessel, wert, 0, 1024);
                break;

            case "Maximum Pool Size":
                Bereich(schluessel, wert, 1, 1024);
                break;

            case "Connection Idle Lifetime":
                Bereich(schluessel, wert, 1, int.MaxValue);
                break;

            case "Trust Server Certificate":
            case "Pooling":
            case "Persist Security Info":
            case "Include Error Detail":
                Wahrheit(schluessel, wert);
                break;

            case "SSL Mode":
                // IsDefined drops numbers that match no member, and the int check also drops digit
                // strings such as "2" that do, so only member names pass.
                if (!Enum.TryParse<PgSslMode>(wert, ignoreCase: true, out var modus) || !Enum.IsDefined(modus)
                    || int.TryParse(wert, out _)) // .NET parst auch "2" für eine Aufzählung — in Schlüsseln nicht
                {
                    throw new ArgumentException(
                        $"SSL Mode={wert} ist ungültig; erlaubt sind Disable, Allow, Prefer, Require, VerifyCA und VerifyFull.");
                }
                break;

            case "Require Auth":
                PruefeVerfahren(wert);
                break;

            case "Channel Binding":
                // Same three-part test as SSL Mode, against the Channel Binding members.
                if (!Enum.TryParse<PgChannelBinding>(wert, ignoreCase: true, out var bindung) || !Enum.IsDefined(bindung)
                    || int.TryParse(wert, out _))
                {
                    throw new ArgumentException(
                        $"Channel Binding={wert} ist ungültig; erlaubt sind Disable, Prefer und Require.");
                }
                break;
        }
    }

    private static void PruefeVerfahren(string wert)
    {
        var verbote = 0;
        var gesamt = 0;
        // Empty pieces are dropped and pieces trimmed, so "MD5,,GSS" counts two entries.
        foreach (var roh in wert.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            gesamt++;
            var verbot = roh.StartsWith('!');
            verbote += verbot ? 1 : 0;
            var name = verbot ? roh[1..] : roh;
            // Each name, stripped of a leading !, must be one of Verfahren, ignoring case.
            if (Array.FindIndex(Verfahren, v => v.Equals(name, StringComparison.OrdinalIgnoreCase)) < 0)
            {
                throw new ArgumentException(
                    $"Require Auth: \"{name}\" ist kein Anmeldeverfahren; erlaubt sind {string.Join(", ", Verfahren)}.");
            }
        }
        // Mixing is found by counting: "!MD5,GSS" gives verbote 1 of gesamt 2 and throws, while
        // all-forbidden or all-allowed lists pass.
        if (verbote > 0 && verbote < gesamt)
        {
            throw new ArgumentException(
                $"Require Auth: erlaubte und verbotene Verfahren (mit !) lassen sich nicht mischen.");
        }
    }

    // ---- Auslesen ------------------------------------------------------------------------------
    //
    // Fehlt der Schlüssel, gilt die Vorgabe (bei `Host` beispielsweise "localhost").

    private string Text(string schluessel, string vorgabe)
    {
        // Reads by canonical key straight from the base store; a value whose conversion yields
        // null also falls back to the default.
        return base.TryGetValue(schluessel, out var gelesen)
            ? Convert.ToString(gelesen, CultureInfo.InvariantCulture) ?? vorgabe
            : vorgabe;
    }

    private bool Wahr(string schluessel, bool vorgabe = false)
    {
        // The default goes through the same spelling check as stored text, so a stored "off" and
        // an absent key both read false when vorgabe is false.
        return Wahrheit(schluessel, Text(schluessel, vorgabe ? "true" : "false"));
    }

    private int Zahl(string schluessel, int vorgabe)
    {
        // Invariant parsing matches the check in Bereich, so stored numbers read back as written;
        // the default is formatted to text first to share the same path.
        return int.Parse(
            Text(schluessel, vorgabe.ToString(CultureInfo.InvariantCulture)),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture);
    }

    private static void Bereich(string schluessel, string wert, int von, int bis)
    {
        // One test covers both non-numeric text and out-of-range numbers; Port "70000" parses but
        // exceeds 65535 and throws.
        if (!int.TryParse(wert, NumberStyles.Integer, CultureInfo.InvariantCulture, out var zahl) || zahl < von || zahl > bis)
        {
            // An upper bound of int.MaxValue stands for no real limit, so the message then names
            // only the lower bound.
            throw new ArgumentException(
                bis == int.MaxValue
                    ? $"{schluessel} muss eine ganze Zahl ab {von} sein, nicht \"{wert}\"."
                    : $"{schluessel} muss eine ganze Zahl von {von} bis {bis} sein, nicht \"{wert}\".");
        }
    }

    private static bool Wahrheit(string schluessel, string wert)
    {
        // Upper-casing invariantly makes the match case-insensitive, so "Yes" and "yes" both give
        // true; anything else, including empty text, throws.
        return wert.ToUpperInvariant() switch
        {
            "TRUE" or "YES" or "ON" or "1" => true,
            "FALSE" or "NO" or "OFF" or "0" => false,
            _ => throw new ArgumentException($"{schluessel}={wert} ist ungültig; erlaubt sind true und false."),
        };
    }

    // ---- Schlüssel -----------------------------------------------------------------------------

    /// <summary>Übersetzt den Schlüssel auf die kanonische Fassung; wirft bei einem unbekannten Schlüssel.</summary>
    internal static string Schluessel(string keyword)
    {
        // Lookup ignores case, so "server" and "SERVER" both become Host.
        return Synonyme.TryGetValue(keyword, out var schluessel)
            ? schluessel
            : throw new ArgumentException($"Der Schlüssel \"{keyword}\" wird nicht unterstützt.", nameof(keyword));
    }

    /// <inheritdoc/>
    public override bool ContainsKey(string keyword)
    {
        // Unknown keywords answer false instead of throwing.
        return Synonyme.TryGetValue(keyword, out var fassung) && base.ContainsKey(fassung);
    }

    /// <inheritdoc/>
    public override bool Remove(string keyword)
    {
        return Synonyme.TryGetValue(keyword, out var fassung) && base.Remove(fassung);
    }

    /// <inheritdoc/>
    public override bool TryGetValue(string keyword, [MaybeNullWhen(false)] out object value)
    {
        // Assigned first because the && may skip base.TryGetValue, and the out parameter must be
        // set on every path.
        value = null;
        return Synonyme.TryGetValue(keyword, out var fassung) && base.TryGetValue(fassung, out value);
    }
}
