using System.Text;

namespace Wellavik.Data.Tds.Protokoll;

/// <summary>Eine Antwortspalte, nach COLMETADATA (mit TABNAME und COLINFO ergänzt).</summary>
internal sealed class TdsSpalte
{
    // Die COLMETADATA-Felder und die Typangaben (TYPE_INFO).
    public string Name { get; set; } = string.Empty;
    public TdsArt Art { get; set; }
    public TdsLaengenart Laengenart { get; set; }
    public int Hoechst { get; set; }
    public byte Genauigkeit { get; set; }
    public byte Skalierung { get; set; }
    public byte[]? Sortierung { get; set; }
    public Encoding? Kodierung { get; set; }
    public bool Nullbar { get; set; }
    public ushort Merkmale { get; set; }
    public uint Benutzertyp { get; set; }

    /// <summary>Die Chiffre einer verschlüsselten Spalte, sonst <c>null</c>.</summary>
    public TdsChiffre? Chiffre { get; set; }

    /// <summary>Bei einer verschlüsselten Spalte: der Typ des verschlüsselten Werts auf der Leitung.</summary>
    public TdsSpalte? Leitung { get; set; }

    public Type ClrTyp { get; set; } = typeof(object);
    public string Typname { get; set; } = string.Empty;

    // Aus TABNAME und COLINFO.
    public byte Tabellennummer { get; set; }
    public string[]? Tabelle { get; set; }
    public string[]? TextTabelle { get; set; }
    public bool HatSpalteninfo { get; set; }
    public bool Ausdruck { get; set; }
    public bool Schluessel { get; set; }
    public bool Versteckt { get; set; }
    public bool Umbenannt { get; set; }
    public string? Basisname { get; set; }

    // Aus den Merkmalen (fIdentity 0x10, fComputed 0x20, usUpdateable Bits 2–3, fSparseColumnSet 0x400).
    public bool Identitaet => (Merkmale & 0x0010) != 0;
    public bool Berechnet => (Merkmale & 0x0020) != 0;
    /// <summary>0 nur lesbar, 1 schreibbar, 2 unbekannt.</summary>
    public int Schreibbarkeit => (Merkmale >> 2) & 3;
    public bool Spaltengruppe => (Merkmale & 0x0400) != 0;

    /// <summary>Eine timestamp/rowversion-Spalte (Benutzertyp 80).</summary>
    public bool Zeilenversion => Benutzertyp == 80;

    // xml mit Schemasammlung.
    public string? XmlDatenbank { get; set; }
    public string? XmlSchema { get; set; }
    public string? XmlSammlung { get; set; }

    // CLR-Typen (UDT).
    public int UdtLaenge { get; set; }
    public string UdtDatenbank { get; set; } = string.Empty;
    public string UdtSchema { get; set; } = string.Empty;
    public string UdtName { get; set; } = string.Empty;
    public string? UdtAssembly { get; set; }
    public string? UdtTypname { get; set; }

    /// <summary>Ein UDT aus Wellavik.Sql, als Text gelesen.</summary>
    public bool WellavikTyp { get; set; }
}
