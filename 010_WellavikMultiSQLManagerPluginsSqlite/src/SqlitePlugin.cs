using System.Data.Common;
using Microsoft.Data.Sqlite;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.Sqlite;

/// <summary>
/// Das Plugin, das SQLite-Dateien an den Manager anbindet: Verbindung, Erkennen, Stapel, Baum,
/// Befehle und Skripte aus dem Katalog der Datei. Es bedient nur <see cref="IServerPlugin" />;
/// Dialoge bietet es keine an.
/// </summary>
public sealed class SqlitePlugin : IServerPlugin
{
    /// <summary>
    /// SQLite has no server and so no port; 0 stands for "none" in the plugin info.
    /// </summary>
    private static readonly PluginInfo InfoWert = new("sqlite", "SQLite", "Microsoft.Data.Sqlite", 0, "SQL");

    /// <inheritdoc />
    public PluginInfo Info => InfoWert;

    /// <summary>
    /// Das Feld Server des Profils nennt die Datenbankdatei. Die Optionen kommen als Schlüssel des
    /// Treibers dazu; ein Kennwort darf unter ihnen nicht stehen, und die Datei bleibt die des Felds.
    /// </summary>
    public DbConnection ErzeugeVerbindung(Verbindungsprofil profil, string kennwort)
    {
        ArgumentNullException.ThrowIfNull(profil);
        var builder = new SqliteConnectionStringBuilder { DataSource = profil.Server };
        foreach ((string schluessel, string wert) in profil.Optionen)
        {
            // The driver maps aliases to its own keys and refuses unknown ones, so the checks below
            // read the builder rather than the spelling of the key.
            builder[schluessel] = wert;
            if (!string.IsNullOrEmpty(builder.Password))
            {
                throw new ArgumentException($"Der Schlüssel \"{schluessel}\" ist in den Optionen nicht erlaubt: ein Kennwort wird nicht im Profil abgelegt.", nameof(profil));
            }
            if (!string.Equals(builder.DataSource, profil.Server, StringComparison.Ordinal))
            {
                throw new ArgumentException($"Der Schlüssel \"{schluessel}\" in den Optionen weicht vom Feld Server (der Datei) des Profils ab; das Feld gilt.", nameof(profil));
            }
        }
        if (!string.IsNullOrEmpty(kennwort))
        {
            builder.Password = kennwort;
        }
        return new SqliteConnection(builder.ConnectionString);
    }

    /// <summary>Liest die Fassung der SQLite-Bibliothek; alles, was der Baum zeigt, kann jede Fassung.</summary>
    public async ValueTask<Faehigkeiten> ErkenneAsync(DbConnection verbindung, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(verbindung);
        await using var befehl = verbindung.CreateCommand();
        befehl.CommandText = "SELECT sqlite_version()";
        var fassung = Convert.ToString(await befehl.ExecuteScalarAsync(ct).ConfigureAwait(false),
            System.Globalization.CultureInfo.InvariantCulture) ?? "";
        // "3.46.1" gives main version 3; an unreadable text gives 0.
        _ = int.TryParse(fassung.Split('.')[0], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var haupt);
        return new Faehigkeiten(
            new Serverkennung("SQLite", fassung, haupt, ""),
            Faehigkeit.Tabellen | Faehigkeit.Sichten | Faehigkeit.Trigger | Faehigkeit.Indizes,
            new Dictionary<Faehigkeit, string>(),
            Array.Empty<Zusatzbereich>());
    }

    /// <summary>
    /// Jede Anweisung ist ein Stapel, mit der Zeile, in der sie beginnt. Wo eine Anweisung endet,
    /// sagt SQLite selbst (<c>sqlite3_complete</c>): ein Semikolon in einer Zeichenkette, einem
    /// Kommentar oder im Körper eines Triggers beendet keine. Ein Lauf lässt sich so zwischen den
    /// Anweisungen abbrechen; eine laufende Anweisung bricht der Treiber nicht ab.
    /// </summary>
    public IReadOnlyList<Stapel> TeileInStapel(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var stapel = new List<Stapel>();
        var anfang = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] != ';' || SQLitePCL.raw.sqlite3_complete(text[anfang..(i + 1)]) == 0)
                continue;
            Hinzu(text, anfang, i + 1, stapel);
            anfang = i + 1;
        }
        // A last statement without a semicolon still runs; blank text after the last one does not.
        Hinzu(text, anfang, text.Length, stapel);
        return stapel;
    }

    /// <summary>Nimmt den Abschnitt ohne führenden Leerraum auf; ein leerer Abschnitt fällt weg.</summary>
    private static void Hinzu(string text, int anfang, int ende, List<Stapel> stapel)
    {
        while (anfang < ende && char.IsWhiteSpace(text[anfang]))
            anfang++;
        if (anfang < ende)
            stapel.Add(new Stapel(text[anfang..ende], 1 + text.AsSpan(0, anfang).Count('\n'), 1));
    }

    /// <summary>SQLite sendet keine Meldungen: das Abonnement bleibt leer.</summary>
    public IDisposable MeldungenAbonnieren(DbConnection verbindung, Action<Meldung> ziel) => KeinAbo.Instanz;

    /// <inheritdoc />
    public ValueTask<IReadOnlyList<Knoten>> KinderAsync(Sitzungskontext kontext, Knoten? eltern, CancellationToken ct)
        => Baum.KinderAsync(kontext, eltern, ct);

    /// <inheritdoc />
    public IReadOnlyList<Befehl> Befehle(Sitzungskontext kontext, Knoten knoten)
        => Befehlsbau.Fuer(knoten);

    /// <inheritdoc />
    public ValueTask<string> SkriptAsync(Sitzungskontext kontext, Knoten objekt, Skriptart art, CancellationToken ct)
        => Skripte.ErzeugeAsync(kontext, objekt, art, ct);

    /// <summary>Das Plugin bietet keinen Dialog an.</summary>
    public ValueTask<Dialogmodell> DialogAsync(Sitzungskontext kontext, Knoten knoten, Dialogart art, CancellationToken ct)
        => throw new NotSupportedException("Das SQLite-Plugin bietet keine Dialoge an.");

    /// <summary>Das Plugin bietet keinen Dialog an, also auch nichts anzuwenden.</summary>
    public ValueTask<Aenderungsskript> AnwendenAsync(Sitzungskontext kontext, Dialogmodell geaendert, CancellationToken ct)
        => throw new NotSupportedException("Das SQLite-Plugin bietet keine Dialoge an.");

    /// <summary>Abonnement ohne Wirkung.</summary>
    private sealed class KeinAbo : IDisposable
    {
        public static readonly KeinAbo Instanz = new();

        public void Dispose()
        {
        }
    }
}
