/*
 * Finds projects, tasks and folders whose folded text contains a query, in both the main and the
 * archive SQLite database. Each matching row becomes a SearchResult. Project and task statuses
 * come from status snapshots that are built once per project per database and shared for the rest
 * of one Search call. After both databases are searched, branch lineage from ProjectService is
 * attached and the combined list is ordered newest first. ProjectSyncGuard separately keeps a
 * thread-safe count of in-flight syncs per project.
 */
using Norrebex.Core.Models;
using Microsoft.Data.Sqlite;
using Dapper;

namespace Norrebex.Core.Services;

public readonly record struct TaskStatusSummary(NorrebexStatus Status, int ProjectId);

/// <summary>
/// Tracks which projects have a sync in flight. Overlapping Begin calls for the same project
/// are counted, and the project reads as syncing until every returned scope is disposed.
/// </summary>
public sealed class ProjectSyncGuard
{
    private readonly object _lock = new();
    /// <summary>
    /// Maps project id to the number of undisposed scopes; a project has an entry only while that
    /// count is at least one.
    /// </summary>
    private readonly Dictionary<int, int> _running = [];

    public bool IsSyncing(int projectId)
    {
        lock (_lock)
        {
            return _running.ContainsKey(projectId);
        }
    }

    public IDisposable Begin(int projectId)
    {
        lock (_lock)
        {
            // GetValueOrDefault yields 0 for an absent project, so the first Begin stores 1 and an
            // overlapping second Begin stores 2.
            _running[projectId] = _running.GetValueOrDefault(projectId) + 1;
        }
        return new Scope(this, projectId);
    }

    private void End(int projectId)
    {
        lock (_lock)
        {
            // An End for a project with no entry changes nothing.
            if (!_running.TryGetValue(projectId, out var count))
            {
                return;
            }
            // Removing at the last scope is what makes IsSyncing turn false. For example, two
            // Begins give 2, the first Dispose leaves 1, and the second removes the entry.
            if (count <= 1)
            {
                _running.Remove(projectId);
            }
            else
            {
                _running[projectId] = count - 1;
            }
        }
    }

    private sealed class Scope(ProjectSyncGuard owner, int projectId) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Exchange returns the previous flag, so only the first Dispose of a scope decrements,
            // even when Dispose is called repeatedly or from several threads at once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                owner.End(projectId);
            }
        }
    }
}
public sealed class SearchResult
{
    /// <summary>
    /// ProjectIdOf depends on exactly the string "project" here; any other value is read through
    /// ProjectId.
    /// </summary>
    public string EntityType { get; init; } = ""; // "project", "task" or "folder"
    public int EntityId { get; init; }
    public string Name { get; init; } = "";
    public string? Description { get; init; }
    public NorrebexStatus Status { get; init; }
    public DateTime LastUpdate { get; init; }
    public bool IsArchived { get; init; }
    public int? ProjectId { get; init; }
    public int? ParentTaskId { get; init; }
    public string? ProjectName { get; init; }
    /// <summary>"{Name}/{version}" when this entity's project is a branch; null otherwise.</summary>
    public string? BranchedFrom { get; set; }
    /// <summary>Its own source is gone, but an older ancestor still named something.</summary>
    public bool BranchOriginDeleted { get; set; }
}

public sealed class SearchService
{
    private readonly SqliteConnection _mainConnection;
    private readonly SqliteConnection _archiveConnection;
    private readonly ProjectService _projectService;

    public SearchService(SqliteConnection mainConnection, SqliteConnection archiveConnection, ProjectService projectService)
    {
        _mainConnection = mainConnection;
        _archiveConnection = archiveConnection;
        _projectService = projectService;
    }

    public IEnumerable<SearchResult> Search(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return [];
        }

        var results = new List<SearchResult>();
        // The SQL side applies fold() to each column it compares, so only the query is folded
        // here.
        var folded = TextMatch.Fold(query);
        // The backslash is escaped first so the backslashes added for % and _ are not doubled. For
        // example, 50%_a becomes %50\%\_a%, which matches those characters literally inside a
        // contains-match.
        var like = $"%{folded.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_")}%";

        // The key includes isArchived, so a project id found in both databases gets a separate
        // snapshot from each one.
        var statusCache = new Dictionary<(int, bool), ProjectStatusSnapshot>();

        results.AddRange(SearchInDb(_mainConnection, like, false, statusCache));
        results.AddRange(SearchInDb(_archiveConnection, like, true, statusCache));
        AttachBranchLineage(results);

        // The per-query ORDER BY clauses are superseded here, so main and archive hits interleave
        // by LastUpdate. The sort is deferred until the caller enumerates.
        return results.OrderByDescending(r => r.LastUpdate);
    }

    private void AttachBranchLineage(List<SearchResult> results)
    {
        // Each result is mapped to its project: a project is itself, a task/folder its own.
        var projectIds = results.Select(ProjectIdOf).Distinct().ToList();
        // With no results, the lineage lookup is skipped entirely.
        if (projectIds.Count == 0)
        {
            return;
        }

        var origins = _projectService.Branches.GetOrigins(projectIds);

        foreach (var result in results)
        {
            // Results whose project has no origin entry keep BranchedFrom null and
            // BranchOriginDeleted false.
            if (origins.TryGetValue(ProjectIdOf(result), out var origin))
            {
                result.BranchedFrom = origin.Label;
                result.BranchOriginDeleted = !origin.SourceExists;
            }
        }
    }

    private static int ProjectIdOf(SearchResult result)
        => result.EntityType == "project" ? result.EntityId : result.ProjectId!.Value;

    private IEnumerable<SearchResult> SearchInDb(
        SqliteConnection conn,
        string like,
        bool isArchived,
        Dictionary<(int, bool), ProjectStatusSnapshot> statusCache)
    {
        // Projects are mapped before tasks, so a task whose project also matched reuses that
        // project's snapshot.
        var results = new List<SearchResult>();

        // Projects
        results.AddRange(SearchProjects(conn, like, isArchived, statusCache));

        // Tasks  
        results.AddRange(SearchTasks(conn, like, isArchived, statusCache));

        // Folders
        results.AddRange(SearchFolders(conn, like, isArchived));

        return results;
    }

    private static IEnumerable<SearchResult> SearchFolders(SqliteConnection conn, string like, bool isArchived)
    {
        // A folder's project is its own project_id, or else the project indexed for its task. The
        // inner join drops folders whose project resolves to no row.
        var rows = conn.Query(@"
              SELECT f.id, f.name, f.task_id, f.created_date, p.id AS project_id, p.name AS project_name
              FROM Folders f
              LEFT JOIN ProjectTaskIndex i ON i.task_id = f.task_id
              JOIN Projects p ON p.id = COALESCE(f.project_id, i.project_id)
              WHERE fold(f.name) LIKE @like ESCAPE '\'", new { like });

        foreach (var row in rows)
        {
            // Columns are read by name through a dictionary view of the Dapper row.
            var r = (IDictionary<string, object?>)DapperRow.Row(row);
            // Folders carry no status of their own, so they are always White and are dated by
            // created_date.
            yield return new SearchResult
            {
                EntityType = "folder",
                EntityId = DapperRow.RequiredInt(r, "id"),
                Name = DapperRow.RequiredString(r, "name"),
                Status = NorrebexStatus.White,
                LastUpdate = RequiredDate(r, "created_date"),
                IsArchived = isArchived,
                ProjectId = DapperRow.RequiredInt(r, "project_id"),
                ParentTaskId = DapperRow.OptionalInt(r, "task_id"),
                ProjectName = DapperRow.RequiredString(r, "project_name")
            };
        }
    }

    private IEnumerable<SearchResult> SearchProjects(
        SqliteConnection conn,
        string like,
        bool isArchived,
        Dictionary<(int, bool), ProjectStatusSnapshot> statusCache)
    {
        // A project matches on either its name or its description.
        var projectRows = conn.Query(@"SELECT id, name, description, last_update FROM Projects WHERE fold(name) LIKE @like ESCAPE '\' OR fold(description) LIKE @like ESCAPE '\' ORDER BY last_update DESC", new { like });

        foreach (var r in projectRows)
        {
            yield return MapProjectResult(r, isArchived, statusCache);
        }
    }

    private IEnumerable<SearchResult> SearchTasks(
        SqliteConnection conn,
        string like,
        bool isArchived,
        Dictionary<(int, bool), ProjectStatusSnapshot> statusCache)
    {
        // A task belongs to the project recorded in ProjectTaskIndex, so tasks with no index row
        // never match. Notes are stripped of HTML before folding, so markup text cannot produce a
        // hit.
        var taskRows = conn.Query(@"SELECT t.id, i.project_id AS project_id, t.parent_task_id, t.name, t.description, t.last_update, p.name as project_name
              FROM Tasks t
              JOIN ProjectTaskIndex i ON i.task_id = t.id
              JOIN Projects p ON p.id = i.project_id
              WHERE fold(t.name) LIKE @like ESCAPE '\' OR fold(t.description) LIKE @like ESCAPE '\'
                 OR fold(strip_html(t.notes)) LIKE @like ESCAPE '\'
                 -- What was written about its blockers and called-off periods: the values, never the raw
                 -- JSON, or a query like \""waiting\"" would match every task through the key names.
                 OR EXISTS (SELECT 1 FROM StatusEpisodes e, json_each(e.fields) j
                            WHERE e.task_id = t.id AND fold(j.value) LIKE @like ESCAPE '\')
              ORDER BY t.last_update DESC", new { like });
        foreach (var r in taskRows)
        {
            yield return MapTaskResult(r, isArchived, statusCache);
        }
    }

    private ProjectStatusSnapshot GetSnapshot(
        Dictionary<(int, bool), ProjectStatusSnapshot> cache,
        int projectId,
        bool isArchived)
    {
        var key = (projectId, isArchived);
        // The first hit in a project pays for ComputeStatusSnapshot; every later project or task
        // hit in the same database reuses the cached snapshot.
        if (!cache.TryGetValue(key, out var snapshot))
        {
            // Notes are excluded: the snapshot only needs status, and the metadata-only tree is
            // a small fraction of the hydrated one.
            snapshot = _projectService.ComputeStatusSnapshot(projectId, isArchived);
            cache[key] = snapshot;
        }
        return snapshot;
    }

    private SearchResult MapProjectResult(
    dynamic r,
    bool isArchived,
    Dictionary<(int, bool), ProjectStatusSnapshot> statusCache)
    {
        var row = (IDictionary<string, object?>)DapperRow.Row(r);
        var id = DapperRow.RequiredInt(row, "id");
        var snapshot = GetSnapshot(statusCache, id, isArchived);

        return new SearchResult
        {
            EntityType = "project",
            EntityId = id,
            Name = DapperRow.RequiredString(row, "name"),
            Description = DapperRow.OptionalString(row, "description"),
            Status = snapshot.ProjectStatus,
            LastUpdate = RequiredDate(row, "last_update"),
            IsArchived = isArchived
        };
    }

    private SearchResult MapTaskResult(
    dynamic r,
    bool isArchived,
    Dictionary<(int, bool), ProjectStatusSnapshot> statusCache)
    {
        var row = (IDictionary<string, object?>)DapperRow.Row(r);
        var taskId = DapperRow.RequiredInt(row, "id");
        var projectId = DapperRow.RequiredInt(row, "project_id");

        // TaskStatus reads White for a task id missing from the snapshot and caches each rolled-up
        // status it does compute.
        var snapshot = GetSnapshot(statusCache, projectId, isArchived);

        return new SearchResult
        {
            EntityType = "task",
            EntityId = taskId,
            Name = DapperRow.RequiredString(row, "name"),
            Description = DapperRow.OptionalString(row, "description"),
            Status = snapshot.TaskStatus(taskId),
            LastUpdate = RequiredDate(row, "last_update"),
            IsArchived = isArchived,
            ProjectId = projectId,
            ParentTaskId = DapperRow.OptionalInt(row, "parent_task_id"),
            ProjectName = DapperRow.OptionalString(row, "project_name")
        };
    }

    /// <summary>
    /// Dates are stored as text and parsed by DbDate.Parse; a missing value fails through
    /// RequiredString.
    /// </summary>
    private static DateTime RequiredDate(IDictionary<string, object?> row, string name)
        => DbDate.Parse(DapperRow.RequiredString(row, name));
}
