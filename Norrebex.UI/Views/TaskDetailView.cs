/*
 * Handles the task tree's row interactions in this partial view: context-menu actions (branching
 * tasks into a new project, moving tasks and folders between folders, ungrouping), building folder
 * rows and their menus, shift/ctrl multi-select, task comparison, and pointer-driven dragging of
 * rows. The pieces share view state: the selection set `_selectedTaskIds` and its anchor, the
 * pressed row and point, the active drag payload `_drag`, and `_treeRows`, whose order matches the
 * row controls in TasksStack. Each change goes through `_projectService`, then `RebuildTaskTree`
 * redraws the tree. A drag starts only after a left press on a row moves more than 6 px;
 * tree-level handlers then track it until release, Escape or capture loss.
 */
using Norrebex.Core.Models;
using Norrebex.Core.Services;
using Norrebex.UI.ViewModels;
using Norrebex.UI.Views;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Lucide.Avalonia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace Norrebex.UI.Views;

internal sealed partial class TaskDetailView : UserControl
{
    // Resolves targets for a context-menu command on clickedTaskId - the shared
    // rule in FolderMenuLogic.ResolveTargets.
    private List<TaskViewModel> MenuTargetTasks(int clickedTaskId)
        => FolderMenuLogic.ResolveTargets(clickedTaskId, _selectedTaskIds, VisibleTaskOrder())
            .Select(FindTask)
            .OfType<TaskViewModel>()
            .ToList();

    /// <summary>
    /// Callers allow for an id with no match: MenuTargetTasks drops such results with OfType and
    /// ParentOfTask uses `?.`.
    /// </summary>
    private TaskViewModel FindTask(int taskId)
        => TaskDetailTreeLogic.FindTaskById(_allTasks, taskId);

    // Build a new branch (a brand-new project) of these tasks.
    private async Task BranchTasksAsync(TaskViewModel task)
    {
        // Without a main window to host the dialog or a project service to do the branch, the
        // command does nothing.
        MainWindow main = MainWindow.Instance;
        if (main is null || _projectService is null) return;

        // The target ids are captured before the dialog is awaited, so the branched set is the one
        // resolved when the menu was used.
        List<int> targets = MenuTargetTasks(task.Id).Select(t => t.Id).ToList();
        try
        {
            var dialog = new BranchDialog(task.Name);
            // The overlay completes with an object; anything that is not a BranchRequest,
            // including a null cancel result, ends the command with no change.
            var request = await main.ShowOverlayPanel<object>(dialog, c => dialog.OnComplete = c) as BranchRequest;
            if (request is null) return;

            // The third argument is the project id of the first loaded task, or null when the tree
            // holds no tasks.
            int projectId = _projectService.Branches.BranchTasks(
                targets, request, _allTasks.Count > 0 ? _allTasks[0].ProjectId : (int?)null);
            // The cached branch lookup is cleared before the rebuild below.
            _branchesByTask = null;
            ClearTaskSelection();
            RebuildTaskTree();
            // The status event and the open-project request are raised only after the tree has
            // been rebuilt for the branched state.
            TaskStatusChanged?.Invoke(this, EventArgs.Empty);
            OpenProjectRequested?.Invoke(this, BranchLogic.OpenNewBranch(projectId));
        }
        catch (Exception ex)
        {
            // A failure in the dialog or in BranchTasks is logged and not rethrown; the selection
            // and tree are left as they were.
            AppPaths.Log("Branch into new project failed", ex);
        }
    }

    // ---------- Folders ----------

    // Move-to-folder: one dialog for all the given tasks. Not offered for a
    // mixed common scope - FolderMenuLogic.CommonScope is null in that case.
    private async Task MoveTasksToFolderAsync(int clickedTaskId)
    {
        List<TaskViewModel> targets = MenuTargetTasks(clickedTaskId);
        // The command stops when the targets have no common scope.
        if (FolderMenuLogic.CommonScope(targets) is not { } scope) return;

        MoveToFolderResult result = await ShowMoveToFolderDialog(scope);
        if (result is null) return;
        // Tasks only, so no folder ids are passed to the shared apply step.
        ApplyMoveToFolder(result, scope, [.. targets.Select(t => t.Id)], Array.Empty<int>());
    }

    // One-step ungroup: moves the targets out of their folders, one call per
    // folder scope.
    private void RemoveTasksFromFolder(int clickedTaskId)
    {
        if (_projectService is null) return;
        // Targets are grouped by the scope built from project and parent task. For example, two
        // top-level tasks and one subtask of task 5 make two groups and two RemoveItemsFromFolder
        // calls.
        foreach (var group in MenuTargetTasks(clickedTaskId)
                     .GroupBy(t => FolderScope.ForItem(t.ProjectId, t.ParentTaskId)))
            _projectService.Folders.RemoveItemsFromFolder(
                group.Key, [.. group.Select(t => t.Id)]);
        AfterFolderMembershipChange();
    }

    // Shows MoveToFolderDialog with the scope's folder options (for a folder
    // move, excludeSubtreeOf leaves out the moving folder's subtree; null for
    // tasks) and the "Create in" list built from them.
    // Returns the confirmed result, or null on cancel/no MainWindow - caller
    // decides how/when to apply it (ApplyMoveToFolder).
    private async Task<MoveToFolderResult> ShowMoveToFolderDialog(FolderScope scope, int? excludeSubtreeOf = null)
    {
        MainWindow main = MainWindow.Instance;
        if (main is null) return null;

        // Options come from the view's current folder list `_folders.Folders`, filtered to the
        // scope.
        List<FolderOption> existing = FolderMenuLogic.BuildFolderOptions(_folders.Folders, scope, excludeSubtreeOf);
        var dialog = new MoveToFolderDialog(existing,
            FolderMenuLogic.BuildCreateInOptions(existing, Language.ListRootOption));
        return await main.ShowOverlayPanel<object>(dialog, c => dialog.OnComplete = c) as MoveToFolderResult;
    }

    // Shared apply step for any MoveToFolderDialog result - tasks (taskIds set,
    // folderIds empty), folders (taskIds empty, folderIds set), or both.
    private void ApplyMoveToFolder(MoveToFolderResult result, FolderScope scope,
        IReadOnlyList<int> taskIds, IReadOnlyList<int> folderIds)
    {
        if (_projectService is null) return;
        FolderService folders = _projectService.Folders;

        // A chosen existing folder means a move. Otherwise a new folder is created with the typed
        // name under CreateInFolderId, and the given tasks and folders are passed to CreateFolder.
        if (result.ExistingFolderId is int folderId)
        {
            // All tasks move in one call, but folders are moved one call at a time.
            if (taskIds.Count > 0) folders.MoveItemsToFolder(taskIds, folderId);
            foreach (int id in folderIds)
                folders.MoveFolder(id, folderId);
        }
        else
        {
            folders.CreateFolder(result.NewFolderName, scope, result.CreateInFolderId,
                taskIds, folderIds);
        }
        AfterFolderMembershipChange();
    }

    /// <summary>
    /// Shared finish for membership changes: the selection is cleared before the rebuild, which
    /// also refreshes the compare button through ClearTaskSelection.
    /// </summary>
    private void AfterFolderMembershipChange()
    {
        ClearTaskSelection();
        RebuildTaskTree();
    }

    private Border CreateFolderRow(TaskTreeFolderRow row)
    {
        Folder folder = row.Folder;
        // Indent grows by 18 px per depth level; depth 2 gives a 36 px left margin. Tag holds the
        // Folder, which OnRowClicked and PayloadFor use to tell folder rows from task rows.
        var border = new Border
        {
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(3, 5),
            BoxShadow = AppTheme.Shadows("RowDividerShadow"),
            Margin = new Thickness(row.Depth * 18, 0, 0, 0),
            Tag = folder,
            Cursor = new Cursor(StandardCursorType.Hand),
            ContextMenu = BuildFolderContextMenu(folder),
        };

        var inner = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, MinHeight = 18 };
        // The chevron shows the row's expanded state.
        inner.Children.Add(new TextBlock
        {
            Text = row.IsExpanded ? "⌄" : "›",
            FontSize = 11,
            Width = 20,
            TextAlignment = TextAlignment.Center,
            Foreground = AppTheme.Brush("FgTertiary"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The icon sits in a cell of TypeColumnWidth and switches between open and closed folder
        // icons with the expanded state.
        inner.Children.Add(new Border
        {
            Width = TaskDetailView.TypeColumnWidth,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new LucideIcon
            {
                Kind = row.IsExpanded ? LucideIconKind.FolderOpen : LucideIconKind.Folder,
                Size = TaskDetailView.IndicatorSize,
                StrokeWidth = 2,
                Foreground = AppTheme.Brush("FgTertiary"),
                HorizontalAlignment = HorizontalAlignment.Center,
            },
        });
        inner.Children.Add(new TextBlock
        {
            Text = folder.Name,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = AppTheme.Brush("FgSecondary"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // The count comes from row.TaskCount and is shown in parentheses, for example "(4)".
        inner.Children.Add(new TextBlock
        {
            Text = $"({row.TaskCount})",
            FontSize = 10,
            Margin = new Thickness(6, 0, 0, 0),
            Foreground = AppTheme.Brush("FgTertiary"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        border.Child = inner;

        // Folder rows have no highlighted state, so leaving the row always restores a transparent
        // background.
        border.PointerEntered += (_, _) => border.Background = AppTheme.Brush("BgOverlay");
        border.PointerExited += (_, _) => border.Background = Brushes.Transparent;

        // Folder rows get the same press, drag and click handling as task rows.
        AttachRowPointerHandlers(border);
        return border;
    }

    // No submenu, one level deep - "move-to-folder" here performs a
    // folder-to-folder move, distinct from task move-to-folder.
    // Locale-resolved once at build.
    private ContextMenu BuildFolderContextMenu(Folder folder)
    {
        var rename = new MenuItem { Header = Language.MenuRenameFolder };
        var moveToFolder = new MenuItem { Header = Language.MenuMoveToFolder };
        // Move-out is hidden for a folder that is already at its scope root.
        var moveOut = new MenuItem { Header = Language.MenuMoveOutOfFolder, IsVisible = folder.ParentFolderId is not null };
        var ungroup = new MenuItem { Header = Language.MenuUngroupFolder };
        var rowMenu = new FolderRowMenu(rename, moveToFolder, moveOut, ungroup);
        // The click handlers start the async actions and drop the returned Task.
        rowMenu.Rename.Click += (_, _) => RenameFolderAsync(folder);
        rowMenu.MoveToFolder.Click += (_, _) => MoveFolderToFolderAsync(folder);
        rowMenu.MoveOut.Click += (_, _) => MoveFolderOut(folder);
        rowMenu.Ungroup.Click += (_, _) => UngroupFolder(folder);

        var menu = new ContextMenu();
        menu.Items.Add(rowMenu.Rename);
        menu.Items.Add(rowMenu.MoveToFolder);
        menu.Items.Add(rowMenu.MoveOut);
        menu.Items.Add(rowMenu.Ungroup);
        return menu;
    }

    private async Task RenameFolderAsync(Folder folder)
    {
        MainWindow main = MainWindow.Instance;
        if (main is null || _projectService is null) return;

        // The dialog is prefilled with the current name; a null result means cancel and changes
        // nothing.
        var dialog = new TextInputDialog(Language.RenameFolderTitle, Language.BtnSave, folder.Name);
        string result = await main.ShowOverlayPanel<string>(dialog, c => dialog.OnComplete = c);
        if (result is null) return;
        _projectService.Folders.RenameFolder(folder.Id, result);
        RebuildTaskTree();
    }

    // Folder-to-folder move: the dialog's options leave out this folder's own
    // subtree (excludeSubtreeOf), so a move into itself is never offered.
    private async Task MoveFolderToFolderAsync(Folder folder)
    {
        MoveToFolderResult result = await ShowMoveToFolderDialog(folder.Scope, folder.Id);
        if (result is null) return;
        ApplyMoveToFolder(result, folder.Scope, Array.Empty<int>(), [folder.Id]);
    }

    // One-step move of a folder back to its scope root, with no dialog.
    private void MoveFolderOut(Folder folder)
    {
        // A null destination moves the folder to the scope root.
        _projectService?.Folders.MoveFolder(folder.Id, null);
        RebuildTaskTree();
    }

    // Ungroup - removes just this folder. Tasks are untouched.
    private void UngroupFolder(Folder folder)
    {
        _projectService?.Folders.UngroupFolder(folder.Id);
        RebuildTaskTree();
    }

    private void ToggleFolderCollapsed(Folder folder)
    {
        // The stored collapsed flag is flipped, and the rebuild shows the new state.
        _projectService?.Folders.SetFolderCollapsed(folder.Id, !folder.IsCollapsed);
        RebuildTaskTree();
    }

    // Expands the folder's ancestor folders and every collapsed task above it,
    // then opens the Tasks tab and rebuilds the tree so the folder is shown.
    internal void RevealFolder(int folderId)
    {
        // An unknown id or a missing project service ends the reveal.
        Folder folder = _projectService?.Folders.GetFolder(folderId);
        if (folder is null) return;

        _projectService.Folders.ExpandAncestors(folderId);
        // When the folder belongs to a task's scope, the path to that task is expanded too, so the
        // folder's parent row is visible.
        if (folder.Scope.TaskId is { } folderTaskId && FindTask(folderTaskId) is { } task) ExpandPathTo(task);
        SelectTab("tasks");
        RebuildTaskTree();
    }

    // Returns true if shift/ctrl multi-select consumed the click (so the caller
    // should stop here rather than open the task normally). Ctrl toggles the
    // task, taking the current task in implicitly; shift selects the visible
    // range from the anchor (or the current task); ctrl+shift adds that range
    // to the selection. A plain click clears the selection and moves the anchor.
    private bool TryHandleMultiSelectClick(TaskViewModel task, KeyModifiers modifiers)
    {
        bool ctrl = modifiers.HasFlag(KeyModifiers.Control);
        bool shift = modifiers.HasFlag(KeyModifiers.Shift);

        if (ctrl && shift)
        {
            // With no anchor yet, the range starts at the currently open task.
            int? anchor = _selectionAnchorId ?? _vm?.Id;
            var range = TaskCompareLogic.ComputeShiftRangeSelection(VisibleTaskOrder(), anchor, task.Id);
            // When nothing is selected yet, the open task is added first, as the plain ctrl toggle
            // does.
            if (_selectedTaskIds.Count == 0 && _vm is not null)
                _selectedTaskIds.Add(_vm.Id);
            foreach (int id in range)
                _selectedTaskIds.Add(id);
            // An existing anchor is kept; only a missing one is set to the clicked task.
            _selectionAnchorId = anchor ?? task.Id;
            RebuildTaskTree();
            UpdateCompareButtonState();
            return true;
        }

        if (ctrl)
        {
            TaskCompareLogic.ToggleWithImplicitCurrent(_selectedTaskIds, _vm?.Id, task.Id);
            _selectionAnchorId = task.Id;
            RebuildTaskTree();
            UpdateCompareButtonState();
            return true;
        }

        if (shift)
        {
            int? anchor = _selectionAnchorId ?? _vm?.Id;
            var range = TaskCompareLogic.ComputeShiftRangeSelection(VisibleTaskOrder(), anchor, task.Id);
            // Plain shift replaces the selection with the range, unlike ctrl+shift, which adds to
            // it.
            _selectedTaskIds.Clear();
            foreach (int id in range)
                _selectedTaskIds.Add(id);
            _selectionAnchorId = anchor ?? task.Id;
            RebuildTaskTree();
            UpdateCompareButtonState();
            return true;
        }

        // A plain click clears any multi-selection and rebuilds the tree to drop the selection
        // highlight, then lets the caller open the task.
        if (_selectedTaskIds.Count > 0)
        {
            ClearTaskSelection();
            RebuildTaskTree();
        }
        _selectionAnchorId = task.Id;
        return false;
    }

    // Clears the multi-select set and its anchor.
    private void ClearTaskSelection()
    {
        _selectedTaskIds.Clear();
        _selectionAnchorId = null;
        UpdateCompareButtonState();
    }

    /// <summary>
    /// The button state depends only on the selection count, through TaskCompareLogic.CanCompare.
    /// </summary>
    private void UpdateCompareButtonState()
        => CompareTasksBtn.IsEnabled = TaskCompareLogic.CanCompare(_selectedTaskIds.Count);

    private void OnCompareTasks(object sender, RoutedEventArgs e)
    {
        if (_projectService is null) return;
        if (!TaskCompareLogic.CanCompare(_selectedTaskIds.Count)) return;

        var columns = new List<TaskCompareColumnViewModel>();
        foreach (int id in _selectedTaskIds)
        {
            // Tasks are loaded without output, and ids that fail to load are skipped.
            Core.Models.Task loaded = LoadTask(id, includeOutput: false);
            if (loaded is null) continue;
            columns.Add(new TaskCompareColumnViewModel(loaded));
        }
        // Compare needs two loaded tasks. If three are selected but two fail to load, nothing
        // opens.
        if (columns.Count < 2) return;

        ShowCompareTab(new TaskCompareViewModel(columns));
    }

    /// <summary>
    /// isHighlighted is fixed when the row is built, so pointer exit restores the accent tint for a
    /// highlighted row.
    /// </summary>
    private void AttachRowHoverAndDrag(Border row, bool isHighlighted)
    {
        row.PointerEntered += (_, _) =>
        {
            if (!isHighlighted) row.Background = AppTheme.Brush("BgOverlay");
        };
        row.PointerExited += (_, _) => row.Background = isHighlighted
            ? AppTheme.Brush("AccentBlueTint")
            : Brushes.Transparent;
        AttachRowPointerHandlers(row);
    }

    private void AttachRowPointerHandlers(Border row)
    {
        row.PointerPressed += (_, args) =>
        {
            // Only a left press arms a row for click or drag; the press point is kept in
            // TasksStack coordinates.
            if (!args.GetCurrentPoint(row).Properties.IsLeftButtonPressed) return;
            _pressRow = row;
            _pressPoint = args.GetPosition(TasksStack);
        };
        row.PointerMoved += (_, args) =>
        {
            // Moves count only on the row that was pressed, with no drag active and the left
            // button held.
            if (!ReferenceEquals(_pressRow, row) || _drag is not null || !args.GetCurrentPoint(row).Properties.IsLeftButtonPressed) return;
            Point p = args.GetPosition(TasksStack);
            // Only vertical travel counts: a press at y=100 starts a drag at y=107 but not at
            // y=105.
            if (Math.Abs(p.Y - _pressPoint.Y) > 6)
                StartDrag(row, args.Pointer, args.GetPosition(TasksScroll).Y);
        };
        row.PointerReleased += (_, args) =>
        {
            // A release becomes a click only when no drag started. StartDrag clears `_pressRow`,
            // so the release after a drag fails this check.
            if (args.InitialPressMouseButton != MouseButton.Left
                || !ReferenceEquals(_pressRow, row)
                || _drag is not null)
                return;
            _pressRow = null;
            OnRowClicked(row, args.KeyModifiers);
        };
    }

    // Attached to the whole tree (not per row).
    private void AttachTreeDragHandlers()
    {
        // With the pointer captured, TasksStack gets the moves. The ScrollViewer-relative Y drives
        // auto-scroll, and the stack-relative Y drives drop placement.
        TasksStack.PointerMoved += (_, args) =>
        {
            if (_drag is null) return;
            _dragViewY = args.GetPosition(TasksScroll).Y;
            UpdateDrag(args.GetPosition(TasksStack).Y);
            UpdateAutoScroll();
        };
        TasksStack.PointerReleased += (_, args) =>
        {
            if (_drag is null) return;
            // The final position is applied before the drop is committed.
            UpdateDrag(args.GetPosition(TasksStack).Y);
            EndDrag(commit: true);
        };
        // Losing capture ends the drag without committing.
        TasksStack.PointerCaptureLost += (_, _) => { if (_drag is not null) EndDrag(commit: false); };
    }

    private void OnRowClicked(Border row, KeyModifiers modifiers)
    {
        // Folder rows (Tag is a Folder, not a Task) toggle collapsed on click,
        // except while the tree is filtered.
        if (row.Tag is Folder folder)
        {
            // While the tree is filtered, a folder click does nothing.
            if (!TreeView.IsFiltering)
                ToggleFolderCollapsed(folder);
            return;
        }

        // Every non-folder row's Tag is a TaskViewModel.
        if (TryHandleMultiSelectClick((TaskViewModel)row.Tag, modifiers)) return;

        string target = TaskTabSelection.RowClickTab(((TaskViewModel)row.Tag).TaskType);
        // `_keepNotesTab` is set only for the NavigateTo call and then reset.
        if (target == "notes") _keepNotesTab = true;
        NavigateTo((TaskViewModel)row.Tag);
        _keepNotesTab = false;
        // The tab is switched only when it differs from the one already active.
        if (_activeTab != target) SelectTab(target);
    }

    // The dragged set: a folder row drags just that folder; a task row's set
    // comes from TaskTreeDropLogic.TaskPayload against this view's selection.
    private DragPayload PayloadFor(Border row)
    {
        if (row.Tag is Folder folder)
            return new DragPayload(Array.Empty<TaskViewModel>(), folder);
        return new DragPayload(
            TaskTreeDropLogic.TaskPayload((TaskViewModel)row.Tag, _selectedTaskIds, VisibleTaskOrder(), FindTask), null);
    }

    private void StartDrag(Border row, IPointer pointer, double viewY)
    {
        // Clearing the pressed row stops the later release from being handled as a click.
        _pressRow = null;
        _drag = PayloadFor(row);
        _dragPointer = pointer;
        _dragViewY = viewY;
        // Capturing to TasksStack sends later moves and the release to the tree-level handlers,
        // even outside the pressed row.
        pointer.Capture(TasksStack);
        // The Escape handler is added at the TopLevel with a tunnel route.
        if (TopLevel.GetTopLevel(this) is { } topLevel)
            topLevel.AddHandler(KeyDownEvent, OnDragKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);
        FadeDraggedRows();
    }

    // Escape cancels the in-progress drag. Handled at the TopLevel while
    // tunnelling, since neither the rows nor TasksStack take focus.
    private void OnDragKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || _drag is null) return;
        e.Handled = true;
        EndDrag(commit: false);
    }

    private void FadeDraggedRows()
    {
        List<Control> controls = TreeRowControls();
        // The indexes refer to `_treeRows`, which line up with the row controls once the drop
        // indicator is excluded. Indexes past the last control are skipped.
        foreach (int i in TaskTreeDropLogic.DraggedRowIndexes(_treeRows, _drag))
        {
            if (i < controls.Count) controls[i].Opacity = 0.45;
        }
    }

    /// <summary>
    /// The drop line indicator lives in TasksStack's children, so it is removed to keep the control
    /// indexes matched to `_treeRows`.
    /// </summary>
    private List<Control> TreeRowControls()
        => TasksStack.Children.Where(c => !ReferenceEquals(c, _dropLineIndicator)).ToList();

    private IReadOnlyList<DropRow> DropRows()
    {
        var list = new List<DropRow>();
        List<Control> controls = TreeRowControls();
        // Rows and controls are paired by index up to the shorter list, with each control's
        // current Y and height.
        for (int i = 0; i < controls.Count && i < _treeRows.Count; i++)
            list.Add(new DropRow(_treeRows[i], controls[i].Bounds.Y, controls[i].Bounds.Height));
        return list;
    }

    /// <summary>
    /// The result is null for an unknown task as well as for a top-level task.
    /// </summary>
    private int? ParentOfTask(int taskId) => FindTask(taskId)?.ParentTaskId;
}
