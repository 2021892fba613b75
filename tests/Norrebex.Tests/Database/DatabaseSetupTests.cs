/*
 * Exercises database setup against real files in a temporary folder. A fresh start must create
 * every main table, and repeated initialization must keep rows and settings. An older main.db is
 * upgraded in place, and an older SQLite note history is imported into the LiteDB store only once.
 * Most tests build on the TestData fixture and read results back through Dapper queries or the
 * services, while the upgrade test writes its own folder and must release the SQLite file before
 * DatabaseService opens it.
 */
using Dapper;
using LiteDB;
using Microsoft.Data.Sqlite;
using Norrebex.Core.Models;
using Norrebex.Core.Services;
using Norrebex.Database;

namespace Norrebex.Tests.Database;

public sealed class DatabaseSetupTests
{
    [Fact]
    public void A_fresh_folder_gets_every_table_and_a_second_start_keeps_its_rows()
    {
        using var data = new TestData();
        var main = data.Db.MainConnection;
        // Each table is looked up by exact name in sqlite_master, so a missing or renamed table
        // shows up as a count of zero.
        foreach (var table in new[] { "Projects", "Tasks", "ProjectTasks", "ProjectRoots", "ProjectTaskIndex", "Attachments",
                     "Folders", "FolderItems", "DetachedChildren", "Links", "StatusChanges", "StatusEpisodes" })
            Assert.Equal(1, main.ExecuteScalar<int>("SELECT COUNT(*) FROM sqlite_master WHERE name=@table", new { table }));
        // A row and the device id are recorded before the restarts so that both can be compared
        // afterwards.
        var projectId = data.Projects.CreateProject("📁", "Kept", null);
        var deviceId = data.Settings.Load().DeviceId;

        // Initialization runs again on the same service and then on a new DatabaseService over the
        // same folder, and neither may touch existing data.
        data.Db.InitializeAllDatabases();
        using var again = new DatabaseService(data.Directory);
        again.InitializeAllDatabases();

        Assert.Equal("Kept", new ProjectService(again.MainConnection, again.ArchiveConnection).GetProject(projectId)!.Name);
        // Nine seeded kanban profiles after three initializations shows that later starts do not
        // seed them a second time.
        Assert.Equal(9, again.ProfilesConnection.ExecuteScalar<int>("SELECT COUNT(*) FROM KanbanProfiles"));
        Assert.Equal(deviceId, new SettingsService(again.SettingsConnection).Load().DeviceId);
        // The device id is generated on first start rather than left empty.
        Assert.NotEqual("", deviceId);
    }

    [Fact]
    public void An_older_main_db_is_upgraded_with_an_order_per_task_and_statuses_from_its_legacy_cards()
    {
        // A plain temporary folder is used instead of TestData, because main.db has to exist in
        // its old shape before any initialization runs.
        var directory = Path.Combine(Path.GetTempPath(), "norrebex-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        using (var old = new SqliteConnection($"Data Source={Path.Combine(directory, "main.db")}"))
        {
            // A main.db from before display_order, whose card still marks its blocked step with isBlocker.
            old.Open();
            old.Execute("""
                CREATE TABLE Projects (id INTEGER PRIMARY KEY AUTOINCREMENT, emoji TEXT NOT NULL DEFAULT '', name TEXT NOT NULL,
                    description TEXT, created_date TEXT NOT NULL, last_update TEXT NOT NULL);
                CREATE TABLE Tasks (id INTEGER PRIMARY KEY AUTOINCREMENT, project_id INTEGER, parent_task_id INTEGER, name TEXT NOT NULL,
                    description TEXT, notes TEXT, status INTEGER NOT NULL DEFAULT 0, created_date TEXT NOT NULL, last_update TEXT NOT NULL,
                    task_type TEXT NOT NULL DEFAULT 'simple', dod_steps TEXT);
                INSERT INTO Projects (name, created_date, last_update) VALUES ('Old', '2024-01-01 10:00:00', '2024-01-01 10:00:00');
                INSERT INTO Tasks (project_id, parent_task_id, name, created_date, last_update, task_type, dod_steps) VALUES
                    (1, NULL, 'First', '2024-01-01 10:00:00', '2024-01-01 10:00:00', 'simple', NULL),
                    (1, NULL, 'Board', '2024-01-01 10:00:00', '2024-01-01 10:00:00', 'kanban', NULL),
                    (1, 2, 'Card', '2024-01-01 10:00:00', '2024-01-01 10:00:00', 'card', '[{"label":"Spec","stage":"Doing","isBlocker":true}]'),
                    (1, NULL, 'Last', '2024-01-01 10:00:00', '2024-01-01 10:00:00', 'simple', NULL);
                """);
        }
        // Microsoft.Data.Sqlite pools connections, so the pool is cleared to close the file before
        // DatabaseService opens and alters it.
        SqliteConnection.ClearAllPools();

        using var db = new DatabaseService(directory);
        db.InitializeAllDatabases();

        var tasks = db.MainConnection.Query<(long Id, long Order, long Status, long Computed)>(
            "SELECT id, display_order, status, computed_status FROM Tasks ORDER BY id").ToList();
        // The upgrade numbers display_order in id order, so for rows 1 to 4 each order equals its
        // id.
        Assert.Equal(tasks.Select(t => t.Id), tasks.Select(t => t.Order));
        // The board and its card both end up with status and computed status 2, derived from the
        // card's legacy isBlocker step.
        Assert.Equal([(2L, 2L), (2L, 2L)], tasks.Where(t => t.Id is 2 or 3).Select(t => (t.Status, t.Computed)));
        // The project's computed status takes the same value, so the upgrade also fills
        // Projects.computed_status.
        Assert.Equal(2, db.MainConnection.ExecuteScalar<int>("SELECT computed_status FROM Projects"));
    }

    [Fact]
    public void The_old_note_history_is_imported_once_though_the_import_runs_again_before_its_marker()
    {
        using var data = new TestData();
        var history = data.Db.NoteHistoryDatabase.Database;
        var stored = history.GetCollection<NoteSnapshot>("note_snapshots");
        // A snapshot of another note already holds id 1, so the imported snapshot 1 takes a new id.
        stored.Insert(new NoteSnapshot { Id = 1, ParentType = "task", ParentId = 9, ContentCompressed = [9], Timestamp = DateTime.UtcNow });
        using (var old = new SqliteConnection($"Data Source={Path.Combine(data.Directory, "note_history.db")}"))
        {
            old.Open();
            old.Execute("""
                CREATE TABLE note_snapshots (id INTEGER PRIMARY KEY, parent_type TEXT, parent_id INTEGER, device_id TEXT,
                    content_compressed BLOB, uncompressed_size INTEGER, change_description TEXT, timestamp TEXT,
                    is_manual_save INTEGER, previous_snapshot_id INTEGER);
                INSERT INTO note_snapshots VALUES (1, 'task', 5, 'd', x'01', 1, NULL, '2024-01-01 10:00:00', 0, NULL),
                                                  (2, 'task', 5, 'd', x'02', 1, NULL, '2024-01-02 10:00:00', 0, 1);
                """);
        }
        SqliteConnection.ClearAllPools();

        // The import runs once, its marker is then deleted to act like an import that stopped
        // early, and the import runs again.
        NoteHistoryDatabase.MigrateFromSqliteIfNeeded(data.Directory, history);
        // An import stopped before it wrote its marker starts over on the next start.
        history.GetCollection<BsonDocument>("_meta").Delete("sqlite_migration");
        NoteHistoryDatabase.MigrateFromSqliteIfNeeded(data.Directory, history);

        // One existing snapshot plus the two old ones: the rerun must not add the old rows a
        // second time.
        Assert.Equal(3, stored.Count());
        // Old snapshot 1 could not keep id 1, so it is the task-5 snapshot with an id other than
        // 2, and snapshot 2's previous link must point at that new id.
        var moved = Assert.Single(stored.Find(s => s.ParentId == 5 && s.Id != 2));
        Assert.Equal(moved.Id, stored.FindById(2).PreviousSnapshotId);
    }

    [Fact]
    public void New_projects_and_tasks_get_a_uid_of_their_own()
    {
        using var data = new TestData();
        var projectId = data.Projects.CreateProject("📁", "P", null);
        var first = data.Projects.CreateTask(projectId, "a");
        var second = data.Projects.CreateTask(projectId, "b");

        // Dapper expands the array for IN, which yields one uid per created task.
        var uids = data.Db.MainConnection.Query<string?>("SELECT uid FROM Tasks WHERE id IN @ids", new { ids = new[] { first, second } }).ToList();
        Assert.All(uids, u => Assert.False(string.IsNullOrEmpty(u)));
        // Two tasks created one right after the other must still get different uids.
        Assert.NotEqual(uids[0], uids[1]);
        Assert.False(string.IsNullOrEmpty(data.Projects.GetProject(projectId)!.Uid));
    }

    [Fact]
    public void Settings_are_saved_and_read_back_with_defaults_for_what_was_never_stored()
    {
        using var data = new TestData();
        var fresh = data.Settings.Load();
        // A settings store that was never written yields these defaults, with no last task.
        Assert.Equal(("en", "dark", 0, (int?)null), (fresh.Language, fresh.Theme, fresh.LastProjectId, fresh.LastTaskId));

        fresh.Language = "fr";
        fresh.Theme = "nord";
        fresh.LastProjectId = 7;
        fresh.LastTaskId = 12;
        fresh.LastTab = "kanban";
        fresh.NoteHistoryEnabled = false;
        // Values of several types change at once, so each column's round trip is checked.
        data.Settings.Save(fresh);

        var read = data.Settings.Load();
        Assert.Equal(("fr", "nord", 7, (int?)12, "kanban", false),
            (read.Language, read.Theme, read.LastProjectId, read.LastTaskId, read.LastTab, read.NoteHistoryEnabled));
        // Saving keeps the device id that was created on the first Load.
        Assert.Equal(fresh.DeviceId, read.DeviceId);
    }
}
