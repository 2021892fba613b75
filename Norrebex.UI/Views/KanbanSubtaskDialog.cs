/*
 * Edits one kanban subtask: its name and a checklist of DodStep items parsed from the task's steps
 * JSON. The constructor that takes a task wires up name editing, deletion behind a confirmation
 * overlay and item adding, then builds the rows. Each checklist change is applied to _items
 * through KanbanSubtaskLogic, then Save writes the whole serialized list through ProjectService,
 * and RebuildList recreates every row. Closing or a confirmed delete reports null through
 * OnComplete.
 */
using Norrebex.Core.Models;
using Norrebex.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norrebex.UI.Views
{
    internal sealed partial class KanbanSubtaskDialog : UserControl
    {
        private readonly Norrebex.Core.Models.Task? _subtask;
        private readonly ProjectService? _projectService;
        /// <summary>
        /// The in-memory checklist. Row handlers hold positions into this list, so those positions
        /// are only meaningful until the next RebuildList.
        /// </summary>
        private readonly List<DodStep> _items;

        /// <summary>
        /// Set by the host; invoked with null both on close and after a confirmed delete.
        /// </summary>
        internal Action<object?>? OnComplete { get; set; }

        /// <summary>
        /// Leaves _projectService null and wires no handlers, so Save and OnNameSave return at
        /// once.
        /// </summary>
        internal KanbanSubtaskDialog()
        {
            InitializeComponent();
            _subtask = null;
            _items = new List<DodStep>();
        }

        internal KanbanSubtaskDialog(Norrebex.Core.Models.Task subtask, ProjectService projectService)
        {
            InitializeComponent();
            _subtask = subtask;
            _projectService = projectService;
            _items = DodStep.ParseList(subtask.DodStepsJson);

            SubtaskNameBox.Text = subtask.Name;
            SubtaskNameBox.LostFocus += OnNameSave;
            SubtaskNameBox.KeyDown += (_, e) =>
            {
                // Enter takes the same save path as losing focus; OnNameSave ignores its sender
                // and event arguments.
                if (e.Key == Key.Enter) OnNameSave(null, null!);
            };

            // Focus is placed only once the control is attached to the visual tree, with the caret
            // after the existing name.
            AttachedToVisualTree += (_, _) =>
            {
                InputFocus.Focus(SubtaskNameBox, InputCaret.End);
            };

            CloseBtn.Click += (_, _) => OnComplete?.Invoke(null);

            DeleteSubtaskBtn.Click += async (_, _) =>
            {
                if (_projectService is null) return;
                var window = MainWindow.Instance;
                if (window is null) return;

                var confirm = new ConfirmDialog(
                    Language.KanbanDeleteCardTitle,
                    Language.KanbanDeleteCardConfirm(subtask.Name),
                    Language.BtnDelete);
                // The overlay is given a setter that links the confirm dialog's OnComplete to the
                // awaited result. Only an explicit true deletes; false or null cancels.
                var confirmed = await window.ShowOverlayPanel<bool?>(
                    confirm, c => confirm.OnComplete = c);
                if (confirmed == true)
                {
                    // A failed removal is logged, and the dialog still closes.
                    try { _projectService.RemoveTaskFromProject(subtask.Id, subtask.ProjectId); }
                    catch (Exception ex) { AppPaths.Log("Deleting a kanban subtask failed", ex); }
                    OnComplete?.Invoke(null);
                }
            };

            AddItemBox.PlaceholderText = Language.KanbanAddSubtaskPlaceholder;
            AddItemBox.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter) CommitNewItem();
            };
            AddItemBtn.Click += (_, _) => CommitNewItem();

            RebuildList();
        }

        private void CommitNewItem()
        {
            // When TryAddItem rejects the text, the box keeps it and nothing is saved or rebuilt.
            if (!KanbanSubtaskLogic.TryAddItem(_items, AddItemBox.Text)) return;
            AddItemBox.Text = "";
            Save();
            RebuildList();
        }

        private void RebuildList()
        {
            ItemsStack.Children.Clear();
            for (int i = 0; i < _items.Count; i++)
            {
                var item = _items[i];
                // A per-iteration copy, so each row's handlers use that row's index rather than
                // the final loop value.
                int capturedIdx = i;

                // Clickable done/undone dot.
                var dot = KanbanCardPanel.MakeDotButton(item, new Thickness(2, 0, 8, 0));
                dot.Click += (_, _) =>
                {
                    // After a toggle, the full rebuild refreshes the dot and the muted or primary
                    // label colour.
                    if (!KanbanSubtaskLogic.ToggleItem(_items, capturedIdx)) return;
                    Save();
                    RebuildList();
                };

                var labelBox = new TextBox
                {
                    Text          = item.Label,
                    FontSize      = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground    = item.IsDone ? AppTheme.Brush("FgMuted") : AppTheme.Brush("FgPrimary"),
                    Background    = Brushes.Transparent,
                    BorderThickness = new Avalonia.Thickness(0),
                    Padding       = new Thickness(4, 4),
                    CaretBrush    = AppTheme.Brush("FgPrimary"),
                };
                labelBox.LostFocus += (_, _) =>
                {
                    // A rejected rename restores the stored label. An accepted one only saves; the
                    // row is not rebuilt, so the box stays as typed.
                    if (!KanbanSubtaskLogic.TryRenameItem(_items, capturedIdx, labelBox.Text))
                    {
                        labelBox.Text = _items[capturedIdx].Label;
                        return;
                    }
                    Save();
                };
                labelBox.KeyDown += (_, e) => OnItemLabelKeyDown(e, labelBox, capturedIdx);

                var deleteBtn = new Button
                {
                    Content           = new TextBlock { Text = "×", FontSize = 14, VerticalAlignment = VerticalAlignment.Center },
                    Background        = Brushes.Transparent,
                    BorderThickness   = new Avalonia.Thickness(0),
                    Padding           = new Thickness(4),
                    VerticalAlignment = VerticalAlignment.Center,
                    Cursor            = new Cursor(StandardCursorType.Hand),
                    Foreground        = AppTheme.Brush("FgMuted"),
                    Classes           = { "btn-flat" },
                    Opacity           = 0,
                };
                deleteBtn.Click += (_, _) =>
                {
                    if (!KanbanSubtaskLogic.TryRemoveItem(_items, capturedIdx)) return;
                    Save();
                    RebuildList();
                };

                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                };
                Grid.SetColumn(dot,       0);
                Grid.SetColumn(labelBox,  1);
                Grid.SetColumn(deleteBtn, 2);
                grid.Children.Add(dot);
                grid.Children.Add(labelBox);
                grid.Children.Add(deleteBtn);

                var row = new Border
                {
                    Padding        = new Thickness(12, 8),
                    BorderBrush    = AppTheme.Brush("BorderDefault"),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Child          = grid,
                    Background     = Brushes.Transparent,
                };
                row.PointerEntered += (_, _) =>
                {
                    row.Background   = AppTheme.Brush("BgOverlay");
                    deleteBtn.Opacity = 1;
                };
                row.PointerExited += (_, _) =>
                {
                    row.Background   = Brushes.Transparent;
                    deleteBtn.Opacity = 0;
                };
                ItemsStack.Children.Add(row);
            }
        }

        private void OnItemLabelKeyDown(KeyEventArgs e, TextBox box, int idx)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // Clearing focus raises LostFocus on the box, which runs the rename commit.
                TopLevel.GetTopLevel(box)?.FocusManager?.Focus(null);
            }
            else if (e.Key == Key.Escape)
            {
                // The stored label is restored before focus is cleared, so the LostFocus handler
                // that follows sees the stored label rather than the discarded edit.
                box.Text  = _items[idx].Label;
                e.Handled = true;
                TopLevel.GetTopLevel(box)?.FocusManager?.Focus(null);
            }
        }

        private void OnNameSave(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (_projectService is null) return;
            // The null-forgiving access depends on a non-null _projectService, which only the
            // second constructor sets, and that constructor also sets _subtask.
            var nameUpdate = KanbanSubtaskLogic.GetNameUpdate(SubtaskNameBox.Text, _subtask!.Name);
            if (nameUpdate.ShouldUpdate)
                _projectService.RenameTask(_subtask.Id, nameUpdate.Name, _subtask.Description);
        }

        private void Save()
        {
            if (_projectService is null) return;
            // The entire list is serialized and written on every change, not just the changed
            // item.
            string json = DodStep.Serialize(_items);
            _projectService.UpdateDodSteps(_subtask!.Id, json);
        }
    }
}
