using System;
using Avalonia;
using Avalonia.Controls;

namespace Norrebex.UI.Views;

/// <summary>
/// Tasks-table row grid that caps the Name cell's width on every measure pass
/// to the space left after the other columns' *current* widths, so per-column
/// layout that changes mid-life doesn't leave a stale Name width.
/// </summary>
internal sealed class TaskRowGrid : Grid
{
    /// <summary>Name cell whose width is capped. Null when this row has no such cell.</summary>
    internal Control? NameCell { get; init; }

    /// <summary>Index of the Name column, skipped when summing the other columns.</summary>
    internal int NameColumn { get; init; }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Name's MaxWidth is what's left of the row after the other columns'
        // current widths and Name's own horizontal margins.
        if (NameCell is not null && !double.IsInfinity(availableSize.Width))
        {
            double others = 0;
            for (int i = 0; i < ColumnDefinitions.Count; i++)
            {
                if (i == NameColumn)
                    continue;

                var width = ColumnDefinitions[i].Width;
                if (width.IsAbsolute)
                {
                    others += width.Value;
                    continue;
                }

                // Non-absolute columns: size to the widest visible occupant.
                double contentWidth = 0;
                foreach (var child in Children)
                    if (GetColumn(child) == i && child.IsVisible)
                    {
                        // Measured unconstrained to get the natural width; the base pass measures
                        // again with the real constraint.
                        child.Measure(Size.Infinity);
                        contentWidth = Math.Max(contentWidth, child.DesiredSize.Width);
                    }
                others += contentWidth;
            }
            // Clamped at zero when the other columns overflow the row. For example, 400 available,
            // 250 taken and margins of 4 and 4 give a MaxWidth of 142.
            double remaining = Math.Max(0,
                availableSize.Width - others - NameCell.Margin.Left - NameCell.Margin.Right);
            // The half-pixel tolerance keeps sub-pixel drift from resetting MaxWidth, which would
            // invalidate measure again on every pass.
            if (Math.Abs(NameCell.MaxWidth - remaining) > 0.5)
                NameCell.MaxWidth = remaining;
        }
        return base.MeasureOverride(availableSize);
    }
}
