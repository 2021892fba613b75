/*
 * Decorates ProjectService by overriding its write methods: each override calls the base method
 * first and only then raises events on NorrebexEventBus, so an exception from the base skips the
 * event and listeners only hear of changes that went through. Task writes go through two helpers.
 * Created snapshots the project's computed status before the insert. Updated snapshots both the
 * task's status and the project's status, runs the change, then compares. ProjectStatusMoved
 * recomputes the project status and raises an event only when it differs. The snapshots must be
 * taken before the base call, since afterwards only the new state can be read.
 */
using Microsoft.Data.Sqlite;
using Norrebex.Core.Models;
using Norrebex.Core.Services;
using Norrebex.Plugins;

namespace Norrebex.UI.Services;

/// <summary>
/// The program's ProjectService: after each change it raises the matching event on the bus the
/// plugins listen to, and a project status event when the change moved the project's light.
/// </summary>
internal sealed class PluginAwareProjectService(
    SqliteConnection mainConnection, SqliteConnection archiveConnection, NorrebexEventBus events, NoteHistoryService? noteHistory)
    : ProjectService(mainConnection, archiveConnection, noteHistory)
{
    public override int CreateProject(string emoji, string name, string? description = null)
    {
        var id = base.CreateProject(emoji, name, description);
        events.RaiseProjectCreated(id);
        return id;
    }

    public override void UpdateProject(int id, string emoji, string name, string? description)
    {
        base.UpdateProject(id, emoji, name, description);
        events.RaiseProjectUpdated(id);
    }

    public override void SetMdRepoPath(int id, string? paths)
    {
        base.SetMdRepoPath(id, paths);
        events.RaiseProjectUpdated(id);
    }

    public override void DeleteProject(int id)
    {
        base.DeleteProject(id);
        events.RaiseProjectDeleted(id);
    }

    public override void ArchiveProject(int id)
    {
        base.ArchiveProject(id);
        events.RaiseProjectArchived(id);
    }

    public override void UnarchiveProject(int id)
    {
        base.UnarchiveProject(id);
        events.RaiseProjectUnarchived(id);
    }

    public override int CreateTask(int projectId, string name, string? description = null) =>
        Created(projectId, () => base.CreateTask(projectId, name, description));

    public override int CreateChildTask(int parentTaskId, int projectId, string name, string? description = null) =>
        Created(projectId, () => base.CreateChildTask(parentTaskId, projectId, name, description));

    public override int CreateTodoList(int projectId, int? parentTaskId, string name, string? description = null) =>
        Created(projectId, () => base.CreateTodoList(projectId, parentTaskId, name, description));

    public override int CreateKanbanBoard(int projectId, int? parentTaskId, string name, string? description, KanbanProfile profile) =>
        Created(projectId, () => base.CreateKanbanBoard(projectId, parentTaskId, name, description, profile));

    public override int CreateCard(int parentId, int projectId, string name, string stepsJson) =>
        Created(projectId, () => base.CreateCard(parentId, projectId, name, stepsJson));

    public override void RenameTask(int id, string name, string? description) =>
        Updated(id, () => base.RenameTask(id, name, description), statusMayMove: false);

    public override void UpdateTask(int id, string name, string? description, NorrebexStatus status, string? notes = null) =>
        Updated(id, () => base.UpdateTask(id, name, description, status, notes), notesChanged: notes is not null);

    public override void SetTaskStatus(int id, NorrebexStatus status) => Updated(id, () => base.SetTaskStatus(id, status));

    public override void UpdateTaskNotes(int id, string notes) =>
        Updated(id, () => base.UpdateTaskNotes(id, notes), notesChanged: true, statusMayMove: false);

    public override void UpdateDodSteps(int id, string stepsJson) => Updated(id, () => base.UpdateDodSteps(id, stepsJson));

    public override bool ReparentTask(int taskId, int? newParentId, int projectId)
    {
        var moved = false;
        // The lambda writes to moved so the base call's bool survives the Action-based helper;
        // TaskUpdated is raised even when the base returns false.
        Updated(taskId, () => moved = base.ReparentTask(taskId, newParentId, projectId));
        return moved;
    }

    public override void RemoveTaskFromProject(int taskId, int projectId)
    {
        // Read before the removal so the comparison sees the project as it was with the task still
        // in it.
        var before = ComputeProjectStatus(projectId);
        base.RemoveTaskFromProject(taskId, projectId);
        events.RaiseTaskDeleted(taskId, projectId);
        ProjectStatusMoved(projectId, before);
    }

    public override void DeleteTask(int id)
    {
        // Read before the base call, while the task still exists; with no project the event
        // carries 0, no project status event is raised, and the White baseline goes unused.
        var projectId = GetProjectIdOfTask(id);
        var before = projectId is { } p ? ComputeProjectStatus(p) : NorrebexStatus.White;
        base.DeleteTask(id);
        events.RaiseTaskDeleted(id, projectId ?? 0);
        if (projectId is { } project)
            ProjectStatusMoved(project, before);
    }

    public override int AddAttachment(int taskId, string fileName, string? mimeType, byte[] data)
    {
        var id = 0;
        // The attachment still raises TaskUpdated, but statusMayMove false skips both status
        // snapshots and the second task read.
        Updated(taskId, () => id = base.AddAttachment(taskId, fileName, mimeType, data), statusMayMove: false);
        return id;
    }

    /// <summary>
    /// Order is snapshot, create, TaskCreated, then the project status event, so listeners see the
    /// new task before any change of the project's light; the id from the base call is returned
    /// unchanged.
    /// </summary>
    private int Created(int projectId, Func<int> create)
    {
        var before = ComputeProjectStatus(projectId);
        var id = create();
        events.RaiseTaskCreated(id, projectId);
        ProjectStatusMoved(projectId, before);
        return id;
    }

    /// <summary>Runs a change of one task and announces it: updated, its notes or its status
    /// changed, and the project's light when it moved. A change that can't move a status (a
    /// name, a note, a file; the note is saved as the user types) skips reading them.</summary>
    private void Updated(int taskId, Action change, bool notesChanged = false, bool statusMayMove = true)
    {
        // A task with no project maps to 0, and the projectId > 0 test below then skips the
        // project snapshot.
        var projectId = GetProjectIdOfTask(taskId) ?? 0;
        // With statusMayMove set, one change costs two task reads and two project status
        // computations.
        var statusBefore = statusMayMove ? GetTask(taskId)?.Status : null;
        var projectBefore = statusMayMove && projectId > 0 ? ComputeProjectStatus(projectId) : (NorrebexStatus?)null;
        change();
        events.RaiseTaskUpdated(taskId, projectId);
        if (notesChanged)
            events.RaiseTaskNotesChanged(taskId, projectId);
        // No status event is possible when statusBefore is null, either because statusMayMove was
        // false or because the task wasn't found. If the task is gone after the change, the second
        // GetTask yields nothing and no event is raised.
        if (statusBefore is { } old && GetTask(taskId)?.Status is { } statusAfter && old != statusAfter)
            events.RaiseTaskStatusChanged(taskId, projectId, old, statusAfter);
        if (projectBefore is { } before)
            ProjectStatusMoved(projectId, before);
    }

    private void ProjectStatusMoved(int projectId, NorrebexStatus before)
    {
        // Raises nothing when the light is unchanged, so callers can run it after every change
        // without checking first.
        var after = ComputeProjectStatus(projectId);
        if (after != before)
            events.RaiseProjectStatusChanged(projectId, before, after);
    }
}
