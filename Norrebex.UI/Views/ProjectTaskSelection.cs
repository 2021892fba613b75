/*
 * Chooses which task to open from a non-empty list: the preferred id, then the current id, then
 * the first task whose rollup status is not White, otherwise the first task.
 */
using Norrebex.Core.Models;
using Norrebex.UI.ViewModels;

namespace Norrebex.UI.Views;

internal static class ProjectTaskSelection
{
    internal static TaskViewModel ChooseTaskToOpen(IReadOnlyList<TaskViewModel> tasks, int? preferredTaskId, int? currentTaskId)
    {
        if (tasks.Count == 0)
        {
            throw new ArgumentException("At least one task is required.", nameof(tasks));
        }

        // A null or unmatched id falls through to the next choice. For example, with preferred 7
        // absent and current 3 present, task 3 is opened.
        return FindById(tasks, preferredTaskId)
            ?? FindById(tasks, currentTaskId)
            ?? tasks.FirstOrDefault(t => t.RollupStatus != NorrebexStatus.White)
            ?? tasks[0];
    }

    private static TaskViewModel? FindById(IReadOnlyList<TaskViewModel> tasks, int? taskId)
    {
        if (taskId == null)
        {
            return null;
        }

        return TaskDetailTreeLogic.FindTaskById(tasks, taskId.Value);
    }
}
