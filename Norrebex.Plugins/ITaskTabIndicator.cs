using System.Collections.Generic;

namespace Norrebex.Plugins;

public interface ITaskTabIndicator
{
    string IndicatorIconPath { get; }
    string? IndicatorTooltip { get; }

    /// <summary>
    /// Returns the IDs within <paramref name="taskIds"/> whose tab currently
    /// has content.
    /// </summary>
    IReadOnlySet<int> GetTasksWithContent(IReadOnlyCollection<int> taskIds);
}
