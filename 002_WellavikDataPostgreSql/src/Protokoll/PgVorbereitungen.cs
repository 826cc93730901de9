using System.Globalization;
using System.Text;

namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>
/// Eine auf der Sitzung vorbereitete Abfrage: benannte Vorbereitung und ihre Spalten.
/// </summary>
internal sealed class PgVorbereitung
{
    public PgVorbereitung(string name, string schluessel, string sql, uint[] typen)
    {
        Name = name;
        Schluessel = schluessel;
        Sql = sql;
        Typen = typen;
    }

    public string Name { get; }
    public string Schluessel { get; }
    public string Sql { get; }
    public uint[] Typen { get; }

    /// <summary>
    /// Die bestätigten Spalten; bis zur Bestätigung <see langword="null"/>.
    /// Schreibt <see cref="PgVorbereitungen.Bestaetige"/>.
    /// </summary>
    public PgSpalte[]? Spalten { get; set; }

    /// <summary>
    /// Je Ergebnisspalte 0 für Textformat, 1 für Binärformat; leer heißt überall Text.
    /// </summary>
    public short[] Ergebnisformate { get; set; } = Array.Empty<short>();

    /// <summary>
    /// <see langword="true"/>, solange die Vorbereitung bestätigt ist und noch in der
    /// Zähltafel steht; <see langword="false"/> nach <see cref="PgVorbereitungen.Vergiss"/>
    /// oder nach ihrer Entfernung aus der Tafel.
    /// </summary>
    public bool Lebt => Spalten is not null && Knoten is not null;

    /// <summary>
    /// Non-null only while the statement is in the recency list; Entferne and Vergiss clear it, and
    /// Lebt depends on that.
    /// </summary>
    internal LinkedListNode<PgVorbereitung>? Knoten { get; set; }

    /// <summary>
    /// Formatcodes der Ergebnisspalten: leer, wenn alle Spalten Text sind; ein einzelnes
    /// Binärformat, wenn alle Spalten binär sind; sonst ein Code je Spalte.
    /// Unbekannte Typen und auf Wunsch timetz werden als Text gelesen.
    /// </summary>
    public static short[] Formate(PgSpalte[] spalten, bool timetzAlsText = false)
    {
        // No columns means nothing to request, and an empty list also stands for all text.
        if (spalten.Length == 0)
        {
            return Array.Empty<short>();
        }

        var alleBinaer = true;
        var alleText = true;
        foreach (var spalte in spalten)
        {
            var binaer = Binaer(spalte, timetzAlsText);
            // One pass decides whether the short forms apply: an empty list means all text, and a
            // single code means all binary.
            alleBinaer &= binaer;
            alleText &= !binaer;
        }

        if (alleText)
        {
            return Array.Empty<short>();
        }

        if (alleBinaer)
        {
            // A single format code applies to every result column, so this covers any number of
            // all-binary columns.
            return new short[] { 1 };
        }

        var formate = new short[spalten.Length];
        for (var i = 0; i < spalten.Length; i++)
        {
            formate[i] = Binaer(spalten[i], timetzAlsText) ? (short)1 : (short)0;
        }

        return formate;
    }

    /// <summary>
    /// Unresolved types have no binary decoder here, so they stay text; timetz and timetz arrays
    /// become text only on request.
    /// </summary>
    private static bool Binaer(PgSpalte s, bool timetzAlsText)
        => s.Typ.Art != PgArt.Unbekannt &&
           !(timetzAlsText && (s.Typ.Art == PgArt.TimeTz || s.Typ.Element?.Art == PgArt.TimeTz));
}

/// <summary>
/// Zähltafel der vorbereiteten Abfragen einer Sitzung: benannte Vorbereitungen auf der
/// Seite des Servers, <see cref="Hoechstens"/> zugleich, die am längsten unbenutzte
/// wird zuerst verdrängt.
/// </summary>
internal sealed class PgVorbereitungen
{
    /// <summary>
    /// Neu evicts before adding, so there are never more than 256 entries, including unconfirmed
    /// ones.
    /// </summary>
    public const int Hoechstens = 256;

    private readonly Dictionary<string, PgVorbereitung> _nachSchluessel = new(StringComparer.Ordinal);
    private readonly LinkedList<PgVorbereitung> _reihe = new();
    /// <summary>
    /// Server-side names waiting for close; Geschlossen removes them from the front in the order
    /// they were added.
    /// </summary>
    private readonly List<string> _zuSchliessen = new();
    private uint _zaehler;

    /// <summary>Noch zu schließende Vorbereitungen; vorne die älteste.</summary>
    public IReadOnlyList<string> ZuSchliessen => _zuSchliessen;

    /// <summary>Anzahl der eingetragenen Vorbereitungen einschließlich der noch nicht bestätigten.</summary>
    public int Anzahl => _nachSchluessel.Count;

    /// <summary>
    /// Der Schlüssel einer Anweisung: ihr Text mit den Typen ihrer Parameter.
    /// </summary>
    public static string Schluessel(string sql, uint[] typen)
    {
        // The NUL separator keeps SQL text and type list apart, so "a" with types 1,2 never
        // collides with other text plus types; each number is followed by a comma, for example
        // "select 1\0" + "23,".
        var schluessel = new StringBuilder(sql.Length + typen.Length * 5 + 1).Append(sql).Append('\0');
        foreach (var typ in typen)
        {
            schluessel.Append(typ.ToString(CultureInfo.InvariantCulture)).Append(',');
        }

        return schluessel.ToString();
    }

    /// <summary>Die lebende Vorbereitung zum Schlüssel, sonst <see langword="null"/>; rückt sie nach vorne.</summary>
    public PgVorbereitung? Finde(string schluessel)
    {
        // Entries that are still unconfirmed are not returned, so a statement whose preparation
        // has not been confirmed is never reused.
        if (!_nachSchluessel.TryGetValue(schluessel, out var v) || !v.Lebt)
        {
            return null;
        }

        // Moving the found node to the front keeps the tail as the least recently used for
        // eviction.
        _reihe.Remove(v.Knoten!);
        _reihe.AddFirst(v.Knoten!);
        return v;
    }

    /// <summary>
    /// Trägt eine neue, noch nicht bestätigte Vorbereitung ein. Eine alte unter demselben
    /// Schlüssel und, wenn die Tafel voll ist, die am längsten unbenutzten werden entfernt
    /// und zum Schließen vorgemerkt.
    /// </summary>
    public PgVorbereitung Neu(string schluessel, string sql, uint[] typen)
    {
        // The old statement under this key is still on the server, so it is queued for close
        // instead of being dropped silently.
        if (_nachSchluessel.TryGetValue(schluessel, out var alt))
        {
            Entferne(alt, schliessen: true);
        }

        // Eviction takes from the tail, the least recently used; the null check on Last stops the
        // loop if the list and the dictionary disagree.
        while (_nachSchluessel.Count >= Hoechstens && _reihe.Last is { } last)
        {
            Entferne(last.Value, schliessen: true);
        }

        // The counter only grows within the session, so names never repeat even after evictions;
        // Vergiss does not reset it.
        var v = new PgVorbereitung("_msm_s" + (++_zaehler).ToString(CultureInfo.InvariantCulture), schluessel, sql, typen);
        // New statements go to the front as most recently used, but Lebt stays false until
        // Bestaetige sets the columns.
        v.Knoten = _reihe.AddFirst(v);
        _nachSchluessel[schluessel] = v;
        return v;
    }

    /// <summary>Trägt den bestätigten Spaltenaufbau ein und leitet das Ergebnisformat her.</summary>
    public static void Bestaetige(PgVorbereitung v, PgSpalte[] spalten, bool timetzAlsText = false)
    {
        v.Spalten = spalten;
        v.Ergebnisformate = PgVorbereitung.Formate(spalten, timetzAlsText);
    }

    /// <summary>
    /// Nimmt eine Vorbereitung aus der Tafel, sofern sie dort noch eingetragen ist, und
    /// merkt sie auf Wunsch zum Schließen vor (<see cref="ZuSchliessen"/>).
    /// </summary>
    public void Verwirf(PgVorbereitung v, bool schliessen)
    {
        // The reference check keeps a stale handle from removing a newer statement that Neu later
        // stored under the same key.
        if (v.Knoten is { } knoten && _nachSchluessel.TryGetValue(v.Schluessel, out var aktuell) && ReferenceEquals(aktuell, v))
        {
            Entferne(v, schliessen);
        }
    }

    /// <summary>Die vordersten <paramref name="anzahl"/> vorgemerkten Schließungen sind erledigt.</summary>
    public void Geschlossen(int anzahl) => _zuSchliessen.RemoveRange(0, Math.Min(anzahl, _zuSchliessen.Count));

    /// <summary>Vergisst alle Vorbereitungen, wenn die Sitzung neu startet und das Gedächtnis des Servers verloren ist.</summary>
    public void Vergiss()
    {
        foreach (var v in _reihe)
        {
            // Clearing the nodes makes Lebt false on every old handle, so none can be reused after
            // the server has lost its statements.
            v.Knoten = null;
        }

        _reihe.Clear();
        _nachSchluessel.Clear();
        // Pending closes are dropped because the server no longer holds those names.
        _zuSchliessen.Clear();
    }

    private void Entferne(PgVorbereitung v, bool schliessen)
    {
        if (v.Knoten is { } knoten)
        {
            _reihe.Remove(knoten);
            v.Knoten = null;
        }

        // Removal is by key, so it must only run for the entry actually stored under that key; Neu
        // and Verwirf both ensure this.
        _nachSchluessel.Remove(v.Schluessel);
        if (schliessen)
        {
            _zuSchliessen.Add(v.Name);
        }
    }
}
