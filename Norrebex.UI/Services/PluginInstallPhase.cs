namespace Norrebex.UI.Services;

/// <summary>
/// Phase labels reported by the plugin install progress callback.
/// </summary>
internal enum PluginInstallPhase
{
    /// <summary>Download phase.</summary>
    Downloading,
    /// <summary>Extract-and-copy phase.</summary>
    Installing,
}
