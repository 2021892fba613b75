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

        var colors = new TaskCompareLogic.NotesPageColors(
            CssColor("BgSecondary"), CssColor("FgPrimary"), CssColor("BgCard"),
            CssColor("BorderSubtle"), CssColor("AccentBlue"), CssColor("FgMuted"));
        _host.NavigateToString(TaskCompareLogic.BuildNotesPage(SafeMarkdownRenderer.ToHtml(markdown), colors));
        Closed += (_, _) => _host.Dispose();
    }

    private static string CssColor(string key)
    {
        var c = AppTheme.Color(key);
        return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    }
}
