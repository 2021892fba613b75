using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Norrebex.Database;
using Norrebex.UI.Services;
using Norrebex.UI.Views;
using Velopack;

namespace Norrebex.UI;

static class Program
{
    // Win32 — bring the existing instance window to the front
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
    private const int SW_RESTORE = 9;

    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack MUST run first and quit immediately if a lifecycle event is happening
        var builder = VelopackApp.Build();
        if (OperatingSystem.IsWindows())
        {
            // On install and update the .and file association gets registered; on uninstall it is removed
            builder = builder.OnAfterInstallFastCallback(_ => AssociateNorrebexFiles(true))
                             .OnAfterUpdateFastCallback(_ => AssociateNorrebexFiles(true))
                             .OnBeforeUninstallFastCallback(_ => AssociateNorrebexFiles(false));
        }
        // Run handles any install, update or uninstall event, including the callbacks above,
        // before normal startup.
        builder.Run(); // <-- FIRST line, or it won't launch.

        // Now the actual startup logic — in a method so we can wrap it in try/catch
        try
        {
            MainImpl(args);
        }
        catch (Exception ex)
        {
            // A failure to write the fatal file is ignored, so Main still returns without
            // throwing.
            try
            {
                File.WriteAllText(
                    Path.Combine(Path.GetTempPath(), "Norrebex_fatal.txt"),
                    ex.ToString());
            }
            catch { }
        }
    }

    private static void AssociateNorrebexFiles(bool register)
    {
        if (!OperatingSystem.IsWindows()) return;
        var exePath = Environment.ProcessPath;
        // With no known executable path there is nothing to register, so nothing is done.
        if (exePath == null) return;
        try
        {
            var association = new FileAssociation(@"Software\Classes");
            if (register)
                association.Register(exePath, FileAssociation.IconPathNextTo(exePath));
            else
                association.Unregister();
        }
        catch (Exception ex) { AppPaths.Log(register ? "Could not associate .and files" : "Could not remove the .and file association", ex); }
    }

    private static void MainImpl(string[] args)
    {
        var dataDir = AppPaths.DataDirectory;
        // The mutex is requested as owned; only the first process gets ownership, and that
        // ownership stays with this thread until ReleaseMutex. A later launch sees firstInstance
        // false and never owns it. Off Windows a plain name is seen only within one process
        // session (each terminal is one), so there the name is machine-wide and carries the user,
        // as the pipe's name does.
        var mutex = new System.Threading.Mutex(true, OperatingSystem.IsWindows() ? "NorrebexApp-SingleInstance"
            : "Global\\NorrebexApp-SingleInstance-" + Environment.UserName, out var firstInstance);

        var mode = DecideStartupMode(firstInstance, BackupService.StartupFailedFlagExists(dataDir));

        var packageArg = ProjectTransferLogic.PackageArgument(args);
        if (mode == StartupMode.SecondaryInstance)
        {
            // Hand the file to the running instance, then bring it forward.
            if (packageArg is not null)
                _ = PackageOpenChannel.TrySend(PackageOpenChannel.PipeName, packageArg,
                    TimeSpan.FromSeconds(3));
            BringExistingInstanceToFront();
            // This process never owned the mutex, so it is only disposed. ReleaseMutex here would
            // throw.
            mutex.Dispose();
            return;
        }

        if (mode == StartupMode.Recovery)
        {
            RunRecoveryMode(dataDir);
            // Recovery ran on this thread while owning the mutex, so it releases here, on the
            // thread that acquired it.
            mutex.ReleaseMutex();
            mutex.Dispose();
            // "Start anyway" clears the flag and closes the window. Avalonia starts only once per
            // process, so the program then starts again as a new one.
            if (!BackupService.StartupFailedFlagExists(dataDir))
                StartAgain(args);
            return;
        }

        // Primary instance
        BackupService.WriteStartupFailedFlag(dataDir,
            $"Startup was interrupted on {DateTime.UtcNow:u}. The app did not shut down cleanly.");

        var logPath = AppPaths.CrashLogPath;
        var tempLogPath = Path.Combine(Path.GetTempPath(), "Norrebex_crash.log");
        void WriteLog(string msg)
        {
            // Each target has its own try, so a failure writing the data-folder log still lets the
            // temp copy be written.
            try { Directory.CreateDirectory(Path.GetDirectoryName(logPath)!); File.AppendAllText(logPath, msg); } catch { }
            try { File.AppendAllText(tempLogPath, msg); } catch { }
        }
        WireUnhandledExceptionLoggers(WriteLog);
        App.PendingPackagePath = packageArg;
        // StartSplash replaces StartupProgress.Report, so it must run before the first Report
        // call. Without a splash, reports are no-ops.
        var splashProcess = StartSplash();

        // Wire editor file server before Avalonia starts
        StartupProgress.Report((1, "Starting…"));
        var editorServer = new EditorFileServer();
        editorServer.Start();
        App.EditorServerPort = editorServer.Port;
        App.EditorFileServer = editorServer;
        StartupProgress.Report((2, "Loading…"));

        // Signal splash to close once the main UI reports ready
        WireSplashDoneSignal(splashProcess);

        try
        {
            var exitCode = BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            if (ShouldClearStartupFailedFlag(exitCode)) BackupService.ClearStartupFailedFlag(dataDir);
        }
        catch (Exception ex)
        {
            WriteLog($"\n=== TopLevel Exception {DateTime.UtcNow:u} ===\n{ex}\n");
            // The rethrow lets Main also write Norrebex_fatal.txt.
            throw;
        }
        finally
        {
            // This kills the splash if MainReady never fired. Kill on a process that has already
            // exited throws, and that is ignored.
            try { splashProcess?.Kill(); } catch { }
            splashProcess?.Dispose();
            editorServer.Stop();
            mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }

    /// <summary>Starts the program again with the same arguments; under the dotnet host the
    /// program's own assembly goes first.</summary>
    private static void StartAgain(string[] args)
    {
        var exe = Environment.ProcessPath;
        if (exe is null) return;
        var start = new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = false };
        if (Path.GetFileNameWithoutExtension(exe) == "dotnet")
            start.ArgumentList.Add(typeof(Program).Assembly.Location);
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        System.Diagnostics.Process.Start(start)?.Dispose();
    }

    // Only treat 0 as a clean shutdown — anything else means the run did not close cleanly,
    // so the startup-failed flag is left in place and recovery mode takes over on the next launch.
    internal static bool ShouldClearStartupFailedFlag(int exitCode) => exitCode == 0;

    internal static StartupMode DecideStartupMode(bool isFirstInstance, bool startupFailedFlagExists)
    {
        // The instance check comes before the flag check, so a second launch while the first is
        // still loading forwards its file instead of opening recovery.
        if (!isFirstInstance) return StartupMode.SecondaryInstance;
        if (startupFailedFlagExists) return StartupMode.Recovery;
        return StartupMode.Primary;
    }

    internal enum StartupMode { SecondaryInstance, Recovery, Primary }

    /// <summary>
    /// Launches a minimal recovery window when the startup-failed flag exists.
    /// Caller is responsible for releasing the single-instance mutex.
    /// </summary>
    private static void RunRecoveryMode(string dataDir)
    {
        var error = BackupService.ReadStartupFailedError(dataDir);
        // Build args by hand instead of passing the process command line through.
        var builder = AppBuilder.Configure<RecoveryApp>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

        // The error text goes in as one argument, so spaces in it need no quoting. An empty error
        // gives an empty reason, not the default.
        builder.StartWithClassicDesktopLifetime(
            new[] { $"--recovery-error={error}" },
            ShutdownMode.OnMainWindowClose);
    }

    /// <summary>
    /// Brings an already-running instance's main window to the front.
    /// Called when a second launch is detected.
    /// </summary>
    private static void BringExistingInstanceToFront()
    {
        var self = System.Diagnostics.Process.GetCurrentProcess();
        foreach (var proc in System.Diagnostics.Process.GetProcessesByName(self.ProcessName))
        {
            if (proc.Id == self.Id) continue;
            var hwnd = proc.MainWindowHandle;
            // Processes with the same name but no main window, such as one still starting, are
            // skipped. Only the first match is brought forward.
            if (hwnd == IntPtr.Zero) continue;
            if (IsIconic(hwnd)) ShowWindow(hwnd, SW_RESTORE);
            SetForegroundWindow(hwnd);
            return;
        }
    }

    private static void WireUnhandledExceptionLoggers(Action<string> writeLog)
    {
        // WebView2 can throw MoveFocus errors asynchronously after the native object is torn down.
        // These are filtered by message content and not logged.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            var msg = e.ExceptionObject?.ToString() ?? "";
            // An exception whose text mentions either marker is dropped, including any unrelated
            // one that happens to contain it.
            if (msg.Contains("MoveFocus") || msg.Contains("ICoreWebView2Controller")) return;
            writeLog($"\n=== UnhandledException {DateTime.UtcNow:u} ===\n{msg}\n");
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            writeLog($"\n=== UnobservedTaskException {DateTime.UtcNow:u} ===\n{e.Exception}\n");
            // Marking it observed means the exception has been handled here, after it has been
            // logged.
            e.SetObserved();
        };
    }

    // ── Startup splash ────────────────────────────────────────────────────────

    private static readonly TimeSpan SplashReadyTimeout = TimeSpan.FromSeconds(10);

    // Returns the splash process only after it has signalled "ready" by printing a line on stdout.
    // Returns null (launching without a splash) if the splash can't be spawned or doesn't print
    // ready within SplashReadyTimeout.
    private static System.Diagnostics.Process? StartSplash()
    {
        var splashPath = Norrebex.UI.Views.SplashPreviewLogic.ResolveSplashExePath(
            AppContext.BaseDirectory,
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows),
            File.Exists);
        if (splashPath is null) return null;
        try
        {
            var proc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(splashPath)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardInputEncoding = System.Text.Encoding.UTF8,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                UseShellExecute = false,
                CreateNoWindow = false,
            });
            // Process.Start can return null instead of throwing.
            if (proc is null) return null;

            // This blocks until the splash prints its first stdout line or the timeout passes. The
            // line's content is not checked.
            if (!proc.StandardOutput.ReadLineAsync().Wait(SplashReadyTimeout))
            {
                AppPaths.Log($"Splash not ready after {SplashReadyTimeout.TotalSeconds:0}s — continuing without it");
                try { proc.Kill(); } catch { }
                proc.Dispose();
                return null;
            }

            StartupProgress.Report = msg =>
            {
                // Progress goes to the splash as one "Pct|Msg" line, for example "2|Loading…".
                // Write errors after the splash exits are ignored.
                try { proc.StandardInput.WriteLine($"{msg.Pct}|{msg.Msg}"); } catch { }
            };
            return proc;
        }
        catch (Exception ex) { AppPaths.Log("Splash launch failed", ex); return null; }
    }

    // Once MainReady completes, tell the splash process to exit and close it.
    private static void WireSplashDoneSignal(System.Diagnostics.Process? splashProcess)
    {
        // Without a splash, SplashClosed completes at once so anything awaiting it does not hang.
        if (splashProcess is null) { StartupProgress.SplashClosed.TrySetResult(); return; }
        // This continuation runs however MainReady completes, including fault or cancellation.
        StartupProgress.MainReady.Task.ContinueWith(_ =>
        {
            CloseSplash(splashProcess);
            StartupProgress.SplashClosed.TrySetResult();
        });
    }

    // Asks the splash process to finish and waits briefly for it to exit.
    internal static void CloseSplash(System.Diagnostics.Process splashProcess, int exitTimeoutMs = 2000)
    {
        try
        {
            splashProcess.StandardInput.WriteLine("done");
            // Closing stdin after "done" ends the splash's input stream.
            splashProcess.StandardInput.Close();
        }
        catch { }
        try { splashProcess.WaitForExit(exitTimeoutMs); } catch { }
    }

    private static Avalonia.AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}

sealed class RecoveryApp : Avalonia.Application
{
    // The list of backups and the buttons need the control templates a theme gives; without one
    // the list shows nothing.
    public override void Initialize()
    {
        Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Extract error from args passed by main-process spawn
            var errorArg = desktop.Args?.FirstOrDefault(a => a.StartsWith("--recovery-error="));
            // If the argument is absent, the fallback message is used.
            var errorMessage = errorArg?["--recovery-error=".Length..] ?? "Unknown startup error.";
            desktop.MainWindow = new RecoveryWindow(AppPaths.DataDirectory, errorMessage);
        }
        base.OnFrameworkInitializationCompleted();
    }
}

/// <summary>
/// Bridges the splash process and the main UI: progress updates are sent to the splash,
/// and once the main UI is ready the splash is told to close.
/// </summary>
static class StartupProgress
{
    /// <summary>Sends a progress update to the splash process; no-op when no splash is running.</summary>
    internal static Action<(int Pct, string Msg)> Report { get; set; } = _ => { };

    /// <summary>Completes once the main UI reports it is ready.</summary>
    internal static TaskCompletionSource MainReady { get; } =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Completes once the splash process has been closed.
    /// Pre-completed when no splash process was spawned.
    /// </summary>
    internal static TaskCompletionSource SplashClosed { get; } =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
}
