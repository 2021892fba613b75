using Norrebex.Core.Models;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Norrebex.Core.Services;

/// <summary>
/// Persistence for folders and the explicit membership of tasks and other folders in them.
/// </summary>
/// <remarks>
/// <para>
/// Folders are an organizational layer that never alters the work itself: arranging one
/// writes folder rows, folder memberships and the list order columns
/// (<c>ProjectTasks.display_order</c> for a project's list, <c>Tasks.display_order</c> for a
/// task's subtasks).
/// </para>
/// <para>
/// Single-tasking behavior: placing a task in a folder removes it from whatever folder of the
/// same list held it before.
/// </para>
/// </remarks>
public sealed class FolderService
{
    private readonly SqliteConnection _connection;

    // Folders of the list being worked on: a project id with no task id is the project's list,
    // a task id is that task's own subtask list.
    private const string InScopeFolders =
        "folder_id IN (SELECT id FROM Folders WHERE project_id IS @scopeProjectId" +
        " AND task_id IS @scopeTaskId)";

    public FolderService(SqliteConnection connection)
    {
        _connection = connection;
    }

    /// <summary>Every folder shown in a project: its own folders plus the folders of its
    /// tasks, and their items.</summary>
    public ProjectFolders GetProjectFolders(int projectId)
    {
        var folders = _connection.Query(
            @"SELECT f.* FROM Folders f
               WHERE f.project_id = @projectId OR f.task_id IN " + ProjectMembership.TasksOf("@projectId") + @"
               ORDER BY f.display_order, f.id", new { projectId }).Select(MapFolder).ToList();

        // Memberships of the project's own folders, plus those of its tasks' folders except for
        // items that are the project's own direct roots.
        var memberships = _connection.Query(
            @"SELECT i.folder_id, i.item_id, i.display_order FROM FolderItems i
               JOIN Folders f ON f.id = i.folder_id
               JOIN Tasks t ON t.id = i.item_id
               WHERE f.project_id = @projectId
                  OR (f.task_id IN " + ProjectMembership.TasksOf("@projectId") + @"
                      AND i.item_id NOT IN (SELECT task_id FROM ProjectRoots WHERE project_id = @projectId))", new { projectId })
            .Select(MapMembership).ToList();

        return new ProjectFolders(folders, memberships);
    }

    public Folder? GetFolder(int id) => GetFolder(id, null);

    /// <summary>Creates one folder holding all selected tasks. Returns null when the name is
    /// empty, the scope is invalid, nothing was selected, or the selection spans scopes.</summary>
    public int? CreateFolder(
        string name,
        FolderScope scope,
        int? parentFolderId,
        IReadOnlyList<int> taskIds,
        IReadOnlyList<int> folderIds)
    {
        var trimmedName = name.Trim();
        if (trimmedName.Length == 0 || !IsValidScope(scope) || (taskIds.Count == 0 && folderIds.Count == 0))
        {
            return null;
        }

        // Every return inside the using block disposes the transaction without commit, so a
        // refused create writes nothing.
        using var tx = _connection.BeginTransaction();
        if (parentFolderId is { } parent && !IsFolderInScope(parent, scope, tx))
        {
            return null;
        }
        if (!AreTasksInScope(taskIds, scope, tx))
        {
            return null;
        }
        foreach (var id in folderIds)
        {
            if (!IsFolderInScope(id, scope, tx))
            {
                return null;
            }
            // Nesting a folder inside itself (or a folder from its own subtree) would create
            // a cycle.
            if (parentFolderId is { } anchor && IsSelfOrDescendant(anchor, id, tx))
            {
                return null;
            }
        }

        _connection.Execute(
            @"INSERT INTO Folders (project_id, task_id, parent_folder_id, name, display_order, is_collapsed, created_date)
              VALUES (@projectId, @taskId, @parentFolderId, @name, @order, 0, @now)",
            new
            {
                projectId = scope.ProjectId, taskId = scope.TaskId,
                parentFolderId, name = trimmedName,
                order = NewFolderOrder(scope, parentFolderId, taskIds, folderIds, tx),
                now = DbDate.UtcNowText(),
            },
            tx);
        var folderId = _connection.ExecuteScalar<int>("SELECT last_insert_rowid()", transaction: tx);

        AppendToFolder(folderId, taskIds, folderIds, scope, tx);
        // Enforce runs inside the same transaction before commit, so a change is only kept
        // together with whatever it enforces.
        FolderInvariants.Enforce(_connection, tx);
        tx.Commit();
        return folderId;
    }

    /// <summary>Single-tasking move of tasks into a folder.</summary>
    public bool MoveItemsToFolder(IReadOnlyList<int> taskIds, int folderId)
    {
        if (taskIds.Count == 0)
        {
            return false;
        }
        return MoveIntoFolder(folderId, taskIds, []);
    }

    /// <summary>Single-tasking move into a folder: the moved tasks and folders leave whatever
    /// folders they were in and append at the end of the target folder in their own order.
    /// The folder must be in the view's scope; self and descendant moves are refused.</summary>
    public bool MoveIntoFolder(int folderId, IReadOnlyList<int> taskIds, IReadOnlyList<int> folderIds)
    {
        if (taskIds.Count == 0 && folderIds.Count == 0)
        {
            return false;
        }

        using var tx = _connection.BeginTransaction();
        var folder = GetFolder(folderId, tx);
        if (folder is null || !AreTasksInScope(taskIds, folder.Scope, tx))
        {
            return false;
        }
        foreach (var id in folderIds)
        {
            // A folder from outside the list (or from a descendant) can't be sent here.
            if (!IsFolderInScope(id, folder.Scope, tx) || IsSelfOrDescendant(folderId, id, tx))
            {
                return false;
            }
        }

        AppendToFolder(folderId, taskIds, folderIds, folder.Scope, tx);
        FolderInvariants.Enforce(_connection, tx);
        tx.Commit();
        return true;
    }

    /// <summary>Takes tasks out of their folders in this list, back to the top level.</summary>
    public void RemoveItemsFromFolder(FolderScope scope, IReadOnlyList<int> taskIds)
    {
        if (taskIds.Count == 0)
        {
            return;
        }
        using var tx = _connection.BeginTransaction();
        _connection.Execute(
            "DELETE FROM FolderItems WHERE item_id IN @taskIds AND folder_id IN (SELECT id FROM Folders WHERE project_id IS @scopeProjectId" +
            " AND task_id IS @scopeTaskId)",
            new { taskIds, scopeProjectId = scope.ProjectId, scopeTaskId = scope.TaskId },
            tx);
        FolderInvariants.Enforce(_connection, tx);
        tx.Commit();
    }

    /// <summary>Drag-and-drop move: reparents a folder (null = top level) at the end of the
    /// target list. The target must be in the folder's own scope; self and descendant targets
    /// are refused. Returns false when the move is refused.</summary>
    public bool MoveFolder(int folderId, int? newParentFolderId)
    {
        using var tx = _connection.BeginTransaction();
        var folder = GetFolder(folderId, tx);
        if (folder is null)
        {
            return false;
        }
        // If the parent does not change, the folder keeps its current order and nothing is
        // written.
        if (folder.ParentFolderId == newParentFolderId)
        {
            return true;
        }
        if (newParentFolderId is { } target &&
            (!IsFolderInScope(target, folder.Scope, tx) || IsSelfOrDescendant(target, folderId, tx)))
        {
            return false;
        }
        // Reparenting always appends at the end of the target container.
        SetFolderParent(folderId, newParentFolderId, NextOrder(folder.Scope, newParentFolderId, tx), tx);
        FolderInvariants.Enforce(_connection, tx);
        tx.Commit();
        return true;
    }

    /// <summary>Arranges a list (the project, or one task's subtasks) by dragging: the items of
    /// <paramref name="folderId"/> (null = the top level) are placed in <paramref name="order"/>,
    /// followed by the container's other items in their current order. Returns false when the
    /// scope is invalid, the order is empty or repeats an id, or any task or folder fails the
    /// list's scope check.</summary>
    public bool ArrangeContainer(FolderScope scope, int? folderId, IReadOnlyList<FolderEntry> order)
    {
        // A repeated entry would get two positions in one pass, and an empty order would only
        // renumber, so both are refused before any write.
        if (!IsValidScope(scope) || order.Count == 0 || order.Distinct().Count() != order.Count)
        {
            return false;
        }

        using var tx = _connection.BeginTransaction();
        if (!CanArrange(scope, folderId, order, tx))
        {
            return false;
        }

        var listed = order.ToHashSet();
        // The dragged entries come first, then the container's other content in its current order
        // with the dragged entries removed, so nothing in the container loses its place or is
        // dropped. For example, with order [c, a] and a container holding [a, b, c], full becomes
        // [c, a, b].
        var full = order.Concat(ContainerEntries(scope, folderId, tx).Where(e => !listed.Contains(e))).ToList();
        if (folderId is { } container)
        {
            ArrangeInFolder(scope, container, full, tx);
        }
        else
        {
            // At the top level, folders and tasks have no shared column, so dragged entries are
            // first pulled out to the top level and then the whole list is renumbered through
            // RenumberList instead of each entry being set directly.
            ArrangeAtTopLevel(scope, order, full, tx);
        }

        FolderInvariants.Enforce(_connection, tx);
        tx.Commit();
        return true;
    }

    private bool CanArrange(FolderScope scope, int? folderId, IReadOnlyList<FolderEntry> order, SqliteTransaction tx)
    {
        if (folderId is { } target && !IsFolderInScope(target, scope, tx))
        {
            return false;
        }
        // Every task dragged must already sit in this list.
        var taskIds = order.Where(e => !e.IsFolder).Select(e => e.Id).ToList();
        if (!AreTasksInScope(taskIds, scope, tx))
        {
            return false;
        }
        foreach (var entry in order.Where(e => e.IsFolder))
        {
            if (!IsFolderInScope(entry.Id, scope, tx))
            {
                return false;
            }
            // Dragging a folder into its own subtree is refused so the nesting never forms a loop.
            if (folderId is { } container && IsSelfOrDescendant(container, entry.Id, tx))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Places the tasks and folders in the container, numbered 1..n in the given order.</summary>
    private void ArrangeInFolder(FolderScope scope, int folder, List<FolderEntry> full, SqliteTransaction tx)
    {
        for (var index = 0; index < full.Count; index++)
        {
            if (full[index].IsFolder)
            {
                SetFolderParent(full[index].Id, folder, index + 1, tx);
            }
            else
            {
                SetMembership(folder, full[index].Id, index + 1, scope, tx);
            }
        }
    }

    /// <summary>
    /// Moves every dragged folder to the top level and takes every dragged task out of its folder
    /// in this list, then renumbers the whole list.
    /// </summary>
    private void ArrangeAtTopLevel(
        FolderScope scope, IReadOnlyList<FolderEntry> order, List<FolderEntry> full, SqliteTransaction tx)
    {
        foreach (var entry in order)
        {
            if (entry.IsFolder)
            {
                // The 0 is only a placeholder; RenumberList below writes the folder's real rank.
                SetFolderParent(entry.Id, null, 0, tx);
            }
            else
            {
                LeaveFolder(entry.Id, scope, tx);
            }
        }
        RenumberList(scope, full, tx);
    }

    public bool RenameFolder(int folderId, string name)
    {
        var trimmed = name.Trim();
        // A blank name is refused; otherwise it returns true only when a row with this id was
        // updated.
        return trimmed.Length != 0 && _connection.Execute(
            "UPDATE Folders SET name=@trimmed WHERE id=@folderId",
            new { folderId, trimmed }) > 0;
    }

    public void SetFolderCollapsed(int folderId, bool collapsed)
    {
        _connection.Execute(
            "UPDATE Folders SET is_collapsed=@v WHERE id=@folderId",
            new { folderId, v = collapsed ? 1 : 0 });
    }

    /// <summary>Dissolves one folder: inside a parent folder its children take its place there;
    /// at the top level its directly held tasks revert to their list's stored order and its child
    /// folders take its place. The folder row is then deleted.</summary>
    public bool UngroupFolder(int folderId)
    {
        using var tx = _connection.BeginTransaction();
        if (GetFolder(folderId, tx) is not { } folder)
        {
            return false;
        }
        // Only direct children move: a deeper folder keeps its own direct content.
        var children = ContainerEntries(folder.Scope, folderId, tx);
        if (folder.ParentFolderId is { } parentFolderId)
        {
            var containerEntries = ContainerEntries(folder.Scope, parentFolderId, tx);
            var at = containerEntries.IndexOf(FolderEntry.Folder(folderId));
            // Removing the folder's own entry and inserting its children at that index keeps the
            // parent's other items in place; the loop below then renumbers the whole parent 1..n.
            // For example, with parent content [A, F, B] and F holding [x, y], the parent becomes
            // [A, x, y, B] numbered 1 to 4.
            containerEntries.RemoveAt(at);
            containerEntries.InsertRange(at, children);
            for (var index = 0; index < containerEntries.Count; index++)
            {
                if (containerEntries[index].IsFolder)
                {
                    SetFolderParent(containerEntries[index].Id, parentFolderId, index + 1, tx);
                }
                else
                {
                    SetMembership(parentFolderId, containerEntries[index].Id, index + 1, folder.Scope, tx);
                }
            }
        }
        else
        {
            // Top level: the tasks inside are no longer grouped, and the folders that were inside
            // sit at this folder's own place.
            _connection.Execute("DELETE FROM FolderItems WHERE folder_id=@folderId", new { folderId }, tx);
            foreach (var child in children.Where(c => c.IsFolder))
            {
                // Every child folder takes the dissolved folder's own display_order, so ties among
                // them fall back to id order in ContainerEntries rather than to their former order
                // inside the folder.
                SetFolderParent(child.Id, null, folder.DisplayOrder, tx);
            }
        }
        _connection.Execute("DELETE FROM Folders WHERE id=@folderId", new { folderId }, tx);
        FolderInvariants.Enforce(_connection, tx);
        tx.Commit();
        return true;
    }

    /// <summary>Expands every folder enclosing <paramref name="folderId"/> (the folder itself
    /// excluded) so it is visible.</summary>
    public void ExpandAncestors(int folderId)
    {
        using var tx = _connection.BeginTransaction();
        foreach (var ancestor in Ancestors(folderId, tx))
        {
            _connection.Execute(
                "UPDATE Folders SET is_collapsed=0 WHERE id=@ancestor",
                new { ancestor },
                tx);
        }
        tx.Commit();
    }

    // ---------- internals ----------

    private static bool IsValidScope(FolderScope scope) =>
        scope.ProjectId.HasValue ^ scope.TaskId.HasValue;

    /// <summary>Removes a task from whatever folder holds it within this list
    /// (single tasking), leaving it at top level with its stored order.</summary>
    private void LeaveFolder(int taskId, FolderScope scope, SqliteTransaction tx) =>
        _connection.Execute(
            "DELETE FROM FolderItems WHERE item_id=@taskId AND folder_id IN (SELECT id FROM Folders WHERE project_id IS @scopeProjectId" +
            " AND task_id IS @scopeTaskId)",
            new { taskId, scopeProjectId = scope.ProjectId, scopeTaskId = scope.TaskId },
            tx);

    private Folder? GetFolder(int id, SqliteTransaction? tx)
    {
        var row = _connection.QuerySingleOrDefault(
            "SELECT * FROM Folders WHERE id=@id",
            new { id },
            tx);
        return row is null ? null : MapFolder(row);
    }

    private bool IsFolderInScope(int folderId, FolderScope scope, SqliteTransaction tx)
    {
        var folder = GetFolder(folderId, tx);
        return folder is not null && folder.Scope == scope;
    }

    /// <summary>Whether every given task belongs to this list: the project's roots
    /// or a task's own subtasks.</summary>
    private bool AreTasksInScope(IReadOnlyList<int> taskIds, FolderScope scope, SqliteTransaction tx)
    {
        // Duplicates are removed before counting, so a repeated id is not counted twice against
        // the matching rows.
        var ids = taskIds.Distinct().ToList();
        if (ids.Count == 0)
        {
            return true;
        }
        var found = _connection.ExecuteScalar<int>(
            $"SELECT COUNT(*) FROM ({ListTasks(scope)}) WHERE id IN @ids",
            new { ids, projectId = scope.ProjectId, parentTaskId = scope.TaskId },
            tx);
        // Any id outside the list makes the count smaller than the number of ids, so the whole
        // batch is refused.
        return found == ids.Count;
    }

    private static string ListTasks(FolderScope scope) => scope.TaskId.HasValue
        ? "SELECT id, display_order FROM Tasks WHERE parent_task_id=@parentTaskId"
        : "SELECT task_id AS id, display_order FROM ProjectRoots WHERE project_id=@projectId";

    /// <summary>
    /// Writes the list column that drives this list's own order.
    /// </summary>
    private void SetListOrder(FolderScope scope, int taskId, int order, SqliteTransaction tx)
    {
        if (scope.TaskId is null)
        {
            // A project's list order lives in ProjectTasks, so this is an upsert and writes a row
            // if the task has none yet.
            _connection.Execute(
                @"INSERT INTO ProjectTasks (project_id, task_id, display_order) VALUES (@projectId, @taskId, @order)
                  ON CONFLICT(project_id, task_id) DO UPDATE SET display_order = excluded.display_order",
                new { projectId = scope.ProjectId, taskId, order },
                tx);
        }
        else
        {
            _connection.Execute(
                "UPDATE Tasks SET display_order=@order WHERE id=@taskId",
                new { taskId, order },
                tx);
        }
    }

    private bool IsSelfOrDescendant(int candidate, int folderId, SqliteTransaction tx)
    {
        // Returns true when folderId is candidate itself or one of its ancestors, meaning
        // candidate sits inside folderId's subtree.
        return candidate == folderId || Ancestors(candidate, tx).Contains(folderId);
    }

    private List<int> Ancestors(int folderId, SqliteTransaction tx)
    {
        var result = new List<int>();
        int? current = _connection.ExecuteScalar<int?>(
            "SELECT parent_folder_id FROM Folders WHERE id=@folderId",
            new { folderId },
            tx);
        while (current is int id)
        {
            // The visited check stops the walk if the parent links ever form a loop.
            if (result.Contains(id))
            {
                break; // defensive: never chase a cycle
            }
            result.Add(id);
            current = _connection.ExecuteScalar<int?>(
                "SELECT parent_folder_id FROM Folders WHERE id=@id",
                new { id },
                tx);
        }
        return result;
    }

    /// <summary>
    /// Direct content of a container in its scope's list order (display_order, id): at the top
    /// level the list's tasks that no folder of this list holds, inside a folder its member
    /// tasks; plus the container's direct sub-folders.
    /// </summary>
    private List<FolderEntry> ContainerEntries(FolderScope scope, int? folderId, SqliteTransaction tx)
    {
        // Named parameters bind by name, so passing the whole object binds only what the SQL uses.
        var p = new
        {
            folderId,
            projectId = scope.ProjectId,
            taskId = scope.TaskId,
            parentTaskId = scope.TaskId,
            scopeProjectId = scope.ProjectId,
            scopeTaskId = scope.TaskId,
        };

        // The entry and its order in one query: task and folder ids are independent sequences,
        // so sorting folder ids as if they were local keys would mis-order the mixed list.
        IEnumerable<(int Id, int Order)> tasks = folderId is null
            ? _connection.Query<(int, int)>(
                $@"SELECT id, display_order FROM ({ListTasks(scope)}) lt
                   WHERE NOT EXISTS (SELECT 1 FROM FolderItems i WHERE i.item_id = lt.id AND i.{InScopeFolders})",
                p, tx)
            : _connection.Query<(int, int)>(
                "SELECT item_id, display_order FROM FolderItems WHERE folder_id=@folderId",
                p, tx);

        var folders =
            _connection.Query<(int Id, int Order)>(
                @"SELECT id, display_order FROM Folders
              WHERE project_id IS @projectId AND task_id IS @taskId AND parent_folder_id IS @folderId",
                p, tx);

        // Sort key: order, then tasks before folders at equal order, then id. Task and folder
        // orders share one numbering in a container, so ties between a task and a folder are
        // normal and need this fixed tiebreak.
        return tasks.Select(t => new OrderedEntry(FolderEntry.Task(t.Id), t.Order))
            .Concat(folders.Select(f => new OrderedEntry(FolderEntry.Folder(f.Id), f.Order)))
            .OrderBy(e => e.Order).ThenBy(e => e.Entry.IsFolder).ThenBy(e => e.Entry.Id)
            .Select(e => e.Entry)
            .ToList();
    }

    /// <summary>
    /// Every task anywhere under a folder, including items of descendant folders, in
    /// the folders' own order.
    /// </summary>
    private IEnumerable<int> TasksWithin(FolderScope scope, int folderId, SqliteTransaction tx) =>
        ContainerEntries(scope, folderId, tx)
            .SelectMany(e => e.IsFolder ? TasksWithin(scope, e.Id, tx) : [e.Id]);

    /// <summary>
    /// Renumbers the list 1..n: first the tasks of <paramref name="rootEntries"/> in order (a
    /// folder contributes every task under it), then the list's remaining tasks in their stored
    /// order. Each root folder takes its first task's rank, or the previous rank when it holds
    /// no task.
    /// </summary>
    private void RenumberList(FolderScope scope, IReadOnlyList<FolderEntry> rootEntries, SqliteTransaction tx)
    {
        var roots = rootEntries.Select(e => (Entry: e,
                Tasks: (e.IsFolder ? TasksWithin(scope, e.Id, tx) : [e.Id]).ToList()))
            .ToList();
        // Distinct keeps only a task's first place when one appears both on its own and under a
        // folder, so each task gets exactly one rank.
        var sequence = roots.SelectMany(r => r.Tasks).Distinct().ToList();
        foreach (var id in _connection.Query<int>(
                     "SELECT id FROM (" + ListTasks(scope) + ") ORDER BY display_order, id",
                     new { projectId = scope.ProjectId, parentTaskId = scope.TaskId },
                     tx)
                     .Where(id => !sequence.Contains(id)))
        {
            sequence.Add(id);
        }
        for (var index = 0; index < sequence.Count; index++)
        {
            SetListOrder(scope, sequence[index], index + 1, tx);
        }
        var last = 0;
        foreach (var (entry, tasks) in roots)
        {
            // A root folder with no task reuses the rank of the entry before it, so it sorts next
            // to that entry; at the very start of the list this rank is 0.
            var rank = tasks.Count > 0 ? sequence.IndexOf(tasks[0]) + 1 : last;
            if (entry.IsFolder)
            {
                _connection.Execute("UPDATE Folders SET display_order=@order WHERE id=@id", new { id = entry.Id, order = rank }, tx);
            }
            last = rank;
        }
    }

    /// <summary>
    /// One past the highest order among a container's folders and its tasks of the given list
    /// (folder null means the scope's own top level, stored order included): an empty folder or
    /// list holds zero, so the next item lands at 1.
    /// </summary>
    private int NextOrder(FolderScope scope, int? folderId, SqliteTransaction tx)
    {
        var p = new { folderId, projectId = scope.ProjectId, taskId = scope.TaskId, parentTaskId = scope.TaskId };
        int? taskMax = folderId is not null
            ? _connection.ExecuteScalar<int?>(
                "SELECT MAX(display_order) FROM FolderItems WHERE folder_id=@folderId", p, tx)
            : _connection.ExecuteScalar<int?>($"SELECT MAX(display_order) FROM ({ListTasks(scope)})", p, tx);
        var folderMax = _connection.ExecuteScalar<int?>(
            @"SELECT MAX(display_order) FROM Folders
              WHERE project_id IS @projectId AND task_id IS @taskId AND parent_folder_id IS @folderId",
            p, tx);
        // An empty container gives 0 for both maxima, so the first item lands at 1.
        return Math.Max(taskMax ?? 0, folderMax ?? 0) + 1;
    }

    /// <summary>
    /// Where a new folder goes: the earliest place any of its moved tasks or folders held in the
    /// container it lands in, or the end of that container when none of them sat there.
    /// </summary>
    private int NewFolderOrder(
        FolderScope scope, int? parentFolderId, IReadOnlyList<int> taskIds, IReadOnlyList<int> folderIds, SqliteTransaction tx)
    {
        var p = new { taskIds, folderIds, parentFolderId, projectId = scope.ProjectId, parentTaskId = scope.TaskId };
        // Under a parent folder a moved task's place is its membership there; at the top level
        // it is the list's own column.
        var movedPlaces = parentFolderId is not null
            ? _connection.Query<int>(
                "SELECT display_order FROM FolderItems WHERE item_id IN @taskIds AND folder_id=@parentFolderId", p, tx)
            : _connection.Query<int>(
                $"SELECT display_order FROM ({ListTasks(scope)}) WHERE id IN @taskIds", p, tx);
        var movedFolders = _connection.Query<int>(
            "SELECT display_order FROM Folders WHERE id IN @folderIds AND parent_folder_id IS @parentFolderId", p, tx);
        var moved = movedPlaces.Concat(movedFolders).ToList();
        // When no moved item sat in the target container, Min would throw on an empty sequence, so
        // the folder goes to the end instead.
        return moved.Count > 0 ? moved.Min() : NextOrder(scope, parentFolderId, tx);
    }

    private void SetFolderParent(int folderId, int? parentFolderId, int order, SqliteTransaction tx) =>
        _connection.Execute(
            "UPDATE Folders SET parent_folder_id=@parentFolderId, display_order=@order WHERE id=@folderId",
            new { folderId, parentFolderId, order },
            tx);

    /// <summary>Places a task in a folder of this list: it leaves the folder of this scope it
    /// held (single tasking), then gets a <c>'subtask'</c> row in a task's own list or a
    /// <c>'task'</c> row in a project's list.</summary>
    private void SetMembership(int folderId, int taskId, int order, FolderScope scope, SqliteTransaction tx)
    {
        // Removing the task's earlier membership in this list first keeps a task in at most one
        // folder per list.
        LeaveFolder(taskId, scope, tx);
        _connection.Execute(
            "INSERT INTO FolderItems (folder_id, item_type, item_id, display_order) VALUES (@folderId, @itemType, @taskId, @order)",
            new
            {
                folderId, itemType = scope.TaskId.HasValue ? "subtask" : "task", taskId,
                order,
            },
            tx);
    }

    private void AppendToFolder(
        int folderId, IReadOnlyList<int> taskIds, IReadOnlyList<int> folderIds, FolderScope scope, SqliteTransaction tx)
    {
        // Entries already directly in the target keep their place; only new ones are appended, so
        // repeating a move does not reorder the folder.
        var present = ContainerEntries(scope, folderId, tx).ToHashSet();
        var newTasks = taskIds.Distinct().Where(id => !present.Contains(FolderEntry.Task(id))).ToList();
        var newFolders = folderIds.Distinct().Where(id => !present.Contains(FolderEntry.Folder(id))).ToList();
        // Tasks are appended before folders, each taking the next number in turn. For example,
        // with next = 4, two tasks and one folder get 4, 5 and 6.
        var next = NextOrder(scope, folderId, tx);
        foreach (var id in newTasks)
        {
            SetMembership(folderId, id, next++, scope, tx);
        }
        foreach (var id in newFolders)
        {
            SetFolderParent(id, folderId, next++, tx);
        }
    }

    private static Folder MapFolder(dynamic r)
    {
        IDictionary<string, object> row = DapperRow.Row(r);
        return new Folder
        {
            Id = DapperRow.RequiredInt(row, "id"),
            Scope = new FolderScope(DapperRow.OptionalInt(row, "project_id"), DapperRow.OptionalInt(row, "task_id")),
            ParentFolderId = DapperRow.OptionalInt(row, "parent_folder_id"),
            Name = DapperRow.RequiredString(row, "name"),
            DisplayOrder = DapperRow.RequiredInt(row, "display_order"),
            IsCollapsed = DapperRow.IsOne(row, "is_collapsed"),
            CreatedDate = DbDate.Parse(DapperRow.RequiredString(row, "created_date")),
        };
    }

    private static FolderMembership MapMembership(dynamic r)
    {
        IDictionary<string, object> row = DapperRow.Row(r);
        return new FolderMembership(
            DapperRow.RequiredInt(row, "folder_id"),
            DapperRow.RequiredInt(row, "item_id"),
            DapperRow.RequiredInt(row, "display_order"));
    }

    /// <summary>A folder content entry's order paired with the entry, for one-query sorts.</summary>
    private readonly record struct OrderedEntry(FolderEntry Entry, int Order);
}
