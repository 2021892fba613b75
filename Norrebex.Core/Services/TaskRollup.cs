using Norrebex.Core.Models;
using Task = Norrebex.Core.Models.Task;

namespace Norrebex.Core.Services;

/// <summary>
/// Project status is recomputed from its top-level tasks.
/// </summary>
public static class TaskRollup
{
    /// <summary>
    /// A missing display order counts as 0 and so sorts with the earliest children.
    /// </summary>
    public static NorrebexStatus RollupProject(IEnumerable<Task> topLevelTasks) =>
        StatusRollup.Compute(topLevelTasks.Select(t => (RollupTask(t), t.DisplayOrder ?? 0)));

    /// <summary>
    /// Each call starts with a fresh path set, so separate calls never affect one another.
    /// </summary>
    public static NorrebexStatus RollupTask(Task task) =>
        RollupTask(task, new HashSet<int>());

    private static NorrebexStatus RollupTask(Task task, HashSet<int> visiting)
    {
        // A card's colour comes from its pipeline stage, derived from its DoD steps.
        if (task.TaskType == TaskType.Card)
            return KanbanStageDeriver.DeriveStatus(DodStep.ParseList(task.DodStepsJson));

        // A task already on the current path keeps its own status, so a cycle
        // in parent pointers cannot recurse forever.
        if (!visiting.Add(task.Id)) return task.Status;

        // A task without children keeps its own stored status. Cards never reach this point, so
        // their children are ignored.
        if (task.Children.Count > 0)
            return StatusRollup.Compute(task.Children.Select(c => (RollupTask(c, visiting), c.DisplayOrder ?? 0)));
        return task.Status;
    }
}
