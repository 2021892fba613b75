using System.Text.Json;
using Norrebex.Core.Models;
using Dapper;
using Microsoft.Data.Sqlite;
using Task = Norrebex.Core.Models.Task;

namespace Norrebex.Core.Services;

/// <summary>
/// Projects, their task trees and attachments in main.db, and the archived projects in
/// archive.db. A project's tasks are its roots (<c>ProjectRoots</c>) and everything under them;
/// a task read in a project carries that project's id, whichever project created it.
/// The members that change data are virtual, so the host can announce each change.
/// </summary>
public class ProjectService
{
    private const string TaskParentType = "task";
    private const string TodoListSubtype = "todolist";

    /// <summary>A task row without its note, the one column that can be large.</summary>
    private const string ColumnsButNotes = "t.id, t.parent_task_id, t.name, t.description, t.status, t.computed_status, t.created_date, t.last_update, t.display_order, t.is_collapsed, t.task_type, t.task_subtype, t.kanban_profile_id, t.dod_steps, t.stages_snapshot, t.source_path, t.uid";

    private readonly SqliteConnection _main;
    private readonly SqliteConnection _archive;
    private readonly NoteHistoryService? _noteHistory;

    /// <summary>The orders the project list offers, by their setting key.</summary>
    private static readonly Dictionary<string, string> ProjectOrders = new()
    {
        ["last_update_desc"] = "last_update DESC, id DESC",
        ["last_update_asc"] = "last_update ASC, id ASC",
        ["created_desc"] = "created_date DESC, id DESC",
        ["created_asc"] = "created_date ASC, id ASC",
        ["manual"] = "display_order IS NULL, display_order, id",
    };

    public ProjectService(SqliteConnection mainConnection, SqliteConnection archiveConnection,
        NoteHistoryService? noteHistory = null)
    {
        _main = mainConnection;
        _archive = archiveConnection;
        _noteHistory = noteHistory;
        Folders = new FolderService(mainConnection);
        StatusHistory = new StatusHistoryStore(mainConnection);
        Branches = new BranchService(this, new LinkRepository(mainConnection), mainConnection, archiveConnection);
    }

    public BranchService Branches { get; }
    public FolderService Folders { get; }
    public StatusHistoryStore StatusHistory { get; }

    // ---------- projects ----------

    /// <summary>The active projects in the order named by <paramref name="sortOrder"/>; an
    /// unknown key gives the default, last updated first.</summary>
    public IReadOnlyList<Project> GetAllProjects(string? sortOrder = "last_update_desc") =>
        _main.Query($"SELECT * FROM Projects ORDER BY {ProjectOrders.GetValueOrDefault(sortOrder ?? "", ProjectOrders["last_update_desc"])}")
            .Select(MapProject).ToList();

    /// <summary>
    /// The archived projects, most recently archived first, each with the light its tasks give it
    /// (the archive list shows it; the stored computed_status is only worked out at start).
    /// </summary>
    public IReadOnlyList<Project> GetArchivedProjects()
    {
        var projects = _archive.Query("SELECT * FROM Projects ORDER BY archived_date DESC, id DESC").Select(MapProject).ToList();
        foreach (var project in projects)
            project.ComputedStatus = RollupProject(_archive, project.Id);
        return projects;
    }

    public Project? GetProject(int id) =>
        _main.Query("SELECT * FROM Projects WHERE id=@id", new { id }).Select(MapProject).FirstOrDefault();

    public virtual int CreateProject(string emoji, string name, string? description = null)
    {
        var now = DbDate.UtcNowText();
        var order = (_main.ExecuteScalar<int?>("SELECT MAX(display_order) FROM Projects") ?? 0) + 1;
        _main.Execute(
            @"INSERT INTO Projects (emoji, name, description, created_date, last_update, computed_status, display_order)
              VALUES (@emoji, @name, @description, @now, @now, 0, @order)",
            new { emoji, name, description, now, order });
        return _main.ExecuteScalar<int>("SELECT last_insert_rowid()");
    }

    public virtual void UpdateProject(int id, string emoji, string name, string? description) =>
        _main.Execute("UPDATE Projects SET emoji=@emoji, name=@name, description=@description, last_update=@now WHERE id=@id",
            new { id, emoji, name, description, now = DbDate.UtcNowText() });

    /// <summary>The project's .md folders, one path per line; null or blank clears them.</summary>
    public virtual void SetMdRepoPath(int id, string? paths) =>
        _main.Execute("UPDATE Projects SET md_repo_path=@paths WHERE id=@id",
            new { id, paths = string.IsNullOrWhiteSpace(paths) ? null : paths });

    /// <summary>Deletes an active project with the tasks that belong to no other project.</summary>
    public virtual void DeleteProject(int id) => DeleteProject(_main, id);

    /// <summary>Deletes an archived project and its tasks from the archive.</summary>
    public virtual void DeleteArchivedProject(int id) => DeleteProject(_archive, id);

    private void DeleteProject(SqliteConnection db, int id)
    {
        using var tx = db.BeginTransaction();
        var orphans = RemoveProjectRows(db, id, tx);
        tx.Commit();
        DeleteNoteHistory(orphans);
    }

    /// <summary>
    /// Moves a project and everything that belongs to it to the archive. A task that another
    /// active project still holds is copied and also stays in main.db.
    /// </summary>
    public virtual void ArchiveProject(int id) => MoveProject(id, _main, _archive, archived: true);

    /// <summary>Moves an archived project back to the active projects.</summary>
    public virtual void UnarchiveProject(int id) => MoveProject(id, _archive, _main, archived: false);

    private void MoveProject(int id, SqliteConnection from, SqliteConnection to, bool archived)
    {
        if (from.ExecuteScalar<int>("SELECT COUNT(*) FROM Projects WHERE id=@id", new { id }) == 0)
            throw new InvalidOperationException($"Project {id} does not exist.");
        var taskIds = TaskIdsOf(from, id, null);
        using (var toTx = to.BeginTransaction())
        {
            // A task that another project shares can be in both databases, and main's copy is the
            // live one: archiving replaces the archive's older copy, restoring keeps main's copy
            // with its attachments, history and folders.
            var held = to.Query<int>("SELECT id FROM Tasks WHERE id IN @taskIds", new { taskIds }, toTx).ToList();
            if (archived)
                to.Execute(
                    @"DELETE FROM Tasks WHERE id IN @held;
                      DELETE FROM Attachments WHERE parent_type='task' AND parent_id IN @held;
                      DELETE FROM Folders WHERE task_id IN @held;",
                    new { held }, toTx);
            var moved = archived ? taskIds : taskIds.Except(held).ToList();
            var ids = new { ids = moved, id };
            CopyRows(from, to, toTx, "Projects", "id = @id", ids);
            var order = (to.ExecuteScalar<int?>("SELECT MAX(display_order) FROM Projects WHERE id <> @id", new { id }, toTx) ?? 0) + 1;
            to.Execute("UPDATE Projects SET archived_date=@archivedDate, display_order=@order WHERE id=@id",
                new { id, archivedDate = archived ? DbDate.UtcNowText() : null, order }, toTx);
            // A merge may have given one of these uids to another task of the target, and the
            // unique uid index would refuse the row; the moved task takes a fresh uid (the insert
            // trigger's) instead.
            var uids = to.Query<string>("SELECT uid FROM Tasks WHERE uid IS NOT NULL", transaction: toTx).ToHashSet(StringComparer.Ordinal);
            CopyRows(from, to, toTx, "Tasks", "id IN @ids", ids,
                adjust: row => { if (row["uid"] is string uid && !uids.Add(uid)) row["uid"] = null; });
            CopyRows(from, to, toTx, "ProjectTasks", "project_id = @id", ids, ignoreExisting: true);
            CopyRows(from, to, toTx, "Attachments", "parent_type='task' AND parent_id IN @ids", ids);
            foreach (var taskId in moved)
                StatusHistoryStore.Copy(taskId, from, to, toTx);
            CopyFolders(from, to, toTx, id, moved);
            toTx.Commit();
        }
        // The note history is keyed by task id, and the ids move unchanged, so it stays as it is.
        using var fromTx = from.BeginTransaction();
        RemoveProjectRows(from, id, fromTx);
        fromTx.Commit();
    }

    /// <summary>Copies the folders of the project's list and of its tasks' lists, with new ids.</summary>
    private static void CopyFolders(SqliteConnection from, SqliteConnection to, SqliteTransaction toTx, int projectId, IReadOnlyList<int> taskIds)
    {
        var folders = from.Query<(long Id, long? Parent, long? ProjectId, long? TaskId, string Name, long Order, long Collapsed, string Created)>(
            @"SELECT id, parent_folder_id, project_id, task_id, name, display_order, is_collapsed, created_date
              FROM Folders WHERE project_id=@projectId OR task_id IN @taskIds ORDER BY id",
            new { projectId, taskIds }).ToList();
        var byId = folders.ToDictionary(f => f.Id);
        var items = from.Query<(long Folder, string Type, long Item, long Order)>(
            "SELECT folder_id, item_type, item_id, display_order FROM FolderItems WHERE folder_id IN @ids", new { ids = byId.Keys })
            .ToLookup(i => i.Folder);
        var newIds = new Dictionary<long, long>();
        // Parents are written before their children, so each child can point at its parent's new id.
        void Copy(long id)
        {
            if (newIds.ContainsKey(id))
                return;
            var folder = byId[id];
            long? newParent = null;
            if (folder.Parent is { } p && byId.ContainsKey(p))
            {
                Copy(p);
                newParent = newIds[p];
            }
            to.Execute(
                @"INSERT INTO Folders (project_id, task_id, parent_folder_id, name, display_order, is_collapsed, created_date)
                  VALUES (@ProjectId, @TaskId, @newParent, @Name, @Order, @Collapsed, @Created)",
                new { folder.ProjectId, folder.TaskId, newParent, folder.Name, folder.Order, folder.Collapsed, folder.Created }, toTx);
            var copied = newIds[id] = to.ExecuteScalar<long>("SELECT last_insert_rowid()", transaction: toTx);
            to.Execute("INSERT OR IGNORE INTO FolderItems (folder_id, item_type, item_id, display_order) VALUES (@copied, @Type, @Item, @Order)",
                items[id].Select(i => new { copied, i.Type, i.Item, i.Order }), toTx);
        }
        foreach (var folder in folders)
            Copy(folder.Id);
        FolderInvariants.Enforce(to, toTx);
    }

    /// <summary>
    /// Copies rows between the two databases column by column, keeping their ids. The column list
    /// is read from the table itself, so both databases need the same schema (they run the same
    /// scripts). <paramref name="adjust"/> may change a row's values before it is written.
    /// </summary>
    private static void CopyRows(SqliteConnection from, SqliteConnection to, SqliteTransaction toTx,
        string table, string where, object args, bool ignoreExisting = false, Action<IDictionary<string, object?>>? adjust = null)
    {
        foreach (var source in from.Query($"SELECT * FROM {table} WHERE {where}", args))
        {
            IDictionary<string, object?> row = DapperRow.Row(source);
            adjust?.Invoke(row);
            var columns = row.Keys.ToList();
            var parameters = new DynamicParameters();
            for (var i = 0; i < columns.Count; i++)
                parameters.Add($"p{i}", row[columns[i]]);
            to.Execute(
                $"INSERT {(ignoreExisting ? "OR IGNORE " : "")}INTO {table} ({string.Join(", ", columns)}) VALUES ({string.Join(", ", columns.Select((_, i) => $"@p{i}"))})",
                parameters, toTx);
        }
    }

    /// <summary>
    /// Removes a project, its list and folders, and every task of it that no other project of
    /// the same database holds, with those tasks' attachments, history and folders. Returns the
    /// ids of the tasks removed.
    /// </summary>
    private static List<int> RemoveProjectRows(SqliteConnection db, int projectId, SqliteTransaction tx)
    {
        var taskIds = TaskIdsOf(db, projectId, tx);
        db.Execute("DELETE FROM ProjectTasks WHERE project_id=@projectId; DELETE FROM Folders WHERE project_id=@projectId",
            new { projectId }, tx);
        // A task created in this project but still heading another one must not fall back to
        // this project as an older, row-less root.
        db.Execute("UPDATE Tasks SET project_id = NULL WHERE project_id=@projectId", new { projectId }, tx);
        var kept = db.Query<int>("SELECT task_id FROM ProjectTaskIndex WHERE task_id IN @taskIds", new { taskIds }, tx).ToHashSet();
        var orphans = taskIds.Where(t => !kept.Contains(t)).ToList();
        DeleteTaskRows(db, orphans, tx);
        db.Execute("DELETE FROM Projects WHERE id=@projectId", new { projectId }, tx);
        FolderInvariants.Enforce(db, tx);
        return orphans;
    }

    private static void DeleteTaskRows(SqliteConnection db, IReadOnlyCollection<int> taskIds, SqliteTransaction tx)
    {
        if (taskIds.Count == 0)
            return;
        db.Execute(
            @"DELETE FROM Attachments WHERE parent_type='task' AND parent_id IN @taskIds;
              DELETE FROM FolderItems WHERE item_id IN @taskIds;
              DELETE FROM Folders WHERE task_id IN @taskIds;
              DELETE FROM ProjectTasks WHERE task_id IN @taskIds;
              DELETE FROM DetachedChildren WHERE task_id IN @taskIds OR parent_task_id IN @taskIds;
              DELETE FROM Tasks WHERE id IN @taskIds;",
            new { taskIds }, tx);
        StatusHistoryStore.DeleteFor(db, tx, taskIds);
    }

    /// <summary>
    /// Drops the note history of removed tasks, manual saves too: nothing can show the history of
    /// a task that is gone. It is keyed by task id, which a task keeps in both databases, so a
    /// task that one of them still holds keeps its history.
    /// </summary>
    private void DeleteNoteHistory(IReadOnlyCollection<int> taskIds)
    {
        if (_noteHistory is null || taskIds.Count == 0)
            return;
        const string Held = "SELECT id FROM Tasks WHERE id IN @taskIds";
        var held = _main.Query<int>(Held, new { taskIds }).Concat(_archive.Query<int>(Held, new { taskIds })).ToHashSet();
        foreach (var taskId in taskIds.Where(t => !held.Contains(t)))
            _noteHistory.DeleteHistory(TaskParentType, taskId, includeManualSaves: true);
    }

    private static List<int> TaskIdsOf(SqliteConnection db, int projectId, SqliteTransaction? tx) =>
        db.Query<int>($"SELECT task_id FROM {ProjectMembership.TasksOf("@projectId")}", new { projectId }, tx).Distinct().ToList();

    // ---------- status ----------

    public NorrebexStatus ComputeProjectStatus(int projectId) => RollupProject(_main, projectId);

    private static NorrebexStatus RollupProject(SqliteConnection db, int projectId) =>
        TaskRollup.RollupProject(LoadTree(db, projectId, withNotes: false));

    /// <summary>The project's task tree without notes, and its rolled-up status.</summary>
    public ProjectStatusSnapshot ComputeStatusSnapshot(int projectId, bool archived)
    {
        var roots = LoadTree(archived ? _archive : _main, projectId, withNotes: false);
        return new ProjectStatusSnapshot(TaskRollup.RollupProject(roots), Flatten(roots).DistinctBy(t => t.Id).ToList());
    }

    /// <summary>A status snapshot for every active project, keyed by project id.</summary>
    public Dictionary<int, ProjectStatusSnapshot> ComputeStatusSnapshotsByProject() =>
        _main.Query<int>("SELECT id FROM Projects").ToDictionary(id => id, id => ComputeStatusSnapshot(id, archived: false));

    // ---------- tasks: reading ----------

    /// <summary>The project's top-level tasks in list order, each with its subtree, notes and
    /// attachments.</summary>
    public IReadOnlyList<Task> GetTasksForProject(int projectId) => LoadTree(_main, projectId, withNotes: true);

    /// <summary>One task as the project shows it, with its subtree; null when the project does
    /// not hold it.</summary>
    public Task? GetTaskInProject(int taskId, int projectId) =>
        Flatten(LoadTree(_main, projectId, withNotes: true)).FirstOrDefault(t => t.Id == taskId);

    /// <summary>One task of main.db with its children; ProjectId is the project it was created in.</summary>
    public Task? GetTask(int id)
    {
        var task = _main.Query("SELECT * FROM Tasks WHERE id=@id", new { id }).Select(r => MapTask(r, true)).FirstOrDefault();
        if (task is null)
            return null;
        task.Children = _main.Query("SELECT * FROM Tasks WHERE parent_task_id=@id ORDER BY display_order, id", new { id })
            .Select(r => (Task)MapTask(r, true)).ToList();
        task.Attachments = LoadAttachments(_main, [id]).GetValueOrDefault(id, []);
        return task;
    }

    /// <summary>Every task of every active project with the project's name, for the task picker.
    /// A task two projects hold is listed once for each.</summary>
    public IEnumerable<(Task Task, string ProjectName)> GetAllTasksFlat() =>
        _main.Query($@"SELECT {ColumnsButNotes}, i.project_id AS index_project_id, p.name AS project_name FROM Tasks t
                      JOIN ProjectTaskIndex i ON i.task_id = t.id JOIN Projects p ON p.id = i.project_id
                      ORDER BY p.name, t.name")
            .Select(r =>
            {
                IDictionary<string, object?> row = DapperRow.Row(r);
                Task task = MapTask(r, false);
                task.ProjectId = DapperRow.RequiredInt(row, "index_project_id");
                return (task, DapperRow.RequiredString(row, "project_name"));
            }).ToList();

    /// <summary>The first active project holding the task, or null when none does.</summary>
    public int? GetProjectIdOfTask(int taskId) =>
        _main.ExecuteScalar<int?>($"SELECT MIN(project_id) FROM {ProjectMembership.ProjectsOf("@taskId")}", new { taskId });

    /// <summary>The names of the given tasks that exist, by id.</summary>
    public Dictionary<int, string> GetTaskNames(List<int> taskIds) =>
        taskIds.Count == 0 ? [] : _main.Query<(int Id, string Name)>("SELECT id, name FROM Tasks WHERE id IN @taskIds", new { taskIds })
            .ToDictionary(t => t.Id, t => t.Name);

    /// <summary>"emoji name" of each active project that holds the task or one of its ancestors.</summary>
    public IReadOnlyList<string> GetProjectLabelsContaining(int taskId) =>
        _main.Query<(string Emoji, string Name)>(
                $"SELECT p.emoji, p.name FROM Projects p WHERE p.id IN {ProjectMembership.ProjectsOf("@taskId")} ORDER BY p.name",
                new { taskId })
            .Select(p => string.IsNullOrEmpty(p.Emoji) ? p.Name : $"{p.Emoji} {p.Name}").ToList();

    /// <summary>The task's note as HTML (see <see cref="NoteHtml"/>).</summary>
    public string? GetTaskNotes(int taskId) =>
        NoteHtml(_main.ExecuteScalar<string?>("SELECT notes FROM Tasks WHERE id=@taskId", new { taskId }));

    /// <summary>
    /// The HTML of a stored note: the "html" of the editor's <c>{"content", "html"}</c> JSON, or the
    /// text itself when it isn't JSON; null for no note, and for JSON that is no such object.
    /// </summary>
    internal static string? NoteHtml(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored))
            return null;
        try
        {
            using var document = JsonDocument.Parse(stored);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("html", out var html)
                && html.ValueKind == JsonValueKind.String
                    ? html.GetString()
                    : null;
        }
        catch (JsonException)
        {
            return stored;
        }
    }

    // ---------- tasks: writing ----------

    public virtual int CreateTask(int projectId, string name, string? description = null) =>
        InsertTask(projectId, null, name, description, TaskType.Simple);

    public virtual int CreateChildTask(int parentTaskId, int projectId, string name, string? description = null) =>
        InsertTask(projectId, parentTaskId, name, description, TaskType.Simple);

    /// <summary>A to-do list, at the end of the project's list or under a parent.</summary>
    public virtual int CreateTodoList(int projectId, int? parentTaskId, string name, string? description = null) =>
        InsertTask(projectId, parentTaskId, name, description, TaskType.TodoList);

    /// <summary>A kanban board shaped by <paramref name="profile"/>: it keeps a copy of the
    /// profile's stages, so later edits of the profile don't move its cards.</summary>
    public virtual int CreateKanbanBoard(int projectId, int? parentTaskId, string name, string? description, KanbanProfile profile) =>
        InsertTask(projectId, parentTaskId, name, description, TaskType.Kanban, profile.Id, stagesSnapshot: JsonSerializer.Serialize(profile.Stages));

    /// <summary>A card (or a card's subtask) under <paramref name="parentId"/> with its DoD
    /// steps; its status is derived from the steps.</summary>
    public virtual int CreateCard(int parentId, int projectId, string name, string stepsJson)
    {
        var profileId = _main.ExecuteScalar<int?>("SELECT kanban_profile_id FROM Tasks WHERE id=@parentId", new { parentId });
        return InsertTask(projectId, parentId, name, null, TaskType.Card, profileId, stepsJson,
            status: KanbanStageDeriver.DeriveStatus(DodStep.ParseList(stepsJson)));
    }

    private int InsertTask(int projectId, int? parentId, string name, string? description, TaskType type,
        int? profileId = null, string? dodSteps = null, string? stagesSnapshot = null, NorrebexStatus status = NorrebexStatus.White)
    {
        var now = DbDate.UtcNowText();
        var (taskType, subtype) = type switch
        {
            TaskType.Kanban => ("kanban", (string?)null),
            TaskType.Card => ("card", null),
            TaskType.TodoList => ("simple", TodoListSubtype),
            _ => ("simple", null),
        };
        using var tx = _main.BeginTransaction();
        var order = NextOrder(parentId, projectId, tx);
        _main.Execute(
            @"INSERT INTO Tasks (project_id, parent_task_id, name, description, status, computed_status, created_date, last_update,
                                 display_order, task_type, task_subtype, kanban_profile_id, dod_steps, stages_snapshot)
              VALUES (@projectId, @parentId, @name, @description, @status, @status, @now, @now,
                      @order, @taskType, @subtype, @profileId, @dodSteps, @stagesSnapshot)",
            new { projectId, parentId, name, description, status = (int)status, now, order, taskType, subtype, profileId, dodSteps, stagesSnapshot },
            tx);
        var id = _main.ExecuteScalar<int>("SELECT last_insert_rowid()", transaction: tx);
        if (parentId is null)
            _main.Execute("INSERT INTO ProjectTasks (project_id, task_id, display_order) VALUES (@projectId, @id, @order)",
                new { projectId, id, order }, tx);
        TouchProject(projectId, now, tx);
        tx.Commit();
        return id;
    }

    public virtual void RenameTask(int id, string name, string? description) =>
        _main.Execute("UPDATE Tasks SET name=@name, description=@description, last_update=@now WHERE id=@id",
            new { id, name, description, now = DbDate.UtcNowText() });

    /// <summary>Name, description and status in one change; notes too when given. A status
    /// change is recorded in the task's status history.</summary>
    public virtual void UpdateTask(int id, string name, string? description, NorrebexStatus status, string? notes = null)
    {
        var now = DbDate.UtcNowText();
        UpdateWithStatus(id, status, now,
            "UPDATE Tasks SET name=@name, description=@description, status=@status, notes=COALESCE(@notes, notes), last_update=@now WHERE id=@id",
            new { id, name, description, status = (int)status, notes, now });
    }

    /// <summary>Sets one task's status and records the change.</summary>
    public virtual void SetTaskStatus(int id, NorrebexStatus status)
    {
        var now = DbDate.UtcNowText();
        UpdateWithStatus(id, status, now, "UPDATE Tasks SET status=@status, last_update=@now WHERE id=@id", new { id, status = (int)status, now });
    }

    /// <summary>Runs <paramref name="update"/> on the task and records its change to
    /// <paramref name="status"/>; a task that is gone is left alone.</summary>
    private void UpdateWithStatus(int id, NorrebexStatus status, string now, string update, object args)
    {
        using var tx = _main.BeginTransaction();
        if (_main.ExecuteScalar<int?>("SELECT status FROM Tasks WHERE id=@id", new { id }, tx) is not { } old)
            return;
        _main.Execute(update, args, tx);
        StatusHistoryStore.RecordChange(_main, tx, id, (NorrebexStatus)old, status, now);
        tx.Commit();
    }

    public virtual void UpdateTaskNotes(int id, string notes) =>
        _main.Execute("UPDATE Tasks SET notes=@notes, last_update=@now WHERE id=@id", new { id, notes, now = DbDate.UtcNowText() });

    /// <summary>Links the task to the .md file its note comes from; the .md sync finds it again by
    /// this path.</summary>
    public virtual void SetTaskSourcePath(int id, string? path) =>
        _main.Execute("UPDATE Tasks SET source_path=@path WHERE id=@id", new { id, path });

    /// <summary>Stores a card's DoD steps; the card's status follows its steps and a change is
    /// recorded.</summary>
    public virtual void UpdateDodSteps(int id, string stepsJson)
    {
        var status = KanbanStageDeriver.DeriveStatus(DodStep.ParseList(stepsJson));
        var now = DbDate.UtcNowText();
        UpdateWithStatus(id, status, now, "UPDATE Tasks SET dod_steps=@stepsJson, status=@status, last_update=@now WHERE id=@id",
            new { id, stepsJson, status = (int)status, now });
    }

    public virtual void SetTaskCollapsed(int id, bool collapsed) =>
        _main.Execute("UPDATE Tasks SET is_collapsed=@v WHERE id=@id", new { id, v = collapsed ? 1 : 0 });

    /// <summary>
    /// Moves a task under <paramref name="newParentId"/> (at the end of its children), or to the
    /// end of the project's top level when it is null. A move under the task itself or one of its
    /// descendants is refused and returns false.
    /// </summary>
    public virtual bool ReparentTask(int taskId, int? newParentId, int projectId)
    {
        using var tx = _main.BeginTransaction();
        if (newParentId is { } parent)
        {
            if (SubtreeIds(taskId, tx).Contains(parent))
                return false;
            var order = NextOrder(parent, projectId, tx);
            _main.Execute("UPDATE Tasks SET parent_task_id=@parent, display_order=@order, last_update=@now WHERE id=@taskId",
                new { taskId, parent, order, now = DbDate.UtcNowText() }, tx);
            _main.Execute("DELETE FROM ProjectTasks WHERE project_id=@projectId AND task_id=@taskId", new { projectId, taskId }, tx);
        }
        else
        {
            var order = NextOrder(null, projectId, tx);
            _main.Execute("UPDATE Tasks SET parent_task_id=NULL, last_update=@now WHERE id=@taskId", new { taskId, now = DbDate.UtcNowText() }, tx);
            _main.Execute(SetRootOrder, new { projectId, taskId, order }, tx);
        }
        FolderInvariants.Enforce(_main, tx);
        tx.Commit();
        return true;
    }

    /// <summary>Stores the order of a project's top-level tasks: the first id is first.</summary>
    public virtual void ReorderTopLevelTasks(IReadOnlyList<int> taskIds, int? projectId)
    {
        if (projectId is not { } project)
            return;
        using var tx = _main.BeginTransaction();
        for (var i = 0; i < taskIds.Count; i++)
            _main.Execute(SetRootOrder, new { projectId = project, taskId = taskIds[i], order = i + 1 }, tx);
        tx.Commit();
    }

    /// <summary>Stores the order of one task's children: the first id is first.</summary>
    public virtual void ReorderChildTasks(IReadOnlyList<int> taskIds)
    {
        using var tx = _main.BeginTransaction();
        for (var i = 0; i < taskIds.Count; i++)
            _main.Execute("UPDATE Tasks SET display_order=@order WHERE id=@id", new { id = taskIds[i], order = i + 1 }, tx);
        tx.Commit();
    }

    /// <summary>
    /// Takes a task out of a project: with its subtree it is deleted, unless another project
    /// still holds it, in which case only this project's place for it goes. A subtask's place is
    /// under its parent, which every project holding the tree shares, so it leaves them all; it
    /// stays, without its parent, only where it heads a project itself.
    /// </summary>
    public virtual void RemoveTaskFromProject(int taskId, int projectId)
    {
        using var tx = _main.BeginTransaction();
        var args = new { taskId, projectId };
        var isRoot = _main.ExecuteScalar<int>("SELECT COUNT(*) FROM ProjectRoots WHERE project_id=@projectId AND task_id=@taskId", args, tx) > 0;
        _main.Execute("DELETE FROM ProjectTasks WHERE project_id=@projectId AND task_id=@taskId", args, tx);
        var heldElsewhere = _main.ExecuteScalar<int>(isRoot
            ? $"SELECT COUNT(*) FROM {ProjectMembership.ProjectsOf("@taskId", "r.project_id", "r.project_id <> @projectId")}"
            : "SELECT COUNT(*) FROM ProjectRoots WHERE task_id=@taskId AND project_id <> @projectId",
            args, tx) > 0;
        List<int> removed = [];
        if (!heldElsewhere)
        {
            removed = SubtreeIds(taskId, tx);
            DeleteTaskRows(_main, removed, tx);
        }
        else if (!isRoot)
            _main.Execute("UPDATE Tasks SET parent_task_id=NULL WHERE id=@taskId", args, tx);
        FolderInvariants.Enforce(_main, tx);
        TouchProject(projectId, DbDate.UtcNowText(), tx);
        tx.Commit();
        DeleteNoteHistory(removed);
    }

    /// <summary>Deletes a task and everything under it from every project.</summary>
    public virtual void DeleteTask(int id)
    {
        using var tx = _main.BeginTransaction();
        var removed = SubtreeIds(id, tx);
        DeleteTaskRows(_main, removed, tx);
        FolderInvariants.Enforce(_main, tx);
        tx.Commit();
        DeleteNoteHistory(removed);
    }

    /// <summary>A task's place in a project's top level, added or moved.</summary>
    private const string SetRootOrder =
        @"INSERT INTO ProjectTasks (project_id, task_id, display_order) VALUES (@projectId, @taskId, @order)
          ON CONFLICT(project_id, task_id) DO UPDATE SET display_order = excluded.display_order";

    /// <summary>The place after the last one: among the parent's children, or in the project's top
    /// level when there is no parent.</summary>
    private int NextOrder(int? parentId, int projectId, SqliteTransaction tx) =>
        ((parentId is { } parent
            ? _main.ExecuteScalar<int?>("SELECT MAX(display_order) FROM Tasks WHERE parent_task_id=@parent", new { parent }, tx)
            : _main.ExecuteScalar<int?>("SELECT MAX(display_order) FROM ProjectRoots WHERE project_id=@projectId", new { projectId }, tx)) ?? 0) + 1;

    private List<int> SubtreeIds(int taskId, SqliteTransaction tx) =>
        _main.Query<int>(
            @"WITH RECURSIVE sub(id) AS (SELECT @taskId UNION SELECT t.id FROM Tasks t JOIN sub s ON t.parent_task_id = s.id)
              SELECT id FROM sub", new { taskId }, tx).ToList();

    private void TouchProject(int projectId, string now, SqliteTransaction tx) =>
        _main.Execute("UPDATE Projects SET last_update=@now WHERE id=@projectId", new { projectId, now }, tx);

    // ---------- attachments ----------

    /// <summary>Attaches a file to a task; returns the attachment's id.</summary>
    public virtual int AddAttachment(int taskId, string fileName, string? mimeType, byte[] data)
    {
        _main.Execute(
            @"INSERT INTO Attachments (parent_type, parent_id, filename, file_data, file_size, mime_type, created_date)
              VALUES ('task', @taskId, @fileName, @data, @size, @mimeType, @now)",
            new { taskId, fileName, data, size = data.LongLength, mimeType, now = DbDate.UtcNowText() });
        return _main.ExecuteScalar<int>("SELECT last_insert_rowid()");
    }

    /// <summary>The stored bytes of an attachment, from main.db or the archive.</summary>
    public byte[]? GetAttachmentData(int id) =>
        _main.ExecuteScalar<byte[]?>("SELECT file_data FROM Attachments WHERE id=@id", new { id })
        ?? _archive.ExecuteScalar<byte[]?>("SELECT file_data FROM Attachments WHERE id=@id", new { id });

    // ---------- mapping ----------

    /// <summary>
    /// The project's roots in list order, each with its subtree. Every task carries the project's
    /// id; a root's DisplayOrder is its place in this project's list.
    /// </summary>
    private static List<Task> LoadTree(SqliteConnection db, int projectId, bool withNotes)
    {
        var columns = withNotes ? "t.*" : ColumnsButNotes;
        var tasks = db.Query($"SELECT {columns} FROM Tasks t WHERE t.id IN {ProjectMembership.TasksOf("@projectId")}", new { projectId })
            .Select(r => (Task)MapTask(r, withNotes)).ToDictionary(t => t.Id);
        var rootOrder = db.Query<(int TaskId, int Order)>("SELECT task_id, display_order FROM ProjectRoots WHERE project_id=@projectId", new { projectId })
            .GroupBy(r => r.TaskId).ToDictionary(g => g.Key, g => g.First().Order);
        var attachments = withNotes ? LoadAttachments(db, tasks.Keys.ToList()) : [];
        foreach (var task in tasks.Values)
        {
            task.ProjectId = projectId;
            task.Attachments = attachments.GetValueOrDefault(task.Id, []);
            if (!rootOrder.ContainsKey(task.Id) && task.ParentTaskId is { } parent && tasks.TryGetValue(parent, out var parentTask))
                parentTask.Children.Add(task);
        }
        foreach (var task in tasks.Values)
            task.Children = task.Children.OrderBy(c => c.DisplayOrder).ThenBy(c => c.Id).ToList();
        return rootOrder.Where(r => tasks.ContainsKey(r.Key))
            .Select(r => { var root = tasks[r.Key]; root.DisplayOrder = r.Value; return root; })
            .OrderBy(t => t.DisplayOrder).ThenBy(t => t.Id).ToList();
    }

    /// <summary>Every task of the trees, each before its children.</summary>
    public static IEnumerable<Task> Flatten(IEnumerable<Task> tasks) =>
        tasks.SelectMany(t => Flatten(t.Children).Prepend(t));

    private static Dictionary<int, List<Attachment>> LoadAttachments(SqliteConnection db, List<int> taskIds) =>
        taskIds.Count == 0 ? [] : db.Query(
                "SELECT id, parent_type, parent_id, filename, mime_type, file_size, created_date FROM Attachments WHERE parent_type='task' AND parent_id IN @taskIds ORDER BY id",
                new { taskIds })
            .Select(r =>
            {
                IDictionary<string, object?> row = DapperRow.Row(r);
                return new Attachment
                {
                    Id = DapperRow.RequiredInt(row, "id"),
                    ParentType = DapperRow.RequiredString(row, "parent_type"),
                    ParentId = DapperRow.RequiredInt(row, "parent_id"),
                    Filename = DapperRow.RequiredString(row, "filename"),
                    MimeType = DapperRow.OptionalString(row, "mime_type"),
                    FileSize = DapperRow.RequiredLong(row, "file_size"),
                    CreatedDate = DbDate.Parse(DapperRow.RequiredString(row, "created_date")),
                };
            })
            .GroupBy(a => a.ParentId).ToDictionary(g => g.Key, g => g.ToList());

    private static Task MapTask(dynamic r, bool withNotes)
    {
        IDictionary<string, object?> row = DapperRow.Row(r);
        var subtype = DapperRow.OptionalString(row, "task_subtype");
        return new Task
        {
            Id = DapperRow.RequiredInt(row, "id"),
            ProjectId = DapperRow.OptionalInt(row, "project_id") ?? 0,
            ParentTaskId = DapperRow.OptionalInt(row, "parent_task_id"),
            Name = DapperRow.RequiredString(row, "name"),
            Description = DapperRow.OptionalString(row, "description"),
            Notes = withNotes ? DapperRow.OptionalString(row, "notes") : null,
            Status = (NorrebexStatus)DapperRow.RequiredInt(row, "status"),
            ComputedStatus = (NorrebexStatus)(DapperRow.OptionalInt(row, "computed_status") ?? 0),
            CreatedDate = DbDate.Parse(DapperRow.RequiredString(row, "created_date")),
            LastUpdate = DbDate.Parse(DapperRow.RequiredString(row, "last_update")),
            DisplayOrder = DapperRow.OptionalInt(row, "display_order"),
            IsCollapsed = DapperRow.IsOne(row, "is_collapsed"),
            TaskType = DapperRow.OptionalString(row, "task_type") switch
            {
                "kanban" => TaskType.Kanban,
                "card" => TaskType.Card,
                _ when subtype == TodoListSubtype => TaskType.TodoList,
                _ => TaskType.Simple,
            },
            TaskSubtype = subtype,
            KanbanProfileId = DapperRow.OptionalInt(row, "kanban_profile_id"),
            DodStepsJson = DapperRow.OptionalString(row, "dod_steps"),
            StagesSnapshot = DapperRow.OptionalString(row, "stages_snapshot"),
            SourcePath = DapperRow.OptionalString(row, "source_path"),
            Uid = DapperRow.OptionalString(row, "uid"),
        };
    }

    private static Project MapProject(dynamic r)
    {
        IDictionary<string, object?> row = DapperRow.Row(r);
        return new Project
        {
            Id = DapperRow.RequiredInt(row, "id"),
            Emoji = DapperRow.OptionalString(row, "emoji") ?? "",
            Name = DapperRow.RequiredString(row, "name"),
            Description = DapperRow.OptionalString(row, "description"),
            CreatedDate = DbDate.Parse(DapperRow.RequiredString(row, "created_date")),
            LastUpdate = DbDate.Parse(DapperRow.RequiredString(row, "last_update")),
            ComputedStatus = (NorrebexStatus)(DapperRow.OptionalInt(row, "computed_status") ?? 0),
            DisplayOrder = DapperRow.OptionalInt(row, "display_order"),
            ArchivedDate = DapperRow.OptionalString(row, "archived_date") is { } archived ? DbDate.Parse(archived) : null,
            MdRepoPath = DapperRow.OptionalString(row, "md_repo_path"),
            Uid = DapperRow.OptionalString(row, "uid"),
        };
    }
}
