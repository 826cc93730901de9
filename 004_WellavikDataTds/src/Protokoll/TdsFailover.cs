/*
 * Keeps a process-wide cache of failover partners, keyed by the full connection string text.
 * Partner prefers a cached entry, then the FailoverPartner setting, and otherwise returns null.
 */
using System.Collections.Concurrent;

namespace Wellavik.Data.Tds.Protokoll;

// Der für diesen Prozess gemerkte Ausfall-Ersatz je Verbindungszeichenfolge.
internal static class TdsFailover
{
    // Obergrenze der gemerkten Einträge; wird sie erreicht, wird geleert.
    private const int Deckel = 1000;

    // Der Schlüssel ist die Verbindungszeichenfolge.
    public static string Schluessel(TdsConnectionStringBuilder alt) =>
        alt.ConnectionString;

    public static string? Partner(TdsConnectionStringBuilder alt) =>
        Gemerkt.TryGetValue(Schluessel(alt), out var partner) ? partner : (alt.FailoverPartner.Length > 0 ? alt.FailoverPartner : null);

    public static void Merke(TdsConnectionStringBuilder alt, string partner, bool geprueft)
    {
        // An entry is stored only when it is confirmed, the catalog is not blank, and the partner
        // is at most 512 characters long.
        if (!geprueft || alt.InitialCatalog.Trim().Length == 0 || partner.Length > 512) return;
        try
        {
            // The partner must parse as a pipe or as a target, and an ArgumentException discards
            // it.
            if (TdsConnectionStringBuilder.Pipe(partner) is null) TdsConnectionStringBuilder.Ziel(partner);
        }
        catch (ArgumentException)
        {
            return;
        }
        // Reaching 1000 entries empties the whole cache rather than evicting single entries.
        if (Gemerkt.Count >= Deckel) Gemerkt.Clear();
        Gemerkt[Schluessel(alt)] = partner;
    }

    public static void Leere() => Gemerkt.Clear();

    private static readonly ConcurrentDictionary<string, string> Gemerkt = new(StringComparer.Ordinal);
}
