namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Die geladenen Serverplugins, nach ihrer Kennung.
/// </summary>
public sealed class PluginRegister
{
    private readonly Dictionary<string, IServerPlugin> _plugins = new(StringComparer.Ordinal);

    /// <summary>Alle registrierten Plugins, in der Reihenfolge der Registrierung.</summary>
    public IReadOnlyCollection<IServerPlugin> Alle => _plugins.Values;

    /// <summary>
    /// Nimmt ein Plugin auf; eine schon vergebene Kennung wird abgewiesen.
    /// </summary>
    public void Registriere(IServerPlugin plugin)
    {
        ArgumentNullException.ThrowIfNull(plugin);
        if (!_plugins.TryAdd(plugin.Info.Kennung, plugin))
            throw new InvalidOperationException($"Ein Plugin mit der Kennung „{plugin.Info.Kennung}“ ist schon registriert.");
    }

    /// <summary>Das Plugin der Kennung, null: keins.</summary>
    public IServerPlugin? Finde(string pluginKennung) =>
        _plugins.GetValueOrDefault(pluginKennung);
}
