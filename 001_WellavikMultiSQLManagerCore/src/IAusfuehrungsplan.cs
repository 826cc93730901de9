using System.Collections.Generic;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Ausfuehrungsplaene einer Plattform anfordern und lesen.
/// </summary>
public interface IAusfuehrungsplan
{
    /// <summary>Der Grund, warum diese Planart nicht verfuegbar ist, sonst leer.</summary>
    string PlanGrund(Sitzungskontext kontext, Planart art);

    /// <summary>Bereitet den Lauf vor, der den Plan fuer den Text liefert.</summary>
    Planlauf Plane(Sitzungskontext kontext, string text, Planart art);

    /// <summary>Liest die Plaene aus einer Ergebnismenge.</summary>
    IReadOnlyList<Ausfuehrungsplan> LiesPlan(Ergebnismenge menge, Planart art);
}
