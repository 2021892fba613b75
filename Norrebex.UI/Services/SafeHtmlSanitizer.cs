using Ganss.Xss;

namespace Norrebex.UI.Services;

/// <summary>
/// Cleans note HTML before a web view shows it. The editor page may speak to the host, so no
/// script, event handler or script URL may reach it from a note, an import or a Markdown file.
/// </summary>
internal static class SafeHtmlSanitizer
{
    /// <summary>
    /// The package's defaults (no scripts, handlers, frames or styles that run code), plus what a
    /// note holds: data-* attributes (task links, highlights) and data: images, inline or as blob
    /// references, and mailto links. Forms go, with what they hold: a click on their button would
    /// navigate the page, where only a Ctrl+click on a link may open anything. Configured once;
    /// Sanitize is safe to call from any thread.
    /// </summary>
    private static readonly HtmlSanitizer Sanitizer = Create();

    private static HtmlSanitizer Create()
    {
        var sanitizer = new HtmlSanitizer { AllowDataAttributes = true };
        sanitizer.AllowedSchemes.Add("data");
        sanitizer.AllowedSchemes.Add("mailto");
        sanitizer.AllowedTags.Remove("form");
        return sanitizer;
    }

    internal static string SanitizeNoteHtml(string html) => Sanitizer.Sanitize(html);
}
