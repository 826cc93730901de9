namespace Wellavik.Data.MySql.Protokoll;

/// <summary>
/// Ein OK-Paket, bei <see cref="MyFaehigkeit.Sitzungsverfolgung"/> mit dem Info-Text und dem
/// rohen Sitzungsstatus.
/// </summary>
internal readonly record struct MyOk(
    ulong BetroffeneZeilen, ulong LetzteId, MyStatus Status, int Warnungen,
    string Info, byte[]? Sitzungsstatus)
{
    /// <summary>Das Schema, welches der Server im Sitzungsstatus meldet, sonst <see langword="null"/>.</summary>
    public string? NeueDatenbank => Sitzungsstatus is null
        ? null
        : MyPakete.SchemaAusSitzungsstatus(Sitzungsstatus);
}
