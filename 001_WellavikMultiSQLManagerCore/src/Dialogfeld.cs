namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Ein Feld des modalen Eingabedialogs. Gearbeitet wird mit der Kopie; die Originalfelder
/// bleiben unberührt.
/// </summary>
/// <remarks>
/// Der Wert ist textförmig, weil jeder Code-Baustein des Dialogs außerhalb des ersetzten
/// Bereichs steht und textförmig bleibt; die Ersetzung schreibt ihn unverändert ein.
/// <br/>
/// <see cref="Rasterspalten"/> und <see cref="Rasterzeilen"/> sind die Spalten- und Zeilendaten
/// einer Rasterereignis-Variable: Zeilen aus Spaltenwerten, nicht abfragbar wie eine
/// Tabelle. Ihr derzeitiger Wert kommt als textförmige Serialisierung in
/// <see cref="Wert"/>. Die Kopie eines Dialogfelds behält sie; nur die Werte sind bearbeitbar.
/// </remarks>
/// <param name="Kennung">Eindeutig innerhalb des Dialogs.</param>
/// <param name="Beschriftung">Der Ersetzungsgegenstand aus der jeweiligen Suchkette.</param>
/// <param name="Art">Bedienelement und Prüfweise — erkannt aus dem Parametertyp.</param>
/// <param name="Wert">Bearbeitbare, textförmige Kopie ab Dialogbeginn.</param>
/// <param name="Ursprung">
/// Der gegenwärtige Feldwert zur Änderungserkennung — beim ersten Öffnen derselbe Wert wie
/// <see cref="Wert"/>.
/// </param>
/// <param name="Auswahl">Auswahlfeld: Liste nach Mengentyp-Grund, beschränkt nach Ausgabeart.</param>
/// <param name="Minimum">Nummernfeld: untere Schranke.</param>
/// <param name="Maximum">Nummernfeld: obere Schranke.</param>
/// <param name="Pflicht">Das Pflichtfeldsymbol; leere Pflichtfelder sind erkennbar.</param>
/// <param name="Gesperrt">
/// Wird die Variable nur teilweise genutzt, liegen die nicht genutzten Felder gesperrt vor.
/// </param>
/// <param name="Grund">
/// Schriftliche Begründung der Sperre; sie wird geführt, angezeigt wird sie zunächst nicht.
/// <see langword="null"/>, solange nichts gesperrt ist.
/// </param>
/// <param name="Rasterspalten">
/// Nur Rasterereignis-Felder (<see cref="Feldart.Raster"/>): die Spaltennamen, in der Reihenfolge
/// ihrer Verwendung; <c>null</c> unter jeder anderen Art.
/// </param>
/// <param name="Rasterzeilen">
/// Dieselbe Spaltenanzahl in jeder Zeile — Spalten aus Variablen mehrerer Blätter. Eine Zeile kann
/// <c>null</c> enthalten: einzeln gesperrt.
/// </param>
public sealed record Dialogfeld(
    string Kennung, string Beschriftung, Feldart Art,
    string? Wert = "", string? Ursprung = "",
    IReadOnlyList<string>? Auswahl = null,
    decimal? Minimum = null, decimal? Maximum = null,
    bool Pflicht = false, bool Gesperrt = false, string? Grund = null,
    IReadOnlyList<string>? Rasterspalten = null,
    IReadOnlyList<IReadOnlyList<string>>? Rasterzeilen = null)
{
    /// <summary>Ob der Wert vom Ursprungswert abweicht.</summary>
    public bool Geaendert => !string.Equals(Wert, Ursprung, StringComparison.Ordinal);

    /// <summary>
    /// A record's ToString calls this method. Returning true signals that members were written. The
    /// password check covers Ursprung as well as Wert. Auswahl and Rasterzeilen appear only as
    /// counts, and the bounds, Grund and Rasterspalten are left out.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Der Wert eines Kennworts gehört nicht in das Protokoll: der Bildschirm zeigt ihn nie, und die
        // Ausgabe darf ihn nicht preisgeben.
        var kennwort = Art == Feldart.Kennwort;
        builder.Append("Kennung = ").Append(Kennung)
            .Append(", Beschriftung = ").Append(Beschriftung)
            .Append(", Art = ").Append(Art)
            .Append(", Wert = ").Append(kennwort && Wert is not null ? "********" : Wert)
            .Append(", Ursprung = ").Append(kennwort && Ursprung is not null ? "********" : Ursprung)
            .Append(", Pflicht = ").Append(Pflicht)
            .Append(", Gesperrt = ").Append(Gesperrt)
            .Append(", Auswahl = ").Append(Auswahl?.Count ?? 0)
            .Append(", Rasterzeilen = ").Append(Rasterzeilen?.Count ?? 0);
        return true;
    }

    /// <summary>
    /// Serialisiert Spaltenwerte zur Raster-Dialogvariable: je Zeile die durch Tabulatoren getrennten
    /// Feldwerte, die Zeilen durch Zeilenvorschübe getrennt. Leere Zellen bleiben ein leeres Feld —
    /// <c>null</c>- und <c>""</c>-Werte dürfen nicht zusammenfallen: eine Menge
    /// „Bestellungen mit gefüllter Bemerkung" unterscheidet beide Werte.
    /// </summary>
    public static string RasterText(IReadOnlyList<IReadOnlyList<string?>> zeilen)
    {
        ArgumentNullException.ThrowIfNull(zeilen);
        var builder = new System.Text.StringBuilder();
        for (var z = 0; z < zeilen.Count; z++)
        {
            // Separators go only between rows and cells, never after the last, so three rows give
            // exactly two line feeds.
            if (z > 0)
                builder.Append('\n');
            var zeile = zeilen[z];
            for (var s = 0; s < zeile.Count; s++)
            {
                if (s > 0)
                    builder.Append('\t');
                var zelle = zeile[s];
                // null und "" dürfen nicht zusammenfallen.
                if (zelle is null)
                {
                    // The null marker is not escaped. Any real backslash in a cell is doubled, so
                    // a written "\N" always stands for null. The row ["x", null, ""] becomes "x",
                    // tab, "\N", tab.
                    builder.Append("\\N");
                    continue;
                }
                // Rückstrich, Tabulator und Zeilenumbrüche werden umschrieben, damit sich der Text
                // wieder zeilen- und spaltenweise trennen lässt.
                foreach (var zeichen in zelle)
                    switch (zeichen)
                    {
                        case '\\': builder.Append("\\\\"); break;
                        case '\t': builder.Append("\\t"); break;
                        case '\n': builder.Append("\\n"); break;
                        case '\r': builder.Append("\\r"); break;
                        default: builder.Append(zeichen); break;
                    }
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Wandelt die textförmige Serialisierung aus <see cref="RasterText"/> zurück in Spaltendaten;
    /// ein Feld <c>\N</c> wird zu <c>null</c>.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<string?>> RasterAusText(string? text)
    {
        var zeilen = new List<IReadOnlyList<string?>>();
        // Null or empty text yields an empty list of rows, never a list holding one empty row.
        if (string.IsNullOrEmpty(text))
            return zeilen;
        // Splitting on raw line feeds and tabs is sound only because RasterText never leaves a
        // literal tab or line break inside a cell. Escapes are resolved per field, after the
        // split.
        foreach (var zeile in text.Split('\n', StringSplitOptions.None))
        {
            var felder = new List<string?>();
            foreach (var feld in zeile.Split('\t', StringSplitOptions.None))
                felder.Add(feld == "\\N" ? null : Entschluessele(feld)); 
            zeilen.Add(felder);
        }
        return zeilen;
    }

    /// <summary>
    /// Nimmt die Umschrift einer Zelle aus <see cref="RasterText"/> zurück. Unbekannte Folgen nach
    /// einem Rückstrich bleiben unverändert stehen.
    /// </summary>
    private static string Entschluessele(string roh)
    {
        // Without a backslash there is nothing to undo, so the input string is returned as is.
        if (roh.IndexOf('\\', StringComparison.Ordinal) < 0)
            return roh;
        var builder = new System.Text.StringBuilder(roh.Length);
        for (var i = 0; i < roh.Length; i++)
        {
            var zeichen = roh[i];
            if (zeichen != '\\')
            {
                builder.Append(zeichen);
                continue;
            }
            // The pre-increment consumes the character after the backslash, so the loop resumes
            // behind the whole escape pair.
            if (++i >= roh.Length)
                break; // ein zurückbleibendes "\" ohne Fortsetzung entfällt
            var nächstes = roh[i];
            switch (nächstes)
            { 
                case '\\': builder.Append('\\'); break;
                case 't': builder.Append('\t'); break;
                case 'n': builder.Append('\n'); break;
                case 'r': builder.Append('\r'); break;
                // An unknown pair such as backslash plus x keeps both characters, so input
                // RasterText did not produce survives unchanged.
                default: builder.Append('\\').Append(nächstes); break;
            }
        }
        return builder.ToString();
    }

    /// <summary>Kopie mit neuen Rasterzeilen (serialisiert); <see cref="Wert"/> folgt mit.</summary>
    public Dialogfeld MitRasterzeilen(IReadOnlyList<IReadOnlyList<string?>> zeilen)
    {
        ArgumentNullException.ThrowIfNull(zeilen);
        // Wert is rebuilt from the same rows, so the two never drift apart after this call.
        return this with { Rasterzeilen = zeilen, Wert = RasterText(zeilen) };
    }
}
