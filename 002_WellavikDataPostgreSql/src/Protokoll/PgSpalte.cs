namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>Eine Antwortspalte, nach RowDescription. Die Spalte hält ihren <see cref="Typ"/> (welche Umformung gilt)
/// und, soweit nachgeschlagen, ihre Katalogdaten (<see cref="Katalog"/>).</summary>
internal sealed class PgSpalte
{
    public PgSpalte(
        string name, uint tabellenOid, short spaltennummer,
        uint typOid, short typlaenge, int typmodifikator, bool binaer)
    {
        Name = name;
        TabellenOid = tabellenOid;
        Spaltennummer = spaltennummer;
        TypOid = typOid;
        Typlaenge = typlaenge;
        Typmodifikator = typmodifikator;
        Binaer = binaer;
        // Looked up once at construction from the type OID; the OID is also kept for display.
        Typ = PgTypen.Finde(typOid);
    }

    // Die RowDescription-Felder in Nachrichtenfolge.
    public string Name { get; }
    public uint TabellenOid { get; }
    public short Spaltennummer { get; }
    public uint TypOid { get; }
    public short Typlaenge { get; }
    public int Typmodifikator { get; }
    /// <summary>
    /// True means the column's values arrive in binary format, not text.
    /// </summary>
    public bool Binaer { get; }

    /// <summary>Welche Umformung gilt, aus der Typ-OID.</summary>
    public PgTyp Typ { get; }

    /// <summary>Die Katalogdaten der Spalte, soweit nachgeschlagen.</summary>
    public PgKatalogspalte? Katalog { get; set; }

    /// <summary>Der Anzeigename des Typs.</summary>
    public string Typname => PgTypen.Anzeigename(Typ, TypOid, Typmodifikator);
}
