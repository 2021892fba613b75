using Avalonia.Input;
using Avalonia.Layout;
using Lucide.Avalonia;
using Norrebex.Core.Models;
using Norrebex.Core.Services;
using Task = Norrebex.Core.Models.Task;

namespace Norrebex.UI.Views;

/// <summary>
/// The To-do tab: a to-do list's children as ticked or open items, with a box for new items.
/// A ticked item is a child whose status is Done (green), so the list's own status rolls up from
/// its items like any task's.
/// </summary>
internal sealed class TodoListView : UserControl
{
    private readonly StackPanel _itemsStack;
    private readonly TextBlock _emptyText;
    private readonly TextBox _newItemBox;

    private Task? _list;
    private ProjectService? _projects;

    /// <summary>Asks the task page to open an item (one that has notes).</summary>
    internal event EventHandler<int>? NavigateToItem;
    /// <summary>An item was added, ticked, moved or deleted.</summary>
    internal event EventHandler? ItemsChanged;

    internal TodoListView()
    {
        _itemsStack = new StackPanel { Spacing = 2 };
        _emptyText = new TextBlock
        {
            Text = Language.TodoListEmpty,
            FontSize = 12,
            Margin = new Thickness(4, 8),
        };
        _newItemBox = new TextBox
        {
            PlaceholderText = Language.AddItemPlaceholder,
            FontSize = 12,
            Margin = new Thickness(0, 8, 0, 0),
        };
        _newItemBox.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            AddItem(_newItemBox.Text);
        };
        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Thickness(16, 12),
                Children = { _itemsStack, _emptyText, _newItemBox },
            },
        };

        // Brushes are taken from the theme when the rows are built, so a theme change rebuilds them.
        AttachedToVisualTree += (_, _) =>
        {
            AppTheme.ThemeChanged -= Rebuild;
            AppTheme.ThemeChanged += Rebuild;
        };
        DetachedFromVisualTree += (_, _) => AppTheme.ThemeChanged -= Rebuild;
    }

    internal void Load(Task list, ProjectService projects)
    {
        _list = list;
        _projects = projects;
        Rebuild();
    }

    /// <summary>Reads the list again after a change, shows it and tells the task page.</summary>
    private void Changed()
    {
        if (_list is null || _projects is null) return;
        _list = _projects.GetTaskInProject(_list.Id, _list.ProjectId) ?? _list;
        Rebuild();
        ItemsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Rebuild()
    {
        _itemsStack.Children.Clear();
        var items = _list?.Children ?? [];
        _emptyText.IsVisible = items.Count == 0;
        _emptyText.Foreground = AppTheme.Brush("FgMuted");
        for (var i = 0; i < items.Count; i++)
            _itemsStack.Children.Add(MakeRow(items[i], i, items.Count));
    }

    private Border MakeRow(Task item, int index, int count)
    {
        var ticked = item.Status == NorrebexStatus.Done;
        var check = new CheckBox { IsChecked = ticked, VerticalAlignment = VerticalAlignment.Center };
        check.IsCheckedChanged += (_, _) => SetTicked(item.Id, check.IsChecked == true);

        var name = new TextBlock
        {
            Text = item.Name,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Foreground = AppTheme.Brush(ticked ? "FgMuted" : "FgPrimary"),
            TextDecorations = ticked ? TextDecorations.Strikethrough : null,
        };

        var notes = IconButton(LucideIconKind.FileText, Language.TodoListHasNotes);
        // The task row's rule: an editor opened and left empty still stores its empty paragraphs.
        notes.IsVisible = TaskRowPopovers.NoteExcerpt(TaskCompareLogic.ExtractRawNotesHtml(item.Notes), 1).Length > 0;
        notes.Click += (_, _) => NavigateToItem?.Invoke(this, item.Id);
        var up = IconButton(LucideIconKind.ChevronUp, Language.TodoListMoveUp);
        up.Click += (_, _) => MoveItem(index, -1);
        var down = IconButton(LucideIconKind.ChevronDown, Language.TodoListMoveDown);
        down.Click += (_, _) => MoveItem(index, 1);
        // Dimmed rather than disabled: a disabled button takes the theme's disabled background.
        Dim(up, index == 0);
        Dim(down, index == count - 1);
        var delete = IconButton(LucideIconKind.Trash2, Language.TodoListDeleteItem);
        delete.Click += (_, _) => DeleteItem(item.Id);

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto,Auto") };
        Control[] cells = [check, name, notes, up, down, delete];
        for (var c = 0; c < cells.Length; c++)
        {
            Grid.SetColumn(cells[c], c);
            grid.Children.Add(cells[c]);
        }
        return new Border
        {
            Padding = new Thickness(4, 2),
            BorderBrush = AppTheme.Brush("BorderDefault"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = grid,
        };
    }

    private static Button IconButton(LucideIconKind kind, string tooltip)
    {
        var button = new Button
        {
            Content = new LucideIcon { Kind = kind, Size = 14 },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 4),
            Foreground = AppTheme.Brush("FgMuted"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(button, tooltip);
        return button;
    }

    private static void Dim(Button button, bool dim)
    {
        button.Opacity = dim ? 0.3 : 1;
        button.IsHitTestVisible = !dim;
    }

    /// <summary>Adds an item named <paramref name="text"/> at the end of the list.</summary>
    internal void AddItem(string? text)
    {
        var name = DialogInputLogic.NormalizeRequiredText(text);
        if (name is null || _list is null || _projects is null) return;
        _projects.CreateChildTask(_list.Id, _list.ProjectId, name);
        _newItemBox.Text = "";
        Changed();
    }

    private void SetTicked(int itemId, bool ticked)
    {
        _projects?.SetTaskStatus(itemId, ticked ? NorrebexStatus.Done : NorrebexStatus.White);
        Changed();
    }

    private void MoveItem(int index, int delta)
    {
        if (_list is null || _projects is null) return;
        if (TodoListLogic.Move(_list.Children.Select(c => c.Id).ToList(), index, delta) is not { } order) return;
        _projects.ReorderChildTasks(order);
        Changed();
    }

    private void DeleteItem(int itemId)
    {
        if (_list is null || _projects is null) return;
        _projects.RemoveTaskFromProject(itemId, _list.ProjectId);
        Changed();
    }
}
