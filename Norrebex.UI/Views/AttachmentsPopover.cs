using Norrebex.Core.Models;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norrebex.UI.Views;

/// <summary>
/// Secondary popover listing a comparison's attached photos and files. Attachments live in
/// the Photos and Files tabs; this keeps the workbench economical while leaving one-click
/// access from the metadata toolbar and comparison preview.
/// </summary>
internal static class AttachmentsPopover
{
    internal static Button CreateButton()
    {
        var button = new Button
        {
            Classes = { "btn-flat" },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            IsVisible = false
        };
        button.Click += (_, e) =>
        {
            // Marking the click handled keeps it from bubbling to a parent row or toolbar handler,
            // which would otherwise react to the same press.
            e.Handled = true;
            // Tag carries the current Source; before SetSource has run it is not a Source, so a
            // click does nothing.
            if (button.Tag is Source s)
                Toggle(button, s);
        };
        return button;
    }

    /// <summary>
    /// Updates the toolbar button and refreshes an open popover without dismissing it. The
    /// comparison can change its attachment set independently of the active tab; keeping
    /// the visible popover synchronised avoids stale rows and reopening flicker.
    /// </summary>
    internal static void SetSource(Button button, Source source)
    {
        var count = source.Attachments.Count;
        button.Tag = source;
        // With no attachments the button is hidden and its content and tooltip cleared, so a zero
        // count is never shown.
        button.IsVisible = count > 0;
        button.Content = count > 0 ? Face(count) : null;
        ToolTip.SetTip(button, count > 0 ? Language.TooltipAttachedFiles(count) : null);

        var open = InfoPopover.Current;
        // Only a popover anchored on this very button is refreshed; a popover opened from another
        // anchor is left alone.
        if (open == null || !ReferenceEquals(open.Anchor, button))
            return;
        if (count == 0)
            open.Close();
        else
            // Reuse the already-open surface. InfoPopover owns the backdrop and outside-click
            // dismissal; only the content changes when the comparison's attachment set does.
            open.Update(Title(count), BuildList(source, button));
    }

    // The toolbar glyph plus a muted count keeps file presence readable when scanning rows
    // of tasks.
    private static StackPanel Face(int count) => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 4,
        Children =
        {
            new Lucide.Avalonia.LucideIcon
            {
                Kind = Lucide.Avalonia.LucideIconKind.Paperclip,
                Size = 14,
                Foreground = AppTheme.Brush("FgSecondary"),
                VerticalAlignment = VerticalAlignment.Center
            },
            CountBadge.Create(count)
        }
    };

    private static string Title(int count) => TaskCompareLogic.SectionTitle(Language.CompareAttachments, count);

    internal static void Toggle(Control anchor, Source source)
    {
        // A second click on the same anchor closes the popover instead of stacking another one
        // over it.
        if (InfoPopover.CloseIfOpenOn(anchor))
            return;
        InfoPopover.Open(anchor, Title(source.Attachments.Count), BuildList(source, anchor),
            Language.OpenFilesTab, source.OpenFilesTab);
    }

    internal static StackPanel BuildList(Source source, Control anchor)
    {
        var panel = new StackPanel { Spacing = 2 };
        // Icons are requested at the window's render scaling so they stay sharp on high-DPI
        // screens; before the anchor is attached to a window, 1 is assumed.
        var scale = TopLevel.GetTopLevel(anchor)?.RenderScaling ?? 1;

        foreach (var attachment in source.Attachments)
            panel.Children.Add(BuildRow(attachment, scale, () =>
            {
                // The popover closes before the file opens, so it is not left covering whatever
                // the open action shows.
                InfoPopover.Current?.Close();
                source.Open(attachment);
            }));

        return panel;
    }

    private static Grid BuildRow(Attachment attachment, double renderScaling, Action open)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(6, 3)
        };

        var icon = FileIconView.CreateHost(attachment.Filename);
        icon.Margin = new Thickness(0, 0, 8, 0);
        grid.Children.Add(icon);
        // The host from CreateHost is already in the grid when the system icon is requested, so
        // the row shows a placeholder until the icon arrives.
        FileIconView.LoadSystemIconAsync(icon, attachment.Filename, App.FileIconProvider, renderScaling);

        // The whole row is one button. Keeping it as a Button gives the row keyboard focus,
        // the host's :focus style, and one invocation path for mouse, Enter, and Space.
        var link = InfoPopover.CreateLink(attachment.Filename,
            $"{attachment.Filename}\n{Language.OpenFile}", open);
        Grid.SetColumn(link, 1);
        grid.Children.Add(link);

        var size = new TextBlock
        {
            Text = TaskDetailAttachmentLogic.FormatSize(attachment.FileSize),
            FontSize = 11,
            Foreground = AppTheme.Brush("FgMuted"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0)
        };
        Grid.SetColumn(size, 2);
        grid.Children.Add(size);
        return grid;
    }

    /// <summary>
    /// Attachments drives both the count and the rows; Open is called for one row's attachment,
    /// OpenFilesTab for the popover's footer action.
    /// </summary>
    internal sealed record Source(IReadOnlyList<Attachment> Attachments, Action<Attachment> Open, Action OpenFilesTab);
}
