namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>Die Eingaben der Erkennung, als ein Ganzes.</summary>
internal readonly record struct Erkennungseingaben(
    int Fassungsnummer,
    string Fassung,
    bool IstWellavikSql,
    bool Superuser,
    bool DatenbankCreate,
    bool CreateRole,
    bool CreateDb,
    bool SignalBackend,
    IReadOnlyList<string> Erweiterungen,
    string? Grund);
