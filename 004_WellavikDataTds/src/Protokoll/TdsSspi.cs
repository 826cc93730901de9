using System.Net;
using System.Net.Security;
using System.Net.Sockets;

namespace Wellavik.Data.Tds.Protokoll;

/// <summary>
/// Die Windows-Anmeldung (Integrated Security) über <see cref="NegotiateAuthentication"/>: Kerberos
/// oder NTLM, unter Linux über GSSAPI.
/// </summary>
internal sealed class TdsSspi : ITdsSspi
{
    private readonly NegotiateAuthentication _gespraech;

    public TdsSspi(string spn)
    {
        _gespraech = new NegotiateAuthentication(new NegotiateAuthenticationClientOptions
        {
            Package = "Negotiate",
            TargetName = spn,
        });
    }

    /// <summary>Ist das Gespräch beendet?</summary>
    public bool Fertig { get; private set; }

    /// <summary>Das erste Token; das Gespräch beginnt mit ihm.</summary>
    public byte[] Erstes() => Weiter(ReadOnlySpan<byte>.Empty);

    /// <summary>Die Antwort auf ein Token des Servers; leer, wenn keine mehr nötig ist.</summary>
    public byte[] Weiter(ReadOnlySpan<byte> vomServer)
    {
        var antwort = _gespraech.GetOutgoingBlob(vomServer, out var stand);
        if (stand is not (NegotiateAuthenticationStatusCode.Completed or NegotiateAuthenticationStatusCode.ContinueNeeded))
            throw new TdsException($"Die Windows-Anmeldung ist gescheitert ({stand}).");
        Fertig = stand == NegotiateAuthenticationStatusCode.Completed;
        return antwort ?? [];
    }

    /// <summary>
    /// Der Dienstname des Servers: der angegebene, sonst <c>MSSQLSvc/vollständiger.name:port</c>.
    /// Lässt sich der Name nicht auflösen, bleibt der Rechnername.
    /// </summary>
    public static async Task<string> SpnAsync(string rechner, int port, string serverSpn,
        Func<string, CancellationToken, Task<string>>? fqdn, CancellationToken abbruch)
    {
        if (serverSpn.Length > 0) return serverSpn;
        string name;
        try
        {
            name = fqdn is not null
                ? await fqdn(rechner, abbruch).ConfigureAwait(false)
                : (await Dns.GetHostEntryAsync(rechner, abbruch).ConfigureAwait(false)).HostName;
        }
        catch (SocketException)
        {
            name = rechner;
        }
        return $"MSSQLSvc/{name}:{port}";
    }

    public void Dispose() => _gespraech.Dispose();
}
