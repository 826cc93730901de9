/*
 * Prepares a table-valued parameter for sending over TDS. Plane derives one column parameter and
 * one type choice per column from a DataTable, a DbDataReader or a sequence of TdsDataRecord;
 * SchreibeTypinfo then writes the TVP type info and SchreibeZeilen writes the rows. For a
 * sequence, Plane already advances to the first row to read its metadata and keeps that enumerator
 * open, so SchreibeZeilen continues from that row and writes the sequence's rows only once.
 * DataTable and reader rows are read only at write time, and the reader is consumed by it.
 */
using System.Collections;
using System.Data;
using System.Data.Common;

namespace Wellavik.Data.Tds.Protokoll;

/// <summary>Ein Tabellenwert, vorbereitet zum Senden: erst die geplanten Spalten im Typ, dann die Zeilen.</summary>
internal sealed class TdsTabellenwert
{
    private const byte Tvp = 0xF3;                  // [MS-TDS] §2.2.5.5.3 TYPE_INFO: TVPTYPE
    private const int Spaltendeckel = 1024;         // [MS-TDS] §2.2.5.5.4: „no more than 1,024“

    private readonly TdsParameter _parameter;
    /// <summary>
    /// Parallel to _wahlen by index; during SchreibeZeilen each entry also carries the current cell
    /// value, overwritten cell by cell.
    /// </summary>
    private readonly TdsParameter[] _spalten;
    private readonly TdsTypWahl[] _wahlen;
    // Bei einer Folge die bereits auf der ersten Zeile stehende Aufzählung; nach dem Schreiben null.
    private IEnumerator<TdsDataRecord>? _folge;

    private TdsTabellenwert(TdsParameter parameter, TdsUdtName name, TdsParameter[] spalten, TdsTypWahl[] wahlen, IEnumerator<TdsDataRecord>? folge)
    {
        _parameter = parameter;
        _spalten = spalten;
        _wahlen = wahlen;
        _folge = folge;
        Name = name;
    }

    public TdsUdtName Name { get; }
    /// <summary>
    /// True for a null or DBNull value and for an empty sequence; the type info then carries the
    /// null token instead of column metadata.
    /// </summary>
    public bool Leer => _spalten.Length == 0;

    /// <summary>
    /// Plant den Wert: bei <c>DataTable</c> und <c>DbDataReader</c> ergeben sich die Spalten aus deren Aufbau,
    /// bei einer Folge von <c>TdsDataRecord</c> aus den Metadaten der ersten Zeile.
    /// </summary>
    public static TdsTabellenwert Plane(TdsParameter p, System.Text.Encoding zeichensatz)
    {
        // Without a TypeName all three parts stay empty and are written as empty strings.
        var name = new TdsUdtName(string.Empty, string.Empty, string.Empty);
        if (!string.IsNullOrWhiteSpace(p.TypeName))
        {
            // Zerlege is asked for at most three parts and a null result is rejected; with two
            // parts, e.g. "dbo" and "Liste", Schema becomes dbo and Name Liste.
            var teile = TdsNamen.Zerlege(p.TypeName, 3) ?? throw TdsWerteSchreiber.Fehler(p, $"der Tabellentyp „{p.TypeName}“ ist ungültig (Typ, Schema.Typ oder Datenbank.Schema.Typ)");
            name = teile.Length switch
            {
                1 => name with { Name = teile[0] },
                2 => name with { Schema = teile[0], Name = teile[1] },
                _ => new TdsUdtName(teile[0], teile[1], teile[2]),
            };
        }

        IEnumerator<TdsDataRecord>? folge = null;
        TdsParameter[] spalten = p.Value is null or DBNull ? [] : p.Value switch
        {
            DataTable tabelle => AusTabelle(p, tabelle),
            DbDataReader leser => AusLeser(p, leser),
            IEnumerable<TdsDataRecord> feld => AusFolge(p, feld, out folge),
            _ => throw TdsWerteSchreiber.Fehler(p, "ein Tabellenwert ist eine DataTable, eine Folge von TdsDataRecord oder ein DbDataReader, nicht " + p.Value.GetType().Name),
        };

        // Over 1024 columns always fails, while zero columns fails only for a DataTable or reader;
        // an empty sequence or a null value passes with zero columns and is written as an empty
        // table value.
        if (spalten.Length is (0 or > Spaltendeckel) and var anzahl && (anzahl > 0 || p.Value is DataTable or DbDataReader))
        {
            throw TdsWerteSchreiber.Fehler(p, $"ein Tabellenwert hat 1 bis {Spaltendeckel} Spalten, nicht {anzahl}");
        }

        var wahlen = new TdsTypWahl[spalten.Length];
        for (var i = 0; i < spalten.Length; i++)
        {
            // Each choice is made once here and used for both the metadata and every value of that
            // column, so the two stay consistent.
            wahlen[i] = TdsWerteSchreiber.Bestimme(spalten[i], zeichensatz);
        }

        return new(p, name, spalten, wahlen, folge);
    }

    /// <summary>Die Spalten einer <see cref="DataTable"/>, je <see cref="DataColumn.DataType"/>.</summary>
    private static TdsParameter[] AusTabelle(TdsParameter p, DataTable tabelle)
    {
        var spalten = new TdsParameter[tabelle.Columns.Count];
        for (var s = 0; s < spalten.Length; s++)
        {
            var spalte = tabelle.Columns[s];
            var typ = Typ(p, spalte.DataType, spalte.ColumnName);
            // Die Skalierung einer Dezimalspalte ist die größte ihrer nicht gelöschten Zeilen.
            byte skalierung = 0;
            // A DataColumn carries no scale, so it is taken from the data: values 1.5 and 2.125
            // give scale 3. Deleted rows are skipped here as in SchreibeZeilen, and their current
            // values could not be read anyway.
            if (typ == TdsType.Decimal)
            {
                foreach (DataRow zeile in tabelle.Rows)
                {
                    if (zeile.RowState != DataRowState.Deleted && zeile[s] is decimal d)
                    {
                        skalierung = Math.Max(skalierung, d.Scale);
                    }
                }
            }

            // DataTable columns always get precision 38; an unlimited MaxLength of -1 stays -1
            // through Spalte.
            spalten[s] = Spalte(p, spalte.ColumnName, typ, spalte.MaxLength, 38, skalierung);
        }

        return spalten;
    }

    /// <summary>Die Spalten einer Folge, nach den Metadaten ihrer ersten Zeile; eine leere Folge hat keine.</summary>
    private static TdsParameter[] AusFolge(TdsParameter p, IEnumerable<TdsDataRecord> feld, out IEnumerator<TdsDataRecord>? folge)
    {
        // The enumerator is kept, standing on the first row, and handed to the instance; only an
        // empty sequence is disposed here.
        folge = feld.GetEnumerator();
        if (!folge.MoveNext())
        {
            folge.Dispose();
            folge = null;
            return [];
        }

        var erste = folge.Current ?? throw TdsWerteSchreiber.Fehler(p, "die Folge enthält eine Zeile null");
        var spalten = new TdsParameter[erste.FieldCount];
        for (var s = 0; s < spalten.Length; s++)
        {
            var meta = erste.GetTdsMetaData(s);
            // Only the first row's metadata shapes the columns; later rows are checked solely by
            // their field count.
            spalten[s] = Spalte(p, meta.Name, meta.TdsType, meta.MaxLength, meta.Precision, meta.Scale);
        }

        return spalten;
    }

    /// <summary><see cref="TdsType"/> je Spaltentyp.</summary>
    private static TdsType Typ(TdsParameter p, Type typ, string spalte) => Type.GetTypeCode(typ) switch
    {
        TypeCode.Char or TypeCode.String => TdsType.NVarChar,
        TypeCode.Boolean => TdsType.Bit,
        TypeCode.Byte => TdsType.TinyInt,
        TypeCode.Int16 => TdsType.SmallInt,
        TypeCode.Int32 => TdsType.Int,
        TypeCode.Int64 => TdsType.BigInt,
        TypeCode.Single => TdsType.Real,
        TypeCode.Double => TdsType.Float,
        TypeCode.Decimal => TdsType.Decimal,
        TypeCode.DateTime => TdsType.DateTime2,
        _ when typ == typeof(byte[]) => TdsType.VarBinary,
        _ when typ == typeof(Guid) => TdsType.UniqueIdentifier,
        _ when typ == typeof(DateTimeOffset) => TdsType.DateTimeOffset,
        _ when typ == typeof(TimeSpan) => TdsType.Time,
        _ when typ == typeof(char[]) => TdsType.NVarChar,
        _ => throw TdsWerteSchreiber.Fehler(p, $"die Spalte „{spalte}“ hat den Typ {typ.Name} ohne SQL-Server-Entsprechung"),
    };

    /// <summary>Eine geplante Spalte; eine Länge außerhalb der Grenzen des Typs wird als <c>-1</c> geplant.</summary>
    private static TdsParameter Spalte(TdsParameter p, string name, TdsType typ, long laenge, byte genauigkeit, byte skalierung) => new($"{TdsWerteSchreiber.Name(p)}.{name}", typ)
    {
        Size = typ is TdsType.Binary or TdsType.Char or TdsType.NChar or TdsType.NVarChar or TdsType.VarBinary or TdsType.VarChar
            ? laenge is (> 0 and var l) && l <= (typ is TdsType.NChar or TdsType.NVarChar ? 4000 : 8000) ? (int)l : -1
            : 0,
        Precision = typ == TdsType.Decimal ? genauigkeit : (byte)0,
        Scale = typ is TdsType.Decimal or TdsType.DateTime2 or TdsType.DateTimeOffset or TdsType.Time ? skalierung : (byte)0,
    };

    private static TdsParameter[] AusLeser(TdsParameter p, DbDataReader leser)
    {
        var schema = leser.GetColumnSchema();
        var spalten = new TdsParameter[schema.Count];
        for (var s = 0; s < spalten.Length; s++)
        {
            var spalte = schema[s];
            var typ = Typ(p, spalte.DataType ?? leser.GetFieldType(s), spalte.ColumnName);
            // A missing ColumnSize becomes -1, meaning unlimited in Spalte. Precision is clamped
            // to 1..38 and scale to 0..38, so a reported precision of 0 becomes 1; Spalte ignores
            // precision for non-decimal types.
            spalten[s] = Spalte(p, spalte.ColumnName, typ, spalte.ColumnSize ?? -1, (byte)Math.Clamp(spalte.NumericPrecision ?? 38, 1, 38), (byte)Math.Clamp(spalte.NumericScale ?? 0, 0, 38));
        }

        return spalten;
    }

    /// <summary>Schreibt TVPTYPE: den Namen des Tabellentyps und die Metadaten je Spalte.</summary>
    public void SchreibeTypinfo(TdsSchreiber s, TdsSitzung sitzung)
    {
        s.Byte(Tvp);
        s.BText(Name.Datenbank);  // Datenbank, Schema und Name des Tabellentyps
        s.BText(Name.Schema);
        s.BText(Name.Name);
        // An empty table value writes 0xFFFF where the column count would stand.
        if (Leer)
        {
            s.U16(0xFFFF);  // TVP_NULL_TOKEN
        }
        else
        {
            s.U16(_spalten.Length);  // Spaltenzahl
            for (var i = 0; i < _spalten.Length; i++)
            {
                s.I32(0);  // Benutzertyp: kein alias type
                s.U16(1);  // Flags: nullable
                // Uses the same choice as Zelle, so each value is written in the type declared
                // here.
                TdsWerteSchreiber.Typinfo(s, _wahlen[i], sitzung, null);
                s.Byte(0);  // kein Spaltenname
            }
        }

        s.Byte(0);  // TVP_END_TOKEN
    }

    /// <summary>Schreibt die Zeilen, je Zeile nach einem TVP_ROW_TOKEN, abgeschlossen mit TVP_END_TOKEN.</summary>
    public void SchreibeZeilen(TdsSchreiber s, TdsSitzung sitzung)
    {
        // Writes one cell through the column's own parameter; null becomes DBNull before writing.
        void Zelle(int i, object? wert)
        {
            _spalten[i].Value = wert ?? DBNull.Value;
            TdsWerteSchreiber.Wert(s, _wahlen[i], _spalten[i], sitzung);
        }

        switch (_parameter.Value)
        {
            case DataTable tabelle:
            {
                // Nur die nicht gelöschten Zeilen
                foreach (DataRow zeile in tabelle.Rows)
                {
                    // Skips deleted rows, the same filter as the scale scan in AusTabelle.
                    if (zeile.RowState != DataRowState.Deleted)
                    {
                        s.Byte(1);  // TVP_ROW_TOKEN
                        for (var i = 0; i < _spalten.Length; i++)
                        {
                            Zelle(i, zeile[i]);
                        }
                    }
                }

                break;
            }

            case DbDataReader leser:
            {
                // Reads from the reader's current position to its end; rows already read before
                // the call are not sent.
                while (leser.Read())
                {
                    s.Byte(1);
                    for (var i = 0; i < _spalten.Length; i++)
                    {
                        Zelle(i, leser.IsDBNull(i) ? null : leser.GetValue(i));
                    }
                }

                break;
            }

            default:
            {
                // _folge is null for a null value, an empty sequence or a second call; then only
                // the end token is written.
                if (_folge is { } folge)
                {
                    // Cleared before writing so a later call cannot reach this enumerator again;
                    // using disposes it even when a row throws.
                    _folge = null;
                    using var zug = folge;
                    var zeile = 1;
                    // do-while because AusFolge already moved to the first row; MoveNext is called
                    // only after a row is written.
                    do
                    {
                        var record = zug.Current;
                        // If the first row had 3 fields and row 4 has 2, this throws "Zeile 4 hat
                        // 2 Spalten, die erste 3"; rows written before it have already gone out.
                        if (record is null || record.FieldCount != _spalten.Length)
                        {
                            throw TdsWerteSchreiber.Fehler(_parameter, $"Zeile {zeile} hat {record?.FieldCount ?? 0} Spalten, die erste {_spalten.Length}");
                        }

                        s.Byte(1);
                        for (var i = 0; i < _spalten.Length; i++)
                        {
                            Zelle(i, record.IsDBNull(i) ? null : record.GetValue(i));
                        }

                        zeile++;
                    } while (zug.MoveNext());
                }

                break;
            }
        }

        // Ends the row list even when no rows were written.
        s.Byte(0);  // TVP_END_TOKEN
    }
}
