namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>Der Katalogeintrag einer Antwortspalte (aus <see cref="PgAusfuehrung.Katalogfrage"/>), für KeyInfo
/// und GetSchemaTable.</summary>
internal sealed record PgKatalogspalte(string Spaltenname, string Tabelle, string Schema, bool NichtNull,
    bool IstSchluessel, bool IstEindeutig, bool IstAutomatisch, bool IstIdentitaet);
