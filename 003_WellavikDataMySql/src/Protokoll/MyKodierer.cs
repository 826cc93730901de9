/*
 * Builds the parameter section of a binary prepared-statement execute: a flag byte and an
 * iteration count, then a null bitmap, one type pair per placeholder, and the encoded values.
 * stellen maps each placeholder to an entry in the parameter list. Values are converted first,
 * then typed, then written. Values larger than langdeckel stay out of the block and go to
 * MyWerteblock.Lang with their placeholder index.
 */
namespace Wellavik.Data.MySql.Protokoll;

using System;
using System.Collections.Generic;
using System.Globalization;

// Der gebaute Wertesteuerblock und die gesondert zu sendenden langen Daten.
internal sealed class MyWerteblock
{
    public MyWerteblock(byte[] rumpf, List<(int Nummer, ReadOnlyMemory<byte> Inhalt)> lang)
    {
        Rumpf = rumpf;
        Lang = lang;
    }

    public byte[] Rumpf { get; }
    /// <summary>
    /// Each Nummer is the placeholder position, not the index into the parameter list.
    /// </summary>
    public List<(int Nummer, ReadOnlyMemory<byte> Inhalt)> Lang { get; }
}

// Kodiert die Parameter eines vorbereiteten Statements im Binaerprotokoll.
internal static partial class MyKodierer
{
    private const byte Tiny = 1, Short = 2, Long = 3, Float = 4, Double = 5, Null = 6,
        Date = 10, Time = 11, DateTime = 12, NewDecimal = 246, Blob = 252, VarString = 253, String = 254;
    /// <summary>
    /// Set in the second byte of a type pair for unsigned types.
    /// </summary>
    private const byte OhneVorzeichen = 0x80;

    // Der Block: Null-Bitmap, Typen je Stelle, dann die Werte; lange Werte gehen gesondert.
    public static MyWerteblock Baue(IReadOnlyList<MySqlParameter> liste, int[] stellen, MySqlGuidFormat format, int langdeckel)
    {
        var lang = new List<(int, ReadOnlyMemory<byte>)>();
        using var s = new MySchreiber();

        // Flag byte 0 and iteration count 1; with no placeholders these two fields make up the
        // whole block.
        s.Byte(0).UInt32(1);
        int anzahl = stellen.Length;
        if (anzahl is 0)
            return new MyWerteblock(s.Inhalt.ToArray(), lang);

        var werte = new object?[anzahl];
        for (int i = 0; i < anzahl; i++)
        {
            MySqlParameter p = liste[stellen[i]];
            // Output parameters send no value and are marked null.
            werte[i] = p.Direction == System.Data.ParameterDirection.Output ? null : Wert(p);
        }

        int nullstelle = s.Laenge;
        // One bit per placeholder, rounded up to whole bytes: 10 placeholders need 2 bytes, and
        // placeholder 9 sets bit 1 of byte 1.
        s.Nullen((anzahl + 7) / 8);
        for (int i = 0; i < anzahl; i++)
            if (werte[i] is null)
                s.Setze(nullstelle + i / 8, (byte)(1 << (i % 8)));

        s.Byte(1); // new_params_bound_flag(1)
        // Every placeholder gets a type, including nulls and long values, which keep their Blob or
        // VarString type.
        for (int i = 0; i < anzahl; i++)
        {
            (byte sorte, byte vorzeichen) = Typ(werte[i]);
            s.Byte(sorte).Byte(vorzeichen);
        }

        for (int i = 0; i < anzahl; i++)
        {
            object? wert = werte[i];
            if (wert is null)
                continue;

            // Null values have no bytes here; long values are left out of the block and queued
            // with their position.
            if (LangeDaten(wert, langdeckel, out ReadOnlyMemory<byte> gross))
            {
                lang.Add((i, gross));
                continue;
            }

            Schreibe(s, wert);
        }

        return new MyWerteblock(s.Inhalt.ToArray(), lang);
    }

    // Enum-Werte gehen als Text, wenn der Parameter als Text gesetzt ist, sonst als Zahl.
    private static object? Wert(MySqlParameter p)
        => p.Value is null or DBNull ? null
        : p.Value is Enum z && p.TypGesetzt && p.MySqlDbType is MySqlDbType.String or MySqlDbType.VarChar
            ? z.ToString()
            : p.Value is Enum e
                ? Convert.ChangeType(e, Enum.GetUnderlyingType(e.GetType()), CultureInfo.InvariantCulture)
                : p.Value is char c ? c.ToString()
                // DateTimeOffset geht als UTC.
                : p.Value is DateTimeOffset o ? o.UtcDateTime
                : p.Value;

    // Feldtyp und Vorzeichen-Flagge je Wert.
    private static (byte Sorte, byte Vorzeichen) Typ(object? wert)
        => wert switch
        {
            null => (Null, 0),
            bool => (Tiny, 0),
            sbyte => (Tiny, 0),
            byte => (Tiny, OhneVorzeichen),
            short => (Short, 0),
            ushort => (Short, OhneVorzeichen),
            int => (Long, 0),
            uint => (Long, OhneVorzeichen),
            long => (8, 0),
            ulong => (8, OhneVorzeichen),
            float => (Float, 0),
            double => (Double, 0),
            decimal => (NewDecimal, 0),
            string => (VarString, 0),
            byte[] or ReadOnlyMemory<byte> or Memory<byte> => (Blob, 0),
            DateOnly => (Date, 0),
            System.DateTime => (DateTime, 0),
            TimeSpan or TimeOnly => (Time, 0),
            Guid => (String, 0),
            _ => throw new NotSupportedException($"Der Parametertyp {wert.GetType().Name} wird nicht unterstützt (Tabelle in docs/umsetzung.md, „K6 Aufgabe 3“)."),
        };

    // Werte ueber dem Deckel gehen gesondert als lange Daten.
    private static bool LangeDaten(object wert, int langdeckel, out ReadOnlyMemory<byte> daten)
    {
        // The length test on strings skips byte counting: UTF-8 needs at most 3 bytes per UTF-16
        // char, so with a limit of 1000 a string of 333 chars or fewer cannot exceed it.
        daten = wert switch
        {
            string s when s.Length > langdeckel / 3 && System.Text.Encoding.UTF8.GetByteCount(s) > langdeckel => System.Text.Encoding.UTF8.GetBytes(s),
            byte[] b when b.Length > langdeckel => b,
            ReadOnlyMemory<byte> m when m.Length > langdeckel => m,
            Memory<byte> m when m.Length > langdeckel => m,
            _ => default,
        };
        // Unmatched types yield default with length 0, so they never count as long.
        return daten.Length > langdeckel;
    }

    // Ein Zeitpunkt in der kuerzesten Form: 4, 7 oder 11 Byte.
    private static void Zeitpunkt(MySchreiber s, DateTime w)
    {
        // Microseconds within the second, with sub-microsecond ticks dropped; for example, a
        // fraction of 1234567 ticks gives 123456.
        int mikro = (int)(w.Ticks % TimeSpan.TicksPerSecond / TimeSpan.TicksPerMicrosecond);
        // 11 bytes with microseconds, otherwise 7 if there is any time of day, otherwise 4 for a
        // midnight value; the length byte comes before this content.
        byte laenge = mikro != 0 ? (byte)11 : w.Hour != 0 || w.Minute != 0 || w.Second != 0 ? (byte)7 : (byte)4;
        s.Byte(laenge).UInt16((ushort)w.Year).Byte((byte)w.Month).Byte((byte)w.Day);
        if (laenge > 4)
        {
            s.Byte((byte)w.Hour).Byte((byte)w.Minute).Byte((byte)w.Second);
            if (laenge > 7) s.UInt32((uint)mikro);
        }
    }

    // Eine Zeitdauer in der Form mit 8 oder 12 Byte.
    private static void Zeit(MySchreiber s, TimeSpan w)
    {
        long ticks = w.Ticks;
        // A zero duration is written as a single length byte of 0 with no content.
        if (ticks is 0) { s.Byte(0); return; }

        bool negativ = ticks < 0;
        // long.MinValue cannot be negated, so it is encoded as long.MaxValue.
        TimeSpan abs = negativ ? TimeSpan.FromTicks(ticks == long.MinValue ? long.MaxValue : -ticks) : w;
        int mikro = (int)(abs.Ticks % TimeSpan.TicksPerSecond / TimeSpan.TicksPerMicrosecond);
        // Sign byte, then days as 32 bits, then hours, minutes and seconds; for example, -1.5 s
        // gives length 12, sign 1, days 0, 0:0:1 and 500000 microseconds.
        s.Byte(mikro == 0 ? (byte)8 : (byte)12).Byte((byte)(negativ ? 1 : 0)).UInt32((uint)abs.Days).Byte((byte)abs.Hours).Byte((byte)abs.Minutes).Byte((byte)abs.Seconds);
        if (mikro != 0)
            s.UInt32((uint)mikro);
    }
}
