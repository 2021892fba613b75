using Norrebex.Core.Models;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Norrebex.Core.Services;

/// <summary>
/// Cut of all or part of a project into a new one. Each branched head task joins
/// the new project, and the branch records a link (kind "branch": task → new project)
/// through the link registry, labelled with the source project and task name frozen
/// at cut time. If anything fails, the new project is deleted again.
/// </summary>
public sealed class BranchService
{
    private const string LabelSeparator = " › ";

    private readonly ProjectService _projects;
    private readonly ILinkRepository _links;
    private readonly SqliteConnection _mainConnection;
    private readonly SqliteConnection _archiveConnection;

    public BranchService(ProjectService projects, ILinkRepository links,
        SqliteConnection mainConnection, SqliteConnection archiveConnection)
    {
        _projects = projects;
        _links = links;
        _mainConnection = mainConnection;
        _archiveConnection = archiveConnection;
    }

    public int BranchTask(int sourceTaskId, BranchRequest request, int? fromProjectId = null)
        => BranchTasks([sourceTaskId], request, fromProjectId);

    /// <summary>
    /// If a selected task is a descendant (strictly deeper) of another selected one, it
    /// is NOT separately branched: it comes along under its selected ancestor.
    /// </summary>
    public int BranchTasks(
        IReadOnlyList<int> sourceTaskIds,
        BranchRequest request,
        int? fromProjectId = null)
    {
        // Distinct keeps first-seen order, so duplicate ids neither create two memberships nor
        // shift display order.
        var selection = sourceTaskIds.Distinct().ToList();
        if (selection.Count == 0)
        {
            throw new InvalidOperationException("No task to branch.");
        }

        var heads = new List<(int TaskId, string ProjectName, string TaskName, int? ParentTaskId)>();
        foreach (var sourceTaskId in selection)
        {
            // Resolve the task where it lives, in either database.
            var task = ResolveTask(sourceTaskId);
            if (task is null)
            {
                throw new InvalidOperationException($"Task {sourceTaskId} does not exist.");
            }
            // Checked before anything is created, so refusing an archived task leaves no new
            // project behind.
            if (task.Value.IsArchived)
            {
                throw new InvalidOperationException("A task of an archived project can't be branched; restore the project first.");
            }
            // Only the immediate parent chain of this task is checked against the selection, so a
            // selected task under another selected one is left out and travels with its ancestor.
            if (!IsBelowAnyOf(task.Value.ParentTaskId, selection))
            {
                heads.Add((sourceTaskId, task.Value.ProjectName, task.Value.TaskName, task.Value.ParentTaskId));
            }
        }

        // Source project name = display of the branch links (historical context, frozen).
        string? fromProjectLabel = fromProjectId is not { } origin ? null
            : _mainConnection.ExecuteScalar<string?>(
                "SELECT name FROM Projects WHERE id=@from", new { from = origin });

        // The project is created outside the transaction below, so a rollback alone would leave it
        // behind; the catch deletes it explicitly.
        var newProjectId = _projects.CreateProject(request.Emoji, request.Name, request.Description);
        try
        {
            // All memberships and branch links are written in one transaction, so a failure midway
            // leaves none of them.
            using var transaction = _mainConnection.BeginTransaction();
            // Heads are numbered 1, 2, 3… in new-project order, following the order of the
            // de-duplicated selection.
            var displayOrder = 1;
            foreach (var head in heads)
            {
                // Copies the head's existing memberships; INSERT OR IGNORE keeps memberships
                // already present untouched.
                _mainConnection.Execute(@"INSERT OR IGNORE INTO ProjectTasks (project_id, task_id, display_order)
                      SELECT project_id, task_id, display_order FROM ProjectRoots WHERE task_id=@taskId",
                    new { taskId = head.TaskId }, transaction);

                _mainConnection.Execute(
                    "INSERT INTO ProjectTasks (project_id, task_id, display_order) VALUES (@projectId, @taskId, @order)",
                    new
                    {
                        projectId = newProjectId,
                        taskId = head.TaskId,
                        order = displayOrder++
                    }, transaction);

                // Branch link: branched head → new project; a head with a parent is a subtask.
                _links.Add(
                    LinkKind.Branch,
                    head.ParentTaskId is null ? LinkSourceType.Task : LinkSourceType.Subtask,
                    head.TaskId,
                    (fromProjectLabel ?? head.ProjectName) + LabelSeparator + head.TaskName,
                    newProjectId,
                    transaction);
            }
            transaction.Commit();
        }
        catch
        {
            // Any failure, including one inside the transaction, removes the half-built project
            // before the exception is rethrown unchanged.
            _projects.DeleteProject(newProjectId);
            throw;
        }

        return newProjectId;
    }

    /// <summary>
    /// The branches of one task.
    /// <paramref name="viewedInProjectId"/>: when the task is displayed in a project,
    /// that project is excluded (it's the one you're looking at).
    /// </summary>
    public IReadOnlyList<BranchInfo> GetBranches(int taskId, int? viewedInProjectId = null)
    {
        // Links of every kind are fetched here; ResolveBranches keeps only "branch" links. A null
        // viewedInProjectId excludes nothing.
        var candidates = _links.GetBySource(taskId)
            .Where(l => l.TargetProjectId != viewedInProjectId)
            .ToList();

        var statusOf = ProjectStatusOnce();
        return ResolveBranches(candidates, statusOf);
    }

    /// <summary>
    /// All the branches of the project's tasks, grouped by task.
    /// </summary>
    public IReadOnlyDictionary<int, IReadOnlyList<BranchInfo>> GetBranchesByTask(int projectId)
    {
        var statusOf = ProjectStatusOnce();
        return _links.GetBySourceProject(projectId)
            .Where(l => l.Kind == LinkKind.Branch)
            .GroupBy(l => l.SourceId)
            .ToDictionary(g => g.Key, g =>
            {
                IReadOnlyList<BranchInfo> shared = SharedWith(g.ToList(), projectId, statusOf);
                return shared;
            });
    }

    /// <summary>
    /// Status computed ONCE per project and shared across a resolution pass, projects
    /// frequently repeating across a project's many tasks/branches.
    /// </summary>
    private Func<int, NorrebexStatus> ProjectStatusOnce()
    {
        var computed = new Dictionary<int, NorrebexStatus>();
        // The cache lives only as long as the returned delegate, so statuses are fresh on each
        // call of GetBranches or GetBranchesByTask.
        return projectId => computed.TryGetValue(projectId, out var cached)
            ? cached
            : computed[projectId] = _projects.ComputeProjectStatus(projectId);
    }

    /// <summary>
    /// The other projects sharing a task of the viewed project: links branching into
    /// the viewed project resolve to their origin project (when it is known and not
    /// archived), the other links resolve to their branch project; the result is
    /// deduplicated by project.
    /// </summary>
    private List<BranchInfo> SharedWith(
        IReadOnlyList<Link> taskLinks, int viewedProjectId, Func<int, NorrebexStatus> statusOf)
    {
        var outgoing = taskLinks.Where(l => l.TargetProjectId != viewedProjectId);
        // A link pointing into the viewed project means this project is the branch, so the other
        // side worth showing is where the task came from; origins that are unknown or archived are
        // dropped.
        var incoming = taskLinks.Where(l => l.TargetProjectId == viewedProjectId)
            .Select(ResolveOrigin)
            .Where(origin => origin.SourceProjectId is not null && !origin.SourceArchived)
            .Select(origin => ResolveProject(origin.Link, origin.SourceProjectId!.Value, statusOf));
        var fromOutgoing = outgoing.Select(l => ResolveBranchProject(l, statusOf));
        // Incoming origins come first, so when the same project appears both ways DistinctBy keeps
        // the origin entry. Links whose project row no longer exists resolve to null and are
        // removed by OfType.
        return incoming.Concat(fromOutgoing).OfType<BranchInfo>().DistinctBy(b => b.ProjectId).ToList();
    }

    private List<BranchInfo> ResolveBranches(
        IReadOnlyList<Link> candidates, Func<int, NorrebexStatus> statusOf)
        => candidates.Where(l => l.Kind == LinkKind.Branch)
            .Select(l => ResolveBranchProject(l, statusOf))
            .OfType<BranchInfo>()
            .ToList();

    /// <summary>
    /// Projection of a branch link onto its target (branch) project.
    /// </summary>
    private BranchInfo? ResolveBranchProject(Link link, Func<int, NorrebexStatus> statusOf)
        => ResolveProject(link, link.TargetProjectId, statusOf);

    private BranchInfo? ResolveProject(Link link, int projectId, Func<int, NorrebexStatus> statusOf)
    {
        var projectRow = _mainConnection.QuerySingleOrDefault("SELECT emoji, name FROM Projects WHERE id = @projectId",
            new { projectId });
        if (projectRow is null)
        {
            return null;
        }
        IDictionary<string, object> row = DapperRow.Row(projectRow);
        return new BranchInfo(
            Link: link,
            ProjectId: projectId,
            Emoji: DapperRow.RequiredString(row, "emoji"),
            Name: DapperRow.RequiredString(row, "name"),
            Status: statusOf(projectId));
    }

    /// <summary>
    /// Cycle-proof ancestry walk: a malformed parent chain stops at the first
    /// revisited node.
    /// </summary>
    private bool IsBelowAnyOf(int? parentId, IReadOnlyCollection<int> taskIds)
    {
        var visited = new HashSet<int>();
        // visited.Add returns false on a node already seen, which ends the walk on a cyclic chain
        // instead of looping forever; a null parent ends it at the root.
        while (parentId is { } id && visited.Add(id))
        {
            if (taskIds.Contains(id)) return true;
            // Parents are looked up in the main database only; a task whose chain leaves it yields
            // null and is treated as having no selected ancestor.
            parentId = _mainConnection.ExecuteScalar<int?>("SELECT parent_task_id FROM Tasks WHERE id=@id", new { id });
        }
        return false;
    }

    /// <summary>
    /// The ORIGIN of a branch project: the source task of its branch link, resolved
    /// where it still lives; if it now only roots an archived project, that project is
    /// reported as an archived origin; otherwise the label frozen at branch time is kept.
    /// </summary>
    public OriginInfo GetOrigin(int projectId)
        => _links.GetByTarget(projectId).Where(l => l.Kind == LinkKind.Branch).Select(ResolveOrigin).FirstOrDefault();

    /// <summary>
    /// The origins of SEVERAL branch projects (first branch link of each), with the
    /// same resolution as <see cref="GetOrigin"/>.
    /// </summary>
    public IReadOnlyDictionary<int, OriginInfo> GetOrigins(IReadOnlyCollection<int> projectIds)
        => _links.GetByTargets(projectIds)
            .Where(l => l.Kind == LinkKind.Branch)
            .GroupBy(l => l.TargetProjectId)
            .ToDictionary(g => g.Key, g => ResolveOrigin(g.First()));

    private OriginInfo ResolveOrigin(Link link)
    {
        // The branch project itself is excluded, otherwise a task branched into it would resolve
        // to the branch project as its own origin.
        var sourceTask = ResolveTask(link.SourceId, exceptProjectId: link.TargetProjectId);
        if (sourceTask is { } live)
        {
            return new OriginInfo(link, SourceExists: true, Label: live.ProjectName + LabelSeparator + live.TaskName,
                SourceProjectId: live.ProjectId, SourceTaskId: link.SourceId, SourceArchived: live.IsArchived);
        }

        // Otherwise look for an archived project still rooting the task; only when none is
        // found does the origin stay frozen at its branch-time label.
        var migrated = _archiveConnection.QuerySingleOrDefault(@"SELECT r.project_id, p.name AS project_name FROM ProjectRoots r JOIN Projects p ON p.id = r.project_id
              WHERE r.task_id = @taskId AND r.project_id <> @branchId ORDER BY r.project_id LIMIT 1",
            new { taskId = link.SourceId, branchId = link.TargetProjectId });
        // The task name is read from the main database only, while the project comes from the
        // archive.
        var taskName = _mainConnection.ExecuteScalar<string?>(
            "SELECT name FROM Tasks WHERE id=@taskId", new { taskId = link.SourceId });
        if (migrated is not null && taskName is not null)
        {
            IDictionary<string, object> found = DapperRow.Row(migrated);
            return new OriginInfo(link, SourceExists: true,
                Label: DapperRow.RequiredString(found, "project_name") + LabelSeparator + taskName,
                SourceProjectId: DapperRow.RequiredInt(found, "project_id"),
                SourceTaskId: link.SourceId, SourceArchived: true);
        }
        // Last resort: no live or archived project holds the task, so the label frozen at branch
        // time is kept, and SourceExists reports whether the task row survives in either database.
        return new OriginInfo(link, SourceExists: TaskExists(link.SourceId), Label: link.SourceLabel,
            SourceProjectId: null, SourceTaskId: null, SourceArchived: false);
    }

    /// <summary>
    /// A task by id across both databases, with the project it lives in (other than
    /// <paramref name="exceptProjectId"/>) and whether it came from the archive.
    /// </summary>
    private (SqliteConnection Ctx, int ProjectId, string ProjectName, string TaskName, int? ParentTaskId, bool IsArchived)? ResolveTask(int taskId, int? exceptProjectId = null)
    {
        // The main database is searched before the archive, so a task present in both reports as
        // not archived.
        foreach (var db in Databases)
        {
            // The project chosen is the lowest project id holding the task, skipping
            // exceptProjectId; "IS NOT" also matches when exceptProjectId is null, so nothing is
            // skipped then.
            var row = db.Ctx.QuerySingleOrDefault(@"SELECT t.name, t.parent_task_id, p.id AS project_id, p.name AS project_name
                   FROM Tasks t
                   JOIN Projects p ON p.id = " + ProjectMembership.ProjectsOf("@taskId", "MIN(r.project_id)", "r.project_id IS NOT @exceptProjectId") + @"
                   WHERE t.id = @taskId",
                new { taskId, exceptProjectId });
            if (row is not null)
            {
                IDictionary<string, object> values = DapperRow.Row(row);
                return (db.Ctx, DapperRow.RequiredInt(values, "project_id"), DapperRow.RequiredString(values, "project_name"), DapperRow.RequiredString(values, "name"), DapperRow.OptionalInt(values, "parent_task_id"), db.Archived);
            }
        }
        return null;
    }

    private bool TaskExists(int taskId)
        => Databases.Any(d => d.Ctx.ExecuteScalar<int>("SELECT COUNT(*) FROM Tasks WHERE id=@taskId", new
        {
            taskId
        }) > 0);

    private IEnumerable<(SqliteConnection Ctx, bool Archived)> Databases
        =>
        [
            (_mainConnection, false),
            (_archiveConnection, true)
        ];
}
