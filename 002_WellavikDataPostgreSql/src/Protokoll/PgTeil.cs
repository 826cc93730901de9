namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>Eine Anweisung nach dem Zerlegen; <see cref="Parameter"/>[k] ist die Stelle in der Parametersammlung,
/// die für $k+1 gesendet wird.</summary>
internal sealed record PgTeil(string Sql, int[] Parameter);
