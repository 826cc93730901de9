using System;
using System.Collections.Generic;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Ein Knoten eines Ausführungsplans: der Vorgang des Knotens, sein Bezug zu den Daten, die Kosten, die
/// Zeilenzahlen und die Kinder. Wo ein Wert fehlt, ist er <c>null</c>.
/// </summary>
/// <param name="Detail">Eine nähere Angabe zum Vorgang, wo es eine gibt.</param>
/// <param name="Objekt">
/// Der Bezug des Knotens zu den Daten, wo er einen hat: die Tabelle, der Index oder die Sicht.
/// </param>
/// <param name="Teilbaumkosten">Die Kosten des Vorgangs und aller seiner Kinder zusammen.</param>
/// <param name="Kosten">Die Kosten ohne die der Kinder.</param>
/// <param name="ZeilenGeschaetzt">Die geschätzte Zeilenzahl.</param>
/// <param name="ZeilenTatsaechlich">Die bei der Abfrage zurückgelieferte Zeilenzahl.</param>
/// <param name="Ausfuehrungen">Die Anzahl der Ausführungen des Knotens.</param>
public sealed record Planknoten(
    string Operator,
    string? Detail,
    string? Objekt,
    double? Teilbaumkosten,
    double? Kosten,
    double? ZeilenGeschaetzt,
    double? ZeilenTatsaechlich,
    long? Ausfuehrungen,
    IReadOnlyList<Planeigenschaft> Eigenschaften,
    IReadOnlyList<Planknoten> Kinder);

/// <summary>
/// Eine weitere Eigenschaft eines Knotens: Name im Plan und unveränderte Textform des Wertes.
/// </summary>
public sealed record Planeigenschaft(string Name, string Wert);
