using Norrebex.UI.Services;

namespace Norrebex.UI.Views;

/// <summary>
/// A .md attachment shown rendered, read-only, in its own window: the same themed page the
/// compare view uses for notes, so links open only through <see cref="ExternalLinks"/>.
/// </summary>
internal sealed class MarkdownPreviewWindow : Window
{
    private readonly AvaloniaWebViewHost _host = new();

    internal MarkdownPreviewWindow(string name, string markdown)
    {
        Title = name;
        Width = 900;
        Height = 700;
        Background = AppTheme.Brush("BgSecondary");
        Content = _host.AsControl();

        _host.NavigateToString(TaskCompareLogic.BuildNotesPage(SafeMarkdownRenderer.ToHtml(markdown), TaskCompareView.NotesPageColors()));
        Closed += (_, _) => _host.Dispose();
    }
}
