/*
 * Lists the query languages offered for a server's extra endpoints (Redis, GraphQL and InfluxDB
 * variants), turns them into connection-tree commands, runs a batch on such an endpoint and
 * returns its catalog as JSON. Running a batch and reading the catalog both first check that the
 * language belongs to the endpoint's dialect. They then resolve the target through ZielAsync,
 * which reads the port, TLS and running state from a server procedure and takes the host from the
 * connection's server entry via Rechner. A run yields events in a fixed order: batch start, a run
 * error if any, result sets, messages, batch end and run end.
 */
using System.Data.Common;
using System.IO;
using System.Text;
using System.Text.Json;
using Wellavik.Data.Tds;
using Wellavik.Data.Zugaenge;
using Wellavik.Data.Zugaenge.Http;
using Wellavik.Data.Zugaenge.Resp;
using Wellavik.MultiSQLManager.Core;
using Ergebnismenge = Wellavik.MultiSQLManager.Core.Ergebnismenge;
using Zugangsmenge = Wellavik.Data.Zugaenge.Ergebnismenge;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>Die weiteren Zugänge eines Servers: ihre Abfragesprachen, die Befehle im Verbindungsbaum, die Ausführung
/// und die Katalogabfrage.</summary>
internal static class Zugangssprachen
{
    /// <summary>Die Abfragesprachen je Zugangsart (Kennung, Bezeichnung des Befehls).</summary>
    internal static IReadOnlyList<(string Kennung, string Bezeichnung)> Sprachen(string? dialekt)
        => dialekt switch
        {
            "redis" => [("redis", "Neue Abfrage (Redis)")],
            "graphql" => [("graphql", "Neue Abfrage (GraphQL)")],
            "influx" => [("influxql", "Neue Abfrage > InfluxQL"), ("flux", "Neue Abfrage > Flux")],
            "influx3" => [("influxql", "Neue Abfrage > InfluxQL"), ("influxsql", "Neue Abfrage > SQL (InfluxDB 3)")],
            _ => [],
        };

    /// <summary>Legt je Sprache des Zugangs einen Befehl in die Liste; erreichbar nur, wenn der Zugang aktiv ist.</summary>
    internal static void Befehle(Knoten zugang, List<Befehl> liste, Func<string, string?>? anfangstext = null)
    {
        // The command is enabled only when the "aktiv" feature is exactly "1"; a missing feature
        // map or key leaves it listed but disabled, with a reason.
        var aktiv = zugang.Merkmale?.GetValueOrDefault("aktiv") == "1";
        // An unknown or missing dialect gives an empty language list, so nothing is added;
        // otherwise each id is "sprache." plus the language key, e.g. "sprache.flux".
        foreach (var (kennung, bezeichnung) in Sprachen(zugang.Merkmale?.GetValueOrDefault("dialekt")))
            liste.Add(new Befehl("sprache." + kennung, bezeichnung, new SprachabfrageZiel(kennung, anfangstext?.Invoke(kennung)),
                Aktiv: aktiv, Grund: aktiv ? null : "Der Zugang ist nicht gestartet; einschalten in seinen Eigenschaften."));
    }

    /// <summary>Führt einen Stapel auf dem Zugang mit der gewählten Sprache aus.</summary>
    internal static async IAsyncEnumerable<Laufereignis> AusfuehrenAsync(Sitzungskontext k, Verbindungsprofil profil, string? kennwort,
        Knoten zugang, string sprache, string text, Laufoptionen optionen, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var zeitmesser = System.Diagnostics.Stopwatch.StartNew();
        // The start event comes before any work, so a consumer sees batch 1 of 1 begin even when
        // resolving the target fails.
        yield return new StapelBegonnen(1, 1);

        // The outcome is kept in locals because C# forbids yield return inside a try block that
        // has a catch clause; all events are yielded after the try.
        Zugangsergebnis? ergebnis = null;
        string? laufstoerung = null;
        var benutzerAbgebrochen = false;
        try
        {
            var dialekt = zugang.Merkmale?.GetValueOrDefault("dialekt");
            // A null dialect gives no languages, so this throws; the ArgumentException is caught
            // below and reported as a run error rather than escaping.
            if (!Zugangssprachen.Sprachen(dialekt).Any(s => s.Kennung == sprache))
                throw new ArgumentException($"Die Sprache „{sprache}“ gehört nicht zum Zugang {dialekt}.", nameof(sprache));
            // Getting past the check means the dialect matched one of the known cases, so it is
            // not null here.
            var ziel = await ZielAsync(k, profil, kennwort, dialekt!, ct).ConfigureAwait(false);
            // "influxql" has no arm of its own and reaches the default, as InfluxQL.
            ergebnis = sprache switch
            {
                "redis" => await RedisKonsole.AusfuehrenAsync(ziel, text, ct).ConfigureAwait(false),
                "graphql" => await GraphQlClient.AusfuehrenAsync(ziel, text, ct).ConfigureAwait(false),
                "flux" => await InfluxClient.AusfuehrenAsync(ziel, InfluxSprache.Flux, text, ct).ConfigureAwait(false),
                "influxsql" => await InfluxClient.AusfuehrenAsync(ziel, InfluxSprache.Sql, text, ct).ConfigureAwait(false),
                _ => await InfluxClient.AusfuehrenAsync(ziel, InfluxSprache.InfluxQl, text, ct).ConfigureAwait(false),
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        { benutzerAbgebrochen = true; }
        catch (Exception ex) when (ex is ZugangNichtErreichbarException or ZugangProtokollException or ArgumentException or InvalidOperationException or DbException)
        { laufstoerung = ex.Message; }

        // Counts errors for the end events: one for a caught run failure plus one per error
        // message returned by the endpoint.
        var laufmeldungen = 0;
        if (laufstoerung is not null)
        {
            laufmeldungen++;
            // Without a message number, Fehlermeldung uses 50000.
            yield return new Meldungsereignis(1, Fehlermeldung(laufstoerung, null), 1);
        }
        if (ergebnis is not null)
        {
            // Every result set is yielded before any message.
            foreach (var menge in ergebnis.Ergebnismengen)
                yield return Menge(menge, optionen);
            foreach (var meldung in ergebnis.Meldungen)
            {
                laufmeldungen += meldung.IstFehler ? 1 : 0;
                yield return new Meldungsereignis(1, meldung.IstFehler
                    ? Fehlermeldung(meldung.Text, meldung.Nummer)
                    : new Meldung(meldung.Text, meldung.Nummer ?? 0, 0, 1, 1, null, false), 1);
            }
        }
        zeitmesser.Stop();
        // The batch counts as failed when at least one error was counted; informational messages
        // do not count.
        yield return new StapelBeendet(1, zeitmesser.Elapsed, laufmeldungen > 0);
        // Only a cancellation of this run's own token is reported as a user cancel; exceptions
        // outside the caught types propagate, and then neither end event is yielded.
        yield return new LaufBeendet(zeitmesser.Elapsed, laufmeldungen, benutzerAbgebrochen);
    }

    private static Meldung Fehlermeldung(string text, int? nummer)
        => new(text, nummer ?? 50000, 16, 1, 1, null, true);

    /// <summary>
    /// Every column becomes a string column named as given. With 1500 rows and a limit of 1000,
    /// 1000 rows are copied, 1500 is reported as the total and the truncated flag is true.
    /// </summary>
    internal static Ergebnismenge Menge(Zugangsmenge menge, Laufoptionen optionen)
    {
        var spalten = menge.Spalten.Select(s => new Ergebnisspalte(s, "text", typeof(string))).ToList();
        var auszug = new List<object?[]>(Math.Min(menge.Zeilen.Count, optionen.MaxZeilenJeMenge));
        foreach (var zeile in menge.Zeilen.Take(optionen.MaxZeilenJeMenge))
        {
            // Each row is sized to the column count: missing cells stay null and extra cells are
            // dropped.
            var zeile0 = new object?[spalten.Count];
            for (var i = 0; i < zeile0.Length && i < zeile.Count; i++)
                zeile0[i] = zeile[i] is { } w && w.Length > optionen.MaxZeichenJeWert ? w[..optionen.MaxZeichenJeWert] + "…" : zeile[i];
            auszug.Add(zeile0);
        }
        return new Ergebnismenge(1, spalten, auszug, menge.Zeilen.Count, menge.Zeilen.Count > optionen.MaxZeilenJeMenge);
    }

    /// <summary>Löst das Ziel eines weiteren Zugangs über die Serverprozedur >sp_kuonensql_zugang< auf: dieselbe Anschrift
    /// wie die Verbindung, Port und TLS nach Angabe des Servers; der Zugang muss laufen.</summary>
    internal static async ValueTask<Zugangsziel> ZielAsync(Sitzungskontext k, Verbindungsprofil profil, string? kennwort, string dialekt, CancellationToken ct)
    {
        // Extra endpoints are resolved only against a WellavikSQL server.
        if (!k.Faehigkeiten.Server.IstWellavikSql)
            throw new InvalidOperationException("Weitere Zugänge hat nur WellavikSQL.");
        // The procedure is expected to return one row for the dialect; no row means the server
        // does not know that endpoint.
        var zeile = await Dialoge.LiesZeileAsync(k.Verbindung, "EXEC sp_kuonensql_zugang @dialekt = @d", [("@d", dialekt)], ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Der Server nennt den Zugang {dialekt} nicht.");
        // The endpoint must report itself as running, or no target is built.
        if (Dialoge.Ja(Dialoge.Wert(zeile, "laeuft")) != "1")
            throw new InvalidOperationException($"Der Zugang {dialekt} ist nicht gestartet (Hörer zu); einschalten in seinen Eigenschaften.");
        // A positive running port wins; otherwise the configured port is used, and 0 if that is
        // missing. Example: port_laufend 0 and port 6380 give 6380.
        var port = Skripte.Zahl(Dialoge.Wert(zeile, "port_laufend")) is > 0 and var laufend ? laufend
            : Skripte.Zahl(Dialoge.Wert(zeile, "port")) ?? 0;
        var tls = Dialoge.Ja(Dialoge.Wert(zeile, "tls")) == "1";
        // Redis targets get no user name or password; every other dialect reuses the connection's
        // credentials.
        var resp = dialekt == "redis";   // Redis ohne Benutzer und Kennwort
        return new Zugangsziel
        {
            Adresse = Rechner(profil.Server),
            Port = (int)port,
            Tls = tls,
            ZertifikatVertrauen = profil.Optionen.TryGetValue("TrustServerCertificate", out var ts) && string.Equals(ts, "true", StringComparison.OrdinalIgnoreCase),
            Benutzer = resp ? null : profil.Benutzer,
            Kennwort = resp ? null : kennwort,
            Datenbank = string.IsNullOrEmpty(k.Verbindung.Database) ? null : k.Verbindung.Database,
        };
    }

    /// <summary>Die Katalogdaten eines weiteren Zugangs als JSON, für die Vervollständigung.</summary>
    internal static async ValueTask<string> KatalogAsync(Sitzungskontext k, Verbindungsprofil profil, string? kennwort,
        Knoten zugang, string sprache, string? datenbank, CancellationToken ct)
    {
        var dialekt = zugang.Merkmale?.GetValueOrDefault("dialekt");
        if (!Sprachen(dialekt).Any(s => s.Kennung == sprache))
            throw new ArgumentException($"Die Sprache „{sprache}“ gehört nicht zum Zugang {dialekt}.", nameof(sprache));
        // The database given by the caller replaces the connection's database only when it is not
        // blank.
        var ziel = await ZielAsync(k, profil, kennwort, dialekt!, ct).ConfigureAwait(false);
        // Eine angegebene Datenbank ersetzt die der Verbindung.
        if (!string.IsNullOrWhiteSpace(datenbank))
            ziel = ziel with { Datenbank = datenbank };
        // The writer is disposed at the end of the inner using block, which flushes it, so ToArray
        // below sees the complete JSON.
        using var strom = new MemoryStream();
        using (var w = new Utf8JsonWriter(strom))
        {
            w.WriteStartObject();
            switch (sprache)
            {
                // The Redis key list is read with the database cleared, so any database given by
                // the caller or the connection is ignored here.
                case "redis":
                    w.WriteStartArray("schluessel");
                    // Je Schlüssel Name und Typ.
                    foreach (var s in await Zugangskatalog.RedisAsync(ziel with { Datenbank = null }, ct).ConfigureAwait(false))
                    {
                        w.WriteStartObject();
                        w.WriteString("name", s.Name);
                        w.WriteString("typ", s.Typ);
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();
                    break;
                case "graphql":
                    // GraphQL output holds the query and mutation type names plus every type with
                    // its kind and fields.
                    var schema = await GraphQlClient.SchemaAsync(ziel, ct).ConfigureAwait(false);
                    w.WriteString("abfragetyp", schema.Abfragetyp);
                    w.WriteString("aenderungstyp", schema.Aenderungstyp);
                    w.WriteStartArray("typen");
                    foreach (var typ in schema.Typen)
                    {
                        w.WriteStartObject();
                        w.WriteString("name", typ.Name);
                        w.WriteString("art", typ.Art);
                        SchreibeFelder(w, typ.Felder);
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();
                    break;
                // Covers the InfluxQL, Flux and InfluxDB 3 SQL languages alike: a list of database
                // names and the measurements with fields, tags and tag values.
                default:
                    var influx = await Zugangskatalog.InfluxAsync(ziel, ct).ConfigureAwait(false);
                    w.WriteStartArray("datenbanken");
                    foreach (var db in influx.Datenbanken) w.WriteStringValue(db);
                    w.WriteEndArray();
                    w.WriteStartArray("messungen");
                    foreach (var m in influx.Messungen)
                    {
                        w.WriteStartObject();
                        w.WriteString("name", m.Name);
                        SchreibeFelder(w, m.Felder);
                        w.WriteStartArray("tags");
                        foreach (var tag in m.Tags) w.WriteStringValue(tag);
                        w.WriteEndArray();
                        // Je Tag seine Werte.
                        w.WriteStartObject("werte");
                        // Missing tag values still produce an empty "werte" object, so the JSON
                        // shape stays the same.
                        foreach (var (tag, werte) in m.TagWerte ?? new Dictionary<string, IReadOnlyList<string>>())
                        {
                            w.WriteStartArray(tag);
                            foreach (var wert in werte) w.WriteStringValue(wert);
                            w.WriteEndArray();
                        }
                        w.WriteEndObject();
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();
                    break;
            }
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(strom.ToArray());
    }

    /// <summary>
    /// Writes a named "felder" property, so it must be called while an object is open on the
    /// writer.
    /// </summary>
    private static void SchreibeFelder(Utf8JsonWriter w, IReadOnlyList<(string Name, string Typ)> felder)
    {
        w.WriteStartArray("felder");
        foreach (var (name, typ) in felder)
        {
            w.WriteStartObject();
            w.WriteString("name", name);
            w.WriteString("typ", typ);
            w.WriteEndObject();
        }
        w.WriteEndArray();
    }

    /// <summary>Der Rechnername aus dem Servereintrag der Verbindung: ohne Präfix >tcp:<, Port (>name,port<), Instanz
    /// (>name\instanz<) und Klammern; >.<, >(local)<, >localhost< und ein leerer Name lauten zur Loopback-Anschrift.</summary>
    internal static string Rechner(string server)
    {
        // Example: "tcp:[db1],1433" loses the prefix, then the port, then the brackets and gives
        // "db1"; "HOST\inst" gives "HOST".
        var s = server.Trim();
        if (s.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)) s = s[4..];
        var komma = s.IndexOf(',', StringComparison.Ordinal);
        if (komma >= 0) s = s[..komma];
        var gegenstrich = s.IndexOf('\\', StringComparison.Ordinal);
        if (gegenstrich >= 0) s = s[..gegenstrich];
        s = s.Trim().Trim('[', ']');
        return s is "." or "(local)" or "" || s.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            ? "127.0.0.1" : s;
    }
}
