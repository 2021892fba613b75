/*
 * Sets up logging, logs launch and process exit, then builds the Avalonia app and runs it until
 * the desktop lifetime ends.
 */
using Norrebex.UI.Logging;
using Avalonia;

namespace Norrebex.UI;

class Program
{
    static void Main(string[] args)
    {
        // Init runs before any Info call, so the launch message is written after logging is set
        // up.
        Logger.Init();
        Logger.Info("=== Launch ===");
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Logger.Info("=== Exit ===");
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
