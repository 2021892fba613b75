/*
 * Keeps each task's status history in two tables. StatusChanges logs every transition, and
 * StatusEpisodes holds spans spent red or orange, with free-form fields and follow-up timestamps
 * stored as JSON text. The internal static methods write through the caller's connection and
 * transaction, so history commits or rolls back with the task update that caused it. The instance
 * methods read and edit episodes through the connection given to the constructor.
 */
using System.Text.Json;
using System.Text.Encodings.Web;
using Norrebex.Core.Models;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Norrebex.Core.Services;

/// <summary>
/// CRUD over the StatusEpisodes and StatusChanges tables owned by SqliteTaskStore.
/// </summary>
public sealed class StatusHistoryStore
{
    private static readonly JsonSerializerOptions StoredJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly SqliteConnection _connection;

    public StatusHistoryStore(SqliteConnection connection) => _connection = connection;

    /// <summary>
    /// A call whose old and new statuses match writes nothing. Otherwise the open episode is closed
    /// before any new one is inserted; in the reverse order the UPDATE would also close the episode
    /// just opened.
    /// </summary>
    internal static void RecordChange(SqliteConnection conn, SqliteTransaction tx, int taskId,
        NorrebexStatus oldStatus, NorrebexStatus newStatus, string now)
    {
        if (oldStatus == newStatus) return;

        conn.Execute(
            """
              INSERT INTO StatusChanges (task_id, from_status, to_status, changed_at) VALUES (@taskId, @from, @to, @now);
              UPDATE StatusEpisodes SET ended_at=@now WHERE task_id=@taskId AND ended_at IS NULL;
            """,
            new { taskId, from = (int)oldStatus, to = (int)newStatus, now }, tx);

        // Only red and orange open an episode. For example, Red to Orange closes the red episode
        // at now and opens an orange one starting at now, while Orange to Green only closes the
        // orange one.
        if (newStatus is NorrebexStatus.Red or NorrebexStatus.Orange)
            conn.Execute(
                "INSERT INTO StatusEpisodes (task_id, status, started_at) VALUES (@taskId, @status, @now)",
                new { taskId, status = (int)newStatus, now }, tx);
    }

    internal static void DeleteFor(SqliteConnection conn, SqliteTransaction tx, IReadOnlyCollection<int> taskIds) =>
        conn.Execute(
            """
              DELETE FROM StatusEpisodes WHERE task_id IN @taskIds;
              DELETE FROM StatusChanges WHERE task_id IN @taskIds;
            """,
            new { taskIds }, tx);

    /// <summary>
    /// The task's history in dest is deleted first, so repeating a copy replaces the history
    /// instead of duplicating it. Rows go in by source id order and take new ids in dest, while
    /// task_id is the given taskId.
    /// </summary>
    internal static void Copy(int taskId, SqliteConnection src, SqliteConnection dest, SqliteTransaction destTx)
    {
        DeleteFor(dest, destTx, [taskId]);

        // Explicit column lists so a column reorder cannot break the copy.
        foreach (var row in src.Query("SELECT * FROM StatusChanges WHERE task_id=@taskId ORDER BY id", new { taskId }))
        {
            IDictionary<string, object?> r = DapperRow.Row(row);
            dest.Execute(
                """
                  INSERT INTO StatusChanges (task_id, from_status, to_status, changed_at)
                  VALUES (@taskId, @from, @to, @changedAt)
                """,
                new
                {
                    taskId,
                    from = DapperRow.RequiredInt(r, "from_status"),
                    to = DapperRow.RequiredInt(r, "to_status"),
                    changedAt = DapperRow.RequiredString(r, "changed_at"),
                },
                destTx);
        }

        foreach (var row in src.Query("SELECT * FROM StatusEpisodes WHERE task_id=@taskId ORDER BY id", new { taskId }))
        {
            IDictionary<string, object?> r = DapperRow.Row(row);
            // Episodes keep their end time, JSON columns and backfilled flag exactly as stored in
            // the source.
            dest.Execute(
                """
                  INSERT INTO StatusEpisodes (task_id, status, started_at, ended_at, fields, follow_ups, backfilled)
                  VALUES (@taskId, @status, @startedAt, @endedAt, @fields, @followUps, @backfilled)
                """,
                new
                {
                    taskId,
                    status = DapperRow.RequiredInt(r, "status"),
                    startedAt = DapperRow.RequiredString(r, "started_at"),
                    endedAt = DapperRow.OptionalString(r, "ended_at"),
                    fields = DapperRow.RequiredString(r, "fields"),
                    followUps = DapperRow.RequiredString(r, "follow_ups"),
                    backfilled = DapperRow.RequiredInt(r, "backfilled"),
                },
                destTx);
        }
    }

    /// <summary>
    /// SingleOrDefault throws if a task has two open episodes; RecordChange avoids this by closing
    /// the open one before inserting another.
    /// </summary>
    public StatusEpisode? GetOpenEpisode(int taskId) => _connection
        .Query("SELECT * FROM StatusEpisodes WHERE task_id=@taskId AND ended_at IS NULL", new { taskId })
        .Select(MapEpisode)
        .SingleOrDefault();

    /// <summary>
    /// Newest first, with id breaking ties between episodes that share a started_at value.
    /// </summary>
    public IReadOnlyList<StatusEpisode> GetEpisodes(int taskId) => _connection
        .Query("SELECT * FROM StatusEpisodes WHERE task_id=@taskId ORDER BY started_at DESC, id DESC", new { taskId })
        .Select(MapEpisode)
        .ToList();

    /// <summary>
    /// Oldest first, again with id as the tie-breaker.
    /// </summary>
    public IReadOnlyList<StatusChange> GetChanges(int taskId) => _connection
        .Query("SELECT * FROM StatusChanges WHERE task_id=@taskId ORDER BY changed_at, id", new { taskId })
        .Select(MapChange)
        .ToList();

    public IReadOnlyDictionary<int, StatusEpisode> GetOpenEpisodes(IReadOnlyCollection<int> taskIds)
    {
        // An empty request returns at once without querying.
        if (taskIds.Count == 0) return new Dictionary<int, StatusEpisode>();
        // A set passed in is reused; any other collection is copied into a HashSet for fast
        // lookups.
        var wanted = taskIds as IReadOnlySet<int> ?? taskIds.ToHashSet();

        // Every open episode in the table is loaded and filtered in memory, so the cost grows with
        // all open episodes, not with taskIds.
        return _connection
            .Query("SELECT * FROM StatusEpisodes WHERE ended_at IS NULL")
            .Select(MapEpisode)
            .Where(e => wanted.Contains(e.TaskId))
            .ToDictionary(e => e.TaskId);
    }

    public void SaveFields(int episodeId, IReadOnlyDictionary<string, string> fields)
    {
        // Blank values are dropped and the rest trimmed, so {"a":" x ","b":"  "} is stored as
        // {"a":"x"}. The column is replaced whole, so keys missing from the input are removed.
        var values = fields
            .Where(f => !string.IsNullOrWhiteSpace(f.Value))
            .ToDictionary(f => f.Key, f => f.Value.Trim());

        _connection.Execute(
            "UPDATE StatusEpisodes SET fields=@json WHERE id=@episodeId",
            new { episodeId, json = JsonSerializer.Serialize(values, StoredJson) });
    }

    /// <summary>
    /// SQLite's json_insert with the '$[#]' path appends utcNow to the end of the follow_ups array.
    /// </summary>
    public void AddFollowUp(int episodeId, string utcNow) => _connection.Execute(
        "UPDATE StatusEpisodes SET follow_ups=json_insert(follow_ups, '$[#]', @utcNow) WHERE id=@episodeId",
        new { episodeId, utcNow });

    private static StatusChange MapChange(dynamic r)
    {
        IDictionary<string, object?> row = DapperRow.Row(r);
        return new StatusChange(
            DapperRow.RequiredInt(row, "id"),
            DapperRow.RequiredInt(row, "task_id"),
            (NorrebexStatus)DapperRow.RequiredInt(row, "from_status"),
            (NorrebexStatus)DapperRow.RequiredInt(row, "to_status"),
            DbDate.Parse(DapperRow.RequiredString(row, "changed_at")));
    }

    private static StatusEpisode MapEpisode(dynamic r)
    {
        IDictionary<string, object?> row = DapperRow.Row(r);
        // A NULL ended_at marks the episode as still open.
        var endedAt = row["ended_at"] as string;
        return new StatusEpisode(
            DapperRow.RequiredInt(row, "id"),
            DapperRow.RequiredInt(row, "task_id"),
            (NorrebexStatus)DapperRow.RequiredInt(row, "status"),
            DbDate.Parse(DapperRow.RequiredString(row, "started_at")),
            endedAt is null ? null : DbDate.Parse(endedAt),
            ParseFields(DapperRow.RequiredString(row, "fields")),
            ParseFollowUps(DapperRow.RequiredString(row, "follow_ups")),
            DapperRow.RequiredInt(row, "backfilled") != 0);
    }

    private static IReadOnlyDictionary<string, string> ParseFields(string json)
    {
        try
        {
            // A JSON null literal yields an empty dictionary, and malformed JSON is caught below,
            // so a bad column never fails the whole read.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new();
        }
        catch (JsonException)
        {
            return new Dictionary<string, string>();
        }
    }

    private static IReadOnlyList<DateTime> ParseFollowUps(string json)
    {
        try
        {
            // A JsonException or FormatException anywhere in the list returns an empty list, so
            // one unreadable entry hides every follow-up.
            return (JsonSerializer.Deserialize<List<string>>(json) ?? []).Select(DbDate.Parse).ToList();
        }
        catch (Exception exception) when (exception is JsonException or FormatException)
        {
            return [];
        }
    }
}
