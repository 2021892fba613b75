/*
 * Static, stateless helpers for a task detail view: counting and searching a recursive task tree,
 * building delete-confirmation text, walking parent ids to an ancestor chain, finding where a
 * folder's rows end in a flat list, and formatting or stepping inline search matches.
 */
using Norrebex.UI.ViewModels;

namespace Norrebex.UI.Views;

internal static class TaskDetailTreeLogic
{
    /// <summary>
    /// Counts tasks at every depth, depth-first; a root with two children, one having a child,
    /// gives 4.
    /// </summary>
    internal static int CountAllTasks(IReadOnlyList<TaskViewModel> tasks)
    {
        int count = 0;
        foreach (var t in tasks)
        {
            count++;
            count += CountAllTasks(t.Children);
        }
        return count;
    }

    internal static string GetDeleteTaskMessage(bool isTopLevel, int rootTaskCount, string taskName, string lastTaskMessage, string confirmDeletePrefix)
    {
        if (isTopLevel && rootTaskCount == 1)
        {
            return lastTaskMessage;
        }
        return confirmDeletePrefix + " \"" + taskName + "\"?";
    }

    /// <summary>
    /// Returns ancestors root first; the visited set stops a cycle of parent ids, and a parent that
    /// fails to load ends the walk early.
    /// </summary>
    internal static List<T> LoadAncestorPath<T>(T task, Func<T, int?> getParentId, Func<int, T?> loadTask) where T : class
    {
        var ancestors = new List<T>();
        int? parentId = getParentId(task);
        var visited = new HashSet<int>();
        while (parentId.HasValue && visited.Add(parentId.Value))
        {
            var parent = loadTask(parentId.Value);
            if (parent == null)
            {
                break;
            }

            ancestors.Insert(0, parent);
            parentId = getParentId(parent);
        }

        return ancestors;
    }

    internal static string FormatInlineSearchCount(string searchText, int matchCount, int matchIndex, string noResultsText)
    {
        if (matchCount != 0)
        {
            // Clamping keeps a stale index in range, so index 7 with 3 matches shows "3 / 3".
            int clamped = Math.Clamp(matchIndex, 0, matchCount - 1);
            return $"{clamped + 1} / {matchCount}";
        }

        return string.IsNullOrEmpty(searchText) ? "" : noResultsText;
    }

    internal static string? NormalizeHighlightTerm(string term)
        => string.IsNullOrEmpty(term) ? null : term;

    internal static TaskViewModel? FindTaskById(IReadOnlyList<TaskViewModel> tasks, int id)
    {
        foreach (var task in tasks)
        {
            if (task.Id == id)
            {
                return task;
            }

            var child = FindTaskById(task.Children, id);
            if (child != null)
            {
                return child;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the exclusive end of the folder's descendants, the first later row not deeper than
    /// the folder.
    /// </summary>
    internal static int EndOfFolderBlock(IReadOnlyList<TaskTreeRow> rows, int folderRowIndex)
    {
        int depth = rows[folderRowIndex].LogicalDepth;
        int j = folderRowIndex + 1;
        while (j < rows.Count && rows[j].LogicalDepth > depth)
        {
            j++;
        }

        return j;
    }

    internal static int? MoveInlineSearchMatch(int currentIndex, int matchCount, int delta)
    {
        if (matchCount <= 0)
        {
            return null;
        }

        // Adding matchCount before the second modulo keeps negative steps in range: index 0, delta
        // -1, count 3 gives 2, the last match.
        return ((currentIndex + delta) % matchCount + matchCount) % matchCount;
    }

    internal static bool EffectiveWholeWord(bool wholeWordToggled, bool regexActive)
        => wholeWordToggled && !regexActive;

    internal static bool CanReplaceAll(string searchText, int matchCount, bool regexError)
        => !string.IsNullOrEmpty(searchText) && matchCount > 0 && !regexError;
}
