namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>Eingaben für die Vorwärtsschutz-Erkennung:
/// Berechtigungs-/Lesbarkeitsmerkmale — inklusive <see cref="AgentLaeuft"/>:
/// <c>dbo.sp_add_job</c> verlangt laut MS-Doku „This stored procedure can be executed
/// only when SQL Server Agent is running", ein ruhender Agent blockiert den
/// Persistenzweg.</summary>
internal readonly record struct Erkennungseingaben(
    bool KannSitzungBeenden,
    bool AgentLesbar,
    bool LedgerVorhanden,
    bool IstSysadmin,
    bool AgentLaeuft = true);
