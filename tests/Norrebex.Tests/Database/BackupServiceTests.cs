using Dapper;
using Norrebex.Core.Services;
using Norrebex.Database;

namespace Norrebex.Tests.Database;

public sealed class BackupServiceTests
{
    [Fact]
    public void A_new_version_backs_up_the_data_which_can_be_listed_and_restored()
    {
        using var data = new TestData();
        var settings = data.Db.SettingsConnection;
        BackupService.BackupIfVersionChanged(data.Directory, settings, "1.0.0");
        Assert.Empty(BackupService.ListBackupSlots(data.Directory));
        var projectId = data.Projects.CreateProject("📁", "Before the upgrade", null);
        data.Db.MainConnection.Execute("PRAGMA wal_checkpoint(TRUNCATE)");

        BackupService.BackupIfVersionChanged(data.Directory, settings, "1.0.0");
        Assert.Empty(BackupService.ListBackupSlots(data.Directory));
        BackupService.BackupIfVersionChanged(data.Directory, settings, "1.1.0");
        var slot = Assert.Single(BackupService.ListBackupSlots(data.Directory));
        Assert.Equal("1.0.0", slot.Version);

        data.Projects.UpdateProject(projectId, "📁", "After the upgrade", null);
        data.Db.Dispose();
        BackupService.RestoreSlot(data.Directory, slot.Path);

        using var restored = new DatabaseService(data.Directory);
        Assert.Equal("Before the upgrade",
            restored.MainConnection.ExecuteScalar<string>("SELECT name FROM Projects WHERE id=@projectId", new { projectId }));
    }

    [Fact]
    public void The_startup_failed_flag_is_written_read_and_cleared()
    {
        var dir = Path.Combine(Path.GetTempPath(), "norrebex-flag-" + Guid.NewGuid().ToString("N"));
        Assert.False(BackupService.StartupFailedFlagExists(dir));
        Assert.Equal("", BackupService.ReadStartupFailedError(dir));

        BackupService.WriteStartupFailedFlag(dir, "Startup was interrupted.");
        Assert.True(BackupService.StartupFailedFlagExists(dir));
        Assert.Equal("Startup was interrupted.", BackupService.ReadStartupFailedError(dir));

        BackupService.ClearStartupFailedFlag(dir);
        Assert.False(BackupService.StartupFailedFlagExists(dir));
        Directory.Delete(dir, recursive: true);
    }

    [Fact]
    public void Restoring_a_folder_that_is_no_backup_is_refused()
    {
        using var data = new TestData();
        Assert.Throws<DirectoryNotFoundException>(() => BackupService.RestoreSlot(data.Directory, data.Directory));
    }
}
