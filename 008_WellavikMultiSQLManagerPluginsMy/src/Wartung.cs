using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>Die Wartungsbefehle einer Tabelle: Statistiken, Prüfen, Neu ordnen, Reparieren.</summary>
internal static class Wartung
{
    internal static void Tabelle(Faehigkeiten f, Knoten knoten, string? unvollstaendig, List<Befehl> liste)
    {
        var o = knoten.Objekt;
        // With the reason unvollstaendig set, no script is built; a database name that cannot
        // stand in a USE line also dims the commands.
        var sperre = unvollstaendig ?? Skripte.UseSperre(o!.Datenbank);
        liste.Add(Befehl(f, sperre, "wartung.analyze", "Wartung > Statistiken aktualisieren (ANALYZE TABLE)",
            () => Skript(o!, "ANALYZE TABLE")));
        liste.Add(Befehl(f, sperre, "wartung.check", "Wartung > Prüfen (CHECK TABLE)",
            () => Skript(o!, "CHECK TABLE")));
        liste.Add(Befehl(f, sperre, "wartung.optimize", "Wartung > Neu ordnen (OPTIMIZE TABLE)",
            () => Skript(o!, "OPTIMIZE TABLE")));
        liste.Add(Befehl(f, sperre, "wartung.repair", "Wartung > Reparieren (REPAIR TABLE)",
            () => Skript(o!, "REPAIR TABLE")));
    }

    private static Befehl Befehl(Faehigkeiten f, string? sperre, string kennung, string text, Func<string> skript)
    {
        // A missing maintenance capability takes precedence over the node's own lock reason.
        if (!f.Hat(Faehigkeit.Wartung))
        {
            var grund = f.Gruende.TryGetValue(Faehigkeit.Wartung, out var gemeldet) && !string.IsNullOrWhiteSpace(gemeldet)
                ? gemeldet
                : "Der Server unterstützt die Wartung nicht.";
            return new Befehl(kennung, text, new AbfrageZiel(string.Empty, false), false, grund);
        }
        if (sperre is not null)
            return new Befehl(kennung, text, new AbfrageZiel(string.Empty, false), false, sperre);
        // The script is built only for an enabled command.
        return new Befehl(kennung, text, new AbfrageZiel(skript(), false), true, null);
    }

    private static string Skript(Objektname o, string anweisung)
        => "USE " + MyText.Bezeichner(o.Datenbank) + ";\n" + anweisung + " " + MyText.Bezeichner(o.Name) + ";\n";
}
