namespace Norrebex.Core.Models;

/// <summary>
/// The list a folder groups: a project's top level (<see cref="ProjectId"/>) or one task's
/// subtasks (<see cref="TaskId"/>); exactly one of the two is set.
/// </summary>
public readonly record struct FolderScope(int? ProjectId, int? TaskId)
{
    public static FolderScope ForProject(int projectId) => new(projectId, null);
    public static FolderScope ForTask(int taskId) => new(null, taskId);
    /// <summary>The list an item sits in: its parent task's subtasks, or the project's top level.</summary>
    public static FolderScope ForItem(int projectId, int? parentTaskId) =>
        parentTaskId is { } parent ? ForTask(parent) : ForProject(projectId);
}

/// <summary>
/// An entry of a folder or list: a task or a folder, by id.
/// </summary>
public readonly record struct FolderEntry(int Id, bool IsFolder)
{
    public static FolderEntry Task(int id) => new(id, false);
    public static FolderEntry Folder(int id) => new(id, true);
}

/// <summary>
/// A named group of tasks and folders in one list.
/// </summary>
public sealed class Folder
{
    public int Id { get; init; }
    public FolderScope Scope { get; init; }
    public int? ParentFolderId { get; init; }
    public string Name { get; init; } = "";
    public int DisplayOrder { get; init; }
    public bool IsCollapsed { get; init; }
    public DateTime CreatedDate { get; init; }
}

/// <summary>
/// A task's place in a folder.
/// </summary>
public sealed record FolderMembership(int FolderId, int ItemId, int DisplayOrder);

/// <summary>
/// Every folder shown in a project and the memberships of its tasks.
/// </summary>
public sealed record ProjectFolders(IReadOnlyList<Folder> Folders, IReadOnlyList<FolderMembership> Memberships)
{
    public IReadOnlyDictionary<int, Folder> FoldersById { get; } = Folders.ToDictionary(f => f.Id);

    /// <summary>A task sits in at most one folder per list, so one membership per task.</summary>
    public IReadOnlyDictionary<int, FolderMembership> MembershipByTaskId { get; } =
        Memberships.GroupBy(m => m.ItemId).ToDictionary(g => g.Key, g => g.First());

    public int? FolderOf(int taskId) =>
        MembershipByTaskId.TryGetValue(taskId, out var membership) ? membership.FolderId : null;
}
