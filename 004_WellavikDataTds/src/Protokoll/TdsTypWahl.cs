namespace Wellavik.Data.Tds.Protokoll;

/// <summary>Auswahl eines TDS-Wert-Typs.</summary>
/// <param name="Typ">Typenkategorie.</param>
/// <param name="Groesse">Maximale/tatsächliche Grösse.</param>
/// <param name="Genauigkeit">Dezimal-Genauigkeit.</param>
/// <param name="Skalierung">Nachkommastellen bei Dezimalwerten.</param>
/// <param name="Udt">Typname des CLR-UDT.</param>
/// <param name="Tabelle">Schema der Tabelle.</param>
internal readonly record struct TdsTypWahl(TdsType Typ, int Groesse = 0, byte Genauigkeit = 0, byte Skalierung = 0,
                                           TdsUdtName? Udt = null,
                                           TdsTabellenwert? Tabelle = null);
