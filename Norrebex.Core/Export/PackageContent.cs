/*
 * Reads an export package through a PackageReader into a checked, read-only view of its contents.
 * Read calls ReadMeta first to reject newer formats, then loads the project, every task part, the
 * optional kanban profiles and the per-task JSON-line histories. It builds the instance only after
 * all of these load, then runs Check, which throws a Damaged PackageException at the first
 * structural fault. TasksParentsFirst follows parent ids without lookup guards, so it depends on
 * Check having accepted every parent chain.
 */
using System.Text.Json;

namespace Norrebex.Core.Export;

// Everything the reader pulled out of the container.
public sealed class PackageContent
{
    /// <summary>
    /// The constructor is private, so Read is the only way to get an instance, and Read always runs
    /// Check before handing it out.
    /// </summary>
    private PackageContent(PackageReader reader, PackageMeta meta, PackageProject project,
        IReadOnlyDictionary<string, PackageTask> tasks,
        IReadOnlyList<PackageKanbanProfile> kanbanProfiles,
        IReadOnlyDictionary<string, IReadOnlyList<PackageSnapshot>> histories)
    {
        Reader = reader;
        Meta = meta;
        Project = project;
        Tasks = tasks;
        KanbanProfiles = kanbanProfiles;
        Histories = histories;
    }

    public PackageReader Reader { get; }
    public PackageMeta Meta { get; }
    public PackageProject Project { get; }
    public IReadOnlyDictionary<string, PackageTask> Tasks { get; }
    public IReadOnlyList<PackageKanbanProfile> KanbanProfiles { get; }
    public IReadOnlyDictionary<string, IReadOnlyList<PackageSnapshot>> Histories { get; }

    // What import reads first: the format and whether we can use it.
    public static PackageMeta ReadMeta(PackageReader reader)
    {
        var meta = reader.ReadJson<PackageMeta>("meta.json");
        // A package with the same or an older format version passes; only a newer one is refused,
        // and before any other part is parsed.
        if (meta.FormatVersion > ProjectPackage.FormatVersion)
            throw new PackageException(PackageProblem.NewerVersion,
                $"Format version {meta.FormatVersion}: made by a newer Norrebex.");
        // IsKnownPart is the test of which paths this code understands. Any unknown required part
        // counts as a newer format, and the message names only the first one.
        var unknown = reader.UnknownRequiredParts(IsKnownPart);
        if (unknown.Count > 0)
            throw new PackageException(PackageProblem.NewerVersion,
                $"Unknown required part '{unknown[0]}': made by a newer Norrebex.");
        // A missing project is damage. A null extension list becomes an empty array, so callers
        // can enumerate it without a null check. A list with a null entry, an invalid id or a
        // missing name is damage.
        return meta.Project is null
            ? throw Damaged("meta.json has no project.")
            : meta.Extensions is null
                ? meta with { Extensions = Array.Empty<PackageMetaExtension>() }
                : meta.Extensions.Any(e => e is null
                    || !ExtensionParts.IsValidId(e.Id) || e.Name is null)
                    ? throw Damaged("meta.json lists an extension it can't name.")
                    : meta;
    }

    public static PackageContent Read(PackageReader reader)
    {
        var meta = ReadMeta(reader);
        var project = reader.ReadJson<PackageProject>("project.json");
        // The comparison is ordinal, so ids that differ only in case are separate tasks.
        var tasks = new Dictionary<string, PackageTask>(StringComparer.Ordinal);
        foreach (var part in reader.Manifest.Parts.Where(p => p.Path.StartsWith("tasks/", StringComparison.Ordinal)))
        {
            var task = reader.ReadJson<PackageTask>(part.Path);
            // The task's own id must map back to the exact part it came from, so the dictionary
            // key always agrees with the part name.
            if (task.Id is null || ProjectPackage.TaskPart(task.Id) != part.Path)
                throw Damaged($"'{part.Path}' doesn't hold the task it is named after.");
            tasks[task.Id] = task;
        }
        // Kanban profiles are optional; an absent part gives an empty list rather than an error.
        var kanban = reader.Contains("profiles/kanban.json")
            ? reader.ReadJson<List<PackageKanbanProfile>>("profiles/kanban.json")
            : new List<PackageKanbanProfile>();
        var histories = new Dictionary<string, IReadOnlyList<PackageSnapshot>>(StringComparer.Ordinal);
        // Only .jsonl parts are histories; another part under history/ that isn't required is
        // passed over, as any unknown part that isn't required is.
        foreach (var part in reader.Manifest.Parts.Where(p => p.Path.StartsWith("history/", StringComparison.Ordinal)
                     && p.Path.EndsWith(".jsonl", StringComparison.Ordinal)))
        {
            // Strips the prefix and the suffix, so "history/abc.jsonl" gives the task id "abc".
            var taskId = part.Path["history/".Length..^".jsonl".Length];
            // Histories are matched against tasks loaded above, which is why tasks must be read
            // first.
            if (!tasks.ContainsKey(taskId))
                throw Damaged($"'{part.Path}' is the history of no task.");
            histories[taskId] = ReadHistory(reader, part.Path);
        }
        var package = new PackageContent(reader, meta, project, tasks, kanban, histories);
        package.Check();
        return package;
    }

    // History is JSON lines; a line that is not a complete snapshot is damage, not an edge case.
    private static List<PackageSnapshot> ReadHistory(PackageReader reader, string path)
    {
        var snapshots = new List<PackageSnapshot>();
        // Blank lines, including the one after a trailing newline, are dropped. A leftover
        // carriage return from CRLF endings is JSON whitespace and still parses.
        foreach (var line in reader.ReadText(path).Split(
            ['\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var snapshot = JsonSerializer.Deserialize<PackageSnapshot>(line, PackageFormat.Json);
                // A line holding the literal null deserializes to null and lands here as
                // incomplete. The Damaged exception thrown here is not a JsonException, so it
                // passes the catch below unchanged.
                if (snapshot?.Id is null || snapshot.Content is null)
                    throw Damaged($"'{path}' holds an incomplete snapshot.");
                snapshots.Add(snapshot);
            }
            catch (JsonException exception)
            {
                // Parse errors are rethrown as damage, with the JsonException kept as the inner
                // exception.
                throw new PackageException(PackageProblem.Damaged,
                    $"'{path}' holds a line that isn't JSON.", exception);
            }
        }
        return snapshots;
    }

    /// <summary>
    /// Only the directory and extension are checked here; anything under blobs/sha256/ counts as
    /// known whatever its name.
    /// </summary>
    private static bool IsKnownPart(string path) =>
        path is "meta.json" or "project.json" or "profiles/kanban.json"
        || path.StartsWith("tasks/", StringComparison.Ordinal) && path.EndsWith(".json", StringComparison.Ordinal)
        || path.StartsWith("notes/", StringComparison.Ordinal) && path.EndsWith(".html", StringComparison.Ordinal)
        || path.StartsWith("history/", StringComparison.Ordinal) && path.EndsWith(".jsonl", StringComparison.Ordinal)
        || path.StartsWith("blobs/sha256/", StringComparison.Ordinal);

    private static PackageException Damaged(string message) =>
        new(PackageProblem.Damaged, message);

    // Everything below is structural: nothing gets imported on faith.
    private void Check()
    {
        if (Project.Roots is null || Project.Folders is null || Project.Name is null || Project.Emoji is null)
            throw Damaged("project.json is incomplete.");
        // The name after the prefix must equal the manifest's Sha256 text: "blobs/sha256/X" needs
        // Sha256 "X".
        foreach (var blob in Reader.Manifest.Parts.Where(p => p.Path.StartsWith("blobs/sha256/", StringComparison.Ordinal)))
            if (blob.Path["blobs/sha256/".Length..] != blob.Sha256)
                throw Damaged($"'{blob.Path}' isn't named after its content.");
        // Profile ids are collected once so CheckReferences can test each task's profile by
        // lookup.
        var profiles = KanbanProfiles.Select(k => k.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var task in Tasks.Values)
            CheckTask(task, profiles);
        // Roots run after CheckTask, so every task is already complete when roots and folders are
        // checked.
        foreach (var root in Project.Roots)
            if (!Tasks.ContainsKey(root.Task))
                throw Damaged($"The project holds a task '{root.Task}' that isn't there.");
        // One id set is shared by the project's folders and every task's folders, so a folder id
        // must be unique across the whole package, not just its own list.
        var allIds = new HashSet<string>(StringComparer.Ordinal);
        CheckFolders(Project.Folders, allIds);
        foreach (var task in Tasks.Values)
            CheckFolders(task.Folders, allIds);
    }

    // Every reference a task holds, answered before anything writes.
    private void CheckTask(PackageTask task, ISet<string> profiles)
    {
        // Completeness comes first, so the steps after it can use Attachments without a null
        // check.
        CheckComplete(task);
        CheckAncestry(task);
        CheckReferences(task, profiles);
        foreach (var attachment in task.Attachments)
            CheckAttachment(task, attachment);
    }

    private static void CheckComplete(PackageTask task)
    {
        if (new object?[] { task.Name, task.CreatedDate, task.LastUpdate, task.TaskType,
                task.Attachments, task.StatusChanges, task.StatusEpisodes, task.Folders }.Any(value => value is null))
            throw Damaged($"Task '{task.Id}' is incomplete.");
    }

    private void CheckAncestry(PackageTask task)
    {
        // The task seeds the set, so a cycle back to it is caught. For a with parent b and b with
        // parent a: seen {a}, add b, then Tasks[b].Parent is a, and the Add fails. The loop's
        // Tasks[parent] step only runs after the body has confirmed the parent exists.
        var seen = new HashSet<string>(StringComparer.Ordinal) { task.Id };
        for (var parent = task.Parent; parent is not null; parent = Tasks[parent].Parent)
        {
            if (!Tasks.ContainsKey(parent))
                throw Damaged($"Task '{task.Id}' has a parent '{parent}' that isn't there.");
            if (!seen.Add(parent))
                throw Damaged($"Task '{task.Id}' is its own ancestor.");
        }
    }

    private void CheckReferences(PackageTask task, ISet<string> profiles)
    {
        // A note must sit at exactly the path NotePart gives for this task, and that part must be
        // present.
        if (task.Note is not null && (task.Note != ProjectPackage.NotePart(task.Id) || !Reader.Contains(task.Note)))
            throw Damaged($"The note of task '{task.Id}' is missing.");
        if (task.KanbanProfile is not null && !profiles.Contains(task.KanbanProfile))
            throw Damaged($"Task '{task.Id}' uses a kanban profile '{task.KanbanProfile}' that isn't there.");
    }

    private void CheckAttachment(PackageTask task, PackageAttachment attachment)
    {
        // A blob reference without the "sha256:" prefix yields no part, which fails the check
        // below.
        var part = attachment.Blob is { } blob
            && blob.StartsWith("sha256:", StringComparison.Ordinal)
                ? Reader.Part(ProjectPackage.BlobPart(blob["sha256:".Length..])) : null;
        // A missing part, a size mismatch and a missing filename all give the same error.
        if (part is null || part.Size != attachment.Size || attachment.Filename is null)
            throw Damaged($"An attachment of task '{task.Id}' is missing or doesn't match its file.");
    }

    // Folders form one forest: no parent outside it, no cycle, no folder holding a missing task.
    private void CheckFolders(IReadOnlyList<PackageFolder> folders, ISet<string> allIds)
    {
        // The first pass indexes this list alone, so a folder's parent must come from the same
        // list.
        var inList = new Dictionary<string, PackageFolder>(StringComparer.Ordinal);
        foreach (var folder in folders)
        {
            // Add returns false for an id already seen in this list or any earlier one.
            if (folder.Id is null || folder.Name is null || folder.Items is null || !allIds.Add(folder.Id))
                throw Damaged("A folder is incomplete or appears twice.");
            inList[folder.Id] = folder;
        }
        foreach (var folder in folders)
        {
            CheckFolderAncestry(folder, inList);
            if (folder.Items.Any(item => item.Task is null || !Tasks.ContainsKey(item.Task)))
                throw Damaged($"Folder '{folder.Id}' holds a task that isn't there.");
        }
    }

    private static void CheckFolderAncestry(PackageFolder folder, Dictionary<string, PackageFolder> inList)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal) { folder.Id };
        // The condition throws before the update indexes inList, so a missing parent never reaches
        // the lookup.
        for (var parent = folder.Parent; parent is not null; parent = inList[parent].Parent)
            if (!inList.ContainsKey(parent) || !seen.Add(parent))
                throw Damaged($"Folder '{folder.Id}' has a parent that isn't in its list, or is its own ancestor.");
    }

    // Parents before children, so they can be written in one pass.
    public IEnumerable<PackageTask> TasksParentsFirst()
    {
        // Visit places a task's parent before the task itself, and the done set keeps each task to
        // one entry. The parent lookups and termination rely on CheckAncestry, and the recursion
        // goes as deep as the longest parent chain.
        var done = new HashSet<string>(StringComparer.Ordinal);
        var ordered = new List<PackageTask>();
        void Visit(PackageTask task)
        {
            if (done.Contains(task.Id)) return;
            if (task.Parent is not null) Visit(Tasks[task.Parent]);
            done.Add(task.Id);
            ordered.Add(task);
        }
        foreach (var task in Tasks.Values) Visit(task);
        return ordered;
    }
}

/// <summary>
/// Detail is optional and defaults to null; the other three values are positional and required.
/// </summary>
public sealed record ExtensionIssue(string Id, string Name, ExtensionProblem Problem,
    string? Detail = null);
