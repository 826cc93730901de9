/*
 * Public enum naming PostgreSQL data types, grouped by comments into scalar, string, binary,
 * date/time, UUID/JSON/XML/network, OID and array categories. Explicit values run consecutively
 * from 0 to 27, while Array alone takes int.MinValue, far outside that range.
 */
using System;

namespace Wellavik.Data.PostgreSql
{
    /// <summary>
    /// PostgreSQL-Datentypen.
    /// </summary>
    public enum PgDbType
    {
        // --- Skalare Typen -------------------------------------------------
        Unknown = 0,
        Boolean = 1,
        Smallint = 2,
        Integer = 3,
        Bigint = 4,
        Real = 5,
        Double = 6,
        Numeric = 7,

        // --- Zeichenketten ------------------------------------------------
        Text = 8,
        Varchar = 9,
        Char = 10,
        Name = 11,
        InternalChar = 12,

        // --- Binär --------------------------------------------------------
        Bytea = 13,

        // --- Datum/Zeit ---------------------------------------------------
        Date = 14,
        Time = 15,
        TimeTz = 16,
        Timestamp = 17,
        TimestampTz = 18,
        Interval = 19,

        // --- UUID, JSON, XML, Netzwerk -------------------------------------
        Uuid = 20,
        Json = 21,
        Jsonb = 22,
        Xml = 23,
        Inet = 24,
        Cidr = 25,
        /// <summary>
        /// Members carry explicit numbers, so an added member needs one not yet used; after Oid at
        /// 27 the next consecutive value is 28.
        /// </summary>
        MacAddr = 26,

        // --- OID -----------------------------------------------------------
        Oid = 27,

        // --- Arrays ----------------------------------------------------------
        Array = int.MinValue,
    }
}
