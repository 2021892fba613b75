using Norrebex.Core.Export;
using Norrebex.Plugins;

namespace Norrebex.UI.Services;

// One plugin's data section in the .and package, for a plugin that imports/exports
// projects. tasks on export map a platform taskId to its key; on import they map
// a key back to the task this install holds. The plugin reads/writes through the
// Core's writer/reader and never sees a file.
internal sealed class PluginPackageExtension : IPackageExtension
{
    private readonly string _id;
    private readonly string _name;
    private readonly IProjectDataPorter _porter;

    public PluginPackageExtension(string pluginId, string pluginName, IProjectDataPorter porter)
    {
        _id = pluginId;
        _name = pluginName;
        _porter = porter;
    }

    public string Id => _id;
    public string Name => _name;
    /// <summary>
    /// Taken from the porter on every read rather than stored, so the version written to the bundle
    /// is always whatever the porter reports at that moment.
    /// </summary>
    public int FormatVersion => _porter.FormatVersion;

    /// <summary>
    /// The returned count and all writing come straight from the porter; this class adds no checks
    /// or data of its own.
    /// </summary>
    public int Export(IReadOnlyDictionary<int, string> tasks, IExtensionWriter writer, CancellationToken cancel)
        => _porter.Export(tasks, writer, cancel);

    /// <summary>
    /// formatVersion is the version recorded in the bundle, passed through unchanged so the porter
    /// can read data written by an older FormatVersion.
    /// </summary>
    public void Import(IExtensionReader reader, IReadOnlyDictionary<string, int> tasks, ImportMode mode,
        int formatVersion, CancellationToken cancel)
        => _porter.Import(reader, tasks, mode, formatVersion, cancel);
}
