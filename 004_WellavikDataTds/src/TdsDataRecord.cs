using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Wellavik.Data.Tds;

/// <summary>
/// Die Zeile eines Tabellenwert-Parameters.
/// </summary>
public class TdsDataRecord : IDataRecord
{
    private readonly TdsMetaData[] _spalten;
    private readonly object?[] _werte;

    /// <summary>
    /// Legt eine Zeile des Tabellenwerts an.
    /// </summary>
    /// <param name="metaData">Für jede Spalte: Name und Typ.</param>
    /// <exception cref="ArgumentException">Eine Zeile braucht zwischen 1 und 1024 Spalten.</exception>
    public TdsDataRecord(params TdsMetaData[] metaData)
    {
        ArgumentNullException.ThrowIfNull(metaData);
        int anzahl = metaData.Length;
        // Rejects zero columns, more than 1024, and any null entry, so every later index into
        // _spalten finds real metadata.
        if (anzahl > 1024 || anzahl == 0 || Array.IndexOf(metaData, null) >= 0)
        {
            throw new ArgumentException("Eine Zeile eines Tabellenwerts braucht 1 bis 1024 Spalten.", nameof(metaData));
        }

        // The array is copied, so if the caller swaps elements afterwards the columns of this row
        // stay the same. The metadata objects themselves are shared.
        _spalten = (TdsMetaData[])metaData.Clone();
        // Every value starts as null, so a column that was never set reads as DBNull.
        _werte = new object?[metaData.Length];
    }

    /// <inheritdoc/>
    public int FieldCount => _spalten.Length;

    /// <inheritdoc/>
    public object this[int i] => GetValue(i);

    /// <inheritdoc/>
    public object this[string name] => GetValue(GetOrdinal(name));

    /// <summary>
    /// Liefert die TDS-Metadaten einer Spalte.
    /// </summary>
    /// <param name="ordinal">Die Stelle.</param>
    /// <exception cref="ArgumentOutOfRangeException">Die Stelle gehört nicht zur Zeile.</exception>
    public TdsMetaData GetTdsMetaData(int ordinal) => _spalten[Stelle(ordinal)];

    /// <summary>
    /// Schreibt den Wert einer Spalte.
    /// </summary>
    /// <param name="ordinal">Die Stelle.</param>
    /// <param name="value">Der Wert; <see cref="DBNull.Value"/> oder <see langword="null"/> wird NULL.</param>
    /// <exception cref="ArgumentOutOfRangeException">Die Stelle gehört nicht zur Zeile.</exception>
    public void SetValue(int ordinal, object? value) =>
        _werte[Stelle(ordinal)] = value is DBNull ? null : value;

    /// <summary>
    /// Schreibt die Werte dieser Zeile, von der ersten Spalte an; mehr Werte als Spalten werden ignoriert, weniger lassen die Spalten unverändert.
    /// </summary>
    /// <param name="values">Die Werte.</param>
    /// <returns>Wie viele Werte eine Spalte hatten.</returns>
    public int SetValues(params object?[] values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Extra values are dropped and the count actually written is returned. For example, 5
        // values into 3 columns writes 3 and returns 3.
        int anzahl = Math.Min(values.Length, _werte.Length);
        for (int i = 0; i < anzahl; i++)
        {
            // Goes through SetValue so DBNull is stored as null, the single NULL marker in _werte.
            SetValue(i, values[i]);
        }

        return anzahl;
    }

    /// <summary>
    /// Macht den Wert einer Spalte NULL.
    /// </summary>
    /// <param name="ordinal">Die Stelle.</param>
    /// <exception cref="ArgumentOutOfRangeException">Die Stelle gehört nicht zur Zeile.</exception>
    public void SetDBNull(int ordinal) => SetValue(ordinal, null);

    /// <inheritdoc/>
    public object GetValue(int i) => _werte[Stelle(i)] ?? DBNull.Value;

    /// <inheritdoc/>
    public int GetValues(object[] values)
    {
        ArgumentNullException.ThrowIfNull(values);
        int anzahl = Math.Min(values.Length, _werte.Length);
        for (int j = 0; j < anzahl; j++)
        {
            // GetValue turns a stored null back into DBNull.Value.
            values[j] = GetValue(j);
        }

        return anzahl;
    }

    /// <inheritdoc/>
    public bool IsDBNull(int i) => _werte[Stelle(i)] is null;

    /// <inheritdoc/>
    public string GetName(int i) => _spalten[Stelle(i)].Name;

    /// <inheritdoc/>
    public int GetOrdinal(string name)
    {
        for (int i = 0; i < _spalten.Length; i++)
        {
            // The match is ordinal and ignores case. If two columns differ only in case, the first
            // one wins.
            if (string.Equals(_spalten[i].Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        throw new ArgumentException("Die Spalte „" + name + "“ gibt es nicht.", nameof(name));
    }

    /// <inheritdoc/>
    public string GetDataTypeName(int i) => _spalten[Stelle(i)].Typname;

    /// <inheritdoc/>
    [return: DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.PublicProperties)]
    public Type GetFieldType(int i) => _spalten[Stelle(i)].TdsType switch
    {
        TdsType.SmallInt => typeof(short),
        TdsType.Int => typeof(int),
        TdsType.BigInt => typeof(long),
        TdsType.TinyInt => typeof(byte),
        TdsType.Real => typeof(float),
        TdsType.Float => typeof(double),
        TdsType.Bit => typeof(bool),
        TdsType.UniqueIdentifier => typeof(Guid),
        TdsType.Date or TdsType.DateTime or TdsType.SmallDateTime or TdsType.DateTime2
            => typeof(DateTime),
        TdsType.Time => typeof(TimeSpan),
        TdsType.DateTimeOffset => typeof(DateTimeOffset),
        TdsType.Decimal or TdsType.Money or TdsType.SmallMoney => typeof(decimal),
        TdsType.Binary or TdsType.VarBinary => typeof(byte[]),
        _ => typeof(string),
    };

    /// <inheritdoc/>
    public bool GetBoolean(int i) => Wert<bool>(i);

    /// <inheritdoc/>
    public byte GetByte(int i) => Wert<byte>(i);

    /// <inheritdoc/>
    public long GetBytes(int i, long fieldOffset, byte[]? buffer, int bufferoffset, int length) =>
        Kopiere(Wert<byte[]>(i), fieldOffset, buffer, bufferoffset, length);

    /// <inheritdoc/>
    public char GetChar(int i) => GetString(i)[0];

    /// <inheritdoc/>
    public long GetChars(int i, long fieldoffset, char[]? buffer, int bufferoffset, int length) =>
        Kopiere(GetString(i).ToCharArray(), fieldoffset, buffer, bufferoffset, length);

    // Einen Tabellenwert schicken wir als Eingabe nur raus.
    /// <inheritdoc/>
    public IDataReader GetData(int i) =>
        throw new NotSupportedException("Eine Zeile eines Tabellenwerts hat keine verschachtelten Daten.");

    /// <inheritdoc/>
    public DateTime GetDateTime(int i) => Wert<DateTime>(i);

    /// <inheritdoc/>
    public decimal GetDecimal(int i) => Wert<decimal>(i);

    /// <inheritdoc/>
    public double GetDouble(int i) => Wert<double>(i);

    /// <inheritdoc/>
    public float GetFloat(int i) => Wert<float>(i);

    /// <inheritdoc/>
    public Guid GetGuid(int i) => Wert<Guid>(i);

    /// <inheritdoc/>
    public short GetInt16(int i) => Wert<short>(i);

    /// <inheritdoc/>
    public int GetInt32(int i) => Wert<int>(i);

    /// <inheritdoc/>
    public long GetInt64(int i) => Wert<long>(i);

    /// <inheritdoc/>
    public string GetString(int i) => Wert<string>(i);

    private int Stelle(int i)
    {
        // The unsigned cast catches negatives too: -1 becomes 4294967295, which is never below the
        // length.
        if ((uint)i >= (uint)_spalten.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(i), i, $"Die Zeile hat {_spalten.Length} Spalten.");
        }

        return i;
    }

    private T Wert<T>(int i)
    {
        var wert = _werte[Stelle(i)];
        switch (wert)
        {
            // A value that already is T, or derives from it, is returned without conversion.
            case T t:
                return t;
            // NULL never converts to a default. Callers must check IsDBNull first.
            case null:
                // Indexing _spalten with i is valid only because Stelle(i) above has already
                // checked it.
                throw new InvalidCastException("Die Spalte „" + _spalten[i].Name + "“ ist NULL.");
            // Converts with the invariant culture, e.g. a stored int 5 read through GetInt64 gives
            // 5L. A stored int 300 read through GetByte throws OverflowException. Conversion to
            // string is excluded, so GetString on a non-string value throws instead of formatting
            // it.
            case IConvertible iv when typeof(T) != typeof(string):
                return (T)iv.ToType(typeof(T), CultureInfo.InvariantCulture);
            default:
                throw new InvalidCastException(
                    "Der Wert der Spalte „" + _spalten[i].Name + "“ ist " + wert.GetType().Name + ", nicht " + typeof(T).Name + ".");
        }
    }

    private static long Kopiere<T>(T[] quelle, long ab, T[]? ziel, int zielAb, int laenge)
    {
        // With no target buffer, only the full length of the source is reported, and nothing is
        // copied.
        if (ziel is null)
        {
            return quelle.Length;
        }

        // Copies whatever is left after the offset, capped at the requested length. With 10 source
        // items and length 5, offset 8 copies 2 and offset 12 copies 0. A negative length makes
        // Math.Clamp throw ArgumentException.
        int n = (int)Math.Clamp(quelle.Length - ab, 0, laenge);
        // Array.Copy throws if the target has no room for n items from zielAb.
        Array.Copy(quelle, ab, ziel, zielAb, n);
        return n;
    }
}
