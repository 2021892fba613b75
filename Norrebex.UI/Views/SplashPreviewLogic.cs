namespace Norrebex.UI.Views;

/// <summary>
/// Pure splash-executable resolution: splash/ subdir first, flat fallback -
/// both candidates are checked and NULL is returned when NEITHER exists, so
/// the caller is told there is nothing to launch. Every input is passed in.
/// </summary>
internal static class SplashPreviewLogic
{
    internal static string? ResolveSplashExePath(string baseDirectory, bool isWindows, Func<string, bool> fileExists)
    {
        // Only Windows gets the .exe suffix.
        string exeName = isWindows ? "Norrebex.Splash.exe" : "Norrebex.Splash";
        string subdir = Path.Combine(baseDirectory, "splash", exeName);
        // When both copies exist, the splash/ subdirectory one wins.
        if (fileExists(subdir)) return subdir;

        string flat = Path.Combine(baseDirectory, exeName);
        return fileExists(flat) ? flat : null;
    }
}
