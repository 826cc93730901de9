using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;

namespace Wellavik.Data.Tds;

/// <summary>
/// Ein Befehl innerhalb eines <see cref="TdsBatch"/> – CommandText,
/// Parameter und die nach der Ausführung bekannten
/// <see cref="DbBatchCommand.RecordsAffected"/>.
/// </summary>
public class TdsBatchCommand : DbBatchCommand
{
    private string _text = string.Empty;
    /// <summary>
    /// -1 means the count is not known yet; it is the value before execution and after Vergiss.
    /// </summary>
    private int _betroffen = -1;

    /// <summary>
    /// Ein neuer, leerer Befehl.
    /// </summary>
    public TdsBatchCommand()
    {
    }

    /// <summary>
    /// Ein Befehl mit Text.
    /// </summary>
    /// <param name="commandText">Der CommandText.</param>
    public TdsBatchCommand(string commandText)
    {
        // A null text is stored as empty, so CommandText never returns null.
        _text = commandText ?? string.Empty;
    }

    /// <inheritdoc />
    public override CommandType CommandType { get; set; } = CommandType.Text;

    /// <summary>
    /// Die Parameter dieses Befehls.
    /// </summary>
    public TdsParameterCollection Parameters { get; } = new();

    /// <inheritdoc />
    [AllowNull]
    public override string CommandText
    {
        get => _text;
        set => _text = value ?? string.Empty;
    }

    /// <inheritdoc />
    public override int RecordsAffected => _betroffen;

    /// <inheritdoc />
    protected override DbParameterCollection DbParameterCollection => Parameters;

    /// <inheritdoc />
    public override bool CanCreateParameter => true;

    /// <inheritdoc />
    public override DbParameter CreateParameter() => new TdsParameter();

    /// <summary>
    /// Counts above int.MaxValue are clamped, because RecordsAffected is an int; e.g. 3000000000
    /// rows are reported as 2147483647.
    /// </summary>
    internal void SetzeBetroffen(long zeilen) =>
        _betroffen = (int)Math.Min(int.MaxValue, zeilen);

    /// <summary>
    /// Resets the count to the unknown value -1 so a rerun does not report the previous result.
    /// </summary>
    internal void Vergiss() => _betroffen = -1;
}

/// <summary>
/// Die in einem <see cref="TdsBatch"/> gesammelten Befehle – strikt
/// vom Typ <see cref="TdsBatchCommand"/>.
/// </summary>
public sealed class TdsBatchCommandCollection : DbBatchCommandCollection
{
    /// <summary>
    /// Holds only TdsBatchCommand; every write path goes through Pruefe, so internal callers can
    /// use the typed list without casting.
    /// </summary>
    private readonly List<TdsBatchCommand> _liste = new();

    /// <inheritdoc />
    public override int Count => _liste.Count;

    /// <inheritdoc />
    public override bool IsReadOnly => false;

    /// <inheritdoc />
    public override void Add(DbBatchCommand item) => _liste.Add(Pruefe(item));

    /// <inheritdoc />
    public override void Clear() => _liste.Clear();

    /// <inheritdoc />
    public override bool Contains(DbBatchCommand item) =>
        item is TdsBatchCommand t && _liste.Contains(t);

    /// <inheritdoc />
    public override void CopyTo(DbBatchCommand[] array, int arrayIndex)
    {
        ArgumentNullException.ThrowIfNull(array);
        for (var i = 0; i < _liste.Count; i++)
        {
            // No bounds check here; a too-small array or a bad arrayIndex throws from the array
            // access after earlier slots have been written.
            array[arrayIndex + i] = _liste[i];
        }
    }

    /// <inheritdoc />
    public override IEnumerator<DbBatchCommand> GetEnumerator()
    {
        foreach (var befehl in _liste)
        {
            yield return befehl;
        }
    }

    /// <inheritdoc />
    public override int IndexOf(DbBatchCommand item) =>
        item is TdsBatchCommand t ? _liste.IndexOf(t) : -1;

    /// <inheritdoc />
    public override void Insert(int index, DbBatchCommand item) =>
        _liste.Insert(index, Pruefe(item));

    /// <inheritdoc />
    public override bool Remove(DbBatchCommand item) =>
        item is TdsBatchCommand t && _liste.Remove(t);

    /// <inheritdoc />
    public override void RemoveAt(int index) => _liste.RemoveAt(index);

    /// <inheritdoc />
    protected override DbBatchCommand GetBatchCommand(int index) => _liste[index];

    /// <inheritdoc />
    protected override void SetBatchCommand(int index, DbBatchCommand batchCommand) =>
        _liste[index] = Pruefe(batchCommand);

    // Jeder fremde Typ wird mit Cast-Fehler abgelehnt.
    private static TdsBatchCommand Pruefe(DbBatchCommand befehl) =>
        befehl as TdsBatchCommand ?? throw new InvalidCastException(
            $"Ein {nameof(TdsBatch)} nimmt nur {nameof(TdsBatchCommand)} auf.");

    /// <summary>
    /// The live list, not a copy; changes through it bypass the type check in Pruefe.
    /// </summary>
    internal List<TdsBatchCommand> Liste => _liste;
}
