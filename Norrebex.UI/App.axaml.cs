#nullable enable annotations
#nullable disable warnings

using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Data.Sqlite;
using Norrebex.UI.Services;
using Norrebex.UI.Views;
using Norrebex.Database;
using Norrebex.Core.Services;
using Norrebex.Plugins;

namespace Norrebex.UI;

public sealed partial class App : Application
{
    static DatabaseService? DatabaseService;
    
    internal static PluginAwareProjectService? ProjectService { get; private set; }
    internal static NorrebexEventBus? EventBus { get; private set; }
    internal static PluginHost? PluginHost { get; private set; }
    internal static SearchService? SearchService { get; private set; }
    internal static SettingsService? SettingsService { get; private set; }
    internal static NoteHistoryService? NoteHistoryService { get; private set; }
    internal static ProjectTransferService? ProjectTransfer { get; private set; }
    internal static UpdateService? UpdateService { get; private set; }
    internal static PluginManagerService? PluginManagerService { get; private set; }
    /// <summary>
    /// This defaults to a finished false, so anything awaiting it before the check starts gets no
    /// update result rather than a null task.
    /// </summary>
    internal static Task<bool> UpdatesChecked { get; private set; } = Task.FromResult(false);
    internal static KanbanProfileService? KanbanProfileService { get; private set; }
    internal static string? DataDir { get; private set; }
    internal static string? PendingPackagePath { get; set; }
    internal static NoteEditorView? SharedEditor { get; set; }
    internal static int EditorServerPort { get; set; }
    internal static EditorFileServer? EditorFileServer { get; set; }
    internal static IFileIconProvider FileIconProvider { get; set; } = new LucideFileIconProvider();
    /// <summary>
    /// This defaults to a completed task so shutdown can await it even if initialization never
    /// assigned it.
    /// </summary>
    internal static Task ServicesReady { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Each call opens a new connection rather than handing out the shared MainConnection.
    /// DatabaseService is null until InitializeQuickServices has run.
    /// </summary>
    internal static SqliteConnection OpenWorkerMainConnection() =>
        DatabaseService.OpenMainConnection();

    private static NoteHistoryConversionRunner? _historyConversion;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);

        // An exception escaping a dispatcher callback would otherwise take down the whole
        // process; KeepRunning logs it and decides whether it can be marked as handled.
        Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
            e.Handled = UnhandledUiErrors.KeepRunning(e.Exception, AppPaths.Log);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        var dataDir = GetDataDirectory();
        DataDir = dataDir;

        var windowSettings = InitializeQuickServices(dataDir);
        // Only the settings database and the settings it holds are ready when the window is built.
        // Every other service property stays null until ServicesReady completes, so code reached
        // from the UI has to await it first.
        ServicesReady = Task.Run(() => InitializeServices(dataDir));

        ConfigureDesktopLifetime(windowSettings);

        base.OnFrameworkInitializationCompleted();
    }

    static string GetDataDirectory() => AppPaths.DataDirectory;

    static Norrebex.Core.Models.AppSettings InitializeQuickServices(string dataDir)
    {
        var dbService = new DatabaseService(dataDir);
        // Only the settings database opens on the UI thread; the rest open in
        // InitializeAllDatabases on the background task.
        dbService.InitializeSettingsDb();

        var quickSettings = new SettingsService(dbService.SettingsConnection);
        var windowSettings = LoadStartupSettings(quickSettings);

        // The saved UI language comes straight off the settings row, so resolve it here
        // before any of it renders.
        Language.Load(windowSettings.Language);
        AppTheme.Apply(windowSettings.Theme);
        FileIconProvider = FileIconProviders.For(windowSettings.FileIcons);
        DatabaseService = dbService;
        SettingsService = quickSettings;

        return windowSettings;
    }

    /// Settings that can't be read fall back to the defaults so the window still opens.
    static Norrebex.Core.Models.AppSettings LoadStartupSettings(SettingsService quickSettings)
    {
        try
        {
            return quickSettings.Load();
        }
        catch
        {
            // Any failure while loading, whatever its type, yields default settings.
            return new Norrebex.Core.Models.AppSettings();
        }
    }

    static void InitializeServices(string dataDir)
    {
        StartupProgress.Report((3, "Initializing database…"));
        // This must run before any service below is handed a connection.
        DatabaseService.InitializeAllDatabases();

        // One bus, created here so both the plugin host and the app share it, created
        // with everything else because PluginHost needs it at construction.
        EventBus = new NorrebexEventBus();

        // Note history moved from SQLite to LiteDB; it is migrated once before the
        // service reads from it.
        NoteHistoryDatabase.MigrateFromSqliteIfNeeded(dataDir, DatabaseService.NoteHistoryDatabase.Database);
        // Compaction runs after the migration and before NoteHistoryService takes the database.
        CompactNoteHistoryIfConverted();
        NoteHistoryService = new NoteHistoryService(DatabaseService.NoteHistoryDatabase.Database, SettingsService);

        var history = NoteHistoryService;
        // This is fire-and-forget, so nothing observes a failure in Preload.
        Task.Run(history.Preload);

        // The conversion runs on this same service, so its writes go through the same
        // path as every other save.
        _historyConversion = new NoteHistoryConversionRunner(history, AppPaths.Log);
        _historyConversion.Start(TimeSpan.FromSeconds(30));

        // Create services.
        ProjectService = new PluginAwareProjectService(
            DatabaseService.MainConnection, DatabaseService.ArchiveConnection, EventBus, NoteHistoryService);
        SearchService = new SearchService(
            DatabaseService.MainConnection, DatabaseService.ArchiveConnection, ProjectService);
        KanbanProfileService = new KanbanProfileService(DatabaseService.ProfilesConnection);
        UpdateService = new UpdateService();
        // Updates are checked in the background; the outcome is available through
        // UpdatesChecked.
        StartupProgress.Report((4, "Loading plugins…"));
        PluginManagerService = new PluginManagerService(dataDir);
        // The check needs PluginManagerService, so it has to come after it is created.
        UpdatesChecked = UpdateNotice.CheckAsync(UpdateService, PluginManagerService);

        // Create plugin host and load plugins
        var projectAdapter = new ProjectOperationsAdapter(ProjectService);
        var searchAdapter = new SearchOperationsAdapter(SearchService);
        PluginHost = new PluginHost(dataDir, EventBus, projectAdapter, searchAdapter);
        // This reads the language from the settings row again rather than reusing the startup
        // copy.
        PluginHost.DiscoverAndLoad(SettingsService.Load().Language);

        // Transfers open their own connections rather than sharing the ones the UI uses.
        var host = PluginHost;
        // The porter list is rebuilt from the captured host on every call, so each transfer sees
        // the porters loaded at that moment.
        ProjectTransfer = new ProjectTransferService(
            DatabaseService.OpenMainConnection, DatabaseService.OpenArchiveConnection,
            DatabaseService.OpenProfilesConnection,
            NoteHistoryService,
            () => [.. host.ProjectPorters],
            "Norrebex " + SettingsDialogLogic.GetVersionString(typeof(App).Assembly).TrimStart('v'));
    }

    /// Compacts the note history file once the image conversion has finished, logging
    /// how long it took.
    static void CompactNoteHistoryIfConverted()
    {
        try
        {
            if (DatabaseService.NoteHistoryDatabase.CompactAfterImageConversion() is { } elapsed)
                AppPaths.Log("Note history: file compacted after the image conversion",
                    $"{elapsed.TotalMilliseconds:N0} ms");
        }
        catch (Exception ex)
        {
            AppPaths.Log("Note history: compaction failed", ex);
        }
    }

    void ConfigureDesktopLifetime(Norrebex.Core.Models.AppSettings settings)
    {
        // Without a desktop lifetime there is no window and no exit sequence.
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            return;

        desktop.MainWindow = CreateMainWindow(settings);

        desktop.Exit += (_, _) => OnDesktopExit(desktop);
    }

    /// <summary>
    /// The window starts fully transparent and left out of the taskbar, and App never changes
    /// either.
    /// </summary>
    static MainWindow CreateMainWindow(Norrebex.Core.Models.AppSettings settings) => new()
    {
        Width = settings.WindowWidth,
        Height = settings.WindowHeight,
        Opacity = 0,
        ShowInTaskbar = false
    };

    /// <summary>
    /// Ordered so nothing tries to write into a database that's about to close: stop the
    /// background writers where they're cancellable, wait out the ones that aren't,
    /// persist the window geometry, and only then close the databases.
    /// </summary>
    static void OnDesktopExit(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Background initialization may still be running; let it finish before saving
        // settings or closing the databases.
        AwaitServicesReadyForShutdown();

        // Cancel any .md sync still writing and give it a bounded time to stop.
        MdSyncService.CancelBackgroundWrites();
        // A false result only means the timeout passed; exit carries on either way.
        if (!MdSyncService.WaitForBackgroundWrites(TimeSpan.FromSeconds(10)))
            AppPaths.Log("Exit: an .md sync was still writing 10s after being cancelled", null);

        // This runs while the window and settings connection still exist, ahead of plugin
        // shutdown.
        SaveWindowSettings(desktop);

        // Plugins may still be talking to the database; shut them down before closing it.
        PluginHost?.ShutdownAll();

        // The conversion writes through the history service, so stop it before the
        // remaining snapshots are awaited.
        var conversion = _historyConversion;
        // The conversion is null when background initialization failed before creating it.
        if (conversion is not null && !conversion.StopAndWait(TimeSpan.FromSeconds(10)))
            AppPaths.Log("Exit: the note history conversion was still running 10s after being stopped", null);

        WaitForQueuedSnapshots("Exit");
        DatabaseService?.Dispose();
    }

    static void WaitForQueuedSnapshots(string when)
    {
        // This blocks the calling thread for up to 10 seconds; a timeout is logged and exit
        // continues.
        if (NoteHistoryService is { } service && !service.QueuedSnapshotsDone().Wait(TimeSpan.FromSeconds(10)))
            AppPaths.Log($"{when}: note history snapshots were still being written after 10s", null);
    }

    /// Everything that has to be finished before an update restart: the visible editor's
    /// pending text, queued history snapshots, background .md syncs and the window settings.
    internal static async Task PrepareForUpdateRestartAsync()
    {
        if (SharedEditor is { } editor)
            await editor.FlushPendingSaveAsync(TimeSpan.FromSeconds(2));
        if (NoteHistoryService is { } history)
        {
            // Give queued history snapshots a bounded time to finish before the restart.
            var stored = history.QueuedSnapshotsDone();
            // WhenAny only stops waiting; the snapshot task keeps running after the delay wins.
            if (await Task.WhenAny(stored, Task.Delay(TimeSpan.FromSeconds(10))) != stored)
                AppPaths.Log("Update restart: note history snapshots were still being written after 10s", null);
        }
        // Cancel background .md syncs and wait briefly for them to stop.
        MdSyncService.CancelBackgroundWrites();
        // The timeout result is ignored here, unlike on exit.
        MdSyncService.WaitForBackgroundWrites(TimeSpan.FromSeconds(10));

        // Persist the window geometry and navigation position before restarting.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            SaveWindowSettings(desktop);
    }

    // Background service initialization may still be running at shutdown; wait for it
    // and ignore its failure.
    static void AwaitServicesReadyForShutdown()
    {
        // Any failure from background initialization is swallowed here. A rethrow would abort the
        // exit sequence before the window settings are saved and the databases closed.
        try { ServicesReady.GetAwaiter().GetResult(); } catch { }
    }

    static void SaveWindowSettings(IClassicDesktopStyleApplicationLifetime desktop)
    {
        if (SettingsService is null || desktop.MainWindow is not { } window)
            return;

        // Load-modify-save rather than a fresh AppSettings (which would null every other
        // field), and goes through SettingsService - the single owner of the row.
        var settings = SettingsService.Load();
        // The cast truncates, so a width of 1280.6 is saved as 1280.
        settings.WindowWidth = (int)window.Width;
        settings.WindowHeight = (int)window.Height;
        ApplyLastNavigation(settings);
        SettingsService.Save(settings);
    }

    static void ApplyLastNavigation(Norrebex.Core.Models.AppSettings settings)
    {
        // With no window instance this yields project 0, so a previously saved position is kept.
        // If none was saved, zeros and nulls are written.
        var (projectId, taskId, tab) = MainWindow.Instance?.CurrentNavPosition ?? (0, null, null);

        // With no current project, keep a position that was already saved.
        if (projectId <= 0 && settings.LastProjectId != 0)
            return;

        settings.LastProjectId = projectId;
        settings.LastTaskId = taskId;
        settings.LastTab = tab;
    }
}

internal static class AppPaths
{
    internal const string DataFolderName = "Norrebex";

    internal static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), DataFolderName);

    internal static string CrashLogPath => Path.Combine(DataDirectory, "crash.log");

    internal static string EditorDirectory => Path.Combine(DataDirectory, "Editor");

    /// <summary>Appends a timestamped entry to the crash log. Best-effort: a log that
    /// can't be written is the same non-event as one nothing ever reads.</summary>
    internal static void Log(string title, object? details = null)
    {
        try
        {
            Directory.CreateDirectory(DataDirectory);
            // The log is append-only; each entry starts on a new line under its own header.
            File.AppendAllText(CrashLogPath, $"\n=== {title} {DateTime.UtcNow:u} ===\n{details}\n");
        }
        catch
        {
            // Diagnostics must never become their own crash.
        }
    }
}
