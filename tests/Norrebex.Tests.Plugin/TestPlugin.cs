using Avalonia.Controls;
using Norrebex.Core.Export;
using Norrebex.Plugins;

namespace Norrebex.Tests.Plugin;

/// <summary>
/// Test plugin: notes on each new task that it saw it, counts the updates of each task, shows the
/// count in a task tab and carries the counts in project packages.
/// </summary>
public sealed class TestPlugin : INorrebexPlugin
{
    internal const string SeenLine = "Seen by the test plugin";

    private readonly UpdatesTab _tab = new();
    private INorrebexContext? _context;

    public string Id => "norrebex.tests.plugin";
    public string Name => "Test plugin";
    public string Version => "1.0.0";

    public void Initialize(INorrebexContext context)
    {
        _context = context;
        context.Events.TaskCreated += (_, e) => context.AppendToNotes(e.TaskId, SeenLine);
        context.Events.TaskUpdated += (_, e) => _tab.Count(e.TaskId);
        context.RegisterTabProvider(_tab, _tab.CreatePanel);
        context.RegisterProjectPorter(new UpdatesPorter(_tab.Updates));
    }

    // The handlers stay subscribed: the host is the one to take them off.
    public void Shutdown() => _context?.Logger.Info("stopped");
}

/// <summary>Test plugin that fails to start after subscribing and registering a tab.</summary>
public sealed class FailingPlugin : INorrebexPlugin
{
    public string Id => "norrebex.tests.failing";
    public string Name => "Failing test plugin";
    public string Version => "1.0.0";

    public void Initialize(INorrebexContext context)
    {
        context.Events.TaskCreated += (_, e) => context.AppendToNotes(e.TaskId, "Seen by the failing plugin");
        context.RegisterTabProvider(new UpdatesTab(), () => new TextBlock());
        throw new InvalidOperationException("The failing test plugin fails on purpose.");
    }

    public void Shutdown() => throw new InvalidOperationException("Never started.");
}

/// <summary>The tab: the number of updates of the task shown, also as its badge.</summary>
internal sealed class UpdatesTab : ITaskTabProvider, ITaskTabBadge
{
    // Made on first show, on the UI thread, as plugins start on a background thread.
    private TextBlock? _panel;

    internal Dictionary<int, int> Updates { get; } = [];

    public string TabId => "test-plugin";
    public string TabLabel => "Test plugin";
    public event EventHandler? BadgeChanged;

    public void OnTaskChanged(int taskId)
    {
        if (_panel is not null)
            _panel.Text = $"Updates seen: {GetBadgeCount(taskId) ?? 0}";
    }

    public int? GetBadgeCount(int taskId)
    {
        lock (Updates) return Updates.TryGetValue(taskId, out var n) ? n : null;
    }

    internal object CreatePanel() => _panel ??= new TextBlock { Margin = new Avalonia.Thickness(12) };

    internal void Count(int taskId)
    {
        lock (Updates) Updates[taskId] = Updates.GetValueOrDefault(taskId) + 1;
        BadgeChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>Writes the update counts as "task key=count" lines and reads them back.</summary>
internal sealed class UpdatesPorter(Dictionary<int, int> updates) : IProjectDataPorter
{
    private const string Part = "updates.txt";

    public int FormatVersion => 1;

    public int Export(IReadOnlyDictionary<int, string> tasks, IExtensionWriter writer, CancellationToken cancel)
    {
        lock (updates)
        {
            var lines = tasks.Where(t => updates.ContainsKey(t.Key)).Select(t => $"{t.Value}={updates[t.Key]}").ToList();
            if (lines.Count == 0) return 0;
            writer.AddText(Part, "text/plain", string.Join("\n", lines));
            return 1;
        }
    }

    public void Import(IExtensionReader reader, IReadOnlyDictionary<string, int> tasks, ImportMode mode, int formatVersion, CancellationToken cancel)
    {
        if (!reader.Parts.Contains(Part)) return;
        foreach (var line in reader.ReadText(Part).Split('\n'))
        {
            var (key, count) = (line[..line.LastIndexOf('=')], int.Parse(line[(line.LastIndexOf('=') + 1)..]));
            if (tasks.TryGetValue(key, out var taskId))
                lock (updates) updates[taskId] = count;
        }
    }
}
