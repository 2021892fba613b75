using System.Net;
using System.Text.RegularExpressions;
using Norrebex.Core.Models;
using Norrebex.Core.Services;
using Norrebex.UI.ViewModels;

namespace Norrebex.UI.Views;

/// <summary>
/// The task-properties dialog's data: one load and one merge of edited fields,
/// so both can be tested without a view.
/// </summary>
internal static partial class TaskPropertiesLogic
{
    internal static TaskPropertiesInfo Load(ProjectService projects, TaskViewModel task, TaskType? parentType, DateTime now, TimeZoneInfo? zone = null)
    {
        var history = projects.StatusHistory;
        var episodes = history.GetEpisodes(task.Id);
        // Only an open episode for the task's current status counts; an open episode left over
        // from an earlier status gives null here.
        var open = episodes.FirstOrDefault(e => e.IsOpen && e.Status == task.Status);
        return new TaskPropertiesInfo(
            task.Name, task.EffectiveStatus, task.CreatedDate, task.LastUpdate,
            projects.GetProjectLabelsContaining(task.Id),
            RelatedTasks(projects, task.Id),
            open,
            TaskHistoryLogic.BuildTimeline(task.CreatedDate, task.Status, history.GetChanges(task.Id), episodes, now, zone),
            TaskHistoryLogic.BlockerCountLabel(episodes),
            StatusSignalLogic.ShouldShow(task.TaskType, task.Children.Count, parentType, task.Status, open));
    }

    /// <summary>
    /// The edited fields over the stored ones: a blank value removes the key.
    /// </summary>
    internal static Dictionary<string, string> MergeFields(IReadOnlyDictionary<string, string> stored, IEnumerable<KeyValuePair<string, string>> edited)
    {
        // Works on a copy, so the caller's stored dictionary is never changed, and keys not edited
        // keep their stored values.
        var result = stored.ToDictionary(f => f.Key, f => f.Value);
        foreach (var (key, row) in edited)
        {
            // When normalization yields null the key is removed rather than stored empty; removing
            // a key that is not there does nothing.
            if (DialogInputLogic.NormalizeOptionalText(row) is { } value)
                result[key] = value;
            else
                result.Remove(key);
        }
        return result;
    }

    // Batches the name lookup for one query; nameless targets and the task
    // itself are dropped.
    static List<string> RelatedTasks(ProjectService projects, int taskId)
    {
        // Self-links are dropped before the lookup, so the task never lists itself.
        var links = ExtractTaskLinks(projects.GetTaskNotes(taskId)).Where(l => l.Id != taskId).ToList();
        var names = projects.GetTaskNames(links.Select(l => l.Id).ToList());
        // The link's own text stands in when the lookup has no name for an id; if both are empty
        // the entry is dropped.
        return links.Select(l => names.GetValueOrDefault(l.Id, l.Name)).Where(n => n.Length > 0).ToList();
    }

    // Task links in the notes HTML, matched by their data-task-id attribute and
    // reduced to the link's display text. Deduplicated by target.
    internal static List<(int Id, string Name)> ExtractTaskLinks(string? notesHtml)
    {
        var links = new List<(int, string)>();
        if (string.IsNullOrEmpty(notesHtml))
            return links;

        var seen = new HashSet<int>();
        foreach (Match m in TaskLink().Matches(notesHtml))
        {
            // Digit runs too long for an int are skipped, and for repeated targets only the first
            // link's text is kept.
            if (!int.TryParse(m.Groups[1].Value, out var id) || !seen.Add(id))
                continue;
            // Tags are stripped before decoding, so an escaped "&lt;b&gt;" in the text stays as
            // literal text instead of being removed as a tag.
            links.Add((id, WebUtility.HtmlDecode(Tag().Replace(m.Groups[2].Value, "")).Trim()));
        }
        return links;
    }

    /// <summary>
    /// NonBacktracking keeps matching linear on large notes; the lazy group ends at the first
    /// closing anchor, and Singleline lets link text span lines.
    /// </summary>
    [GeneratedRegex(@"<a\b[^>]*\bdata-task-id\s*=\s*""(\d+)""[^>]*>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.NonBacktracking)]
    private static partial Regex TaskLink();
    [GeneratedRegex(@"<[^>]+>", RegexOptions.NonBacktracking)]
    private static partial Regex Tag();
}
