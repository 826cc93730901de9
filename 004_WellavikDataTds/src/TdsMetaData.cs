namespace Wellavik.Data.Tds;

/// <summary>Die Beschreibung einer Spalte eines Tabellenwertparameters: Name, Typ, Länge, Genauigkeit und Skalierung.</summary>
public sealed class TdsMetaData
{
    /// <summary>Die Länge, die die Höchstlänge MAX verlangt.</summary>
    public const long Max = -1;

    /// <summary>Bindet eine Spalte an ihren Namen, ihren Typ und ihre Längengrenze; Genauigkeit und Skalierung sind 38 und 0. -1 verlangt die Höchstlänge MAX.</summary>
    public TdsMetaData(string name, TdsType dbType, long maxLength)
        : this(name, dbType, maxLength, 38, 0)
    {
    }

    /// <summary>Bindet eine Spalte an ihren Namen, ihren Typ, ihre Genauigkeit und ihre Skalierung; die Längengrenze ist -1.</summary>
    public TdsMetaData(string name, TdsType dbType, byte precision, byte scale)
        : this(name, dbType, Max, precision, scale)
    {
    }

    /// <summary>Prüft die Angaben und übernimmt sie.</summary>
    private TdsMetaData(string name, TdsType dbType, long maxLength, byte precision, byte scale)
    {
        // The name is checked before the type so a null name is reported first.
        ArgumentNullException.ThrowIfNull(name);
        // These types are rejected before any length check.
        if (dbType is TdsType.Image or TdsType.NText or TdsType.Text or TdsType.Udt
            or TdsType.Variant or TdsType.Structured)
            throw new ArgumentException($"Der Typ {dbType} ist in einem Tabellenwertparameter nicht erlaubt.",
                nameof(dbType));
        // Two-byte character types allow half the width, so nvarchar allows 4000 where varchar
        // allows 8000.
        long Breite = dbType is TdsType.NChar or TdsType.NVarChar ? 4000 : 8000;
        // Variable types accept -1 (MAX) or 1 to the width. Fixed types need 1 to the width and do
        // not accept MAX. Decimal needs precision 1–38 and a scale no greater than the precision.
        // The time types allow a scale of at most 7.
        bool passt = dbType switch
        {
            TdsType.NVarChar or TdsType.VarChar or TdsType.VarBinary =>
                maxLength == Max || (maxLength > 0 && maxLength <= Breite),
            TdsType.NChar or TdsType.Char or TdsType.Binary =>
                maxLength > 0 && maxLength <= Breite,
            _ => true,
        } && (dbType != TdsType.Decimal || (precision is >= 1 and <= 38 && scale <= precision))
          && (dbType is not (TdsType.Time or TdsType.DateTime2 or TdsType.DateTimeOffset)
              || scale <= 7);
        if (!passt)
            throw new ArgumentException($"Die Angaben der Spalte „{name}“ passen nicht zu {dbType} (Länge {maxLength}, Genauigkeit {precision}, Skalierung {scale}).",
                nameof(maxLength));
        Name = name;
        TdsType = dbType;
        MaxLength = maxLength;
        Precision = precision;
        Scale = scale;
    }

    /// <summary>Der Spaltenname.</summary>
    public string Name { get; }

    /// <summary>Der Typ der Spalte.</summary>
    public TdsType TdsType { get; }

    /// <summary>Die Längengrenze für Arten mit Längenangabe; -1 steht für MAX.</summary>
    public long MaxLength { get; }

    /// <summary>Die Genauigkeit: die Höchstzahl der Ziffern einer Zahl.</summary>
    public byte Precision { get; }

    /// <summary>Die Skalierung: die höchste Ziffernzahl des Bruchteils einer Zahl.</summary>
    public byte Scale { get; }

    /// <summary>Der Typname in Kleinschrift.</summary>
    internal string Typname => TdsType.ToString().ToLowerInvariant();
}
