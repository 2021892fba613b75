namespace Norrebex.UI.Services;

/// <summary>
/// One plugin as the registry lists it (a JSON list of these), and as the manager records it in
/// the plugin's folder once installed.
/// </summary>
internal sealed class PluginRegistryEntry
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Version { get; set; } = "";
    /// <summary>
    /// "Folder/File.dll": the folder under the plugins folder the plugin lives in, and its
    /// assembly there.
    /// </summary>
    public string Dll { get; set; } = "";
    /// <summary>
    /// Where the plugin is downloaded from: a .zip of its folder or the bare assembly. A relative
    /// address is taken relative to the registry's own address.
    /// </summary>
    public string Url { get; set; } = "";
    /// <summary>Empty when the plugin runs on any version of the program.</summary>
    public string MinHostVersion { get; set; } = "";

    /// <summary>The plugin's folder name, the first part of <see cref="Dll"/>.</summary>
    internal string Folder => Dll.Split('/')[0];
}
