using System.Collections;
using System.Data.Common;

namespace Wellavik.Data.PostgreSql;

/// <summary>
/// Die Parameter eines Befehls. Ob sie namentlich oder nach Stelle gebunden werden, entscheiden die Namen: hat keiner
/// einen, nach Stelle; sonst namentlich.
/// </summary>
public sealed class PgParameterCollection : DbParameterCollection
{
    /// <summary>
    /// Insertion order is the binding order when parameters bind by position.
    /// </summary>
    private readonly List<PgParameter> _liste = [];

    /// <inheritdoc />
    public override int Count => _liste.Count;

    /// <inheritdoc />
    public override object SyncRoot => ((ICollection)_liste).SyncRoot;

    /// <inheritdoc />
    public new PgParameter this[int index] { get => _liste[index]; set => _liste[index] = value; }

    /// <inheritdoc />
    public new PgParameter this[string parameterName] { get => _liste[StelleVon(parameterName)]; set => _liste[StelleVon(parameterName)] = value; }

    /// <summary>Fügt einen fertigen Parameter an.</summary>
    /// <param name="parameter">Der Parameter.</param>
    /// <returns>Der Parameter, zur Fortführung der Angabe.</returns>
    public PgParameter Add(PgParameter parameter)
    {
        // Only the typed Add rejects null explicitly. The object overloads reject it through
        // Pruefe with InvalidCastException.
        ArgumentNullException.ThrowIfNull(parameter);
        _liste.Add(parameter);
        return parameter;
    }

    /// <summary>Fügt einen Parameter mit Namen und Typ an.</summary>
    /// <param name="parameterName">Der Name.</param>
    /// <param name="parameterType">Der Typ.</param>
    /// <returns>Der Parameter.</returns>
    public PgParameter Add(string parameterName, PgDbType parameterType) => Add(new PgParameter(parameterName, parameterType));

    /// <summary>Fügt einen Parameter mit Namen und Wert an. Der Typ folgt dem Wert.</summary>
    /// <param name="parameterName">Der Name.</param>
    /// <param name="value">Der Wert.</param>
    /// <returns>Der Parameter.</returns>
    public PgParameter AddWithValue(string parameterName, object value) => Add(new PgParameter(parameterName, value));

    /// <summary>Fügt einen Parameter nach Stelle mit dem Wert an. Der Typ folgt dem Wert.</summary>
    /// <param name="value">Der Wert.</param>
    /// <returns>Der Parameter.</returns>
    public PgParameter AddWithValue(object value) => Add(new PgParameter(null, value));

    /// <inheritdoc />
    public override int Add(object value)
    {
        // Returns the new index, as IList.Add requires.
        _liste.Add(Pruefe(value));
        return _liste.Count - 1;
    }

    /// <inheritdoc />
    public override void AddRange(Array values)
    {
        // Each element goes through Add(object), so one non-PgParameter aborts midway and keeps
        // the elements added before it.
        ArgumentNullException.ThrowIfNull(values);
        foreach (object? element in values)
            Add(element!);
    }

    /// <inheritdoc />
    public override void Clear() => _liste.Clear();

    /// <inheritdoc />
    public override bool Contains(object value) => value is PgParameter p && _liste.Contains(p);

    /// <inheritdoc />
    public override bool Contains(string value) => IndexOf(value) >= 0;

    /// <inheritdoc />
    public override void CopyTo(Array array, int index) => ((ICollection)_liste).CopyTo(array, index);

    /// <inheritdoc />
    public override IEnumerator GetEnumerator() => _liste.GetEnumerator();

    /// <inheritdoc />
    public override int IndexOf(object value) => value is PgParameter p ? _liste.IndexOf(p) : -1;

    /// <summary>
    /// Die Stelle eines Parameters mit dem Namen – zuerst mit Gleichheit, nur hilfsweise ohne Unterscheidung der Groß- und
    /// Kleinschreibung, wie ADO.NET es tut. Die vorangestellten <c>:</c> oder <c>@</c> zählen nicht zum Namen.
    /// </summary>
    public override int IndexOf(string parameterName)
    {
        // The prefix is stripped from both sides, so "@id", ":id" and "id" all find the same
        // parameter.
        ArgumentNullException.ThrowIfNull(parameterName);
        // A name that is only "@" or ":" becomes empty and matches an unnamed parameter.
        ReadOnlySpan<char> gesucht = OhneVorsilbe(parameterName);
        // An exact match wins over an earlier parameter that differs only in case. With duplicate
        // names, the first one found is returned.
        for (int i = 0; i < _liste.Count; i++)
            if (gesucht.SequenceEqual(_liste[i].NameOhneVorsilbe))
                return i;
        // The case-insensitive pass runs only when no exact match exists.
        for (int i = 0; i < _liste.Count; i++)
            if (gesucht.Equals(_liste[i].NameOhneVorsilbe, StringComparison.OrdinalIgnoreCase))
                return i;
        // Not found gives -1. StelleVon turns this into an exception for the indexers.
        return -1;
    }

    /// <inheritdoc />
    public override void Insert(int index, object value) => _liste.Insert(index, Pruefe(value));

    /// <inheritdoc />
    public override void Remove(object value) => _liste.Remove(Pruefe(value));

    /// <inheritdoc />
    public override void RemoveAt(int index) => _liste.RemoveAt(index);

    /// <inheritdoc />
    public override void RemoveAt(string parameterName) => _liste.RemoveAt(StelleVon(parameterName));

    /// <inheritdoc />
    protected override DbParameter GetParameter(int index) => _liste[index];

    /// <inheritdoc />
    protected override DbParameter GetParameter(string parameterName) => _liste[StelleVon(parameterName)];

    /// <inheritdoc />
    protected override void SetParameter(int index, DbParameter value) => _liste[index] = Pruefe(value);

    /// <inheritdoc />
    protected override void SetParameter(string parameterName, DbParameter value) => _liste[StelleVon(parameterName)] = Pruefe(value);

    /// <summary>Die Parameter in der Reihenfolge der Angabe, für die Übergabe an das Protokoll.</summary>
    internal List<PgParameter> Liste => _liste;

    /// <summary>
    /// <see langword="true"/>, haben keine Parameter einen Namen – dann bindet das Protokoll sie nach Stelle; sonst
    /// namentlich.
    /// </summary>
    internal bool NachStelle
    {
        // A single named parameter makes the whole collection bind by name.
        get
        {
            // Checks the stored name including any prefix. A name of just "@" still counts as
            // named.
            foreach (PgParameter p in _liste)
                if (p.ParameterName.Length > 0)
                    return false;
            // An empty collection counts as positional.
            return true;
        }
    }

    /// <summary>Der Name ohne die Vorsilbe zu seiner Suche.</summary>
    /// <param name="name">Der Name.</param>
    /// <returns>Der bare Name.</returns>
    private static ReadOnlySpan<char> OhneVorsilbe(string name) => name is ['@' or ':', ..] ? name.AsSpan(1) : name.AsSpan();

    /// <summary>Prüft, daß die Sammlung nur PgParameter hält – sie nimmt keine anderen Werte an.</summary>
    /// <param name="wert">Der Wert.</param>
    /// <returns>Der Parameter.</returns>
    /// <exception cref="InvalidCastException">Es ist kein PgParameter.</exception>
    private static PgParameter Pruefe(object wert) => wert as PgParameter ?? throw new InvalidCastException("Erwartet wird ein PgParameter.");

    /// <summary>Die Stelle des Namens; wirft, gibt es ihn nicht.</summary>
    /// <param name="parameterName">Der Name.</param>
    /// <returns>Die Stelle.</returns>
    private int StelleVon(string parameterName)
    {
        // Uses the same two-pass lookup as IndexOf, including the prefix and case rules.
        int stelle = IndexOf(parameterName);
        return stelle < 0 ? throw new IndexOutOfRangeException($"Den Parameter „{parameterName}“ gibt es nicht.") : stelle;
    }
}
