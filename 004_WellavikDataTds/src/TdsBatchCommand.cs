using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;

namespace Wellavik.Data.Tds;

/// <summary>
/// Ein Befehl eines Stapels.
/// </summary>
public class TdsBatchCommand : DbBatchCommand
{
    /// <summary>
    /// Der TSQL-Text.
    /// </summary>
    private string _text = string.Empty;

    /// <summary>
    /// Die Trefferquote, <c>-1</c> ohne Aufruf.
    /// </summary>
    private int _betroffen = -1;

    /// <inheritdoc />
    public override CommandType CommandType { get; set; } = CommandType.Text;

    /// <summary>
    /// Die Parameter des Befehls.
    /// </summary>
    public TdsParameterCollection Parameters { get; } = [];

    /// <summary>
    /// Erzeugt einen leeren Befehl.
    /// </summary>
    public TdsBatchCommand()
    {
    }

    /// <summary>
    /// Erzeugt einen Befehl aus einem Text.
    /// </summary>
    /// <param name="commandText">Der TSQL-Text.</param>
    public TdsBatchCommand(string commandText)
    {
        // null is stored as an empty text, so the batch's empty-text check rejects it when the
        // request is built.
        _text = commandText ?? string.Empty;
    }

    /// <inheritdoc cref="DbBatchCommand.CommandText" />
    /// <remarks>
    /// <c>null</c> gilt wie ein leerer Text.
    /// </remarks>
    public override string CommandText
    {
        get => _text;
        [param: AllowNull]
        set => _text = value ?? string.Empty;
    }

    /// <summary>
    /// Die Einstellung der Spaltenverschlüsselung für diesen Befehl.
    /// </summary>
    public TdsCommandColumnEncryptionSetting ColumnEncryptionSetting { get; set; }

    /// <inheritdoc />
    /// <remarks>
    /// <c>-1</c> ohne Aufruf, höchstens <seealso cref="int.MaxValue"/>.
    /// </remarks>
    public override int RecordsAffected => _betroffen;

    /// <inheritdoc />
    protected override DbParameterCollection DbParameterCollection => Parameters;

    /// <inheritdoc />
    public override bool CanCreateParameter => true;

    /// <inheritdoc />
    public override DbParameter CreateParameter()
    {
        return new TdsParameter();
    }

    /// <summary>
    /// Setzt die Trefferquote des Befehls.
    /// </summary>
    /// <param name="zeilen">Die Trefferquote.</param>
    internal void SetzeBetroffen(long zeilen)
    {
        // Counts above int.MaxValue are clamped. For example, 3000000000 becomes 2147483647.
        _betroffen = (int)Math.Min(int.MaxValue, zeilen);
    }

    /// <summary>
    /// Vergisst die Trefferquote vor einem Aufruf.
    /// </summary>
    internal void Vergiss()
    {
        // Resetting before sending means a call that fails before its counts arrive reports -1,
        // not the previous call's count.
        _betroffen = -1;
    }
}
