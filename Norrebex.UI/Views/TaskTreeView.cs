using System;
using System.Collections.Generic;
using System.Linq;
using Norrebex.Core.Models;
using Norrebex.Core.Services;
using Norrebex.UI.ViewModels;

namespace Norrebex.UI.Views;

/// <summary>
/// How the task tree is displayed: the free-text filter (which also turns the
/// view into a flat result list) plus the column sort. None of it touches the
/// data - it only decides which rows the tree shows and in what order.
/// </summary>
internal sealed record TaskTreeView(string? Filter, TaskListSort Sort)
{
    /// <summary>The view with nothing applied: the stored order, everything shown.</summary>
    internal static TaskTreeView Default { get; } = new(null, TaskListSort.None);

    /// <summary>
    /// Trimmed and folded once here, so every match compares against the same text. A null or
    /// whitespace-only filter leaves this empty, which means no filter.
    /// </summary>
    private readonly string _needle = TextMatch.Fold(Filter?.Trim() ?? "");

    /// <summary>True while a filter is active; the tree turns flat and unordered.</summary>
    internal bool IsFiltering => _needle.Length > 0;

    /// <summary>
    /// True when manual drag-to-reorder must be locked: while a filter is active
    /// (the flat result list would scramble the tree on a drag) and while a
    /// column sort is active.
    /// </summary>
    internal bool LocksReorder => IsFiltering || Sort.IsActive;

    /// <summary>True when the task's display name contains the filter text.</summary>
    internal bool Matches(TaskViewModel task) =>
        TextMatch.ContainsFolded(task.Name, _needle);

    /// <summary>True when any task nested under this one matches the filter.</summary>
    /// <remarks>
    /// Always false while not filtering.
    /// </remarks>
    internal bool HasMatchBelow(TaskViewModel task) =>
        IsFiltering && task.Children.Any(child => Matches(child) || HasMatchBelow(child));

    /// <summary>The date a column sort orders by: the last update by default, created when asked.</summary>
    internal DateTime SortDate(TaskViewModel task) =>
        Sort.Column == TaskSortColumn.Created ? task.CreatedDate : task.LastUpdate;

    /// <summary>
    /// Drops the selected tasks that the filter has hidden.
    /// </summary>
    /// <remarks>
    /// This is what turns the filter's strict selection into the move/copy guard:
    /// a hidden task is not selected, so it cannot be moved or
    /// copied "by accident" along with the visible ones.
    /// Does nothing while not filtering, where every selected task stays.
    /// </remarks>
    /// <param name="selected">the IDs the tree holds selected.</param>
    /// <param name="rows">the rows the tree now shows.</param>
    /// <returns>true when at least one selected task was dropped.</returns>
    internal bool DeselectHidden(ISet<int> selected, IEnumerable<TaskTreeRow> rows)
    {
        // An empty selection has nothing to drop, so the visible order is never computed.
        if (!IsFiltering || selected.Count == 0)
            return false;

        // A set so each selected ID is checked in constant time.
        var visible = TaskTreeLayout.VisibleTaskOrder(rows).ToHashSet();
        // Copied to a list first because removing from the selected set while enumerating it would
        // break the enumeration.
        var dropped = selected.Where(id => !visible.Contains(id)).ToList();

        foreach (var id in dropped)
            selected.Remove(id);

        // Counted from the copy, since the selected set has already been changed.
        return dropped.Count > 0;
    }
}
