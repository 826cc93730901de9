using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;

namespace Wellavik.Data.MySql;

/// <summary>
/// Ein Befehl innerhalb eines <see cref="MySqlBatch" /> mit eigener Parameterliste.
/// </summary>
public sealed class MySqlBatchCommand : DbBatchCommand
{
    private string _text = string.Empty;

    /// <summary>Die vom letzten Lauf gemeldeten Zeilen des Befehls — <c>-1</c> bis zu einem Lauf.</summary>
    private int _betroffen = -1;

    private CommandType _art = CommandType.Text;

    /// <summary>Ein neuer, leerer Stapelbefehl.</summary>
    public MySqlBatchCommand()
    {
    }

    /// <summary>Ein neuer Stapelbefehl mit Befehlstext.</summary>
    public MySqlBatchCommand(string? commandText)
    {
        _text = commandText ?? string.Empty;
    }

    /// <summary>Die Parameter des Stapelbefehls.</summary>
    public new MySqlParameterCollection Parameters { get; } = new();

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
            if (!Enum.IsDefined(value))
                throw new ArgumentOutOfRangeException(nameof(value), "Unbekannte Befehlsart.");
            _art = value;
        }
    }

    /// <inheritdoc />
    public override int RecordsAffected => _betroffen;

    /// <summary>Die letzte vom Server vergebene AUTO_INCREMENT-Zahl dieses Befehls.</summary>
    public long LastInsertedId { get; private set; }

    /// <inheritdoc />
    protected override DbParameterCollection DbParameterCollection => Parameters;

    /// <inheritdoc />
    public override bool CanCreateParameter => true;

    /// <inheritdoc />
    public override DbParameter CreateParameter() => new MySqlParameter();

    /// <summary>Setzt (vom Lauf) die betroffenen Zeilen und die letzte Einfügezahl.</summary>
    internal void Setze(int anzahl, long letzteId)
    {
        _betroffen = anzahl;
        LastInsertedId = letzteId;
    }
}
