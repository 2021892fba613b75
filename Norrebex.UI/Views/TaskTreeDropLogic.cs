using System;
using System.Collections.Generic;
using System.Linq;
using Norrebex.Core.Models;
using Norrebex.UI.ViewModels;

namespace Norrebex.UI.Views;

/// <summary>
/// Decides what a drag onto the task list should do. Pure: the view hands over the rows under
/// the pointer and this decides the drop, so the tree can be tested without a visual tree.
/// </summary>
internal static class TaskTreeDropLogic
{
    /// <summary>The tasks a drag of <paramref name="dragged"/> carries, in visible order.</summary>
    internal static List<TaskViewModel> TaskPayload(
        TaskViewModel dragged, IReadOnlySet<int> selected,
        IReadOnlyList<int> visibleOrder, Func<int, TaskViewModel?> findTask)
    {
        var tasks = FolderMenuLogic.ResolveTargets(dragged.Id, selected, visibleOrder)
            .Select(findTask)
            .OfType<TaskViewModel>()
            .ToList();

        // A selected task inside another selected task rides along with its ancestor. Dragging
        // both would move the child twice and double it.
        var carried = tasks.Select(t => t.Id).ToHashSet();
        return tasks.Where(t => !HasAncestorIn(t, carried, findTask)).ToList();
    }

    /// <summary>
    /// The row indexes that ARE the dragged entries, including a dragged folder's whole block.
    /// These are the rows a drop cannot land on.
    /// </summary>
    internal static HashSet<int> DraggedRowIndexes(IReadOnlyList<TaskTreeRow> rows, DragPayload payload)
    {
        var dragged = payload.Entries.ToHashSet();
        var skip = new HashSet<int>();
        for (var i = 0; i < rows.Count; i++)
        {
            if (!dragged.Contains(rows[i].Entry))
            {
                continue;
            }

            var end = TaskDetailTreeLogic.EndOfFolderBlock(rows, i);
            // The block runs from i up to but not including end, so a dragged folder removes every
            // row inside it.
            for (var j = i; j < end; j++)
            {
                skip.Add(j);
            }
        }

        return skip;
    }

    /// <summary>
    /// The row the pointer is over and where the drop lands. Edge thirds turn a row into an
    /// insertion line; the middle third points at the row.
    /// </summary>
    internal static TreeDropTarget Resolve(
        double y, IReadOnlyList<DropRow> rows, DragPayload payload)
    {
        // Dragged rows, and every row inside a dragged folder, are passed over, so a pointer over
        // them targets whichever row comes next.
        var skip = DraggedRowIndexes(rows.Select(r => r.Row).ToList(), payload);

        int? over = null;
        for (var i = 0; i < rows.Count; i++)
        {
            if (skip.Contains(i))
            {
                continue;
            }

            over = i;
            var (row, top, height) = rows[i];
            // A row's edge band is a third of its height. With top 100 and height 30, y below 110
            // inserts before this row, y of 120 or more passes to the next row, and 110 to 120
            // targets the row itself.
            var edge = height / 3;

            if (y < top + edge)
            {
                return new TreeDropTarget(TreeDropKind.Insert, row.Scope, row.ContainerFolderId,
                    row.Entry, null, i);
            }

            if (y >= top + height - edge)
            {
                continue; // the next row's leading edge takes this one
            }

            if (row is TaskTreeFolderRow folder)
            {
                return new TreeDropTarget(TreeDropKind.IntoFolder, default, null, null,
                    folder.Folder.Id, i);
            }

            var task = ((TaskTreeTaskRow)row).Task;
            // When every dragged task is already a child of this task, reparenting would change
            // nothing. The loop moves on, and the next row's leading edge turns the drop into an
            // insertion before that row.
            if (payload.Folder is not null || !payload.Tasks.All(t => t.ParentTaskId == task.Id))
            {
                return new TreeDropTarget(TreeDropKind.ReparentOnto, default, null, null,
                    task.Id, i);
            }
        }

        // Past the last row, the drop appends at the end, in the scope of the last row that isn't
        // being dragged. Only when every row is dragged is there no target.
        if (over is not { } last)
        {
            return TreeDropTarget.None;
        }

        return new TreeDropTarget(TreeDropKind.Insert, rows[last].Row.Scope,
            rows[last].Row.ContainerFolderId, null, null, rows.Count);
    }

    /// <summary>
    /// Where a file dragged from Files lands. No rows are hidden here: there is nothing being
    /// dragged. A row's top half lands above it, its bottom half below it.
    /// </summary>
    internal static TreeDropTarget ResolveFileInsert(
        double y, IReadOnlyList<DropRow> rows, FolderScope emptyListScope)
    {
        for (var i = 0; i < rows.Count; i++)
        {
            var (row, top, height) = rows[i];
            if (y < top + height / 2)
            {
                return new TreeDropTarget(TreeDropKind.Insert, row.Scope, row.ContainerFolderId,
                    row.Entry, null, i);
            }
        }

        if (rows.Count == 0)
        {
            // An empty list has no row to take a scope from, so the caller supplies one.
            return new TreeDropTarget(TreeDropKind.Insert, emptyListScope, null, null, null, 0);
        }

        var last = rows[^1].Row;
        return new TreeDropTarget(TreeDropKind.Insert, last.Scope, last.ContainerFolderId,
            null, null, rows.Count);
    }

    internal static bool IsAllowed(TreeDropTarget target, DragPayload payload,
        ProjectFolders folders, Func<int, int?> parentOfTask, bool reorderLocked = false)
    {
        // Reorder lock pins the tree order. Files may still nest an item into a folder; only a
        // landing between two rows (an order change) is refused.
        if (reorderLocked && target.Kind == TreeDropKind.Insert)
        {
            return false;
        }

        // A folder payload is judged on its own. A task payload with no tasks is never allowed.
        return payload.Folder is { } dragged
            ? IsFolderDropAllowed(target, dragged, folders)
            : payload.Tasks.Count > 0 && IsTaskDropAllowed(target, payload, folders, parentOfTask);
    }

    private static bool IsFolderDropAllowed(TreeDropTarget target, Folder dragged, ProjectFolders folders)
    {
        return target.Kind switch
        {
            // The drop line shows between rows at one depth, so any landing on it is a sibling:
            // same scope, and outside the dragged folder's own subtree.
            TreeDropKind.Insert =>
                target.Scope == dragged.Scope
                && (target.FolderId is not { } folder
                    || !IsSelfOrDescendant(folder, dragged.Id, folders)),
            TreeDropKind.IntoFolder =>
                folders.FoldersById.TryGetValue(target.TargetId!.Value, out var into)
                && into.Scope == dragged.Scope
                && !IsSelfOrDescendant(into.Id, dragged.Id, folders),
            _ => false,
        };
    }

    private static bool IsTaskDropAllowed(TreeDropTarget target, DragPayload payload,
        ProjectFolders folders, Func<int, int?> parentOfTask)
    {
        switch (target.Kind)
        {
            case TreeDropKind.ReparentOnto:
                // Dropped under one of its own descendants it would close a cycle.
                return !IsUnderAnyDragged(target.TargetId!.Value, payload, parentOfTask);

            case TreeDropKind.IntoFolder:
                return folders.FoldersById.TryGetValue(target.TargetId!.Value, out var folder)
                    && payload.Tasks.All(t => ScopeOf(t) == folder.Scope);

            case TreeDropKind.Insert:
                // A homogeneous batch can always move between the lists it already came from,
                // including the same list which only changes its order.
                if (payload.Tasks.All(t => ScopeOf(t) == target.Scope))
                {
                    return true;
                }

                // Coming from another list, a batch cannot land inside a folder.
                if (target.FolderId is not null)
                {
                    return false;
                }

                // The target list is a task's children. It is refused when that task is one of the
                // dragged tasks or sits under one, since the move would close a cycle.
                return target.Scope.TaskId is not { } into || !IsUnderAnyDragged(into, payload, parentOfTask);

            default:
                return false;
        }
    }

    /// <summary>
    /// The full ordering for a drag that lands before <paramref name="before"/>: the moved
    /// entries removed and reinserted there, every folder and task interleaved. A drop on the
    /// container itself appends at the end. Pure wire-shape; the scoped move applies it.
    /// </summary>
    internal static List<FolderEntry> BuildContainerOrder(
        IReadOnlyList<FolderEntry> current, IReadOnlyList<FolderEntry> moved, FolderEntry? before)
    {
        var movedSet = moved.ToHashSet();
        var order = current.Where(e => !movedSet.Contains(e)).ToList();
        // The default is to append, which is used when before is null or isn't found in current.
        var at = order.Count;

        // The anchor may itself be among the entries being moved; then the next entry that
        // stays takes its place, or the drop appends when none does.
        var anchorAt = before is { } anchor ? IndexOf(current, anchor) : -1;
        if (anchorAt >= 0)
        {
            // Land before the first entry that stays, at or after the drop point.
            var after = current.Skip(anchorAt).Cast<FolderEntry?>().FirstOrDefault(e => !movedSet.Contains(e!.Value));
            if (after is { } next)
            {
                at = order.IndexOf(next);
            }
        }

        // Example: with current A B C D, moved B D and before C, the kept list is A C. B D go in
        // at C's index 1, giving A B D C.
        order.InsertRange(at, moved);
        return order;
    }

    /// <summary>
    /// True when a drop at this slot puts <paramref name="folderId"/>'s contents inside it: the
    /// slot sits in that folder's list or in one of the folders nested under it.
    /// </summary>
    internal static bool LandsInside(TreeDropTarget target, int folderId, ProjectFolders folders)
    {
        var landingIn = target.Kind switch
        {
            TreeDropKind.Insert => target.FolderId,
            TreeDropKind.IntoFolder => target.TargetId,
            _ => null,
        };

        // ReparentOnto and None land in no folder, so they never count as inside.
        return landingIn is { } into && IsSelfOrDescendant(into, folderId, folders);
    }

    /// <summary>
    /// The scroll step for a pointer <paramref name="y"/> over a viewport <paramref name="height"/>
    /// tall: negative within <paramref name="edge"/> of the top, positive within it of the bottom,
    /// growing the further into the band the pointer goes, none in the middle or when the viewport
    /// is too short for both bands.
    /// </summary>
    internal static double AutoScrollStep(double y, double height, double edge)
    {
        // A viewport no taller than both bands together never scrolls, so the bands cannot
        // overlap.
        if (height <= 2 * edge)
        {
            return 0;
        }

        if (y < edge)
        {
            // With height 400 and edge 40, y 10 gives -15 and y 390 gives 15. A pointer beyond
            // either side is clamped, which caps the step at edge/2 rounded up. Ceiling keeps any
            // point inside a band at a step of at least 1.
            return -Math.Ceiling((edge - Math.Max(y, 0)) / 2);
        }

        if (y > height - edge)
        {
            return Math.Ceiling((Math.Min(y, height) - (height - edge)) / 2);
        }

        return 0;
    }

    private static FolderScope ScopeOf(TaskViewModel task)
        => FolderScope.ForItem(task.ProjectId, task.ParentTaskId);

    private static int IndexOf(IReadOnlyList<FolderEntry> entries, FolderEntry entry)
    {
        for (var i = 0; i < entries.Count; i++)
        {
            if (entries[i] == entry)
            {
                return i;
            }
        }

        return -1;
    }

    private static bool HasAncestorIn(TaskViewModel task, ISet<int> ids, Func<int, TaskViewModel?> findTask)
    {
        // The walk stops at the first parent that findTask cannot resolve.
        for (var parent = task.ParentTaskId; parent is not null; parent = findTask(parent.Value)?.ParentTaskId)
        {
            if (ids.Contains(parent.Value))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsUnderAnyDragged(int taskId, DragPayload payload, Func<int, int?> parentOfTask)
    {
        var dragged = payload.Tasks.Select(t => t.Id).ToHashSet();
        var seen = new HashSet<int>();
        // The walk starts at the target itself, so dropping onto a dragged task counts as under
        // it. The seen set stops a looping parent chain.
        int? current = taskId;
        while (current is not null && seen.Add(current.Value))
        {
            if (dragged.Contains(current.Value))
            {
                return true;
            }

            current = parentOfTask(current.Value);
        }

        return false;
    }

    private static bool IsSelfOrDescendant(int candidate, int folderId, ProjectFolders folders)
    {
        var seen = new HashSet<int>();
        int? current = candidate;
        while (current is not null && seen.Add(current.Value))
        {
            if (current.Value == folderId)
            {
                return true;
            }

            // A folder missing from the map ends the walk as not a descendant.
            current = folders.FoldersById.TryGetValue(current.Value, out var f) ? f.ParentFolderId : null;
        }

        return false;
    }
}
