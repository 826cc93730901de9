using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>
/// Liest ein Element aus dem Wert eines Feldes im Text- oder Binärformat.
/// </summary>
internal delegate T ElementLeser<T>(PgTyp typ, bool binaer, ReadOnlySpan<byte> wert);

 /// <summary>
    /// Die Art einer Spalte.
    /// </summary>
    internal enum PgArt : byte
    {
        /// <summary>
        /// Unbekannt is 0, the default of the byte-sized enum, so an uninitialised kind reads as
        /// unknown.
        /// </summary>
        Unbekannt,
        Bool,
        Int2,
        Int4,
        Int8,
        Oid,
        Float4,
        Float8,
        Numeric,
        Text,
        Char,
        Bytea,
        Date,
        Time,
        TimeTz,
        Timestamp,
        TimestampTz,
        Interval,
        Uuid,
        Jsonb,
        Inet,
        Cidr,
        Macaddr,
        Void,
        /// <summary>
        /// Array is the last member of the byte-sized enum, so it has the highest value.
        /// </summary>
        Array,
    }
