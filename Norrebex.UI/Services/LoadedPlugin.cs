using Norrebex.Plugins;

namespace Norrebex.UI.Services;

/// <summary>
/// One successfully loaded plugin with its load context and its tracked
/// event registrations.
/// </summary>
internal sealed class LoadedPlugin
{
    /// <summary>
    /// Takes the three parts as given; the instance holds them together for the plugin's lifetime
    /// in the host.
    /// </summary>
    public LoadedPlugin(INorrebexPlugin plugin, PluginLoadContext context, TrackedPluginEvents events)
    {
        Plugin = plugin;
        Context = context;
        Events = events;
    }

    internal INorrebexPlugin Plugin { get; }
    internal PluginLoadContext Context { get; }
    internal TrackedPluginEvents Events { get; }
}
