using System.Globalization;

namespace Norrebex.UI.Views;

/// <summary>
/// Small count pill used by the Tasks and Notes full-page list headers
/// (the "241 Tasks" / "18 Notes" badge). One style, one place to tune.
/// </summary>
static class CountBadge
{
    /// <summary>
    /// Builds a new pill on each call. The number uses the current culture and nothing caps its
    /// width, so large counts widen the pill.
    /// </summary>
    internal static Border Create(int count) => new()
    {
        Background = AppTheme.Brush("AccentBlueTint"),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(5, 1),
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = count.ToString(CultureInfo.CurrentCulture),
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            Foreground = AppTheme.Brush("AccentBlue"),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        },
    };
}
