using System.Collections;

namespace Wellavik.Data.Tds;

/// <summary>
/// Alle Meldungen, die der Server im Lauf eines Stapels geschickt hat.
/// </summary>
public sealed class TdsErrorCollection : IReadOnlyList<TdsError>
{
    private readonly TdsError[] _fehler;

    /// <summary>
    /// The array is kept as given, not copied. The caller must not change it afterwards.
    /// </summary>
    internal TdsErrorCollection(TdsError[] fehler) => _fehler = fehler;

    /// <summary>
    /// Die Meldung an dieser Stelle.
    /// </summary>
    public TdsError this[int index] => _fehler[index];

    /// <summary>
    /// Die Anzahl der Meldungen.
    /// </summary>
    public int Count => _fehler.Length;

    internal static string Verbinde(IReadOnlyList<TdsError> fehler)
    {
        // A single message is returned as it is. With zero messages, Join yields an empty string.
        if (fehler.Count == 1)
        {
            return fehler[0].Message;
        }

        var texte = new string[fehler.Count];
        for (int i = 0; i < texte.Length; i++)
        {
            texte[i] = fehler[i].Message;
        }

        // The separator is the platform's line break, so the joined text differs between systems.
        return string.Join(Environment.NewLine, texte);
    }

    /// <inheritdoc/>
    public IEnumerator<TdsError> GetEnumerator() => ((IEnumerable<TdsError>)_fehler).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
