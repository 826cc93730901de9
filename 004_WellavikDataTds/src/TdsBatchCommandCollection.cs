using System.Collections;
using System.Data.Common;

namespace Wellavik.Data.Tds;

/// <summary>
/// Die Befehle eines Stapels.
/// </summary>
/// <remarks>
/// Die öffentlichen Sichten nehmen nur <seealso cref="TdsBatchCommand"/> auf, wer eine fremde
/// Unterklasse von <seealso cref="DbBatchCommand"/> einzieht, bekommt eine Ausnahme.
/// </remarks>
public sealed class TdsBatchCommandCollection : DbBatchCommandCollection
{
    /// <summary>
    /// Die Liste der Befehle.
    /// </summary>
    private readonly List<TdsBatchCommand> _liste = [];

    /// <summary>
    /// Erzeugt eine leere Sammlung.
    /// </summary>
    public TdsBatchCommandCollection()
    {
    }

    /// <inheritdoc />
    public override int Count => _liste.Count;

    /// <inheritdoc />
    public override bool IsReadOnly => false;

    /// <inheritdoc />
    /// <exception cref="InvalidCastException">
    /// Der Befehl ist kein <seealso cref="TdsBatchCommand"/>.
    /// </exception>
    public override void Add(DbBatchCommand item)
    {
        // Checking before storing keeps the list free of foreign types, which lets Liste be typed
        // as List<TdsBatchCommand>.
        _liste.Add(Pruefe(item));
    }

    /// <inheritdoc />
    public override void Clear()
    {
        _liste.Clear();
    }

    /// <inheritdoc />
    public override bool Contains(DbBatchCommand item)
    {
        // A foreign or null command yields false here instead of throwing. Remove and IndexOf
        // behave the same way.
        return item is TdsBatchCommand tds && _liste.Contains(tds);
    }

    /// <inheritdoc />
    public override void CopyTo(DbBatchCommand[] array, int arrayIndex)
    {
        ArgumentNullException.ThrowIfNull(array);

        for (int i = 0; i < _liste.Count; i++)
        {
            // Bounds are checked only by the array indexer. A target that is too short throws
            // IndexOutOfRangeException after the earlier elements have already been copied.
            array[arrayIndex + i] = _liste[i];
        }
    }

    /// <inheritdoc />
    public override IEnumerator<DbBatchCommand> GetEnumerator()
    {
        // The iterator reads the live list lazily. Changing the collection while it is being
        // enumerated makes the List enumerator throw InvalidOperationException.
        foreach (var befehl in _liste)
        {
            yield return befehl;
        }
    }

    /// <inheritdoc />
    public override int IndexOf(DbBatchCommand item)
    {
        return item is TdsBatchCommand tds ? _liste.IndexOf(tds) : -1;
    }

    /// <inheritdoc />
    /// <exception cref="InvalidCastException">
    /// Der Befehl ist kein <seealso cref="TdsBatchCommand"/>.
    /// </exception>
    public override void Insert(int index, DbBatchCommand item)
    {
        _liste.Insert(index, Pruefe(item));
    }

    /// <inheritdoc />
    public override bool Remove(DbBatchCommand item)
    {
        return item is TdsBatchCommand tds && _liste.Remove(tds);
    }

    /// <inheritdoc />
    public override void RemoveAt(int index)
    {
        _liste.RemoveAt(index);
    }

    /// <inheritdoc />
    protected override DbBatchCommand GetBatchCommand(int index)
    {
        return _liste[index];
    }

    /// <inheritdoc />
    /// <exception cref="InvalidCastException">
    /// Der Befehl ist kein <seealso cref="TdsBatchCommand"/>.
    /// </exception>
    protected override void SetBatchCommand(int index, DbBatchCommand batchCommand)
    {
        _liste[index] = Pruefe(batchCommand);
    }

    /// <summary>
    /// Die Befehle der gebundenen Sicht.
    /// </summary>
    internal List<TdsBatchCommand> Liste => _liste;

    /// <summary>
    /// Prüft, dass der Befehl ein Transact-SQL-Befehl ist.
    /// </summary>
    /// <param name="befehl">Der Befehl.</param>
    /// <returns>Der Befehl.</returns>
    private static TdsBatchCommand Pruefe(DbBatchCommand befehl)
    {
        // as yields null for a null argument too, so null is rejected with InvalidCastException,
        // not with ArgumentNullException.
        return befehl as TdsBatchCommand
            ?? throw new InvalidCastException("Ein TdsBatch nimmt nur TdsBatchCommand auf.");
    }
}
