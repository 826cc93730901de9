using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Wellavik.Data.Tds.Protokoll;

/// <summary>
/// Der Schlüsselring einer Verbindung: die Anbieter, mit denen die Werte der verschlüsselten
/// Spalten ihre Spaltenschlüssel öffnen.
/// </summary>
/// <remarks>
/// Drei Stufen mit Vorrang: der Befehl vor der Verbindung vor den eingebauten und den global
/// registrierten Anbietern. Geöffnete Spaltenschlüssel liegen je Anbieter in einem Zwischenspeicher,
/// mit der Frist des Anbieters oder, für eingebaute und globale Anbieter, mit
/// <see cref="GlobaleGueltigkeit"/>.
/// </remarks>
internal static class TdsSchluesselring
{
    /// <summary>Die Höchstzahl der Werte eines Spaltenschlüssels, die versucht werden.</summary>
    private const int Wertedeckel = 64;

    private static readonly object Sperre = new();

    /// <summary>Die globale Registrierung; unveränderlich, <see langword="null"/> ohne sie.</summary>
    private static IReadOnlyDictionary<string, TdsColumnEncryptionKeyStoreProvider>? _global;

    /// <summary>Die eingebauten Anbieter.</summary>
    private static readonly Dictionary<string, TdsColumnEncryptionKeyStoreProvider> Eingebaut =
        new Dictionary<string, TdsColumnEncryptionKeyStoreProvider>(StringComparer.OrdinalIgnoreCase)
        {
            ["MSSQL_CERTIFICATE_STORE"] = new TdsColumnEncryptionCertificateStoreProvider(),
            ["WELLAVIK_SCHLUESSELDATEI"] = new TdsColumnEncryptionKeyFileProvider(null),
        };

    /// <summary>
    /// Die Gültigkeit eines geöffneten Schlüssels im Zwischenspeicher für eingebaute und global
    /// registrierte Anbieter.
    /// </summary>
    public static TimeSpan GlobaleGueltigkeit { get; set; } = TimeSpan.FromHours(2);

    /// <summary>Die Uhr der Fristen im Zwischenspeicher.</summary>
    internal static TimeProvider Uhr { get; set; } = TimeProvider.System;

    /// <summary>
    /// Der Zwischenspeicher der geöffneten Spaltenschlüssel je Anbieterexemplar, jeder mit seinem
    /// Ablaufzeitpunkt; er lebt so lange wie der Anbieter.
    /// </summary>
    private static readonly ConditionalWeakTable<
        TdsColumnEncryptionKeyStoreProvider, ConcurrentDictionary<string, (TdsAead Schluessel, long Bis)>>
            Zwischenspeicher = [];

    /// <summary>
    /// Registriert die Schlüsselspeicher für alle Verbindungen (SqlClient:
    /// `SqlConnection.RegisterColumnEncryptionKeyStoreProviders`), einmalig, danach
    /// unveränderlich; Anbieter der Verbindung oder des Befehls haben Vorrang.
    /// </summary>
    public static void RegistriereGlobal(IDictionary<string, TdsColumnEncryptionKeyStoreProvider> anbieter)
    {
        // Validation runs outside the lock and builds a separate dictionary, so later changes to
        // the caller's map do not reach the registration.
        IReadOnlyDictionary<string, TdsColumnEncryptionKeyStoreProvider> prüfung = Pruefe(anbieter);
        lock (Sperre)
        {
            // A second call throws even with the same providers; only LeereGlobal resets the
            // registration.
            if (_global is not null)
                throw new InvalidOperationException("Die Schlüsselspeicher lassen sich nur einmal global registrieren (wie SqlClient); danach je Verbindung oder je Befehl.");
            _global = prüfung;
        }
    }

    /// <summary>Hebt die globale Registrierung auf (für Tests).</summary>
    internal static void LeereGlobal() { lock (Sperre) _global = null; }

    /// <summary>
    /// Prüft eigene Schlüsselspeicher: jeder braucht einen Namen ausserhalb des Namensraums
    /// <c>MSSQL_</c> und ein Exemplar.
    /// </summary>
    public static IReadOnlyDictionary<string, TdsColumnEncryptionKeyStoreProvider> Pruefe(
        IDictionary<string, TdsColumnEncryptionKeyStoreProvider> anbieter)
    {
        ArgumentNullException.ThrowIfNull(anbieter);
        Dictionary<string, TdsColumnEncryptionKeyStoreProvider> prüfung =
            new(StringComparer.OrdinalIgnoreCase);
        foreach ((string name, TdsColumnEncryptionKeyStoreProvider gefunden) in anbieter)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Ein Schlüsselspeicher braucht einen Namen.", nameof(anbieter));
            // Microsoft besitzt diesen Namensraum (SqlClient führt dieselbe Sperre).
            if (name.StartsWith("MSSQL_", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException($"Der Name „{name}“ ist Microsoft vorbehalten (MSSQL_); eigene Schlüsselspeicher heissen anders.", nameof(anbieter));
            // Names that differ only in case collapse into one entry, and the later one wins.
            prüfung[name] = gefunden ?? throw new ArgumentNullException(nameof(anbieter), $"Der Schlüsselspeicher „{name}“ ist null.");
        }
        return prüfung;
    }

    /// <summary>
    /// Öffnet einen Spaltenschlüssel mit dem ersten seiner Werte, dessen Schlüsselspeicher gefunden
    /// wird und ihn entschlüsseln kann.
    /// </summary>
    public static TdsAead Oeffne(TdsCek cek, IReadOnlyDictionary<string, TdsColumnEncryptionKeyStoreProvider>? befehl,
        IReadOnlyDictionary<string, TdsColumnEncryptionKeyStoreProvider>? verbindung)
    {
        List<string> warum = new();
        int zaehler = 0;
        foreach (TdsCekWert wert in cek.Werte)
        {
            // Only the first 64 values are tried. Any later value is ignored, even if it could
            // open the key.
            if (++zaehler > Wertedeckel) break;
            (TdsColumnEncryptionKeyStoreProvider? anbieter, bool aufGlobal) = Finde(wert.Speicher, befehl, verbindung);
            if (anbieter is null)
            {
                warum.Add($"kein Schlüsselspeicher „{wert.Speicher}“ registriert");
                continue;
            }
            TimeSpan gueltigkeit = aufGlobal ? GlobaleGueltigkeit : anbieter.ColumnEncryptionKeyCacheTtl ?? TimeSpan.Zero;
            ConcurrentDictionary<string, (TdsAead Schluessel, long Bis)> uebergaenge =
                Zwischenspeicher.GetValue(anbieter, static _ => new());
            // The cache key joins path, algorithm and encrypted key, so the same encrypted bytes
            // under another path are opened anew.
            string schluessel = wert.Pfad + "\n" + wert.Algorithmus + "\n" + Convert.ToHexString(wert.Verschluesselt);
            long jetzt = Uhr.GetTimestamp();
            // Cached keys are consulted only while the lifetime is positive, so setting it to zero
            // bypasses them at once.
            if (gueltigkeit > TimeSpan.Zero && uebergaenge.TryGetValue(schluessel, out (TdsAead Schluessel, long Bis) eben) && eben.Bis > jetzt)
                return eben.Schluessel;
            // A failing provider does not end the search: its message is collected and the next
            // value is tried.
            try
            {
                TdsAead aead = new(anbieter.DecryptColumnEncryptionKey(wert.Pfad, wert.Algorithmus, wert.Verschluesselt));
                // The expiry is in timestamp ticks. At a frequency of 10,000,000 per second, two
                // hours add 72,000,000,000 ticks.
                if (gueltigkeit > TimeSpan.Zero) uebergaenge[schluessel] = (aead, jetzt + (long)(gueltigkeit.TotalSeconds * Uhr.TimestampFrequency));
                else uebergaenge.TryRemove(schluessel, out _);
                return aead;
            }
            catch (Exception alsGrund) when (alsGrund is not OutOfMemoryException)
            {
                warum.Add($"{wert.Speicher} ({wert.Pfad}): {alsGrund.Message}");
            }
        }
        // The reason list is empty only when the key has no values.
        throw new TdsException($"Der Spaltenschlüssel {cek.Kennung} der Datenbank {cek.Datenbank} lässt sich nicht öffnen: {(warum.Count == 0 ? "der Server nennt keinen Wert" : string.Join("; ", warum))}.");
    }

    /// <summary>Der Vorrang: sind Anbieter des Befehls gesetzt, gelten nur sie; sonst die der Verbindung; sonst die eingebauten, dann die globalen.</summary>
    private static (TdsColumnEncryptionKeyStoreProvider? Anbieter, bool Global) Finde(string name,
        IReadOnlyDictionary<string, TdsColumnEncryptionKeyStoreProvider>? befehl,
        IReadOnlyDictionary<string, TdsColumnEncryptionKeyStoreProvider>? verbindung)
    {
        // A non-empty command map is final: a name missing from it yields null, with no fallback
        // to the connection or built-in providers. An empty map counts as unset.
        if (befehl is { Count: > 0 }) return (befehl.GetValueOrDefault(name), false);
        if (verbindung is { Count: > 0 }) return (verbindung.GetValueOrDefault(name), false);
        // Built-in providers win over global ones of the same name. Both count as global here, so
        // their cached keys use GlobaleGueltigkeit. The volatile read pairs with the write made
        // under the lock.
        return ((Eingebaut.GetValueOrDefault(name) ?? Volatile.Read(in _global)?.GetValueOrDefault(name)), true);
    }
}
