using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Der Dialog Neue Datenbank mit der Seite Allgemein (Name, optionaler Besitzer) und der Seite
/// Optionen (Sortierung, Wiederherstellungsmodell), gespeist aus der Server-Sortierung und
/// <c>sys.databases</c>, geprüft gegen die vorhandenen Datenbanken.
/// </summary>
internal static class NeueDatenbank
{
    /// <summary>Die Vorgaben für die Felder: Server-Sortierung und Wiederherstellungsmodell von model.</summary>
    internal const string VorgabenAbfrage =
        "SELECT CAST(SERVERPROPERTY('Collation') AS nvarchar(128)) AS sortierung, (SELECT d.recovery_model_desc FROM sys.databases AS d WHERE d.name = N'model') AS modell";

    /// <summary>
    /// The choice list for the dialog, and the only values AusListe and VorgabenAsync accept.
    /// </summary>
    private static readonly string[] Modelle = { "FULL", "BULK_LOGGED", "SIMPLE" };

    /// <summary>Auch hier Seite für Seite: Name, Besitzer, dann Sortierung, Wiederherstellungsmodell.</summary>
    private static readonly Dialoge.Spezifikation Spezifikation = new Dialoge.Spezifikation()
        .Seite("allgemein", ("name", Feldart.Text), ("besitzer", Feldart.Text))
        .Seite(
            "optionen",
            ("sortierung", Feldart.Text),
            ("wiederherstellungsmodell", Feldart.Auswahl),
            ("hinweis", Feldart.Nurlesen));

    internal static async ValueTask<Dialogmodell> ErzeugeAsync(
        Sitzungskontext k, Knoten knoten, System.Threading.CancellationToken ct)
    {
        // Checked before the defaults query, so a caller without the right sends nothing to the
        // server.
        Sicherheit.Verlange(k, Faehigkeit.Datenbanken);
        if (knoten.Art != Knotenart.Datenbankordner)
        {
            // Die Datenbanken gehören an den Ordner, aus dem sie angelegt werden.
            throw new NotSupportedException($"Für {knoten.Art} gibt es den Dialog Neue Datenbank nicht.");
        }

        // Die Vorgaben kommen aus einer kleinen Abfrage: Server-Sortierung und Modell von model.
        (string sortierung, string modell) = await VorgabenAsync(k, ct).ConfigureAwait(false);

        return new Dialogmodell(
            Dialogart.Neu,
            "Neue Datenbank",
            knoten,
            new[]
            {
                new Dialogseite(
                    "allgemein",
                    "Allgemein",
                    new[]
                    {
                        Dialoge.Textfeld("name", "Datenbankname", null, true),
                        Dialoge.Textfeld("besitzer", "Besitzer (leer: die eigene Anmeldung)", null, false),
                    }),
                new Dialogseite(
                    "optionen",
                    "Optionen",
                    new[]
                    {
                        Dialoge.Textfeld("sortierung", "Sortierung", sortierung, false),
                        Dialoge.Auswahl("wiederherstellungsmodell", "Wiederherstellungsmodell", modell, Modelle),
                        Dialoge.Lesen(
                            "hinweis",
                            "Hinweis",
                            "Die Dateien legt der Server in seinen Standardordnern an, mit den Grössen der Datenbank model."),
                    }),
            });
    }

    internal static async ValueTask<Aenderungsskript> AnwendenAsync(
        Sitzungskontext k, Dialogmodell m, System.Threading.CancellationToken ct)
    {
        Sicherheit.Verlange(k, Faehigkeit.Datenbanken);
        Knoten knoten = m.Bezug
            ?? throw new ArgumentException("Dem Dialogmodell fehlt der Bezug (Knoten).", nameof(m));
        if (knoten.Art != Knotenart.Datenbankordner)
        {
            throw new ArgumentException(
                $"Das Dialogmodell bezieht sich auf {knoten.Art}; eine neue Datenbank entsteht am Ordner Datenbanken.",
                nameof(m));
        }

        // Checked against the same page and field layout that ErzeugeAsync builds; the two must
        // stay in step.
        Dialoge.Felder felder = Dialoge.Pruefe(m, Spezifikation);

        string name = Sicherheit.PruefeName("name", Pflicht(felder, "allgemein", "name").Wert);
        // A blank owner becomes null. Skript then writes no ALTER AUTHORIZATION, and the creating
        // login stays owner.
        string? besitzer = Sicherheit.NameOderNull("besitzer", felder.Hole("allgemein", "besitzer"));

        // Felder, die leer bleiben (Sortierung: der Server-Vorgabe folgen; Wiederherstellungs-
        // modell: was model hat), werden ausgelassen – das Skript braucht dann keinen Namen,
        // der sich woanders ändert.
        string? sortierung = Pflicht(felder, "optionen", "sortierung").Wert?.Trim();
        string modell = Dialoge.AusListe(Pflicht(felder, "optionen", "wiederherstellungsmodell"), Modelle);
        // An empty collation is allowed and means the server default. Only a non-empty one must
        // pass the name check.
        if (!string.IsNullOrEmpty(sortierung) && !IstSortierungsname(sortierung))
        {
            throw Dialoge.Feldfehler(
                "sortierung", "braucht den Namen einer Sortierung (Buchstaben, Ziffern und _), etwa Latin1_General_CI_AS.");
        }

        // Namensprüfung am Ziel, vor dem Skript: so steht die Meldung beim Feld.
        Dictionary<string, object?>? vorhanden = await Dialoge.LiesZeileAsync(
            k.Verbindung,
            "SELECT d.name FROM sys.databases AS d WHERE d.name = @n",
            new[] { ("@n", name) },
            ct).ConfigureAwait(false);
        if (vorhanden is not null)
        {
            throw Dialoge.Feldfehler("name", "nennt eine Datenbank, die es schon gibt: " + TsqlText.Klammer(name) + ".");
        }

        // Was den Vorgaben des Servers gleicht, lässt das Skript aus.
        (string serverSortierung, string modellVorgabe) = await VorgabenAsync(k, ct).ConfigureAwait(false);
        return new Aenderungsskript(
            Skript(name, besitzer, sortierung, serverSortierung, modell, modellVorgabe),
            Array.Empty<string>(),
            null);
    }

    /// <summary>
    /// Der Batch ohne Dialog: CREATE DATABASE mit ausgeschriebener Sortierung oder ohne COLLATE
    /// (dann die Server-Vorgabe) und ohne Dateiangaben (dann die Standardordner der Instanz).
    /// Das Wiederherstellungsmodell folgt per ALTER DATABASE, der Besitzer per ALTER AUTHORIZATION.
    /// </summary>
    /// <param name="name">Der Datenbankname, bereits geprüft.</param>
    /// <param name="besitzer">Der Besitzer oder <c>null</c>.</param>
    /// <param name="sortierung">Die Sortierung oder <c>null</c>/leer für die Server-Vorgabe.</param>
    /// <param name="serverSortierung">Die Sortierung des Servers (nur zur Auslassung der COLLATE-Angabe).</param>
    /// <param name="modell">Das Wiederherstellungsmodell.</param>
    /// <param name="modellVorgabe">Das Wiederherstellungsmodell von model (nur zur Auslassung).</param>
    internal static string Skript(
        string name, string? besitzer, string? sortierung, string? serverSortierung,
        string modell, string? modellVorgabe)
    {
        string klammer = TsqlText.Klammer(name);
        // Example: a collation equal to the server's, model equal to model's, and no owner give
        // only the CREATE DATABASE statement and one GO.
        var sb = new StringBuilder("CREATE DATABASE ").Append(klammer);
        if (!string.IsNullOrEmpty(sortierung)
            && !string.Equals(sortierung, serverSortierung, StringComparison.OrdinalIgnoreCase))
        {
            // The collation goes in unquoted. Callers must pass a name that meets
            // IstSortierungsname: letters, digits and underscore only.
            sb.Append(" COLLATE ").Append(sortierung);
        }
        // Each statement is its own batch after GO, so CREATE DATABASE has finished before the
        // ALTER statements refer to the database.
        sb.Append(";\nGO\n");

        // A null modellVorgabe never matches, so SET RECOVERY is then always written.
        if (!string.Equals(modell, modellVorgabe, StringComparison.OrdinalIgnoreCase))
        {
            sb.Append("ALTER DATABASE ").Append(klammer).Append(" SET RECOVERY ").Append(modell).Append(";\nGO\n");
        }
        if (besitzer is not null)
        {
            sb.Append("ALTER AUTHORIZATION ON DATABASE::").Append(klammer)
              .Append(" TO ").Append(TsqlText.Klammer(besitzer)).Append(";\nGO\n");
        }
        return sb.ToString();
    }

    private static async ValueTask<(string Sortierung, string Modell)> VorgabenAsync(
        Sitzungskontext k, System.Threading.CancellationToken ct)
    {
        Dictionary<string, object?>? zeile = await Dialoge.LiesZeileAsync(
            k.Verbindung, VorgabenAbfrage, Array.Empty<(string, string)>(), ct).ConfigureAwait(false);
        string? sortierung = zeile is null ? null : Skripte.Text(Dialoge.Wert(zeile, "sortierung"), 512);
        string? modell = zeile is null ? null : Skripte.Text(Dialoge.Wert(zeile, "modell"), 512);
        // A missing row or an unknown model falls back to FULL. The collation may stay null;
        // Skript then finds no match and writes any given COLLATE.
        return (sortierung!, modell is "FULL" or "BULK_LOGGED" or "SIMPLE" ? modell : "FULL");
    }

    /// <summary>
    /// Ein Sortierungsname, wie der Server ihn führt: Buchstaben, Ziffern und der Unterstrich.
    /// COLLATE nimmt den Namen unquotiert, deshalb lässt die Prüfung nichts anderes durch – was
    /// zugleich verhindert, dass weiterer Text ins Skript gelangt.
    /// </summary>
    private static bool IstSortierungsname(string s)
    {
        if (s.Length > 512)
        {
            return false;
        }

        foreach (char c in s)
        {
            // Non-ASCII letters are refused too: "Latin1_General_CI_AS" passes, "Latin1 General"
            // fails.
            if (!char.IsAsciiLetterOrDigit(c) && c != '_')
            {
                return false;
            }
        }
        return true;
    }

    private static Dialogfeld Pflicht(Dialoge.Felder felder, string seite, string feld)
    {
        // A missing field means the model was not built by ErzeugeAsync; the error is reported on
        // that field.
        return felder.Hole(seite, feld)
            ?? throw Dialoge.Feldfehler(feld, $"fehlt auf der Seite \"{seite}\": das Dialogmodell stammt nicht vom Plugin.");
    }
}
