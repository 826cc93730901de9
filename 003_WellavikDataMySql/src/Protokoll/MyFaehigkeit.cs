/*
 * Capability bits exchanged in the handshake, combined with bitwise OR; Protokoll41 | Ssl gives
 * 0x200 | 0x800 = 0xA00. The values are fixed by the protocol, so they must not be renumbered.
 */
namespace Wellavik.Data.MySql.Protokoll;

/// <summary>
/// Die Fähigkeiten aus dem Handshake (Werte des Protokolls).
/// </summary>
[System.Flags]
internal enum MyFaehigkeit : ulong
{
    LangesKennwort = 0x1,
    GefundeneZeilen = 0x2,
    LangeFlags = 0x4,
    MitDatenbank = 0x8,
    LokaleDateien = 0x80,
    Protokoll41 = 0x200,
    Ssl = 0x800,
    Transaktionen = 0x2000,
    SichereAnmeldung = 0x8000,
    MehrfachAnweisungen = 0x10000,
    MehrfachErgebnisse = 0x20000,
    VorbereitetMehrfach = 0x40000,
    Anmeldeverfahren = 0x80000,
    Verbindungsmerkmale = 0x100000,
    AnmeldedatenLaengeKodiert = 0x200000,
    Sitzungsverfolgung = 0x800000,
    OhneEof = 0x1000000,
}
