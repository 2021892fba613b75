using Norrebex.UI.Services;

namespace Norrebex.UI.Views;

/// <summary>
/// One settled drag-and-drop of files onto the task list, decided from the OS paths
/// alone so the rules test with no platform in the loop.
/// </summary>
internal static class TaskListFileDrop
{
    /// <summary>
    /// Separates the .md files (kept, in the order given) from everything else (counted,
    /// never read). Keeping this count is what makes the toast's "N skipped" testable.
    /// </summary>
    internal static (IReadOnlyList<string> Files, int Skipped) Split(IEnumerable<string> paths)
    {
        var files = new List<string>();
        var skipped = 0;
        foreach (var path in paths)
        {
            // A null path is counted as skipped rather than throwing, so files plus skipped always
            // equals the paths given.
            if (path != null && MarkdownImporter.IsMarkdownFile(path))
                files.Add(path);
            else
                skipped++;
        }

        return (files, skipped);
    }

    /// <summary>
    /// Reads each file, dropping any that fail at that moment. A file deleted between the
    /// drop and the read is skipped rather than failing the whole drop.
    /// </summary>
    internal static List<ImportedMarkdown> ReadAll(IEnumerable<string> paths)
    {
        var imports = new List<ImportedMarkdown>();
        foreach (var path in paths)
        {
            try
            {
                // Only IO and access errors are swallowed; any other exception from Read aborts
                // the whole batch.
                imports.Add(MarkdownImporter.Read(path));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Skipped; read failures are not counted in the toast.
            }
        }

        return imports;
    }

    internal static string Summary(int created, int skipped)
    {
        // Zero created also covers an empty drop or one where every read failed, not only
        // non-markdown files.
        if (created == 0)
            return Language.DropOnlyMdFiles;
        var tasks = Language.DropTasksCreated(created);
        return skipped > 0
            ? tasks + ", " + Language.DropFilesSkipped(skipped)
            : tasks;
    }
}
