// Stand-in for the outside library Wellavik.Data.Zugaenge, which can't be had here. It holds only
// the types the SQL Server plugin (Zugangssprachen.cs) uses: the target of an extra endpoint, the
// outcome of a run, its result sets and messages, and the two failures.
namespace Wellavik.Data.Zugaenge;

/// <summary>Ziel eines weiteren Zugangs (Redis, GraphQL, Influx).</summary>
public sealed record Zugangsziel
{
    public required string Adresse { get; init; }
    public int Port { get; init; }
    public bool Tls { get; init; }
    public bool ZertifikatVertrauen { get; init; }
    public string? Benutzer { get; init; }
    public string? Kennwort { get; init; }
    public string? Datenbank { get; init; }
}

/// <summary>Eine Ergebnismenge als Text.</summary>
public sealed record Ergebnismenge(IReadOnlyList<string> Spalten, IReadOnlyList<IReadOnlyList<string?>> Zeilen);

/// <summary>Eine Meldung des Zugangs.</summary>
public sealed record Zugangsmeldung(string Text, int? Nummer, bool IstFehler);

/// <summary>Ausgang eines Laufs.</summary>
public sealed record Zugangsergebnis(IReadOnlyList<Ergebnismenge> Ergebnismengen, IReadOnlyList<Zugangsmeldung> Meldungen);

/// <summary>Der Zugang antwortet nicht (Verbindung abgelehnt, Rechner unbekannt).</summary>
public sealed class ZugangNichtErreichbarException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>Der Zugang antwortet nicht nach seinem Protokoll.</summary>
public sealed class ZugangProtokollException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>Ein Redis-Schlüssel mit seinem Typ.</summary>
public sealed record RedisSchluessel(string Name, string Typ);

/// <summary>Eine Influx-Messung mit Feldern, Tags und Tag-Werten.</summary>
public sealed record InfluxMessung(string Name, IReadOnlyList<(string Name, string Typ)> Felder, IReadOnlyList<string> Tags,
    IReadOnlyDictionary<string, IReadOnlyList<string>>? TagWerte);

/// <summary>Datenbanken und Messungen eines Influx-Zugangs.</summary>
public sealed record InfluxKatalog(IReadOnlyList<string> Datenbanken, IReadOnlyList<InfluxMessung> Messungen);

/// <summary>Katalogdaten der weiteren Zugänge, für die Vervollständigung.</summary>
public static class Zugangskatalog
{
    /// <summary>Alle Schlüssel (SCAN) mit ihrem Typ (TYPE).</summary>
    public static async Task<IReadOnlyList<RedisSchluessel>> RedisAsync(Zugangsziel ziel, CancellationToken ct)
    {
        await using var leitung = await Resp.RespLeitung.OeffneAsync(ziel, ct).ConfigureAwait(false);
        var namen = new List<string>();
        var cursor = "0";
        do
        {
            var antwort = await leitung.FrageAsync(["SCAN", cursor, "COUNT", "1000"], ct).ConfigureAwait(false);
            if (antwort is not object?[] { Length: 2 } teile || teile[1] is not object?[] schluessel)
                throw new ZugangProtokollException("Unerwartete Antwort auf SCAN.");
            cursor = Resp.RespLeitung.Text(teile[0]) ?? "0";
            namen.AddRange(schluessel.Select(s => Resp.RespLeitung.Text(s) ?? ""));
        } while (cursor != "0");
        var liste = new List<RedisSchluessel>(namen.Count);
        foreach (var name in namen.Distinct())
            liste.Add(new RedisSchluessel(name, Resp.RespLeitung.Text(await leitung.FrageAsync(["TYPE", name], ct).ConfigureAwait(false)) ?? ""));
        return liste;
    }

    /// <summary>Datenbanken; Messungen, Felder, Tags und Tag-Werte der Datenbank des Ziels (InfluxQL SHOW …).</summary>
    public static async Task<InfluxKatalog> InfluxAsync(Zugangsziel ziel, CancellationToken ct)
    {
        var datenbanken = Spalte0(await Http.InfluxClient.AusfuehrenAsync(ziel, Http.InfluxSprache.InfluxQl, "SHOW DATABASES", ct).ConfigureAwait(false));
        var messungen = new List<InfluxMessung>();
        if (!string.IsNullOrEmpty(ziel.Datenbank))
        {
            foreach (var m in Spalte0(await Http.InfluxClient.AusfuehrenAsync(ziel, Http.InfluxSprache.InfluxQl, "SHOW MEASUREMENTS", ct).ConfigureAwait(false)))
            {
                var q = "\"" + m.Replace("\"", "\\\"") + "\"";
                var felder = (await Http.InfluxClient.AusfuehrenAsync(ziel, Http.InfluxSprache.InfluxQl, "SHOW FIELD KEYS FROM " + q, ct).ConfigureAwait(false))
                    .Ergebnismengen.SelectMany(e => e.Zeilen).Select(z => (z[0] ?? "", z.Count > 1 ? z[1] ?? "" : "")).ToList();
                var tags = Spalte0(await Http.InfluxClient.AusfuehrenAsync(ziel, Http.InfluxSprache.InfluxQl, "SHOW TAG KEYS FROM " + q, ct).ConfigureAwait(false));
                var werte = new Dictionary<string, IReadOnlyList<string>>();
                foreach (var t in tags)
                    werte[t] = (await Http.InfluxClient.AusfuehrenAsync(ziel, Http.InfluxSprache.InfluxQl,
                        $"SHOW TAG VALUES FROM {q} WITH KEY = \"{t.Replace("\"", "\\\"")}\"", ct).ConfigureAwait(false))
                        .Ergebnismengen.SelectMany(e => e.Zeilen).Select(z => z.Count > 1 ? z[1] ?? "" : "").ToList();
                messungen.Add(new InfluxMessung(m, felder, tags, werte));
            }
        }
        return new InfluxKatalog(datenbanken, messungen);
    }

    private static List<string> Spalte0(Zugangsergebnis e)
    {
        var fehler = e.Meldungen.FirstOrDefault(m => m.IstFehler);
        if (fehler is not null) throw new ZugangProtokollException(fehler.Text);
        return e.Ergebnismengen.SelectMany(m => m.Zeilen).Select(z => z.Count > 0 ? z[0] ?? "" : "").ToList();
    }
}
