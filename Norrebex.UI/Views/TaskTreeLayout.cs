using Norrebex.Core.Models;
using Norrebex.UI.ViewModels;

namespace Norrebex.UI.Views;

/// <summary>
/// Lays the task tree out as rows.
///
/// Shared by the board and the report so they walk the same rows in the same
/// order. The build is pure: rows in, rows out, nothing mutated.
///
/// Folder children interleave with tasks in one render order, the number each
/// item carries alongside its collection (folders draw the same sequence). The
/// sequence is the board's manual order: folders and root tasks as one list;
/// under a task, its folders and sub-tasks. Nested folders indent up to four
/// levels, then keep that indent.
/// </summary>
internal static class TaskTreeLayout
{
    /// <summary>Folders indent this many levels; deeper ones keep the last indent.</summary>
    internal const int MaxFolderIndent = 4;

    internal static List<TaskTreeRow> Build(
        IReadOnlyList<TaskViewModel> roots,
        ProjectFolders folders,
        ISet<int> collapsedTasks,
        ISet<int>? expandedFolders = null,
        TaskTreeView? view = null)
    {
        var rows = new List<TaskTreeRow>();
        // An empty root list returns no rows, even if the project has folders.
        if (roots.Count == 0)
        {
            return rows;
        }

        // While a filter is active the collapsed state is ignored and nothing
        // is treated as collapsed.
        view ??= TaskTreeView.Default;

        var context = new BuildContext(
            new FolderIndex(folders, view, ShownTasks(roots, view)),
            collapsedTasks,
            expandedFolders ?? new HashSet<int>(),
            view.IsFiltering);
        // The project scope is taken from the first root, so every root is expected to share that
        // project.
        EmitContainer(rows, new ListContext(FolderScope.ForProject(roots[0].ProjectId), roots), folderId: null, taskDepth: 0, folderDepth: 0, context);
        return rows;
    }

    /// <summary>
    /// Ids of the tasks in view, in row order.
    /// </summary>
    internal static List<int> VisibleTaskOrder(IEnumerable<TaskTreeRow> rows) =>
        rows.OfType<TaskTreeTaskRow>().Select(r => r.Task.Id).ToList();

    internal static List<TaskTreeRow> ContainerRows(IEnumerable<TaskTreeRow> rows, FolderScope scope, int? folderId) =>
        rows.Where(r => r.Scope == scope && r.ContainerFolderId == folderId).ToList();

    /// <summary>
    /// All tasks that stay shown under <paramref name="view"/>: every task the
    /// filter keeps, plus the ancestors leading to one kept, so the hierarchy
    /// stays readable. Unused without a filter.
    /// </summary>
    private static HashSet<int>? ShownTasks(IReadOnlyList<TaskViewModel> roots, TaskTreeView view)
    {
        if (!view.IsFiltering)
        {
            return null;
        }

        var shown = new HashSet<int>();
        bool Walk(TaskViewModel task)
        {
            // No `||` over the call: every child has to be walked so each kept
            // descendant is recorded, even after a sibling already matched.
            var childShown = false;
            foreach (var child in task.Children)
            {
                childShown |= Walk(child);
            }

            var keep = childShown || view.Matches(task);
            if (keep)
            {
                // Ancestors are added after their descendants, so the set holds every task on a
                // path to a match.
                shown.Add(task.Id);
            }

            return keep;
        }

        foreach (var root in roots)
        {
            Walk(root);
        }

        return shown;
    }

    private static void EmitContainer(List<TaskTreeRow> rows, ListContext list, int? folderId, int taskDepth, int folderDepth, BuildContext context)
    {
        // Root indent: each nested task advances one level (task depth) plus up to four folder steps (folder depth).
        var folderIndent = taskDepth + System.Math.Min(folderDepth, MaxFolderIndent);
        // Unlike the indent, the increment is not capped. For example, at task depth 1 and folder
        // depth 6 the indent is 1 + 4 = 5 and the increment is 7.
        var folderIncrement = taskDepth + folderDepth;

        foreach (var child in context.Index.Children(list, folderId))
        {
            if (child.Folder is { } folder)
            {
                var taskCount = context.Index.TaskCount(folder.Id, list);
                // The count includes nested folders, so a folder is hidden only when nothing below
                // it is shown. A filter can therefore hide whole folders.
                if (taskCount == 0)
                {
                    continue;
                }

                // A filter opens every visible folder; the stored flags are back when it clears.
                var expanded = context.Filtering || !folder.IsCollapsed || context.ExpandedFolders.Contains(folder.Id);
                rows.Add(new TaskTreeFolderRow(folder, folderIndent, folderIncrement, taskCount, expanded));
                if (expanded)
                {
                    // The recursion keeps the same sibling list and task depth. Only the folder
                    // level changes, so tasks filed here still come from their parent's list.
                    EmitContainer(rows, list, folder.Id, taskDepth, folderDepth + 1, context);
                }

                continue;
            }

            var task = child.Task!;
            rows.Add(new TaskTreeTaskRow(task, folderIndent, folderIncrement, folderId));
            // Under a filter every task with children expands. Sub-tasks begin at their own task
            // scope's top level, but they carry the current folder depth forward.
            if ((context.Filtering || !context.CollapsedTasks.Contains(task.Id)) && task.Children.Count > 0)
            {
                // Each nested task's own tree interleaves as well: folders at the task's level, then the task's sub-tasks.
                EmitContainer(
                    rows,
                    new ListContext(FolderScope.ForTask(task.Id), task.Children),
                    folderId: null,
                    taskDepth + 1,
                    folderDepth,
                    context);
            }
        }
    }

    private readonly record struct Child(TaskViewModel? Task, Folder? Folder);

    /// <summary>
    /// One sibling list, identified by its scope and ordered children: project
    /// roots, or one task's.
    /// </summary>
    private readonly record struct ListContext(FolderScope Scope, IReadOnlyList<TaskViewModel> Items);

    private sealed record BuildContext(
        FolderIndex Index,
        ISet<int> CollapsedTasks,
        ISet<int> ExpandedFolders,
        bool Filtering);

    /// <summary>
    /// Lookup tables over one project's folder structure: child folders by
    /// scope and parent, sorted once.
    /// </summary>
    private sealed class FolderIndex
    {
        private readonly ProjectFolders _folders;
        private readonly TaskTreeView _view;
        private readonly HashSet<int>? _shown;
        /// <summary>
        /// The key pairs scope with parent id, so top-level folders of different scopes fall into
        /// separate buckets under a null parent.
        /// </summary>
        private readonly Dictionary<(FolderScope Scope, int? Parent), List<Folder>> _children = new();

        internal FolderIndex(ProjectFolders folders, TaskTreeView view, HashSet<int>? shown)
        {
            _folders = folders;
            _view = view;
            _shown = shown;
            // Sorted once, so each parent's bucket comes out ordered too.
            foreach (var folder in folders.Folders.OrderBy(f => f.DisplayOrder).ThenBy(f => f.Id))
            {
                var key = (folder.Scope, folder.ParentFolderId);
                if (!_children.TryGetValue(key, out var siblings))
                {
                    _children[key] = siblings = new List<Folder>();
                }

                siblings.Add(folder);
            }
        }

        private IReadOnlyList<Folder> ChildFolders(FolderScope scope, int? parent) =>
            _children.TryGetValue((scope, parent), out var children) ? children : Array.Empty<Folder>();

        /// <summary>
        /// A membership counts only when its folder belongs to the same scope as the list;
        /// otherwise the task is treated as loose at that level.
        /// </summary>
        private int? FolderOf(TaskViewModel task, FolderScope scope) =>
            _folders.MembershipByTaskId.TryGetValue(task.Id, out var membership)
                && _folders.FoldersById.TryGetValue(membership.FolderId, out var folder)
                && folder.Scope == scope
                    ? membership.FolderId
                    : null;

        private IEnumerable<TaskViewModel> ItemsIn(int? folderId, ListContext list) =>
            list.Items.Where(t => _shown?.Contains(t.Id) != false && FolderOf(t, list.Scope) == folderId);

        private int ManualOrderOf(TaskViewModel task, int? folderId) =>
            folderId is null ? task.DisplayOrder ?? 0 : _folders.MembershipByTaskId[task.Id].DisplayOrder;

        /// <summary>
        /// Who lives here: loose tasks and child folders merged by their manual
        /// order, a task before a folder on a tie. The number each child carries
        /// says which collection it came from; keeping the two separate also
        /// keeps folder ids and task ids from ever being compared with each other.
        /// </summary>
        internal IEnumerable<Child> Children(ListContext list, int? folderId)
        {
            var items = ItemsIn(folderId, list)
                .Select(t => (Order: ManualOrderOf(t, folderId), Kind: 0, Child: new Child(t, null)));
            var folders = ChildFolders(list.Scope, folderId)
                .Select(f => (Order: f.DisplayOrder, Kind: 1, Child: new Child(null, f)));
            // Kind breaks ties so a task comes before a folder with the same order. OrderBy is
            // stable, so equal entries keep the order they were listed in.
            var manual = items.Concat(folders).OrderBy(c => c.Order).ThenBy(c => c.Kind).Select(c => c.Child);

            // Sorting is view only: nothing is saved, and clearing it puts the
            // board back in manual order. A folder sorts by what it holds.
            if (!_view.Sort.IsActive)
            {
                return manual;
            }

            // These sorts are stable too, so children with equal dates keep their manual order.
            return _view.Sort.NewestFirst
                ? manual.OrderByDescending(child => SortDate(child, list))
                : manual.OrderBy(child => SortDate(child, list));
        }

        private DateTime SortDate(Child child, ListContext list) =>
            child.Task is { } task ? _view.SortDate(task) : FolderSortDate(child.Folder!.Id, list);

        private DateTime FolderSortDate(int folderId, ListContext list)
        {
            // A folder with nothing shown falls back to the default date.
            var dates = ItemsIn(folderId, list).Select(_view.SortDate)
                .Concat(ChildFolders(list.Scope, folderId)
                    .Where(child => TaskCount(child.Id, list) > 0)
                    .Select(child => FolderSortDate(child.Id, list)))
                .DefaultIfEmpty();
            return _view.Sort.NewestFirst ? dates.Max() : dates.Min();
        }

        internal int TaskCount(int folderId, ListContext list) =>
            ItemsIn(folderId, list).Count() + ChildFolders(list.Scope, folderId).Sum(child => TaskCount(child.Id, list));
    }
}
