using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Norrebex.Core.Models;

namespace Norrebex.UI.Views;

/// <summary>Border/background theme-resource keys for an NorrebexStatus; any status
/// without its own colors falls back to the plain card keys.</summary>
internal readonly record struct StatusBrushKeys(string BackgroundKey, string BorderKey)
{
    /// <summary>
    /// Any status without a case here, including None and any added later, silently gets the plain
    /// card colours.
    /// </summary>
    internal static StatusBrushKeys For(NorrebexStatus status) => status switch
    {
        NorrebexStatus.Idle => new StatusBrushKeys("NorrebexGreenBg", "NorrebexGreenBorder"),
        NorrebexStatus.Working => new StatusBrushKeys("NorrebexOrangeBg", "NorrebexOrangeBorder"),
        NorrebexStatus.Problem => new StatusBrushKeys("NorrebexRedBg", "NorrebexRedBorder"),
        _ => new StatusBrushKeys("BgCard", "BorderSubtle"),
    };
}

/// <summary>Single home for coloring an already-created status dot.
/// <c>NorrebexStatus.None</c> gets the pale-whitish NorrebexWhiteDotFill fill, every other
/// status its own dot key; the ring always uses the dot key.
/// <see cref="ForTextLine"/> builds a text line's dot through the SAME
/// <see cref="Paint"/> seam.</summary>
internal static class StatusDot
{
    /// <summary>
    /// Returns the same instance so a dot can be painted inline where it is created.
    /// </summary>
    internal static Ellipse Paint(Ellipse dot, NorrebexStatus status, double ringThickness = 2)
    {
        string dotKey = status.ToDotKey();
        // For None only the fill is pale. The ring keeps the dot key, so the dot's outline stays
        // visible.
        dot.Fill = AppTheme.Brush(status == NorrebexStatus.None ? "NorrebexWhiteDotFill" : dotKey);
        dot.Stroke = AppTheme.Brush(dotKey);
        dot.StrokeThickness = ringThickness;
        return dot;
    }

    internal static Panel ForTextLine(NorrebexStatus status, double lineHeight, double size = 12, double ringThickness = 2)
    {
        var paintedDot = Paint(new Ellipse { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center }, status, ringThickness);
        // The host is one line tall and top-aligned, and the dot is centred inside it. The dot
        // therefore sits level with the first text line even when the text wraps.
        var dotHost = new Panel { Height = lineHeight, VerticalAlignment = VerticalAlignment.Top };
        dotHost.Children.Add(paintedDot);
        return dotHost;
    }
}
