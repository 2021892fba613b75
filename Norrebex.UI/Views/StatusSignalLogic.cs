using Norrebex.Core.Models;

namespace Norrebex.UI.Views;

/// <summary>Pure show/hide decision for the status-signal dot beside a leaf row's
/// basename: only a working or problem status whose open episode matches it.</summary>
internal static class StatusSignalLogic
{
    internal static bool ShouldShow(TaskType taskType, int childCount, TaskType? parentType, NorrebexStatus storedStatus, StatusEpisode? openEpisode)
    {
        // Only a childless plain task qualifies, and never an item directly under a to-do list.
        if (taskType != TaskType.Simple || childCount > 0 || parentType == TaskType.TodoList)
        {
            return false;
        }

        if (storedStatus is not (NorrebexStatus.Working or NorrebexStatus.Problem))
        {
            return false;
        }

        // This pattern also rejects a null episode. Backfilled or key-field episodes never show a
        // dot.
        if (openEpisode is not { Backfilled: false, HasKeyField: false })
        {
            return false;
        }

        // For example, a stored Working status with an open Problem episode stays hidden.
        return openEpisode.Status == storedStatus;
    }
}
