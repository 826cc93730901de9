using System.Diagnostics.CodeAnalysis;

namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>
/// Postgres-Typ.
/// </summary>
internal sealed class PgTyp
{
    /// <summary>
    /// Initialisiert den Typ.
    /// </summary>
    public PgTyp(uint oid, string name, PgArt art, [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.PublicProperties)] Type clrTyp, PgTyp? element = null)
    {
        // Element is null for types that are not lists.
        Oid = oid;
        Name = name;
        Art = art;
        ClrTyp = clrTyp;
        Element = element;
    }

    /// <summary>
    /// Object-Identifikator.
    /// </summary>
    public uint Oid { get; }

    /// <summary>
    /// Name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Kodierungsart.
    /// </summary>
    public PgArt Art { get; }

    /// <summary>
    /// CLR-Typ der Werte.
    /// </summary>
    [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.PublicProperties)]
    public Type ClrTyp { get; }

    /// <summary>
    /// Elementtyp einer Liste.
    /// </summary>
    public PgTyp? Element { get; }

    /// <summary>
    /// Liefert <c>true</c> für textkodierte Typen.
    /// </summary>
    public bool IstText => Art is PgArt.Unbekannt or PgArt.Text or PgArt.Jsonb;
}
