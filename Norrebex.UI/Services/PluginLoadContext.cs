using System.Reflection;
using System.Runtime.Loader;

namespace Norrebex.UI.Services;

/// <summary>
/// The load context of one plugin folder. Assemblies the program itself ships (Norrebex.Plugins,
/// Norrebex.Core, Avalonia, the framework) come from the program's context, so the plugin's
/// INorrebexPlugin is the host's type and its panels are the host's controls; anything else is
/// looked up beside the plugin. Collectible, so shutdown can let the plugin go.
/// </summary>
internal sealed class PluginLoadContext : AssemblyLoadContext
{
    /// <summary>The names of the assemblies the program was started with.</summary>
    private static readonly HashSet<string> Shared = new(
        (AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(Path.GetFileNameWithoutExtension)
            .OfType<string>()
            .Append(typeof(Norrebex.Plugins.INorrebexPlugin).Assembly.GetName().Name!)
            .Append(typeof(Norrebex.Core.Export.IPackageExtension).Assembly.GetName().Name!),
        StringComparer.OrdinalIgnoreCase);

    private readonly string _folder;

    internal PluginLoadContext(string folder) : base("plugin:" + Path.GetFileName(folder), isCollectible: true)
    {
        _folder = folder;
    }

    internal static bool IsShared(string assemblyName) => Shared.Contains(assemblyName);

    /// <summary>
    /// Loads from the file's bytes rather than its path, so the file is not held open and the
    /// plugin manager can replace or delete it while the plugin runs.
    /// </summary>
    internal Assembly LoadPluginAssembly(string path)
    {
        using var file = new MemoryStream(File.ReadAllBytes(path));
        return LoadFromStream(file);
    }

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        // Null hands the request to the program's context.
        if (assemblyName.Name is not { } name || IsShared(name))
            return null;
        var path = Path.Combine(_folder, name + ".dll");
        return File.Exists(path) ? LoadPluginAssembly(path) : null;
    }
}
