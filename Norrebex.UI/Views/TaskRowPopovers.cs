using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Norrebex.UI.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norrebex.UI.Views;

/// <summary>
/// Task-notes popover: the toggle handler, its content builder, and the
/// notes-HTML → plain-text <see cref="NoteExcerpt"/> converter.
/// </summary>
internal static partial class TaskRowPopovers
{
    // Popover body cap, so a long note pays only for a few visible lines.
    internal const int ExcerptLength = 280;

    [GeneratedRegex(@"<br\s*/?>|</(p|div|h[1-6]|li|blockquote|pre|tr|table|ul|ol)>", RegexOptions.IgnoreCase)]
    private static partial Regex LineEnd();
    [GeneratedRegex("<[^>]*>")]
    private static partial Regex Tag();
    /// <summary>
    /// Non-breaking, zero-width and byte-order-mark characters collapse to one space along with
    /// ordinary blanks.
    /// </summary>
    [GeneratedRegex("[ \\t\u00A0\u200B\uFEFF]+")]
    private static partial Regex Spaces();

    /// <summary>
    /// ProseMirror HTML → plain text for the inline excerpt. Handles the HTML as the
    /// editor writes it (<c>&lt;br&gt;</c>, block elements, nbsp, &amp;quot;). Not a
    /// general sanitizer — the output is rendered as text, never as HTML.
    /// </summary>
    internal static string NoteExcerpt(string? html, int maxLength = ExcerptLength)
    {
        if (string.IsNullOrEmpty(html))
            return "";
        // The order matters. Line-ending tags become newlines before all tags are stripped, and
        // decoding comes last, so escaped angle brackets in the text survive as characters.
        var lines = WebUtility.HtmlDecode(Tag().Replace(LineEnd().Replace(html, "\n"), ""))
            .Split('\n')
            .Select(l => Spaces().Replace(l, " ").Trim())
            .Where(l => l.Length > 0);
        var text = string.Join("\n", lines);
        if (text.Length <= maxLength)
            return text;
        // Searches backwards from index maxLength for the last break. With the default 280 and a
        // space at 275, the result is 275 characters plus the ellipsis. With no break after index
        // 0 the text is cut hard at maxLength.
        var cut = text.LastIndexOfAny([' ', '\n'], maxLength);
        return new StringBuilder(text, 0, cut > 0 ? cut : maxLength, maxLength + 1).Append('…').ToString();
    }

    internal static void ToggleNote(Control anchor, DateTime lastEditedUtc, Func<string?> notesHtml, Action openNote)
    {
        // A second click on the same anchor only closes the popover, and the notes are read only
        // when it opens.
        if (InfoPopover.CloseIfOpenOn(anchor))
            return;
        InfoPopover.Open(anchor, Language.NotePopoverTitle, NoteContent(lastEditedUtc, NoteExcerpt(notesHtml())), Language.OpenNote, openNote);
    }

    internal static StackPanel NoteContent(DateTime lastEditedUtc, string excerpt) => new()
    {
        Spacing = 6,
        Margin = new Thickness(6, 0, 6, 4),
        Children =
        {
            new TextBlock
            {
                // The stored UTC time is shown in the local zone.
                Text = Language.NoteLastEdited(lastEditedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm")),
                FontSize = 11,
                Foreground = AppTheme.Brush("FgMuted"),
            },
            new TextBlock
            {
                Text = excerpt.Length > 0 ? excerpt : Language.NoteNoText,
                FontSize = 12,
                FontStyle = excerpt.Length > 0 ? FontStyle.Normal : FontStyle.Italic,
                Foreground = AppTheme.Brush(excerpt.Length > 0 ? "FgPrimary" : "FgMuted"),
                TextWrapping = TextWrapping.Wrap,
            },
        },
    };
}
