using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Dienst;

/// <summary>
/// Der Verwaltungsdienst: beantwortet jede Anfragezeile mit genau einer Antwortzeile, die die
/// Kennung der Anfrage trägt, und meldet die Ereignisse der Läufe unaufgefordert über
/// <see cref="Benachrichtigung"/>.
/// <para>
/// Die offenen Verbindungen hält die <see cref="Verbindungsverwaltung"/> von Core; jede Anfrage
/// erreicht ihre Verbindung über deren Sperre, so dass auf einer Verbindung nie zwei Aufrufe
/// zugleich laufen. Keine Ausnahme verlässt <see cref="BearbeiteAsync"/>: die Dienstschleife fängt
/// keine, jede würde den Prozess beenden. Jeder Fehler wird eine <c>fehler</c>-Antwort.
/// </para>
/// </summary>
internal sealed class Verwaltungsdienst(PluginRegister register, string profilPfad) : IAsyncDisposable
{
    /// <summary>
    /// Abstand zwischen zwei Abrufen eines Profilers: jeder Abruf hält die Verbindung, solange er liest.
    /// </summary>
    private static readonly TimeSpan Profilerabstand = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Non-ASCII text such as „ü“ goes out as itself rather than as \u escapes; control characters
    /// and line breaks are still escaped, so every answer stays one line.
    /// </summary>
    private static readonly JsonWriterOptions Schreiboptionen = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static ProtokollJson Json => ProtokollJson.Default;

    private readonly Verbindungsverwaltung _verbindungen = new(register);
    private readonly ConcurrentDictionary<string, Lauf> _laeufe = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> _dialoge = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _profilsperre = new(1, 1);
    private readonly CancellationTokenSource _ende = new();
    private int _naechsterLauf;
    private int _naechsterDialog;

    /// <summary>
    /// Sendet eine unaufgeforderte Zeile (Ereignisse der Läufe); null: niemand hört zu. Wird je
    /// Senden einmal gelesen.
    /// </summary>
    public Func<string, ValueTask>? Benachrichtigung { get; set; }

    /// <summary>Ein Lauf oder Profiler im Hintergrund: seine Verbindung, sein Abbruch, seine Aufgabe.</summary>
    private sealed record Lauf(string Verbindung, CancellationTokenSource Abbruch)
    {
        public Task Aufgabe { get; set; } = Task.CompletedTask;
    }

    /// <summary>
    /// Beantwortet eine Anfragezeile. Wirft nie: eine unlesbare Zeile, eine unbekannte Methode, ein
    /// fehlender Parameter und jeder Fehler dahinter werden eine <c>fehler</c>-Antwort.
    /// </summary>
    public async ValueTask<string> BearbeiteAsync(string zeile, CancellationToken ct)
    {
        string? id = null;
        JsonDocument dokument;
        try
        {
            dokument = JsonDocument.Parse(zeile);
        }
        catch (JsonException ex)
        {
            return Fehlerantwort(null, "Die Anfrage ist kein lesbares JSON: " + ex.Message);
        }
        using var _ = dokument;
        try
        {
            var anfrage = dokument.RootElement;
            if (anfrage.ValueKind != JsonValueKind.Object)
                throw new Anfragefehler("Die Anfrage ist kein JSON-Objekt.");
            // The id goes back exactly as sent, a string with its quotes, a number as written.
            if (anfrage.TryGetProperty("id", out var kennung) && kennung.ValueKind is JsonValueKind.String or JsonValueKind.Number)
                id = kennung.GetRawText();
            else
                throw new Anfragefehler("Die Anfrage hat keine Kennung „id“ (Text oder Zahl).");
            if (!anfrage.TryGetProperty("methode", out var methode) || methode.ValueKind != JsonValueKind.String)
                throw new Anfragefehler("Die Anfrage nennt keine Methode „methode“.");
            var parameter = anfrage.TryGetProperty("parameter", out var p) ? p : default;
            if (parameter.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null or JsonValueKind.Object))
                throw new Anfragefehler("Die Parameter „parameter“ sind kein JSON-Objekt.");
            var (wert, typ) = await FuehreAusAsync(methode.GetString()!, parameter, ct).ConfigureAwait(false);
            return Zeile(w =>
            {
                w.WritePropertyName("id");
                w.WriteRawValue(id);
                w.WritePropertyName("ergebnis");
                JsonSerializer.Serialize(w, wert, typ);
            });
        }
        catch (Exception ex)
        {
            return Fehlerantwort(id, ex.Message);
        }
    }

    /// <summary>
    /// Die Fehlerantwort auf eine Anfrage.
    /// </summary>
    /// <param name="id">Die Kennung der Anfrage als JSON, so wie sie gesendet wurde; null: keine lesbare.</param>
    /// <param name="meldung">Der Fehler in einem Satz.</param>
    public static string Fehlerantwort(string? id, string meldung) => Zeile(w =>
    {
        w.WritePropertyName("id");
        if (id is null)
            w.WriteNullValue();
        else
            w.WriteRawValue(id);
        w.WriteString("fehler", meldung);
    });

    /// <summary>Eine Zeile: ein JSON-Objekt, dessen Glieder <paramref name="glieder"/> schreibt.</summary>
    private static string Zeile(Action<Utf8JsonWriter> glieder)
    {
        var puffer = new ArrayBufferWriter<byte>();
        using (var w = new Utf8JsonWriter(puffer, Schreiboptionen))
        {
            w.WriteStartObject();
            glieder(w);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(puffer.WrittenSpan);
    }

    /// <summary>Führt die Methode aus und liefert das Ergebnis mit dem Typ, als der es geschrieben wird.</summary>
    private async ValueTask<(object? Wert, JsonTypeInfo Typ)> FuehreAusAsync(string methode, JsonElement p, CancellationToken ct)
    {
        switch (methode)
        {
            case "plugins":
                return (register.Alle.Select(x => new PluginBeschreibung(
                    x.Info.Kennung, x.Info.Anzeigename, x.Info.Standardport, x.Info.Abfragesprache)).ToArray(), Json.PluginBeschreibungArray);
            case "profile":
                await _profilsperre.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    return (await LiesProfileAsync(ct).ConfigureAwait(false), Json.VerbindungsprofilArray);
                }
                finally
                {
                    _profilsperre.Release();
                }
            case "profilSpeichern":
                {
                    var profil = Wert(p, "profil", Json.Verbindungsprofil);
                    await AendereProfileAsync(l =>
                    {
                        var stelle = l.FindIndex(x => x.Kennung == profil.Kennung);
                        if (stelle < 0)
                            l.Add(profil);
                        else
                            l[stelle] = profil;
                        return true;
                    }, ct).ConfigureAwait(false);
                    return (true, Json.Boolean);
                }
            case "profilLoeschen":
                {
                    var kennung = Text(p, "kennung");
                    return (await AendereProfileAsync(l => l.RemoveAll(x => x.Kennung == kennung) > 0, ct).ConfigureAwait(false), Json.Boolean);
                }
            case "verbinden":
                {
                    var offen = await _verbindungen.VerbindeAsync(Wert(p, "profil", Json.Verbindungsprofil),
                        TextOderNull(p, "kennwort"), ct).ConfigureAwait(false);
                    var server = offen.Verbindung.Faehigkeiten.Server;
                    return (new Verbindungsergebnis(offen.Kennung, server.Produkt, server.Fassung), Json.Verbindungsergebnis);
                }
            case "trennen":
                {
                    var verbindung = Text(p, "verbindung");
                    foreach (var (_, lauf) in _laeufe)
                        if (lauf.Verbindung == verbindung && await BrichAbAsync(lauf).ConfigureAwait(false))
                            // A cancelled profiler closes under the connection's lock before the
                            // connection goes; waited for at most 30 seconds, as in DisposeAsync.
                            await Task.WhenAny(lauf.Aufgabe, Task.Delay(TimeSpan.FromSeconds(30))).ConfigureAwait(false);
                    foreach (var (dialog, eintrag) in _dialoge)
                        if (eintrag == verbindung)
                            _dialoge.TryRemove(dialog, out _);
                    return (await _verbindungen.TrenneAsync(verbindung).ConfigureAwait(false), Json.Boolean);
                }
            case "kinder":
                {
                    var knoten = p.ValueKind == JsonValueKind.Object && p.TryGetProperty("knoten", out var k) && k.ValueKind != JsonValueKind.Null
                        ? Wert(p, "knoten", Json.Knoten) : null;
                    return ((await MitAsync(p, (v, c) => v.Plugin.KinderAsync(v.Kontext, knoten, c), ct).ConfigureAwait(false)).ToArray(), Json.KnotenArray);
                }
            case "befehle":
                {
                    var knoten = Wert(p, "knoten", Json.Knoten);
                    var befehle = await MitAsync(p, (v, _) => ValueTask.FromResult(Befehle(v, knoten)), ct).ConfigureAwait(false);
                    return (befehle.Select(BefehlBeschreibung.Aus).ToArray(), Json.BefehlBeschreibungArray);
                }
            case "skript":
                {
                    var knoten = Wert(p, "knoten", Json.Knoten);
                    var art = Wert(p, "art", Json.Skriptart);
                    return (await MitAsync(p, (v, c) => v.Plugin.SkriptAsync(v.Kontext, knoten, art, c), ct).ConfigureAwait(false), Json.String);
                }
            case "befehlText":
                {
                    var knoten = Wert(p, "knoten", Json.Knoten);
                    var kennung = Text(p, "befehl");
                    return (await MitAsync(p, (v, c) =>
                    {
                        var befehl = Befehle(v, knoten).FirstOrDefault(b => b.Kennung == kennung)
                            ?? throw new Anfragefehler($"Den Befehl „{kennung}“ gibt es an diesem Knoten nicht.");
                        return Befehlsausfuehrung.LoeseAufAsync(v.Plugin, v.Kontext, knoten, befehl, c);
                    }, ct).ConfigureAwait(false), Json.String);
                }
            case "dialog":
                {
                    var verbindung = Text(p, "verbindung");
                    var knoten = Wert(p, "knoten", Json.Knoten);
                    var art = Wert(p, "art", Json.Dialogart);
                    var modell = await MitAsync(p, (v, c) => v.Plugin.DialogAsync(v.Kontext, knoten, art, c), ct).ConfigureAwait(false);
                    var dialog = "d" + Interlocked.Increment(ref _naechsterDialog).ToString(CultureInfo.InvariantCulture);
                    _dialoge[dialog] = verbindung;
                    return (new Dialogergebnis(dialog, modell), Json.Dialogergebnis);
                }
            case "anwenden":
                {
                    var dialog = Text(p, "dialog");
                    var modell = Wert(p, "modell", Json.Dialogmodell);
                    if (!_dialoge.TryGetValue(dialog, out var offen))
                        throw new Anfragefehler($"Den Dialog „{dialog}“ gibt es nicht (mehr).");
                    var skript = await _verbindungen.MitVerbindungAsync(offen,
                        (v, c) => v.Plugin.AnwendenAsync(v.Kontext, modell, c), ct).ConfigureAwait(false);
                    return (Anwendeergebnis(skript), Json.Anwendeergebnis);
                }
            case "umbenennen":
                {
                    var knoten = Wert(p, "knoten", Json.Knoten);
                    var name = Text(p, "name");
                    var skript = await MitAsync(p, (v, c) =>
                    {
                        var umbenennen = Optional<IUmbenennen>(v, "das Umbenennen");
                        return name == knoten.Objekt?.Name
                            ? ValueTask.FromResult(Umbenennung.Unveraendert)
                            : umbenennen.UmbenennenAsync(v.Kontext, knoten, name, c);
                    }, ct).ConfigureAwait(false);
                    return (Anwendeergebnis(skript), Json.Anwendeergebnis);
                }
            case "ausfuehren":
                {
                    var text = Text(p, "text");
                    var optionen = LiesLaufoptionen(p);
                    return Starte(p, (v, c) => Abfragelauf.AusfuehrenAsync(v.Plugin, v.Kontext, text, optionen, c), optionen);
                }
            case "plan":
                {
                    var text = Text(p, "text");
                    var art = Wert(p, "art", Json.Planart);
                    var optionen = LiesLaufoptionen(p);
                    return Starte(p, (v, c) => Abfragelauf.PlanAsync(v.Plugin, v.Kontext, text, art, optionen, c), optionen);
                }
            case "sprachabfrage":
                {
                    var knoten = Wert(p, "knoten", Json.Knoten);
                    var sprache = Text(p, "sprache");
                    var text = Text(p, "text");
                    var optionen = LiesLaufoptionen(p);
                    return Starte(p, (v, c) => Optional<ISprachzugaenge>(v, "Zugangssprachen")
                        .SpracheAusfuehrenAsync(v.Kontext, v.Profil, v.Kennwort, knoten, sprache, text, optionen, c), optionen);
                }
            case "sprachkatalog":
                {
                    var knoten = Wert(p, "knoten", Json.Knoten);
                    var sprache = Text(p, "sprache");
                    var datenbank = TextOderNull(p, "datenbank") ?? "";
                    return (await MitAsync(p, (v, c) => Optional<ISprachzugaenge>(v, "Zugangssprachen")
                        .SpracheKatalogAsync(v.Kontext, v.Profil, v.Kennwort, knoten, sprache, datenbank, c), ct).ConfigureAwait(false), Json.String);
                }
            case "profilerStarten":
                return (await StarteProfilerAsync(p, ct).ConfigureAwait(false), Json.Laufergebnis);
            case "abbrechen":
                {
                    return (_laeufe.TryGetValue(Text(p, "lauf"), out var lauf) && await BrichAbAsync(lauf).ConfigureAwait(false), Json.Boolean);
                }
            case "tabelle":
                {
                    var knoten = Wert(p, "knoten", Json.Knoten);
                    return (await MitAsync(p, async (v, c) =>
                    {
                        var tabelle = Optional<ITabellenbearbeitung>(v, "die Tabellenbearbeitung");
                        var spalten = await tabelle.SpaltenAsync(v.Kontext, knoten, c).ConfigureAwait(false);
                        var bearbeitbar = Tabellenbau.Bearbeitbar(spalten, out var grund);
                        var nurLesen = tabelle.NurLesenGrund(v.Kontext);
                        return new Tabellenergebnis(spalten, bearbeitbar && nurLesen is null, nurLesen ?? grund, tabelle.Tabellenname(knoten));
                    }, ct).ConfigureAwait(false), Json.Tabellenergebnis);
                }
            case "zeileAendern":
            case "zeileEinfuegen":
            case "zeileLoeschen":
                {
                    var knoten = Wert(p, "knoten", Json.Knoten);
                    var schluessel = methode == "zeileEinfuegen" ? null : Wert(p, "schluessel", Json.IReadOnlyDictionaryStringString);
                    var werte = methode == "zeileLoeschen" ? null : Wert(p, "werte", Json.IReadOnlyDictionaryStringString);
                    return (await MitAsync(p, async (v, c) =>
                    {
                        var tabelle = Optional<ITabellenbearbeitung>(v, "die Tabellenbearbeitung");
                        var spalten = await tabelle.SpaltenAsync(v.Kontext, knoten, c).ConfigureAwait(false);
                        var name = tabelle.Tabellenname(knoten);
                        return methode switch
                        {
                            "zeileAendern" => Tabellenbau.Aendern(tabelle.Dialekt, name, spalten, schluessel!, werte!),
                            "zeileEinfuegen" => Tabellenbau.Einfuegen(tabelle.Dialekt, name, spalten, werte!),
                            _ => Tabellenbau.Loeschen(tabelle.Dialekt, name, spalten, schluessel!),
                        };
                    }, ct).ConfigureAwait(false), Json.String);
                }
            case "entwurf":
                {
                    var knoten = Wert(p, "knoten", Json.Knoten);
                    var entwurf = Wert(p, "entwurf", Json.Abfrageentwurf);
                    return (await MitAsync(p, async (v, c) =>
                    {
                        var tabelle = Optional<ITabellenbearbeitung>(v, "die Tabellenbearbeitung");
                        var spalten = await tabelle.SpaltenAsync(v.Kontext, knoten, c).ConfigureAwait(false);
                        return Tabellenbau.Auswahl(tabelle.Dialekt, tabelle.Tabellenname(knoten), spalten, entwurf);
                    }, ct).ConfigureAwait(false), Json.String);
                }
            case "katalog":
                return (await MitAsync(p, async (v, c) =>
                {
                    var katalog = Optional<IKatalog>(v, "einen Katalog");
                    return new Katalogergebnis(await katalog.KatalogAsync(v.Kontext, c).ConfigureAwait(false),
                        await katalog.RoutinenAsync(v.Kontext, c).ConfigureAwait(false));
                }, ct).ConfigureAwait(false), Json.Katalogergebnis);
            case "optionen":
                return (await MitAsync(p, (v, _) => ValueTask.FromResult(
                    Optional<IAbfrageoptionen>(v, "Abfrageoptionen").Abfrageoptionen(v.Kontext).ToArray()), ct).ConfigureAwait(false), Json.AbfrageoptionArray);
            case "optionenSkript":
                {
                    var werte = Wert(p, "werte", Json.IReadOnlyDictionaryStringString);
                    return (await MitAsync(p, (v, _) => ValueTask.FromResult(
                        Optional<IAbfrageoptionen>(v, "Abfrageoptionen").Skript(v.Kontext, werte)), ct).ConfigureAwait(false), Json.String);
                }
            default:
                throw new Anfragefehler($"Die Methode „{Kuerze(methode)}“ gibt es nicht.");
        }
    }

    /// <summary>Die Befehle des Plugins am Knoten, mit dem Umbenennen, wo das Plugin es kann.</summary>
    private static IReadOnlyList<Befehl> Befehle(Serververbindung v, Knoten knoten) =>
        Umbenennung.MitEintrag(v.Plugin.Befehle(v.Kontext, knoten), Umbenennung.Befehl(v.Plugin, v.Kontext, knoten));

    private static Anwendeergebnis Anwendeergebnis(Aenderungsskript skript) =>
        new(skript.Ausfuehrtext, skript.Text, skript.Hinweise, skript.Leer);

    /// <summary>Die Nebenschnittstelle des Plugins; fehlt sie, ein Fehler in einem Satz.</summary>
    private static T Optional<T>(Serververbindung v, string was) where T : class =>
        v.Plugin as T ?? throw new Anfragefehler($"Das Plugin „{v.Plugin.Info.Anzeigename}“ bietet {was} nicht an.");

    /// <summary>Der Aufruf mit der Verbindung, die der Parameter „verbindung“ nennt, unter ihrer Sperre.</summary>
    private Task<T> MitAsync<T>(JsonElement p, Func<Serververbindung, CancellationToken, ValueTask<T>> aufruf, CancellationToken ct) =>
        _verbindungen.MitVerbindungAsync(Text(p, "verbindung"), aufruf, ct);

    // ------------------------------------------------------------------ Läufe

    /// <summary>
    /// Die Obergrenzen eines Laufs: die Vorgaben, überschrieben von den Feldern, die „optionen“ nennt.
    /// </summary>
    private static Laufoptionen LiesLaufoptionen(JsonElement p)
    {
        var vorgabe = Laufoptionen.Vorgabe;
        if (p.ValueKind != JsonValueKind.Object || !p.TryGetProperty("optionen", out var o) || o.ValueKind == JsonValueKind.Null)
            return vorgabe;
        if (o.ValueKind != JsonValueKind.Object)
            throw new Anfragefehler("Der Parameter „optionen“ ist kein JSON-Objekt.");
        int? Zahl(string name) => o.TryGetProperty(name, out var z) && z.ValueKind != JsonValueKind.Null
            ? z.ValueKind == JsonValueKind.Number && z.TryGetInt32(out var n) ? n : throw new Anfragefehler($"Die Option „{name}“ ist keine ganze Zahl.")
            : null;
        bool? Schalter(string name) => o.TryGetProperty(name, out var s) && s.ValueKind != JsonValueKind.Null
            ? s.ValueKind is JsonValueKind.True or JsonValueKind.False ? s.GetBoolean() : throw new Anfragefehler($"Die Option „{name}“ ist kein Wahrheitswert.")
            : null;
        return new Laufoptionen(
            Zahl("maxZeilenJeMenge") ?? vorgabe.MaxZeilenJeMenge,
            Zahl("maxZeichenJeWert") ?? vorgabe.MaxZeichenJeWert,
            Schalter("beiFehlerWeiter") ?? vorgabe.BeiFehlerWeiter,
            Zahl("zeitlimit") ?? vorgabe.Zeitlimit,
            Zahl("maxMeldungen") ?? vorgabe.MaxMeldungen);
    }

    /// <summary>
    /// Startet einen Lauf im Hintergrund unter der Sperre seiner Verbindung und liefert sofort seine
    /// Kennung. Jedes Ereignis geht als Benachrichtigung hinaus; <c>laufBeendet</c> ist die letzte
    /// Zeile jedes Laufs, auch nach Abbruch oder Fehler.
    /// </summary>
    private (object, JsonTypeInfo) Starte(JsonElement p,
        Func<Serververbindung, CancellationToken, IAsyncEnumerable<Laufereignis>> quelle, Laufoptionen optionen)
    {
        var verbindung = Text(p, "verbindung");
        if (!_verbindungen.Versuche(verbindung, out var offen))
            throw new Anfragefehler($"Die Verbindung „{Kuerze(verbindung)}“ ist nicht offen.");
        var abbruch = CancellationTokenSource.CreateLinkedTokenSource(_ende.Token);
        IAsyncEnumerable<Laufereignis> ereignisse;
        try
        {
            // Built here, so arguments the run refuses (a negative limit …) are answered as fehler;
            // the run itself touches the connection only under its lock below.
            ereignisse = quelle(offen.Verbindung, abbruch.Token);
        }
        catch (Exception)
        {
            abbruch.Dispose();
            throw;
        }
        var kennung = "l" + Interlocked.Increment(ref _naechsterLauf).ToString(CultureInfo.InvariantCulture);
        var lauf = new Lauf(verbindung, abbruch);
        _laeufe[kennung] = lauf;
        lauf.Aufgabe = Task.Run(async () =>
        {
            var uhr = Stopwatch.StartNew();
            var beendet = false;
            try
            {
                await using var sperre = await _verbindungen.SperreAsync(verbindung, lauf.Abbruch.Token).ConfigureAwait(false);
                await foreach (var ereignis in ereignisse.ConfigureAwait(false))
                {
                    beendet |= ereignis is LaufBeendet;
                    await SendeAsync(Ereigniszeile(kennung, ereignis, optionen)).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // A run that could not start or broke off reports why, as a run's error would.
                if (!lauf.Abbruch.IsCancellationRequested)
                    await SendeAsync(Fehlerzeile(kennung, ex)).ConfigureAwait(false);
            }
            finally
            {
                if (!beendet)
                    await SendeAsync(Ereigniszeile(kennung,
                        new LaufBeendet(uhr.Elapsed, lauf.Abbruch.IsCancellationRequested ? 0 : 1, lauf.Abbruch.IsCancellationRequested), optionen)).ConfigureAwait(false);
                _laeufe.TryRemove(kennung, out _);
                lauf.Abbruch.Dispose();
            }
        });
        return (new Laufergebnis(kennung), Json.Laufergebnis);
    }

    /// <summary>
    /// Startet den Profiler des Plugins und liest ihn im Hintergrund, bis er abgebrochen wird; jeder
    /// Abruf mit Ereignissen geht als eine Benachrichtigung <c>profiler</c> hinaus.
    /// </summary>
    private async ValueTask<Laufergebnis> StarteProfilerAsync(JsonElement p, CancellationToken ct)
    {
        var verbindung = Text(p, "verbindung");
        var optionen = Wert(p, "optionen", Json.Profileroptionen);
        var profilerlauf = await MitAsync(p, (v, c) =>
        {
            var profiler = Optional<IProfiler>(v, "einen Profiler");
            return profiler.ProfilerGrund(v.Kontext) is { } grund
                ? throw new Anfragefehler(grund)
                : profiler.StarteProfilerAsync(v.Kontext, optionen, c);
        }, ct).ConfigureAwait(false);
        var kennung = "l" + Interlocked.Increment(ref _naechsterLauf).ToString(CultureInfo.InvariantCulture);
        var lauf = new Lauf(verbindung, CancellationTokenSource.CreateLinkedTokenSource(_ende.Token));
        _laeufe[kennung] = lauf;
        lauf.Aufgabe = Task.Run(async () =>
        {
            var uhr = Stopwatch.StartNew();
            var token = lauf.Abbruch.Token;
            var fehler = 0;
            try
            {
                while (!token.IsCancellationRequested)
                {
                    IReadOnlyList<Profilerereignis> gelesen;
                    await using (await _verbindungen.SperreAsync(verbindung, token).ConfigureAwait(false))
                        gelesen = await profilerlauf.LiesAsync(token).ConfigureAwait(false);
                    var (ereignisse, ueberzaehlig) = Profilerfilter.Filtere(gelesen, optionen);
                    if (ereignisse.Count > 0 || ueberzaehlig > 0)
                        await SendeAsync(Zeile(w =>
                        {
                            w.WriteString("ereignis", "profiler");
                            w.WriteString("lauf", kennung);
                            w.WritePropertyName("ereignisse");
                            JsonSerializer.Serialize(w, ereignisse.ToArray(), Json.ProfilerereignisArray);
                            w.WriteNumber("ueberzaehlig", ueberzaehlig);
                        })).ConfigureAwait(false);
                    await Task.Delay(Profilerabstand, token).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                fehler = 1;
                await SendeAsync(Fehlerzeile(kennung, ex)).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Abgebrochen: das Ende meldet laufBeendet.
            }
            finally
            {
                // The profiler is closed under the connection's lock when it can be had within 30
                // seconds (closing may talk to the server), else without it.
                Verbindungssperre? sperre = null;
                try
                {
                    using var frist = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    sperre = await _verbindungen.SperreAsync(verbindung, frist.Token).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Ohne Sperre: die Verbindung ist getrennt oder belegt.
                }
                try
                {
                    await profilerlauf.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Ein Profiler, der sich nicht schließen lässt, endet mit seiner Verbindung.
                }
                if (sperre is not null)
                    await sperre.DisposeAsync().ConfigureAwait(false);
                await SendeAsync(Ereigniszeile(kennung, new LaufBeendet(uhr.Elapsed, fehler, token.IsCancellationRequested),
                    Laufoptionen.Vorgabe)).ConfigureAwait(false);
                _laeufe.TryRemove(kennung, out _);
                lauf.Abbruch.Dispose();
            }
        });
        return new Laufergebnis(kennung);
    }

    /// <summary>Bricht einen Lauf ab; false, wenn er eben zu Ende gegangen ist.</summary>
    private static async ValueTask<bool> BrichAbAsync(Lauf lauf)
    {
        try
        {
            await lauf.Abbruch.CancelAsync().ConfigureAwait(false);
            return true;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }

    /// <summary>Sendet eine Benachrichtigung; ohne Zuhörer oder bei kaputter Leitung geht sie verloren.</summary>
    private async ValueTask SendeAsync(string zeile)
    {
        var senden = Benachrichtigung;
        if (senden is null)
            return;
        try
        {
            await senden(zeile).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Die Leitung ist weg oder die Schleife beendet: der Lauf geht ohne Zuhörer zu Ende.
        }
    }

    /// <summary>Die Fehlermeldung eines Laufs oder Profilers, der nicht starten konnte oder abbrach, wie ein Fehler des Laufs sie meldet.</summary>
    private static string Fehlerzeile(string lauf, Exception ex) => Ereigniszeile(lauf,
        new Meldungsereignis(0, new Meldung(ex.Message, 0, 16, 1, 0, "", true), 1), Laufoptionen.Vorgabe);

    /// <summary>
    /// Die Benachrichtigung zu einem Laufereignis: <c>ereignis</c> ist der Name des Records in camel
    /// case, <c>lauf</c> die Kennung des Laufs, dann die Glieder des Records.
    /// </summary>
    private static string Ereigniszeile(string lauf, Laufereignis ereignis, Laufoptionen optionen) => Zeile(w =>
    {
        w.WriteString("ereignis", JsonNamingPolicy.CamelCase.ConvertName(ereignis.GetType().Name));
        w.WriteString("lauf", lauf);
        switch (ereignis)
        {
            case StapelBegonnen s:
                w.WriteNumber("nummer", s.Nummer);
                w.WriteNumber("startzeile", s.Startzeile);
                break;
            case Ergebnismenge m:
                w.WriteNumber("stapel", m.Stapel);
                w.WriteStartArray("spalten");
                foreach (var spalte in m.Spalten)
                {
                    w.WriteStartObject();
                    w.WriteString("name", spalte.Name);
                    w.WriteString("datentyp", spalte.Datentyp);
                    w.WriteBoolean("zahl", Werttext.IstZahl(spalte.ClrTyp));
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteStartArray("zeilen");
                foreach (var zeile in m.Zeilen)
                {
                    w.WriteStartArray();
                    // Abfragelauf has already cut long texts to the limit plus "…"; the extra
                    // character keeps that mark (and no limit stays none: int.MaxValue does not wrap).
                    foreach (var wert in zeile)
                        w.WriteStringValue(Werttext.Text(wert, (int)Math.Min(optionen.MaxZeichenJeWert + 1L, int.MaxValue)));
                    w.WriteEndArray();
                }
                w.WriteEndArray();
                w.WriteNumber("zeilenGesamt", m.ZeilenGesamt);
                w.WriteBoolean("abgeschnitten", m.Abgeschnitten);
                break;
            case Meldungsereignis m:
                w.WriteNumber("stapel", m.Stapel);
                w.WriteStartObject("meldung");
                w.WriteString("text", m.Meldung.Text);
                w.WriteNumber("nummer", m.Meldung.Nummer);
                w.WriteNumber("klasse", m.Meldung.Klasse);
                w.WriteNumber("status", m.Meldung.Status);
                w.WriteNumber("zeile", m.Meldung.Zeile);
                w.WriteString("prozedur", m.Meldung.Prozedur);
                w.WriteBoolean("istFehler", m.Meldung.IstFehler);
                w.WriteString("sqlstate", m.Meldung.Sqlstate);
                w.WriteEndObject();
                w.WriteNumber("zeileImSkript", m.ZeileImSkript);
                break;
            case ZeilenBetroffen z:
                w.WriteNumber("stapel", z.Stapel);
                w.WriteNumber("anzahl", z.Anzahl);
                break;
            case StapelBeendet s:
                w.WriteNumber("nummer", s.Nummer);
                w.WriteString("dauer", s.Dauer.ToString("c", CultureInfo.InvariantCulture));
                w.WriteBoolean("fehlgeschlagen", s.Fehlgeschlagen);
                break;
            case PlanErmittelt e:
                w.WriteNumber("stapel", e.Stapel);
                w.WritePropertyName("plan");
                JsonSerializer.Serialize(w, e.Plan, Json.Ausfuehrungsplan);
                break;
            case LaufBeendet l:
                w.WriteString("dauer", l.Dauer.ToString("c", CultureInfo.InvariantCulture));
                w.WriteNumber("fehler", l.Fehler);
                w.WriteBoolean("abgebrochen", l.Abgebrochen);
                break;
        }
    });

    // ------------------------------------------------------------------ Profile

    /// <summary>Die Profile der Profildatei; ohne Datei keine.</summary>
    private async ValueTask<Verbindungsprofil[]> LiesProfileAsync(CancellationToken ct)
    {
        if (!File.Exists(profilPfad))
            return [];
        await using var datei = File.OpenRead(profilPfad);
        return await JsonSerializer.DeserializeAsync(datei, Json.VerbindungsprofilArray, ct).ConfigureAwait(false) ?? [];
    }

    /// <summary>
    /// Ändert die Liste der Profile und schreibt die Datei, wenn sich etwas geändert hat; unter der
    /// Sperre der Profildatei, wie das Lesen.
    /// </summary>
    private async ValueTask<bool> AendereProfileAsync(Func<List<Verbindungsprofil>, bool> aendern, CancellationToken ct)
    {
        await _profilsperre.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var liste = (await LiesProfileAsync(ct).ConfigureAwait(false)).ToList();
            if (!aendern(liste))
                return false;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(profilPfad))!);
            await using var datei = File.Create(profilPfad);
            await JsonSerializer.SerializeAsync(datei, liste.ToArray(), Json.VerbindungsprofilArray, ct).ConfigureAwait(false);
            return true;
        }
        finally
        {
            _profilsperre.Release();
        }
    }

    // ------------------------------------------------------------------ Parameter

    private static string Text(JsonElement p, string name) =>
        TextOderNull(p, name) ?? throw new Anfragefehler($"Der Parameter „{name}“ fehlt.");

    private static string? TextOderNull(JsonElement p, string name)
    {
        if (p.ValueKind != JsonValueKind.Object || !p.TryGetProperty(name, out var wert) || wert.ValueKind == JsonValueKind.Null)
            return null;
        return wert.ValueKind == JsonValueKind.String ? wert.GetString() : throw new Anfragefehler($"Der Parameter „{name}“ ist kein Text.");
    }

    /// <summary>Ein Parameter, so gelesen, wie der Kontext ihn schreibt.</summary>
    private static T Wert<T>(JsonElement p, string name, JsonTypeInfo<T> typ)
    {
        if (p.ValueKind != JsonValueKind.Object || !p.TryGetProperty(name, out var wert) || wert.ValueKind == JsonValueKind.Null)
            throw new Anfragefehler($"Der Parameter „{name}“ fehlt.");
        try
        {
            return wert.Deserialize(typ) ?? throw new Anfragefehler($"Der Parameter „{name}“ fehlt.");
        }
        catch (JsonException ex)
        {
            throw new Anfragefehler($"Der Parameter „{name}“ ist unlesbar: {ex.Message}");
        }
    }

    /// <summary>Keeps echoed names short, e.g. a 100-character name becomes its first 64 characters plus "…".</summary>
    private static string Kuerze(string text) => text.Length <= 64 ? text : text[..64] + "…";

    /// <summary>Bricht alle Läufe und Profiler ab, wartet auf ihr Ende und schließt jede Verbindung.</summary>
    public async ValueTask DisposeAsync()
    {
        await _ende.CancelAsync().ConfigureAwait(false);
        try
        {
            // A statement the driver cannot interrupt may hold its run; the connections are closed
            // after 30 seconds regardless.
            await Task.WhenAll(_laeufe.Values.Select(l => l.Aufgabe)).WaitAsync(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Die Läufe enden mit ihren Verbindungen.
        }
        await _verbindungen.DisposeAsync().ConfigureAwait(false);
        _ende.Dispose();
        _profilsperre.Dispose();
    }
}

/// <summary>
/// Eine Anfrage, die so nicht zu beantworten ist (fehlender Parameter, unbekannte Methode …); ihre
/// Meldung wird die <c>fehler</c>-Antwort. Steht wie in Dienstmodell.cs, das nicht gebaut wird.
/// </summary>
internal sealed class Anfragefehler(string meldung) : Exception(meldung);
