namespace Norrebex.UI.Views;

/// <summary>
/// A folder offered in the move-to-folder dialog; a null id stands for the list itself.
/// </summary>
internal sealed record FolderOption(int? FolderId, string Label);

/// <summary>
/// The move-to-folder dialog's answer: an existing folder, or the name of a new one and the
/// folder to make it in (null = the list itself).
/// </summary>
internal sealed record MoveToFolderResult(int? ExistingFolderId, string? NewFolderName, int? CreateInFolderId);

/// <summary>
/// Which folder entries the task row menu offers.
/// </summary>
internal readonly record struct TaskMenuState(bool SameScope, bool AnyInFolder, bool CanCompare);

/// <summary>
/// The items of a folder row's menu.
/// </summary>
internal sealed record FolderRowMenu(MenuItem Rename, MenuItem MoveToFolder, MenuItem MoveOut, MenuItem Ungroup);
