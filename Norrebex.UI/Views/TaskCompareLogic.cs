using System.Globalization;
using System.Net;
using System.Text.Json;
using Norrebex.Core.Models;
using Norrebex.UI.Services;
using Norrebex.UI.ViewModels;

namespace Norrebex.UI.Views;

/// <summary>
/// Pure decision logic for <see cref="TaskCompareView"/>. The view talks to a running
/// web view, which can't be exercised from unit tests, so every decision the view
/// makes lives here as a deterministic static function instead. Nothing in
/// here touches an Avalonia control or a database.
/// </summary>
internal static class TaskCompareLogic
{
    // A readable card minimum. Below this the columns scroll horizontally rather than
    // getting ever narrower.
    internal const double MinColumnWidth = 380;

    /// <summary>
    /// Floor for a compared task's column height, so that with several columns the
    /// slot never shrinks below what a column's header, dropdown row and panels need.
    /// </summary>
    internal const double MinColumnHeight = 320;

    /// <summary>
    /// Injected after the document body: it sets the document element's scrollTop
    /// from a 0–1 scroll fraction so columns with different notes lengths stay
    /// roughly at the same relative position, reports the page's own scroll
    /// fraction back to C#, and suppresses echo-reporting for 150ms after every
    /// programmatic set.
    /// </summary>
    private const string ScrollSyncScript = """
<script>
(function () {
  var suppressUntil = 0;
  window.__setScrollFrac = function (frac) {
    suppressUntil = Date.now() + 150;
    var doc = document.documentElement;
    var max = doc.scrollHeight - doc.clientHeight;
    doc.scrollTop = Math.max(0, max * frac);
  };
  window.addEventListener('scroll', function () {
    if (Date.now() < suppressUntil) return;
    if (typeof invokeCSharpAction !== 'function') return;
    var doc = document.documentElement;
    var max = doc.scrollHeight - doc.clientHeight;
    var frac = max > 0 ? doc.scrollTop / max : 0;
    invokeCSharpAction(JSON.stringify({ type: 'compareScroll', frac: frac }));
  }, { passive: true });
})();
</script>
""";

    /// <summary>
    /// Extracts just the ProseMirror HTML from a task's stored <c>Notes</c>
    /// JSON (<c>{"content":{...},"html":"&lt;p&gt;..."}</c>), sanitized for re-rendering
    /// in a read-only web view.
    /// </summary>
    internal static string ExtractSanitizedNotesHtml(string? notesJson)
    {
        var raw = ExtractRawNotesHtml(notesJson);
        // Empty extraction skips the sanitizer and returns "", which BuildNotesPage turns into the
        // "No notes" placeholder.
        return raw.Length == 0 ? raw : SafeHtmlSanitizer.SanitizeNoteHtml(raw);
    }

    /// <summary>
    /// The raw ProseMirror HTML out of a task's stored <c>Notes</c> JSON, without
    /// sanitizing. Text that isn't valid JSON is returned as it is.
    /// </summary>
    internal static string ExtractRawNotesHtml(string? notesJson)
    {
        if (string.IsNullOrWhiteSpace(notesJson))
        {
            return "";
        }

        try
        {
            using var doc = JsonDocument.Parse(notesJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return "";
            }

            // A missing "html" property or a non-string value (null, number, object) yields "", so
            // GetString can't return null here.
            return !doc.RootElement.TryGetProperty("html", out var html) || html.ValueKind != JsonValueKind.String
                ? ""
                : html.GetString()!;
        }
        catch (JsonException)
        {
            // Text that isn't valid JSON is treated as the HTML itself, so it still goes through
            // the sanitizer in ExtractSanitizedNotesHtml; a JSON value that isn't an object yields
            // "" instead.
            return notesJson;
        }
    }

    /// <summary>
    /// Parses a single <c>{type:'compareScroll', frac:0–1}</c> webview-&gt;C# message;
    /// returns null for anything else (wrong type, non-numeric frac, malformed JSON)
    /// so the caller simply ignores stray messages. The fraction is clamped to 0–1.
    /// </summary>
    internal static double? TryParseScrollFraction(string? messageBody)
    {
        if (string.IsNullOrWhiteSpace(messageBody))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(messageBody);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Both checks must pass: a wrong or missing "type" rejects the message before "frac"
            // is read, so other webview messages never move the scroll position.
            return !doc.RootElement.TryGetProperty("type", out var type) ||
                   type.ValueKind != JsonValueKind.String ||
                   type.GetString() != "compareScroll"
                ? (double?)null
                : !doc.RootElement.TryGetProperty("frac", out var frac) ||
                  frac.ValueKind != JsonValueKind.Number ||
                  !frac.TryGetDouble(out var value)
                ? (double?)null
                : Math.Clamp(value, 0d, 1d);
        }
        catch (JsonException)
        {
            // Malformed JSON is dropped like any other stray message rather than surfacing as an
            // exception from the message handler.
            return null;
        }
    }

    /// <summary>
    /// The task's children for the column's dropdown, or an empty
    /// list if <paramref name="taskId"/> isn't in the tree (e.g. deleted since the
    /// tree was built). Reuses <see cref="TaskDetailTreeLogic.FindTaskById"/>.
    /// </summary>
    internal static List<TaskViewModel> ResolveChildrenForDropdown(IReadOnlyList<TaskViewModel> allTasks, int taskId)
        => TaskDetailTreeLogic.FindTaskById(allTasks, taskId)?.Children.ToList() ?? [];

    /// <summary>
    /// Builds thumbnail summaries from full attachment rows. <see cref="Attachment.Data"/>
    /// is deliberately null on every returned item — compare only needs the metadata
    /// (filename, size, type, date), never the blob bytes.
    /// </summary>
    internal static List<Attachment> BuildAttachmentSummaries(IReadOnlyList<Attachment> attachments) =>
        attachments.Select(a => new Attachment
        {
            Id = a.Id,
            ParentType = a.ParentType,
            ParentId = a.ParentId,
            Filename = a.Filename,
            FileSize = a.FileSize,
            MimeType = a.MimeType,
            CreatedDate = a.CreatedDate
        }).ToList();

    /// <summary>
    /// Column width/height for a given viewport and column count. The columns share
    /// the width minus the margins and spacing equally, but never get narrower than
    /// <see cref="MinColumnWidth"/>; the height is the viewport height minus the
    /// vertical margin, with <see cref="MinColumnHeight"/> as a floor.
    /// </summary>
    internal static ColumnSize ComputeColumnSize(
        double viewportWidth, double viewportHeight, int columnCount,
        double horizontalMargin, double verticalMargin, double spacing)
    {
        // A count of zero or below is treated as one column, which keeps the division and the
        // spacing term non-negative.
        var n = Math.Max(1, columnCount);
        // Example: viewport 1200, margin 40, spacing 20, 3 columns gives (1200 - 40 - 40) / 3 ≈
        // 373.3, below 380, so width becomes 380 and the row scrolls.
        var equalWidth = (viewportWidth - horizontalMargin - spacing * (n - 1)) / n;
        var width = Math.Max(MinColumnWidth, equalWidth);
        // The height floor applies regardless of width, so a short viewport makes the column
        // taller than the visible area.
        var height = Math.Max(MinColumnHeight, viewportHeight - verticalMargin);
        // ScrollsHorizontally compares the unclamped width, so it is true exactly when the floor
        // at MinColumnWidth was applied.
        return new(width, height, ScrollsHorizontally: equalWidth < MinColumnWidth);
    }

    /// <summary>
    /// Padding for one column in a row: the outer side of the first and last column
    /// gets the full gap, every side between two columns gets half of it, so the gaps
    /// stay even across the row.
    /// </summary>
    internal static HorizontalPadding ComputeColumnPadding(int index, int count, double full)
    {
        // Example: full 16 with 3 columns gives (16,8), (8,8), (8,16); neighbours' halves add up
        // to 16 between columns. A single column gets (16,16).
        var half = full / 2;
        return new(
            index <= 0 ? full : half,
            index >= count - 1 ? full : half);
    }

    /// <summary>A computed column rectangle.</summary>
    /// <param name="Width">Pixel width.</param>
    /// <param name="Height">Pixel height.</param>
    /// <param name="ScrollsHorizontally">True when the viewport can't fit the minimum width at once.</param>
    internal readonly record struct ColumnSize(double Width, double Height, bool ScrollsHorizontally);

    /// <summary>Left/right padding of one column within a (possibly scrolled) row.</summary>
    /// <param name="Left">Left padding thickness.</param>
    /// <param name="Right">Right padding thickness.</param>
    internal readonly record struct HorizontalPadding(double Left, double Right);

    internal static string FormatDate(DateTime date) =>
        date.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <returns>"Label (N)".</returns>
    internal static string SectionTitle(string label, int count) => $"{label} ({count})";

    /// <summary>
    /// Sanitized notes rendered in a minimal read-only page; an empty/null
    /// <paramref name="sanitizedBodyHtml"/> (no Notes document at all) falls back to a
    /// "No notes" placeholder rather than a blank page. The palette comes from
    /// <paramref name="c"/>.
    /// Links and attachment drops are app-owned here too, the same as the task page's
    /// editor (<see cref="Norrebex.UI.Services.ExternalLinks.ReadOnlyPageScript"/>,
    /// <see cref="FileDropScript.PageScript(bool)"/>).
    /// </summary>
    internal static string BuildNotesPage(string? sanitizedBodyHtml, NotesPageColors c)
    {
        // Only an empty or whitespace body gets the placeholder; the label is HTML-encoded because
        // it is inserted into markup, while the sanitized body is inserted as-is.
        var body = string.IsNullOrWhiteSpace(sanitizedBodyHtml)
            ? $"<p style=\"color:{c.FgMuted};font-style:italic\">{WebUtility.HtmlEncode(Language.CompareNoNotes)}</p>"
            : sanitizedBodyHtml;

        // The double braces escape the interpolated string so the output is the literal CSS
        // ":root{--file-drop-color:...}".
        var css = $":root{{--file-drop-color:{c.Accent}}}" +
                  "body{font-family:system-ui,sans-serif;background:" + c.Bg + ";color:" + c.Fg +
                  ";padding:12px 16px;line-height:1.6;margin:0;overflow-y:auto;word-wrap:break-word}" +
                  "h1,h2,h3{color:" + c.Fg + "}" +
                  "pre{background:" + c.Card + ";padding:12px;border-radius:4px;overflow:auto}" +
                  "code{background:" + c.Card + ";padding:2px 4px;border-radius:2px}" +
                  "table{border-collapse:collapse;width:100%}th,td{border:1px solid " + c.Border + ";padding:6px 10px}" +
                  "th{background:" + c.Card + "}" +
                  "blockquote{border-left:3px solid " + c.Accent + ";margin:0;padding-left:16px;color:" + c.FgMuted + "}" +
                  "img{max-width:100%}";

        return $"<!DOCTYPE html><html><head><meta charset=\"UTF-8\"><style>{css}</style></head>" +
               $"<body>{body}{ScrollSyncScript}{ExternalLinks.ReadOnlyPageScript(Language.EditorLinkOpenHint)}{FileDropScript.PageScript(true)}</body></html>";
    }

    /// <summary>The theme-dependent inputs <see cref="BuildNotesPage"/> needs.</summary>
    /// <param name="Bg">Background color.</param>
    /// <param name="Fg">Foreground color.</param>
    /// <param name="Card">Card color.</param>
    /// <param name="Border">Border color.</param>
    /// <param name="Accent">Accent color.</param>
    /// <param name="FgMuted">Muted foreground color.</param>
    internal readonly record struct NotesPageColors(
        string Bg, string Fg, string Card, string Border, string Accent, string FgMuted);

    /// <summary>
    /// Adds or removes a task from the selection (plain checkbox click).
    /// </summary>
    internal static void ToggleSelected(HashSet<int> selected, int taskId)
    {
        // Remove returns false when the id wasn't present, so a single lookup decides between
        // remove and add.
        if (!selected.Remove(taskId))
        {
            selected.Add(taskId);
        }
    }

    /// <summary>
    /// Checkbox toggle with the current task included as the baseline when the
    /// selection is still empty.
    /// </summary>
    /// <remarks>
    /// Seeding the current task first makes "current + the task you clicked" the
    /// natural reading of that one click.
    /// </remarks>
    internal static void ToggleWithImplicitCurrent(HashSet<int> selected, int? currentTaskId, int taskId)
    {
        // The current task is seeded only when nothing is selected and the click is on a different
        // task; clicking the current task itself then just selects it alone.
        if (selected.Count == 0 && currentTaskId is { } current && current != taskId)
        {
            selected.Add(current);
        }

        ToggleSelected(selected, taskId);
    }

    /// <summary>
    /// The inclusive run between two tasks in <paramref name="visibleOrder"/> (the
    /// rows in on-screen order) for a shift-click range selection. Falls back to just
    /// <paramref name="clickedId"/> when there is no anchor or either id is missing
    /// from the order, so a stale anchor does something sensible rather than nothing.
    /// </summary>
    internal static HashSet<int> ComputeShiftRangeSelection(
        IReadOnlyList<int> visibleOrder, int? anchorId, int clickedId)
    {
        // With no anchor the click starts a fresh one-item selection instead of extending from
        // anything.
        if (anchorId is not { } anchor)
        {
            return [clickedId];
        }

        var from = IndexOfId(visibleOrder, anchor);
        var to = IndexOfId(visibleOrder, clickedId);
        // An anchor no longer in the visible rows (filtered or deleted) also falls back to the
        // clicked row alone.
        if (from < 0 || to < 0)
        {
            return [clickedId];
        }

        // Ordering the two indexes lets the range work whether the click is above or below the
        // anchor; the anchor and clicked rows are both included.
        var lo = Math.Min(from, to);
        var hi = Math.Max(from, to);
        var set = new HashSet<int>();
        // Example: order [5,9,2,7], anchor 7, click 9 gives indexes 3 and 1, so ids 9, 2 and 7 are
        // selected.
        foreach (var id in visibleOrder.Skip(lo).Take(hi - lo + 1))
        {
            set.Add(id);
        }

        return set;
    }

    /// <summary>
    /// Returns the first match and -1 when absent; a duplicate id in the order resolves to its
    /// earliest position.
    /// </summary>
    private static int IndexOfId(IReadOnlyList<int> ids, int id)
    {
        for (var i = 0; i < ids.Count; i++)
        {
            if (ids[i] == id)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// With an empty selection only the current-task row shows its "current task"
    /// highlight; once at least one task is checked, highlight is carried by the
    /// selection alone.
    /// </summary>
    internal static bool IsRowHighlighted(bool isCurrent, bool isSelected, int selectedCount)
        => selectedCount < 1 ? isCurrent : isSelected;

    /// <summary>Compare needs at least two tasks on screen.</summary>
    internal static bool CanCompare(int selectedCount) => selectedCount >= 2;
}
