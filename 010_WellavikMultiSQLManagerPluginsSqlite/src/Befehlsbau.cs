using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.Sqlite;

/// <summary>
/// Baut die Befehle für das Kontextmenü eines Knotens: die, die die anderen Plugins solchen Knoten
/// geben, soweit SQLite sie kann (Skripte, erste Zeilen).
/// </summary>
internal static class Befehlsbau
{
    /// <summary>Array order is menu order.</summary>
    private static readonly Skriptart[] TabellenSkripte =
    [
        Skriptart.Erstellen, Skriptart.Loeschen, Skriptart.LoeschenUndErstellen,
        Skriptart.Auswaehlen, Skriptart.Einfuegen, Skriptart.Aktualisieren, Skriptart.Entfernen,
    ];

    /// <summary>SQLite kennt kein CREATE OR REPLACE VIEW, darum fehlt Ändern.</summary>
    private static readonly Skriptart[] SichtSkripte =
    [
        Skriptart.Erstellen, Skriptart.Loeschen, Skriptart.LoeschenUndErstellen, Skriptart.Auswaehlen,
    ];

    private static readonly Skriptart[] ErstellenLoeschen =
    [
        Skriptart.Erstellen, Skriptart.Loeschen, Skriptart.LoeschenUndErstellen,
    ];

    internal static IReadOnlyList<Befehl> Fuer(Knoten knoten)
    {
        ArgumentNullException.ThrowIfNull(knoten);
        var liste = new List<Befehl>();
        switch (knoten.Art)
        {
            case Knotenart.Tabelle:
                liste.Add(new Befehl("abfrage.top1000", "Erste 1000 Zeilen auswählen", new SkriptAbfrageZiel(Skriptart.ErsteZeilen, true)));
                SkriptBefehle("Tabelle", TabellenSkripte, liste);
                break;
            case Knotenart.Sicht:
                liste.Add(new Befehl("abfrage.top1000", "Erste 1000 Zeilen auswählen", new SkriptAbfrageZiel(Skriptart.ErsteZeilen, true)));
                SkriptBefehle("Sicht", SichtSkripte, liste);
                break;
            case Knotenart.Index:
                SkriptBefehle("Index", ErstellenLoeschen, liste);
                break;
            case Knotenart.Trigger:
                SkriptBefehle("Trigger", ErstellenLoeschen, liste);
                break;
        }
        // Refresh comes last, for any node that has children.
        if (knoten.HatKinder)
            liste.Add(new Befehl("aktualisieren", "Aktualisieren", new AktualisierenZiel()));
        return liste;
    }

    /// <summary>
    /// The id comes from the lower-cased enum name, e.g. LoeschenUndErstellen gives
    /// "skript.loeschenunderstellen", as in the other plugins.
    /// </summary>
    private static void SkriptBefehle(string objektart, Skriptart[] arten, List<Befehl> liste)
    {
        foreach (var art in arten)
            liste.Add(new Befehl("skript." + art.ToString().ToLowerInvariant(),
                $"Skript für {objektart} als > {Name(art)}", new SkriptZiel(art)));
    }

    private static string Name(Skriptart art) => art switch
    {
        Skriptart.Erstellen => "Erstellen (CREATE)",
        Skriptart.Loeschen => "Löschen (DROP)",
        Skriptart.LoeschenUndErstellen => "Löschen und Erstellen (DROP und CREATE)",
        Skriptart.Auswaehlen => "Auswählen (SELECT)",
        Skriptart.Einfuegen => "Einfügen (INSERT)",
        Skriptart.Aktualisieren => "Aktualisieren (UPDATE)",
        _ => "Entfernen (DELETE)",
    };
}
