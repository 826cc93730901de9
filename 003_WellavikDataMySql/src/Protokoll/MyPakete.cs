namespace Wellavik.Data.MySql.Protokoll;

/// <summary>
/// Die OK-, EOF- und ERR-Pakete und den Sitzungsstatus lesen.
/// </summary>
internal static class MyPakete
{
    /// <summary>Das erste Byte eines OK-Pakets.</summary>
    public const byte Ok = 0x00;

    /// <summary>Das erste Byte eines EOF-Pakets.</summary>
    public const byte Eof = 0xfe;

    /// <summary>Das erste Byte eines ERR-Pakets.</summary>
    public const byte Err = 0xff;

    public const byte MehrDaten = 0x01;

    /// <summary>Das erste Byte der Bitte des Servers um eine lokale Datei.</summary>
    public const byte LokaleDatei = 0xfb;

    /// <summary>Das erste Byte eines AuthSwitchRequest in der Anmeldung.</summary>
    public const byte KennungVerfahrenswechsel = 0xfe;

    /// <summary>Die Länge, auf die Texte aus diesen Paketen gekürzt werden.</summary>
    public const int Textdeckel = 65_536;

    /// <summary>Die grösste Länge des übernommenen Sitzungsstatus; ein längerer wird verworfen.</summary>
    public const int Sitzungsdeckel = 65_536;

    /// <summary>
    /// Ob der Inhalt ein abschliessendes Paket ist: vorne 0xFE und kürzer als ein volles Paket.
    /// </summary>
    public static bool IstEnde(ReadOnlySpan<byte> inhalt)
        => inhalt.Length > 0 && inhalt[0] == Eof && inhalt.Length < MyLeitung.Hoechstlaenge;

    /// <summary>
    /// Ein OK-Paket lesen; bei Sitzungsverfolgung samt Info-Text und Sitzungsstatus.
    /// </summary>
    public static MyOk LiesOk(ReadOnlySpan<byte> inhalt, MyFaehigkeit faehigkeiten)
    {
        var leser = new MyLeser(inhalt, "OK");
        var typ = leser.Byte();

        // 0xFE is accepted as well because an OK packet that ends a result set can start with it.
        if (typ is not (Ok or Eof))
        {
            throw MyFehler.Unlesbar($"ein OK-Paket beginnt mit 0x{typ:X2}");
        }

        var zeilen = leser.LaengeKodiert();
        var id = leser.LaengeKodiert();
        // The OK packet holds the status before the warnings, while EOF holds them the other way
        // round.
        var status = (MyStatus)leser.UInt16();
        var warnungen = leser.UInt16();
        var info = string.Empty;
        byte[]? sitzung = null;

        if ((faehigkeiten & MyFaehigkeit.Sitzungsverfolgung) != 0)
        {
            // The info text may be missing entirely when nothing follows.
            if (leser.Rest > 0)
            {
                info = leser.TextLaengeKodiert(Textdeckel);
            }

            // Den Sitzungsstatus nur übernehmen, wenn er den Deckel nicht übersteigt.
            if ((status & MyStatus.SitzungGeaendert) != 0 && leser.Rest > 0)
            {
                var sitzungsstatus = leser.BytesLaengeKodiert();
                // An oversized state is still consumed but dropped instead of failing.
                sitzung = sitzungsstatus.Length <= Sitzungsdeckel ? sitzungsstatus.ToArray() : null;
            }
        }
        else
        {
            // Without session tracking, the whole remainder is the info text.
            info = leser.RestText(Textdeckel);
        }

        return new MyOk(zeilen, id, status, warnungen, info, sitzung);
    }

    /// <summary>Warnungen und Status aus einem EOF-Paket lesen.</summary>
    public static (int Warnungen, MyStatus Status) LiesEof(ReadOnlySpan<byte> inhalt)
    {
        var leser = new MyLeser(inhalt, "EOF");

        if (leser.Byte() != Eof)
        {
            throw MyFehler.Unlesbar("ein EOF-Paket beginnt nicht mit 0xFE");
        }

        var warnungen = leser.UInt16();
        var status = (MyStatus)leser.UInt16();
        return ((int)warnungen, status);
    }

    /// <summary>
    /// Ein ERR-Paket in eine <see cref="MySqlException"/> übersetzen: zwei Byte Fehlernummer,
    /// wahlweise „#“ mit fünf Zeichen SQL-Status, dann der Text.
    /// </summary>
    public static MySqlException LiesFehler(ReadOnlySpan<byte> inhalt)
    {
        var leser = new MyLeser(inhalt, "ERR");

        if (leser.Byte() != Err)
        {
            throw MyFehler.Unlesbar("ein ERR-Paket beginnt nicht mit 0xFF");
        }

        var nummer = leser.UInt16();
        string? stand = null;

        // "#" plus five characters needs six bytes; otherwise everything after the number is the
        // text.
        if (leser.Rest >= 6 && leser.Spitze() == (byte)'#')
        {
            leser.Byte();
            stand = MyLeser.Text(leser.Bytes(5), 5);
        }

        return new MySqlException((int)nummer, stand, leser.RestText(Textdeckel));
    }

    /// <summary>
    /// Das zuletzt gemeldete Schema aus dem rohen Sitzungsstatus, sonst <see langword="null"/>.
    /// </summary>
    public static string? SchemaAusSitzungsstatus(ReadOnlySpan<byte> roh)
    {
        var leser = new MyLeser(roh, "Sitzungsstatus");
        string? ergebnis = null;
        var gesehen = 0;

        while (leser.Rest > 0)
        {
            // Caps the number of entries read from one state.
            if (gesehen++ > 10_000)
            {
                throw MyFehler.Unlesbar("mehr als 10000 Einträge im Sitzungsstatus");
            }

            var art = leser.Byte();
            var inhalt = leser.BytesLaengeKodiert();

            // Type 1 carries the schema; a later entry overrides an earlier one, so the last one
            // reported wins.
            if (art == 1)
            {
                // The entry's content holds the name with its own length prefix.
                var einzel = new MyLeser(inhalt, "Sitzungsstatus/Schema");
                ergebnis = einzel.TextLaengeKodiert(Textdeckel);
            }
        }

        return ergebnis;
    }
}
