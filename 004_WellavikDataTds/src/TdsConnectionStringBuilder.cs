using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Wellavik.Data.Tds;

/// <summary>
/// Verbindungszeichenfolge für SQL Server mit festen Schlüsseln und ihren gleichbedeutenden Schreibweisen.
/// </summary>
public sealed class TdsConnectionStringBuilder : DbConnectionStringBuilder
{
    /// <summary>Der Port eines Servers ohne Port- und Instanzangabe.</summary>
    private const int Standardport = 1433;

    // Je Schlüssel genau eine kanonische Fassung. Zwei Schlüssel, die dasselbe bedeuten
    // (z. B. Server und Data Source), sind dadurch für die Prüfungen unten dieselben Schlüssel.
    private static readonly Dictionary<string, string> Synonyme =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Data Source"] = "Data Source", ["Server"] = "Data Source", ["Address"] = "Data Source",
            ["Addr"] = "Data Source", ["Network Address"] = "Data Source",
            ["Initial Catalog"] = "Initial Catalog", ["Database"] = "Initial Catalog",
            ["User ID"] = "User ID", ["UID"] = "User ID", ["User"] = "User ID", ["UserID"] = "User ID",
            ["Password"] = "Password", ["PWD"] = "Password",
            ["Integrated Security"] = "Integrated Security", ["Trusted_Connection"] = "Integrated Security",
            ["Application Name"] = "Application Name", ["App"] = "Application Name", ["ApplicationName"] = "Application Name",
            ["Failover Partner"] = "Failover Partner", ["FailoverPartner"] = "Failover Partner",
            ["Host Name In Certificate"] = "Host Name In Certificate", ["HostNameInCertificate"] = "Host Name In Certificate",
            ["Server Certificate"] = "Server Certificate", ["ServerCertificate"] = "Server Certificate",
            ["Server SPN"] = "Server SPN", ["ServerSPN"] = "Server SPN",
            ["Connect Timeout"] = "Connect Timeout", ["Connection Timeout"] = "Connect Timeout", ["Timeout"] = "Connect Timeout",
            ["Command Timeout"] = "Command Timeout", ["CommandTimeout"] = "Command Timeout",
            ["Connect Retry Count"] = "Connect Retry Count", ["ConnectRetryCount"] = "Connect Retry Count",
            ["Connect Retry Interval"] = "Connect Retry Interval", ["ConnectRetryInterval"] = "Connect Retry Interval",
            ["Packet Size"] = "Packet Size", ["PacketSize"] = "Packet Size",
            ["Min Pool Size"] = "Min Pool Size", ["MinPoolSize"] = "Min Pool Size",
            ["Max Pool Size"] = "Max Pool Size", ["MaxPoolSize"] = "Max Pool Size",
            ["Load Balance Timeout"] = "Load Balance Timeout", ["Connection Lifetime"] = "Load Balance Timeout",
            ["Pooling"] = "Pooling",
            ["Enlist"] = "Enlist",
            ["Multiple Active Result Sets"] = "Multiple Active Result Sets", ["MultipleActiveResultSets"] = "Multiple Active Result Sets",
            ["Trust Server Certificate"] = "Trust Server Certificate", ["TrustServerCertificate"] = "Trust Server Certificate",
            ["Encrypt"] = "Encrypt",
            ["Application Intent"] = "Application Intent", ["ApplicationIntent"] = "Application Intent",
            ["Authentication"] = "Authentication",
            ["Column Encryption Setting"] = "Column Encryption Setting",
            ["Persist Security Info"] = "Persist Security Info", ["PersistSecurityInfo"] = "Persist Security Info",
        };

    /// <summary>Leere Verbindungsdaten, die nachfolgend gesetzt werden.</summary>
    public TdsConnectionStringBuilder()
    {
    }

    /// <summary>Zerlegt eine vorhandene Verbindungszeichenfolge.</summary>
    public TdsConnectionStringBuilder(string? connectionString)
    {
        // A null string is treated as empty, leaving the builder without keys.
        ConnectionString = connectionString ?? string.Empty;
    }

    /// <summary>Liest oder setzt einen Wert unter seiner kanonischen Fassung; null entfernt ihn.</summary>
    public override object this[string keyword]
    {
        get => base[Schluessel(keyword)];
        [param: AllowNull]
        set
        {
            var schluessel = Schluessel(keyword);
            if (value == null)
            {
                base.Remove(schluessel);
                return;
            }
            Pruefe(schluessel, Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
            base[schluessel] = value;
        }
    }

    /// <summary>Der Server: <c>rechner</c>, <c>rechner,port</c>, <c>rechner\instanz</c> oder eine Named Pipe.</summary>
    public string DataSource { get => Text("Data Source"); set => this["Data Source"] = value; }

    /// <summary>Die Datenbank der Anmeldung.</summary>
    public string InitialCatalog { get => Text("Initial Catalog"); set => this["Initial Catalog"] = value; }

    /// <summary>Der SQL-Anmeldename.</summary>
    public string UserID { get => Text("User ID"); set => this["User ID"] = value; }

    /// <summary>Das Kennwort der Anmeldung.</summary>
    public string Password { get => Text("Password"); set => this["Password"] = value; }

    /// <summary>Der Name, unter dem sich die Anwendung anmeldet.</summary>
    public string ApplicationName { get => Text("Application Name"); set => this["Application Name"] = value; }

    /// <summary>Der Spiegelpartner, an den beim Ausfall des Servers gewechselt wird.</summary>
    public string FailoverPartner { get => Text("Failover Partner"); set => this["Failover Partner"] = value; }

    /// <summary>Der im Zertifikat erwartete Rechnername.</summary>
    public string HostNameInCertificate { get => Text("Host Name In Certificate"); set => this["Host Name In Certificate"] = value; }

    /// <summary>Der Pfad des erwarteten Serverzertifikats.</summary>
    public string ServerCertificate { get => Text("Server Certificate"); set => this["Server Certificate"] = value; }

    /// <summary>Der SPN des Servers für die Windows-Anmeldung.</summary>
    public string ServerSpn { get => Text("Server SPN"); set => this["Server SPN"] = value; }

    /// <summary>Frist für den Verbindungsaufbau in Sekunden; 0 unbegrenzt.</summary>
    public int ConnectTimeout { get => Zahl("Connect Timeout", 15); set => this["Connect Timeout"] = value; }

    /// <summary>Frist für Befehle in Sekunden; 0 unbegrenzt.</summary>
    public int CommandTimeout { get => Zahl("Command Timeout", 30); set => this["Command Timeout"] = value; }

    /// <summary>Versuche, eine abgebrochene Sitzung wiederherzustellen; 0 schaltet es ab.</summary>
    public int ConnectRetryCount { get => Zahl("Connect Retry Count", 1); set => this["Connect Retry Count"] = value; }

    /// <summary>Sekunden zwischen den Wiederherstellungsversuchen.</summary>
    public int ConnectRetryInterval { get => Zahl("Connect Retry Interval", 10); set => this["Connect Retry Interval"] = value; }

    /// <summary>Die gewünschte Paketgröße in Byte.</summary>
    public int PacketSize { get => Zahl("Packet Size", 8000); set => this["Packet Size"] = value; }

    /// <summary>Mindestgröße des Pools.</summary>
    public int MinPoolSize { get => Zahl("Min Pool Size", 0); set => this["Min Pool Size"] = value; }

    /// <summary>Obergrenze des Pools.</summary>
    public int MaxPoolSize { get => Zahl("Max Pool Size", 100); set => this["Max Pool Size"] = value; }

    /// <summary>Lebensdauer einer Poolverbindung in Sekunden; 0 unbegrenzt.</summary>
    public int LoadBalanceTimeout { get => Zahl("Load Balance Timeout", 0); set => this["Load Balance Timeout"] = value; }

    /// <summary>Windows-Anmeldung.</summary>
    public bool IntegratedSecurity { get => Wahr("Integrated Security"); set => this["Integrated Security"] = value; }

    /// <summary>Verbindungen sammeln und wiederverwenden.</summary>
    public bool Pooling { get => Wahr("Pooling", vorgabe: true); set => this["Pooling"] = value; }

    /// <summary>In die laufende Transaktion (System.Transactions) eintragen.</summary>
    public bool Enlist { get => Wahr("Enlist", vorgabe: true); set => this["Enlist"] = value; }

    /// <summary>Mehrere offene Leser je Verbindung (MARS).</summary>
    public bool MultipleActiveResultSets { get => Wahr("Multiple Active Result Sets"); set => this["Multiple Active Result Sets"] = value; }

    /// <summary>Zertifikat des Servers nicht prüfen.</summary>
    public bool TrustServerCertificate { get => Wahr("Trust Server Certificate"); set => this["Trust Server Certificate"] = value; }

    /// <summary>Persist Security Info: das Kennwort bleibt nach dem Öffnen in der Zeichenfolge.</summary>
    public bool PersistSecurityInfo { get => Wahr("Persist Security Info"); set => this["Persist Security Info"] = value; }

    /// <summary>Die Spaltenverschlüsselung (Column Encryption Setting=Enabled).</summary>
    internal bool SpaltenverschluesselungAn => Aufzaehlung("Column Encryption Setting", TdsConnectionColumnEncryptionSetting.Disabled) == TdsConnectionColumnEncryptionSetting.Enabled;

    /// <summary>Die Verschlüsselung der Leitung.</summary>
    public TdsEncrypt Encrypt
    {
        get => Verschluesselung(Text("Encrypt", nameof(TdsEncrypt.Optional)));
        set => this["Encrypt"] = value.ToString();
    }

    /// <summary>Lesen oder Schreiben (Application Intent).</summary>
    public TdsApplicationIntent ApplicationIntent
    {
        get => Aufzaehlung("Application Intent", TdsApplicationIntent.ReadWrite);
        set => this["Application Intent"] = value.ToString();
    }

    /// <summary>Die Anmeldeart (Authentication).</summary>
    public TdsAuthentication AuthenticationMethod
    {
        get => Aufzaehlung("Authentication", TdsAuthentication.NotSpecified);
        set => this["Authentication"] = value.ToString();
    }

    /// <summary>Die Anmeldeart, wie <see cref="AuthenticationMethod"/>.</summary>
    public TdsAuthentication Authentication { get => AuthenticationMethod; set => AuthenticationMethod = value; }

    /// <summary>
    /// Prüft, was mehrere Schlüssel betrifft (wie PruefeGesamt der anderen Treiber); unbekannte Schlüssel
    /// und einzelne Werte weist schon <see cref="this[string]"/> ab.
    /// </summary>
    internal void PruefeUnterstuetzt()
    {
        if (MinPoolSize > MaxPoolSize)
            throw new ArgumentException($"Min Pool Size ({MinPoolSize}) darf nicht grösser sein als Max Pool Size ({MaxPoolSize}).");
    }

    /// <summary>Die Zeichenfolge ohne Kennwort (außer mit Persist Security Info).</summary>
    internal static string OhneKennwort(string zeichenfolge)
    {
        var builder = new TdsConnectionStringBuilder(zeichenfolge);
        // Without a stored password the input comes back unchanged.
        if (builder.PersistSecurityInfo || !builder.Remove("Password"))
            return zeichenfolge;
        return builder.ConnectionString;
    }

    /// <summary>
    /// Die Named Pipe einer Adresse <c>np:\\rechner\pipe\name</c> oder <c>\\rechner\pipe\name</c>;
    /// <c>null</c>, wenn die Adresse keine Pipe nennt.
    /// </summary>
    internal static (string Rechner, string Name)? Pipe(string datenquelle)
    {
        var a = datenquelle.Trim();
        if (a.StartsWith("np:", StringComparison.OrdinalIgnoreCase)) a = a[3..].TrimStart();
        if (!a.StartsWith(@"\\", StringComparison.Ordinal)) return null;
        var teile = a[2..].Split('\\', 3);
        if (teile.Length < 3 || teile[0].Length == 0 || !teile[1].Equals("pipe", StringComparison.OrdinalIgnoreCase) || teile[2].Length == 0)
            throw new ArgumentException($"Die Named Pipe \"{datenquelle}\" ist ungültig; erwartet wird \\\\rechner\\pipe\\name.");
        return (teile[0], teile[2]);
    }

    /// <summary>
    /// Rechner, Port und Instanz einer TCP-Adresse (<c>[tcp:]rechner[\instanz][,port]</c>). Ohne Port und
    /// Instanz gilt 1433; mit Instanz ohne Port bleibt der Port offen (der SQL Browser nennt ihn).
    /// </summary>
    internal static (string rechner, int? port, string? instanz) Ziel(string datenquelle)
    {
        var a = datenquelle.Trim();
        if (a.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)) a = a[4..].TrimStart();
        int? port = null;
        var komma = a.LastIndexOf(',');
        if (komma >= 0)
        {
            var text = a[(komma + 1)..].Trim();
            if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var p) || p is < 1 or > 65535)
                throw new ArgumentException($"Der Port \"{text}\" in \"{datenquelle}\" ist ungültig; erlaubt ist 1 bis 65535.");
            port = p;
            a = a[..komma].Trim();
        }
        string? instanz = null;
        var strich = a.IndexOf('\\');
        if (strich >= 0)
        {
            instanz = a[(strich + 1)..].Trim();
            a = a[..strich].Trim();
            if (instanz.Length == 0 || instanz.Contains('\\'))
                throw new ArgumentException($"Die Instanz in \"{datenquelle}\" ist ungültig.");
        }
        if (a.Length == 0)
            throw new ArgumentException($"Die Adresse \"{datenquelle}\" nennt keinen Rechner.");
        return (a, port ?? (instanz is null ? Standardport : null), instanz);
    }

    /// <summary>Rechner, Port und Instanz von <see cref="DataSource"/>.</summary>
    internal (string rechner, int? port, string? instanz) Ziel() => Ziel(DataSource);

    /// <summary>
    /// Die Adresse mit <paramref name="port"/>, wenn sie keinen Port nennt. Eine benannte Instanz und
    /// eine Named Pipe bleiben, wie sie sind: ohne Port fragt der Treiber den SQL Browser.
    /// </summary>
    internal static string MitStandardport(string datenquelle, int port)
        => datenquelle.Trim().Length == 0 || datenquelle.Contains(',') || datenquelle.Contains('\\')
            ? datenquelle
            : datenquelle + "," + port.ToString(CultureInfo.InvariantCulture);

    private static void Pruefe(string schluessel, string wert)
    {
        switch (schluessel)
        {
            case "Connect Timeout":
            case "Command Timeout":
            case "Load Balance Timeout":
            case "Min Pool Size":
                Bereich(schluessel, wert, 0, int.MaxValue);
                break;
            case "Max Pool Size":
                Bereich(schluessel, wert, 1, int.MaxValue);
                break;
            case "Connect Retry Count":
                Bereich(schluessel, wert, 0, 255);
                break;
            case "Connect Retry Interval":
                Bereich(schluessel, wert, 1, 60);
                break;
            case "Packet Size":
                Bereich(schluessel, wert, 512, 32768);
                break;
            case "Integrated Security":
            case "Pooling":
            case "Enlist":
            case "Multiple Active Result Sets":
            case "Trust Server Certificate":
            case "Persist Security Info":
                Wahrheit(schluessel, wert);
                break;
            case "Encrypt":
                Verschluesselung(wert);
                break;
            case "Authentication":
                Aufzaehlung<TdsAuthentication>(schluessel, wert);
                break;
            case "Application Intent":
                Aufzaehlung<TdsApplicationIntent>(schluessel, wert);
                break;
            case "Column Encryption Setting":
                Aufzaehlung<TdsConnectionColumnEncryptionSetting>(schluessel, wert);
                break;
        }
    }

    // ---- Auslesen ------------------------------------------------------------------------------

    private string Text(string schluessel, string vorgabe = "")
        => base.TryGetValue(schluessel, out var gelesen)
            ? Convert.ToString(gelesen, CultureInfo.InvariantCulture) ?? vorgabe
            : vorgabe;

    private bool Wahr(string schluessel, bool vorgabe = false)
        => Wahrheit(schluessel, Text(schluessel, vorgabe ? "true" : "false"));

    private int Zahl(string schluessel, int vorgabe)
        => int.Parse(Text(schluessel, vorgabe.ToString(CultureInfo.InvariantCulture)), NumberStyles.Integer, CultureInfo.InvariantCulture);

    private T Aufzaehlung<T>(string schluessel, T vorgabe) where T : struct, Enum
        => base.TryGetValue(schluessel, out var gelesen) ? Aufzaehlung<T>(schluessel, Convert.ToString(gelesen, CultureInfo.InvariantCulture) ?? string.Empty) : vorgabe;

    private static T Aufzaehlung<T>(string schluessel, string wert) where T : struct, Enum
    {
        // Mit oder ohne Leerzeichen geschrieben („Active Directory Password“). .NET parst auch "2" für
        // eine Aufzählung — in Schlüsseln nicht.
        if (!Enum.TryParse<T>(wert.Replace(" ", string.Empty, StringComparison.Ordinal), ignoreCase: true, out var ergebnis)
            || !Enum.IsDefined(ergebnis) || int.TryParse(wert, out _))
            throw new ArgumentException($"{schluessel}={wert} ist ungültig; erlaubt sind {string.Join(", ", Enum.GetNames<T>())}.");
        return ergebnis;
    }

    /// <summary>Encrypt: true/yes/1/Mandatory, false/no/0/Optional oder Strict.</summary>
    private static TdsEncrypt Verschluesselung(string wert) => wert.Trim().ToUpperInvariant() switch
    {
        "TRUE" or "YES" or "1" or "MANDATORY" => TdsEncrypt.Mandatory,
        "FALSE" or "NO" or "0" or "OPTIONAL" => TdsEncrypt.Optional,
        "STRICT" => TdsEncrypt.Strict,
        _ => throw new ArgumentException($"Encrypt={wert} ist ungültig; erlaubt sind Optional (false), Mandatory (true) und Strict."),
    };

    private static void Bereich(string schluessel, string wert, int von, int bis)
    {
        if (!int.TryParse(wert, NumberStyles.Integer, CultureInfo.InvariantCulture, out var zahl) || zahl < von || zahl > bis)
            throw new ArgumentException(bis == int.MaxValue
                ? $"{schluessel} muss eine ganze Zahl ab {von} sein, nicht \"{wert}\"."
                : $"{schluessel} muss eine ganze Zahl von {von} bis {bis} sein, nicht \"{wert}\".");
    }

    private static bool Wahrheit(string schluessel, string wert) => wert.Trim().ToUpperInvariant() switch
    {
        "TRUE" or "YES" or "1" => true,
        "FALSE" or "NO" or "0" => false,
        // Integrated Security=SSPI ist die Windows-Schreibweise für true.
        "SSPI" when schluessel == "Integrated Security" => true,
        _ => throw new ArgumentException($"{schluessel}={wert} ist ungültig; erlaubt sind true und false."),
    };

    // ---- Schlüssel -----------------------------------------------------------------------------

    /// <summary>Übersetzt den Schlüssel auf die kanonische Fassung; wirft bei einem unbekannten Schlüssel.</summary>
    internal static string Schluessel(string keyword)
        => Synonyme.TryGetValue(keyword.Trim(), out var schluessel)
            ? schluessel
            : throw new ArgumentException($"Der Schlüssel \"{keyword}\" wird nicht unterstützt.", nameof(keyword));

    /// <inheritdoc/>
    public override bool ContainsKey(string keyword)
        => Synonyme.TryGetValue(keyword, out var fassung) && base.ContainsKey(fassung);

    /// <inheritdoc/>
    public override bool Remove(string keyword)
        => Synonyme.TryGetValue(keyword, out var fassung) && base.Remove(fassung);

    /// <inheritdoc/>
    public override bool TryGetValue(string keyword, [MaybeNullWhen(false)] out object value)
    {
        value = null;
        return Synonyme.TryGetValue(keyword, out var fassung) && base.TryGetValue(fassung, out value);
    }
}
