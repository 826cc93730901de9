// Stand-in for the RESP part of the outside library Wellavik.Data.Zugaenge, which can't be had here:
// a small Redis console client that speaks RESP2 over TCP (TLS when the target asks for it).
using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace Wellavik.Data.Zugaenge.Resp;

/// <summary>Führt Redis-Befehle aus, einen je Zeile.</summary>
public static class RedisKonsole
{
    /// <summary>Jede nicht leere Zeile ist ein Befehl (Wörter, "…" in Anführungszeichen); je Antwort eine Ergebnismenge,
    /// Fehlerantworten als Meldungen.</summary>
    public static async Task<Zugangsergebnis> AusfuehrenAsync(Zugangsziel ziel, string text, CancellationToken ct)
    {
        await using var leitung = await RespLeitung.OeffneAsync(ziel, ct).ConfigureAwait(false);
        var mengen = new List<Ergebnismenge>();
        var meldungen = new List<Zugangsmeldung>();
        foreach (var zeile in text.Split('\n'))
        {
            var woerter = Woerter(zeile);
            if (woerter.Count == 0) continue;
            var antwort = await leitung.FrageAsync(woerter, ct).ConfigureAwait(false);
            if (antwort is RespFehler f) meldungen.Add(new Zugangsmeldung(f.Text, null, true));
            else if (antwort is object?[] feld)
                mengen.Add(new Ergebnismenge(["nr", "wert"], feld.Select((w, i) => (IReadOnlyList<string?>)[(i + 1).ToString(CultureInfo.InvariantCulture), Darstellung(w)]).ToList()));
            else mengen.Add(new Ergebnismenge(["wert"], [[Darstellung(antwort)]]));
        }
        return new Zugangsergebnis(mengen, meldungen);
    }

    private static string? Darstellung(object? wert) => wert switch
    {
        null => null,
        object?[] feld => "[" + string.Join(", ", feld.Select(Darstellung)) + "]",
        RespFehler f => "(Fehler) " + f.Text,
        _ => RespLeitung.Text(wert),
    };

    internal static List<string> Woerter(string zeile)
    {
        var woerter = new List<string>();
        var sb = new StringBuilder();
        bool inWort = false, inZitat = false;
        for (var i = 0; i < zeile.Length; i++)
        {
            var c = zeile[i];
            if (inZitat)
            {
                if (c == '\\' && i + 1 < zeile.Length) sb.Append(zeile[++i]);
                else if (c == '"') inZitat = false;
                else sb.Append(c);
            }
            else if (c == '"') { inZitat = inWort = true; }
            else if (char.IsWhiteSpace(c))
            {
                if (inWort) { woerter.Add(sb.ToString()); sb.Clear(); inWort = false; }
            }
            else { sb.Append(c); inWort = true; }
        }
        if (inWort) woerter.Add(sb.ToString());
        return woerter;
    }
}

/// <summary>Eine Fehlerantwort (-ERR …).</summary>
internal sealed record RespFehler(string Text);

/// <summary>Eine RESP-Verbindung: Befehl als Feld von Bulk-Strings senden, Antwort lesen.</summary>
internal sealed class RespLeitung : IAsyncDisposable
{
    private readonly TcpClient _tcp;
    private readonly Stream _strom;
    private readonly BufferedStream _leser;

    private RespLeitung(TcpClient tcp, Stream strom) { _tcp = tcp; _strom = strom; _leser = new BufferedStream(strom); }

    internal static async Task<RespLeitung> OeffneAsync(Zugangsziel ziel, CancellationToken ct)
    {
        var tcp = new TcpClient();
        try { await tcp.ConnectAsync(ziel.Adresse, ziel.Port, ct).ConfigureAwait(false); }
        catch (SocketException ex) { tcp.Dispose(); throw new ZugangNichtErreichbarException($"Redis auf {ziel.Adresse}:{ziel.Port} ist nicht erreichbar: {ex.Message}", ex); }
        Stream strom = tcp.GetStream();
        if (ziel.Tls)
        {
            var ssl = new SslStream(strom, false, (_, _, _, fehler) => ziel.ZertifikatVertrauen || fehler == SslPolicyErrors.None);
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = ziel.Adresse }, ct).ConfigureAwait(false);
            strom = ssl;
        }
        var leitung = new RespLeitung(tcp, strom);
        if (ziel.Kennwort is not null)
            Pruefe(await leitung.FrageAsync(ziel.Benutzer is null ? ["AUTH", ziel.Kennwort] : ["AUTH", ziel.Benutzer, ziel.Kennwort], ct).ConfigureAwait(false));
        if (int.TryParse(ziel.Datenbank, NumberStyles.None, CultureInfo.InvariantCulture, out var db))
            Pruefe(await leitung.FrageAsync(["SELECT", db.ToString(CultureInfo.InvariantCulture)], ct).ConfigureAwait(false));
        return leitung;
    }

    private static void Pruefe(object? antwort)
    {
        if (antwort is RespFehler f) throw new ZugangProtokollException(f.Text);
    }

    internal async Task<object?> FrageAsync(IReadOnlyList<string> woerter, CancellationToken ct)
    {
        var sb = new StringBuilder().Append('*').Append(woerter.Count).Append("\r\n");
        foreach (var w in woerter)
            sb.Append('$').Append(Encoding.UTF8.GetByteCount(w)).Append("\r\n").Append(w).Append("\r\n");
        await _strom.WriteAsync(Encoding.UTF8.GetBytes(sb.ToString()), ct).ConfigureAwait(false);
        await _strom.FlushAsync(ct).ConfigureAwait(false);
        return await LiesAsync(ct).ConfigureAwait(false);
    }

    private async Task<object?> LiesAsync(CancellationToken ct)
    {
        var zeile = await ZeileAsync(ct).ConfigureAwait(false);
        if (zeile.Length == 0) throw new ZugangProtokollException("Leere Antwortzeile.");
        var rest = zeile[1..];
        switch (zeile[0])
        {
            case '+': return rest;
            case '-': return new RespFehler(rest);
            case ':': return long.Parse(rest, CultureInfo.InvariantCulture);
            case '$':
                var laenge = int.Parse(rest, CultureInfo.InvariantCulture);
                if (laenge < 0) return null;
                var daten = new byte[laenge + 2];
                await _leser.ReadExactlyAsync(daten, ct).ConfigureAwait(false);
                return Encoding.UTF8.GetString(daten, 0, laenge);
            case '*':
                var anzahl = int.Parse(rest, CultureInfo.InvariantCulture);
                if (anzahl < 0) return null;
                var feld = new object?[anzahl];
                for (var i = 0; i < anzahl; i++) feld[i] = await LiesAsync(ct).ConfigureAwait(false);
                return feld;
            default: throw new ZugangProtokollException($"Unbekannte RESP-Antwort: {zeile}");
        }
    }

    private async Task<string> ZeileAsync(CancellationToken ct)
    {
        var bytes = new List<byte>();
        var eins = new byte[1];
        while (true)
        {
            if (await _leser.ReadAsync(eins, ct).ConfigureAwait(false) == 0)
                throw new ZugangProtokollException("Der Zugang hat die Verbindung geschlossen.");
            if (eins[0] == '\n' && bytes.Count > 0 && bytes[^1] == '\r') return Encoding.UTF8.GetString(bytes.ToArray(), 0, bytes.Count - 1);
            bytes.Add(eins[0]);
        }
    }

    internal static string? Text(object? wert) => wert switch
    {
        null => null,
        long l => l.ToString(CultureInfo.InvariantCulture),
        _ => wert.ToString(),
    };

    public async ValueTask DisposeAsync()
    {
        await _strom.DisposeAsync().ConfigureAwait(false);
        _tcp.Dispose();
    }
}
