using Norrebex.Core.Models;
using Norrebex.UI.ViewModels;

namespace Norrebex.UI.Views;

/// <summary>Pure decision and option-building logic for task/folder context menus.</summary>
internal static class FolderMenuLogic
{
    private const string IndentUnit = "    ";

    /// <summary>
    /// The tasks an action from the task context menu applies to. Clicking a task outside the
    /// current selection acts on that task alone; clicking inside it acts on the whole selection,
    /// ordered as on screen.
    /// </summary>
    internal static List<int> ResolveTargets(
        int clickedTaskId, IReadOnlySet<int> selected, IReadOnlyList<int> visibleOrder)
    {
        if (!selected.Contains(clickedTaskId))
        {
            return [clickedTaskId];
        }

        var ordered = visibleOrder.Where(selected.Contains).ToList();
        // Selected ids that are missing from visibleOrder go after the visible ones, sorted by id,
        // so no selected task is dropped.
        ordered.AddRange(selected.Where(id => !ordered.Contains(id)).Order()); // defensive: a hidden member
        return ordered;
    }

    /// <summary>The scope all tasks share, or null when they meet at the root or in another project.</summary>
    internal static FolderScope? CommonScope(IReadOnlyCollection<TaskViewModel> tasks)
    {
        // When tasks is empty there are no scopes, so the result is null.
        var scopes = tasks.Select(t => FolderScope.ForItem(t.ProjectId, t.ParentTaskId)).Distinct().ToList();
        return scopes.Count == 1 ? scopes[0] : null;
    }

    /// <summary>
    /// What the task context menu should offer: <c>SameScope</c> gates the containing-folder
    /// actions (every target must share one non-root scope, even for removal), <c>AnyInFolder</c>
    /// gates removal, and <c>CanCompare</c> is the 2-4 count rule shared with the toolbar button.
    /// </summary>
    internal static TaskMenuState ComputeTaskMenu(
        IReadOnlyCollection<TaskViewModel> targets, ProjectFolders folders, int selectedCount) =>
        new(CommonScope(targets).HasValue,
            targets.Any(t => folders.FolderOf(t.Id).HasValue),
            TaskCompareLogic.CanCompare(selectedCount));

    /// <summary>
    /// The folders of one scope as a depth-first, display-ordered tree with depth-indented display
    /// names; <paramref name="excludeSubtreeOf"/> additionally drops that folder's whole subtree.
    /// </summary>
    internal static List<FolderOption> BuildFolderOptions(
        IReadOnlyList<Folder> folders, FolderScope scope, int? excludeSubtreeOf = null)
    {
        // Sorting by Id as well as DisplayOrder keeps sibling order stable when display orders
        // tie.
        var inScope = folders.Where(f => f.Scope == scope)
            .OrderBy(f => f.DisplayOrder).ThenBy(f => f.Id).ToList();
        var options = new List<FolderOption>();
        void Add(int? parent, int depth)
        {
            // A folder excluded here takes its descendants with it, since the recursion never
            // reaches below a folder that is skipped.
            foreach (var folder in inScope.Where(f => f.ParentFolderId == parent && f.Id != excludeSubtreeOf))
            {
                // Each level of depth adds IndentUnit once, so a folder at depth 2 is shown with
                // eight leading spaces.
                options.Add(new FolderOption(folder.Id, string.Concat(Enumerable.Repeat(IndentUnit, depth)) + folder.Name));
                Add(folder.Id, depth + 1);
            }
        }
        Add(null, 0);
        return options;
    }

    /// <summary>The create-folder dialog's destination list: the scope root, then the tree.</summary>
    internal static List<FolderOption> BuildCreateInOptions(
        IReadOnlyList<FolderOption> folderOptions, string listRootLabel) =>
        [new FolderOption(null, listRootLabel), .. folderOptions];

    /// <summary>Ok is disabled while "New folder" is chosen with no usable name.</summary>
    internal static MoveToFolderResult? ResolveDialogResult(
        bool newFolderChosen, int? existingFolderId, string? newFolderName, int? createInFolderId) =>
        newFolderChosen
            ? DialogInputLogic.NormalizeRequiredText(newFolderName) is { } name
                ? new MoveToFolderResult(null, name, createInFolderId)
                : null
            : existingFolderId is { } existing
                ? new MoveToFolderResult(existing, null, null)
                : null;

    /// <summary>
    /// Weaves reordered loose task ids back into their positions in a parent's full child-task
    /// order (folder slots untouched) for <c>UpdateParentTaskOrder</c>.
    /// </summary>
    internal static List<int> MergeLooseOrder(IReadOnlyList<int> fullOrder, IReadOnlyList<int> newLooseOrder)
    {
        // Ids that are in newLooseOrder but absent from fullOrder still land at the end, because
        // they stay in the queue and AddRange picks them up.
        var looseIds = newLooseOrder.ToHashSet();
        var queue = new Queue<int>(newLooseOrder);
        // The extra slot of capacity covers the case where one loose id is appended after the
        // fullOrder walk.
        var merged = new List<int>(fullOrder.Count + 1);
        foreach (var id in fullOrder)
        {
            // Each loose slot takes the next id in the new order, so folder slots and other
            // non-loose ids keep their positions. Example: full [1,F,2,3] with new loose [3,1,2]
            // gives [3,F,1,2].
            merged.Add(looseIds.Contains(id) ? queue.Dequeue() : id);
        }
        merged.AddRange(queue);
        return merged;
    }
}
