/*
 * Immutable payloads: event arguments whose get-only properties are set once at construction, plus
 * a value result that pairs a count with a regex failure flag.
 */
using Norrebex.Core.Models;

namespace Norrebex.UI.Views;

internal readonly record struct MatchCountResult(int Count, bool RegexError);

internal sealed class FilesDroppedEventArgs(int taskId, IReadOnlyList<DroppedFile> files) : EventArgs
{
    internal int TaskId { get; } = taskId;
    internal IReadOnlyList<DroppedFile> Files { get; } = files;
}

internal sealed class TaskLinkOpenRequestedEventArgs(int taskId, int? projectId) : EventArgs
{
    internal int TaskId { get; } = taskId;
    /// <summary>
    /// Nullable, so a task link can be raised without any project id.
    /// </summary>
    internal int? ProjectId { get; } = projectId;
}

/// <summary>
/// The new HTML comes before the old in the constructor, and both are plain strings, so swapping
/// the arguments compiles but reverses the diff.
/// </summary>
internal sealed class DiffRequestedEventArgs(NoteSnapshot snapshot, string newHtml, string oldHtml) : EventArgs
{
    internal NoteSnapshot Snapshot { get; } = snapshot;
    internal string NewHtml { get; } = newHtml;
    internal string OldHtml { get; } = oldHtml;
}
