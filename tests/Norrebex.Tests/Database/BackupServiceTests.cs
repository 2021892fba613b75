/*
 * Checks that restoring from a folder that holds no backup fails with a
 * DirectoryNotFoundException.
 */
using Norrebex.Database;

namespace Norrebex.Tests.Database;

public sealed class BackupServiceTests
{
    [Fact]
    public void Restoring_a_folder_that_is_no_backup_is_refused()
    {
        using var data = new TestData();
        Assert.Throws<DirectoryNotFoundException>(() => BackupService.RestoreSlot(data.Directory, data.Directory));
    }
}
