using System.Text.RegularExpressions;
using Markdig;

namespace Norrebex.UI.Services;

/// <summary>Markdown to note HTML that is safe to show in the editor.</summary>
internal static partial class SafeMarkdownRenderer
{
    /// <summary>
    /// Tables, task lists and the other common extensions; raw HTML in the Markdown is shown as
    /// text rather than passed through.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions()
        .DisableHtml()
        .Build();

    /// <summary>
    /// Renders <paramref name="markdown"/>, turns the editor's exported task links
    /// (<c>@Norrebex[name](project:P,task:T)</c>) back into task links, and sanitizes the result.
    /// </summary>
    internal static string ToHtml(string markdown)
    {
        var html = Markdown.ToHtml(markdown, Pipeline);
        // Markdig renders the link as "@Norrebex<a href=\"project:P,task:T\">"; the sanitizer would
        // drop that unknown scheme, so the task link is rebuilt first.
        html = TaskLink().Replace(html, m =>
            $"<a data-task-id=\"{m.Groups[2].Value}\" data-project-id=\"{m.Groups[1].Value}\">@{m.Groups[3].Value}</a>");
        return SafeHtmlSanitizer.SanitizeNoteHtml(html);
    }

    [GeneratedRegex(@"@Norrebex<a href=""project:(\d*),task:(\d+)"">(.*?)</a>", RegexOptions.Singleline | RegexOptions.NonBacktracking)]
    private static partial Regex TaskLink();
}
