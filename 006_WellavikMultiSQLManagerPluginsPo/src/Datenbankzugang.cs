using System.Data;
using System.Data.Common;
using Wellavik.Data.PostgreSql;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>
/// Wessen Katalog der Text liest.
///
/// Eine PostgreSQL-Verbindung sieht nur den Katalog ihrer eigenen Datenbank. Gehört ein
/// Knoten einer anderen Datenbank als der angemeldeten, braucht die Arbeit eine Verbindung
/// zu dieser Datenbank.
/// </summary>
internal static class Datenbankzugang
{
    /// <summary>
    /// Führt <paramref name="arbeit"/> mit einer Verbindung zur genannten Datenbank aus.
    ///
    /// Stimmt die Datenbank der Verbindung des Kontexts, dient diese; sonst eine im Kontext
    /// gehaltene Nebenverbindung oder, ohne eine solche, eine einmal geöffnete Verbindung.
    /// </summary>
    internal static async ValueTask<T> MitAsync<T>(Sitzungskontext kontext, string datenbank,
        Func<DbConnection, CancellationToken, ValueTask<T>> arbeit, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        ArgumentException.ThrowIfNullOrEmpty(datenbank);

        var haupt = kontext.Verbindung;

        // Stimmt die Datenbank der Hauptverbindung, läuft die Arbeit an ihr.
        if (string.Equals(haupt.Database, datenbank, StringComparison.Ordinal))
            return await arbeit(haupt, ct).ConfigureAwait(false);

        // A separate connection is derived from the main one through MitDatenbank, which only the
        // PostgreSQL driver type provides.
        if (haupt is not PgConnection pg)
            throw new InvalidOperationException($"Für die Datenbank \"{datenbank}\" braucht es eine eigene Verbindung; die Verbindung des Kontexts stammt nicht vom PostgreSQL-Treiber.");

        var neben = kontext.Nebenverbindungen;

        if (neben is not null)
        {
            // HoleAsync gets the opening function so that it can open a missing held connection
            // itself; a null result falls through to a one-off connection.
            var gehalten = await neben.HoleAsync(datenbank, c => OeffneAsync(pg, datenbank, c), ct).ConfigureAwait(false);

            if (gehalten is not null)
            {
                // Wurde die gehaltene Verbindung beendet, wird sie verworfen und die Arbeit
                // einmal an einer frischen Verbindung wiederholt.
                try
                {
                    return await arbeit(gehalten, ct).ConfigureAwait(false);
                }
                catch (DbException fehler) when (!ct.IsCancellationRequested && Beendet(gehalten, fehler))
                {
                    // The dead connection is removed before a new one is fetched; otherwise
                    // HoleAsync could return the same dead connection again.
                    await neben.EntferneAsync(datenbank, gehalten).ConfigureAwait(false);

                    var neu = await neben.HoleAsync(datenbank, c => OeffneAsync(pg, datenbank, c), ct).ConfigureAwait(false);

                    if (neu is not null)
                        return await arbeit(neu, ct).ConfigureAwait(false);
                }
            }
        }

        // This connection belongs to this call only and is disposed once the work finishes, even
        // when the work throws.
        var einmal = await OeffneAsync(pg, datenbank, ct).ConfigureAwait(false);

        await using (einmal.ConfigureAwait(false))
            return await arbeit(einmal, ct).ConfigureAwait(false);
    }

    /// <summary>Die Verbindung ist geschlossen, oder der Server hat die Sitzung mit FATAL oder PANIC beendet.</summary>
    private static bool Beendet(DbConnection verbindung, DbException fehler) =>
        verbindung.State != ConnectionState.Open
        || fehler is PgException { InvariantSeverity: "FATAL" or "PANIC" };

    /// <summary>
    /// Gibt die Nebenverbindung einer Datenbank frei und leert den Pool der Verbindungen
    /// zu ihr.
    /// </summary>
    internal static async ValueTask GibFreiAsync(Sitzungskontext kontext, string datenbank)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        ArgumentException.ThrowIfNullOrEmpty(datenbank);

        if (kontext.Nebenverbindungen is { } neben)
            await neben.EntferneAsync(datenbank, null).ConfigureAwait(false);

        if (kontext.Verbindung is PgConnection pg)
        {
            // A connection derived for the target database is used only to identify its pool, so
            // that the pool can be cleared.
            using var verwaltung = pg.MitDatenbank(datenbank);

            PgConnection.ClearPool(verwaltung);
        }
    }

    private static async ValueTask<DbConnection> OeffneAsync(PgConnection haupt, string datenbank, CancellationToken ct)
    {
        var neu = haupt.MitDatenbank(datenbank);

        try
        {
            await neu.OpenAsync(ct).ConfigureAwait(false);
            return neu;
        }
        catch
        {
            // A connection that failed to open is disposed here, because the caller never receives
            // it and could not dispose it.
            await neu.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
