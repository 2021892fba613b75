/*
 * Event argument types and the event set that tell plugins about project and task changes. Each
 * argument carries only ids, and status changes also carry the old and new status, so a handler
 * that needs names or contents must load them through the project operations.
 */
using System;
using Norrebex.Core.Models;

namespace Norrebex.Plugins;

public class ProjectEventArgs : EventArgs
{
    public int ProjectId { get; }
    public ProjectEventArgs(int projectId) { ProjectId = projectId; }
}

/// <summary>
/// Adds the before and after status to the project id from the base class.
/// </summary>
public sealed class ProjectStatusChangedEventArgs : ProjectEventArgs
{
    public NorrebexStatus OldStatus { get; }
    public NorrebexStatus NewStatus { get; }
    public ProjectStatusChangedEventArgs(int projectId, NorrebexStatus oldStatus, NorrebexStatus newStatus) : base(projectId)
    {
        OldStatus = oldStatus;
        NewStatus = newStatus;
    }
}

/// <summary>
/// Carries both ids, so a handler can filter by project without loading the task.
/// </summary>
public class TaskEventArgs : EventArgs
{
    public int TaskId { get; }
    public int ProjectId { get; }
    public TaskEventArgs(int taskId, int projectId) { TaskId = taskId; ProjectId = projectId; }
}

public sealed class TaskStatusChangedEventArgs : TaskEventArgs
{
    public NorrebexStatus OldStatus { get; }
    public NorrebexStatus NewStatus { get; }
    public TaskStatusChangedEventArgs(int taskId, int projectId, NorrebexStatus oldStatus, NorrebexStatus newStatus) : base(taskId, projectId)
    {
        OldStatus = oldStatus;
        NewStatus = newStatus;
    }
}

/// <summary>
/// Adds nothing to the base, so handlers must read the new notes themselves.
/// </summary>
public sealed class TaskNotesChangedEventArgs : TaskEventArgs
{
    public TaskNotesChangedEventArgs(int taskId, int projectId) : base(taskId, projectId) { }
}

/// <summary>
/// Status changes have their own events with typed arguments, separate from the general update
/// events.
/// </summary>
public interface INorrebexEvents
{
    event EventHandler<ProjectEventArgs>? ProjectCreated;
    event EventHandler<ProjectEventArgs>? ProjectUpdated;
    event EventHandler<ProjectEventArgs>? ProjectDeleted;
    event EventHandler<ProjectEventArgs>? ProjectArchived;
    event EventHandler<ProjectEventArgs>? ProjectUnarchived;
    event EventHandler<ProjectStatusChangedEventArgs>? ProjectStatusChanged;

    event EventHandler<TaskEventArgs>? TaskCreated;
    event EventHandler<TaskEventArgs>? TaskUpdated;
    event EventHandler<TaskEventArgs>? TaskDeleted;
    event EventHandler<TaskStatusChangedEventArgs>? TaskStatusChanged;
    event EventHandler<TaskNotesChangedEventArgs>? TaskNotesChanged;
}
