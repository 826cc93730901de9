using System.Data.Common;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Gehaltene Nebenverbindungen einer Serververbindung, je Datenbank eine, für Arbeit in anderen Datenbanken.
/// </summary>
public sealed class Nebenverbindungen : IAsyncDisposable
{
    /// <summary>Höchstzahl gehaltener Nebenverbindungen; darüber hinaus gibt es Einmalverbindungen.</summary>
    public const int Hoechstens = 8;

    private readonly Dictionary<string, DbConnection> _gehalten = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _sperre = new(1, 1);
    private bool _verworfen;

    /// <summary>
    /// Die gehaltene Verbindung der Datenbank; fehlt sie, wird sie mit <paramref name="oeffne"/> geöffnet.
    /// null: keine gehaltene Verbindung, der Aufrufer nimmt eine Einmalverbindung.
    /// </summary>
    public async ValueTask<DbConnection?> HoleAsync(
        string datenbank, Func<CancellationToken, ValueTask<DbConnection>> oeffne, CancellationToken ct)
    {
        await _sperre.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_verworfen) return null;
            if (_gehalten.TryGetValue(datenbank, out var gehalten)) return gehalten;
            if (_gehalten.Count >= Hoechstens) return null;
            var neu = await oeffne(ct).ConfigureAwait(false);
            _gehalten[datenbank] = neu;
            return neu;
        }
        finally
        {
            _sperre.Release();
        }
    }

    /// <summary>
    /// Verwirft die gehaltene Verbindung der Datenbank – nur diese, wenn <paramref name="nurDiese"/> gesetzt ist.
    /// </summary>
    public async ValueTask EntferneAsync(string datenbank, DbConnection? nurDiese)
    {
        DbConnection? weg;
        await _sperre.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!_gehalten.TryGetValue(datenbank, out weg) || nurDiese is not null && !ReferenceEquals(weg, nurDiese))
                return;
            _gehalten.Remove(datenbank);
        }
        finally
        {
            _sperre.Release();
        }
        await weg.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>Schließt alle gehaltenen Verbindungen.</summary>
    public async ValueTask DisposeAsync()
    {
        DbConnection[] alle;
        await _sperre.WaitAsync().ConfigureAwait(false);
        try
        {
            _verworfen = true;
            alle = [.. _gehalten.Values];
            _gehalten.Clear();
        }
        finally
        {
            _sperre.Release();
        }
        foreach (var verbindung in alle)
            await verbindung.DisposeAsync().ConfigureAwait(false);
    }
}
