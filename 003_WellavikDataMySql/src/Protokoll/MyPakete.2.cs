using System.Buffers.Binary;

namespace Wellavik.Data.MySql.Protokoll;

/// <summary>
/// Die Pakete des Protokolls: OK, EOF, Fehler und Sitzungsstatus, gelesen über wörtlich geprüfte Längen.
/// </summary>
internal static class MyPakete
{
    public const byte Ok = 0x00;
    public const byte Eof = 0xFE;
    public const byte Err = 0xFF;
    public const byte MehrDaten = 0x01;
    public const byte LokaleDatei = 0xFB;

    /// <summary>
    /// Der Deckel für Fehlermeldungen und Texte eines OK-Pakets.
    /// </summary>
    public const int Textdeckel = 64 * 1024;

    /// <summary>
    /// Der Deckel für die Sitzungsangaben eines OK-Pakets; grössere werden übergangen.
    /// </summary>
    public const int Sitzungsdeckel = 64 * 1024;

    /// <summary>
    /// Ob ein Paket ein EOF-Paket ist: es beginnt mit 0xFE und ist kürzer als ein volles Paket.
    /// </summary>
    public static bool IstEnde(ReadOnlySpan<byte> inhalt) =>
        inhalt.Length > 0 && inhalt[0] == 0xFE && inhalt.Length < MyLeitung.Hoechstlaenge;

    public static MyOk LiesOk(ReadOnlySpan<byte> inhalt, MyFaehigkeit faehigkeiten)
    {
        var p = new MyLeser(inhalt, "OK");
        var kennzeichen = p.Byte();
        // 0xFE is also accepted as the header of an OK packet sent in place of an EOF.
        if (kennzeichen != Ok && kennzeichen != Eof)
            throw MyFehler.Unlesbar($"ein OK-Paket beginnt mit 0x{kennzeichen:X2}");
        var zeilen = p.LaengeKodiert();
        var kennung = p.LaengeKodiert();
        var status = (MyStatus)p.UInt16();
        var warnungen = p.UInt16();
        var schema = string.Empty;
        byte[]? sitzung = null;
        if ((faehigkeiten & MyFaehigkeit.Sitzungsverfolgung) != 0)
        {
            // unter der Sitzungsverfolgung folgt ein längenkodierter Text.
            if (p.Rest > 0) schema = p.TextLaengeKodiert(Sitzungsdeckel);
            // danach die Sitzungsangaben; zu grosse werden übergangen.
            if ((status & MyStatus.SitzungGeaendert) != 0 && p.Rest > 0)
            {
                var roh = p.BytesLaengeKodiert();
                // Session data over 64 KB is read past but dropped, so the packet is still
                // consumed to its end.
                sitzung = roh.Length <= Sitzungsdeckel ? roh.ToArray() : null;
            }
        }
        else
        {
            // sonst ist der Rest des Pakets der Text.
            schema = p.RestText(Sitzungsdeckel);
        }
        return new MyOk(zeilen, kennung, status, warnungen, schema, sitzung);
    }

    /// <summary>
    /// Sucht in den Sitzungsangaben eines OK-Pakets den Wechsel des Schemas (Eintrag der Art 1).
    /// </summary>
    /// <returns>
    /// Das neue Schema, oder <c>null</c>, wenn die Angaben keinen Schemawechsel enthalten.</returns>
    public static string? SchemaAusSitzungsstatus(ReadOnlySpan<byte> roh)
    {
        var p = new MyLeser(roh, "Sitzungsstatus");
        string? schema = null;
        for (var anzahl = 0; p.Rest > 0; anzahl++)
        {
            // Bounds the loop over entries in case of a malformed session state, each entry taking
            // at least two bytes.
            if (anzahl > 10000)
                throw MyFehler.Unlesbar("mehr als 10000 Einträge im Sitzungsstatus");
            var art = p.Byte();
            var inhalt = p.BytesLaengeKodiert();
            // Art 1: Wechsel des Schemas.
            if (art == 1)
            {
                var paar = new MyLeser(inhalt, "Sitzungsstatus/Schema");
                schema = paar.TextLaengeKodiert(Sitzungsdeckel);
            }
        }
        return schema;
    }

    /// <summary>
    /// Liest ein EOF-Paket: Zahl der Warnungen und Status.
    /// </summary>
    public static (int Warnungen, MyStatus Status) LiesEof(ReadOnlySpan<byte> inhalt)
    {
        var p = new MyLeser(inhalt, "EOF");
        if (p.Byte() != Eof) throw MyFehler.Unlesbar("ein EOF-Paket beginnt nicht mit 0xFE");
        var warnungen = p.UInt16();
        var status = (MyStatus)p.UInt16();
        return (warnungen, status);
    }

    /// <summary>
    /// Liest ein Fehlerpaket: Fehlernummer, den SQL-Status, sofern mit <c>#</c> eingeleitet, und die Meldung.
    /// </summary>
    public static MySqlException LiesFehler(ReadOnlySpan<byte> inhalt)
    {
        var p = new MyLeser(inhalt, "ERR");
        if (p.Byte() != Err) throw MyFehler.Unlesbar("ein ERR-Paket beginnt nicht mit 0xFF");
        var nummer = p.UInt16();
        string? status = null;
        // The SQL state is read only when at least '#' plus 5 bytes remain; otherwise everything
        // after the error number is the message.
        if (p.Rest >= 6 && p.Spitze() == 35)
        {
            p.Byte(); // '#'
            status = MyLeser.Text(p.Bytes(5), 5);
        }
        var meldung = p.RestText(Textdeckel);
        return new MySqlException(nummer, status, meldung);
    }
}
