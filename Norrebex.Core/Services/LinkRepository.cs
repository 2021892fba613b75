using Norrebex.Core.Models;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Norrebex.Core.Services;

public sealed class LinkRepository : ILinkRepository
{
    private readonly SqliteConnection _cx;

    /// <summary>
    /// Interpolated into SQL after the alias, so it must stay a bare predicate with no alias of its
    /// own.
    /// </summary>
    private const string AnySourceType = "source_type IN ('task', 'subtask')";

    // Links cross the project boundary, and a move put the destination
    // project's id onto the source. The stored target id has no cleanup path, so it goes stale;
    // what counts as a link, and what shows as one, is the derived fact.
    private static readonly string TargetStillHoldsSource =
        "EXISTS " + ProjectMembership.ProjectsOf("l.source_id", "1",
                                                 "r.project_id = l.target_project_id");

    public LinkRepository(SqliteConnection connection)
    {
        _cx = connection;
    }

    public int Add(string kind, string sourceType, int sourceId, string sourceLabel, int targetProjectId,
                   SqliteTransaction? transaction = null)
    {
        _cx.Execute(
            @"INSERT INTO Links (kind, source_type, source_id, source_label, target_project_id, created_date)
              VALUES (@kind, @sourceType, @sourceId, @sourceLabel, @targetProjectId, @now)",
            new { kind, sourceType, sourceId, sourceLabel, targetProjectId, now = DbDate.UtcNowText() },
            transaction: transaction);
        // Passes the same transaction so the id is read inside it; last_insert_rowid is per
        // connection and shifts with any insert run in between.
        return _cx.ExecuteScalar<int>("SELECT last_insert_rowid()", transaction: transaction);
    }

    /// <summary>Links that still hold, for a task. The raw table can carry more: a move
    /// re-homed the source, and the stored destination is never cleaned up, so listing the
    /// table alone showed a link to a project the task no longer used.</summary>
    public IReadOnlyList<Link> GetBySource(int sourceId)
    {
        return Load($"SELECT * FROM Links l WHERE l.{AnySourceType} AND l.source_id = @sourceId AND {TargetStillHoldsSource} ORDER BY l.id",
                    new { sourceId });
    }

    /// <summary>Links that hold, for a project's tasks and its material notes — for the mark.
    /// Task-keyed links survive a note's move verbatim, so keying only on note membership missed
    /// them; keying the rows to the project's materials and checking the derived fact picks up each
    /// material's own sources.</summary>
    public IReadOnlyList<Link> GetBySourceProject(int projectId)
    {
        // Membership selects the project's tasks, and the EXISTS check then drops links whose
        // target project no longer holds the source.
        return Load($@"SELECT l.* FROM Links l
               WHERE l.{AnySourceType} AND l.source_id IN {ProjectMembership.TasksOf("@projectId")} AND {TargetStillHoldsSource}
               ORDER BY l.id",
                    new { projectId });
    }

    public IReadOnlyList<Link> GetByTarget(int projectId)
    {
        // Unlike the source lookups, this returns raw rows with no derived check, stale targets
        // included.
        return Load("SELECT * FROM Links WHERE target_project_id = @projectId ORDER BY id", new { projectId });
    }

    public IReadOnlyList<Link> GetByTargets(IReadOnlyCollection<int> projectIds)
    {
        // Returning early avoids Dapper expanding an empty IN list.
        if (projectIds.Count == 0)
            return Array.Empty<Link>();
        // Copied to a list so Dapper can expand the IN parameter.
        var ids = projectIds.ToList();
        return Load("SELECT * FROM Links WHERE target_project_id IN @ids ORDER BY id", new { ids });
    }

    public int DeleteByTarget(int projectId)
    {
        // Returns the number of rows removed.
        return _cx.Execute("DELETE FROM Links WHERE target_project_id = @projectId", new { projectId });
    }

    private List<Link> Load(string sql, object args)
    {
        return _cx.Query(sql, args).Select(Map).ToList();
    }

    private static Link Map(dynamic r)
    {
        IDictionary<string, object> row = DapperRow.Row(r);
        return new Link
               {
                   Id = DapperRow.RequiredInt(row, "id"),
                   Kind = DapperRow.RequiredString(row, "kind"),
                   SourceType = DapperRow.RequiredString(row, "source_type"),
                   SourceId = DapperRow.RequiredInt(row, "source_id"),
                   SourceLabel = DapperRow.RequiredString(row, "source_label"),
                   TargetProjectId = DapperRow.RequiredInt(row, "target_project_id"),
                   CreatedDate = DbDate.Parse(DapperRow.RequiredString(row, "created_date"))
               };
    }
}
