/*
 * Holds one query parameter: its value, name, direction and a type kept in two linked forms,
 * DbType and MySqlDbType. Setting either type property maps it into the other and marks the type
 * as explicit. Until then, each non-null value of a known .NET type picks the type itself, and
 * ResetDbType turns that inference back on. OhneVorsilbe gives the normalized name that the
 * parameter collection uses to find parameters by name.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Numerics;

namespace Wellavik.Data.MySql;

/// <summary>Stellt einen Parameter der Anfrage bereit.</summary>
public sealed class MySqlParameter : DbParameter
{
    private object? _wert;
    /// <summary>
    /// These two defaults match what ResetDbType restores, and the two fields must always be
    /// changed together.
    /// </summary>
    private DbType _dbTyp = DbType.String;
    private MySqlDbType _typ = MySqlDbType.VarChar;
    /// <summary>
    /// Null means the direction was never set: Direction then reports Input, and RichtungGesetzt
    /// can tell that apart from an explicit Input.
    /// </summary>
    private ParameterDirection? _richtung;
    private string _name = string.Empty;
    private string _quelle = string.Empty;

    /// <summary>Initialisiert `MySqlParameter`.</summary>
    public MySqlParameter()
    {
    }

    /// <summary>Initialisiert `MySqlParameter`, dessen Typ sich aus <paramref name="value"/> ergibt.</summary>
    public MySqlParameter(string parameterName, object value)
    {
        _name = parameterName ?? string.Empty;
        // Going through the property runs type inference, because TypGesetzt is still false here.
        Value = value;
    }

    /// <summary>Initialisiert `MySqlParameter`.</summary>
    public MySqlParameter(string parameterName, MySqlDbType mySqlDbType)
    {
        _name = parameterName ?? string.Empty;
        // Going through the property also sets the DbType and TypGesetzt, so later Value
        // assignments no longer change the type.
        MySqlDbType = mySqlDbType;
    }

    /// <summary>Legt den Typ nach dem Wire-Protokoll fest. <br/>
    /// Wird er nicht gesetzt, ergibt er sich aus dem Wert.</summary>
    public MySqlDbType MySqlDbType
    {
        get => _typ;
        set
        {
            // The round trip is not exact: setting Int24 stores Int24 but DbType reads Int32, and
            // assigning that DbType back would give MySqlDbType.Int32.
            _dbTyp = DbTypeVon(value);
            _typ = value;
            TypGesetzt = true;
        }
    }

    /// <inheritdoc/>
    public override DbType DbType
    {
        get => _dbTyp;
        set
        {
            _dbTyp = value;
            // Unmapped values fall back to VarChar; for example, DbType.AnsiString gives
            // MySqlDbType.VarChar.
            _typ = MySqlDbTypeVon(value);
            TypGesetzt = true;
        }
    }

    /// <inheritdoc/>
    public override ParameterDirection Direction
    {
        get => _richtung ?? ParameterDirection.Input;
        // Enum.IsDefined rejects casted values such as (ParameterDirection)0, because that value
        // has no named member.
        set => _richtung = Enum.IsDefined(value)
           ? value
           : throw new ArgumentOutOfRangeException(nameof(value), $"{value} ist keine Richtung eines Parameters.");
    }

    /// <inheritdoc/>
    public override bool IsNullable { get; set; }

    /// <inheritdoc/>
    [AllowNull]
    public override string ParameterName
    {
        get => _name;
        set => _name = value ?? string.Empty;
    }

    /// <inheritdoc/>
    public override int Size { get; set; }

    /// <inheritdoc/>
    [AllowNull]
    public override string SourceColumn
    {
        get => _quelle;
        set => _quelle = value ?? string.Empty;
    }

    /// <inheritdoc/>
    public override bool SourceColumnNullMapping { get; set; }

    /// <inheritdoc/>
    [AllowNull]
    public override object Value
    {
        get => _wert;
        set
        {
            _wert = value;
            // Inference repeats on every assignment while no type is set. For example, Value = 5
            // gives Int32 and then Value = "x" gives VarChar, but a null or unrecognized value
            // keeps the last inferred type.
            if (!TypGesetzt && value is not null && TypAus(value) is { } typ)
            {
                _dbTyp = typ;
                _typ = MySqlDbTypeVon(typ);
            }
        }
    }

    /// <inheritdoc/>
    public override byte Precision { get; set; }

    /// <inheritdoc/>
    public override byte Scale { get; set; }

    /// <inheritdoc/>
    public override void ResetDbType()
    {
        // Only the defaults come back here: the current value is not inferred again until Value is
        // next assigned.
        _dbTyp = DbType.String;
        _typ = MySqlDbType.VarChar;
        TypGesetzt = false;
    }

    internal bool TypGesetzt { get; private set; }
    internal bool RichtungGesetzt => _richtung.HasValue;

    // Der Name ohne die Vorsilbe „?“ oder „@“ und ohne umschließende Anführung
    internal string NameOhneVorsilbe => OhneVorsilbe(_name);

    internal static string OhneVorsilbe(string name)
    {
        // The name is trimmed first. For example, " @`a``b` " becomes "`a``b`", then "a`b" after
        // the quotes are stripped and the doubled quote is collapsed. Quotes are removed only
        // after a prefix, so "`x`" stays "`x`", while "?id" gives "id".
        var span = name.AsSpan().Trim();
        if (span.Length > 0 && (span[0] == '?' || span[0] == '@'))
        {
            span = span[1..];
            // The closing character must match the opening quote and there must be at least two
            // characters, so "@'a" gives "'a" unchanged.
            if (span.Length >= 2 && span[0] is '`' or '"' or '\'' && span[^1] == span[0])
            {
                var zeichen = span[0];
                return span[1..^1].ToString().Replace(new string(zeichen, 2), zeichen.ToString(), StringComparison.Ordinal);
            }
        }

        return span.ToString();
    }

    /// <summary>
    /// An enum is converted to its underlying integer and mapped again, so an int-based enum gives
    /// Int32. Any other type returns null, which leaves the type unchanged.
    /// </summary>
    private static DbType? TypAus(object wert)
       => wert switch
       {
           bool => DbType.Boolean,
           sbyte => DbType.SByte,
           byte => DbType.Byte,
           short => DbType.Int16,
           ushort => DbType.UInt16,
           int => DbType.Int32,
           uint => DbType.UInt32,
           long => DbType.Int64,
           ulong => DbType.UInt64,
           decimal => DbType.Decimal,
           double => DbType.Double,
           float => DbType.Single,
           string or char => DbType.String,
           byte[] or ReadOnlyMemory<byte> or Memory<byte> => DbType.Binary,
           DateOnly => DbType.Date,
           DateTime => DbType.DateTime,
           DateTimeOffset => DbType.DateTimeOffset,
           TimeOnly or TimeSpan => DbType.Time,
           Guid => DbType.Guid,
           Enum aufzaehlung => TypAus(System.Convert.ChangeType(aufzaehlung, Enum.GetUnderlyingType(aufzaehlung.GetType()), CultureInfo.InvariantCulture)),
           _ => null
       };

    /// <summary>
    /// DbType.Object maps to Null, and any DbType not listed, such as AnsiString or Xml, becomes
    /// VarChar.
    /// </summary>
    private static MySqlDbType MySqlDbTypeVon(DbType typ)
       => typ switch
       {
           DbType.Boolean => MySqlDbType.Bool,
           DbType.SByte => MySqlDbType.Byte,
           DbType.Byte => MySqlDbType.UByte,
           DbType.Int16 => MySqlDbType.Int16,
           DbType.UInt16 => MySqlDbType.UInt16,
           DbType.Int32 => MySqlDbType.Int32,
           DbType.UInt32 => MySqlDbType.UInt32,
           DbType.Int64 => MySqlDbType.Int64,
           DbType.UInt64 => MySqlDbType.UInt64,
           DbType.Currency or DbType.Decimal or DbType.VarNumeric => MySqlDbType.NewDecimal,
           DbType.Double => MySqlDbType.Double,
           DbType.Single => MySqlDbType.Float,
           DbType.AnsiStringFixedLength or DbType.StringFixedLength => MySqlDbType.String,
           DbType.Binary => MySqlDbType.Blob,
           DbType.Date => MySqlDbType.Date,
           DbType.DateTime or DbType.DateTime2 or DbType.DateTimeOffset => MySqlDbType.DateTime,
           DbType.Time => MySqlDbType.Time,
           DbType.Guid => MySqlDbType.Guid,
           DbType.Object => MySqlDbType.Null,
           _ => MySqlDbType.VarChar
       };

    /// <summary>
    /// Several wire types collapse onto one DbType, for example Year to Int32 and Bit to UInt64.
    /// Unlisted types read as String.
    /// </summary>
    private static DbType DbTypeVon(MySqlDbType typ)
       => typ switch
       {
           MySqlDbType.Bool => DbType.Boolean,
           MySqlDbType.Byte => DbType.SByte,
           MySqlDbType.UByte => DbType.Byte,
           MySqlDbType.Int16 => DbType.Int16,
           MySqlDbType.UInt16 => DbType.UInt16,
           MySqlDbType.Int24 or MySqlDbType.Int32 or MySqlDbType.Year => DbType.Int32,
           MySqlDbType.UInt24 or MySqlDbType.UInt32 => DbType.UInt32,
           MySqlDbType.Int64 => DbType.Int64,
           MySqlDbType.UInt64 or MySqlDbType.Bit => DbType.UInt64,
           MySqlDbType.Decimal or MySqlDbType.NewDecimal => DbType.Decimal,
           MySqlDbType.Double => DbType.Double,
           MySqlDbType.Float => DbType.Single,
           MySqlDbType.String => DbType.StringFixedLength,
           MySqlDbType.Blob or MySqlDbType.TinyBlob or MySqlDbType.MediumBlob or MySqlDbType.LongBlob or MySqlDbType.Geometry => DbType.Binary,
           MySqlDbType.Binary or MySqlDbType.VarBinary => DbType.Binary,
           MySqlDbType.Date or MySqlDbType.Newdate => DbType.Date,
           MySqlDbType.DateTime or MySqlDbType.Timestamp => DbType.DateTime,
           MySqlDbType.Time => DbType.Time,
           MySqlDbType.Guid => DbType.Guid,
           MySqlDbType.Null => DbType.Object,
           _ => DbType.String
       };
}
