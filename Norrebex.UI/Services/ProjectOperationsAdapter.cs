/*
 * Implements the plugin-facing IProjectOperations by forwarding each call unchanged to the
 * ProjectService it was constructed with; it holds no state and adds no checks. Plugins reach only
 * this subset of the service's operations. When the service passed in is the plugin-aware one,
 * changes a plugin makes raise events on the bus just like the program's own.
 */
using Norrebex.Core.Models;
using Norrebex.Core.Services;
using Norrebex.Plugins;
using Task = Norrebex.Core.Models.Task;

namespace Norrebex.UI.Services;

/// <summary>
/// The project operations a plugin is handed, carried out by the program's ProjectService (so
/// each change raises its event too).
/// </summary>
internal sealed class ProjectOperationsAdapter(ProjectService projects) : IProjectOperations
{
    /// <summary>
    /// The default sort key applies only when a plugin omits the argument; any value given, null
    /// included, is passed through as it is.
    /// </summary>
    public IEnumerable<Project> GetAllProjects(string? sortOrder = "last_update_desc") => projects.GetAllProjects(sortOrder);
    public Project? GetProject(int id) => projects.GetProject(id);
    public int CreateProject(string emoji, string name, string? description = null) => projects.CreateProject(emoji, name, description);
    public void UpdateProject(int id, string emoji, string name, string? description) => projects.UpdateProject(id, emoji, name, description);
    public void DeleteProject(int id) => projects.DeleteProject(id);
    public void ArchiveProject(int id) => projects.ArchiveProject(id);
    public void UnarchiveProject(int id) => projects.UnarchiveProject(id);
    public IEnumerable<Project> GetArchivedProjects() => projects.GetArchivedProjects();
    public Task? GetTask(int id) => projects.GetTask(id);
    public IEnumerable<Task> GetTasksForProject(int projectId) => projects.GetTasksForProject(projectId);
    public int CreateTask(int projectId, string name, string? description = null) => projects.CreateTask(projectId, name, description);
    public int CreateChildTask(int parentTaskId, int projectId, string name, string? description = null) =>
        projects.CreateChildTask(parentTaskId, projectId, name, description);
    public void UpdateTask(int id, string name, string? description, NorrebexStatus status, string? notes = null) =>
        projects.UpdateTask(id, name, description, status, notes);
    public void UpdateTaskNotes(int id, string notes) => projects.UpdateTaskNotes(id, notes);
    /// <summary>
    /// DeleteTask, not RemoveTaskFromProject, is exposed, so a plugin deletes a task without naming
    /// its project.
    /// </summary>
    public void DeleteTask(int id) => projects.DeleteTask(id);
}
