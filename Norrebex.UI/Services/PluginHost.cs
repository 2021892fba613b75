using System.Net;
using Avalonia.VisualTree;
using Norrebex.Core.Export;
using Norrebex.Plugins;
using Norrebex.UI.Views;

namespace Norrebex.UI.Services;

/// <summary>
/// Loads the plugins installed under the data folder's plugins folder, one folder each in its own
/// <see cref="PluginLoadContext"/>, starts them with an <see cref="INorrebexContext"/> and keeps
/// what they register: task tabs and project data porters. A plugin that throws while it is created
/// or started is logged and left out, with anything it had registered.
/// </summary>
internal sealed class PluginHost
{
    internal const string PluginsFolderName = "plugins";

    private readonly string _dataDir;
    private readonly NorrebexEventBus _bus;
    private readonly IProjectOperations _projects;
    private readonly ISearchOperations _search;
    private readonly object _gate = new();
    private readonly List<LoadedPlugin> _loaded = [];
    // Each registration remembers the plugin context it came through, so a plugin that fails to
    // start can be taken out again.
    private readonly List<(PluginContext Owner, ITaskTabProvider Provider, Func<object> PanelFactory)> _tabs = [];
    private readonly List<(PluginContext Owner, IPackageExtension Porter)> _porters = [];

    public PluginHost(string dataDir, NorrebexEventBus bus, IProjectOperations projects, ISearchOperations search)
    {
        _dataDir = dataDir;
        _bus = bus;
        _projects = projects;
        _search = search;
    }

    internal static string PluginsDirectory(string dataDir) => Path.Combine(dataDir, PluginsFolderName);

    /// <summary>The porters plugins registered, as package extensions for export and import.</summary>
    public IEnumerable<IPackageExtension> ProjectPorters { get { lock (_gate) return [.. _porters.Select(p => p.Porter)]; } }

    /// <summary>The task tabs plugins registered, with the factory of each tab's panel.</summary>
    public IReadOnlyList<(ITaskTabProvider Provider, Func<object> PanelFactory)> TabProviders
    {
        get { lock (_gate) return [.. _tabs.Select(t => (t.Provider, t.PanelFactory))]; }
    }

    /// <summary>
    /// Loads every plugin folder. Folders starting with a dot are the manager's work in progress.
    /// </summary>
    public void DiscoverAndLoad(string language)
    {
        var root = PluginsDirectory(_dataDir);
        if (!Directory.Exists(root)) return;
        foreach (var folder in Directory.GetDirectories(root).Order(StringComparer.Ordinal))
        {
            if (Path.GetFileName(folder).StartsWith('.')) continue;
            LoadFolder(folder, language);
        }
    }

    /// <summary>
    /// Shuts each plugin down, takes its handlers off the bus and lets its load context go. One
    /// plugin failing to shut down does not keep the others running.
    /// </summary>
    public void ShutdownAll()
    {
        LoadedPlugin[] loaded;
        lock (_gate)
        {
            loaded = [.. _loaded];
            _loaded.Clear();
            _tabs.Clear();
            _porters.Clear();
        }
        foreach (var plugin in loaded)
        {
            try { plugin.Plugin.Shutdown(); }
            catch (Exception ex) { AppPaths.Log($"Plugin {plugin.Plugin.GetType().FullName}: shutdown failed", ex); }
            plugin.Events.RemoveAll();
            plugin.Context.Unload();
        }
    }

    private void LoadFolder(string folder, string language)
    {
        var context = new PluginLoadContext(folder);
        var started = 0;
        foreach (var dll in Directory.GetFiles(folder, "*.dll").Order(StringComparer.Ordinal))
        {
            // A copy of a program assembly beside the plugin would give it types of its own.
            if (PluginLoadContext.IsShared(Path.GetFileNameWithoutExtension(dll))) continue;
            Type[] types;
            try
            {
                types = context.LoadPluginAssembly(dll).GetExportedTypes();
            }
            catch (BadImageFormatException)
            {
                // A native library the plugin ships is no assembly to look into.
                continue;
            }
            catch (Exception ex)
            {
                AppPaths.Log($"Plugin assembly {dll} could not be read", ex);
                continue;
            }
            foreach (var type in types.Where(t => t is { IsClass: true, IsAbstract: false } && typeof(INorrebexPlugin).IsAssignableFrom(t)))
                if (Start(type, context, language)) started++;
        }
        if (started == 0) context.Unload();
    }

    private bool Start(Type type, PluginLoadContext loadContext, string language)
    {
        var events = new TrackedPluginEvents(_bus);
        var context = new PluginContext(this, events, language, type.FullName ?? type.Name);
        try
        {
            var plugin = (INorrebexPlugin)Activator.CreateInstance(type)!;
            context.Plugin = plugin;
            plugin.Initialize(context);
            lock (_gate) _loaded.Add(new LoadedPlugin(plugin, loadContext, events));
            return true;
        }
        catch (Exception ex)
        {
            AppPaths.Log($"Plugin {type.FullName} failed to start and was skipped", ex);
            events.RemoveAll();
            lock (_gate)
            {
                _tabs.RemoveAll(t => t.Owner == context);
                _porters.RemoveAll(p => p.Owner == context);
            }
            return false;
        }
    }

    /// <summary>
    /// Appends a paragraph to the task's note. When the note is open in an editor on the UI thread,
    /// the line goes into that editor, since its next save would otherwise write over the change.
    /// A closed window's editor saves nothing more (plugins shut down after the window closes), so
    /// the line is stored then.
    /// </summary>
    private void AppendToNotes(int taskId, string text)
    {
        if (MainWindow.Instance is { } window && window.CheckAccess() && window.IsVisible
            && window.GetVisualDescendants().OfType<INoteAppendTarget>().FirstOrDefault(t => t.IsEditingTask(taskId)) is { } editor)
        {
            editor.AppendContent(text);
            return;
        }
        var task = _projects.GetTask(taskId) ?? throw new ArgumentException($"No task {taskId}.", nameof(taskId));
        // The note is stored back as plain HTML, one of the two forms a stored note takes.
        var html = TaskCompareLogic.ExtractRawNotesHtml(task.Notes);
        _projects.UpdateTaskNotes(taskId, html + "<p>" + WebUtility.HtmlEncode(text) + "</p>");
    }

    /// <summary>What one plugin is handed; it registers into the host under its own name.</summary>
    private sealed class PluginContext(PluginHost host, TrackedPluginEvents events, string language, string typeName) : INorrebexContext
    {
        internal INorrebexPlugin? Plugin { get; set; }

        public IProjectOperations Projects => host._projects;
        public ISearchOperations Search => host._search;
        public INorrebexEvents Events => events;
        public string DataDirectory => host._dataDir;
        public string Language => language;
        public IPluginLogger Logger { get; } = new PluginLogger(typeName);

        public void AppendToNotes(int taskId, string text) => host.AppendToNotes(taskId, text);

        public void RegisterTabProvider(ITaskTabProvider provider, Func<object> panelFactory)
        {
            lock (host._gate) host._tabs.Add((this, provider, panelFactory));
        }

        public void RegisterProjectPorter(IProjectDataPorter porter)
        {
            var plugin = Plugin ?? throw new InvalidOperationException("Porters are registered once the plugin exists.");
            var extension = new PluginPackageExtension(plugin.Id, plugin.Name, porter);
            lock (host._gate) host._porters.Add((this, extension));
        }
    }

    /// <summary>Writes a plugin's messages to the program's log under the plugin's type name.</summary>
    private sealed class PluginLogger(string source) : IPluginLogger
    {
        public void Info(string message) => AppPaths.Log($"Plugin {source}: {message}");
        public void Warning(string message) => AppPaths.Log($"Plugin {source} warning: {message}");
        public void Error(string message, Exception? ex = null) => AppPaths.Log($"Plugin {source} error: {message}", ex);
    }
}
