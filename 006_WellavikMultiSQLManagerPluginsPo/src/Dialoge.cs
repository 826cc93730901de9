using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>
/// Erzeugt die Dialogmodelle eines Knotens und baut aus geänderten Modellen die Änderungsskripte.
/// </summary>
internal static class Dialoge
{
    /// <summary>Grund für Einstellungen, die serverweit gelten und im Manager nur lesbar sind.</summary>
    internal const string GrundServer = "Serverweite Einstellung, im Manager nur lesbar";

    /// <summary>
    /// Längste Kennung in PostgreSQL, gemessen in UTF-8-Bytes.
    /// </summary>
    internal const int MaxNameBytes = 63;

    /// <summary>Die höchste Zahl der Zeilen, die ein Rasterfeld enthalten darf.</summary>
    internal const int MaxZeilen = 10000;

    /// <summary>Holt den Dialog, den Knoten und Dialogart gemeinsam ergeben.</summary>
    internal static async ValueTask<Dialogmodell> ErzeugeAsync(Sitzungskontext kontext, Knoten knoten, Dialogart art, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        ArgumentNullException.ThrowIfNull(knoten);
        ct.ThrowIfCancellationRequested();
        // Security dialogs are checked first, so a node and dialog kind that belong to them never
        // reach the designer or property branches, even for Neu or Eigenschaften.
        if (Sicherheit.Gehoert(knoten.Art, art))
            return await Sicherheit.ErzeugeAsync(kontext, knoten, art, ct).ConfigureAwait(false);
        if (art is Dialogart.Neu or Dialogart.Entwerfen)
            return await Designer.ErzeugeAsync(kontext, knoten, art, ct).ConfigureAwait(false);
        if (art == Dialogart.Aktivitaet)
            return await Aktivitaet.ErzeugeAsync(kontext, knoten, ct).ConfigureAwait(false);
        // Verweigere throws for every kind except Eigenschaften, so the switch below only builds
        // property dialogs.
        Verweigere(kontext, art);
        return knoten.Art switch
        {
            Knotenart.Server => await DialogeDatenbank.ServerAsync(kontext, knoten, ct).ConfigureAwait(false),
            Knotenart.Datenbank => await DialogeDatenbank.DatenbankAsync(kontext, knoten, ct).ConfigureAwait(false),
            Knotenart.Tabelle or Knotenart.Sequenz or Knotenart.Sicht => await DialogeDatenbank.ObjektAsync(kontext, knoten, ct).ConfigureAwait(false),
            _ => throw new NotSupportedException($"Für {knoten.Art} gibt es bei PostgreSQL keinen Eigenschaftsdialog.")
        };
    }

    /// <summary>Baut die Skripte für das geänderte Dialogmodell.</summary>
    /// <param name="standPruefen">Ob vor dem Anwenden geprüft wird, dass sich der Gegenstand seit dem Öffnen
    /// des Dialogs nicht geändert hat.</param>
    internal static async ValueTask<Aenderungsskript> AnwendenAsync(Sitzungskontext kontext, Dialogmodell geaendert, bool standPruefen, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        ArgumentNullException.ThrowIfNull(geaendert);
        ct.ThrowIfCancellationRequested();
        // Without a reference node no branch can be chosen, so the model is refused at once.
        var knoten = geaendert.Bezug ?? throw new ArgumentException("Dem Dialogmodell fehlt der Bezug (Knoten).", nameof(geaendert));
        if (Sicherheit.Gehoert(knoten.Art, geaendert.Art))
            return await Sicherheit.AnwendenAsync(kontext, geaendert, standPruefen, ct).ConfigureAwait(false);
        if (geaendert.Art is Dialogart.Neu or Dialogart.Entwerfen)
            return await Designer.AnwendenAsync(kontext, geaendert, ct).ConfigureAwait(false);
        if (geaendert.Art == Dialogart.Aktivitaet)
            return Aktivitaet.Anwenden(geaendert);
        Verweigere(kontext, geaendert.Art);
        return knoten.Art switch
        {
            Knotenart.Server => DialogeDatenbank.ServerAnwenden(geaendert, kontext.Faehigkeiten.Server.IstWellavikSql),
            Knotenart.Datenbank => await DialogeDatenbank.DatenbankAnwendenAsync(kontext, geaendert, standPruefen, ct).ConfigureAwait(false),
            Knotenart.Tabelle or Knotenart.Sequenz or Knotenart.Sicht => DialogeDatenbank.ObjektAnwenden(geaendert),
            _ => throw new NotSupportedException($"Für {knoten.Art} gibt es bei PostgreSQL keinen Eigenschaftsdialog.")
        };
    }

    /// <summary>Lehnt jede Dialogart außer den Eigenschaften ab, mit dem Grund der fehlenden Fähigkeit, falls
    /// der Kontext einen nennt.</summary>
    private static void Verweigere(Sitzungskontext kontext, Dialogart art)
    {
        if (art == Dialogart.Eigenschaften)
            return;
        Faehigkeit faehigkeit = art switch
        {
            Dialogart.Sichern => Faehigkeit.Sicherung,
            Dialogart.Wiederherstellen => Faehigkeit.Wiederherstellung,
            Dialogart.Wartung => Faehigkeit.Wartung,
            _ => default
        };
        // The context's reason is used only when the dialog kind maps to a capability and the
        // reason is not blank. Otherwise the generic message names the dialog kind.
        throw new NotSupportedException(faehigkeit != default
            && kontext.Faehigkeiten.Gruende.TryGetValue(faehigkeit, out var grund) && !string.IsNullOrWhiteSpace(grund)
            ? grund
            : $"Den Dialog {art} gibt es im PostgreSQL-Plugin nicht.");
    }

    /// <summary>Ein Änderungsskript ohne Anweisungen.</summary>
    internal static Aenderungsskript Leer => new(string.Empty, Array.Empty<string>(), null);

    /// <summary>
    /// Liest die Felder des Dialogmodells in der Reihenfolge ihrer Seiten und prüft dabei, dass jedes Feld
    /// dem Plugin bekannt ist, die erwartete Art hat und dass nur lesbare oder gesperrte Felder nicht
    /// geändert wurden.
    /// </summary>
    internal static Felder Pruefe(Dialogmodell modell, Spezifikation spez)
    {
        var felder = new Felder();
        // A model or page without a field list is rejected rather than read as empty.
        foreach (var seite in modell.Seiten ?? throw new ArgumentException("Dem Dialogmodell fehlen die Seiten.", nameof(modell)))
        {
            foreach (var feld in seite.Felder ?? throw new ArgumentException($"Der Seite \"{seite.Kennung}\" fehlen die Felder.", nameof(modell)))
            {
                // A null kind means the field is unknown to the specification, neither fixed nor
                // matched by a prefix.
                Feldart? erwartet = spez.Art(seite.Kennung, feld.Kennung);
                if (erwartet is null)
                    throw new ArgumentException($"Das Feld \"{Kuerze(feld.Kennung).Entschaerfe()}\" auf der Seite \"{Kuerze(seite.Kennung).Entschaerfe()}\" kennt das Plugin nicht: das Dialogmodell stammt nicht von ihm.", feld.Kennung);
                if (feld.Art != erwartet.Value)
                    throw Feldfehler(feld.Kennung, $"hat die Art {feld.Art}, erwartet wird {erwartet.Value}.");
                // Nur lesbare und gesperrte Felder dürfen nicht geändert zurückkommen; bei gesperrten nennt die
                // Meldung den Grund der Sperre.
                if ((erwartet.Value == Feldart.Nurlesen || feld.Gesperrt)
                    && (erwartet.Value == Feldart.Raster ? RasterGeaendert(feld) : feld.Geaendert))
                    throw Feldfehler(feld.Kennung, feld.Grund is { Length: > 0 } grund ? "ist gesperrt und lässt sich nicht ändern: " + grund
                        : "ist nur lesbar und lässt sich nicht ändern.");
                // Fields are kept in page order, and that order is what Seite and Alle return.
                felder.Hinzu(seite.Kennung, feld);
            }
        }
        return felder;
    }

    internal static ArgumentException Feldfehler(string kennung, string text) =>
        new("Das Feld \"" + Kuerze(kennung).Entschaerfe() + "\" " + text, kennung);

    /// <summary>Kürzt einen Text für eine Meldung auf höchstens 64 Zeichen.</summary>
    internal static string Kuerze(string text) => text.Length <= 64 ? text : text[..64] + "…";

    /// <summary>Prüft, dass ein Feld vorhanden ist und genau den erwarteten Wert trägt.</summary>
    internal static void Gleich(Felder felder, string seite, string feld, string erwartet)
    {
        var wert = felder.Hole(seite, feld) ?? throw Feldfehler(feld, $"fehlt auf der Seite \"{seite}\": das Dialogmodell stammt nicht vom Plugin.");
        // The comparison is ordinal, so case and accents must match exactly.
        if (!string.Equals(wert.Wert, erwartet, StringComparison.Ordinal))
            throw Feldfehler(feld, $"nennt \"{Kuerze(wert.Wert ?? "").Entschaerfe()}\", der Bezug des Dialogs aber \"{Kuerze(erwartet ?? "").Entschaerfe()}\".");
    }

    internal static Dialogfeld Lesen(string kennung, string beschriftung, string wert) =>
        new(kennung, beschriftung, Feldart.Nurlesen, wert, wert, null, null, null, false, false, null, null, null);

    /// <summary>
    /// A locked field is read-only and carries a reason, which Pruefe puts into its error message.
    /// </summary>
    internal static Dialogfeld Gesperrt(string kennung, string beschriftung, string wert, string grund) =>
        new(kennung, beschriftung, Feldart.Nurlesen, wert, wert, null, null, null, false, true, grund, null, null);

    internal static Dialogfeld Schalter(string kennung, string beschriftung, bool wert) =>
        new(kennung, beschriftung, Feldart.Wahrheit, wert ? "1" : "0", wert ? "1" : "0", null, null, null, false, false, null, null, null);

    internal static Dialogfeld Textfeld(string kennung, string beschriftung, string? wert, bool pflicht = false) =>
        new(kennung, beschriftung, Feldart.Text, wert, wert, null, null, null, pflicht, false, null, null, null);

    internal static Dialogfeld Raster(string kennung, string beschriftung, string[] koepfe, List<IReadOnlyList<string>> zeilen, bool gesperrt = false, string? grund = null)
    {
        // Value and origin start as the same text, so an untouched raster compares as unchanged.
        var text = Dialogfeld.RasterText(zeilen);
        return new Dialogfeld(kennung, beschriftung, Feldart.Raster, text, text, null, null, null, false, gesperrt, grund, koepfe,
            zeilen);
    }

    // ---------------------------------------------------------------
    // Ablesen
    // ---------------------------------------------------------------

    /// <summary>Liest ein Schalterfeld als Wahrheitswert.</summary>
    internal static bool Wahrheit(Dialogfeld feld) => feld.Wert switch
    {
        "1" => true,
        "0" => false,
        _ => throw Feldfehler(feld.Kennung, "erlaubt nur 1 oder 0.")
    };

    /// <summary>Liest eine ganze Zahl innerhalb der angegebenen Grenzen.</summary>
    internal static long Ganzzahl(Dialogfeld feld, long min, long max)
    {
        var text = feld.Wert;
        // The length cap rejects overlong input before parsing: a long has at most 19 digits plus
        // a sign, so 20 characters. Only a leading sign is allowed, with no spaces or group
        // separators. With min 0, "-5" fails.
        return string.IsNullOrEmpty(text) || text.Length > 20 || !long.TryParse(text, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var zahl) || zahl < min || zahl > max
            ? throw Feldfehler(feld.Kennung, $"erlaubt nur eine ganze Zahl von {min.ToString(System.Globalization.CultureInfo.InvariantCulture)} bis {max.ToString(System.Globalization.CultureInfo.InvariantCulture)}.")
            : zahl;
    }

    /// <summary>Prüft einen Namen und liefert ihn unverändert zurück.</summary>
    internal static string Name(string kennung, string name)
    {
        if (string.IsNullOrEmpty(name))
            throw Feldfehler(kennung, "braucht einen Namen.");
        // Every character takes at least one UTF-8 byte, so any name over 63 characters already
        // fails. The character check spares byte counting on very long input. A name of 32 "ä" is
        // 64 bytes and is rejected.
        if (name.Length > 252 || System.Text.Encoding.UTF8.GetByteCount(name) > MaxNameBytes)
            throw Feldfehler(kennung, "darf höchstens " + MaxNameBytes.ToString(System.Globalization.CultureInfo.InvariantCulture) + " Bytes lang sein.");
        // Steuerzeichen sowie Zeilen- und Absatztrenner sind in Namen nicht erlaubt.
        foreach (var zeichen in name)
            if (char.IsControl(zeichen) || zeichen is '\u2028' or '\u2029')
                throw Feldfehler(kennung, "darf keine Steuerzeichen enthalten.");
        return name;
    }

    /// <summary>Liest die Zeilen eines Rasterfelds, aus dem Wert oder aus dem Ursprung, und prüft, dass jede die
    /// geforderte Anzahl Spalten hat.</summary>
    internal static List<string[]> Zeilen(Dialogfeld feld, int spalten, bool ursprung = false)
    {
        // Structured rows take precedence over the text value. When reading the origin, only the
        // origin text is parsed.
        IReadOnlyList<IReadOnlyList<string>> quelle = ursprung
            ? Dialogfeld.RasterAusText(feld.Ursprung) : feld.Rasterzeilen ?? Dialogfeld.RasterAusText(feld.Wert);
        // The row limit is checked before any row is copied.
        if (quelle.Count > MaxZeilen)
            throw Feldfehler(feld.Kennung, "darf höchstens " + MaxZeilen.ToString(System.Globalization.CultureInfo.InvariantCulture) + " Zeilen enthalten.");
        var liste = new List<string[]>(quelle.Count);
        foreach (var zeile in quelle)
        {
            // Eine Zeile aus einer einzigen leeren Zelle gilt als leer, wenn mehrere Spalten erwartet werden.
            if (zeile.Count == 1 && zeile[0] == "" && spalten > 1)
                continue;
            if (zeile.Count != spalten)
                throw Feldfehler(feld.Kennung, "braucht in jeder Zeile " + spalten.ToString(System.Globalization.CultureInfo.InvariantCulture) + " Zellen.");
            var werte = new string[spalten];
            // The cells are copied into a new array, so the returned rows are independent of the
            // field's row lists.
            for (int index = 0; index < spalten; index++)
                werte[index] = zeile[index];
            liste.Add(werte);
        }
        return liste;
    }

    /// <summary>
    /// Ob der Inhalt des Rasters von seinem Ursprung abweicht: die strukturierten Zeilen als Text, sonst der
    /// Wert, verglichen mit dem Ursprung.
    /// </summary>
    internal static bool RasterGeaendert(Dialogfeld feld)
    {
        var jetzt = feld.Rasterzeilen is { } zeilen ? Dialogfeld.RasterText(zeilen) : feld.Wert ?? string.Empty;
        return !string.Equals(jetzt, feld.Ursprung ?? string.Empty, StringComparison.Ordinal);
    }

    // ---------------------------------------------------------------
    // Stand prüfen
    // ---------------------------------------------------------------

    /// <summary>
    /// Prüft, dass nach dem Öffnen des Dialogs nichts am Gegenstand geändert worden ist: ein frisch
    /// erzeugtes Modell muss für die änderbaren Felder dieselben Ursprungswerte liefern.
    /// </summary>
    internal static void PruefeStand(Dialogmodell alt, Dialogmodell frisch, string was)
    {
        foreach (var seite in alt.Seiten)
        {
            // If page IDs repeat in the fresh model, the last page with the ID is compared.
            var neu = frisch.Seiten.LastOrDefault(s => s.Kennung == seite.Kennung);
            foreach (var feld in seite.Felder)
            {
                // Actions, read-only fields and locked fields cannot be edited, so they take no
                // part in the check.
                if (feld.Art is Feldart.Aktion or Feldart.Nurlesen || feld.Gesperrt) continue;
                // If field IDs repeat, the last field with the ID is compared. A missing page
                // counts as having no fields.
                var neuFeld = (neu?.Felder ?? Array.Empty<Dialogfeld>()).LastOrDefault(f => f.Kennung == feld.Kennung);
                // A field missing from the fresh model is accepted only if its origin was "0",
                // empty or null, the values of an unset field.
                if (neuFeld is null && feld.Ursprung is "0" or "" or null)
                    continue;
                if (neuFeld is not null && string.Equals(feld.Ursprung ?? string.Empty, neuFeld.Ursprung ?? string.Empty, StringComparison.Ordinal))
                    continue;
                throw new InvalidOperationException($"{was} hat sich seit dem Öffnen geändert (Feld \"{Kuerze(feld.Kennung).Entschaerfe()}\" auf der Seite \"{seite.Kennung}\"); bitte den Dialog neu öffnen.");
            }
        }
    }

    /// <summary>Liest einen abgefragten Wert als Wahrheitswert: einen Wahrheitswert, einen Text wie "t" oder
    /// "true", oder eine Zahl ungleich null.</summary>
    internal static bool? Wahr(object? wert)
    {
        switch (wert)
        {
            case null: return null;
            case bool b: return b;
            case string zeichen:
                var trimmt = zeichen.Trim().ToUpperInvariant();
                // A string is trimmed and compared without case. Any text not listed gives false,
                // not null, so " yes " is true and "f" is false.
                return trimmt is "T" or "TRUE" or "ON" or "1" or "YES";
        }
        // Other values are read as numbers. A value that is not a number gives null, and any
        // number other than zero gives true.
        var zahl = Skripte.Zahl(wert);
        return zahl is null ? null : zahl != 0;
    }

    /// <summary>Ein Zellwert einer Zeile: ein Index außerhalb der Zeile liefert null.</summary>
    internal static object? Zelle(object?[] zeile, int index) => index < 0 || index >= zeile.Length ? null : zeile[index];

    /// <summary>Die Beschreibung der Seiten und Felder eines Bezugs mit der erwarteten Art jedes Felds.</summary>
    internal sealed class Spezifikation
    {
        private readonly Dictionary<string, Dictionary<string, Feldart>> _seiten = new(StringComparer.Ordinal);
        private readonly List<(string Seite, string Vorsatz, Feldart Art)> _vorsaetze = new();

        internal Spezifikation Seite(string kennung, params (string Kennung, Feldart Art)[] felder)
        {
            var feldern = new Dictionary<string, Feldart>(StringComparer.Ordinal);
            foreach (var (k, art) in felder)
                feldern[k] = art;
            // Declaring the same page twice replaces its earlier fields. A repeated field ID
            // within a page keeps the last kind.
            _seiten[kennung] = feldern;
            return this;
        }

        /// <summary>Die Art beliebig vieler Felder einer Seite, deren Kennung mit dem Vorsatz beginnt und
        /// länger ist als er.</summary>
        internal Spezifikation Dynamisch(string seite, string vorsatz, Feldart art)
        {
            _vorsaetze.Add((seite, vorsatz, art));
            return this;
        }

        internal Feldart? Art(string seite, string feld)
        {
            // Fixed fields come before prefix rules. The prefix rules are tried in the order they
            // were added, and the first match wins.
            if (_seiten.TryGetValue(seite, out var feldern) && feldern.TryGetValue(feld, out var art))
                return art;
            foreach (var (s, vorsatz, a) in _vorsaetze)
                if (string.Equals(s, seite, StringComparison.Ordinal) && feld.Length > vorsatz.Length
                    && feld.StartsWith(vorsatz, StringComparison.Ordinal))
                    return a;
            return null;
        }
    }

    /// <summary>Die gelesenen Felder, nach Seite und Kennung und in ihrer Reihenfolge.</summary>
    internal sealed class Felder
    {
        private readonly Dictionary<(string Seite, string Feld), Dialogfeld> _felder = new();
        private readonly List<(string Seite, Dialogfeld Feld)> _reihenfolge = new();

        internal void Hinzu(string seite, Dialogfeld feld)
        {
            // The same ID twice on one page is an error. The same ID on different pages is
            // allowed.
            if (!_felder.TryAdd((seite, feld.Kennung), feld))
                throw Feldfehler(feld.Kennung, "kommt auf der Seite \"" + seite + "\" mehrfach vor.");
            _reihenfolge.Add((seite, feld));
        }

        internal List<Dialogfeld> Seite(string seite)
        {
            var liste = new List<Dialogfeld>();
            foreach (var (s, feld) in _reihenfolge)
                if (string.Equals(s, seite, StringComparison.Ordinal))
                    liste.Add(feld);
            return liste;
        }

        internal Dialogfeld? Hole(string seite, string feld) => _felder.GetValueOrDefault((seite, feld));

        internal IReadOnlyList<(string Seite, Dialogfeld Feld)> Alle => _reihenfolge;
    }
}
