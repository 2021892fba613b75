/*
 * Project and task operations the host gives plugins. Create methods return the new id. Task is
 * aliased to the model type so it can't be read as the threading Task.
 */
using System.Collections.Generic;
using Task = Norrebex.Core.Models.Task;
using Norrebex.Core.Models;

namespace Norrebex.Plugins;

public interface IProjectOperations
{
    /// <summary>
    /// The sort order is a string key, and its default is last_update_desc.
    /// </summary>
    IEnumerable<Project> GetAllProjects(string? sortOrder = "last_update_desc");
    Project? GetProject(int id);
    int CreateProject(string emoji, string name, string? description = null);
    void UpdateProject(int id, string emoji, string name, string? description);
    void DeleteProject(int id);
    void ArchiveProject(int id);
    void UnarchiveProject(int id);
    IEnumerable<Project> GetArchivedProjects();

    Task? GetTask(int id);
    IEnumerable<Task> GetTasksForProject(int projectId);
    int CreateTask(int projectId, string name, string? description = null);
    /// <summary>
    /// A child task is given both its parent's id and the project id.
    /// </summary>
    int CreateChildTask(int parentTaskId, int projectId, string name, string? description = null);
    /// <summary>
    /// Notes are optional here, and UpdateTaskNotes changes notes alone.
    /// </summary>
    void UpdateTask(int id, string name, string? description, NorrebexStatus status, string? notes = null);
    void UpdateTaskNotes(int id, string notes);
    void DeleteTask(int id);
}
