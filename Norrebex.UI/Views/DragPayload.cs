using Norrebex.Core.Models;
using Norrebex.UI.ViewModels;

namespace Norrebex.UI.Views;

/// <summary>
/// What a drag in the task tree carries: tasks, or one folder (then no tasks).
/// </summary>
internal sealed record DragPayload(IReadOnlyList<TaskViewModel> Tasks, Folder? Folder)
{
    /// <summary>The dragged entries as the tree lists them: the folder, or the tasks in order.</summary>
    internal IReadOnlyList<FolderEntry> Entries { get; } = Folder is { } folder
        ? [FolderEntry.Folder(folder.Id)]
        : Tasks.Select(t => FolderEntry.Task(t.Id)).ToList();
}

/// <summary>
/// A tree row with where its control sits in the tree, for placing a drop.
/// </summary>
internal readonly record struct DropRow(TaskTreeRow Row, double Top, double Height);
