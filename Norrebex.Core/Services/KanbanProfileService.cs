/*
 * Stores and reads kanban profiles in a KanbanProfiles table through a SQLite connection supplied
 * by the caller. Stage lists, DoD step templates and optional WIP limits are kept as JSON text
 * columns. They are written with one shared camelCase option set and read back with the same set
 * in MapProfile. Create and Update serialize these inputs. GetAll and GetById pass every row
 * through MapProfile.
 */
using System.Text.Json;
using Norrebex.Core.Models;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Norrebex.Core.Services;

/// <summary>The kanban profile catalog in <c>project_profiles.db</c>: named, reusable board
/// shapes — stage columns plus optionally typed DoD steps. Raw SQL mirrors <see cref="ProfileService"/>.</summary>
public sealed class KanbanProfileService
{
    /// <summary>
    /// The connection is used as it arrives and is never opened or disposed here, so its lifetime
    /// belongs to the caller.
    /// </summary>
    private readonly SqliteConnection _cx;

    public KanbanProfileService(SqliteConnection profilesConnection)
    {
        _cx = profilesConnection;
    }

    /// <summary>
    /// Shared by writes and reads so property names round-trip. PropertyNamingPolicy leaves
    /// dictionary keys alone, so WIP stage names are stored exactly as given.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>Lists all kanban profiles, ordered by name.</summary>
    public IReadOnlyList<KanbanProfile> GetAll()
    {
        var rows = _cx.Query("SELECT * FROM KanbanProfiles ORDER BY name ASC");
        return rows.Select(MapProfile).ToList();
    }

    /// <summary>Gets a kanban profile by ID.</summary>
    public KanbanProfile? GetById(int id)
    {
        var row = _cx.Query("SELECT * FROM KanbanProfiles WHERE id=@id", new { id }).FirstOrDefault();
        return row == null ? null : MapProfile(row);
    }

    /// <summary>Creates a new kanban profile, returning its new ID.
    /// <paramref name="wipLimits"/> stores the per-stage WIP limits.</summary>
    public int Create(string name, string description, IList<string> stages,
                      IList<DodStepTemplate> dodSteps,
                      Dictionary<string, int>? wipLimits = null)
    {
        // One timestamp fills both created_date and last_modified, so a new row starts with the
        // two equal.
        var now = DbDate.UtcNowText();
        _cx.Execute(
            @"INSERT INTO KanbanProfiles (name, description, stages, dod_steps, wip_limits, created_date, last_modified)
              VALUES (@name, @description, @stages, @dodSteps, @wipLimits, @now, @now)",
            new
            {
                name,
                description,
                stages = JsonSerializer.Serialize(stages, _json),
                dodSteps = JsonSerializer.Serialize(dodSteps, _json),
                wipLimits = wipLimits is null ? null : JsonSerializer.Serialize(wipLimits, _json),
                now
            });
        // last_insert_rowid is per connection, so this returns the id from the INSERT above only
        // if no other insert runs on the same connection in between.
        return _cx.ExecuteScalar<int>("SELECT last_insert_rowid()");
    }

    /// <summary>Updates an existing kanban profile. <paramref name="wipLimits"/> null clears limits.</summary>
    public void Update(int id, string name, string description, IList<string> stages,
                       IList<DodStepTemplate> dodSteps,
                       Dictionary<string, int>? wipLimits = null)
    {
        // Rewrites every column except created_date. A null wipLimits writes SQL NULL, which
        // MapProfile reads back as null.
        _cx.Execute(
            @"UPDATE KanbanProfiles SET name=@name, description=@description, stages=@stages, dod_steps=@dodSteps,
              wip_limits=@wipLimits, last_modified=@now WHERE id=@id",
            new
            {
                id,
                name,
                description,
                stages = JsonSerializer.Serialize(stages, _json),
                dodSteps = JsonSerializer.Serialize(dodSteps, _json),
                wipLimits = wipLimits is null ? null : JsonSerializer.Serialize(wipLimits, _json),
                now = DbDate.UtcNowText()
            });
    }

    /// <summary>Deletes a kanban profile.</summary>
    public void Delete(int id)
    {
        _cx.Execute("DELETE FROM KanbanProfiles WHERE id=@id", new { id });
    }

    private static KanbanProfile MapProfile(dynamic r)
    {
        IDictionary<string, object> row = DapperRow.Row(r);
        // A stored JSON "null" deserializes to null, and the fallback turns it into an empty list,
        // so Stages and DodSteps are never null.
        var stages = JsonSerializer.Deserialize<List<string>>(DapperRow.RequiredString(row, "stages"), _json)
                     ?? new List<string>();
        var dod = JsonSerializer.Deserialize<List<DodStepTemplate>>(DapperRow.RequiredString(row, "dod_steps"), _json)
                  ?? new List<DodStepTemplate>();
        // A NULL column gives null, which skips deserialization. WipLimits therefore stays null
        // rather than becoming an empty dictionary.
        var wipJson = DapperRow.OptionalString(row, "wip_limits");
        var wip = wipJson is null ? null : JsonSerializer.Deserialize<Dictionary<string, int>>(wipJson, _json);
        return new KanbanProfile
                   {
                       Id = DapperRow.RequiredInt(row, "id"),
                       Name = DapperRow.RequiredString(row, "name"),
                       Description = DapperRow.OptionalString(row, "description"),
                       Stages = stages,
                       DodSteps = dod,
                       WipLimits = wip,
                       CreatedDate = RequiredDate(row, "created_date"),
                       LastModified = RequiredDate(row, "last_modified")
                   };
    }

    /// <summary>
    /// Dates are stored as text, written by DbDate.UtcNowText and parsed back by DbDate.Parse.
    /// </summary>
    private static DateTime RequiredDate(IDictionary<string, object> row, string name)
    {
        return DbDate.Parse(DapperRow.RequiredString(row, name));
    }
}
