/*
 * Captures plugin events raised on its own bus and replays them later onto another bus. The
 * constructor subscribes eleven project and task events, each handler enqueuing a closure that
 * re-raises the same event with the same arguments. DeliverTo drains the queue in arrival order
 * onto the target, and events raised afterwards wait until the next call.
 */
using System.Collections.Concurrent;
using Norrebex.Plugins;

namespace Norrebex.UI.Services;

/// <summary>
/// Holding pen for plugin events raised before they can be delivered. Every event raised on
/// <see cref="Bus"/> is queued in a <see cref="ConcurrentQueue{T}"/> and replayed onto a target
/// bus by <see cref="DeliverTo"/>.
/// </summary>
internal sealed class QueuedEventBus
{
    /// <summary>
    /// Each entry holds the captured event values and is applied to whichever bus DeliverTo is
    /// given.
    /// </summary>
    private readonly ConcurrentQueue<Action<NorrebexEventBus>> _queue = new();

    internal NorrebexEventBus Bus { get; } = new();

    internal QueuedEventBus()
    {
        Bus.ProjectCreated     += (_, e) => _queue.Enqueue(b => b.RaiseProjectCreated(e.ProjectId));
        Bus.ProjectUpdated     += (_, e) => _queue.Enqueue(b => b.RaiseProjectUpdated(e.ProjectId));
        Bus.ProjectDeleted     += (_, e) => _queue.Enqueue(b => b.RaiseProjectDeleted(e.ProjectId));
        Bus.ProjectArchived    += (_, e) => _queue.Enqueue(b => b.RaiseProjectArchived(e.ProjectId));
        Bus.ProjectUnarchived  += (_, e) => _queue.Enqueue(b => b.RaiseProjectUnarchived(e.ProjectId));
        Bus.ProjectStatusChanged += (_, e) => _queue.Enqueue(b => b.RaiseProjectStatusChanged(e.ProjectId, e.OldStatus, e.NewStatus));

        Bus.TaskCreated        += (_, e) => _queue.Enqueue(b => b.RaiseTaskCreated(e.TaskId, e.ProjectId));
        Bus.TaskUpdated        += (_, e) => _queue.Enqueue(b => b.RaiseTaskUpdated(e.TaskId, e.ProjectId));
        Bus.TaskDeleted        += (_, e) => _queue.Enqueue(b => b.RaiseTaskDeleted(e.TaskId, e.ProjectId));
        Bus.TaskStatusChanged  += (_, e) => _queue.Enqueue(b => b.RaiseTaskStatusChanged(e.TaskId, e.ProjectId, e.OldStatus, e.NewStatus));
        Bus.TaskNotesChanged   += (_, e) => _queue.Enqueue(b => b.RaiseTaskNotesChanged(e.TaskId, e.ProjectId));
    }

    internal void DeliverTo(NorrebexEventBus target)
    {
        // The loop ends once the queue is empty. An exception from one delivery stops the drain,
        // and the remaining entries stay queued for a later call.
        while (_queue.TryDequeue(out var deliver))
            deliver(target);
    }
}
