using Microsoft.Data.Sqlite;
using Norrebex.Core.Services;
using Norrebex.UI.Views;

namespace Norrebex.UI.Services;

/// <summary>
/// Syncs a project with the .md files of its folders. Each task made from a file keeps the file's
/// full path in <c>source_path</c>; a file no task points at becomes a new task (named after the
/// file, its note the rendered HTML), a task whose file now renders differently from what the
/// last sync brought in gets the new note and a history snapshot, and the rest is left alone. Reading the files and replacing notes run
/// on a pool thread over a connection of their own, so the exit and the update restart stop them
/// through <see cref="CancelBackgroundWrites"/> and <see cref="WaitForBackgroundWrites"/>.
/// </summary>
internal sealed class MdSyncService
{
    private const string TaskParentType = "task";

    /// <summary>
    /// Cancelled on exit or before an update restart, and replaced at once: the syncs running then
    /// stop, while a sync started afterwards (the update failed and the program carries on) still
    /// runs. Nothing can start one between the cancel and the exit or restart that follows it.
    /// </summary>
    private static CancellationTokenSource s_cancel = new();
    private static readonly object s_runningLock = new();
    /// <summary>The background parts still running, each as a task that never faults.</summary>
    private static readonly HashSet<Task> s_running = [];

    /// <summary>Paths are matched the way the file system compares them.</summary>
    private static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    private readonly ProjectService _projects;
    private readonly NoteHistoryService _history;
    private readonly Func<SqliteConnection> _openConnection;

    /// <summary>The projects whose .md folders are being synced; archive and delete wait for it.</summary>
    internal static ProjectSyncGuard SyncGuard { get; } = new();

    /// <param name="openConnection">Opens a new main.db connection for the background part; the
    /// sync disposes it.</param>
    public MdSyncService(ProjectService projects, NoteHistoryService history, Func<SqliteConnection> openConnection)
    {
        _projects = projects;
        _history = history;
        _openConnection = openConnection;
    }

    internal async Task<MdSyncResult> SyncAsync(int projectId, IReadOnlyList<string> paths)
    {
        using var hold = SyncGuard.Begin(projectId);
        var cancel = s_cancel.Token;

        // The project's linked tasks are read on the caller's connection before the worker starts;
        // the worker only gets plain values, never that connection.
        var linked = ProjectService.Flatten(_projects.GetTasksForProject(projectId))
            .Where(t => !string.IsNullOrEmpty(t.SourcePath))
            .ToLookup(t => t.SourcePath!, t => (t.Id, Html: TaskCompareLogic.ExtractRawNotesHtml(t.Notes)), PathComparer);

        var scan = await Track(Task.Run(() => ReplaceChangedNotes(paths, linked, cancel), cancel));

        // New tasks go through ProjectService on the caller's thread, so they take their place at
        // the end of the project's list and the host announces them like any other new task.
        var changed = new List<int>(scan.UpdatedIds);
        foreach (var file in scan.NewFiles)
        {
            cancel.ThrowIfCancellationRequested();
            var id = _projects.CreateTask(projectId, file.Name);
            _projects.SetTaskSourcePath(id, file.SourcePath);
            _projects.UpdateTaskNotes(id, file.Html);
            _ = _history.QueueSnapshot(TaskParentType, id, file.Html, isManualSave: false, Language.NoteChangeMdSync);
            changed.Add(id);
        }

        return new MdSyncResult(scan.NewFiles.Count, scan.UpdatedIds.Count, scan.Unchanged, changed);
    }

    /// <summary>Stops the background part of every running sync at its next file.</summary>
    internal static void CancelBackgroundWrites() => Interlocked.Exchange(ref s_cancel, new()).Cancel();

    /// <summary>False when a background part was still running when <paramref name="timeout"/>
    /// passed.</summary>
    internal static bool WaitForBackgroundWrites(TimeSpan timeout)
    {
        Task[] running;
        lock (s_runningLock)
        {
            running = [.. s_running];
        }
        return Task.WaitAll(running, timeout);
    }

    /// <summary>Whether any of the folders holds a .md file; a missing or unreadable folder holds
    /// none.</summary>
    internal static bool AnyFolderHasMdFiles(IReadOnlyList<string> paths)
    {
        foreach (var folder in paths)
        {
            try
            {
                if (Directory.Exists(folder) && Directory.EnumerateFiles(folder).Any(MarkdownImporter.IsMarkdownFile))
                    return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The sync itself reports the folder's error; here it only counts as empty.
            }
        }
        return false;
    }

    /// <summary>
    /// Reads every .md file; a linked task whose note differs from its file gets the file's HTML
    /// and a snapshot, a file no task points at is handed back for the caller to create.
    /// </summary>
    private Scan ReplaceChangedNotes(IReadOnlyList<string> folders, ILookup<string, (int Id, string Html)> linked,
        CancellationToken cancel)
    {
        using var db = _openConnection();
        var newFiles = new List<ImportedMarkdown>();
        var updated = new List<int>();
        var unchanged = 0;
        foreach (var path in MdFiles(folders))
        {
            cancel.ThrowIfCancellationRequested();
            var file = MarkdownImporter.Read(path);
            if (!linked.Contains(file.SourcePath))
            {
                newFiles.Add(file);
                continue;
            }

            // A note edited in the program differs from its file too; only a file that renders
            // differently from what the last sync brought in replaces it.
            var stale = linked[file.SourcePath]
                .Where(t => t.Html != file.Html && LastSyncedHtml(t.Id) != file.Html)
                .Select(t => t.Id).ToList();
            foreach (var id in stale)
            {
                WriteNote(db, id, file.Html);
                _ = _history.QueueSnapshot(TaskParentType, id, file.Html, isManualSave: false, Language.NoteChangeMdSync);
            }
            if (stale.Count == 0)
                unchanged++;
            updated.AddRange(stale);
        }
        return new Scan(newFiles, updated, unchanged);
    }

    /// <summary>The note the task's newest sync snapshot holds, or null when it has none.</summary>
    private string? LastSyncedHtml(int taskId) =>
        _history.GetSnapshots(TaskParentType, taskId).FirstOrDefault(s => s.ChangeDescription == Language.NoteChangeMdSync) is { } synced
            ? _history.GetSnapshotContent(synced.Id)
            : null;

    /// <summary>The .md files directly in the folders, each once, in path order; a folder that
    /// does not exist is skipped.</summary>
    private static IEnumerable<string> MdFiles(IReadOnlyList<string> folders) =>
        folders.Where(Directory.Exists)
            .SelectMany(folder => Directory.EnumerateFiles(folder).Where(MarkdownImporter.IsMarkdownFile))
            .Select(Path.GetFullPath)
            .Distinct(PathComparer)
            .Order(StringComparer.Ordinal)
            .ToList();

    private static void WriteNote(SqliteConnection db, int taskId, string html)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = "UPDATE Tasks SET notes=@notes, last_update=@now WHERE id=@id";
        cmd.Parameters.AddWithValue("@notes", html);
        cmd.Parameters.AddWithValue("@now", DbDate.UtcNowText());
        cmd.Parameters.AddWithValue("@id", taskId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Registers the background part until it ends, however it ends.</summary>
    private static Task<T> Track<T>(Task<T> work)
    {
        var settled = work.ContinueWith(_ => { }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        lock (s_runningLock)
        {
            s_running.Add(settled);
        }
        // Removal is chained after the add, so a part that ends at once cannot leave its entry behind.
        settled.ContinueWith(t =>
        {
            lock (s_runningLock)
            {
                s_running.Remove(t);
            }
        }, TaskScheduler.Default);
        return work;
    }

    private sealed record Scan(IReadOnlyList<ImportedMarkdown> NewFiles, IReadOnlyList<int> UpdatedIds, int Unchanged);
}
