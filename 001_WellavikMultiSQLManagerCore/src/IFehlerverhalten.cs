namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Sagt, ob nach einem Fehler mit dem naechsten Stapel weitergemacht wird.
/// </summary>
public interface IFehlerverhalten
{
    /// <summary>
    /// When false, a failed batch leaves the remaining batches unrun.
    /// </summary>
    bool BeiFehlerWeiter { get; }
}
