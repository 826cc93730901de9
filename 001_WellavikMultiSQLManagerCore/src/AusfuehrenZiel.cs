namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Ausführbarer Server-Befehl. Die UI schlägt ihn als zu ersetzenden Programmtext vor und stellt ihn
/// — nie stillschweigend — zur Prüfung. Ohne Anzeiger im Text wertet ihn danach
/// <see cref="Abfragevertrag.RohausdrueckeAusfuehren"/> aus; mit Anzeigern dialogisiert ihn
/// <see cref="Parameterdialog"/>.
/// </summary>
public sealed record AusfuehrenZiel(string Text) : Befehlsziel();
