namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Ziel eines Befehls: dieselbe Anweisung kann je nach Ort etwas anderes
/// bedeuten.
/// </summary>
public abstract record Befehlsziel;

/// <summary>Skriptort mit der Art des Skripts.</summary>
public sealed record SkriptZiel(Skriptart Art) : Befehlsziel;

/// <summary>Dialog mit seiner Art.</summary>
public sealed record DialogZiel(Dialogart Art) : Befehlsziel;

/// <summary>Abfrageeditor: der Text selbst, ob er ausgeführt wird.</summary>
public sealed record AbfrageZiel(string Text, bool Ausfuehren = true) : Befehlsziel;

/// <summary>Skriptort mit der Art des Skripts, ob der Text ausgeführt wird.</summary>
public sealed record SkriptAbfrageZiel(Skriptart Art, bool Ausfuehren) : Befehlsziel;

/// <summary>Ziel zum Aktualisieren.</summary>
public sealed record AktualisierenZiel : Befehlsziel;
