using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;

namespace Wellavik.Data.PostgreSql;

/// <summary>
/// Ein PostgreSQL-Stapelbefehl — ein Befehl innerhalb eines <see cref="PgBatch" /> mit eigener
/// Parameterliste (Npgsqls <c>NpgsqlBatchCommand</c>).
/// </summary>
public sealed class PgBatchCommand : DbBatchCommand
{

    #region Zustand

    /// <summary>Der Befehlstext (rohes SQL, wie beim Einzelbefehl).</summary>
    private string _text = string.Empty;

    /// <summary>
    /// Die vom letzten Lauf gemeldeten Zeilen des Befehls — <c>-1</c> bis zu einem Lauf, wie in
    /// Npgsql.
    /// </summary>
    private int _betroffen = -1;

    /// <summary>Die Befehlsart — nur <see cref="System.Data.CommandType.Text" /> wird unterstützt.</summary>
    private CommandType _art = CommandType.Text;

    #endregion

    #region Eigenschaften

    /// <summary>Die Parameter des Stapelbefehls.</summary>
    public PgParameterCollection Parameters { get; } = new();

    #endregion

    #region Konstruktion

    /// <summary>Ein neuer, leerer Stapelbefehl.</summary>
    public PgBatchCommand()
    {
    }

    /// <summary>Ein neuer Stapelbefehl mit Befehlstext.</summary>
    public PgBatchCommand(string commandText)
    {
        // A null text is stored as the empty string, just like the CommandText setter does.
        _text = commandText ?? string.Empty;
    }

    #endregion

    #region DbBatchCommand

    /// <inheritdoc />
    public override string CommandText
    {
        get => _text;
        [param: AllowNull]
        set => _text = value ?? string.Empty;
    }

    /// <inheritdoc />
    public override CommandType CommandType
    {
        get => _art;
        set
        {
            // Only defined enum members are accepted; other CommandType values are still stored,
            // even though only Text is described as supported.
            if (!Enum.IsDefined(value))
            {
                throw new ArgumentOutOfRangeException(nameof(value), "Unbekannte Befehlsart.");
            }

            _art = value;
        }
    }

    /// <inheritdoc />
    public override int RecordsAffected => _betroffen;

    /// <inheritdoc />
    protected override DbParameterCollection DbParameterCollection => Parameters;

    /// <inheritdoc />
    public override bool CanCreateParameter => true;

    /// <summary>Ein neuer, leerer <see cref="PgParameter" />.</summary>
    public override DbParameter CreateParameter() => new PgParameter();

    #endregion

    #region Hilfsfunktionen

    /// <summary>
    /// Setzt (vom Lauf) die betroffenen Zeilen — nur der Lauf berührt den Wert (wie Npgsqls interner
    /// <c>RecordsAffected</c>-Setter).
    /// </summary>
    internal void SetzeBetroffen(long zeilen)
    {
        // Row counts arrive as long; e.g. 3_000_000_000 becomes int.MaxValue (2147483647) instead
        // of wrapping to a negative number.
        _betroffen = (int)Math.Clamp(zeilen, int.MinValue, int.MaxValue);
    }

    #endregion
}
