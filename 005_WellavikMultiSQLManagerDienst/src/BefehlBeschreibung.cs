using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Dienst;

/// <summary>
/// Was ein Befehl bedeutet — Art, Grund, wohin er führt, und ob er gilt.
///
/// Die Oberfläche liest genau diese Wörter; die *Bedeutung* der Wörter gehört der
/// Fachseite, nicht der Oberfläche.
/// </summary>
internal sealed record BefehlBeschreibung(
    string Kennung,
    string Text,
    bool Aktiv,
    string? Grund,
    string Ziel,
    Skriptart? Skriptart = null,
    Dialogart? Dialogart = null,
    string? Abfrage = null,
    bool? Ausfuehren = null,
    int Abschnitt = 0,
    string? Sprache = null)
{
    /// <summary>
    /// The section is always copied from the command, even for an unknown target. A target type the
    /// switch does not list becomes "unbekannt", inactive, with a fixed reason, so the interface
    /// shows it but cannot run it. Fields that do not belong to a target stay null. The target
    /// strings are the words the interface matches, so renaming one breaks that match.
    /// </summary>
    public static BefehlBeschreibung Aus(Befehl b)
        => Ohne(b) with { Abschnitt = b.Abschnitt };

    /// <summary>
    /// Alles außer dem Abschnitt. Der <c>Abschnitt</c> wird in <see cref="Aus"/>
    /// gesetzt — ein Neuling liest hier, was ein Befehl *ist*, und nicht, wo er stand.
    /// </summary>
    private static BefehlBeschreibung Ohne(Befehl b) => b.Ziel switch
    {
        SkriptZiel s => new(b.Kennung, b.Text, b.Aktiv, b.Grund, "skript",
            Skriptart: s.Art),
        SkriptAbfrageZiel s => new(b.Kennung, b.Text, b.Aktiv, b.Grund, "skriptAbfrage",
            Skriptart: s.Art, Ausfuehren: s.Ausfuehren),
        AbfrageZiel s => new(b.Kennung, b.Text, b.Aktiv, b.Grund, "abfrage",
            Abfrage: s.Text, Ausfuehren: s.Ausfuehren),
        DialogZiel s => new(b.Kennung, b.Text, b.Aktiv, b.Grund, "dialog",
            Dialogart: s.Art),
        AktualisierenZiel => new(b.Kennung, b.Text, b.Aktiv, b.Grund, "aktualisieren"),
        AusfuehrenZiel s => new(b.Kennung, b.Text, b.Aktiv, b.Grund, "ausfuehren",
            Abfrage: s.Text),
        UmbenennenZiel => new(b.Kennung, b.Text, b.Aktiv, b.Grund, "umbenennen"),
        FilterZiel => new(b.Kennung, b.Text, b.Aktiv, b.Grund, "filter"),
        SprachabfrageZiel s => new(b.Kennung, b.Text, b.Aktiv, b.Grund, "sprachabfrage",
            Abfrage: s.Text, Sprache: s.Sprache),
        _ => new(b.Kennung, b.Text, false,
            "Die Oberfläche kennt dieses Ziel noch nicht.", "unbekannt"),
    };
}
