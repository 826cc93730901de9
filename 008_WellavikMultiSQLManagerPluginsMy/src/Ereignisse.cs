using System;
using System.Collections.Generic;
using System.Text;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Die Befehle auf einem Ereignis (<c>EVENT</c>): aktivieren und deaktivieren, erzeugt als „ALTER EVENT … ENABLE/DISABLE“.
/// Ein nicht laufender Ereignisplaner, der Definierer und ein auf einem Replikat deaktiviertes Ereignis kommen als
/// Kommentar mit dem Skript.
/// </summary>
internal static class Ereignisse
{
    /// <summary>Der Hinweis auf ein Ereignis, das auf einem Replikat deaktiviert ist.</summary>
    internal const string HinweisReplikat = "Hinweis: Das Ereignis ist auf einem Replikat deaktiviert (von der Quelle repliziert); aktivieren nur, wenn dieser Server die Quelle ist, sonst läuft es doppelt.";

    internal const string HinweisDefiner = "Hinweis: Wer ALTER EVENT ausführt, wird Definierer des Ereignisses (Referenzhandbuch 8.4, „ALTER EVENT“); das Ereignis läuft danach mit dessen Rechten.";

    internal static string HinweisPlaner(string? wert)
    {
        // A missing value reads "unbekannt", and longer server values are cut to 16 characters.
        string spur = string.IsNullOrEmpty(wert) ? "unbekannt" : wert.Length <= 16 ? wert : wert[..16];
        // Ein Planer im Zustand „DISABLED“ lässt sich nur mit einem Neustart des Servers einschalten.
        bool kein_neustart = string.Equals(spur, "DISABLED", StringComparison.OrdinalIgnoreCase);
        return "Hinweis: Der Ereignisplaner läuft nicht (event_scheduler = " + spur + "); kein Ereignis wird ausgeführt"
            + (kein_neustart ? ", und der Planer lässt sich nur mit einem Neustart des Servers einschalten." : ", bis ein Verwalter ihn einschaltet.")
            + " Das Plugin ändert diese serverweite Einstellung nicht.";
    }

    private static bool PlanerLaeuft(string? wert)
    {
        // Der Planer läuft nur bei „ON“ oder „1“.
        string? gross = wert?.Trim().ToUpperInvariant();
        // Null and every other value, including "OFF" and "DISABLED", count as not running. So a
        // missing event_scheduler attribute still adds the planner note.
        return gross is "ON" or "1";
    }

    internal static void Befehle(Faehigkeiten f, Knoten knoten, string? unvollstaendig, List<Befehl> liste)
    {
        // Without a "zustand" attribute, neither command is locked by state.
        string? zustand = knoten.Merkmale is { } merkmale && merkmale.TryGetValue("zustand", out string? z) ? z.ToUpperInvariant() : null;
        string? planer = f.Server.Merkmale.TryGetValue("event_scheduler", out string? wert) ? wert : null;
        Objektname name = knoten.Objekt;
        // Covers both names a server uses for an event disabled on a replica.
        bool replikat = zustand is "SLAVESIDE_DISABLED" or "REPLICA_SIDE_DISABLED";
        // unvollstaendig takes precedence over the state reason. The script lambda runs only when
        // the command is enabled. Only ENABLE passes replikat, because the replica note concerns
        // enabling.
        liste.Add(Befehl(f, unvollstaendig ?? (zustand == "ENABLED" ? "Das Ereignis ist schon aktiviert." : null), "ereignis.aktivieren", "Ereignis aktivieren (ALTER EVENT … ENABLE)",
            () => Skript(name.Datenbank, name.Name, "ENABLE", planer, replikat)));
        liste.Add(Befehl(f, unvollstaendig ?? (zustand == "DISABLED" ? "Das Ereignis ist schon deaktiviert." : null), "ereignis.deaktivieren", "Ereignis deaktivieren (ALTER EVENT … DISABLE)",
            () => Skript(name.Datenbank, name.Name, "DISABLE", planer)));
    }

    private static Befehl Befehl(Faehigkeiten f, string? sperre, string kennung, string text, Func<string> skript)
    {
        // The capability check comes first, and a blank reason from Gruende falls back to the
        // fixed text. Locked commands carry an empty query target.
        if (!f.Hat(Faehigkeit.AgentJobs))
            return new Befehl(kennung, text, new AbfrageZiel(string.Empty), false, f.Gruende.TryGetValue(Faehigkeit.AgentJobs, out string? g) && !string.IsNullOrWhiteSpace(g) ? g : "Der Server unterstützt keine Ereignisse.");
        // Ein Befehl, den die bekannte Lage verbietet, kommt gesperrt und mit seinem Grund.
        return sperre is not null ? new Befehl(kennung, text, new AbfrageZiel(string.Empty), false, sperre) : new Befehl(kennung, text, new AbfrageZiel(skript()), true);
    }

    /// <summary>
    /// „ALTER EVENT“ (Referenzhandbuch 8.4, „ALTER EVENT“). Der Hinweis auf den Definierer und, wenn der Ereignisplaner
    /// aus ist, der auf den Planer kommen als Kommentar hinter das Skript; ein Replikat bekommt seinen Hinweis genauso.
    /// </summary>
    internal static string Skript(string datenbank, string name, string richtung, string? planer, bool replikat = false)
    {
        // Only these two words are written into the statement verbatim.
        if (richtung is not ("ENABLE" or "DISABLE"))
            throw new ArgumentException("Nur ENABLE und DISABLE.", nameof(richtung));
        StringBuilder text = new(512);
        text.Append("ALTER EVENT ").Append(MyText.Zweiteilig(datenbank, name)).Append(' ').Append(richtung).Append(';').Append('\n');
        if (replikat && richtung == "ENABLE")
            text.Append("-- ").Append(MyText.Entschaerfe(HinweisReplikat)).Append('\n');
        // The definer note goes with every script; the planner note follows only when the planner
        // is not running.
        text.Append("-- ").Append(MyText.Entschaerfe(HinweisDefiner)).Append('\n');
        if (!PlanerLaeuft(planer))
            text.Append("-- ").Append(MyText.Entschaerfe(HinweisPlaner(planer))).Append('\n');
        return text.ToString();
    }
}
