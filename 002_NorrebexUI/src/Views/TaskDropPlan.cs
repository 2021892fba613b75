using Norrebex.UI.Services;

namespace Norrebex.UI.Views;

/// <summary>A file as the drop surface sees it: a name and its bytes.</summary>
internal sealed record DroppedFile(string Name, byte[] Data);

/// <summary>
/// What dropping a set of files onto a task means, decided without touching anything.
/// </summary>
internal sealed record TaskDropPlan(
    ImportedMarkdown Note,
    IReadOnlyList<ImportedMarkdown> Subtasks,
    IReadOnlyList<DroppedFile> Attachments,
    int Skipped)
{
    /// <summary>False when the files would do nothing.</summary>
    internal bool ChangesAnything => Note != null || Subtasks.Count > 0 || Attachments.Count > 0;
}
