/*
 * Parses the body of a column definition packet into an immutable column description and derives
 * from it the value kind, the CLR type and the type name that readers and the schema views use.
 * Lies reads six length-encoded texts, then a length-encoded count that must equal FesteLaenge,
 * then the fixed fields, and finally checks that nothing follows. The constructor applies the
 * MyLesart settings, so the derived type depends on the connection string options in force when
 * the packet is read.
 */
using System.Data.Common;

namespace Wellavik.Data.MySql.Protokoll;

/// <summary>
/// Beschreibung einer Ergebnisspalte aus dem Paket „Spaltendefinition“.
/// </summary>
internal sealed class MySpalte
{
    /// <summary>
    /// Länge der festen Felder: Zeichensatz (2), Spaltenlänge (4), Typ (1), Flags (2),
    /// Nachkommastellen (1) und zwei Füllbytes.
    /// </summary>
    public const int FesteLaenge = 0x0c;

    /// <summary>
    /// Private, so every instance comes from Lies; Art is assigned before ClrTyp and Typname
    /// because both are derived from it.
    /// </summary>
    private MySpalte(
        string katalog,
        string schema,
        string tabelle,
        string basistabelle,
        string name,
        string basisname,
        ushort zeichensatz,
        uint laenge,
        MyFeldtyp typ,
        MyFeldflag flags,
        byte nachkommastellen,
        MyLesart lesart)
    {
        Katalog = katalog;
        Schema = schema;
        Tabelle = tabelle;
        Basistabelle = basistabelle;
        Name = name;
        Basisname = basisname;
        Zeichensatz = zeichensatz;
        Laenge = laenge;
        Typ = typ;
        Flags = flags;
        Nachkommastellen = nachkommastellen;
        Art = MyTypen.Art(typ, flags, zeichensatz, laenge, lesart.TinyAlsBool, lesart.Char36AlsGuid);
        ClrTyp = MyTypen.ClrTyp(Art);
        Typname = MyTypen.Typname(typ, flags, Art, laenge, zeichensatz);
    }

    public string Katalog { get; }

    public string Schema { get; }

    public string Tabelle { get; }

    public string Basistabelle { get; }

    public string Name { get; }

    public string Basisname { get; }

    /// <summary>
    /// Kollationsnummer.
    /// </summary>
    public ushort Zeichensatz { get; }

    public uint Laenge { get; }

    public MyFeldtyp Typ { get; }

    public MyFeldflag Flags { get; }

    public byte Nachkommastellen { get; }

    public MyArt Art { get; }

    [System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(
        System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields
            | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicProperties
    )]
    public Type ClrTyp { get; }

    public string Typname { get; }

    /// <summary>
    /// Aus dem Paketinhalt (ohne Umschlag).
    /// </summary>
    /// <param name="inhalt">Inhalt des Pakets.</param>
    /// <param name="lesart">Einstellungen zum Deuten der Spaltentypen.</param>
    public static MySpalte Lies(ReadOnlySpan<byte> inhalt, MyLesart lesart)
    {
        MyLeser leser = new(inhalt, "Spaltendefinition");
        // The six names come in packet order, each read with the same bound of 65536 passed to the
        // reader.
        var katalog = leser.TextLaengeKodiert(65536);
        var schema = leser.TextLaengeKodiert(65536);
        var tabelle = leser.TextLaengeKodiert(65536);
        var basistabelle = leser.TextLaengeKodiert(65536);
        var name = leser.TextLaengeKodiert(65536);
        var basisname = leser.TextLaengeKodiert(65536);

        // Any count other than 12 is rejected as unreadable instead of reading the fixed fields at
        // a shifted offset.
        var festlaenge = leser.LaengeKodiert();
        if (festlaenge != FesteLaenge)
        {
            throw MyFehler.Unlesbar($"die Länge {festlaenge} der festen Felder im Paket Spaltendefinition ist nicht 12");
        }

        var zeichensatz = leser.UInt16();
        var laenge = leser.UInt32();
        var typ = (MyFeldtyp)leser.Byte();
        var flags = (MyFeldflag)leser.UInt16();
        var nachkomma = leser.Byte();
        // The two filler bytes are read and discarded so that PruefeEnde can check the packet is
        // fully consumed.
        _ = leser.UInt16();
        leser.PruefeEnde();

        return new MySpalte(katalog, schema, tabelle, basistabelle, name, basisname, zeichensatz, laenge, typ, flags, nachkomma, lesart);
    }
}

/// <summary>
/// Einstellungen zum Lesen der Spaltentypen aus der Verbindungszeichenfolge.
/// </summary>
/// <param name="TinyAlsBool">Ob ein kurzes Ganzzahlfeld als <c>bool</c> gilt.</param>
/// <param name="Char36AlsGuid">Ob ein Guid-Format eingestellt ist.</param>
internal readonly record struct MyLesart(bool TinyAlsBool, bool Char36AlsGuid)
{
    /// <summary>
    /// Char36AlsGuid is true for every GuidFormat except None.
    /// </summary>
    public static MyLesart Aus(MySqlConnectionStringBuilder e) =>
        new(e.TreatTinyAsBoolean, e.GuidFormat != MySqlGuidFormat.None);
}
