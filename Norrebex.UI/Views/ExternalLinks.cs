using System.Text.Json;
using System.Text.Json.Nodes;

namespace Norrebex.UI.Views;

/// <summary>What to do with a navigation a web view is about to make.</summary>
/// <param name="Cancel">True when the web view must stay on its page.</param>
/// <param name="Open">What to hand to the system instead, or null for nothing.</param>
internal readonly record struct LinkDecision(bool Cancel, Uri? Open);

/// <summary>
/// The one broker for links in the app's web views: the local editor page and in-memory pages
/// stay, web and mail links go to the system's handler, anything else opens nowhere.
/// </summary>
internal static class ExternalLinks
{
    private const string OpenLinkType = "open-link";

    /// <summary>
    /// A navigation to the trusted editor page or to an in-memory page (about:) goes ahead; any
    /// other is cancelled and, when <see cref="Launchable"/> allows it, opened by the system.
    /// </summary>
    internal static LinkDecision DecideNavigation(Uri? request, int? trustedEditorPort)
    {
        // Nothing to judge: the web view reports no address for some internal loads.
        if (request is null || !request.IsAbsoluteUri)
            return new LinkDecision(false, null);
        if (string.Equals(request.Scheme, "about", StringComparison.OrdinalIgnoreCase)
            || AvaloniaWebViewHost.IsTrustedEditorUri(request, trustedEditorPort))
            return new LinkDecision(false, null);
        return new LinkDecision(true, Launchable(request));
    }

    /// <summary>The link itself when the system may open it (http, https, mailto), else null.</summary>
    internal static Uri? Launchable(Uri? uri)
    {
        if (uri is null || !uri.IsAbsoluteUri)
            return null;
        return uri.Scheme.ToLowerInvariant() is "http" or "https" or "mailto" ? uri : null;
    }

    /// <summary>
    /// The launchable address of a page's <c>{"type":"open-link","url":...}</c> message (what
    /// a Ctrl+click on a link posts), or null for any other message.
    /// </summary>
    internal static Uri? TryParseOpenLinkMessage(string? message)
    {
        // Every bridge message passes here, so big note saves are not parsed twice.
        if (string.IsNullOrEmpty(message) || !message.Contains(OpenLinkType, StringComparison.Ordinal))
            return null;
        try
        {
            var node = JsonNode.Parse(message);
            if (node is not JsonObject || node["type"]?.GetValue<string>() != OpenLinkType)
                return null;
            return Uri.TryCreate(node["url"]?.GetValue<string>(), UriKind.Absolute, out var uri) ? Launchable(uri) : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Script for a read-only page (compared notes, Markdown preview): links show
    /// <paramref name="hint"/>, a plain click stays on the page and a Ctrl+click posts open-link,
    /// so the page never navigates itself.
    /// </summary>
    internal static string ReadOnlyPageScript(string hint) => $$"""
<script>
(function () {
  var hint = {{JsonSerializer.Serialize(hint)}};
  function link(e) { return e.target && e.target.closest ? e.target.closest('a[href]') : null; }
  document.addEventListener('mouseover', function (e) { var a = link(e); if (a && !a.title) a.title = hint; });
  document.addEventListener('click', function (e) {
    var a = link(e);
    if (!a) return;
    e.preventDefault();
    if ((e.ctrlKey || e.metaKey) && typeof invokeCSharpAction === 'function')
      invokeCSharpAction(JSON.stringify({ type: 'open-link', url: a.href }));
  }, true);
})();
</script>
""";
}
