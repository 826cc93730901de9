/*
 * Passes the plugin's tree, command, script, dialog and rename requests on to static helpers, each
 * getting the session context unchanged. SkriptAsync is the only member that decides anything
 * itself: it chooses a generator from the script type and the node kind. AnwendenAsync also passes
 * the plugin's StandPruefen setting to Dialoge.AnwendenAsync. UmbenennenGrund yields a reason
 * string or null, and UmbenennenAsync builds the change script for a new name.
 */
using Wellavik.Data.MySql;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

public sealed partial class MySqlPlugin
{
    /// <inheritdoc />
    public ValueTask<IReadOnlyList<Knoten>> KinderAsync(
        Sitzungskontext kontext,
        Knoten eltern,
        CancellationToken ct)
        => Baum.KinderAsync(kontext, eltern, ct);

    /// <inheritdoc />
    public IReadOnlyList<Befehl> Befehle(Sitzungskontext kontext, Knoten knoten)
        => Befehlsbau.Fuer(kontext, knoten);

    /// <inheritdoc />
    public ValueTask<string> SkriptAsync(
        Sitzungskontext kontext,
        Knoten objekt,
        Skriptart art,
        CancellationToken ct)
    {
        // Both arguments are checked before the switch, because its guards read objekt.Art and
        // would otherwise fail there on a null object.
        ArgumentNullException.ThrowIfNull(kontext);
        // Example: ZeilenBearbeiten on a view (Knotenart.Sicht) matches neither row arm, because
        // only tables take that arm, and since the node is not a process it falls through to
        // Skripte.ErzeugeAsync.
        ArgumentNullException.ThrowIfNull(objekt);
        // Arms are tried in order. Table and view rows come first, with 1000 rows for selecting
        // and 200 for editing (tables only). Process nodes go to Aktivitaet for every script
        // type, and everything else to Skripte with the injected clock.
        return art switch
        {
            Skriptart.ErsteZeilen when objekt.Art is Knotenart.Tabelle or Knotenart.Sicht
                => SkripteObjekte.ErsteZeilenAsync(kontext, objekt, 1000, ct),
            Skriptart.ZeilenBearbeiten when objekt.Art is Knotenart.Tabelle
                => SkripteObjekte.ErsteZeilenAsync(kontext, objekt, 200, ct),
            _ when objekt.Art == Knotenart.Prozess
                => Aktivitaet.SkriptAsync(kontext, objekt, art, ct),
            _ => Skripte.ErzeugeAsync(kontext, objekt, art, _zeit, ct),
        };
    }

    /// <inheritdoc />
    public ValueTask<Dialogmodell> DialogAsync(
        Sitzungskontext kontext,
        Knoten knoten,
        Dialogart art,
        CancellationToken ct)
        => Dialoge.ErzeugeAsync(kontext, knoten, art, ct);

    /// <inheritdoc />
    public string? UmbenennenGrund(Sitzungskontext kontext, Knoten knoten)
        => Umbenennen.Grund(kontext, knoten);

    /// <inheritdoc />
    public ValueTask<Aenderungsskript> UmbenennenAsync(
        Sitzungskontext kontext,
        Knoten knoten,
        string neuerName,
        CancellationToken ct)
        => Umbenennen.SkriptAsync(kontext, knoten, neuerName, ct);

    /// <inheritdoc />
    public ValueTask<Aenderungsskript> AnwendenAsync(
        Sitzungskontext kontext,
        Dialogmodell geaendert,
        CancellationToken ct)
        => Dialoge.AnwendenAsync(kontext, geaendert, StandPruefen, ct);
}
