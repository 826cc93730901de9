namespace Wellavik.Data.Gemeinsam;

/// <summary>Die Anmeldung einer neuen Leitung unter einem Poolstand.</summary>
internal interface IPoolanmeldung<TLeitung>
{
    /// <summary>Eine frische Leitung am Server anmelden.</summary>
    /// <param name="poolstand">Der Poolstand zur Zeit des Aufrufes; die Leitung trägt ihn.</param>
    /// <param name="hintergrund">Gesetzt, wenn der Pool diese Leitung für sein Auffüllen ohne Aufrufer anmeldet.</param>
    /// <param name="frist">Die Anmeldefrist.</param>
    Task<TLeitung> MeldeAnAsync(int poolstand, bool hintergrund, CancellationToken frist);
}
