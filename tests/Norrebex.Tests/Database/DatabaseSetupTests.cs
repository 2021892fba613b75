using Dapper;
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
        foreach (var table in new[] { "Projects", "Tasks", "ProjectTasks", "ProjectRoots", "ProjectTaskIndex", "Attachments",
                     "Folders", "FolderItems", "DetachedChildren", "Links", "StatusChanges", "StatusEpisodes" })
            Assert.Equal(1, main.ExecuteScalar<int>("SELECT COUNT(*) FROM sqlite_master WHERE name=@table", new { table }));
        var projectId = data.Projects.CreateProject("📁", "Kept", null);
        var deviceId = data.Settings.Load().DeviceId;

        data.Db.InitializeAllDatabases();
        using var again = new DatabaseService(data.Directory);
        again.InitializeAllDatabases();

        Assert.Equal("Kept", new ProjectService(again.MainConnection, again.ArchiveConnection).GetProject(projectId)!.Name);
        Assert.Equal(9, again.ProfilesConnection.ExecuteScalar<int>("SELECT COUNT(*) FROM KanbanProfiles"));
        Assert.Equal(deviceId, new SettingsService(again.SettingsConnection).Load().DeviceId);
        Assert.NotEqual("", deviceId);
    }

    [Fact]
    public void New_projects_and_tasks_get_a_uid_of_their_own()
    {
        using var data = new TestData();
        var projectId = data.Projects.CreateProject("📁", "P", null);
        var first = data.Projects.CreateTask(projectId, "a");
        var second = data.Projects.CreateTask(projectId, "b");

        var uids = data.Db.MainConnection.Query<string?>("SELECT uid FROM Tasks WHERE id IN @ids", new { ids = new[] { first, second } }).ToList();
        Assert.All(uids, u => Assert.False(string.IsNullOrEmpty(u)));
        Assert.NotEqual(uids[0], uids[1]);
        Assert.False(string.IsNullOrEmpty(data.Projects.GetProject(projectId)!.Uid));
    }

    [Fact]
    public void Settings_are_saved_and_read_back_with_defaults_for_what_was_never_stored()
    {
        using var data = new TestData();
        var fresh = data.Settings.Load();
        Assert.Equal(("en", "dark", 0, (int?)null), (fresh.Language, fresh.Theme, fresh.LastProjectId, fresh.LastTaskId));

        fresh.Language = "fr";
        fresh.Theme = "nord";
        fresh.LastProjectId = 7;
        fresh.LastTaskId = 12;
        fresh.LastTab = "kanban";
        fresh.NoteHistoryEnabled = false;
        data.Settings.Save(fresh);

        var read = data.Settings.Load();
        Assert.Equal(("fr", "nord", 7, (int?)12, "kanban", false),
            (read.Language, read.Theme, read.LastProjectId, read.LastTaskId, read.LastTab, read.NoteHistoryEnabled));
        Assert.Equal(fresh.DeviceId, read.DeviceId);
    }
}
