using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using Norrebex.UI;
using Norrebex.UI.Views;

[assembly: AvaloniaTestApplication(typeof(Norrebex.Tests.TestApp))]
// One App for the run, as the program has one: a new App per test would open the same data
// folder's databases again beside the earlier App's, whose background writers still run.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
// The program keeps its language, theme and services in statics; tests that change them (the
// preferences) must not run beside tests that read them.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Norrebex.Tests;

/// <summary>
/// The program's App on the headless platform, with its data in a fresh folder and the editor
/// file server started as Program does. The web view package's headless adapter is switched on,
/// since the machine's web view can't run without a display.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        var config = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "norrebex-ui-test-" + Guid.NewGuid().ToString("N")));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config.FullName);
        typeof(NativeWebView).Assembly.GetType("Avalonia.Controls.WebViewAdapter")!
            .GetProperty("UseHeadless")!.SetValue(null, true);
        var server = new EditorFileServer();
        server.Start();
        App.EditorServerPort = server.Port;
        App.EditorFileServer = server;
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    /// <summary>Waits for the services App starts in the background.</summary>
    public static void WaitForServices() => App.ServicesReady.GetAwaiter().GetResult();

    /// <summary>
    /// Shows a new main window and waits until it has finished its start, which happens once its
    /// note editor is ready and goes back to the last place opened: a test acting earlier would
    /// see that navigation land in the middle of its steps.
    /// </summary>
    internal static MainWindow OpenMainWindow()
    {
        WaitForServices();
        var window = new MainWindow();
        window.Show();
        for (var until = DateTime.UtcNow.AddSeconds(20); App.SharedEditor is not { IsReady: true } && DateTime.UtcNow < until; Thread.Sleep(10))
            Dispatcher.UIThread.RunJobs();
        Dispatcher.UIThread.RunJobs();
        return window;
    }
}
