namespace Wellavik.Data.Tds.Protokoll {
    /// <summary>
    /// Ein verschlüsselter Wert: der AEAD-Wert, wie er im Leitstrom steht, und die
    /// wirkliche Spalte, zu der er gehört.
    /// </summary>
    internal sealed record TdsVerschluesselterWert(byte[] Chiffrat, TdsSpalte Basis);
}
