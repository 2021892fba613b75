/*
 * Turns a set of dropped files into a plan without side effects: Markdown files either fill the
 * task's note or become subtasks, other files become attachments, and the rest are counted as
 * skipped. Callers check ChangesAnything before acting and use Summary to report what happened.
 */
using Norrebex.UI.Services;

namespace Norrebex.UI.Views;

/// <summary>A file as the drop surface sees it: a name and its bytes.</summary>
internal sealed record DroppedFile(string Name, byte[] Data);

/// <summary>
/// What dropping a set of files onto a task means, decided without touching anything.
/// </summary>
internal sealed record TaskDropPlan(
    ImportedMarkdown? Note,
    IReadOnlyList<ImportedMarkdown> Subtasks,
    IReadOnlyList<DroppedFile> Attachments,
    int Skipped)
{
    /// <summary>False when the files would do nothing.</summary>
    internal bool ChangesAnything => Note != null || Subtasks.Count > 0 || Attachments.Count > 0;

    /// <summary>
    /// Sorts the dropped files. A single .md file onto an empty note fills the note; several, or
    /// one onto a note that already has text, become subtasks, so no text is written over. Every
    /// other file is attached. Files past <see cref="TaskDetailAttachmentLogic.MaxFilesPerOperation"/>
    /// and attachments over <see cref="TaskDetailAttachmentLogic.MaxAttachmentBytes"/> are skipped.
    /// </summary>
    internal static TaskDropPlan Decide(IReadOnlyList<DroppedFile> files, bool noteIsEmpty)
    {
        // Only the first MaxFilesPerOperation files are looked at; any later file is never parsed
        // and ends up in Skipped.
        var taken = files.Take(TaskDetailAttachmentLogic.MaxFilesPerOperation).ToList();
        // Markdown files are imported whatever their size; the byte limit applies only to
        // attachments.
        var markdown = taken.Where(f => MarkdownImporter.IsMarkdownFile(f.Name))
            .Select(f => MarkdownImporter.FromBytes(f.Name, f.Data)).ToList();
        // Non-Markdown files over MaxAttachmentBytes are left out here, so they are counted as
        // skipped.
        var attachments = taken.Where(f => !MarkdownImporter.IsMarkdownFile(f.Name)
            && f.Data.LongLength <= TaskDetailAttachmentLogic.MaxAttachmentBytes).ToList();
        bool fillsNote = markdown.Count == 1 && noteIsEmpty;
        // Skipped is everything not placed. For example, if 12 files arrive, 10 are taken, 3 are
        // Markdown and 6 are attachments, Skipped is 12 - 3 - 6 = 3.
        return new TaskDropPlan(
            fillsNote ? markdown[0] : null,
            fillsNote ? [] : markdown,
            attachments,
            files.Count - markdown.Count - attachments.Count);
    }

    /// <summary>The message shown after the drop, e.g. "Subtasks created: 2, files skipped: 1".</summary>
    internal string Summary()
    {
        var parts = new List<string>();
        if (Note is not null) parts.Add(Language.DropNoteFilled(Note.Name));
        if (Subtasks.Count > 0) parts.Add(Language.DropSubtasksCreated(Subtasks.Count));
        if (Attachments.Count > 0) parts.Add(Language.DropFilesAttached(Attachments.Count));
        // The nothing-added message is added only when no part above applies; a skipped count can
        // still follow it.
        if (parts.Count == 0) parts.Add(Language.DropNothingAdded);
        if (Skipped > 0) parts.Add(Language.DropFilesSkipped(Skipped));
        return string.Join(", ", parts);
    }
}
