namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Ergebnis des Entwurfs aus den Eigenschaften - das Änderungsskript.
/// </summary>
/// <param name="Text">Der Text des Skripts.</param>
/// <param name="Hinweise">
/// Hinweise zur Eingabe, die das Skript nicht lösen kann.
/// </param>
/// <param name="Ausfuehrtext">
/// Eine abweichende Fassung, die ausgeführt wird. <see langword="null"/> heißt:
/// kein Unterschied zum Skript.
/// </param>
public sealed record Aenderungsskript(
    string Text,
    IReadOnlyList<string> Hinweise,
    string? Ausfuehrtext = null)
{
    /// <summary>
    /// Gibt es nichts zu melden (leerer oder nur aus Leerraum bestehender Text).
    /// </summary>
    public bool Leer => string.IsNullOrWhiteSpace(Text);

    /// <summary>
    /// Gibt es Hinweise.
    /// </summary>
    public bool HatHinweise => Hinweise is { Count: > 0 };

    /// <summary>
    /// Der Text, der ausgeführt wird - <see cref="Ausfuehrtext"/>, wo gesetzt,
    /// das Skript sonst.
    /// </summary>
    public string AusfuehrbarerText => Ausfuehrtext ?? Text;

    /// <summary>
    /// Replaces the record's generated text. Hinweise appears only as a count, 0 when the list is
    /// null. Ausfuehrtext appears only as whether it is set, so its content is never printed here.
    /// </summary>
    public override string ToString() =>
        $"Aenderungsskript {{ Text = {Text}, Hinweise = {Hinweise?.Count ?? 0}, MitAusfuehrtext = {Ausfuehrtext != null} }}";
}
