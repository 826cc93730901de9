// Stand-in for the HTTP part of the outside library Wellavik.Data.Zugaenge, which can't be had here:
// small GraphQL and InfluxDB clients over HttpClient that turn the JSON/CSV replies into result sets.
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Wellavik.Data.Zugaenge.Http;

/// <summary>Abfragesprache eines Influx-Zugangs.</summary>
public enum InfluxSprache { InfluxQl, Flux, Sql }

/// <summary>Ein Typ des GraphQL-Schemas.</summary>
public sealed record GraphQlTyp(string Name, string Art, IReadOnlyList<(string Name, string Typ)> Felder);

/// <summary>Das GraphQL-Schema: Wurzeltypen und Typen.</summary>
public sealed record GraphQlSchema(string Abfragetyp, string? Aenderungstyp, IReadOnlyList<GraphQlTyp> Typen);

internal static class HttpZugang
{
    internal static Uri Adresse(Zugangsziel ziel, string pfad)
        => new($"{(ziel.Tls ? "https" : "http")}://{(ziel.Adresse.Contains(':') ? "[" + ziel.Adresse + "]" : ziel.Adresse)}:{ziel.Port}{pfad}");

    /// <summary>Sendet die Anfrage; Benutzer und Kennwort als Basic, ein Kennwort allein als Token.</summary>
    internal static async Task<(bool Ok, string Text)> SendeAsync(Zugangsziel ziel, HttpRequestMessage anfrage, CancellationToken ct)
    {
        using var handler = new HttpClientHandler();
        if (ziel.ZertifikatVertrauen) handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
        using var client = new HttpClient(handler);
        if (ziel.Benutzer is not null)
            anfrage.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(ziel.Benutzer + ":" + ziel.Kennwort)));
        else if (ziel.Kennwort is not null)
            anfrage.Headers.Authorization = new AuthenticationHeaderValue("Token", ziel.Kennwort);
        try
        {
            using var antwort = await client.SendAsync(anfrage, ct).ConfigureAwait(false);
            return (antwort.IsSuccessStatusCode, await antwort.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        }
        catch (HttpRequestException ex)
        { throw new ZugangNichtErreichbarException($"{anfrage.RequestUri} ist nicht erreichbar: {ex.Message}", ex); }
    }

    internal static JsonDocument Json(string text)
    {
        try { return JsonDocument.Parse(text); }
        catch (JsonException ex) { throw new ZugangProtokollException("Die Antwort ist kein JSON: " + ex.Message, ex); }
    }

    internal static string? Text(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        JsonValueKind.String => e.GetString(),
        _ => e.GetRawText(),
    };

    /// <summary>Objekte als Zeilen; die Spalten in der Reihenfolge ihres ersten Auftretens.</summary>
    internal static Ergebnismenge AusObjekten(IEnumerable<JsonElement> objekte)
    {
        var liste = objekte.ToList();
        var spalten = new List<string>();
        foreach (var o in liste.Where(o => o.ValueKind == JsonValueKind.Object))
            foreach (var p in o.EnumerateObject())
                if (!spalten.Contains(p.Name)) spalten.Add(p.Name);
        if (spalten.Count == 0)
            return new Ergebnismenge(["wert"], liste.Select(o => (IReadOnlyList<string?>)[Text(o)]).ToList());
        return new Ergebnismenge(spalten, liste.Select(o => (IReadOnlyList<string?>)spalten
            .Select(s => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(s, out var w) ? Text(w) : null).ToList()).ToList());
    }
}

/// <summary>GraphQL über HTTP (POST /graphql).</summary>
public static class GraphQlClient
{
    public static async Task<Zugangsergebnis> AusfuehrenAsync(Zugangsziel ziel, string text, CancellationToken ct)
    {
        using var doc = await FrageAsync(ziel, text, ct).ConfigureAwait(false);
        var mengen = new List<Ergebnismenge>();
        var meldungen = new List<Zugangsmeldung>();
        if (doc.RootElement.TryGetProperty("data", out var daten) && daten.ValueKind == JsonValueKind.Object)
            foreach (var feld in daten.EnumerateObject())
                mengen.Add(HttpZugang.AusObjekten(feld.Value.ValueKind == JsonValueKind.Array ? feld.Value.EnumerateArray() : [feld.Value]));
        if (doc.RootElement.TryGetProperty("errors", out var fehler) && fehler.ValueKind == JsonValueKind.Array)
            foreach (var f in fehler.EnumerateArray())
                meldungen.Add(new Zugangsmeldung(f.TryGetProperty("message", out var m) ? m.GetString() ?? "" : f.GetRawText(), null, true));
        return new Zugangsergebnis(mengen, meldungen);
    }

    private const string Introspektion =
        "{ __schema { queryType { name } mutationType { name } types { name kind fields { name type { name kind ofType { name kind ofType { name kind ofType { name kind } } } } } } } }";

    public static async Task<GraphQlSchema> SchemaAsync(Zugangsziel ziel, CancellationToken ct)
    {
        using var doc = await FrageAsync(ziel, Introspektion, ct).ConfigureAwait(false);
        if (!doc.RootElement.TryGetProperty("data", out var daten) || !daten.TryGetProperty("__schema", out var schema))
            throw new ZugangProtokollException("Die Antwort enthält kein Schema.");
        var typen = schema.GetProperty("types").EnumerateArray().Select(t => new GraphQlTyp(
            t.GetProperty("name").GetString() ?? "", t.GetProperty("kind").GetString() ?? "",
            t.TryGetProperty("fields", out var f) && f.ValueKind == JsonValueKind.Array
                ? f.EnumerateArray().Select(x => (x.GetProperty("name").GetString() ?? "", Typname(x.GetProperty("type")))).ToList()
                : [])).ToList();
        return new GraphQlSchema(schema.GetProperty("queryType").GetProperty("name").GetString() ?? "Query",
            schema.TryGetProperty("mutationType", out var a) && a.ValueKind == JsonValueKind.Object ? a.GetProperty("name").GetString() : null, typen);
    }

    private static string Typname(JsonElement t) => t.GetProperty("kind").GetString() switch
    {
        "NON_NULL" => Typname(t.GetProperty("ofType")) + "!",
        "LIST" => "[" + Typname(t.GetProperty("ofType")) + "]",
        _ => t.GetProperty("name").GetString() ?? "",
    };

    private static async Task<JsonDocument> FrageAsync(Zugangsziel ziel, string text, CancellationToken ct)
    {
        using var anfrage = new HttpRequestMessage(HttpMethod.Post, HttpZugang.Adresse(ziel, "/graphql"))
        { Content = new StringContent(JsonSerializer.Serialize(new Dictionary<string, string> { ["query"] = text }), Encoding.UTF8, "application/json") };
        var (_, antwort) = await HttpZugang.SendeAsync(ziel, anfrage, ct).ConfigureAwait(false);
        return HttpZugang.Json(antwort);
    }
}

/// <summary>InfluxDB über HTTP: InfluxQL (/query), Flux (/api/v2/query, CSV) und SQL (InfluxDB 3, /api/v3/query_sql).</summary>
public static class InfluxClient
{
    public static async Task<Zugangsergebnis> AusfuehrenAsync(Zugangsziel ziel, InfluxSprache sprache, string text, CancellationToken ct)
    {
        var db = Uri.EscapeDataString(ziel.Datenbank ?? "");
        using var anfrage = sprache switch
        {
            InfluxSprache.InfluxQl => new HttpRequestMessage(HttpMethod.Post, HttpZugang.Adresse(ziel, "/query?db=" + db))
            { Content = new FormUrlEncodedContent([new("q", text)]) },
            InfluxSprache.Flux => new HttpRequestMessage(HttpMethod.Post, HttpZugang.Adresse(ziel, "/api/v2/query"))
            { Content = new StringContent(text, Encoding.UTF8, "application/vnd.flux") },
            _ => new HttpRequestMessage(HttpMethod.Post, HttpZugang.Adresse(ziel, "/api/v3/query_sql"))
            { Content = new StringContent(JsonSerializer.Serialize(new Dictionary<string, string> { ["db"] = ziel.Datenbank ?? "", ["q"] = text, ["format"] = "json" }), Encoding.UTF8, "application/json") },
        };
        var (ok, antwort) = await HttpZugang.SendeAsync(ziel, anfrage, ct).ConfigureAwait(false);
        if (!ok) return new Zugangsergebnis([], [new Zugangsmeldung(Fehlertext(antwort), null, true)]);
        return sprache switch
        {
            InfluxSprache.InfluxQl => AusInfluxQl(antwort),
            InfluxSprache.Flux => new Zugangsergebnis(AusCsv(antwort), []),
            _ => AusSql(antwort),
        };
    }

    private static string Fehlertext(string antwort)
    {
        try
        {
            using var doc = JsonDocument.Parse(antwort);
            foreach (var name in (string[])["error", "message"])
                if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty(name, out var e)) return HttpZugang.Text(e) ?? antwort;
        }
        catch (JsonException) { }
        return antwort.Trim();
    }

    private static Zugangsergebnis AusInfluxQl(string antwort)
    {
        using var doc = HttpZugang.Json(antwort);
        var mengen = new List<Ergebnismenge>();
        var meldungen = new List<Zugangsmeldung>();
        if (doc.RootElement.TryGetProperty("error", out var f0)) meldungen.Add(new Zugangsmeldung(f0.GetString() ?? "", null, true));
        if (doc.RootElement.TryGetProperty("results", out var ergebnisse))
            foreach (var e in ergebnisse.EnumerateArray())
            {
                if (e.TryGetProperty("error", out var f)) meldungen.Add(new Zugangsmeldung(f.GetString() ?? "", null, true));
                if (!e.TryGetProperty("series", out var reihen)) continue;
                foreach (var r in reihen.EnumerateArray())
                    mengen.Add(new Ergebnismenge(
                        r.GetProperty("columns").EnumerateArray().Select(c => c.GetString() ?? "").ToList(),
                        r.TryGetProperty("values", out var werte)
                            ? werte.EnumerateArray().Select(z => (IReadOnlyList<string?>)z.EnumerateArray().Select(HttpZugang.Text).ToList()).ToList()
                            : []));
            }
        return new Zugangsergebnis(mengen, meldungen);
    }

    private static Zugangsergebnis AusSql(string antwort)
    {
        using var doc = HttpZugang.Json(antwort);
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
            throw new ZugangProtokollException("Die SQL-Antwort ist keine Liste.");
        return new Zugangsergebnis([HttpZugang.AusObjekten(doc.RootElement.EnumerateArray())], []);
    }

    /// <summary>Annotiertes CSV von Flux: Kommentarzeilen (#) fallen weg, eine Leerzeile trennt die Tabellen.</summary>
    internal static List<Ergebnismenge> AusCsv(string text)
    {
        var mengen = new List<Ergebnismenge>();
        List<string>? kopf = null;
        var zeilen = new List<IReadOnlyList<string?>>();
        void Abschliessen()
        {
            if (kopf is not null) mengen.Add(new Ergebnismenge(kopf, zeilen));
            kopf = null;
            zeilen = [];
        }
        foreach (var roh in text.Split('\n'))
        {
            var zeile = roh.TrimEnd('\r');
            if (zeile.Length == 0) { Abschliessen(); continue; }
            if (zeile.StartsWith('#')) continue;
            var felder = CsvFelder(zeile);
            if (kopf is null) kopf = felder;
            else zeilen.Add(felder);
        }
        Abschliessen();
        return mengen;
    }

    private static List<string> CsvFelder(string zeile)
    {
        var felder = new List<string>();
        var sb = new StringBuilder();
        var zitat = false;
        for (var i = 0; i < zeile.Length; i++)
        {
            var c = zeile[i];
            if (zitat)
            {
                if (c == '"' && i + 1 < zeile.Length && zeile[i + 1] == '"') { sb.Append('"'); i++; }
                else if (c == '"') zitat = false;
                else sb.Append(c);
            }
            else if (c == '"') zitat = true;
            else if (c == ',') { felder.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(c);
        }
        felder.Add(sb.ToString());
        return felder;
    }
}
