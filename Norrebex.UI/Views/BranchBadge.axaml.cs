using System;
using System.Collections.Generic;
using System.Linq;
using Norrebex.Core.Services;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;

namespace Norrebex.UI.Views;

/// <summary>
/// A compact badge showing a branch icon and at most four status dots; tapping it opens a
/// single branch directly, while for multiple branches it pops a menu so each one can be opened.
/// </summary>
internal sealed partial class BranchBadge : UserControl
{
    private const int MaxDots = 4;

    internal BranchBadge(IReadOnlyList<BranchInfo> branches, Action<BranchInfo> open)
    {
        InitializeComponent();
        Margin = new Avalonia.Thickness(0, 0, 6, 0);

        ToolTip.SetTip(BadgeButton, BranchLogic.BranchesTooltip(branches));

        // Only the first four branches get a dot; the rest still appear in the tooltip and menu.
        foreach (BranchInfo b in branches.Take(MaxDots))
        {
            var dot = new Ellipse
            {
                Width = 6,
                Height = 6,
                VerticalAlignment = VerticalAlignment.Center,
            };
            DotPanel.Children.Add(StatusDot.Paint(dot, b.Status, 1));
        }

        // With no branches the badge has no dots, click action or menu, but keeps its tooltip.
        if (branches.Count == 0)
        {
            return;
        }
        if (branches.Count == 1)
        {
            // Tapping the badge opens the only branch directly — no menu in between.
            BadgeButton.Click += (_, _) => open(branches[0]);
            return;
        }

        // More than one: a menu lists every branch so each one can be opened.
        var menu = new MenuFlyout();
        foreach (BranchInfo branch in branches)
        {
            var item = new MenuItem { Header = BranchLogic.BranchLabel(branch) };
            // Each foreach iteration captures its own branch, so every item opens its own branch.
            item.Click += (_, _) => open(branch);
            menu.Items.Add(item);
        }

        // The button opens its flyout on click, so no Click handler is needed.
        BadgeButton.Flyout = menu;
    }
}
