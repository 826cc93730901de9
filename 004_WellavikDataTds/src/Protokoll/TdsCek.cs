using System.Collections.Generic;

namespace Wellavik.Data.Tds.Protokoll {
    /// <summary>
    /// Ein verschlüsselter Spaltenschlüssel, wie ihn der SQL-Server nach ENCRYPTED_VALUE
    /// liefert.
    /// </summary>
    internal sealed record TdsCekWert(byte[] Verschluesselt, string Speicher, string Pfad, string Algorithmus);

    /// <summary>
    /// Der Metadatensatz CEKTABLEENTRY der Spaltenschlüsseltabelle. Der eigentliche
    /// Spaltenschlüssel wird beim ersten Auftreten gegen den Schlüsselschutz aufgelöst
    /// und danach nur noch aus dieser Tabelle bedient.
    /// </summary>
    internal sealed class TdsCek {
        public TdsCek(int datenbank, int kennung, int fassung, byte[] metadatenfassung) {
            Datenbank = datenbank;
            Kennung = kennung;
            Fassung = fassung;
            // The array is kept by reference, not copied, so later changes by the caller show up
            // here.
            Metadatenfassung = metadatenfassung;
            Werte = new();
        }

        public int Datenbank { get; }
        public int Kennung { get; }
        public int Fassung { get; }
        public byte[] Metadatenfassung { get; }
        public List<TdsCekWert> Werte { get; }
        /// <summary>
        /// Null until a caller assigns it; holds the working keys derived from the decrypted column
        /// key.
        /// </summary>
        public TdsAead? Geoeffnet { get; set; }
    }
}
