// Stand-in for the Lucide.Avalonia package: the served one (0.2.29) is made for Avalonia 11 and
// has no LucideIconKind.Trash2 or LayoutKanban, which the code names.
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace Lucide.Avalonia;

/// <summary>
/// An icon of <see cref="Size"/> square, stroked in the inherited <c>Foreground</c>. Having no icon
/// data, it draws the same rounded-square outline for every <see cref="Kind"/>.
/// </summary>
public class LucideIcon : TemplatedControl
{
    public static readonly StyledProperty<LucideIconKind> KindProperty =
        AvaloniaProperty.Register<LucideIcon, LucideIconKind>(nameof(Kind));

    public static readonly StyledProperty<double> SizeProperty =
        AvaloniaProperty.Register<LucideIcon, double>(nameof(Size), 24);

    /// <summary>Stroke width in the 24-unit grid of Lucide icons; it scales with <see cref="Size"/>.</summary>
    public static readonly StyledProperty<double> StrokeWidthProperty =
        AvaloniaProperty.Register<LucideIcon, double>(nameof(StrokeWidth), 2);

    static LucideIcon()
    {
        AffectsMeasure<LucideIcon>(SizeProperty);
        AffectsRender<LucideIcon>(SizeProperty, StrokeWidthProperty, ForegroundProperty);
    }

    public LucideIconKind Kind
    {
        get => GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public double Size
    {
        get => GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    public double StrokeWidth
    {
        get => GetValue(StrokeWidthProperty);
        set => SetValue(StrokeWidthProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize) => new(Size, Size);

    public override void Render(DrawingContext context)
    {
        var scale = Size / 24;
        var pen = new Pen(Foreground, StrokeWidth * scale);
        // The square is centred in the arranged bounds and inset by half a stroke, so the outline
        // stays inside Size like a Lucide glyph on its 24-unit grid.
        var inset = 3 * scale + pen.Thickness / 2;
        var rect = new Rect(
            (Bounds.Width - Size) / 2 + inset,
            (Bounds.Height - Size) / 2 + inset,
            Math.Max(0, Size - 2 * inset),
            Math.Max(0, Size - 2 * inset));
        context.DrawRectangle(null, pen, rect, 4 * scale, 4 * scale);
    }
}
