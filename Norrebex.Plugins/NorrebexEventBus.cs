/*
 * Concrete event hub for plugins. Host code calls a Raise method, which builds the matching
 * argument object and passes it to SafeRaise. SafeRaise then calls each subscriber in turn. A
 * subscriber that throws is skipped, so later subscribers still run and the caller of Raise never
 * sees the exception.
 */
using System;
using Norrebex.Core.Models;

namespace Norrebex.Plugins;

public sealed class NorrebexEventBus : INorrebexEvents
{
    public event EventHandler<ProjectEventArgs>? ProjectCreated;
    public event EventHandler<ProjectEventArgs>? ProjectUpdated;
    public event EventHandler<ProjectEventArgs>? ProjectDeleted;
    public event EventHandler<ProjectEventArgs>? ProjectArchived;
    public event EventHandler<ProjectEventArgs>? ProjectUnarchived;
    public event EventHandler<ProjectStatusChangedEventArgs>? ProjectStatusChanged;

    public event EventHandler<TaskEventArgs>? TaskCreated;
    public event EventHandler<TaskEventArgs>? TaskUpdated;
    public event EventHandler<TaskEventArgs>? TaskDeleted;
    public event EventHandler<TaskStatusChangedEventArgs>? TaskStatusChanged;
    public event EventHandler<TaskNotesChangedEventArgs>? TaskNotesChanged;

    /// <summary>
    /// Each Raise method reads its event field once and passes that delegate, so the subscribers
    /// called are those present at that moment.
    /// </summary>
    public void RaiseProjectCreated(int id) => SafeRaise(ProjectCreated, new ProjectEventArgs(id));
    public void RaiseProjectUpdated(int id) => SafeRaise(ProjectUpdated, new ProjectEventArgs(id));
    public void RaiseProjectDeleted(int id) => SafeRaise(ProjectDeleted, new ProjectEventArgs(id));
    public void RaiseProjectArchived(int id) => SafeRaise(ProjectArchived, new ProjectEventArgs(id));
    public void RaiseProjectUnarchived(int id) => SafeRaise(ProjectUnarchived, new ProjectEventArgs(id));
    public void RaiseProjectStatusChanged(int id, NorrebexStatus oldS, NorrebexStatus newS)
        => SafeRaise(ProjectStatusChanged, new ProjectStatusChangedEventArgs(id, oldS, newS));
    public void RaiseTaskCreated(int taskId, int projectId) => SafeRaise(TaskCreated, new TaskEventArgs(taskId, projectId));
    public void RaiseTaskUpdated(int taskId, int projectId) => SafeRaise(TaskUpdated, new TaskEventArgs(taskId, projectId));
    public void RaiseTaskDeleted(int taskId, int projectId) => SafeRaise(TaskDeleted, new TaskEventArgs(taskId, projectId));
    public void RaiseTaskStatusChanged(int taskId, int projectId, NorrebexStatus oldS, NorrebexStatus newS)
        => SafeRaise(TaskStatusChanged, new TaskStatusChangedEventArgs(taskId, projectId, oldS, newS));
    public void RaiseTaskNotesChanged(int taskId, int projectId) => SafeRaise(TaskNotesChanged, new TaskNotesChangedEventArgs(taskId, projectId));

    /// <summary>
    /// Takes the delegate as a parameter rather than reading the field again, so subscribers added
    /// or removed during the loop don't change this pass.
    /// </summary>
    private void SafeRaise<T>(EventHandler<T>? handler, T args) where T : EventArgs
    {
        // A null delegate means no one subscribed, so nothing is called.
        if (handler is null) return;
        // Calling each entry on its own keeps one failing subscriber from stopping the rest.
        // Invoking the multicast delegate directly would stop at the first exception.
        foreach (var sub in handler.GetInvocationList())
        {
            // Every entry came from an EventHandler<T>, so the cast matches, and the bus itself is
            // passed as sender. The exception is dropped and not logged.
            try { ((EventHandler<T>)sub)(this, args); }
            catch (Exception) { /* swallow for robustness */ }
        }
    }
}
