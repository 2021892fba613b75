/*
 * Runs MdSyncService over a temporary data folder with a notes subfolder and one project. Each .md
 * file becomes a task named after the file, with SourcePath set to its path and its markdown
 * rendered to HTML as the task's note. A later sync creates nothing new. It rewrites notes only
 * for files whose content changed and counts the rest as unchanged. Each test checks the result's
 * counts, the changed task ids and the Summary text for its case.
 */
using Norrebex.UI;
using Norrebex.UI.Services;

namespace Norrebex.Tests.MdSync;

/// <summary>The .md sync as MainWindow runs it: a project's folders, a fresh worker connection.</summary>
public sealed class MdSyncServiceTests : IDisposable
{
    private readonly TestData _data = new();
    private readonly string _folder;
    private readonly int _projectId;

    public MdSyncServiceTests()
    {
        _folder = Directory.CreateDirectory(Path.Combine(_data.Directory, "notes")).FullName;
        _projectId = _data.Projects.CreateProject("📁", "Notes", null);
    }

    public void Dispose() => _data.Dispose();

    /// <summary>
    /// A new service for every sync, given the opener for the main connection rather than an open
    /// connection, so each sync works on a connection of its own.
    /// </summary>
    private Task<MdSyncResult> SyncAsync() =>
        new MdSyncService(_data.Projects, _data.History, _data.Db.OpenMainConnection).SyncAsync(_projectId, [_folder]);

    [Fact]
    public async Task New_files_become_tasks_linked_to_their_file()
    {
        File.WriteAllText(Path.Combine(_folder, "alpha.md"), "# Alpha");
        File.WriteAllText(Path.Combine(_folder, "beta.md"), "Beta *text*");
        // The .txt file is ignored, so only the two .md files become tasks, named without their
        // extension and returned in name order.
        File.WriteAllText(Path.Combine(_folder, "skip.txt"), "not markdown");
        Assert.True(MdSyncService.AnyFolderHasMdFiles([_folder]));

        var result = await SyncAsync();

        var tasks = _data.Projects.GetTasksForProject(_projectId);
        Assert.Equal(["alpha", "beta"], tasks.Select(t => t.Name));
        Assert.Equal(Path.Combine(_folder, "beta.md"), tasks[1].SourcePath);
        Assert.Contains("<em>text</em>", _data.Projects.GetTaskNotes(tasks[1].Id));
        Assert.Equal((2, 0, 0), (result.Created, result.Updated, result.Unchanged));
        Assert.Equal(tasks.Select(t => t.Id), result.ChangedTaskIds);
        Assert.Equal(Language.MdSyncCreated(2), result.Summary());
    }

    [Fact]
    public async Task A_changed_file_replaces_its_task_note_with_a_history_snapshot()
    {
        var path = Path.Combine(_folder, "plan.md");
        File.WriteAllText(path, "first");
        File.WriteAllText(Path.Combine(_folder, "other.md"), "stays");
        await SyncAsync();
        var id = _data.Projects.GetTasksForProject(_projectId).Single(t => t.Name == "plan").Id;

        File.WriteAllText(path, "second **draft**");
        var result = await SyncAsync();
        // Snapshots are written from a queue, so it must drain before they are counted. Two
        // NoteChangeMdSync snapshots are expected for plan, one from each sync that wrote its
        // note.
        await _data.History.QueuedSnapshotsDone();

        Assert.Contains("<strong>draft</strong>", _data.Projects.GetTaskNotes(id));
        Assert.Equal((0, 1, 1), (result.Created, result.Updated, result.Unchanged));
        Assert.Equal([id], result.ChangedTaskIds);
        Assert.Equal(2, _data.History.GetSnapshots("task", id).Count(s => s.ChangeDescription == Language.NoteChangeMdSync));
        Assert.Equal(2, _data.Projects.GetTasksForProject(_projectId).Count);
    }

    [Fact]
    public async Task A_sync_with_no_file_changed_reports_up_to_date_and_keeps_notes_edited_since()
    {
        File.WriteAllText(Path.Combine(_folder, "same.md"), "unchanged");
        await SyncAsync();
        await _data.History.QueuedSnapshotsDone();
        var id = Assert.Single(_data.Projects.GetTasksForProject(_projectId)).Id;
        // The note is edited after the sync. Because same.md does not change, the next sync leaves
        // the edit alone and counts the file as unchanged.
        _data.Projects.UpdateTaskNotes(id, "<p>edited in the program</p>");

        var result = await SyncAsync();

        Assert.Equal("<p>edited in the program</p>", _data.Projects.GetTaskNotes(id));
        Assert.Equal((0, 0, 1), (result.Created, result.Updated, result.Unchanged));
        Assert.Empty(result.ChangedTaskIds);
        Assert.Equal(Language.MdSyncUpToDate(1), result.Summary());
    }

    [Fact]
    public async Task A_folder_without_md_files_reports_no_files()
    {
        // A folder that does not exist counts as having no .md files rather than making the check
        // fail.
        Assert.False(MdSyncService.AnyFolderHasMdFiles([_folder, Path.Combine(_folder, "missing")]));

        var result = await SyncAsync();

        Assert.Empty(_data.Projects.GetTasksForProject(_projectId));
        Assert.Equal(Language.MdSyncNoFiles, result.Summary());
    }

    [Fact]
    public async Task A_sync_after_the_update_restart_cancelled_the_writes_still_runs()
    {
        // The update dialog stops running syncs before it applies the update; when applying
        // fails, the program carries on and its next sync must work.
        MdSyncService.CancelBackgroundWrites();
        File.WriteAllText(Path.Combine(_folder, "later.md"), "later");

        var result = await SyncAsync();

        // CancelBackgroundWrites is called on the class before this service exists, yet the sync
        // still creates the task.
        Assert.Equal(1, result.Created);
    }
}
