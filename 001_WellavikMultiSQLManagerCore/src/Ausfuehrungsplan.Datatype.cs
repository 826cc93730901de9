namespace Wellavik.MultiSQLManager.Core
{
	 /// <summary>
	 /// Repräsentiert einen Ausführungsplan (EXPLAIN) eines Statements.
	 /// </summary>
	 /// <param name="Anweisung">Das auf seinen Plan analysierte Statement.</param>
	 /// <param name="Kosten">Gesamtkosten/-Dauer (engine-spezifisch, sofern
	 /// verfügbar).</param>
	 /// <param name="Wurzel">Der Wurzelknoten des Planbaums; <c>null</c>, wo es keinen Planbaum gibt.</param>
	 /// <param name="Format">Das verwendete Format.</param>
	 /// <param name="Rohtext">Der vollständige Rohtext des Plans, wie ihn die
	 /// Engine lieferte.</param>
	 /// <param name="Fehler">Gesetzt, wenn der Plan nicht erstellt oder nicht
	 /// analysierbar war.</param>
	 public sealed record Ausfuehrungsplan(
	 	 string Anweisung
	 	,double? Kosten
	 	,Planknoten? Wurzel
	 	,string Format
	 	,string Rohtext
	 	,string? Fehler = null)
	 {
	 }
}
