using System.Data.Common;

namespace Wellavik.Data.MySql;

/// <summary>
/// Die typisierte Befehlssammlung eines <see cref="MySqlBatch" />.
/// </summary>
public sealed class MySqlBatchCommandCollection : DbBatchCommandCollection
{

    #region Zustand

    private readonly List<MySqlBatchCommand> _liste = new();

    #endregion

    #region DbBatchCommandCollection

    /// <inheritdoc />
    public override int Count => _liste.Count;

    /// <inheritdoc />
    public override bool IsReadOnly => false;

    /// <summary>Der typisierte Befehl an der Position (das Basisklassen-<c>this[int]</c> liefert ein <see cref="DbBatchCommand" />).</summary>
    public new MySqlBatchCommand this[int index]
    {
        get => _liste[index];
        // Unlike the other setters, this typed indexer skips Pruefe, but the static type already
        // requires a MySqlBatchCommand. Null is still accepted here.
        set => _liste[index] = value;
    }

    /// <inheritdoc />
    public override void Add(DbBatchCommand item)
        => _liste.Add(Pruefe(item));

    /// <inheritdoc />
    public override void Clear()
        => _liste.Clear();

    /// <inheritdoc />
    public override bool Contains(DbBatchCommand item)
        => item is MySqlBatchCommand typisiert && _liste.Contains(typisiert);

    /// <inheritdoc />
    public override void CopyTo(DbBatchCommand[] array, int arrayIndex)
    {
        // Bounds are not checked up front. If the array is too short, an IndexOutOfRangeException
        // is thrown part-way, leaving the earlier elements already copied.
        ArgumentNullException.ThrowIfNull(array);
        for (var i = 0; i < _liste.Count; i++)
        {
            array[arrayIndex + i] = _liste[i];
        }
    }

    /// <inheritdoc />
    public override IEnumerator<DbBatchCommand> GetEnumerator()
    {
        // Iterates the live list, so changing the collection during enumeration throws from List's
        // version check.
        foreach (var befehl in _liste)
        {
            yield return befehl;
        }
    }

    /// <inheritdoc />
    public override int IndexOf(DbBatchCommand item)
        => item is MySqlBatchCommand typisiert ? _liste.IndexOf(typisiert) : -1;

    /// <inheritdoc />
    public override void Insert(int index, DbBatchCommand item)
        => _liste.Insert(index, Pruefe(item));

    /// <inheritdoc />
    public override bool Remove(DbBatchCommand item)
        => item is MySqlBatchCommand typisiert && _liste.Remove(typisiert);

    /// <inheritdoc />
    public override void RemoveAt(int index)
        => _liste.RemoveAt(index);

    /// <inheritdoc />
    protected override DbBatchCommand GetBatchCommand(int index)
        => _liste[index];

    /// <inheritdoc />
    protected override void SetBatchCommand(int index, DbBatchCommand batchCommand)
        => _liste[index] = Pruefe(batchCommand);

    #endregion

    #region Hilfsfunktionen

    /// <summary>Die typisierte Liste für den Lauf.</summary>
    internal List<MySqlBatchCommand> Liste => _liste;

    /// <summary>Nimmt nur typisierte Befehle auf — sonst bricht der Aufruf ab.</summary>
    private static MySqlBatchCommand Pruefe(DbBatchCommand befehl)
        => befehl as MySqlBatchCommand ?? throw new InvalidCastException(
            "Ein MySqlBatch nimmt nur MySqlBatchCommand auf.");

    #endregion
}
