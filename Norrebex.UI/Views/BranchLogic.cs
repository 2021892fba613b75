#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using Norrebex.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norrebex.UI.Views;

/// <summary>
/// Pure display + open-request rules for the task branch badges and origin link, pulled out of the
/// views so the cases are testable without an Avalonia tree. Labels treat BranchInfo.Emoji as opaque
/// render-as-is (glyph, text, or empty).
/// </summary>
internal static class BranchLogic
{
    /// <summary>
    /// The separator is always added, so an empty Emoji yields a leading space, e.g. "" and "Docs"
    /// give " Docs".
    /// </summary>
    internal static string BranchLabel(BranchInfo branch) => branch.Emoji + " " + branch.Name;

    /// <summary>Origin link text with the deleted-source suffix applied to a pre-formatted label.</summary>
    internal static string OriginDisplay(string label, bool originDeleted)
        => originDeleted ? label + " (" + Language.BranchOriginDeleted + ")" : label;

    /// <summary>
    /// The deleted suffix depends only on SourceExists, not on whether the source has a project.
    /// </summary>
    internal static string OriginText(OriginInfo origin)
        => Language.BranchedFromLine(OriginDisplay(origin.Label, !origin.SourceExists));

    /// <summary>Badge tooltip: "Branched to: …" over all active children, or "Branch task" absent any.</summary>
    internal static string BranchesTooltip(IReadOnlyList<BranchInfo> branches)
        => branches.Count == 0
            ? Language.TooltipBranchTask
            : Language.TooltipBranchedTo(string.Join(", ", branches.Select(BranchLabel)));

    /// <summary>A child badge opens its own project with no task preselected.</summary>
    internal static ProjectOpenRequest OpenBranch(BranchInfo branch) => new(branch.ProjectId, null, false);

    /// <summary>The dashed "+": the project opens on its tasks tab.</summary>
    internal static ProjectOpenRequest OpenNewBranch(int projectId) => new(projectId, null, false, "tasks");

    /// <summary>Origin link opens the source task; null when the source is gone or has no project — render non-interactive then.</summary>
    internal static ProjectOpenRequest? OpenOrigin(OriginInfo origin)
        => origin is { SourceExists: true, SourceProjectId: { } projectId }
            ? new ProjectOpenRequest(projectId, origin.SourceTaskId, origin.SourceArchived)
            : null;
}

/// <summary>Origin link built in code.</summary>
internal static class BranchOriginLink
{
    /// <summary>A plain text link without background or border; hover reveals the pointer and that reads
    /// as the click affordance. <paramref name="padding"/> lets the per-presenter call sites keep their
    /// own row spacing.</summary>
    internal static Button Create(OriginInfo origin, Action<ProjectOpenRequest> open, Thickness padding)
    {
        // Computed once so the styling below and the click handler agree. A null result also
        // covers an existing source with no project, which then renders muted but without the
        // deleted suffix.
        var target = BranchLogic.OpenOrigin(origin);
        var button = new Button
        {
            Content = new TextBlock
            {
                Text = BranchLogic.OriginText(origin),
                FontSize = 12.0,
                FontStyle = target is null ? FontStyle.Italic : FontStyle.Normal,
                Foreground = AppTheme.Brush(target is null ? "FgMuted" : "FgSecondary"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0.0),
            Padding = padding,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        if (target is null)
        {
            // Pruned origin: greyed-out non-clickable label.
            button.IsHitTestVisible = false;
            // Returning here skips the hand cursor, tooltip and click handler, so a pruned origin
            // gets none of them.
            return button;
        }
        button.Cursor = new Cursor(StandardCursorType.Hand);
        ToolTip.SetTip(button, Language.TooltipBranchedFrom);
        // The lambda captures the non-null target from above, so every click sends the same
        // request built when the button was created.
        button.Click += (_, _) => open(target);
        return button;
    }
}
