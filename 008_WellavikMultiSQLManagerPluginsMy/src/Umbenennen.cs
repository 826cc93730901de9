using System.Text;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Umbenennen für MySQL und MariaDB: Tabellen und Sichten mit <c>RENAME TABLE</c>, Spalten und
/// Indizes mit <c>ALTER TABLE … RENAME COLUMN/INDEX</c>. Der neue Name ist ein reiner Bezeichner.
/// </summary>
internal static class Umbenennen
{
    /// <summary>Warum der Knoten nicht umbenannt werden kann, oder null.</summary>
    internal static string? Grund(Sitzungskontext kontext, Knoten knoten)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        ArgumentNullException.ThrowIfNull(knoten);
        var o = knoten.Objekt;
        // Columns and indexes also need their table in Eltern.
        if (o is not { Datenbank.Length: > 0, Name.Length: > 0 }
            || (knoten.Art is Knotenart.Spalte or Knotenart.Index && o.Eltern is not { Length: > 0 }))
            return "Der Knoten nennt sein Objekt nicht vollständig.";
        var s = kontext.Faehigkeiten.Server;
        return knoten.Art switch
        {
            Knotenart.Tabelle or Knotenart.Sicht => null,
            Knotenart.Spalte when !Designer.RenameColumn(kontext)
                => "RENAME COLUMN gibt es ab MySQL 8.0 bzw. MariaDB 10.5.2.",
            Knotenart.Spalte => null,
            Knotenart.Index when o.Name == "PRIMARY" => "Der Primärschlüssel heisst bei MySQL und MariaDB immer PRIMARY.",
            Knotenart.Index when (s.IstMariaDb ? s.Fassungsnummer < 100502 : s.Fassungsnummer < 50700)
                => "RENAME INDEX gibt es ab MySQL 5.7 bzw. MariaDB 10.5.2.",
            Knotenart.Index => null,
            _ => $"Einen Knoten der Art {knoten.Art} benennt das MySQL-Plugin nicht um.",
        };
    }

    /// <summary>
    /// Das Skript der Umbenennung mit einem Hinweis auf Objekte, die den alten Namen weiter
    /// nennen. Ist der neue Name gleich dem alten, kommt <see cref="Umbenennung.Unveraendert"/>.
    /// </summary>
    internal static ValueTask<Aenderungsskript> SkriptAsync(Sitzungskontext kontext, Knoten knoten,
        string neuerName, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var neu = Umbenennung.PruefeName(neuerName, Dialoge.MaxName);
        if (Grund(kontext, knoten) is { } grund)
            throw new InvalidOperationException(grund);
        var o = knoten.Objekt!;
        if (string.Equals(neu, o.Name, StringComparison.Ordinal))
            return ValueTask.FromResult(Umbenennung.Unveraendert);
        var t = new StringBuilder();
        t.Append(knoten.Art switch
        {
            Knotenart.Spalte => "ALTER TABLE " + MyText.Zweiteilig(o.Datenbank, o.Eltern!) + " RENAME COLUMN "
                + MyText.Bezeichner(o.Name) + " TO " + MyText.Bezeichner(neu),
            Knotenart.Index => "ALTER TABLE " + MyText.Zweiteilig(o.Datenbank, o.Eltern!) + " RENAME INDEX "
                + MyText.Bezeichner(o.Name) + " TO " + MyText.Bezeichner(neu),
            _ => "RENAME TABLE " + MyText.Zweiteilig(o.Datenbank, o.Name) + " TO " + MyText.Zweiteilig(o.Datenbank, neu),
        }).Append(";\n");
        var skript = t.ToString();
        Skriptpruefung.Sicher(skript, "Die Anweisung zum Umbenennen");
        return ValueTask.FromResult(new Aenderungsskript(skript,
            ["Sichten, Trigger und Routinen, die den alten Namen nennen, passt der Server nicht an."]));
    }
}
