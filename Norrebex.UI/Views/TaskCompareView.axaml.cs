using System;
using System.Collections.Generic;
using System.Linq;
using Norrebex.Core.Models;
using Norrebex.UI.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Norrebex.UI.Views;

/// <summary>
/// Renders one column per compared task: its header, its description (plain text) and its notes page in a web view.
/// Rebuild it with <see cref="Load"/> when the VM is swapped, or <see cref="Unload"/> when the view leaves the tree.
/// </summary>
internal sealed partial class TaskCompareView : UserControl
{
    private const double ColumnPadding = 14;
    private const double HeaderLineHeight = 20;
    private TaskCompareViewModel? _viewModel;
    private readonly List<AvaloniaWebViewHost> _webHosts = new();
    private readonly List<NativeWebView> _webControls = new();
    private readonly List<Border> _columnBorders = new();

    /// <summary>Fires when a column's subtask button is pressed.</summary>
    internal event Action<Button, int>? ChildrenRequested;

    /// <summary>Files dropped onto a column (any kind, including images), with the column's task id.</summary>
    internal event Action<int, Func<IReadOnlyList<DroppedFile>>>? FilesDropped;

    /// <summary>Opens an attachment chosen from a column's paperclip button, anchored to that button.</summary>
    internal Action<Attachment, Control>? OpenAttachment { get; set; }

    /// <summary>Asks the host to show a task's Files tab.</summary>
    internal event Action<int>? FilesTabRequested;

    /// <summary>The compared task ids, in column order.</summary>
    internal IReadOnlyList<int> TaskIds => _viewModel is null ? [] : [.. _viewModel.Columns.Select(c => c.TaskId)];
    internal TaskCompareView()
    {
        InitializeComponent();
        // Columns take their size from the scroll viewer's bounds, so they are sized again on
        // resize and on attach.
        SizeChanged += (_, _) => UpdateColumnSizes();
        AttachedToVisualTree += (_, _) => UpdateColumnSizes();
    }

    /// <summary>
    /// Relay a notes page's scroll position to the other columns. Defaults to on; when off, scroll messages from the
    /// notes pages are dropped.
    /// </summary>
    internal bool LinkScroll { get; set; } = true;

    /// <summary>Populate the columns. Safe to call again after <see cref="Unload"/>.</summary>
    internal void Load(TaskCompareViewModel viewModel)
    {
        // Unload runs first so the previous columns' web hosts are disposed before new ones are
        // made; it also clears _viewModel, so the field is set only after it.
        Unload();
        _viewModel = viewModel;
        BuildColumns(viewModel);
        UpdateColumnSizes();
    }

    /// <summary>Re-run the column layout now and once more after the pending layout pass.</summary>
    internal void RefreshLayout()
    {
        // Bounds can still hold the old size before the next layout pass, so the sizing runs again
        // once that pass has finished.
        UpdateColumnSizes();
        Dispatcher.UIThread.Post(() =>
        {
            UpdateColumnSizes();
            ColumnsStack.InvalidateMeasure();
            ColumnsScroll.InvalidateArrange();
        }, DispatcherPriority.Background);
    }

    /// <summary>Rebuild the columns with the current theme's colours. The HTML notes page is themed at creation time, so a theme switch while open needs this to recolour every column.</summary>
    internal void RefreshTheme()
    {
        if (_viewModel is not null) Load(_viewModel);
    }

    /// <summary>Drop the columns and dispose the notes web hosts.</summary>
    internal void Unload()
    {
        DisposeWebHosts();
        _webControls.Clear();
        _columnBorders.Clear();
        ColumnsStack.Children.Clear();
        _viewModel = null;
    }

    private void BuildColumns(TaskCompareViewModel viewModel)
    {
        // The colours are read once per build. The notes page only takes them when it is created,
        // which is why RefreshTheme rebuilds everything.
        var theme = NotesPageColors();
        int count = viewModel.Columns.Count;
        for (int i = 0; i < count; i++)
        {
            var border = BuildColumn(viewModel.Columns[i], theme, i, count);
            _columnBorders.Add(border);
            ColumnsStack.Children.Add(border);
        }
    }

    private void UpdateColumnSizes()
    {
        // With no columns there is nothing to size.
        if (_columnBorders.Count == 0) return;

        var containerMargin = ColumnsStack.Margin;
        var size = TaskCompareLogic.ComputeColumnSize(
            ColumnsScroll.Bounds.Width,
            ColumnsScroll.Bounds.Height,
            _columnBorders.Count,
            containerMargin.Left + containerMargin.Right,
            containerMargin.Top + containerMargin.Bottom,
            ColumnsStack.Spacing);

        foreach (var border in _columnBorders)
        {
            border.Width = size.Width;
            border.Height = size.Height;
        }

        // The horizontal scroll bar shows only when the columns cannot fit the width at their
        // computed size.
        ColumnsScroll.HorizontalScrollBarVisibility = size.ScrollsHorizontally
            ? Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
            : Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
    }

    /// <summary>The notes page's colours from the current theme.</summary>
    internal static TaskCompareLogic.NotesPageColors NotesPageColors() => new(
        CssColor("BgSecondary"), CssColor("FgPrimary"),
        CssColor("BgCard"), CssColor("BorderSubtle"),
        CssColor("AccentBlue"), CssColor("FgMuted"));

    internal static string CssColor(string key)
    {
        var c = AppTheme.Color(key);
        // Gives #RRGGBB for the notes page CSS; the alpha channel is dropped.
        return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    }

    private Border BuildColumn(TaskCompareColumnViewModel column, TaskCompareLogic.NotesPageColors colors, int index, int count)
    {
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto)); // header + description
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Star)); // notes

        var headerStack = new StackPanel { Spacing = 10 };
        headerStack.Children.Add(BuildHeader(column));
        if (!string.IsNullOrWhiteSpace(column.Description))
        {
            headerStack.Children.Add(new TextBlock
            {
                Text = column.Description,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Foreground = AppTheme.Brush("FgSecondary"),
            });
        }
        Grid.SetRow(headerStack, 0);
        grid.Children.Add(headerStack);

        var notesHost = BuildNotesHost(column, colors);
        Grid.SetRow(notesHost, 1);
        grid.Children.Add(notesHost);
        // The dropped paths are read only when a handler calls the supplied function.
        FileDropZone.Attach(grid,
            paths => FilesDropped?.Invoke(column.TaskId, () => TaskFileDrop.ReadPaths(paths)));

        // The left and right padding depend on where the column sits in the row.
        var padding = TaskCompareLogic.ComputeColumnPadding(index, count, ColumnPadding);
        return new Border
        {
            MinWidth = TaskCompareLogic.MinColumnWidth,
            MinHeight = TaskCompareLogic.MinColumnHeight,
            Background = AppTheme.Brush("BgCard"),
            BorderBrush = AppTheme.Brush("BorderSubtle"),
            BorderThickness = new Thickness(0, 0, 1, 0),
            Padding = new Thickness(padding.Left, ColumnPadding, padding.Right, ColumnPadding),
            Child = grid,
        };
    }

    private Control BuildHeader(TaskCompareColumnViewModel column)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
        // Column 0: status dot aligned to the first text line of the name.
        var dot = StatusDot.ForTextLine(column.Status, HeaderLineHeight, 12, 2);
        Grid.SetColumn(dot, 0);
        grid.Children.Add(dot);

        // Column 1: name and, when the task has subtasks, the subtasks button.
        var nameRow = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        var name = new TextBlock
        {
            Text = column.Name,
            FontSize = ColumnPadding,
            FontWeight = FontWeight.SemiBold,
            Foreground = AppTheme.Brush("FgPrimary"),
            TextWrapping = TextWrapping.Wrap,
            LineHeight = HeaderLineHeight,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8, 0, 0, 0),
        };
        nameRow.Children.Add(name);
        if (column.HasChildren)
        {
            nameRow.Children.Add(BuildChildrenButton(column.TaskId));
        }
        Grid.SetColumn(nameRow, 1);
        grid.Children.Add(nameRow);

        // Column 3: last-modified date.
        var lastModified = new TextBlock
        {
            Text = TaskCompareLogic.FormatDate(column.LastUpdate),
            FontSize = 11,
            Foreground = AppTheme.Brush("FgTertiary"),
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(12, 4, 0, 0),
        };
        // It is added to the grid after the paperclip, so its child order differs from its column
        // order.
        ToolTip.SetTip(lastModified, Language.LabelLastModified);
        Grid.SetColumn(lastModified, 3);

        // Column 2: attachments button.
        var paperclip = AttachmentsPopover.CreateButton();
        paperclip.Margin = new Thickness(12, 0, 0, 0);
        paperclip.VerticalAlignment = VerticalAlignment.Top;
        AttachmentsPopover.SetSource(paperclip,
            new AttachmentsPopover.Source(column.Attachments, a => OpenAttachment?.Invoke(a, paperclip),
                () => FilesTabRequested?.Invoke(column.TaskId)));
        Grid.SetColumn(paperclip, 2);
        grid.Children.Add(paperclip);
        grid.Children.Add(lastModified);
        return grid;
    }

    private Button BuildChildrenButton(int taskId)
    {
        var button = new Button
        {
            Content = "›",
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(2, 0),
            Margin = new Thickness(4, 0, 0, 0),
            FontSize = ColumnPadding,
            Foreground = AppTheme.Brush("FgTertiary"),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        ToolTip.SetTip(button, Language.CompareSubtasks);
        button.Click += (s, _) => ChildrenRequested?.Invoke((Button)s!, taskId);
        return button;
    }

    private Control BuildNotesHost(TaskCompareColumnViewModel column, TaskCompareLogic.NotesPageColors colors)
    {
        var host = new AvaloniaWebViewHost();
        _webHosts.Add(host);
        var webControl = host.AsControl();
        webControl.HorizontalAlignment = HorizontalAlignment.Stretch;
        webControl.VerticalAlignment = VerticalAlignment.Stretch;
        _webControls.Add(webControl);
        // The handler captures this column's control and task id, so every message is tied to the
        // page that sent it.
        webControl.WebMessageReceived += (_, e) => OnNotesWebMessage(webControl, column.TaskId, e.Body);

        // Wrap the notes web view in a bordered shell.
        var notesShell = new Border
        {
            Margin = new Thickness(0, 6, 0, 0),
            BorderBrush = AppTheme.Brush("BorderSubtle"),
            BorderThickness = new Thickness(1),
            Child = webControl,
        };
        var page = TaskCompareLogic.BuildNotesPage(column.NotesHtml, colors);
        host.NavigateToString(page);
        return notesShell;
    }

    private void OnNotesWebMessage(NativeWebView source, int taskId, string body)
    {
        // Files dropped onto the notes page take precedence over scroll sync.
        var dropped = TaskFileDrop.TryParseMessage(body);
        if (dropped is not null) { FilesDropped?.Invoke(taskId, () => dropped); return; }

        if (!TaskCompareLogic.CanCompare(_webControls.Count)) return;
        if (!LinkScroll) return;
        // Only a valid scroll fraction is relayed; anything else is dropped.
        if (TaskCompareLogic.TryParseScrollFraction(body) is not double fraction) return;
        // Serialising the double gives an invariant-culture literal, such as 0.5 and never 0,5, so
        // it can be put straight into the script.
        var json = System.Text.Json.JsonSerializer.Serialize(fraction);
        foreach (var wv in _webControls)
        {
            // The sending page is skipped so its own scroll position is not set back on it.
            if (ReferenceEquals(wv, source)) continue;
            // The guard makes the call a no-op on a page that has not defined __setScrollFrac, for
            // example while it is still loading.
            wv.InvokeScript("window.__setScrollFrac && window.__setScrollFrac(" + json + ");");
        }
    }

    private void DisposeWebHosts()
    {
        foreach (var host in _webHosts) host.Dispose();
        _webHosts.Clear();
    }
}
