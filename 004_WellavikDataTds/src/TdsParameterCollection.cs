/*
 * Keeps TdsParameter objects in a List and implements DbParameterCollection over it. Name lookups
 * go through IndexOf(string), which ignores case and strips leading '@' characters, and the first
 * match wins when names repeat. Members that take object or DbParameter run Pruefe, which throws
 * InvalidCastException for anything that is not a TdsParameter. Name-based accessors use
 * StelleVon, which throws IndexOutOfRangeException when no name matches.
 */
using System.Collections;
using System.Data.Common;

namespace Wellavik.Data.Tds;

/// <summary>
/// Die Parameter eines <see cref="TdsCommand"/>.
/// </summary>
public sealed class TdsParameterCollection : DbParameterCollection
{
    private readonly List<TdsParameter> _liste = [];

    public override int Count => _liste.Count;
    public override object SyncRoot => ((ICollection)_liste).SyncRoot;

    public TdsParameter this[int index]
    {
        get => _liste[index];
        set => _liste[index] = value;
    }

    public TdsParameter this[string parameterName]
    {
        get => _liste[StelleVon(parameterName)];
        set => _liste[StelleVon(parameterName)] = value;
    }

    public TdsParameter Add(TdsParameter parameter)
    {
        // There is no duplicate-name check. A later parameter with the same name is never reached
        // through name lookups, because IndexOf stops at the first match.
        _liste.Add(parameter);
        return parameter;
    }

    public TdsParameter Add(string parameterName, TdsType typ) => Add(new TdsParameter(parameterName, typ));

    public TdsParameter Add(string parameterName, TdsType typ, int size) => Add(new TdsParameter(parameterName, typ) { Size = size });

    public TdsParameter AddWithValue(string parameterName, object? value) => Add(new TdsParameter(parameterName, value));

    public override int Add(object value)
    {
        _liste.Add(Pruefe(value));
        // The item went to the end of the list, so its index is Count - 1. For example, adding to
        // an empty collection returns 0.
        return _liste.Count - 1;
    }

    public override void AddRange(Array values)
    {
        // Each element goes through Add(object). An element that is not a TdsParameter throws
        // partway, and the elements before it stay added.
        foreach (object? wert in values)
            Add(wert!);
    }

    public override void Clear() => _liste.Clear();
    public override bool Contains(object value) => value is TdsParameter p && _liste.Contains(p);
    public override bool Contains(string value) => IndexOf(value) >= 0;
    public override void CopyTo(Array array, int index) => ((ICollection)_liste).CopyTo(array, index);
    public override IEnumerator GetEnumerator() => _liste.GetEnumerator();

    public override int IndexOf(object value) => value is TdsParameter p ? _liste.IndexOf(p) : -1;

    public override int IndexOf(string parameterName)
    {
        for (int i = 0; i < _liste.Count; i++)
        {
            // Example: a stored name "@@Id" and a lookup for "id" both reduce to "Id" or "id" and
            // match, because TrimStart removes every leading '@'.
            if (string.Equals(_liste[i].ParameterName.TrimStart('@'), parameterName.TrimStart('@'), StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return -1;
    }

    public override void Insert(int index, object value) => _liste.Insert(index, Pruefe(value));
    /// <summary>
    /// A value that is not a TdsParameter throws. A TdsParameter that is not in the list is ignored
    /// by List.Remove.
    /// </summary>
    public override void Remove(object value) => _liste.Remove(Pruefe(value));
    public override void RemoveAt(int index) => _liste.RemoveAt(index);
    public override void RemoveAt(string parameterName) => _liste.RemoveAt(StelleVon(parameterName));

    protected override DbParameter GetParameter(int index) => _liste[index];
    protected override DbParameter GetParameter(string parameterName) => _liste[StelleVon(parameterName)];
    protected override void SetParameter(int index, DbParameter value) => _liste[index] = Pruefe(value);
    protected override void SetParameter(string parameterName, DbParameter value) => _liste[StelleVon(parameterName)] = Pruefe(value);

    private static TdsParameter Pruefe(object? wert) => wert as TdsParameter
        ?? throw new InvalidCastException("Erwartet wird ein TdsParameter.");

    private int StelleVon(string parameterName)
    {
        int stelle = IndexOf(parameterName);
        if (stelle < 0)
            throw new IndexOutOfRangeException($"Den Parameter „{parameterName}“ gibt es nicht.");
        return stelle;
    }
}
