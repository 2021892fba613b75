using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using Norrebex.Core.Content;
using Norrebex.Core.Services;

namespace Norrebex.Core.Export;

/// <summary>
/// Writes one project, active or archived, into a package that <see cref="ProjectImporter"/> reads
/// back: its tasks with notes, attachments, status history and folders, the kanban profiles they
/// use, the note history, and what each extension adds. Package task ids are the database ids.
/// </summary>
public sealed class ProjectExporter
{
    const string TaskParentType = "task";
    const string JsonType = "application/json";

    private readonly SqliteConnection _main;
    private readonly SqliteConnection _archive;
    private readonly SqliteConnection _profiles;
    private readonly NoteHistoryService _noteHistory;
    private readonly string _generator;
    private readonly IReadOnlyList<IPackageExtension> _extensions;
    private readonly DataUriExtractor _extractor = new();

    public ProjectExporter(SqliteConnection main, SqliteConnection archive, SqliteConnection profiles,
        NoteHistoryService noteHistory, string generator, IReadOnlyList<IPackageExtension> extensions)
    {
        _main = main;
        _archive = archive;
        _profiles = profiles;
        _noteHistory = noteHistory;
        _generator = generator;
        _extensions = extensions;
    }

    /// <summary>
    /// Writes the package to <paramref name="path"/>. Nothing is left there if the export fails or
    /// is cancelled; an extension that throws is reported and left out instead.
    /// </summary>
    public ExportResult Export(int projectId, bool archived, string path,
        IProgress<ExportProgress>? progress = null, CancellationToken cancel = default)
    {
        var db = archived ? _archive : _main;
        var project = db.QuerySingleOrDefault<ProjectRow>(
            @"SELECT uid AS Uid, emoji AS Emoji, name AS Name, description AS Description, created_date AS CreatedDate,
                     last_update AS LastUpdate, archived_date AS ArchivedDate FROM Projects WHERE id = @projectId",
            new { projectId }) ?? throw new ArgumentException($"No project {projectId}.", nameof(projectId));
        var tasks = db.Query<TaskRow>(
            $@"SELECT id AS Id, uid AS Uid, parent_task_id AS ParentId, display_order AS DisplayOrder, name AS Name,
                      description AS Description, notes AS Notes, status AS Status, created_date AS CreatedDate,
                      last_update AS LastUpdate, is_collapsed AS Collapsed, task_type AS TaskType,
                      task_subtype AS TaskSubtype, kanban_profile_id AS ProfileId, dod_steps AS DodSteps,
                      stages_snapshot AS StagesSnapshot
               FROM Tasks WHERE id IN (SELECT task_id FROM {ProjectMembership.TasksOf("@projectId")}) ORDER BY id",
            new { projectId }).ToList();
        var ids = tasks.Select(t => t.Id).ToHashSet();
        var source = new Source(db, projectId, JsonSerializer.Serialize(ids));

        using var writer = new PackageWriter(path);
        var blobs = new Blobs(writer);
        var profiles = WriteProfiles(writer, tasks);
        var folders = source.Folders(ids);
        var attachments = source.Attachments();
        var changes = source.StatusChanges();
        var episodes = source.StatusEpisodes();
        var attachmentCount = 0;

        for (var i = 0; i < tasks.Count; i++)
        {
            cancel.ThrowIfCancellationRequested();
            var task = tasks[i];
            var taskAttachments = attachments[task.Id].Select(a => WriteAttachment(db, a, blobs)).ToList();
            attachmentCount += taskAttachments.Count;
            // The package records type these text columns non-null, though a NULL column travels as
            // JSON null and the import writes it back as NULL.
            WriteJson(writer, ProjectPackage.TaskPart(Key(task.Id)), new PackageTask(
                Key(task.Id), task.Uid!,
                // A root may hang under a task of another project; here it starts a tree of its own.
                task.ParentId is { } parent && ids.Contains(parent) ? Key(parent) : null!,
                task.DisplayOrder, task.Name, task.Description!, task.Status, task.CreatedDate, task.LastUpdate,
                task.Collapsed != 0, task.TaskType, task.TaskSubtype!,
                task.ProfileId is { } profile && profiles.Contains(profile) ? Key(profile) : null!,
                task.DodSteps!, task.StagesSnapshot!,
                WriteNote(writer, task, blobs)!,
                taskAttachments, changes[task.Id].ToList(), episodes[task.Id].ToList(),
                folders.OfTask.GetValueOrDefault(task.Id) ?? []));
            progress?.Report(new ExportProgress("tasks", i + 1, tasks.Count));
        }

        var snapshots = WriteHistory(writer, ids, blobs, cancel);
        progress?.Report(new ExportProgress("history", tasks.Count, tasks.Count));

        WriteJson(writer, ProjectPackage.ProjectPart, new PackageProject(
            project.Uid!, project.Emoji, project.Name, project.Description, project.CreatedDate,
            project.LastUpdate, project.ArchivedDate, source.Roots(), folders.OfProject));

        var (extensions, issues) = WriteExtensions(writer, tasks.ToDictionary(t => (int)t.Id, t => Key(t.Id)),
            progress, cancel);

        WriteJson(writer, ProjectPackage.MetaPart, new PackageMeta(
            ProjectPackage.FormatVersion, _generator,
            DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            new PackageMetaProject(project.Uid!, project.Emoji, project.Name, archived),
            new PackageCounts(tasks.Count, attachmentCount, snapshots, blobs.Count, blobs.Bytes),
            extensions));
        cancel.ThrowIfCancellationRequested();
        writer.Complete();
        return new ExportResult(path, new FileInfo(path).Length, issues);
    }

    private static string Key(long id) => id.ToString(CultureInfo.InvariantCulture);

    /// <summary>Only the profiles the tasks use; returns the ids written, so a task whose profile is gone names none.</summary>
    private HashSet<long> WriteProfiles(PackageWriter writer, List<TaskRow> tasks)
    {
        var used = tasks.Where(t => t.ProfileId is not null).Select(t => t.ProfileId!.Value).Distinct().ToList();
        if (used.Count == 0)
            return [];
        var profiles = _profiles.Query<ProfileRow>(
            @"SELECT id AS Id, name AS Name, description AS Description, stages AS Stages, dod_steps AS DodSteps,
                     wip_limits AS WipLimits, created_date AS CreatedDate, last_modified AS LastModified
              FROM KanbanProfiles WHERE id IN (SELECT value FROM json_each(@ids)) ORDER BY id",
            new { ids = JsonSerializer.Serialize(used) }).ToList();
        if (profiles.Count > 0)
            WriteJson(writer, ProjectPackage.KanbanProfilesPart, profiles.Select(p => new PackageKanbanProfile(
                Key(p.Id), p.Name, p.Description, p.Stages, p.DodSteps, p.WipLimits!, p.CreatedDate, p.LastModified)).ToList());
        return profiles.Select(p => p.Id).ToHashSet();
    }

    /// <summary>
    /// The bytes are hashed in a first pass, since the part is named after its hash, and copied in a
    /// second only when no other attachment or image brought the same content.
    /// </summary>
    private static PackageAttachment WriteAttachment(SqliteConnection db, AttachmentRow attachment, Blobs blobs)
    {
        string hash;
        using (var data = OpenAttachment(db, attachment))
            hash = Convert.ToHexStringLower(SHA256.HashData(data));
        blobs.Add(hash, attachment.MimeType ?? ProjectPackage.DefaultBlobType, part =>
        {
            using var data = OpenAttachment(db, attachment);
            data.CopyTo(part);
        });
        // The size is the bytes' own, not file_size, because the import sizes its blob column by it.
        return new PackageAttachment(attachment.Filename, attachment.MimeType!, attachment.Size ?? 0,
            attachment.CreatedDate, ProjectPackage.BlobRef(hash));
    }

    // A row without data counts as an empty file.
    private static Stream OpenAttachment(SqliteConnection db, AttachmentRow attachment) =>
        attachment.Size is null ? Stream.Null : new SqliteBlob(db, "Attachments", "file_data", attachment.Id, readOnly: true);

    /// <summary>
    /// The task's note part, its images moved to blobs; returns its path, or null without a note.
    /// The import writes this HTML back as the note, a form the program reads too.
    /// </summary>
    private string? WriteNote(PackageWriter writer, TaskRow task, Blobs blobs)
    {
        if (ProjectService.NoteHtml(task.Notes) is not { Length: > 0 } html)
            return null;
        var path = ProjectPackage.NotePart(Key(task.Id));
        WriteText(writer, path, ProjectPackage.HtmlType, WithImagesAsBlobs(html, blobs));
        return path;
    }

    /// <summary>
    /// Inline images become blob references and blobs; references already there get their blob
    /// from the note history's image store.
    /// </summary>
    private string WithImagesAsBlobs(string html, Blobs blobs)
    {
        if (_extractor.Extract(html) is { } extracted)
        {
            html = extracted.Html;
            foreach (var image in extracted.Images)
                blobs.Add(image.Hash, image.MimeType, part => part.Write(image.GetBytes()));
        }
        foreach (var hash in BlobRef.FindAll(html))
            if (!blobs.Has(hash) && _noteHistory.ReadImage(hash) is var (mimeType, bytes))
                blobs.Add(hash, mimeType, part => part.Write(bytes));
        return html;
    }

    /// <summary>One JSON-lines part per task with history; returns the number of snapshots.</summary>
    private int WriteHistory(PackageWriter writer, HashSet<long> ids, Blobs blobs, CancellationToken cancel)
    {
        var count = 0;
        // Snapshots come ordered by task, so each task's lines are gathered and written in one go;
        // a blob part can't be written while a history part is open.
        foreach (var group in _noteHistory.ReadForExport(TaskParentType, ids.Select(id => (int)id).ToList())
                     .GroupBy(s => s.Snapshot.ParentId))
        {
            cancel.ThrowIfCancellationRequested();
            var lines = new StringBuilder();
            foreach (var stored in group)
            {
                var s = stored.Snapshot;
                lines.Append(JsonSerializer.Serialize(new PackageSnapshot(
                    Key(s.Id), s.PreviousSnapshotId is { } previous ? Key(previous) : null, s.Timestamp,
                    s.IsManualSave, s.DeviceId, s.ChangeDescription, s.ContentHash,
                    WithImagesAsBlobs(stored.Html, blobs), s.UncompressedSize), PackageFormat.Json)).Append('\n');
                count++;
            }
            WriteText(writer, ProjectPackage.HistoryPart(Key(group.Key)), ProjectPackage.JsonLinesType, lines.ToString());
        }
        return count;
    }

    /// <summary>
    /// Each extension writes into its own folder, then the host adds its descriptor and meta entry.
    /// One that throws is reported and left out of meta, so an import never asks for its data.
    /// </summary>
    private (List<PackageMetaExtension>, List<ExtensionIssue>) WriteExtensions(PackageWriter writer,
        IReadOnlyDictionary<int, string> tasks, IProgress<ExportProgress>? progress, CancellationToken cancel)
    {
        var written = new List<PackageMetaExtension>();
        var issues = new List<ExtensionIssue>();
        var done = 0;
        foreach (var extension in _extensions)
        {
            cancel.ThrowIfCancellationRequested();
            var parts = new ExtensionWriter(writer, extension.Id);
            try
            {
                var count = extension.Export(tasks, parts, cancel);
                parts.CloseOpenPart();
                WriteJson(writer, ExtensionParts.Folder(extension.Id) + ExtensionParts.Descriptor,
                    new ExtensionDescriptor(extension.Id, extension.FormatVersion), required: false);
                written.Add(new PackageMetaExtension(extension.Id, extension.Name, extension.FormatVersion, count));
            }
            catch (Exception e) when (!(e is OperationCanceledException && cancel.IsCancellationRequested))
            {
                parts.CloseOpenPart();
                issues.Add(new ExtensionIssue(extension.Id, extension.Name, ExtensionProblem.Failed, e.Message));
            }
            progress?.Report(new ExportProgress("extensions", ++done, _extensions.Count));
        }
        return (written, issues);
    }

    private static void WriteJson<T>(PackageWriter writer, string path, T value, bool required = true)
    {
        using var part = writer.CreatePart(path, JsonType, required);
        JsonSerializer.Serialize(part, value, PackageFormat.Json);
    }

    private static void WriteText(PackageWriter writer, string path, string mediaType, string text)
    {
        using var part = writer.CreatePart(path, mediaType, required: true);
        part.Write(Encoding.UTF8.GetBytes(text));
    }

    /// <summary>Blob parts, one per content hash, with their count and total size for meta.</summary>
    private sealed class Blobs(PackageWriter writer)
    {
        public int Count { get; private set; }
        public long Bytes { get; private set; }

        public bool Has(string hash) => writer.Contains(ProjectPackage.BlobPart(hash));

        /// <summary>The first writer of a hash names its media type; the import reads it back for history images.</summary>
        public void Add(string hash, string mediaType, Action<Stream> write)
        {
            if (Has(hash))
                return;
            using var part = writer.CreatePart(ProjectPackage.BlobPart(hash), mediaType, required: true);
            write(part);
            Count++;
            Bytes += part.Length;
        }
    }

    /// <summary>The rows around the tasks, read once for the whole project.</summary>
    private sealed class Source(SqliteConnection db, int projectId, string ids)
    {
        public List<PackageRoot> Roots() => db
            .Query<(long Task, long Order)>(
                "SELECT task_id, display_order FROM ProjectRoots WHERE project_id = @projectId ORDER BY display_order, task_id",
                new { projectId })
            .Select(r => new PackageRoot(Key(r.Task), (int)r.Order)).ToList();

        public ILookup<long, AttachmentRow> Attachments() => db
            .Query<AttachmentRow>(
                @"SELECT id AS Id, parent_id AS TaskId, filename AS Filename, mime_type AS MimeType,
                         created_date AS CreatedDate, length(file_data) AS Size
                  FROM Attachments WHERE parent_type = 'task' AND parent_id IN (SELECT value FROM json_each(@ids)) ORDER BY id",
                new { ids })
            .ToLookup(a => a.TaskId);

        public ILookup<long, PackageStatusChange> StatusChanges() => db
            .Query<(long TaskId, long From, long To, string ChangedAt)>(
                "SELECT task_id, from_status, to_status, changed_at FROM StatusChanges WHERE task_id IN (SELECT value FROM json_each(@ids)) ORDER BY id",
                new { ids })
            .ToLookup(c => c.TaskId, c => new PackageStatusChange((int)c.From, (int)c.To, c.ChangedAt));

        public ILookup<long, PackageStatusEpisode> StatusEpisodes() => db
            .Query<(long TaskId, long Status, string StartedAt, string? EndedAt, string Fields, string FollowUps, long Backfilled)>(
                @"SELECT task_id, status, started_at, ended_at, fields, follow_ups, backfilled
                  FROM StatusEpisodes WHERE task_id IN (SELECT value FROM json_each(@ids)) ORDER BY id",
                new { ids })
            .ToLookup(e => e.TaskId,
                e => new PackageStatusEpisode((int)e.Status, e.StartedAt, e.EndedAt, e.Fields, e.FollowUps, e.Backfilled != 0));

        /// <summary>
        /// The project's folders and each task's. Items outside the package are dropped, and a
        /// parent outside the folder's own list is none, or the import would refuse the package.
        /// </summary>
        public (List<PackageFolder> OfProject, Dictionary<long, List<PackageFolder>> OfTask) Folders(HashSet<long> tasks)
        {
            var folders = db.Query<FolderRow>(
                @"SELECT id AS Id, task_id AS TaskId, parent_folder_id AS ParentId, name AS Name, display_order AS DisplayOrder,
                         is_collapsed AS Collapsed, created_date AS CreatedDate
                  FROM Folders WHERE project_id = @projectId OR task_id IN (SELECT value FROM json_each(@ids)) ORDER BY id",
                new { projectId, ids }).ToList();
            var items = db.Query<(long FolderId, string Type, long ItemId, long Order)>(
                    @"SELECT folder_id, item_type, item_id, display_order FROM FolderItems
                      WHERE folder_id IN (SELECT value FROM json_each(@folderIds)) ORDER BY folder_id, display_order",
                    new { folderIds = JsonSerializer.Serialize(folders.Select(f => f.Id)) })
                .Where(i => tasks.Contains(i.ItemId))
                .ToLookup(i => i.FolderId, i => new PackageFolderItem(Key(i.ItemId), i.Type, (int)i.Order));

            List<PackageFolder> Scope(IEnumerable<FolderRow> scope)
            {
                var list = scope.ToList();
                var inList = list.Select(f => f.Id).ToHashSet();
                return list.Select(f => new PackageFolder(Key(f.Id),
                    f.ParentId is { } parent && inList.Contains(parent) ? Key(parent) : null,
                    f.Name, (int)f.DisplayOrder, f.Collapsed != 0, f.CreatedDate, items[f.Id].ToList())).ToList();
            }

            return (Scope(folders.Where(f => f.TaskId is null)),
                folders.Where(f => f.TaskId is not null).GroupBy(f => f.TaskId!.Value).ToDictionary(g => g.Key, Scope));
        }
    }

    private sealed class ProjectRow
    {
        public string? Uid { get; set; }
        public string Emoji { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Description { get; set; }
        public string CreatedDate { get; set; } = "";
        public string? LastUpdate { get; set; }
        public string? ArchivedDate { get; set; }
    }

    private sealed class TaskRow
    {
        public long Id { get; set; }
        public string? Uid { get; set; }
        public long? ParentId { get; set; }
        public int DisplayOrder { get; set; }
        public string Name { get; set; } = "";
        public string? Description { get; set; }
        public string? Notes { get; set; }
        public int Status { get; set; }
        public string CreatedDate { get; set; } = "";
        public string LastUpdate { get; set; } = "";
        public long Collapsed { get; set; }
        public string TaskType { get; set; } = "";
        public string? TaskSubtype { get; set; }
        public long? ProfileId { get; set; }
        public string? DodSteps { get; set; }
        public string? StagesSnapshot { get; set; }
    }

    private sealed class AttachmentRow
    {
        public long Id { get; set; }
        public long TaskId { get; set; }
        public string Filename { get; set; } = "";
        public string? MimeType { get; set; }
        public string CreatedDate { get; set; } = "";
        /// <summary>Null when the row holds no data at all.</summary>
        public long? Size { get; set; }
    }

    private sealed class FolderRow
    {
        public long Id { get; set; }
        public long? TaskId { get; set; }
        public long? ParentId { get; set; }
        public string Name { get; set; } = "";
        public long DisplayOrder { get; set; }
        public long Collapsed { get; set; }
        public string CreatedDate { get; set; } = "";
    }

    private sealed class ProfileRow
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public string? Description { get; set; }
        public string Stages { get; set; } = "";
        public string DodSteps { get; set; } = "";
        public string? WipLimits { get; set; }
        public string? CreatedDate { get; set; }
        public string? LastModified { get; set; }
    }
}
