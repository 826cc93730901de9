using System.Text;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Das Ziel des Befehls zum Umbenennen.
/// </summary>
public sealed record UmbenennenZiel : Befehlsziel;

/// <summary>
/// Umbenennen von Tabellen, Spalten, Sichten und Indizes über ein Plugin, das es anbietet.
/// </summary>
public static class Umbenennung
{
    /// <summary>Die Arten von Knoten, die sich umbenennen lassen.</summary>
    public static readonly IReadOnlySet<Knotenart> Arten = new HashSet<Knotenart>
    {
        Knotenart.Tabelle, Knotenart.Spalte, Knotenart.Sicht, Knotenart.Index,
    };

    /// <summary>
    /// Der Befehl an der ausgewählten Sache, oder keiner, wenn das Plugin nicht umbenennen kann
    /// oder die Art nicht passt. Ein Grund des Plugins gibt an, warum der Befehl nicht wirkt.
    /// </summary>
    public static Befehl? Befehl(IServerPlugin? plugin, Sitzungskontext? kontext, Knoten knoten)
    {
        ArgumentNullException.ThrowIfNull(knoten);
        // No command is offered when the plugin cannot rename, the node type is not listed, or the
        // node has no object name.
        if (plugin is not IUmbenennen u || !Arten.Contains(knoten.Art) || knoten.Objekt?.Name is null)
        {
            return null;
        }
        // A reason from the plugin does not remove the command; it is shown disabled together with
        // the reason.
        var grund = u.UmbenennenGrund(kontext, knoten);
        return new Befehl(
            Kennung, "Umbenennen",
            new UmbenennenZiel(),
            grund == null, grund);
    }

    public const string Kennung = "umbenennen";

    /// <summary>
    /// Fügt den Befehl vor dem Aktualisieren ein, ohne Aktualisieren am Ende;
    /// ohne Befehl bleibt die Liste, wie sie ist.
    /// </summary>
    public static IReadOnlyList<Befehl> MitEintrag(IReadOnlyList<Befehl> befehle, Befehl? umbenennen)
    {
        ArgumentNullException.ThrowIfNull(befehle);
        if (umbenennen is null)
        {
            return befehle;
        }
        var neu = new List<Befehl>(befehle);
        // The command goes before the first refresh command, or at the end if there is none. The
        // list passed in is not changed.
        int sitz = neu.FindIndex(b => b.Ziel is AktualisierenZiel);
        neu.Insert(sitz < 0 ? neu.Count : sitz, umbenennen);
        return neu;
    }

    /// <summary>
    /// Das leere Änderungsskript für einen unveränderten Namen, mit einem Hinweis.
    /// </summary>
    public static Aenderungsskript Unveraendert { get; } =
        new(string.Empty, ["Der Name ist unverändert."], null);

    /// <summary>
    /// Prüft einen neuen Namen grob: Leerraum ringsum, Steuerzeichen
    /// und die Länge, in Zeichen oder mit <paramref name="inBytes"/> in UTF-8-Bytes.
    /// Alles andere bleibt dem Server.
    /// </summary>
    public static string PruefeName(string name, int hoechstens, bool inBytes = false)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Der neue Name ist leer.", nameof(name));
        }
        // Only the first and last character are checked, so spaces inside the name are allowed.
        if (char.IsWhiteSpace(name[0]) || char.IsWhiteSpace(name[^1]))
        {
            throw new ArgumentException("Der neue Name beginnt oder endet mit Leerraum.", nameof(name));
        }
        foreach (var c in name)
        {
            if (char.IsControl(c))
            {
                throw new ArgumentException("Der neue Name enthält ein Steuerzeichen.", nameof(name));
            }
        }
        // In bytes "Größe" counts 7, because ö and ß take two UTF-8 bytes each; in characters it
        // counts 5.
        var laenge = inBytes ? Encoding.UTF8.GetByteCount(name) : name.Length;
        if (laenge > hoechstens)
        {
            throw new ArgumentException(
                $"Der neue Name ist zu lang: {laenge} {(inBytes ? "Byte" : "Zeichen")}, erlaubt sind {hoechstens}.",
                nameof(name));
        }
        // The name is returned as given, not trimmed.
        return name;
    }
}
