/*
 * Builds and reads MySQL or MariaDB connection strings on top of DbConnectionStringBuilder. Every
 * keyword given to the indexer, ContainsKey, Remove or TryGetValue is first mapped through the
 * synonym table to one canonical name, so the base dictionary only ever holds canonical keys. The
 * indexer throws on an unknown keyword, while the other three return false. A set value is checked
 * against rules for its canonical key before it is stored, and null removes the key. Typed
 * properties read through Text, Zahl and Wahr, which fall back to a default when the key is
 * absent, so defaults never show up in ConnectionString.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Wellavik.Data.MySql;

/// <summary>
/// Verbindungszeichenfolge von MySQL oder MariaDB. Schlüssel werden über ihre Synonyme auf einen
/// einheitlichen Namen abgebildet und beim Setzen geprüft; ein Schlüssel, der nicht vorkommt, hat seinen
/// Vorgabewert, der erst beim Lesen genommen wird.
/// </summary>
public sealed class MySqlConnectionStringBuilder : DbConnectionStringBuilder
{
    /// <summary>
    /// Die Schlüssel, die die Bibliothek kennt, mit ihren Synonymen.
    /// </summary>
    private static readonly Dictionary<string, string> Synonyme = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Server"] = "Server",
        ["Host"] = "Server",
        ["Data Source"] = "Server",
        ["DataSource"] = "Server",
        ["Address"] = "Server",
        ["Addr"] = "Server",
        ["Network Address"] = "Server",
        ["Port"] = "Port",
        ["User ID"] = "User ID",
        ["UserID"] = "User ID",
        ["Username"] = "User ID",
        ["Uid"] = "User ID",
        ["User name"] = "User ID",
        ["User"] = "User ID",
        ["Password"] = "Password",
        ["pwd"] = "Password",
        ["Database"] = "Database",
        ["Initial Catalog"] = "Database",
        ["SSL Mode"] = "SSL Mode",
        ["SslMode"] = "SSL Mode",
        ["Connection Timeout"] = "Connection Timeout",
        ["ConnectionTimeout"] = "Connection Timeout",
        ["Connect Timeout"] = "Connection Timeout",
        ["Default Command Timeout"] = "Default Command Timeout",
        ["DefaultCommandTimeout"] = "Default Command Timeout",
        ["Command Timeout"] = "Default Command Timeout",
        ["Pooling"] = "Pooling",
        ["Minimum Pool Size"] = "Minimum Pool Size",
        ["Min Pool Size"] = "Minimum Pool Size",
        ["MinimumPoolSize"] = "Minimum Pool Size",
        ["minpoolsize"] = "Minimum Pool Size",
        ["Maximum Pool Size"] = "Maximum Pool Size",
        ["Max Pool Size"] = "Maximum Pool Size",
        ["MaximumPoolSize"] = "Maximum Pool Size",
        ["maxpoolsize"] = "Maximum Pool Size",
        ["Connection Idle Timeout"] = "Connection Idle Timeout",
        ["ConnectionIdleTimeout"] = "Connection Idle Timeout",
        ["Application Name"] = "Application Name",
        ["ApplicationName"] = "Application Name",
        ["Character Set"] = "Character Set",
        ["CharSet"] = "Character Set",
        ["CharacterSet"] = "Character Set",
        ["Allow Public Key Retrieval"] = "Allow Public Key Retrieval",
        ["AllowPublicKeyRetrieval"] = "Allow Public Key Retrieval",
        ["Server RSA Public Key File"] = "Server RSA Public Key File",
        ["ServerRsaPublicKeyFile"] = "Server RSA Public Key File",
        ["Allow User Variables"] = "Allow User Variables",
        ["AllowUserVariables"] = "Allow User Variables",
        ["Allow Zero DateTime"] = "Allow Zero DateTime",
        ["AllowZeroDateTime"] = "Allow Zero DateTime",
        ["Convert Zero DateTime"] = "Convert Zero DateTime",
        ["ConvertZeroDateTime"] = "Convert Zero DateTime",
        ["Use Affected Rows"] = "Use Affected Rows",
        ["UseAffectedRows"] = "Use Affected Rows",
        ["GuidFormat"] = "GuidFormat",
        ["Guid Format"] = "GuidFormat",
        ["Treat Tiny As Boolean"] = "Treat Tiny As Boolean",
        ["TreatTinyAsBoolean"] = "Treat Tiny As Boolean",
        ["Allow Multi Statements"] = "Allow Multi Statements",
        ["AllowMultiStatements"] = "Allow Multi Statements",
        ["Persist Security Info"] = "Persist Security Info",
        ["PersistSecurityInfo"] = "Persist Security Info",
        ["Allow Load Local Infile"] = "Allow Load Local Infile",
        ["AllowLoadLocalInfile"] = "Allow Load Local Infile",
    };

    /// <summary>Die leere Zeichenfolge.</summary>
    public MySqlConnectionStringBuilder()
    {
    }

    /// <summary>Eine Verbindungszeichenfolge wird in ihre Schlüssel zerlegt.</summary>
    public MySqlConnectionStringBuilder(string connectionString)
    {
        // Assigning ConnectionString makes the base class parse the text and set each pair through
        // the overridden indexer, so synonyms are mapped and each value is checked; an invalid
        // value throws here.
        ConnectionString = connectionString ?? string.Empty;
    }

    /// <inheritdoc />
    [AllowNull]
    public override object this[string keyword]
    {
        get
        {
            // An unknown keyword throws in Schluessel before the lookup, and a known but absent
            // key makes the base getter throw, which is why the typed properties read through
            // TryGetValue in Text instead.
            return base[Schluessel(keyword)];
        }
        set
        {
            // Because the name is resolved first, synonyms share one entry: setting "Uid" and then
            // "User" overwrites the same "User ID" value.
            var schluessel = Schluessel(keyword);
            // Null means remove and skips validation, which is what the AllowNull attribute on the
            // indexer permits.
            if (value is null)
            {
                base.Remove(schluessel);
                return;
            }

            // The check runs on the invariant text, so the int 3306 and the string "3306" are
            // checked alike, and a bool true becomes "True", which Wahrheit accepts after
            // upper-casing.
            Pruefe(schluessel, Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
            // The value is stored only after Pruefe returns, so a failed check leaves the previous
            // value in place; the original object is stored, not its text.
            base[schluessel] = value;
        }
    }

    /// <inheritdoc />
    public override bool ContainsKey(string keyword)
    {
        // An unknown keyword gives false here instead of the exception the indexer throws.
        return Synonyme.TryGetValue(keyword, out var schluessel) && base.ContainsKey(schluessel);
    }

    /// <inheritdoc />
    public override bool Remove(string keyword)
    {
        return Synonyme.TryGetValue(keyword, out var schluessel) && base.Remove(schluessel);
    }

    /// <inheritdoc />
    public override bool TryGetValue(string keyword, [MaybeNullWhen(false)] out object value)
    {
        // value must be assigned first because a failed synonym lookup short-circuits past
        // base.TryGetValue.
        value = null;
        return Synonyme.TryGetValue(keyword, out var schluessel) && base.TryGetValue(schluessel, out value);
    }

    /// <summary>Der Rechner; Standard localhost.</summary>
    public string Server
    {
        get => Text("Server", "localhost");
        // Property setters go through the indexer, so they get the same validation, and assigning
        // null removes the key.
        set => this["Server"] = value;
    }

    /// <summary>Der Port; Standard 3306.</summary>
    public int Port
    {
        get => Zahl("Port", 3306);
        set => this["Port"] = value;
    }

    /// <summary>Die Benutzerkennung.</summary>
    public string UserID
    {
        get => Text("User ID", string.Empty);
        set => this["User ID"] = value;
    }

    /// <summary>Das Kennwort.</summary>
    public string Password
    {
        get => Text("Password", string.Empty);
        set => this["Password"] = value;
    }

    /// <summary>Die Datenbank.</summary>
    public string Database
    {
        get => Text("Database", string.Empty);
        set => this["Database"] = value;
    }

    /// <summary>Der SSL-Modus; Vorgabe <see cref="MySqlSslMode"/> Preferred.</summary>
    public MySqlSslMode SslMode
    {
        // Set stores the member name, and Pruefe accepts only defined names, so a stored value
        // always parses here; when the key is absent the default "Preferred" is parsed instead.
        get => Enum.Parse<MySqlSslMode>(Text("SSL Mode", "Preferred"), ignoreCase: true);
        set => this["SSL Mode"] = value.ToString();
    }

    /// <summary>Die Zeitspanne beim Verbinden; Vorgabe 15.</summary>
    public int ConnectionTimeout
    {
        get => Zahl("Connection Timeout", 15);
        set => this["Connection Timeout"] = value;
    }

    /// <summary>Die Vorgabe-Zeitspanne eines Befehls; Vorgabe 30.</summary>
    public int DefaultCommandTimeout
    {
        get => Zahl("Default Command Timeout", 30);
        set => this["Default Command Timeout"] = value;
    }

    /// <summary>Ob Verbindungen in einem Pool gehalten werden.</summary>
    public bool Pooling
    {
        get => Wahr("Pooling", true);
        set => this["Pooling"] = value;
    }

    /// <summary>Die kleinste Zahl der Verbindungen im Pool.</summary>
    public int MinimumPoolSize
    {
        // Each pool size is range-checked on its own when set; the rule that the minimum must not
        // exceed the maximum is checked only in PruefeGesamt.
        get => Zahl("Minimum Pool Size", 0);
        set => this["Minimum Pool Size"] = value;
    }

    /// <summary>Die grösste Zahl der Verbindungen im Pool.</summary>
    public int MaximumPoolSize
    {
        get => Zahl("Maximum Pool Size", 100);
        set => this["Maximum Pool Size"] = value;
    }

    /// <summary>Die Zeitspanne, nach der eine ungenutzte Verbindung gekappt wird; Vorgabe 180.</summary>
    public int ConnectionIdleTimeout
    {
        get => Zahl("Connection Idle Timeout", 180);
        set => this["Connection Idle Timeout"] = value;
    }

    /// <summary>Der Anwendungsname.</summary>
    public string ApplicationName
    {
        get => Text("Application Name", string.Empty);
        set => this["Application Name"] = value;
    }

    /// <summary>Der Zeichensatz; nur utf8mb4 wird angenommen.</summary>
    public string CharacterSet
    {
        // The empty default means no character set was given, and Pruefe accepts either empty text
        // or utf8mb4.
        get => Text("Character Set", string.Empty);
        set => this["Character Set"] = value;
    }

    /// <summary>Ob der öffentliche Schlüssel des Rechners angefordert werden darf.</summary>
    public bool AllowPublicKeyRetrieval
    {
        get => Wahr("Allow Public Key Retrieval", false);
        set => this["Allow Public Key Retrieval"] = value;
    }

    /// <summary>Eine Datei mit dem öffentlichen RSA-Schlüssel des Rechners.</summary>
    public string ServerRsaPublicKeyFile
    {
        get => Text("Server RSA Public Key File", string.Empty);
        set => this["Server RSA Public Key File"] = value;
    }

    /// <summary>Ob Benutzervariablen erlaubt sind.</summary>
    public bool AllowUserVariables
    {
        get => Wahr("Allow User Variables", false);
        set => this["Allow User Variables"] = value;
    }

    /// <summary>Ob „0000-00-00" als Zeitstempel erlaubt ist.</summary>
    public bool AllowZeroDateTime
    {
        get => Wahr("Allow Zero DateTime", false);
        set => this["Allow Zero DateTime"] = value;
    }

    /// <summary>Ob Null-Zeitstempel umgewandelt werden.</summary>
    public bool ConvertZeroDateTime
    {
        get => Wahr("Convert Zero DateTime", false);
        set => this["Convert Zero DateTime"] = value;
    }

    /// <summary>Die Anzahl der betroffenen Zeilen statt der gefundenen.</summary>
    public bool UseAffectedRows
    {
        get => Wahr("Use Affected Rows", false);
        set => this["Use Affected Rows"] = value;
    }

    /// <summary>„tinyint(1)" als Wahrheit zurückgeben.</summary>
    public bool TreatTinyAsBoolean
    {
        get => Wahr("Treat Tiny As Boolean", true);
        set => this["Treat Tiny As Boolean"] = value;
    }

    /// <summary>Das Format, in dem Guid-Werte behandelt werden; Vorgabe Default.</summary>
    public MySqlGuidFormat GuidFormat
    {
        get => Enum.Parse<MySqlGuidFormat>(Text("GuidFormat", "Default"), ignoreCase: true);
        // Stored as the member name, like SslMode, so reading it back is a case-insensitive name
        // parse.
        set => this["GuidFormat"] = value.ToString();
    }

    /// <summary>Mitteilungen mit mehr als einer Anweisung.</summary>
    public bool AllowMultiStatements
    {
        // Unlike most flags here, this one defaults to true, as do Pooling and TreatTinyAsBoolean.
        get => Wahr("Allow Multi Statements", true);
        set => this["Allow Multi Statements"] = value;
    }

    /// <summary>Ob das Kennwort in der Verbindungszeichenfolge bleibt (Vorgabe <c>False</c>, siehe <see cref="OhneKennwort"/>).</summary>
    public bool PersistSecurityInfo
    {
        get => Wahr("Persist Security Info", false);
        set => this["Persist Security Info"] = value;
    }

    /// <summary>Ob der Server mit LOAD DATA LOCAL Daten dieses Prozesses anfordern darf.</summary>
    public bool AllowLoadLocalInfile
    {
        get => Wahr("Allow Load Local Infile", false);
        set => this["Allow Load Local Infile"] = value;
    }

    /// <summary>Prüft die Schlüssel im Zusammenhang.</summary>
    internal void PruefeGesamt()
    {
        // This is needed because the setters never compare keys. For example, Minimum Pool Size 50
        // with no maximum passes against the default 100, but 150 with no maximum throws.
        if (MinimumPoolSize > MaximumPoolSize)
        {
            throw new ArgumentException($"Minimum Pool Size ({MinimumPoolSize}) darf nicht grösser sein als Maximum Pool Size ({MaximumPoolSize}).");
        }

        // A list such as "db1,db2" is refused here instead of being treated as one host name.
        if (Server.Contains(',', StringComparison.Ordinal))
        {
            throw new NotSupportedException("Mehrere Rechner in Server werden nicht unterstützt.");
        }
    }

    /// <summary>Die Zeichenfolge ohne Kennwort, sofern <see cref="PersistSecurityInfo"/> nicht gesetzt ist.</summary>
    internal static string OhneKennwort(string zeichenfolge)
    {
        // Parsing into a fresh builder leaves the caller's text untouched, but it also re-checks
        // every value, so an invalid string throws here.
        var bauer = new MySqlConnectionStringBuilder(zeichenfolge);
        // The rebuilt text, with canonical keys, is returned only when a password was actually
        // removed; in every other case the input comes back unchanged. Remove maps synonyms, so
        // "pwd=x" is stripped too, and when PersistSecurityInfo is true Remove is never called.
        return !bauer.PersistSecurityInfo && bauer.Remove("Password") ? bauer.ConnectionString : zeichenfolge;
    }

    /// <summary>
    /// Prüft den Wert eines Schlüssels: Bereiche ganzer Zahlen, Wahrheitswerte und Wortmengen.
    /// <para><paramref name="schluessel"/> kommt schon als einheitlicher Name</para></summary>
    private static void Pruefe(string schluessel, string wert)
    {
        // Keys without a case here (Server, User ID, Password, Database, Application Name, Server
        // RSA Public Key File) accept any text.
        switch (schluessel)
        {
            case "Port":
                Bereich(schluessel, wert, 1, 65535);
                break;
            case "Connection Timeout" or "Default Command Timeout":
                // The upper bound int.MaxValue / 1000 is 2147483, so the value times 1000 still
                // fits in an int.
                Bereich(schluessel, wert, 0, int.MaxValue / 1000);
                break;
            case "Minimum Pool Size":
                Bereich(schluessel, wert, 0, 1024);
                break;
            case "Maximum Pool Size":
                // The maximum must be at least 1, while the minimum may be 0; both are capped at
                // 1024.
                Bereich(schluessel, wert, 1, 1024);
                break;
            case "Connection Idle Timeout":
                // This key has no upper limit beyond int.MaxValue, and Bereich words its message
                // to match.
                Bereich(schluessel, wert, 0, int.MaxValue);
                break;
            // The parsed result is discarded, because only the exception for an unrecognised
            // spelling matters here.
            case "Pooling" or "Allow Public Key Retrieval" or "Allow User Variables" or "Allow Zero DateTime" or "Convert Zero DateTime"
                or "Use Affected Rows" or "Treat Tiny As Boolean" or "Allow Multi Statements" or "Persist Security Info"
                or "Allow Load Local Infile":
                Wahrheit(schluessel, wert);
                break;
            case "SSL Mode":
                // Enum.TryParse also accepts numerals, so "42" would give an undefined value,
                // which IsDefined rejects. The int.TryParse test rejects numerals that do match a
                // member, such as "1", so only names are accepted.
                if (!Enum.TryParse<MySqlSslMode>(wert, ignoreCase: true, out var sslMode) || !Enum.IsDefined(sslMode) || int.TryParse(wert, out _))
                {
                    throw new ArgumentException($"SslMode={wert} ist ungültig; erlaubt sind None, Preferred, Required, VerifyCA und VerifyFull.");
                }

                break;
            case "GuidFormat":
                // Uses the same three-part test as SSL Mode, so only defined member names pass.
                if (!Enum.TryParse<MySqlGuidFormat>(wert, ignoreCase: true, out var guidFormat) || !Enum.IsDefined(guidFormat) || int.TryParse(wert, out _))
                {
                    throw new ArgumentException($"GuidFormat={wert} ist ungültig; erlaubt sind Default, None und Char36 (die binären Formen folgen mit K6 Aufgabe 3).");
                }

                break;
            case "Character Set":
                // Empty text passes, matching the empty default that means no character set was
                // given; the comparison ignores case, so "UTF8MB4" is accepted.
                if (wert.Length > 0 && !wert.Equals("utf8mb4", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException($"Character Set={wert} wird nicht unterstützt; der Treiber spricht nur utf8mb4.");
                }

                break;
        }
    }

    /// <summary>Prüft eine ganze Zahl auf einen Bereich.</summary>
    private static void Bereich(string schluessel, string wert, int von, int bis)
    {
        // NumberStyles.Integer allows surrounding whitespace and a sign, so " 3306 " passes,
        // "3306.0" fails to parse, and Port "70000" fails the range.
        if (!int.TryParse(wert, NumberStyles.Integer, CultureInfo.InvariantCulture, out var zahl) || zahl < von || zahl > bis)
        {
            // When bis is int.MaxValue, the message states only the lower bound.
            throw new ArgumentException(bis == int.MaxValue ? $"{schluessel} muss eine ganze Zahl ab {von} sein, nicht \"{wert}\"." : $"{schluessel} muss eine ganze Zahl von {von} bis {bis} sein, nicht \"{wert}\".");
        }
    }

    /// <summary>Liest einen Wahrheitswert.</summary>
    private static bool Wahrheit(string schluessel, string wert)
    {
        // Upper-casing makes "yes", "On" and "true" all match. This method serves both to check
        // values on set and to read them in Wahr.
        return wert.ToUpperInvariant() switch
        {
            "TRUE" or "YES" or "ON" or "1" => true,
            "FALSE" or "NO" or "OFF" or "0" => false,
            _ => throw new ArgumentException($"{schluessel}={wert} ist ungültig; erlaubt sind true und false."),
        };
    }

    /// <summary>Der einheitliche Name eines Schlüssels.</summary>
    internal static string Schluessel(string keyword)
    {
        // This is the single place where an unknown keyword becomes an ArgumentException naming
        // the keyword parameter.
        return Synonyme.TryGetValue(keyword, out var schluessel) ? schluessel : throw new ArgumentException($"Der Schlüssel \"{keyword}\" wird nicht unterstützt.", nameof(keyword));
    }

    /// <summary>Der Text eines Schlüssels, mit Vorgabe, wo er nicht angegeben ist.</summary>
    private string Text(string schluessel, string vorgabe)
    {
        // This goes through the overridden TryGetValue, so synonyms resolve, and Convert.ToString
        // turns a stored int or bool back into text; a null conversion falls back to the default.
        return TryGetValue(schluessel, out var wert) ? Convert.ToString(wert, CultureInfo.InvariantCulture) ?? vorgabe : vorgabe;
    }

    /// <summary>Der Wahrheitswert eines Schlüssels, mit Vorgabe.</summary>
    private bool Wahr(string schluessel, bool vorgabe = false)
    {
        // The default is turned into "true" or "false", so stored and default values share one
        // parsing path; a stored bool true becomes "True", which Wahrheit accepts.
        return Wahrheit(schluessel, Text(schluessel, vorgabe ? "true" : "false"));
    }

    /// <summary>Die Zahl eines Schlüssels, mit Vorgabe.</summary>
    private int Zahl(string schluessel, int vorgabe)
    {
        // Stored values have already passed Bereich, and the default is formatted invariantly. For
        // example, 3306 becomes "3306" and parses back to 3306 under any culture.
        return int.Parse(Text(schluessel, vorgabe.ToString(CultureInfo.InvariantCulture)), NumberStyles.Integer, CultureInfo.InvariantCulture);
    }
}
