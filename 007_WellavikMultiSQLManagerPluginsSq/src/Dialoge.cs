using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Sammelt die Eigenschaftsdialoge: Erzeugen des Dialogmodells zu einem Knoten und Prüfen des
/// geänderten Modells vor dem Anwenden.
/// </summary>
internal static class Dialoge
{
    /// <summary>
    /// Erzeugt das Dialogmodell zu einem Knoten und einer Dialogart.
    /// </summary>
    internal static async ValueTask<Dialogmodell> ErzeugeAsync(Sitzungskontext kontext, Knoten knoten, Dialogart art, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        ArgumentNullException.ThrowIfNull(knoten);
        ct.ThrowIfCancellationRequested();

        // Security dialogs are checked first, so this branch applies even when the dialog kind is
        // Eigenschaften.
        if (Sicherheit.Gehoert(knoten.Art, art))
        {
            return await Sicherheit.ErzeugeAsync(kontext, knoten, art, ct).ConfigureAwait(false);
        }

        if (art == Dialogart.Aktivitaet)
        {
            return await Aktivitaet.ErzeugeAsync(kontext, knoten, ct).ConfigureAwait(false);
        }

        if (art == Dialogart.Verlauf)
        {
            return await Agent.VerlaufAsync(kontext, knoten, ct).ConfigureAwait(false);
        }

        if (art == Dialogart.Entwerfen || art == Dialogart.Neu && knoten.Art == Knotenart.Tabellenordner)
        {
            return await Designer.ErzeugeAsync(kontext, knoten, art, ct).ConfigureAwait(false);
        }

        if (art == Dialogart.Neu && knoten.Art == Knotenart.Datenbankordner)
        {
            return await NeueDatenbank.ErzeugeAsync(kontext, knoten, ct).ConfigureAwait(false);
        }

        if (art == Dialogart.Loeschen)
        {
            return await Loeschdialog.ErzeugeAsync(kontext, knoten, ct).ConfigureAwait(false);
        }

        if (art == Dialogart.Sichern)
        {
            return await Sicherung.ErzeugeAsync(kontext, knoten, ct).ConfigureAwait(false);
        }

        if (art == Dialogart.Wiederherstellen)
        {
            return await Wiederherstellung.ErzeugeAsync(kontext, knoten, ct).ConfigureAwait(false);
        }

        if (art != Dialogart.Eigenschaften)
        {
            throw new NotSupportedException($"Der Dialog {art} folgt in einer späteren Aufgabe von K4.");
        }

        // Tabelle and Datenbank are built in DialogeDatenbank, while Server, Einstellung and
        // Verbindung are built in DialogeServer.
        return knoten.Art switch
        {
            Knotenart.Server => await DialogeServer.ServerAsync(kontext, knoten, ct).ConfigureAwait(false),
            Knotenart.Datenbank => await DialogeDatenbank.DatenbankAsync(kontext, knoten, ct).ConfigureAwait(false),
            Knotenart.Tabelle => await DialogeDatenbank.TabelleAsync(kontext, knoten, ct).ConfigureAwait(false),
            Knotenart.Einstellung => await DialogeServer.EinstellungAsync(kontext, knoten, ct).ConfigureAwait(false),
            Knotenart.Zugang => await DialogeServer.ZugangAsync(kontext, knoten, ct).ConfigureAwait(false),
            _ => throw new NotSupportedException($"Für {knoten.Art} gibt es keinen Eigenschaftsdialog."),
        };
    }

    /// <summary>
    /// Prüft das geänderte Dialogmodell und liefert das Änderungsskript, das daraus folgt.
    /// </summary>
    internal static async ValueTask<Aenderungsskript> AnwendenAsync(Sitzungskontext kontext, Dialogmodell geaendert, CancellationToken ct, bool standPruefen = true)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        ArgumentNullException.ThrowIfNull(geaendert);
        ct.ThrowIfCancellationRequested();

        // Security dialogs are recognised by the node kind of the Bezug together with the dialog
        // kind; a model without a Bezug falls through to the other branches.
        if (geaendert.Bezug is { } bezugSicherheit && Sicherheit.Gehoert(bezugSicherheit.Art, geaendert.Art))
        {
            return await Sicherheit.AnwendenAsync(kontext, geaendert, ct, standPruefen).ConfigureAwait(false);
        }

        if (geaendert.Art == Dialogart.Aktivitaet)
        {
            return Aktivitaet.Anwenden(geaendert);
        }

        if (geaendert.Art == Dialogart.Verlauf)
        {
            return Agent.VerlaufAnwenden(geaendert);
        }

        if (geaendert.Art == Dialogart.Entwerfen || geaendert.Art == Dialogart.Neu && geaendert.Bezug?.Art == Knotenart.Tabellenordner)
        {
            return await Designer.AnwendenAsync(kontext, geaendert, ct).ConfigureAwait(false);
        }

        if (geaendert.Art == Dialogart.Neu && geaendert.Bezug?.Art == Knotenart.Datenbankordner)
        {
            return await NeueDatenbank.AnwendenAsync(kontext, geaendert, ct).ConfigureAwait(false);
        }

        if (geaendert.Art == Dialogart.Loeschen)
        {
            return await Loeschdialog.AnwendenAsync(kontext, geaendert, ct).ConfigureAwait(false);
        }

        if (geaendert.Art == Dialogart.Sichern)
        {
            return await Sicherung.AnwendenAsync(kontext, geaendert, ct).ConfigureAwait(false);
        }

        if (geaendert.Art == Dialogart.Wiederherstellen)
        {
            return await Wiederherstellung.AnwendenAsync(kontext, geaendert, ct).ConfigureAwait(false);
        }

        if (geaendert.Art != Dialogart.Eigenschaften)
        {
            throw new NotSupportedException($"Der Dialog {geaendert.Art} folgt in einer späteren Aufgabe von K4.");
        }

        // Only the plain properties dialog needs the Bezug here; the special dialogs above receive
        // the whole model and handle it themselves.
        Knoten bezug = geaendert.Bezug
            ?? throw new ArgumentException("Dem Dialogmodell fehlt der Bezug (Knoten).", nameof(geaendert));

        switch (bezug.Art)
        {
            case Knotenart.Server:
            {
                Felder felderServer = Pruefe(geaendert, DialogeServer.ServerSpezifikation);
                return await DialogeServer.ServerAnwendenAsync(kontext, felderServer, ct).ConfigureAwait(false);
            }

            case Knotenart.Zugang:
            {
                Felder felderZugang = Pruefe(geaendert, DialogeServer.ZugangSpezifikation);
                // The dialect of a connection comes from the node's Merkmale; if Merkmale or the
                // key is missing, the expected value is null and any non-null field value is
                // rejected.
                Gleich(felderZugang, "zugang", "dialekt", bezug.Merkmale?.GetValueOrDefault("dialekt"));
                return await DialogeServer.ZugangAnwendenAsync(kontext, bezug, felderZugang, ct).ConfigureAwait(false);
            }

            case Knotenart.Tabelle:
            {
                // A table dialog only checks that the model matches the node and that no read-only
                // field was changed; it always yields the empty script.
                PruefeBezug(bezug, Pruefe(geaendert, DialogeDatenbank.TabelleSpezifikation));
                return Leer;
            }

            case Knotenart.Datenbank:
            {
                Felder felderDB = Pruefe(geaendert, DialogeDatenbank.DatenbankSpezifikation);
                // Checking against the Bezug runs after Pruefe, so field kind and lock errors are
                // reported before a mismatch in name or schema.
                PruefeBezug(bezug, felderDB);
                return await DialogeDatenbank.AnwendenAsync(kontext, bezug, felderDB, ct).ConfigureAwait(false);
            }

            case Knotenart.Einstellung:
            {
                Felder felderEig = Pruefe(geaendert, DialogeServer.EinstellungSpezifikation);
                PruefeBezug(bezug, felderEig);
                return await DialogeServer.AnwendenAsync(kontext, bezug, felderEig, ct).ConfigureAwait(false);
            }

            default:
                throw new ArgumentException(
                    $"Das Dialogmodell bezieht sich auf {bezug.Art}; dafür gibt es keinen Eigenschaftsdialog.",
                    nameof(geaendert));
        }
    }

    /// <summary>
    /// Die einzige Änderung, die sich ohne Eingriff versteht: sie tut nichts.
    /// </summary>
    internal static Aenderungsskript Leer => new(string.Empty, Array.Empty<string>());

    /// <summary>
    /// Die Spezifikation eines Eigenschaftsdialogs: je Seite die Kennungen mit der Art, die das Plugin
    /// erklärt.
    /// </summary>
    internal sealed class Spezifikation
    {
        private readonly Dictionary<string, Dictionary<string, Feldart>> _seiten = new(StringComparer.Ordinal);

        private readonly List<(string Seite, string Vorsatz, Feldart Art)> _vorsaetze = new();

        internal Spezifikation Seite(string kennung, params (string Kennung, Feldart Art)[] felder)
        {
            Dictionary<string, Feldart> je = new(StringComparer.Ordinal);
            foreach ((string k, Feldart a) in felder)
            {
                je[k] = a;
            }

            // Declaring the same page twice replaces its earlier fields completely instead of
            // merging them; a duplicate key within one call keeps the last Feldart.
            _seiten[kennung] = je;
            return this;
        }

        /// <summary>
        /// Erklärt Felder einer Seite, deren Kennung mit einem Vorsatz beginnt und deren Anzahl erst die
        /// Form bestimmt.
        /// </summary>
        internal Spezifikation Dynamisch(string seite, string vorsatz, Feldart art)
        {
            _vorsaetze.Add((seite, vorsatz, art));
            return this;
        }

        internal Feldart? Art(string seite, string feld)
        {
            // An explicitly declared field takes precedence over any prefix declaration on the
            // same page.
            if (_seiten.TryGetValue(seite, out Dictionary<string, Feldart>? je)
                && je.TryGetValue(feld, out Feldart a))
            {
                return a;
            }

            foreach ((string s, string v, Feldart art) in _vorsaetze)
            {
                // The length check makes the prefix alone no match: with Vorsatz "spalte",
                // "spalte" is unknown while "spalte1" matches. The first matching entry in
                // declaration order wins.
                if (string.Equals(s, seite, StringComparison.Ordinal) && feld.Length > v.Length
                    && feld.StartsWith(v, StringComparison.Ordinal))
                {
                    return art;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Die Felder eines prüfbaren Modells, nach Seite und Kennung zu finden, in der daraus folgenden
    /// Reihenfolge.
    /// </summary>
    internal sealed class Felder
    {
        private readonly Dictionary<(string Seite, string Kennung), Dialogfeld> _felder = new();

        private readonly List<(string Seite, Dialogfeld Feld)> _reihenfolge = new();

        internal void Hinzu(string seite, Dialogfeld feld)
        {
            // The key is (Seite, Kennung), so the same Kennung on two different pages is allowed;
            // only a repeat within one page is rejected.
            if (_felder.ContainsKey((seite, feld.Kennung)))
            {
                throw Feldfehler(feld.Kennung, $"kommt auf der Seite \"{seite}\" mehrfach vor.");
            }

            // The dictionary serves lookups; the list keeps insertion order, which Seite()
            // returns.
            _felder[(seite, feld.Kennung)] = feld;
            _reihenfolge.Add((seite, feld));
        }

        internal IEnumerable<Dialogfeld> Seite(string seite)
        {
            foreach ((string s, Dialogfeld f) in _reihenfolge)
            {
                if (string.Equals(s, seite, StringComparison.Ordinal))
                {
                    yield return f;
                }
            }
        }

        internal Dialogfeld? Hole(string seite, string feld) =>
            _felder.GetValueOrDefault((seite, feld));

        internal IEnumerable<KeyValuePair<(string Seite, string Kennung), Dialogfeld>> Alle => _felder;
    }

    #region Prüfung

    /// <summary>
    /// Prüft das geänderte Modell gegen die Spezifikation und liefert seine Felder geordnet.
    /// </summary>
    internal static Felder Pruefe(Dialogmodell modell, Spezifikation spez)
    {
        Felder felder = new();
        foreach (Dialogseite seite in modell.Seiten
            ?? throw new ArgumentException("Dem Dialogmodell fehlen die Seiten.", nameof(modell)))
        {
            foreach (Dialogfeld feld in seite.Felder
                ?? throw new ArgumentException($"Der Seite \"{seite.Kennung}\" fehlen die Felder.", nameof(modell)))
            {
                Feldart? erwartet = spez.Art(seite.Kennung, feld.Kennung);
                if (erwartet == null)
                {
                    // The exception's parameter name is the field Kennung, not the method
                    // parameter, so callers can tell which field failed.
                    throw new ArgumentException(
                        $"Das Feld \"{feld.Kennung}\" auf der Seite \"{seite.Kennung}\" kennt das Plugin nicht: das Dialogmodell stammt nicht von ihm.",
                        feld.Kennung);
                }

                // Der Wert einer Einstellung darf als Zahl statt als Text kommen.
                bool zahlWert = erwartet == Feldart.Text && feld.Art == Feldart.Zahl
                    && seite.Kennung == "einstellung" && feld.Kennung == "wert";
                if (feld.Art != erwartet && !zahlWert)
                {
                    throw Feldfehler(feld.Kennung, $"hat die Art {feld.Art}, erwartet wird {erwartet}.");
                }

                // Ein schreibgeschütztes oder gesperrtes Feld gibt nichts her; eine Änderung daran kann nicht stimmen.
                if (feld.Geaendert && (erwartet == Feldart.Nurlesen || feld.Gesperrt))
                {
                    // A non-empty Grund selects the "locked" text even when the field is only
                    // Nurlesen without Gesperrt, so the message follows Grund, not the flag.
                    throw Feldfehler(feld.Kennung, feld.Grund is not null and { Length: > 0 }
                        ? "ist gesperrt und lässt sich nicht ändern: " + feld.Grund
                        : "ist nur lesbar und lässt sich nicht ändern.");
                }

                felder.Hinzu(seite.Kennung, feld);
            }
        }

        return felder;
    }

    /// <summary>
    /// Der Dialog handelt vom Knoten, auf dem er gerufen wurde: der Anwender verhandelt am Baum, nicht
    /// über ein Feld, das er an der Form ändern könnte. Wer den Bezug dennoch umhängen will, öffnet den
    /// Dialog an dem Knoten, um den es gehen soll.
    /// </summary>
    private static void PruefeBezug(Knoten bezug, Felder felder)
    {
        Objektname? obj = bezug.Objekt;
        switch (bezug.Art)
        {
            case Knotenart.Datenbank:
                // If the node has no Objekt, the expected values are null, and only a field with
                // value null passes Gleich.
                Gleich(felder, "allgemein", "name", obj?.Datenbank);
                break;
            case Knotenart.Tabelle:
                Gleich(felder, "allgemein", "schema", obj?.Schema);
                Gleich(felder, "allgemein", "name", obj?.Name);
                break;
            case Knotenart.Einstellung:
                Gleich(felder, "einstellung", "name", obj?.Name);
                // For a setting, the dialect is compared against the Eltern part of the object
                // name.
                Gleich(felder, "einstellung", "dialekt", obj?.Eltern);
                break;
        }
    }

    /// <summary>
    /// Ein Feld des eingehenden Modells darf nicht von dem Wert abweichen, den der Bezug des Dialogs
    /// vorgibt.
    /// </summary>
    internal static void Gleich(Felder felder, string seite, string feld, string? erwartet)
    {
        Dialogfeld e = felder.Hole(seite, feld)
            ?? throw Feldfehler(feld, $"fehlt auf der Seite \"{seite}\": das Dialogmodell stammt nicht vom Plugin.");
        // The comparison is ordinal and case-sensitive; null equals only null.
        if (!string.Equals(e.Wert, erwartet, StringComparison.Ordinal))
        {
            throw Feldfehler(feld, $"nennt \"{Kuerze(e.Wert ?? string.Empty)}\", der Bezug des Dialogs aber \"{Kuerze(erwartet ?? string.Empty)}\".");
        }
    }

    internal static ArgumentException Feldfehler(string kennung, string text) =>
        new("Das Feld \"" + kennung + "\" " + text, kennung);

    #endregion

    #region Feldbauelemente

    /// <summary>
    /// Value and original start out equal, so a newly built field does not count as changed.
    /// </summary>
    internal static Dialogfeld Lesen(string kennung, string beschriftung, string wert) =>
        new(kennung, beschriftung, Feldart.Nurlesen, wert, wert);

    internal static Dialogfeld Gesperrt(string kennung, string beschriftung, string wert, string grund) =>
        new(kennung, beschriftung, Feldart.Nurlesen, wert, wert, Gesperrt: true, Grund: grund);

    internal static Dialogfeld Schalter(string kennung, string beschriftung, string wert) =>
        new(kennung, beschriftung, Feldart.Wahrheit, wert, wert);

    internal static Dialogfeld Auswahl(string kennung, string beschriftung, string wert, IReadOnlyList<string> liste) =>
        new(kennung, beschriftung, Feldart.Auswahl, wert, wert, Auswahl: liste);

    internal static Dialogfeld Textfeld(string kennung, string beschriftung, string wert, bool pflicht = false) =>
        new(kennung, beschriftung, Feldart.Text, Wert: wert, Ursprung: wert, Pflicht: pflicht);

    /// <summary>
    /// Der Ja-Nein-Wert eines Schalters: nur <c>1</c> und <c>0</c> sind erlaubt.
    /// </summary>
    internal static bool Wahrheit(Dialogfeld feld) =>
        feld.Wert switch
        {
            "1" => true,
            "0" => false,
            _ => throw Feldfehler(feld.Kennung, "erlaubt nur 1 oder 0."),
        };

    /// <summary>
    /// Der Wert des Feldes, sofern er in der erlaubten Liste steht.
    /// </summary>
    internal static string AusListe(Dialogfeld feld, IReadOnlyList<string> erlaubt)
    {
        string? wert = feld.Wert;
        if (wert == null)
        {
            throw Feldfehler(feld.Kennung, "braucht einen Wert aus der Liste.");
        }

        for (int i = 0; i < erlaubt.Count; i++)
        {
            if (string.Equals(erlaubt[i], wert, StringComparison.Ordinal))
            {
                return erlaubt[i];
            }
        }

        throw Feldfehler(feld.Kennung, $"erlaubt \"{Kuerze(wert)}\" nicht (erlaubt: {string.Join(", ", erlaubt)}).");
    }

    /// <summary>
    /// Cuts off after 64 characters and appends an ellipsis so that error messages stay short; a
    /// string of exactly 64 characters stays unchanged.
    /// </summary>
    internal static string Kuerze(string text) => text.Length <= 64 ? text : text[..64] + "…";

    /// <summary>
    /// Die Kompatibilitätsstufen in Zehnerschritten von <c>100</c> bis zur zehnfachen Hauptfassung
    /// (mindestens <c>100</c>).
    /// </summary>
    internal static IReadOnlyList<string> Kompatibilitaetsstufen(int hauptfassung)
    {
        // Example: hauptfassung 16 gives obere 160, so the list is 100, 110, …, 160 (7 entries);
        // any hauptfassung below 10, including 0 or negative, still yields 100 as the only entry.
        int obere = Math.Max(hauptfassung, 10) * 10;
        List<string> liste = new();
        for (int s = 100; s <= obere; s += 10)
        {
            liste.Add(s.ToString(CultureInfo.InvariantCulture));
        }

        return liste;
    }

    /// <summary>
    /// Eine Größe in Kilobyte als Text in Megabyte, auf höchstens vier Nachkommastellen.
    /// </summary>
    internal static string MegabyteText(long kilobyte)
    {
        // Example: 1536 KB gives 1.5, and 1000 KB gives 0.9765625, printed as 0.9766; the format
        // "0.####" drops trailing zeros, so 2048 KB prints as 2.
        decimal mb = (decimal)kilobyte / 1024m;
        // InvariantCulture always produces a period as the decimal separator, whatever the UI
        // language.
        return mb.ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Ein Zeitpunkt als Text, auf Sekunden genau.
    /// </summary>
    internal static string? Zeit(object? wert) => wert switch
    {
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        DateTimeOffset d => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        _ => null,
    };

    /// <summary>
    /// Ein Ja-Nein-Wert in der Form, die der Editor einliest: <c>0</c> ist Aus, jede andere Zahl
    /// <c>1</c>; ohne Zahl <c>null</c>.
    /// </summary>
    internal static string? Ja(object? wert) => Skripte.Zahl(wert) is { } n ? (n != 0 ? "1" : "0") : null;

    /// <summary>
    /// Der Wert einer Katalogspalte; <c>null</c>, wenn die Spalte fehlt.
    /// </summary>
    internal static object? Wert(IReadOnlyDictionary<string, object?> zeile, string spalte) =>
        zeile.TryGetValue(spalte, out object? wert) ? wert : null;

    /// <summary>
    /// Die erste Zeile einer Abfrage nach Spaltennamen; namenlose und doppelte Spalten fallen weg,
    /// <c>DBNull</c> wird <c>null</c>. Ohne Zeile <c>null</c>.
    /// </summary>
    internal static async ValueTask<Dictionary<string, object?>?> LiesZeileAsync(
        System.Data.Common.DbConnection verbindung, string text,
        (string Kennung, string? Wert)[] parameter, CancellationToken ct)
    {
        await using System.Data.Common.DbCommand befehl = verbindung.CreateCommand();
        befehl.CommandText = text;
        foreach ((string kennung, string? wert) in parameter)
        {
            System.Data.Common.DbParameter p = befehl.CreateParameter();
            p.ParameterName = kennung;
            // A null value is sent as DBNull, because ADO.NET does not accept a null parameter
            // value as SQL NULL.
            p.Value = wert ?? (object)DBNull.Value;
            befehl.Parameters.Add(p);
        }

        await using System.Data.Common.DbDataReader leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // A result with no columns, or with no row, counts as having no row; any further rows stay
        // unread.
        if (leser.FieldCount == 0 || !await leser.ReadAsync(ct).ConfigureAwait(false))
        {
            return null;
        }

        // Columns beyond MaxSpalten are ignored, which caps the dictionary's size.
        int spalten = Math.Min(leser.FieldCount, MaxSpalten);
        // Names are compared case-insensitively, so column names differing only in case count as
        // duplicates and the first one is kept.
        Dictionary<string, object?> zeile = new(spalten, StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < spalten; i++)
        {
            string name = leser.GetName(i);
            if (name.Length > 0 && !zeile.ContainsKey(name))
            {
                zeile[name] = leser.IsDBNull(i) ? null : leser.GetValue(i);
            }
        }

        return zeile;
    }

    /// <summary>
    /// An index outside the row, including a negative one, yields null instead of an exception.
    /// </summary>
    internal static object? Zelle(object?[] zeile, int index) =>
        index >= 0 && index < zeile.Length ? zeile[index] : null;

    /// <summary>Die größte Zahl an Spalten, die aus einer Zeile gelesen wird.</summary>
    private const int MaxSpalten = 1024;

    internal const int MaxWert = 4000;

    #endregion
}
