using System;
using System.Globalization;
using System.IO;
using System.Runtime.Versioning;

using Microsoft.Win32;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Was lokal gilt: der Engine-Dienst lässt sich ohne Netzwerk nur über Named Pipes (oder
/// Shared Memory, das Microsoft nicht offenlegt) oder – wenn die Registrierung passt –
/// über seinen TCP-Port erreichen.
/// </summary>
internal static class LokaleInstanz
{
    private const string Instanzen = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";

    /// <summary>
    /// Der Transport, den die TDS-Schicht versteht, für eine lokale Instanz. TCP/IP vor
    /// Named Pipes; ist keines von beiden eingeschaltet, folgt eine Fehlermeldung, die den
    /// Weg zeigt.
    /// </summary>
    /// <remarks>
    /// Als lokal zählen ein leerer Name, (local), ., localhost und der eigene Rechnername.
    /// Angaben mit Port, Protokollpräfix oder als UNC-Pfad bleiben unverändert.
    /// </remarks>
    internal static string Waehle(
        string server,
        Func<string, LokaleProtokolle?> leser,
        bool windows)
    {
        // The trimmed form is used only for parsing. Every path that does not rewrite returns the
        // original string, surrounding spaces included.
        string ziel = server.Trim();
        // A comma means a port, a colon a protocol prefix, and a leading double backslash a UNC
        // path. These pass through as given, and so does everything on non-Windows.
        if (!windows
            || ziel.Contains(',', StringComparison.Ordinal)
            || ziel.Contains(':', StringComparison.Ordinal)
            || ziel.StartsWith("\\\\", StringComparison.Ordinal))
        {
            return server;
        }

        string rechner = ziel;
        // Without a backslash the default instance is meant. "host\" leaves an empty instance
        // name, which is returned unchanged below.
        string instanz = "MSSQLSERVER";
        int trenner = ziel.IndexOf('\\', StringComparison.Ordinal);
        if (trenner >= 0)
        {
            rechner = ziel.Substring(0, trenner).Trim();
            instanz = ziel.Substring(trenner + 1).Trim();
        }

        if (!IstLokal(rechner) || instanz.Length == 0)
        {
            return server;
        }

        LokaleProtokolle? protokolle = leser(instanz);
        if (protokolle is null)
        {
            return server;
        }

        // TCP wins whenever it is enabled. If TCP is enabled but no usable port is in the
        // registry, the original server string comes back instead of falling back to Named Pipes.
        if (protokolle.Tcp)
        {
            if (protokolle.TcpPort is { } port)
            {
                return FormattableString.Invariant($"tcp:127.0.0.1,{port}");
            }
            return server;
        }

        // A pipe that actually exists counts even when the Np key does not say it is enabled.
        if (protokolle.NamedPipes || protokolle.PipeVorhanden)
        {
            string pfad = string.IsNullOrWhiteSpace(protokolle.Pipe)
                ? NamedPipeStandard(protokolle.Instanz)
                : protokolle.Pipe.Trim();
            return "np:" + pfad;
        }

        // Shared Memory legt Microsoft nicht offen; deshalb eine Meldung mit dem Weg, wie man
        // die Instanz über TCP/IP oder Named Pipes erreichbar macht.
        throw new InvalidOperationException(
            $"Die lokale Instanz {protokolle.Instanz} nimmt nur Verbindungen über Shared Memory an "
            + "(TCP/IP und Named Pipes sind ausgeschaltet). Shared Memory ist ein nicht "
            + "offengelegtes Protokoll von Microsoft; Wellavik MultiSQLManager verbindet über "
            + "TCP/IP oder Named Pipes. Abhilfe: im SQL Server-Konfigurations-Manager unter „SQL "
            + $"Server-Netzwerkkonfiguration → Protokolle für {protokolle.Instanz}“ Named Pipes "
            + "oder TCP/IP aktivieren (bei TCP/IP unter „IPAll“ einen freien Port eintragen) und "
            + "den Dienst neu starten.");
    }

    /// <summary>
    /// TCP-Port und Named Pipes einer lokalen Instanz – oder nichts, wenn die Registrierung
    /// nicht greifbar ist.
    /// </summary>
    internal static LokaleProtokolle? Registry(string instanz)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            return LiesRegistry(instanz);
        }
        catch (Exception ex) when (
            ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    private static LokaleProtokolle? LiesRegistry(string instanz)
    {
        using RegistryKey? instanzen = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Instanzen);
        // The value under Instance Names\SQL names the instance's registry folder used in the path
        // below. An unknown instance gives null, and the caller keeps the server string.
        if (instanzen?.GetValue(instanz) is not string kennung)
        {
            return null;
        }

        string pfad = @"SOFTWARE\Microsoft\Microsoft SQL Server\" + kennung
            + @"\MSSQLServer\SuperSocketNetLib";

        using RegistryKey? tcp = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(pfad + @"\Tcp");
        using RegistryKey? ipAll = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(pfad + @"\Tcp\IPAll");
        using RegistryKey? np = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(pfad + @"\Np");

        string pipe = np?.GetValue("PipeName") as string is { Length: > 0 } definiert
            ? definiert
            : NamedPipeStandard(instanz);

        return new LokaleProtokolle(
            instanz,
            Eingeschaltet(tcp),
            Port(ipAll?.GetValue("TcpPort")) ?? Port(ipAll?.GetValue("TcpDynamicPorts")),
            Eingeschaltet(np),
            pipe,
            PipeVorhanden(pipe));
    }

    /// <summary>Ob die Pipe tatsächlich existiert.</summary>
    [SupportedOSPlatform("windows")]
    private static bool PipeVorhanden(string pfad)
    {
        try
        {
            // Compared case-insensitively against the full pipe path, so the entries are matched
            // in their \\.\pipe\ form.
            foreach (string vorhanden in Directory.EnumerateFiles(@"\\.\pipe\"))
            {
                if (vorhanden.Equals(pfad, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        return false;
    }

    [SupportedOSPlatform("windows")]
    private static bool Eingeschaltet(RegistryKey? schluessel)
    {
        // Only a nonzero integer value counts as enabled. A missing key or a value of another type
        // means off.
        return schluessel?.GetValue("Enabled") is int wert && wert != 0;
    }

    /// <summary>TcpDynamicPorts kann „49152,49153“ stehen haben – vorn der erste Port.</summary>
    private static int? Port(object? wert)
    {
        if (wert is not string text)
        {
            return null;
        }

        string erster = text.Split(',')[0].Trim();
        // "49152,49153" gives 49152. "0", "70000" or a signed value give null.
        return int.TryParse(erster, NumberStyles.None, CultureInfo.InvariantCulture, out int port)
            && port is >= 1 and <= 65535
            ? port
            : null;
    }

    private static bool IstLokal(string rechner)
    {
        // An empty host comes from an empty server string or one such as "\SQLEXPRESS".
        return rechner.Length == 0
            || rechner == "."
            || rechner.Equals("(local)", StringComparison.OrdinalIgnoreCase)
            || rechner.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || rechner.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
    }

    private static string NamedPipeStandard(string instanz)
    {
        return instanz.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
            ? @"\\.\pipe\" + "sql\\query"
            : @"\\.\pipe\" + "MSSQL$" + instanz + "\\sql\\query";
    }
}

/// <summary>Was die Registrierung über die Protokolle einer lokalen Instanz sagt.</summary>
internal sealed record LokaleProtokolle(
    string Instanz, bool Tcp, int? TcpPort, bool NamedPipes, string Pipe,
    bool PipeVorhanden = false);
