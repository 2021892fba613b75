using Avalonia.Controls;
using Avalonia.Threading;
using System.Diagnostics;

namespace Norrebex.UI.Views;

/// <summary>
/// Wrapper around Avalonia's NativeWebView control for consistent cross-platform handling.
/// </summary>
/// <remarks>
/// Serves two contracts. The general view surface (document preview, chart renderer) takes
/// a URL or an inline HTML string. The embedded-editor surface is <see cref="AsControl"/>:
/// the native control hosted directly, because inline-editing geometry (viewport-relative
/// positioning, the editing caret) has no DOM parent to measure.
/// </remarks>
internal sealed class AvaloniaWebViewHost : IDisposable
{
    private readonly NativeWebView _webView;
    private readonly int? _trustedEditorPort;
    /// <summary>
    /// Recomputed on every navigation start, so trust never carries over from an earlier page to
    /// the next one.
    /// </summary>
    private bool _bridgeAllowedForCurrentPage;
    private bool _disposed;

    internal event EventHandler<string>? MessageReceived;
    internal event EventHandler? NavigationCompleted;
    internal event EventHandler? NavigationFailed;

    internal AvaloniaWebViewHost(int? trustedEditorPort = null)
    {
        _trustedEditorPort = trustedEditorPort;
        _webView = new NativeWebView();
        _webView.NavigationStarted += OnNavigationStarted;
        _webView.NavigationCompleted += OnNavigationCompleted;
        _webView.WebMessageReceived += OnWebMessageReceived;
        _webView.NewWindowRequested += OnNewWindowRequested;
    }

    /// <summary>
    /// The hosted native control, for embedders (the viewer tab's editor web view) that
    /// host it directly rather than through a WebViewHostView with its browser chrome.
    /// </summary>
    internal NativeWebView AsControl() => _webView;

    internal void NavigateTo(string url)
    {
        _webView.Navigate(new Uri(url));
    }

    internal void NavigateToString(string html)
    {
        _webView.NavigateToString(html);
    }

    internal Task<string?> ExecuteScriptAsync(string script)
    {
        return _webView.InvokeScript(script);
    }

    private void OnNavigationStarted(object? sender, WebViewNavigationStartingEventArgs e)
    {
        // Every navigation goes through the ExternalLinks broker first; the trust check below runs
        // only for navigations it lets through.
        var decision = ExternalLinks.DecideNavigation(e.Request, _trustedEditorPort);
        if (decision.Cancel)
        {
            // Cancel before Avalonia has had any chance to navigate or open the browser. For
            // https/mailto this prevents a platform-default window/tab from briefly appearing;
            // for unsupported schemes it leaves the document exactly where it is.
            e.Cancel = true;
            OpenExternally(decision.Open);
            return;
        }

        // Only the local editor document is trusted to speak the Avalonia-to-page bridge.
        // External documents can navigate, but cannot post arbitrary native commands.
        _bridgeAllowedForCurrentPage = IsTrustedEditorUri(e.Request, _trustedEditorPort);
    }

    /// <summary>
    /// Static because it touches no instance state; new-window requests never open inside the app
    /// and at most go to the OS handler.
    /// </summary>
    private static void OnNewWindowRequested(object? sender, WebViewNewWindowRequestedEventArgs e)
    {
        // Marking it handled stops the platform from opening its own window even when Launchable
        // returns null and nothing opens.
        e.Handled = true;
        OpenExternally(ExternalLinks.Launchable(e.Request));
    }

    private void OnNavigationCompleted(object? sender, WebViewNavigationCompletedEventArgs e)
    {
        var uri = e.Request?.ToString() ?? string.Empty;
        // Ignore empty navigation events and about:blank
        if (string.IsNullOrEmpty(uri) || uri == "about:blank") return;

        if (e.IsSuccess)
        {
            // Defer dispatch so UI updates happen after the control has fully stabilized.
            Dispatcher.UIThread.Post(() => NavigationCompleted?.Invoke(this, EventArgs.Empty));
        }
        else
        {
            Dispatcher.UIThread.Post(() => NavigationFailed?.Invoke(this, EventArgs.Empty));
        }
    }

    private void OnWebMessageReceived(object? sender, WebMessageReceivedEventArgs e)
    {
        var message = e.Body ?? string.Empty;

        // A custom-scheme open-link request reaches the host only through this message
        // channel. The ExternalLinks broker still decides what may open.
        var linkToOpen = ExternalLinks.TryParseOpenLinkMessage(message);
        // Open-link messages are honoured from any page, trusted or not, since the broker alone
        // decides what opens.
        if (linkToOpen is not null)
        {
            OpenExternally(linkToOpen);
            return;
        }

        // Messages from a page that is not the local editor are dropped here and never reach
        // MessageReceived.
        if (!_bridgeAllowedForCurrentPage) return;

        Dispatcher.UIThread.Post(() => MessageReceived?.Invoke(this, message));
    }

    /// <summary>
    /// Trust needs all of: a configured port, plain http, that exact port, and host 127.0.0.1.
    /// "localhost", another loopback address or https all fail.
    /// </summary>
    internal static bool IsTrustedEditorUri(Uri? uri, int? trustedEditorPort)
    {
        if (!trustedEditorPort.HasValue || uri is null)
            return false;
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
            return false;
        if (uri.Port != trustedEditorPort.Value)
            return false;
        return string.Equals(uri.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase);
    }

    private static void OpenExternally(Uri? uri)
    {
        if (uri is null)
            return;
        try
        {
            // ProcessStartInfo.UseShellExecute hands the URI to the OS handler: mailto opens
            // the user's configured mail client, web links the default browser.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
            // Unlaunchable URI (no mail client, no browser): nothing opens.
        }
    }

    internal void Dispose() => DisposeCore();
    void IDisposable.Dispose() => DisposeCore();

    private void DisposeCore()
    {
        // The guard makes a second Dispose a no-op, whether it comes through the internal method
        // or the interface.
        if (_disposed)
            return;
        _disposed = true;

        // Only the event handlers are detached; the NativeWebView itself stays with whichever
        // embedder hosts it.
        _webView.NavigationStarted -= OnNavigationStarted;
        _webView.NavigationCompleted -= OnNavigationCompleted;
        _webView.WebMessageReceived -= OnWebMessageReceived;
        _webView.NewWindowRequested -= OnNewWindowRequested;
    }
}
