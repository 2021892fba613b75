namespace Norrebex.UI.Views;

/// <summary>How one line of a note compares between two saved versions.</summary>
internal enum NoteDiffKind
{
    Same,
    Added,
    Removed,
}

/// <summary>One line of the comparison shown in the task page's diff host.</summary>
internal readonly record struct NoteDiffLine(NoteDiffKind Kind, string Text);

/// <summary>
/// The line-by-line comparison of two versions of a note, as the history panel's diff shows it:
/// the note's text (not its markup), longest common subsequence first.
/// </summary>
internal static class NoteDiffLogic
{
    /// <summary>Above this many line pairs the comparison is not computed (too large to show).</summary>
    internal const long MaxLinePairs = 4_000_000;

    /// <summary>
    /// The lines of <paramref name="newHtml"/> against <paramref name="oldHtml"/> (null = nothing
    /// before, so every line is added), or null when the notes are too large to compare.
    /// </summary>
    internal static IReadOnlyList<NoteDiffLine>? Compare(string? oldHtml, string newHtml)
    {
        string[] before = Lines(oldHtml);
        string[] after = Lines(newHtml);
        if ((long)before.Length * after.Length > MaxLinePairs)
            return null;

        // common[i, j] = length of the longest common run of before[i..] and after[j..].
        var common = new int[before.Length + 1, after.Length + 1];
        for (int i = before.Length - 1; i >= 0; i--)
            for (int j = after.Length - 1; j >= 0; j--)
                common[i, j] = before[i] == after[j]
                    ? common[i + 1, j + 1] + 1
                    : Math.Max(common[i + 1, j], common[i, j + 1]);

        var lines = new List<NoteDiffLine>();
        int a = 0, b = 0;
        while (a < before.Length || b < after.Length)
        {
            if (a < before.Length && b < after.Length && before[a] == after[b])
            {
                lines.Add(new NoteDiffLine(NoteDiffKind.Same, before[a]));
                a++;
                b++;
            }
            // A removal is listed before the addition that replaces it.
            else if (b == after.Length || (a < before.Length && common[a + 1, b] >= common[a, b + 1]))
                lines.Add(new NoteDiffLine(NoteDiffKind.Removed, before[a++]));
            else
                lines.Add(new NoteDiffLine(NoteDiffKind.Added, after[b++]));
        }
        return lines;
    }

    private static string[] Lines(string? html)
    {
        string text = TaskRowPopovers.NoteExcerpt(html, int.MaxValue);
        return text.Length == 0 ? [] : text.Split('\n');
    }
}
