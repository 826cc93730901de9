using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;

namespace Wellavik.Data.Tds;

/// <summary>
/// Ein Parameter für <see cref="TdsCommand"/>.
/// </summary>
public class TdsParameter : DbParameter
{
    private TdsType? _typ;
    private string _name = string.Empty;
    private string _quelle = string.Empty;

    public TdsParameter()
    { }

    public TdsParameter(string parameterName, object? value)
    {
        ParameterName = parameterName;
        Value = value;
    }

    public TdsParameter(string parameterName, TdsType typ)
    {
        ParameterName = parameterName;
        _typ = typ;
    }

    #region Schlüsseleigenschaften

    /// <summary>
    /// SQL-Server-Datentyp des Parameters. Ist er nicht gesetzt, wird er aus dem .NET-Typ von <see cref="Value"/> geschlossen.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// Weder gesetzt noch aus <see cref="Value"/> abzuleiten.
    /// </exception>
    public TdsType TdsType
    {
        // An explicitly set type wins; otherwise it is inferred from Value, and with no match the
        // getter throws instead of guessing.
        get => _typ ?? AbgeleiteterTyp(Value) ?? throw new ArgumentException(
            $"Der .NET-Typ {Value!.GetType().Name} des Parameters „{_name}“ hat keine SQL-Server-Entsprechung.",
            _name);
        set => _typ = value;
    }

    /// <summary>
    /// Name des benutzerdefinierten Typs des Parameters.
    /// </summary>
    public string? UdtTypeName { get; set; }

    /// <summary>
    /// Name des Tabellentyps eines tabellenwertigen Parameters (<see cref="TdsType.Structured"/>).
    /// </summary>
    public string? TypeName { get; set; }

    /// <summary>
    /// Leitet den SQL-Typ aus dem Wert ab.
    /// </summary>
    internal virtual TdsType? AbgeleiteterTyp(object? wert) => Abgeleitet(wert);

    /// <summary>
    /// Der Typ als Deklarationstext, wo der Typtext ihn nicht trägt; ansonsten <c>null</c>.
    /// </summary>
    internal virtual string? Deklarationstyp => null;

    /// <summary>
    /// Der in der Leitung zu übertragende Wert.
    /// </summary>
    internal virtual object? Leitungswert => Value;

    /// <summary>
    /// Setzt das von SQL Server zurückgegebene Ergebnis in den Parameter ein.
    /// </summary>
    internal virtual void UebernimmAusgabe(object? wert) => Value = wert;

    /// <summary>
    /// Ist der Datentyp ausdrücklich bestimmt worden? Nicht durch die Ableitung aus <see cref="Value"/>.
    /// </summary>
    internal bool TypGesetzt => _typ is not null;

    /// <inheritdoc />
    /// <remarks>
    /// Lässt sich der Typ weder aus der Einstellung noch aus dem Wert bestimmen, ist er <see cref="DbType.Object"/>.
    /// </remarks>
    public override DbType DbType
    {
        get
        {
            // Unlike TdsType, this getter never throws: an uninferable value reports
            // DbType.Object.
            TdsType? typ = _typ ?? AbgeleiteterTyp(Value);
            return typ is null ? DbType.Object : DbTypeVon(typ.Value);
        }
        // Setting DbType stores a TdsType, so reading it back can differ: DbType.Currency gives
        // Money, then Currency again, but SmallMoney also reads as Currency.
        set => _typ = TdsTypVon(value);
    }
    public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
    public override bool IsNullable { get; set; }

    public override string ParameterName
    {
        get => _name;
        [param: AllowNull]
        set => _name = value ?? string.Empty;
    }
    public override int Size { get; set; }
    [AllowNull]
    public override string SourceColumn
    {
        get => _quelle;
        // Null is stored as an empty string, like ParameterName.
        set => _quelle = value ?? string.Empty;
    }
    public override bool SourceColumnNullMapping { get; set; }
    /// <summary>
    /// Wert des Parameters.
    /// </summary>
    public override object? Value { get; set; }
    public override byte Precision { get; set; }
    public override byte Scale { get; set; }

    /// <summary>
    /// Der Typ wird wieder aus dem Wert abgeleitet.
    /// </summary>
    public override void ResetDbType() => _typ = null;

    #endregion

    /// <summary>
    /// SQL-Typ, der aus dem .NET-Typ des Wertes folgt.
    /// </summary>
    internal static TdsType? Abgeleitet(object? wert) => wert switch
    {
        null or DBNull or string or char or char[] => TdsType.NVarChar,
        bool => TdsType.Bit,
        byte => TdsType.TinyInt,
        short => TdsType.SmallInt,
        int => TdsType.Int,
        long => TdsType.BigInt,
        float => TdsType.Real,
        double => TdsType.Float,
        decimal => TdsType.Decimal,
        DateTime => TdsType.DateTime2,
        DateTimeOffset => TdsType.DateTimeOffset,
        TimeSpan => TdsType.Time,
        Guid => TdsType.UniqueIdentifier,
        byte[] or ReadOnlyMemory<byte> => TdsType.VarBinary,
        _ => null,      // kein eindeutiger SQL-Typ — TdsType muss gesetzt werden
    };

    /// <summary>
    /// Ordnet einen <see cref="DbType"/> einem SQL-Datentyp zu — Gegenstück zu <see cref="DbTypeVon"/>.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// Der Typ hat in SQL Server keine Entsprechung (z. B. <see cref="DbType.VarNumeric"/>).
    /// </exception>
    private static TdsType TdsTypVon(DbType typ) => typ switch
    {
        DbType.AnsiString => TdsType.VarChar,
        DbType.AnsiStringFixedLength => TdsType.Char,
        DbType.Binary => TdsType.VarBinary,
        DbType.Boolean => TdsType.Bit,
        DbType.Byte => TdsType.TinyInt,
        DbType.Currency => TdsType.Money,
        DbType.Date => TdsType.Date,
        DbType.DateTime => TdsType.DateTime,
        DbType.DateTime2 => TdsType.DateTime2,
        DbType.DateTimeOffset => TdsType.DateTimeOffset,
        DbType.Decimal => TdsType.Decimal,
        DbType.Double => TdsType.Float,
        DbType.Guid => TdsType.UniqueIdentifier,
        DbType.Int16 => TdsType.SmallInt,
        DbType.Int32 => TdsType.Int,
        DbType.Int64 => TdsType.BigInt,
        DbType.Object => TdsType.Variant,
        DbType.Single => TdsType.Real,
        DbType.String => TdsType.NVarChar,
        DbType.StringFixedLength => TdsType.NChar,
        DbType.Time => TdsType.Time,
        DbType.Xml => TdsType.Xml,
        _ => throw new ArgumentException($"Der DbType {typ} hat in SQL Server keine Entsprechung.", nameof(typ)),
    };

    /// <summary>
    /// Ordnet einem SQL-Datentyp den <see cref="DbType"/> zu — Umkehrung von <see cref="TdsTypVon"/>.
    /// Typen ohne Gegenstück in <see cref="DbType"/> werden <see cref="DbType.Object"/>.
    /// </summary>
    private static DbType DbTypeVon(TdsType typ) => typ switch
    {
        TdsType.BigInt => DbType.Int64,
        TdsType.Binary or TdsType.Image or TdsType.VarBinary => DbType.Binary,
        TdsType.Bit => DbType.Boolean,
        TdsType.Char => DbType.AnsiStringFixedLength,
        TdsType.Date => DbType.Date,
        TdsType.DateTime or TdsType.SmallDateTime => DbType.DateTime,
        TdsType.DateTime2 => DbType.DateTime2,
        TdsType.DateTimeOffset => DbType.DateTimeOffset,
        TdsType.Decimal => DbType.Decimal,
        TdsType.Float => DbType.Double,
        TdsType.Int => DbType.Int32,
        TdsType.Money or TdsType.SmallMoney => DbType.Currency,
        TdsType.NChar => DbType.StringFixedLength,
        TdsType.NText or TdsType.NVarChar => DbType.String,
        TdsType.Real => DbType.Single,
        TdsType.SmallInt => DbType.Int16,
        TdsType.Text or TdsType.VarChar => DbType.AnsiString,
        TdsType.Time => DbType.Time,
        TdsType.TinyInt => DbType.Byte,
        TdsType.UniqueIdentifier => DbType.Guid,
        TdsType.Xml => DbType.Xml,
        _ => DbType.Object,
    };
}
