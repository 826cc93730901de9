namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Woran eine Treiberschicht einen Datenbankserver erkennt. Weitere Angaben
/// stehen in <see cref="Merkmale"/>, durch Schlüssel benannt.
/// </summary>
/// <param name="Produkt">Der Bezeichner des Produkts, wie der Server ihn zurückgibt.</param>
/// <param name="Fassung">Die volle Produktfassung, wie der Server sie zurückgibt.</param>
/// <param name="Hauptfassung">Die Hauptfassung daraus.</param>
/// <param name="Ausgabe">Die Ausgabe (Edition) zur genannten Fassung.</param>
/// <param name="Merkmale">Die Merkmale, die dieser Treiber kennt.</param>
public sealed record Serverkennung(
    string Produkt,
    string Fassung,
    int Hauptfassung,
    string Ausgabe,
    IReadOnlyDictionary<string, string> Merkmale)
{
    /// <summary>
    /// Die Kennung ohne Merkmale.
    /// </summary>
    public Serverkennung(string produkt, string fassung, int hauptfassung, string ausgabe)
        : this(produkt, fassung, hauptfassung, ausgabe,
            new Dictionary<string, string>(0)) { }
}
