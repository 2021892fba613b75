/*
 * Immutable value record bundling a drop kind with optional scope, folder, entry, target id and
 * row index.
 */
using Norrebex.Core.Models;

namespace Norrebex.UI.Views;

internal sealed record TreeDropTarget(
    TreeDropKind Kind,
    FolderScope Scope = default,
    int? FolderId = null,
    FolderEntry? Before = null,
    int? TargetId = null,
    int RowIndex = -1)
{
    /// <summary>
    /// Shared instance whose Kind is None, with every other member at its default and RowIndex -1.
    /// </summary>
    internal static TreeDropTarget None { get; } = new(TreeDropKind.None);
}
