namespace Wellavik.Data.MySql.Protokoll;

/// <summary>Die Beschreibung einer Spalte aus der Rückmeldung.</summary>
internal sealed class MySpalte
{
	/// <summary>Die Länge der festen Felder am Ende der Spaltendefinition.</summary>
	public const int FesteLaenge = 12;

	/// <summary>
	/// Upper limit for the length of each name field, so an oversized length ends reading instead
	/// of taking a huge text.
	/// </summary>
	private const int GrenzeName = 65536;

	private MySpalte(string katalog, string schema, string tabelle, string basistabelle, string name, string basisname, ushort zeichensatz, uint laenge, MyFeldtyp typ, MyFeldflag flags, byte nachkommastellen, MyLesart lesart)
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
		// Art depends on the reading options, so the same column can map to different .NET types
		// depending on the connection settings.
		Art = MyTypen.Art(typ, flags, zeichensatz, laenge, lesart.TinyAlsBool, lesart.Char36AlsGuid);
		ClrTyp = MyTypen.ClrTyp(Art);
		Typname = MyTypen.Typname(typ, flags, Art, laenge, zeichensatz);
	}

	/// <summary>Der Katalog.</summary>
	public string Katalog { get; }
	/// <summary>Das Schema der Herkunftstabelle.</summary>
	public string Schema { get; }
	/// <summary>Der in der Abfrage genannte Tabellenname (nach einem `AS` der Alias).</summary>
	public string Tabelle { get; }
	/// <summary>Der Tabellenname der Herkunftsspalte.</summary>
	public string Basistabelle { get; }
	/// <summary>Der in der Abfrage genannte Spaltenname.</summary>
	public string Name { get; }
	/// <summary>Der Name der Herkunftsspalte.</summary>
	public string Basisname { get; }
	/// <summary>Die Kennnummer des Zeichensatzes.</summary>
	public ushort Zeichensatz { get; }
	/// <summary>Die Länge der Spalte laut Server.</summary>
	public uint Laenge { get; }
	/// <summary>Die genaue Feldart.</summary>
	public MyFeldtyp Typ { get; }
	/// <summary>Die Flaggen der Spalte.</summary>
	public MyFeldflag Flags { get; }
	/// <summary>Die Nachkommastellen.</summary>
	public byte Nachkommastellen { get; }
	/// <summary>Die Verarbeitungsart aus <see cref="Typ"/>, <see cref="Flags"/>, <see cref="Zeichensatz"/> und <see cref="Laenge"/> (MyTypen.Art).</summary>
	public MyArt Art { get; }
	/// <summary>Der .NET-Typ der Werte.</summary>
	[System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicProperties)]
	public Type ClrTyp { get; }
	/// <summary>Der Typname der Spalte (MyTypen.Typname).</summary>
	public string Typname { get; }

	/// <summary>Liest eine Spaltenbeschreibung aus einem Paket.</summary>
	public static MySpalte Lies(ReadOnlySpan<byte> inhalt, MyLesart lesart)
	{
		var lies = new MyLeser(inhalt, "Spaltendefinition");
		// The six name fields come in this fixed order; reading any out of order moves every later
		// field.
		var katalog = lies.TextLaengeKodiert(GrenzeName);
		var schema = lies.TextLaengeKodiert(GrenzeName);
		var tabelle = lies.TextLaengeKodiert(GrenzeName);
		var basistabelle = lies.TextLaengeKodiert(GrenzeName);
		var name = lies.TextLaengeKodiert(GrenzeName);
		var basisname = lies.TextLaengeKodiert(GrenzeName);
		var feste = lies.LaengeKodiert();
		// The fixed block is always 12 bytes: 2 charset, 4 length, 1 type, 2 flags, 1 decimals, 2
		// filler.
		if (feste != FesteLaenge) throw MyFehler.Unlesbar($"die Länge {feste} der festen Felder im Paket Spaltendefinition ist nicht {FesteLaenge}");
		var zeichensatz = lies.UInt16();
		var laenge = lies.UInt32();
		var typ = (MyFeldtyp)lies.Byte();
		var flags = (MyFeldflag)lies.UInt16();
		var nachkommastellen = lies.Byte();
		// The two filler bytes are skipped so PruefeEnde sees the packet as fully read.
		lies.UInt16();
		lies.PruefeEnde();
		return new MySpalte(katalog, schema, tabelle, basistabelle, name, basisname, zeichensatz, laenge, typ, flags, nachkommastellen, lesart);
	}
}
