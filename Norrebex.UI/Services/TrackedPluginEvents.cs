/*
 * Adapts the host event bus to the plugin's events interface and records every subscription the
 * plugin makes. Each event's add and remove accessor passes through Add or Remove with lambdas
 * that subscribe or unsubscribe on the matching bus event. Add and Remove share the handler list
 * and the closed flag, both guarded by locking the list itself. Once RemoveAll runs, the flag
 * stays set and later adds never reach the bus.
 */
using Norrebex.Plugins;

namespace Norrebex.UI.Services;

/// <summary>
/// The events one plugin is handed: each handler it adds goes onto the host bus and is noted here,
/// so <see cref="RemoveAll"/> takes off whatever the plugin left subscribed when it is shut down or
/// fails to start. A plugin still holding its handlers would keep running after shutdown and keep
/// its load context from unloading.
/// </summary>
internal sealed class TrackedPluginEvents : INorrebexEvents
{
    private readonly NorrebexEventBus _bus;
    /// <summary>
    /// Each entry keeps the event name, so a removal only matches the event it was added to, and an
    /// undo action built at add time, so RemoveAll needs no per-event code.
    /// </summary>
    private readonly List<(string Event, Delegate Handler, Action Remove)> _handlers = [];
    /// <summary>
    /// Set only by RemoveAll and never cleared.
    /// </summary>
    private bool _closed;

    internal TrackedPluginEvents(NorrebexEventBus bus) => _bus = bus;

    public event EventHandler<ProjectEventArgs>? ProjectCreated
    {
        // Every event below repeats this shape: the name keys the entry, the first lambda
        // subscribes on the bus, and the second is stored as the entry's undo.
        add => Add(nameof(ProjectCreated), value, h => _bus.ProjectCreated += h, h => _bus.ProjectCreated -= h);
        remove => Remove(nameof(ProjectCreated), value, h => _bus.ProjectCreated -= h);
    }

    public event EventHandler<ProjectEventArgs>? ProjectUpdated
    {
        add => Add(nameof(ProjectUpdated), value, h => _bus.ProjectUpdated += h, h => _bus.ProjectUpdated -= h);
        remove => Remove(nameof(ProjectUpdated), value, h => _bus.ProjectUpdated -= h);
    }

    public event EventHandler<ProjectEventArgs>? ProjectDeleted
    {
        add => Add(nameof(ProjectDeleted), value, h => _bus.ProjectDeleted += h, h => _bus.ProjectDeleted -= h);
        remove => Remove(nameof(ProjectDeleted), value, h => _bus.ProjectDeleted -= h);
    }

    public event EventHandler<ProjectEventArgs>? ProjectArchived
    {
        add => Add(nameof(ProjectArchived), value, h => _bus.ProjectArchived += h, h => _bus.ProjectArchived -= h);
        remove => Remove(nameof(ProjectArchived), value, h => _bus.ProjectArchived -= h);
    }

    public event EventHandler<ProjectEventArgs>? ProjectUnarchived
    {
        add => Add(nameof(ProjectUnarchived), value, h => _bus.ProjectUnarchived += h, h => _bus.ProjectUnarchived -= h);
        remove => Remove(nameof(ProjectUnarchived), value, h => _bus.ProjectUnarchived -= h);
    }

    public event EventHandler<ProjectStatusChangedEventArgs>? ProjectStatusChanged
    {
        add => Add(nameof(ProjectStatusChanged), value, h => _bus.ProjectStatusChanged += h, h => _bus.ProjectStatusChanged -= h);
        remove => Remove(nameof(ProjectStatusChanged), value, h => _bus.ProjectStatusChanged -= h);
    }

    public event EventHandler<TaskEventArgs>? TaskCreated
    {
        add => Add(nameof(TaskCreated), value, h => _bus.TaskCreated += h, h => _bus.TaskCreated -= h);
        remove => Remove(nameof(TaskCreated), value, h => _bus.TaskCreated -= h);
    }

    public event EventHandler<TaskEventArgs>? TaskUpdated
    {
        add => Add(nameof(TaskUpdated), value, h => _bus.TaskUpdated += h, h => _bus.TaskUpdated -= h);
        remove => Remove(nameof(TaskUpdated), value, h => _bus.TaskUpdated -= h);
    }

    public event EventHandler<TaskEventArgs>? TaskDeleted
    {
        add => Add(nameof(TaskDeleted), value, h => _bus.TaskDeleted += h, h => _bus.TaskDeleted -= h);
        remove => Remove(nameof(TaskDeleted), value, h => _bus.TaskDeleted -= h);
    }

    public event EventHandler<TaskStatusChangedEventArgs>? TaskStatusChanged
    {
        add => Add(nameof(TaskStatusChanged), value, h => _bus.TaskStatusChanged += h, h => _bus.TaskStatusChanged -= h);
        remove => Remove(nameof(TaskStatusChanged), value, h => _bus.TaskStatusChanged -= h);
    }

    public event EventHandler<TaskNotesChangedEventArgs>? TaskNotesChanged
    {
        add => Add(nameof(TaskNotesChanged), value, h => _bus.TaskNotesChanged += h, h => _bus.TaskNotesChanged -= h);
        remove => Remove(nameof(TaskNotesChanged), value, h => _bus.TaskNotesChanged -= h);
    }

    /// <summary>Takes every handler the plugin still has on the bus off it; later adds are ignored.</summary>
    internal void RemoveAll()
    {
        List<(string Event, Delegate Handler, Action Remove)> left;
        lock (_handlers)
        {
            _closed = true;
            // The entries are copied and cleared under the lock, and the bus unsubscribes run
            // after it is released, so no bus call is made while the lock is held.
            left = [.. _handlers];
            _handlers.Clear();
        }
        foreach (var handler in left)
            handler.Remove();
    }

    private void Add<T>(string name, EventHandler<T>? handler, Action<EventHandler<T>> add, Action<EventHandler<T>> remove)
    {
        // A null handler is neither recorded nor put on the bus.
        if (handler is null) return;
        lock (_handlers)
        {
            if (_closed) return;
            // Adding the same handler twice records two entries and makes two bus subscriptions;
            // one later remove drops one of each, and RemoveAll takes off the other.
            _handlers.Add((name, handler, () => remove(handler)));
        }
        // The bus subscribe runs outside the lock, after the entry is recorded.
        add(handler);
    }

    private void Remove<T>(string name, EventHandler<T>? handler, Action<EventHandler<T>> remove)
    {
        if (handler is null) return;
        lock (_handlers)
        {
            // The last match goes, as a multicast delegate removes the last subscription of a
            // handler added twice.
            var index = _handlers.FindLastIndex(h => h.Event == name && h.Handler.Equals(handler));
            // A handler that was never recorded here, or has already been removed, leaves the bus
            // untouched, so a plugin can only take off subscriptions it made through this object.
            if (index < 0) return;
            _handlers.RemoveAt(index);
        }
        // The bus unsubscribe runs outside the lock, after the entry is dropped.
        remove(handler);
    }
}
