using Norrebex.Core.Models;
using Norrebex.UI.ViewModels;

namespace Norrebex.UI.Views;

/// <summary>
/// One rendered line in the task tree.
/// </summary>
internal abstract record TaskTreeRow(int Depth, int LogicalDepth)
{
    /// <summary>The ordering scope this row sits in.</summary>
    internal abstract FolderScope Scope { get; }

    /// <summary>The folder this row sits in, if any.</summary>
    internal abstract int? ContainerFolderId { get; }

    /// <summary>The folder-tree entry this row is, for matching a drag payload to its row.</summary>
    internal abstract FolderEntry Entry { get; }
}

internal sealed record TaskTreeTaskRow(TaskViewModel Task, int Depth, int LogicalDepth, int? FolderId)
    : TaskTreeRow(Depth, LogicalDepth)
{
    /// <summary>
    /// Scope comes from the project and parent task only, and ContainerFolderId carries the folder
    /// separately.
    /// </summary>
    internal override FolderScope Scope => FolderScope.ForItem(Task.ProjectId, Task.ParentTaskId);

    internal override int? ContainerFolderId => FolderId;

    /// <summary>
    /// This is built from the task id alone, so it matches a payload entry for the same task.
    /// </summary>
    internal override FolderEntry Entry => FolderEntry.Task(Task.Id);
}
