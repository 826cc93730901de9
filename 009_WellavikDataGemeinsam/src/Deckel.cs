namespace Wellavik.Data.Gemeinsam;

using System.Runtime.CompilerServices;

/// <summary>Gedeckelte Leseabschnitte – ohne Bytes, die den Deckel überschreiten, zu lesen.</summary>
internal static class Deckel
{
    /// <summary>Vorgabe für den Deckel: 256 MB.</summary>
    public const int Vorgabe = 256 * 1024 * 1024;

    /// <summary>Absoluter Höchstwert des Schutzparameters: 1 GB.</summary>
    public const int Hoechstens = 1024 * 1024 * 1024;

    /// <summary>Ob eine Länge den Schutzparameter nicht überschreitet; eine negative Länge passt nie.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool Passt(long laenge, long deckel) => deckel >= 0 && (ulong)laenge <= (ulong)deckel;

    /// <summary>Liest bis zum Deckel plus ein Byte als Beweis des Überschreitens, oder bis zum Ende des Stroms.</summary>
    /// <param name="strom">Der Lesestrom.</param>
    /// <param name="puffer">Der Puffer für den einen Abschnitt – der Deckel plus ein Byte.</param>
    /// <param name="deckel">Der Schutzparameter.</param>
    /// <returns>Tatsächlich gelesene Bytes – deckel+1 bedeutet überschritten.</returns>
    public static int LiesGedeckelt(Stream strom, byte[] puffer, int deckel)
    {
        // Rejects a buffer that cannot hold deckel + 1 bytes, so the ReadAtLeast call below never
        // sees a span longer than the array.
        PruefePuffer(puffer, deckel);
        // ReadAtLeast with throwOnEndOfStream false returns fewer bytes only at end of stream. A
        // result of deckel + 1 is the proof that the stream is longer than the limit. Example:
        // with a limit of 1024, a 2000-byte stream returns 1025.
        return strom.ReadAtLeast(puffer.AsSpan(0, deckel + 1), deckel + 1, false);
    }

    /// <summary>Liest bis zum Deckel plus ein Byte als Beweis des Überschreitens, oder bis zum Ende des Stroms.</summary>
    /// <param name="strom">Der Lesestrom.</param>
    /// <param name="puffer">Der Puffer für den einen Abschnitt – der Deckel plus ein Byte.</param>
    /// <param name="deckel">Der Schutzparameter.</param>
    /// <param name="abbruch">Der Abbruch.</param>
    /// <returns>Tatsächlich gelesene Bytes – deckel+1 bedeutet überschritten.</returns>
    public static ValueTask<int> LiesGedeckeltAsync(Stream strom, byte[] puffer, int deckel, CancellationToken abbruch)
    {
        PruefePuffer(puffer, deckel);
        // Same contract as the synchronous read. Cancellation surfaces as an exception from the
        // returned task, not as a short count.
        return strom.ReadAtLeastAsync(puffer.AsMemory(0, deckel + 1), deckel + 1, false, abbruch);
    }

    /// <summary>Schritt des Wachstums: der Puffer wächst in Zweierstufen bis zum Deckel.</summary>
    /// <param name="jetzt">Die Grösse des Puffers.</param>
    /// <param name="deckel">Der Schutzparameter.</param>
    public static int Verdopple(int jetzt, int deckel) => (int)Math.Min((long)jetzt * 2, deckel);

    /// <summary>Kürzt einen Text auf die angegebene Zeichenzahl und hängt dann ein Auslassungszeichen an.</summary>
    /// <param name="text">Der Text.</param>
    /// <param name="zeichen">Der äusserste Zeichenstand.</param>
    public static string Kurz(string text, int zeichen) => text.Length <= zeichen ? text : $"{text.AsSpan(0, zeichen)}…";

    /// <summary>Der Puffer muss den Deckel und ein Byte mehr fassen – sonst wäre der Beweis des Überschreitens von vornherein unmöglich.</summary>
    private static void PruefePuffer(byte[] puffer, int deckel)
    {
        // A negative limit is rejected here as well. Otherwise deckel + 1 would be zero or
        // negative, and the span would be empty or throw.
        if (deckel < 0 || puffer.Length <= deckel)
            throw new ArgumentException($"Der Puffer muss den Deckel ({deckel} Byte) und ein Byte mehr fassen.", nameof(puffer));
    }
}
