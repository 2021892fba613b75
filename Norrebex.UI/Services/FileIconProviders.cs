namespace Norrebex.UI.Services;

internal static class FileIconProviders
{
    internal const string NorrebexSetting = "norrebex";
    internal const string SystemSetting = "system";

    private static readonly LucideFileIconProvider Lucide = new();
    private static readonly Lazy<IFileIconProvider> Shell = new(CreateShellProvider);

    internal static IFileIconProvider For(string setting)
        => For(setting, OperatingSystem.IsWindows());

    /// <summary>
    /// Off Windows the symbol set is always used; any setting other than the norrebex one falls to the
    /// shell icons, including unknown values.
    /// </summary>
    internal static IFileIconProvider For(string setting, bool isWindows)
        => !isWindows || string.Equals(setting, NorrebexSetting, StringComparison.OrdinalIgnoreCase)
            ? Lucide
            : Shell.Value;

    /// <summary>
    /// Created lazily and once, so shell icon resources are loaded only when first asked for.
    /// </summary>
    private static IFileIconProvider CreateShellProvider()
        => OperatingSystem.IsWindows() ? new WindowsShellIconProvider() : Lucide;
}
