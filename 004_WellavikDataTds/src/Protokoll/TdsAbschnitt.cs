using System.Collections.Generic;

namespace Wellavik.Data.Tds.Protokoll
{
    /// <summary>
    /// Ausgaben einer einzelnen SQL-Abarbeitung.
    /// </summary>
    /// <param name="Rueckgabestatus">Der optionale Rückgabestatus.</param>
    /// <param name="Ausgaben">Die Ausgabe.</param>
    /// <param name="Zeilen">Die Zeilen.</param>
    internal sealed record TdsAbschnitt(int? Rueckgabestatus, List<TdsAusgabe> Ausgaben, long Zeilen)
    {
    }
}
