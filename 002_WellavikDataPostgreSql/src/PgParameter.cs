using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using Wellavik.Data.PostgreSql.Protokoll;

namespace Wellavik.Data.PostgreSql;

/// <summary>
/// Ein Parameter eines Befehls. Sein Typ ist der des Protokolls (<see cref="PgDbType"/>) oder, hat man einen DbType
/// angegeben, der einem solchen Typ zugeordnete; alles andere verhandelt der Server aus dem Zusammenhang.
/// </summary>
public sealed class PgParameter : DbParameter
{
    /// <summary>Der Typ, ist er angegeben – <see langword="null"/> lässt ihn der Server mitverhandeln.</summary>
    private PgDbType? _typ;

    /// <summary>
    /// Never null: the setter turns null into an empty string. An empty name means the parameter
    /// binds by position.
    /// </summary>
    private string _name = string.Empty;
    /// <summary>
    /// Same rule as the name: null is stored as an empty string.
    /// </summary>
    private string _quelle = string.Empty;

    /// <inheritdoc />
    public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;

    /// <summary>Baut einen Parameter ohne Namen und ohne Wert.</summary>
    public PgParameter()
    {
    }

    /// <summary>Baut einen Parameter mit Namen und Wert.</summary>
    /// <param name="parameterName">Der Name des Parameters.</param>
    /// <param name="value">Der Wert.</param>
    public PgParameter(string parameterName, object? value)
    {
        // Goes through the setter, so a null name becomes empty and the parameter counts as
        // positional.
        ParameterName = parameterName;
        Value = value;
    }

    /// <summary>Baut einen Parameter mit Namen und dessen Protokolltyp.</summary>
    /// <param name="parameterName">Der Name des Parameters.</param>
    /// <param name="parameterType">Der Typ.</param>
    public PgParameter(string parameterName, PgDbType parameterType)
    {
        // Goes through the PgDbType setter, so an unsupported type fails already in the
        // constructor.
        ParameterName = parameterName;
        PgDbType = parameterType;
    }

    /// <summary>Der Typ des Parameters.</summary>
    public PgDbType PgDbType
    {
        // Without a set type this returns the enum's default value, not null. TypGesetzt tells the
        // two cases apart.
        get => _typ.GetValueOrDefault();
        set
        {
            // Nur Typen, deren Kodierung das Protokoll kennt.
            PgKodierer.Oid(value);
            // Assigned only after the check, so a rejected type leaves the previous one in place.
            _typ = value;
        }
    }

    /// <inheritdoc />
    public override DbType DbType
    {
        // With no type set, DbType reports Object, and the server infers the type. Example: Jsonb
        // maps to String, but String maps back to Text, so the round trip is not symmetric.
        get => _typ is { } typ ? DbTypeVon(typ) : DbType.Object;
        // An unmapped DbType throws here and leaves the previous type unchanged. Unsigned types
        // widen: UInt16 becomes Integer, UInt32 becomes Bigint, and UInt64 becomes Numeric.
        set => _typ = PgTypVon(value);
    }

    /// <inheritdoc />
    public override bool IsNullable { get; set; }

    /// <inheritdoc />
    public override string ParameterName
    {
        // Stored with any leading ':' or '@'. Lookups and the protocol use NameOhneVorsilbe.
        get => _name;
        [param: AllowNull]
        set => _name = value ?? string.Empty;
    }

    /// <inheritdoc />
    public override int Size { get; set; }

    /// <inheritdoc />
    public override string SourceColumn
    {
        // Never null, following the same rule as ParameterName.
        get => _quelle;
        [param: AllowNull]
        set => _quelle = value ?? string.Empty;
    }

    /// <inheritdoc />
    public override bool SourceColumnNullMapping { get; set; }

    /// <inheritdoc />
    public override object? Value { get; set; }

    /// <inheritdoc />
    public override byte Precision { get; set; }

    /// <inheritdoc />
    public override byte Scale { get; set; }

    /// <summary><see langword="true"/>, ist der Typ gesetzt.</summary>
    internal bool TypGesetzt => _typ.GetValueOrDefault() != default;

    /// <summary>Der Name ohne die vorangestellten <c>:</c> oder <c>@</c>.</summary>
    internal string NameOhneVorsilbe => _name is ['@' or ':', .. var rest] ? rest : _name;

    /// <summary><see langword="true"/>, liefert dieser Parameter einen Wert zurück – ein Ein-/Ausgabe-Parameter oder die Prozedur-Rückgabe.</summary>
    internal bool IstAusgabe => Direction is ParameterDirection.InputOutput or ParameterDirection.Output or ParameterDirection.ReturnValue;

    /// <inheritdoc />
    public override void ResetDbType() => _typ = null;

    /// <summary>Ordnet einen <see cref="DbType"/> einem Protokolltyp zu.</summary>
    /// <param name="typ">Der <see cref="DbType"/>.</param>
    /// <returns>Der Protokolltyp.</returns>
    /// <exception cref="ArgumentOutOfRangeException">Der <see cref="DbType"/> hat keine Entsprechung.</exception>
    private static PgDbType PgTypVon(DbType typ) => typ switch
    {
        DbType.AnsiString or DbType.String => PgDbType.Text,
        DbType.AnsiStringFixedLength or DbType.StringFixedLength => PgDbType.Char,
        DbType.Binary => PgDbType.Bytea,
        DbType.Boolean => PgDbType.Boolean,

        DbType.Byte or DbType.Int16 or DbType.SByte => PgDbType.Smallint,
        DbType.Int32 or DbType.UInt16 => PgDbType.Integer,
        DbType.Int64 or DbType.UInt32 => PgDbType.Bigint,

        DbType.Currency or DbType.Decimal or DbType.UInt64 or DbType.VarNumeric => PgDbType.Numeric,
        DbType.Single => PgDbType.Real,
        DbType.Double => PgDbType.Double,

        DbType.Date => PgDbType.Date,
        DbType.Time => PgDbType.Time,
        DbType.DateTime or DbType.DateTimeOffset => PgDbType.TimestampTz,
        DbType.DateTime2 => PgDbType.Timestamp,

        DbType.Guid => PgDbType.Uuid,
        DbType.Xml => PgDbType.Xml,
        DbType.Object => PgDbType.Unknown,

        _ => throw new ArgumentOutOfRangeException(nameof(typ), $"Der DbType {typ} hat in PostgreSQL keine Entsprechung."),
    };

    /// <summary>Der überwiegende <see cref="DbType"/> zu einem Protokolltyp.</summary>
    /// <param name="typ">Der Protokolltyp.</param>
    /// <returns>Der <see cref="DbType"/>.</returns>
    private static DbType DbTypeVon(PgDbType typ) => typ switch
    {
        PgDbType.Boolean => DbType.Boolean,
        PgDbType.Smallint => DbType.Int16,
        PgDbType.Integer => DbType.Int32,
        PgDbType.Bigint => DbType.Int64,
        PgDbType.Real => DbType.Single,
        PgDbType.Double => DbType.Double,
        PgDbType.Numeric => DbType.Decimal,
        PgDbType.Text or PgDbType.Varchar or PgDbType.Name or PgDbType.Json or PgDbType.Jsonb => DbType.String,
        PgDbType.Char => DbType.StringFixedLength,
        PgDbType.Bytea => DbType.Binary,
        PgDbType.Date => DbType.Date,
        PgDbType.Time => DbType.Time,
        PgDbType.Timestamp => DbType.DateTime2,
        PgDbType.TimestampTz => DbType.DateTimeOffset,
        PgDbType.Uuid => DbType.Guid,
        PgDbType.Xml => DbType.Xml,
        _ => DbType.Object,
    };
}
