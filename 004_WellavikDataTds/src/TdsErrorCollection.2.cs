/*
 * Wraps a fixed TdsError array as a read-only indexed list. Verbinde joins error messages into the
 * single text used by exceptions and info-message events.
 */
using System.Collections;

namespace Wellavik.Data.Tds;

public sealed class TdsErrorCollection : IReadOnlyList<TdsError>
{
    private readonly TdsError[] _fehler;

    internal TdsErrorCollection(TdsError[] fehler) => _fehler = fehler;

    public TdsError this[int index] => _fehler[index];
    public int Count => _fehler.Length;

    /// <summary>
    /// Die Meldungen der Fehler, zeilenweise verknüpft.
    /// </summary>
    internal static string Verbinde(IReadOnlyList<TdsError> fehler)
    {
        // With one error its Message is returned as is. With zero errors the array is empty and
        // Join returns an empty string.
        if (fehler.Count == 1)
            return fehler[0].Message;

        var meldungen = new string[fehler.Count];
        for (int i = 0; i < meldungen.Length; i++)
            meldungen[i] = fehler[i].Message;
        return string.Join(Environment.NewLine, meldungen);
    }

    public IEnumerator<TdsError> GetEnumerator() => ((IEnumerable<TdsError>)_fehler).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
