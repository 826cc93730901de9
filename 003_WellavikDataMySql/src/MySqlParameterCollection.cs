using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;

namespace Wellavik.Data.MySql;

/// <summary>Stellt die Parameter einer Anfrage bereit.</summary>
public sealed class MySqlParameterCollection : DbParameterCollection
{
    /// <summary>
    /// Order matters: the position in this list is the index returned by Add and used by RemoveAt.
    /// </summary>
    private readonly List<MySqlParameter> _liste = [];

    /// <inheritdoc/>
    public override int Count => _liste.Count;

    /// <inheritdoc/>
    public override object SyncRoot => ((ICollection) _liste).SyncRoot;

    /// <summary>Liest und belegt den Parameter an der Stelle <paramref name="index"/>.</summary>
    public new MySqlParameter this[int index]
    {
        get => _liste[index];
        // The index setter takes the value as given; unlike SetParameter it does not go through
        // Pruefe.
        set => _liste[index] = value;
    }

    /// <summary>Liest und belegt den Parameter mit dem Namen <paramref name="parameterName"/>.</summary>
    public new MySqlParameter this[string parameterName]
    {
        get => _liste[StelleVon(parameterName)];
        // The name is looked up before the assignment, so an unknown name throws and nothing is
        // added.
        set => _liste[StelleVon(parameterName)] = value;
    }

    /// <summary>Legt den Parameter an und hängt ihn hinten an.</summary>
    public new MySqlParameter Add(MySqlParameter parameter)
    {
        // Duplicates are not checked; the same instance or the same name may appear twice, and
        // name lookup then finds the first one.
        ArgumentNullException.ThrowIfNull(parameter);
        _liste.Add(parameter);
        return parameter;
    }

    /// <summary>Legt einen Parameter mit dem Namen <paramref name="parameterName"/> und dem Typ <paramref name="mySqlDbType"/> an.</summary>
    public MySqlParameter Add(string parameterName, MySqlDbType mySqlDbType)
       => Add(new MySqlParameter(parameterName, mySqlDbType));

    /// <summary>Legt einen Parameter mit dem Namen <paramref name="parameterName"/> und dem Wert <paramref name="value"/> an. <br/>
    /// Es wird der Typ gewählt, der zu diesem Wert paßt; ein anderer benötigt ihn angegeben.</summary>
    public MySqlParameter AddWithValue(string parameterName, object value)
       => Add(new MySqlParameter(parameterName, value));

    /// <inheritdoc/>
    public override int Add(object value)
    {
        // Anything that is not a MySqlParameter, including null, throws InvalidCastException
        // before the list changes.
        _liste.Add(Pruefe(value));
        return _liste.Count - 1;
    }

    /// <inheritdoc/>
    public override void AddRange(Array values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Elements are added one at a time, so a bad element leaves the ones before it in the
        // collection.
        foreach (var wert in values)
        {
            Add(wert);
        }
    }

    /// <inheritdoc/>
    public override void Clear()
       => _liste.Clear();

    /// <inheritdoc/>
    public override bool Contains(object value)
       => value is MySqlParameter parameter && _liste.Contains(parameter);

    /// <inheritdoc/>
    public override bool Contains(string value)
       => IndexOf(value) >= 0;

    /// <inheritdoc/>
    public override void CopyTo(Array array, int index)
       => ((ICollection) _liste).CopyTo(array, index);

    /// <inheritdoc/>
    public override IEnumerator GetEnumerator()
       => _liste.GetEnumerator();

    /// <inheritdoc/>
    public override int IndexOf(object value)
       => value is MySqlParameter parameter ? _liste.IndexOf(parameter) : -1;

    /// <inheritdoc/>
    public override int IndexOf(string parameterName)
    {
        ArgumentNullException.ThrowIfNull(parameterName);
        // Both sides are compared without prefix and quotes, so "@id", "?id" and "id" find the
        // same parameter.
        return IndexOfOhneVorsilbe(MySqlParameter.OhneVorsilbe(parameterName));
    }

    internal List<MySqlParameter> Liste => _liste;

    internal int IndexOfOhneVorsilbe(string name)
    {
        for (var i = 0; i < _liste.Count; i++)
        {
            // An exact match wins over a case-insensitive one: with "Id" and "id" present, looking
            // up "id" returns the second.
            if (string.Equals(name, _liste[i].NameOhneVorsilbe, StringComparison.Ordinal))
            {
                return i;
            }
        }

        // Danach ohne Rücksicht auf Groß- und Kleinschreibung
        for (var i = 0; i < _liste.Count; i++)
        {
            if (string.Equals(name, _liste[i].NameOhneVorsilbe, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    /// <inheritdoc/>
    public override void Insert(int index, object value)
       => _liste.Insert(index, Pruefe(value));

    /// <inheritdoc/>
    public override void Remove(object value)
       => _liste.Remove(Pruefe(value));

    /// <inheritdoc/>
    public override void RemoveAt(int index)
       => _liste.RemoveAt(index);

    /// <inheritdoc/>
    public override void RemoveAt(string parameterName)
       => _liste.RemoveAt(StelleVon(parameterName));

    /// <inheritdoc/>
    protected override DbParameter GetParameter(int index)
       => _liste[index];

    /// <inheritdoc/>
    protected override DbParameter GetParameter(string parameterName)
       => _liste[StelleVon(parameterName)];

    /// <inheritdoc/>
    protected override void SetParameter(int index, DbParameter value)
       => _liste[index] = Pruefe(value);

    /// <inheritdoc/>
    protected override void SetParameter(string parameterName, DbParameter value)
       => _liste[StelleVon(parameterName)] = Pruefe(value);

    private static MySqlParameter Pruefe(object wert)
       => wert as MySqlParameter ?? throw new InvalidCastException("Erwartet wird ein MySqlParameter.");

    private int StelleVon(string parameterName)
    {
        var stelle = IndexOf(parameterName);
        // An unknown name throws IndexOutOfRangeException, matching what indexers throw for a bad
        // position.
        return stelle >= 0 ? stelle : throw new IndexOutOfRangeException($"Den Parameter „{parameterName}“ gibt es nicht.");
    }
}
