namespace Norrebex.UI.Views;

/// <summary>
/// Where a popover's pointer arrow sits so it points at the button that opened it.
/// </summary>
internal static class PopoverArrowLogic
{
    /// <summary>The arrow square's side, as NewItemPopover draws it.</summary>
    internal const double ArrowSize = 10;

    /// <summary>The arrow keeps this distance from the rounded corners.</summary>
    internal const double Inset = 12;

    /// <summary>
    /// The arrow's left offset inside a popover of <paramref name="width"/> whose left edge is at
    /// <paramref name="popupLeft"/>, centred under <paramref name="anchorCenterX"/> and kept off
    /// the corners. E.g. anchor centre 300, popup left 0, width 380 gives 295.
    /// </summary>
    internal static double Offset(double anchorCenterX, double popupLeft, double width)
    {
        double max = Math.Max(Inset, width - Inset - ArrowSize);
        return Math.Clamp(anchorCenterX - popupLeft - ArrowSize / 2, Inset, max);
    }
}
