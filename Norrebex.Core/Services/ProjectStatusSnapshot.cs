using Norrebex.Core.Models;
using Task = Norrebex.Core.Models.Task;

namespace Norrebex.Core.Services;

/// <summary>
/// One project's tasks captured WITHOUT their notes, plus a per-scope cache of the rolled-up
/// task statuses. Notes (the biggest payload) are fetched separately, so a project can be
/// rolled up without materialising the one column that dominates the tree.
/// </summary>
public sealed class ProjectStatusSnapshot
{
    private readonly Dictionary<int, Task> tasksById;
    private readonly Dictionary<int, NorrebexStatus> taskStatusCache = [];

    internal ProjectStatusSnapshot(NorrebexStatus projectStatus, List<Task> tasks)
    {
        ProjectStatus = projectStatus;
        // ToDictionary throws on duplicate Ids, so the task list must hold each id once.
        tasksById = tasks.ToDictionary(t => t.Id);
    }

    public NorrebexStatus ProjectStatus { get; }

    public NorrebexStatus TaskStatus(int taskId)
    {
        if (taskStatusCache.TryGetValue(taskId, out var status))
        {
            return status;
        }

        // Ids outside this project's tasks read as White and are not cached, so each such lookup
        // misses again.
        if (!tasksById.TryGetValue(taskId, out var task))
        {
            return NorrebexStatus.White;
        }

        status = TaskRollup.RollupTask(task);
        taskStatusCache[taskId] = status;
        return status;
    }
}
