/*
 * Holds the data needed to rebuild a session under feature id 1. This covers the starting
 * database, language and collation, the state entries passed to LiesBestaetigung, and the later
 * SESSIONSTATE changes together with their sequence numbers. MerkeAnfang records the starting
 * environment, LiesZustand merges changes, and Wiederanmeldung serializes both sets into one
 * feature block. Zuruecksetzen drops the changes but keeps the initial entries. Each entry is
 * indexed by its one-byte state id, so every array has one slot per id.
 */
using System.Buffers.Binary;

namespace Wellavik.Data.Tds.Protokoll;

/// <summary>
/// Verwaltet die Daten für die Wiederherstellung der Sitzung über das
/// Feature 0x01: Datenbank, Sortierung, Sprache und die vom Server gemeldeten
/// Einträge des Sitzungszustands.
/// </summary>
internal sealed class TdsWiederherstellung
{
    public const byte Feature = 1;
    /// <summary>
    /// Entries with state id 254 are skipped when reading, so they are never stored or sent.
    /// </summary>
    const byte Grund = 254;

    readonly byte[][] _anfang = new byte[256][];
    readonly byte[][] _aenderung = new byte[256][];
    /// <summary>
    /// Sequence number of the last stored change for each id; an older update for that id is
    /// ignored.
    /// </summary>
    readonly uint[] _folge = new uint[256];
    string _datenbank = string.Empty;
    string _sprache = string.Empty;
    byte[] _sortierung = [];

    /// <summary>
    /// Meldet, ob der letzte <c>SESSIONSTATE</c> die Sitzung als
    /// wiederherstellbar gekennzeichnet hat.
    /// </summary>
    public bool Wiederherstellbar { get; private set; } = true;

    /// <summary>
    /// Allererste Anmeldung ohne gemerkten Vorgänger.
    /// </summary>
    public static byte[] ErsteAnmeldung => [1, 0, 0, 0, 0];

    /// <summary>
    /// No sequence numbers are passed here, so every entry overwrites its slot.
    /// </summary>
    public void LiesBestaetigung(ReadOnlySpan<byte> daten) =>
        LiesEintraege(daten, _anfang, null, 0);

    public void LiesZustand(ReadOnlySpan<byte> daten)
    {
        // Needs four bytes of sequence number and one status byte before any entries.
        if (daten.Length < 5)
            throw TdsFehler.Unlesbar("SESSIONSTATE kürzer als Folgenummer und Status");

        var folge = BinaryPrimitives.ReadUInt32LittleEndian(daten);
        // Only bit 0 of the status byte decides whether the session is marked recoverable.
        Wiederherstellbar = (daten[4] & 1) != 0;
        LiesEintraege(daten[5..], _aenderung, _folge, folge);
    }

    static void LiesEintraege(
        ReadOnlySpan<byte> daten,
        byte[][] ziel,
        uint[]? folgen,
        uint folge)
    {
        var anfang = 0;
        // Each entry is an id byte, a length byte and then data; a length byte of 0xFF means a
        // four-byte little-endian length follows. For example, 05 02 AA BB stores AA BB under id
        // 5.
        while (anfang < daten.Length)
        {
            if (daten.Length - anfang < 2)
                throw TdsFehler.Unlesbar("Eintrag des Sitzungszustands ohne Länge");

            var art = daten[anfang];
            int laenge = daten[anfang + 1];
            anfang += 2;
            if (laenge == 0xFF)
            {
                if (daten.Length - anfang < 4)
                    throw TdsFehler.Unlesbar("Eintrag des Sitzungszustands ohne lange Länge");

                laenge = BinaryPrimitives.ReadInt32LittleEndian(daten[anfang..]);
                anfang += 4;
            }

            // Rejects negative long lengths, and any length that would run past the token, before
            // slicing.
            if (laenge < 0 || laenge > daten.Length - anfang)
                throw TdsFehler.Unlesbar("Eintrag des Sitzungszustands länger als das Token");

            // Equal sequence numbers also overwrite, so when one token repeats an id, the last
            // entry wins.
            if (art != Grund && (folgen is null || folge >= folgen[art]))
            {
                // ToArray copies the bytes, so the stored value does not depend on the caller's
                // buffer.
                ziel[art] = daten.Slice(anfang, laenge).ToArray();
                if (folgen is not null)
                    folgen[art] = folge;
            }

            anfang += laenge;
        }
    }

    public void MerkeAnfang(TdsSitzung sitzung)
    {
        _datenbank = sitzung.Datenbank;
        _sprache = sitzung.Sprache;
        _sortierung = sitzung.Sortierung;
    }

    public void Zuruecksetzen()
    {
        // The initial entries are kept; only the changes and their sequence numbers are cleared,
        // so a later change with any sequence number is accepted again.
        Array.Clear(_aenderung);
        Array.Clear(_folge);
        // Ein vom Server aufgehobener Zustand ist kein bekannter Fehlschlag.
        Wiederherstellbar = true;
    }

    /// <summary>
    /// Baut den Datenblock der Wiederanmeldung aus der Anfangsumgebung und den
    /// Änderungen. Unveränderte Werte bleiben im zweiten Block leer.
    /// </summary>
    public byte[] Wiederanmeldung(TdsSitzung sitzung)
    {
        // Layout is the feature byte, a four-byte length, the initial block, and then the change
        // block.
        using var puffer = new MemoryStream();
        Span<byte> laenge = stackalloc byte[4];
        puffer.WriteByte(Feature);
        // Zeroed placeholder for the total length, patched after both blocks are written.
        puffer.Write(laenge);

        Block(
            puffer,
            _datenbank,
            _sortierung,
            _sprache,
            _anfang);
        // Database, collation and language are written only when they differ from the remembered
        // start; otherwise they are written as empty values.
        Block(
            puffer,
            sitzung.Datenbank == _datenbank ? string.Empty : sitzung.Datenbank,
            sitzung.Sortierung.AsSpan().SequenceEqual(_sortierung)
                ? Array.Empty<byte>()
                : sitzung.Sortierung,
            sitzung.Sprache == _sprache ? string.Empty : sitzung.Sprache,
            _aenderung);

        var daten = puffer.ToArray();
        // The length leaves out the feature byte and the length field itself, which together are
        // five bytes.
        BinaryPrimitives.WriteInt32LittleEndian(daten.AsSpan(1), daten.Length - 5);
        return daten;
    }

    static void Block(
        MemoryStream puffer,
        string datenbank,
        byte[] sortierung,
        string sprache,
        byte[][] eintraege)
    {
        void Name(MemoryStream l, string name)
        {
            // Names are cut to 255 characters so the count fits in one byte; that byte counts
            // characters, and UTF-16 writes two bytes for each.
            var text = name.Length > 255 ? name[..255] : name;
            l.WriteByte(checked((byte)text.Length));
            var roh = System.Text.Encoding.Unicode.GetBytes(text);
            l.Write(roh);
        }

        var anfang = puffer.Position;
        Span<byte> laenge = stackalloc byte[4];
        puffer.Write(laenge);
        Name(puffer, datenbank);
        puffer.WriteByte((byte)sortierung.Length);
        puffer.Write(sortierung);
        Name(puffer, sprache);

        for (var art = 0; art < eintraege.Length; art++)
        {
            var wert = eintraege[art];
            if (wert is null)
                continue;

            puffer.WriteByte(checked((byte)art));
            // Values shorter than 255 bytes get a one-byte length; longer ones use the 0xFF marker
            // plus four bytes, which is the same form LiesEintraege reads.
            if (wert.Length < 0xFF)
            {
                puffer.WriteByte(checked((byte)wert.Length));
            }
            else
            {
                puffer.WriteByte(0xFF);
                BinaryPrimitives.WriteInt32LittleEndian(laenge, wert.Length);
                puffer.Write(laenge);
            }

            puffer.Write(wert);
        }

        // The block length leaves out its own four-byte field; the stream is rewound to patch it
        // and then moved back to the end.
        var ende = puffer.Position;
        BinaryPrimitives.WriteInt32LittleEndian(
            laenge,
            checked((int)(ende - anfang - 4)));
        puffer.Position = anfang;
        puffer.Write(laenge);
        puffer.Position = ende;
    }
}
