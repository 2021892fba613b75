using Avalonia.Layout;
using Lucide.Avalonia;
using Norrebex.UI.Services;

namespace Norrebex.UI.Views;

/// <summary>
/// The small file icon of an attachment row: the file kind's symbol at once, replaced by the
/// system's icon when the chosen provider has one.
/// </summary>
internal static class FileIconView
{
    private const double IconSize = 16;

    internal static ContentControl CreateHost(string fileName) => new()
    {
        Width = IconSize,
        Height = IconSize,
        VerticalAlignment = VerticalAlignment.Center,
        Content = new LucideIcon
        {
            Kind = LucideFileIconProvider.KindFor(fileName),
            Size = IconSize,
            Foreground = AppTheme.Brush("FgSecondary"),
        },
    };

    /// <summary>
    /// Asks <paramref name="provider"/> for the icon at the screen's pixel size; the symbol stays
    /// when it has none (the symbol set always) or fails. Attachments live in the database, so the
    /// name stands in for the path: the system icon comes from the extension alone. Rows call it
    /// and go on, so it catches everything itself.
    /// </summary>
    internal static async void LoadSystemIconAsync(ContentControl host, string fileName, IFileIconProvider provider, double renderScaling)
    {
        try
        {
            var pixels = (int)Math.Ceiling(IconSize * renderScaling);
            if (await provider.GetIconAsync(fileName, fileName, pixels) is { } image)
                host.Content = new Image { Source = image, Width = IconSize, Height = IconSize };
        }
        catch (Exception ex)
        {
            AppPaths.Log($"Loading the icon of {fileName} failed", ex);
        }
    }
}
