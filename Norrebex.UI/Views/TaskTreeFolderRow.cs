using Norrebex.Core.Models;

namespace Norrebex.UI.Views;

/// <summary>
/// Tree row for a <see cref="Folder" />, carrying its task count
/// and whether it is expanded.
/// </summary>
internal sealed record TaskTreeFolderRow(
    Folder Folder,
    int Depth,
    int LogicalDepth,
    int TaskCount,
    bool IsExpanded) : TaskTreeRow(Depth, LogicalDepth)
{
    internal override FolderScope Scope => Folder.Scope;
    /// <summary>
    /// This row's container is the folder's parent, not the folder itself; a null parent passes
    /// through unchanged.
    /// </summary>
    internal override int? ContainerFolderId => Folder.ParentFolderId;
    /// <summary>
    /// The entry refers to this folder by its id only.
    /// </summary>
    internal override Norrebex.Core.Models.FolderEntry Entry => Norrebex.Core.Models.FolderEntry.Folder(Folder.Id);
}
