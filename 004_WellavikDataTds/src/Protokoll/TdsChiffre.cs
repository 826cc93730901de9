namespace Wellavik.Data.Tds.Protokoll {
    /// <summary>
    /// Elektronisches Bild einer chiffrierten Spalte: der Spaltenschlüssel, der eingesetzte
    /// Algorithmus nach ENCRYPTION_ALGORITHM, die Art (deterministisch oder
    /// randomisiert) und die Normalisierungsregel.
    /// </summary>
    internal sealed record TdsChiffre(TdsCek Cek, byte Art, byte Algorithmus = TdsAead.Kennung, byte Normalisierung = 1);
}
