using System;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Macht aus einer Ausnahme eines Stapels eine Meldung.
/// </summary>
public interface IAusnahmemeldung
{
    /// <summary>
    /// Gets the batch together with the exception, so the message can refer to that batch.
    /// </summary>
    Meldung MeldungAus(Stapel stapel, Exception ausnahme);
}
