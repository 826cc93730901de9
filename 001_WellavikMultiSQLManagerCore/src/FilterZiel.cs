namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Der bereits umgesetzte Fall des Aktions-Teils: die Abfrage wird aufbereitet oder verworfen und
/// danach an den Server geschickt — der Server erhält sie unverändert.
/// </summary>
public sealed record FilterZiel() : Befehlsziel();
