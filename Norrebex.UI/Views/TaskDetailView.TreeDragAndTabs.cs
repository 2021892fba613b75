using System;
using System.Collections.Generic;
using System.Linq;
using Norrebex.Core.Models;
using Norrebex.Core.Services;
using Norrebex.Plugins;
using Norrebex.UI.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace Norrebex.UI.Views;

internal sealed partial class TaskDetailView : UserControl
{
    /// <summary>While a drag is active, recompute the insertion point at the stack-local
    /// pointer Y: highlight the target row or draw the insertion line, per
    /// <see cref="TaskTreeDropLogic.Resolve"/>.</summary>
    private void UpdateDrag(double stackY)
    {
        // Resolve is given the stack-local Y, so callers must translate the pointer first; the
        // auto-scroll and hover-expand paths do this through DragStackY.
        _dropTarget = TaskTreeDropLogic.Resolve(stackY, DropRows(), _drag!);
        // The verdict is kept apart from the target so that a disallowed spot still has a resolved
        // target, but no feedback is drawn for it and EndDrag commits nothing.
        _dropAllowed = TaskTreeDropLogic.IsAllowed(
            _dropTarget, _drag!, _folders, ParentOfTask, TreeView.LocksReorder);

        ShowDropFeedback();
        TasksStack.Cursor = new Cursor(_dropAllowed ? StandardCursorType.DragMove : StandardCursorType.No);
        // This runs after the feedback is drawn, so a retarget onto a non-folder row cancels a
        // pending expand on the same move.
        UpdateHoverExpand();
    }

    /// <summary>Draw the current <see cref="_dropTarget"/>: an accent line in the gap for
    /// <see cref="TreeDropKind.Insert"/>, else a highlight on the row itself.</summary>
    private void ShowDropFeedback()
    {
        // Feedback is always rebuilt from scratch, so a stale line or highlight from the previous
        // target cannot linger.
        ClearDropFeedback();
        if (!_dropAllowed) return;

        if (_dropTarget.Kind == TreeDropKind.Insert)
        {
            _dropLineIndicator = new Border
            {
                Height = 2, Background = AppTheme.Brush("AccentBlue"),
                Margin = new Thickness(4, 0), IsHitTestVisible = false,
            };
            // The line is inserted as a real child of the stack, so it shifts the rows below it;
            // the clamp keeps an index one past the last row valid as an append.
            TasksStack.Children.Insert(
                Math.Clamp(_dropTarget.RowIndex, 0, TasksStack.Children.Count),
                _dropLineIndicator);
            return;
        }

        // ElementAtOrDefault returns null for an out-of-range index, so a target past the rendered
        // rows just draws no highlight.
        if (TreeRowControls().ElementAtOrDefault(_dropTarget.RowIndex) is Border row)
        {
            _dropHighlightRow = row;
            // The row's own background is saved so that ClearDropFeedback can put it back; a null
            // saved value falls back to Transparent.
            _dropHighlightSavedBg = row.Background;
            row.Background = AppTheme.Brush("AccentBlueTint");
        }
    }

    /// <summary>Remove the drop line and restore the highlighted row's own background.</summary>
    private void ClearDropFeedback()
    {
        if (_dropLineIndicator != null)
            TasksStack.Children.Remove(_dropLineIndicator);
        // The fields are reset even when nothing was shown, so a second call does nothing.
        _dropLineIndicator = null;
        if (_dropHighlightRow != null)
            _dropHighlightRow.Background = _dropHighlightSavedBg ?? Brushes.Transparent;
        _dropHighlightRow = null;
        _dropHighlightSavedBg = null;
    }

    /// <summary>Dwell-to-expand: start a timer once the cursor rests on a
    /// collapsed folder row during a drag; movement onto anything else cancels it.</summary>
    private void UpdateHoverExpand()
    {
        // Only a collapsed folder row counts; an already expanded folder or any other drop kind
        // yields null and cancels the dwell.
        int? over = _dropTarget.Kind == TreeDropKind.IntoFolder
            && _treeRows.ElementAtOrDefault(_dropTarget.RowIndex) is TaskTreeFolderRow { IsExpanded: false } folderRow
            ? folderRow.Folder.Id : null;
        // Moves within the same folder keep the running timer, so the 600 ms dwell is not
        // restarted on every pointer move.
        if (over == _hoverFolderId) return;

        _hoverExpandTimer?.Stop();
        _hoverFolderId = over;
        if (over is null) return;
        _hoverExpandTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        // The handler is removed before it is added, so reusing the timer across drags never
        // subscribes twice.
        _hoverExpandTimer.Tick -= OnHoverExpandTick;
        _hoverExpandTimer.Tick += OnHoverExpandTick;
        _hoverExpandTimer.Start();
    }

    /// <summary>The cursor rested on a collapsed folder long enough - expand it for the
    /// rest of the drag and retarget.</summary>
    private void OnHoverExpandTick(object? sender, EventArgs e)
    {
        _hoverExpandTimer?.Stop();
        // A tick that arrives after the drag ended, or after the hover was cancelled, is ignored.
        if (_drag is null || _hoverFolderId is not int folderId) return;
        // The id is cleared before expanding, because the rebuild calls UpdateHoverExpand again,
        // and the now-expanded folder must not start a new dwell.
        _hoverFolderId = null;
        ExpandFolderDuringDrag(folderId);
    }

    /// <summary>Expand <paramref name="folderId"/> for the rest of the drag: session-
    /// scoped only - the drop decides its real state.</summary>
    private void ExpandFolderDuringDrag(int folderId)
    {
        // Expansion is recorded only for this drag; EndDrag persists it only when the drop lands
        // inside that folder.
        _dragExpandedFolders.Add(folderId);
        // Feedback is cleared before the rebuild, because the rebuild replaces the row controls
        // that the line and highlight point at.
        ClearDropFeedback();
        RebuildTaskTree();
        UpdateDrag(DragStackY());
    }

    /// <summary>Current pointer Y in stack-local coordinates - the tracked <c>_dragViewY</c>
    /// translated across the view, so it is also valid while auto-scrolling moves the content.</summary>
    private double DragStackY() =>
        TasksScroll.TranslatePoint(new Point(0, _dragViewY), TasksStack)?.Y ?? _dragViewY;

    /// <summary>Re-evaluate edge auto-scroll for the tracked pointer Y and start or stop
    /// the timer per <see cref="TaskTreeDropLogic.AutoScrollStep"/>.</summary>
    private void UpdateAutoScroll()
    {
        double height = TasksScroll.Bounds.Height;
        _autoScrollStep = TaskTreeDropLogic.AutoScrollStep(_dragViewY, height, AutoScrollEdge);
        // A zero step means the pointer is outside both edge bands, so the timer stops and the
        // timer object is kept for reuse.
        if (_autoScrollStep == 0) { _autoScrollTimer?.Stop(); return; }

        if (_autoScrollTimer is null)
        {
            _autoScrollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            // The handler is attached once, when the timer is created; later calls only restart
            // it.
            _autoScrollTimer.Tick += (_, _) => AutoScrollTick();
        }
        _autoScrollTimer.Start();
    }

    /// <summary>Scroll one tick toward the active edge (clamped to the content extent),
    /// then recompute the drop target at the still-stationary pointer.</summary>
    private void AutoScrollTick()
    {
        if (_drag is null || _autoScrollStep == 0) { _autoScrollTimer?.Stop(); return; }
        // The limit is never negative, so content shorter than the viewport clamps the offset to
        // 0.
        double maxOffset = Math.Max(0, TasksScroll.Extent.Height - TasksScroll.Viewport.Height);
        TasksScroll.Offset = new Vector(TasksScroll.Offset.X,
            Math.Clamp(TasksScroll.Offset.Y + _autoScrollStep, 0, maxOffset));
        // The pointer is still, but the content moved under it, so the target is resolved again
        // from the translated Y.
        UpdateDrag(DragStackY());
    }

    /// <summary>End the gesture: clear the feedback and auto-scroll, release the captured
    /// pointer and cursor, then move the payload to the last <see cref="_dropTarget"/> and
    /// persist.</summary>
    private void EndDrag(bool commit)
    {
        var drag = _drag;
        if (drag is null) return;
        // _drag is cleared first, so a pending hover or scroll tick that fires during teardown
        // returns at once, and a second EndDrag call does nothing.
        _drag = null;
        _hoverExpandTimer?.Stop();
        _hoverFolderId = null;
        _autoScrollTimer?.Stop();
        // The drag-time key handler is removed from the top level, so key presses after the drag
        // no longer reach it.
        TopLevel.GetTopLevel(this)?.RemoveHandler(KeyDownEvent, OnDragKeyDown);
        TasksStack.Cursor = null;
        ClearDropFeedback();
        var dragPointer = _dragPointer; _dragPointer = null;
        dragPointer?.Capture(null);

        // Read the final drop state after the pointer has been released:
        // pause-then-release produces one last PointerMoved before Released, so reading
        // _dropTarget any earlier would apply a stale target.
        var target = _dropTarget;
        // The target is reset before committing, so no later update can reuse this gesture's
        // target.
        _dropTarget = TreeDropTarget.None;
        // _dropAllowed is checked as well as commit, so a release over a disallowed spot cancels
        // like Escape.
        bool committed = commit && _dropAllowed && CommitTreeDrop(target, drag);
        foreach (int folderId in _dragExpandedFolders)
        {
            // A folder opened during the drag stays open only if the committed drop lands inside
            // it; otherwise it returns to its stored collapsed state on rebuild.
            if (committed && TaskTreeDropLogic.LandsInside(target, folderId, _folders))
                _projectService?.Folders.SetFolderCollapsed(folderId, false);
        }
        _dragExpandedFolders.Clear();
        // After a commit the host reloads and rebuilds; otherwise only the local tree is rebuilt,
        // which drops the temporary expansions.
        if (committed && _onTasksReordered is not null)
        {
            // A drag inside another task's children tab must not yank the open tab
            // back to its own children.
            _keepTasksTab = true;
            _onTasksReordered();
        }
        else RebuildTaskTree();
    }

    /// <summary>Persist the payload per the drop target: move a folder/tasks INTO a
    /// folder, reparent onto a task, or reach a target's SCOPE (handles moving between
    /// the top level and a task's children) and then order the whole container through
    /// <see cref="PlaceInContainer"/>.</summary>
    private bool CommitTreeDrop(TreeDropTarget target, DragPayload payload)
    {
        if (_projectService is null) return false;
        var folders = _projectService.Folders;
        // Task ids are collected once because IntoFolder needs them as a list; the other branches
        // use the task objects.
        var taskIds = payload.Tasks.Select(t => t.Id).ToList();
        switch (target.Kind)
        {
            case TreeDropKind.IntoFolder:
                // TargetId is taken as set for IntoFolder targets. The dragged folder, if there is
                // one, moves together with the tasks.
                return folders.MoveIntoFolder(target.TargetId!.Value, taskIds,
                    payload.Folder is { } dropped ? new[] { dropped.Id } : Array.Empty<int>());
            case TreeDropKind.ReparentOnto:
                foreach (var task in payload.Tasks)
                    _projectService.ReparentTask(task.Id, target.TargetId, task.ProjectId);
                // ReparentOnto reports success without the service returning a result.
                return true;
            case TreeDropKind.Insert:
                // Only tasks whose scope differs from the target's scope are reparented; tasks
                // already in that scope are only reordered.
                foreach (var task in payload.Tasks.Where(t =>
                    FolderScope.ForItem(t.ProjectId, t.ParentTaskId) != target.Scope))
                    _projectService.ReparentTask(task.Id, target.Scope.TaskId, task.ProjectId);
                bool movesAFolder = payload.Folder is not null;
                // The container order is rebuilt for both the moved and the unmoved entries.
                return PlaceInContainer(target, payload.Entries, movesAFolder);
        }
        return false;
    }

    /// <summary>Order the container at the target's scope by splicing the dragged
    /// entries in at the drop edge. A scope without folders that receives no folder
    /// keeps the plain sibling order; every other container goes through
    /// <see cref="FolderService.ArrangeContainer"/>.</summary>
    private bool PlaceInContainer(TreeDropTarget target, IReadOnlyList<FolderEntry> entries, bool movesAFolder)
    {
        var order = TaskTreeDropLogic.BuildContainerOrder(
            TaskTreeLayout.ContainerRows(_treeRows, target.Scope, target.FolderId).Select(r => r.Entry).ToList(),
            entries, target.Before);
        // The plain sibling order is used only when the drop is not inside a folder, no folder is
        // moved, and the scope has no folders at all; adding one folder anywhere sends the scope
        // through ArrangeContainer.
        bool usesSiblingOrder = target.FolderId is null && !movesAFolder
            && !_folders.Folders.Any(x => x.Scope == target.Scope);
        if (usesSiblingOrder)
        {
            PersistSiblingOrder(target.Scope.TaskId,
                order.Select(e => e.Id).ToList());
            return true;
        }
        return _projectService!.Folders.ArrangeContainer(target.Scope, target.FolderId, order);
    }

    /// <summary>Persist the order of a task scope's unfoldered children, resolving the
    /// project id for the top-level case.</summary>
    private void PersistSiblingOrder(int? parentId, List<int> orderedIds)
    {
        if (parentId is null)
        {
            _projectService!.ReorderTopLevelTasks(orderedIds,
                _allTasks.Count > 0 ? _allTasks[0].ProjectId : (int?)null);
        }
        else _projectService!.ReorderChildTasks(orderedIds);
    }

    internal void SelectTab(string tab, bool silent = false)
    {
        // Fall back to the tasks tab if Compare is not loaded - otherwise no fixed tab
        // would take the visibility pass.
        if (tab == "compare" && !_compareLoaded) tab = "tasks";
        // A stale persisted "branches" tab redirects to Notes.
        if (tab == "branches") tab = "notes";
        _activeTab = tab;
        // Visibility is set before the content handler runs, so handlers populate a panel that is
        // already shown.
        UpdateFixedTabVisibility(tab);
        UpdatePluginTabVisibility(tab);
        ShowSelectedTabContent(tab);
        // With silent set, the tab is switched without raising TabChanged, so the change is not
        // persisted.
        if (!silent) TabChanged?.Invoke(this, TaskTabSelection.ToPersistedTab(tab));
    }

    private void ShowCompareTab(TaskCompareViewModel vm)
    {
        // The compare view is built and wired once; later calls only reload it.
        if (_compareView == null)
        {
            _compareView = new TaskCompareView();
            _compareView.ChildrenRequested += OnCompareChildrenRequested;
            _compareView.FilesDropped += OnCompareFilesDropped;
            _compareView.FilesTabRequested += OnCompareFilesTabRequested;
            _compareView.OpenAttachment = OpenAttachment;
            _compareView.LinkScroll = CompareLinkScrollCheck.IsChecked == true;
            ComparePanel.Children.Add(_compareView);
        }
        _compareView.Load(vm);
        _compareLoaded = true;
        CompareTabBtn.Content = MakeTabContent(Language.TabCompare, vm.Columns.Count);
        CompareTabBorder.IsVisible = true;
        // _compareLoaded is set before SelectTab, because SelectTab would otherwise send "compare"
        // to the tasks tab.
        SelectTab("compare");
    }

    /// <summary>Recompile the compare columns from the current data.</summary>
    private void ReloadComparison()
    {
        var columns = _compareView!.TaskIds
            .Select(id => LoadTask(id, persistLastOpen: false))
            .OfType<Norrebex.Core.Models.Task>()
            .Select(t => new TaskCompareColumnViewModel(t));
        _compareView.Load(new TaskCompareViewModel(columns));
    }

    /// <summary>Close the Compare tab. Clears the task selection (so the tree reads as
    /// closed) and falls back to another tab only when Compare was the active tab.</summary>
    private void CloseCompareTab(bool selectFallbackTab = true)
    {
        // This is read before anything else changes, since only an active compare tab needs a
        // fallback.
        bool wasActive = _activeTab == "compare";
        _compareView?.Unload();
        _compareLoaded = false;
        CompareTabBorder.IsVisible = false;
        CompareLinkScrollCheck.IsVisible = false;
        ComparePanel.IsVisible = false;
        if (_selectedTaskIds.Count > 0)
        {
            ClearTaskSelection();
            RebuildTaskTree();
        }
        if (!wasActive) return;
        // The fallback tab is worked out from the compare tab, which is still the active tab here.
        if (selectFallbackTab) SelectTab(TaskTabSelection.TabAfterCompareClosed(_activeTab));
        else _activeTab = TaskTabSelection.TabAfterCompareClosed(_activeTab);
    }

    private void OnCompareChildrenRequested(Button anchor, int taskId)
    {
        var children = TaskCompareLogic.ResolveChildrenForDropdown(_allTasks, taskId);
        // With no children, no dropdown is opened.
        if (children.Count == 0) return;
        ShowMillerDropdown(anchor, children);
    }

    private void OnCompareTab(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => SelectTab("compare");

    private void OnCloseCompareTab(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => CloseCompareTab();

    private void OnCompareLinkScrollChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_compareView != null)
            _compareView.LinkScroll = CompareLinkScrollCheck.IsChecked == true;
    }

    private Dictionary<string, Action> CreateTabContentHandlers() => new()
    {
        ["tasks"] = ShowTaskTree,
        ["files"] = RebuildFiles,
        ["kanban"] = ShowKanbanTabIfReady,
        ["todolist"] = ShowTodoListTabIfReady,
        ["compare"] = () => _compareView?.RefreshLayout(),
    };

    private void UpdateFixedTabVisibility(string tab)
    {
        // The tab table is built on first use, after the named controls exist, and reused after
        // that.
        _fixedTabs ??=
        [
            ("notes", NotesPanel, NotesTabBtn, NotesTabBorder),
            ("tasks", TasksPanel, ChildrenTabBtn, ChildrenTabBorder),
            ("compare", ComparePanel, CompareTabBtn, CompareTabBorder),
            ("files", FilesPanel, FilesTabBtn, FilesTabBorder),
            ("kanban", KanbanPanel, KanbanTabBtn, KanbanTabBorder),
            ("todolist", TodoListPanel, TodoListTabBtn, TodoListTabBorder),
        ];
        foreach (var (key, panel, button, border) in _fixedTabs)
        {
            bool active = tab == key;
            panel.IsVisible = active;
            SetTabActive(button, border, active, key);
        }
        CompareLinkScrollCheck.IsVisible = tab == "compare";
        UpdateNotesAttachments();
    }

    private void UpdateNotesAttachments()
    {
        AttachmentsPopover.SetSource(_notesAttachmentsBtn, new AttachmentsPopover.Source(
            _vm?.Attachments ?? new System.Collections.ObjectModel.ObservableCollection<Norrebex.Core.Models.Attachment>(),
            a => OpenAttachment(a, _notesAttachmentsBtn),
            () => SelectTab("files")));
        // The &= operator can only hide the button; it is shown only when already visible and the
        // notes tab is active.
        _notesAttachmentsBtn.IsVisible &= _activeTab == "notes";
    }

    private async void OpenAttachment(Norrebex.Core.Models.Attachment attachment, Control anchor)
    {
        bool handled = _projectService is null
            || await AttachmentOpener.OpenAsync(_projectService, attachment);
        if (!handled)
            MainWindow.Instance?.ShowTransientMessage(Language.AttachmentOpenFailed, anchor);
    }

    private void OnCompareFilesTabRequested(int taskId) => OpenTaskOnTab(taskId, "files");

    /// <summary>Re-render after an attachment add/toggle/delete.</summary>
    private void RefreshAttachments()
    {
        _vm?.Refresh();
        RebuildFiles();
        UpdateTabBadges();
        // The comparison is reloaded only when it includes the current task, since only then do
        // its attachments show there.
        if (_vm is not null && _compareLoaded && _compareView!.TaskIds.Contains(_vm.Id))
            ReloadComparison();
    }

    private void UpdatePluginTabVisibility(string tab)
    {
        ITaskTabProvider? activeProvider = null;
        foreach (var (key, (button, panel, provider)) in _pluginTabs)
        {
            bool active = tab == key;
            panel.IsVisible = active;
            // Plugin tab buttons take their parent Border as the tab border; a different parent
            // passes null.
            SetTabActive(button, button.Parent as Border, active, key);
            if (!active) continue;
            activeProvider = provider;
            // The active provider is told the current task each time its tab is shown.
            if (_vm is not null) provider.OnTaskChanged(_vm.Id);
        }
        ShowPluginTabAction(activeProvider);
    }

    private void ShowPluginTabAction(ITaskTabProvider? provider)
    {
        var action = provider is null ? null : TaskTabSelection.PluginTabAction(provider);
        // The provider doubles as the action target only when it declares an action.
        _pluginTabAction = action.HasValue ? (ITaskTabAction?)provider : null;
        PluginTabActionBtn.IsVisible = action.HasValue;
        if (!action.HasValue) return;
        PluginTabActionBtn.Content = action.Value.Icon is null
            ? action.Value.Label
            : MakeActionContent(action.Value.Icon, action.Value.Label);
        ToolTip.SetTip(PluginTabActionBtn,
            string.IsNullOrWhiteSpace(action.Value.Tooltip) ? null : action.Value.Tooltip);
    }

    private StackPanel MakeActionContent(Geometry icon, string label)
    {
        var iconPath = new Avalonia.Controls.Shapes.Path { Data = icon, Width = 24, Height = 24, StrokeThickness = 2, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round };
        // The icon stroke follows the button foreground, so it recolours with the theme and hover
        // states.
        iconPath.Bind(Shape.StrokeProperty, PluginTabActionBtn.GetObservable(TemplatedControl.ForegroundProperty));
        return new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 5,
            Children =
            {
                new Viewbox { Width = IndicatorSize, Height = IndicatorSize, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Child = iconPath },
                new TextBlock { Text = label, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
            },
        };
    }

    private void OnPluginTabAction(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // A plugin exception is logged and not thrown, so a failing plugin cannot take the view
        // down.
        try { _pluginTabAction?.OnActionClicked(PluginTabActionBtn); }
        catch (Exception ex) { AppPaths.Log("Plugin tab action failed", ex); }
    }

    private void ShowSelectedTabContent(string tab)
    {
        // Tabs without a handler, such as notes and plugin tabs, need no content refresh here.
        if (_tabContentHandlers.TryGetValue(tab, out var handler)) handler();
    }

    private void ShowKanbanTabIfReady()
    {
        if (_vm is null || _projectService is null) return;
        ShowKanbanTab();
    }

    private void ShowTodoListTabIfReady()
    {
        if (_vm is null || _projectService is null) return;
        ShowTodoListTab();
    }

    private void ShowKanbanTab()
    {
        if (_kanbanBoard is null)
        {
            _kanbanBoard = new KanbanBoardView();
            _kanbanBoard.NavigateToKanbanTask += OnKanbanBoardNavigateRequested;
            // The board adds/removes columns and cards - the task row's status
            // badges and the Kanban tab dot must follow.
            _kanbanBoard.CardStatusChanged += (_, _) =>
            {
                // Board edits (create/move/delete) funnel into the same counts.
                _branchesByTask = null;
                _vm?.Refresh();
                TaskStatusChanged?.Invoke(this, EventArgs.Empty);
                RebuildMillerBar();
            };
            _kanbanBoard.CardSelectionChanged += (_, _) => RebuildMillerBar();
            KanbanPanel.Children.Add(_kanbanBoard);
        }

        // The task is reloaded rather than taken from the view model, so the board shows current
        // stored data.
        var task = LoadTask(_vm!.Id, persistLastOpen: false);
        if (task is not null) _kanbanBoard.Load(task, _projectService!, App.KanbanProfileService);
    }

    private void ShowTodoListTab()
    {
        if (_todoListView is null)
        {
            _todoListView = new TodoListView();
            _todoListView.NavigateToItem += OnTodoListItemNavigate;
            _todoListView.ItemsChanged += OnTodoListItemsChanged;
            TodoListPanel.Children.Add(_todoListView);
        }

        var task = LoadTask(_vm!.Id, persistLastOpen: false);
        if (task is not null) _todoListView.Load(task, _projectService!);
    }

    /// <summary>The To-Do list tab's per-item link: opens the linked task, keeping
    /// the notes tab.</summary>
    private void OnTodoListItemNavigate(object? sender, int itemId)
    {
        if (_projectService is null) return;
        var item = LoadTask(itemId, persistLastOpen: false);
        if (item is null) return;              // deleted subtask
        // The notes tab is kept, so moving to the linked task does not switch tabs.
        _keepNotesTab = true;
        NavigateTo(new TaskViewModel(item, _projectService));
    }

    /// <summary>An add/remove/edit committed in the tab's own list: refresh the
    /// row's status badges, the tab badges and the trail, and ask the host to
    /// reorder, since a child add or remove changes the children badge's count.</summary>
    private void OnTodoListItemsChanged(object? sender, EventArgs e)
    {
        _branchesByTask = null;
        _vm?.Refresh();
        TaskStatusChanged?.Invoke(this, EventArgs.Empty);
        UpdateTabBadges();
        RebuildMillerBar();
        _onTasksReordered?.Invoke();
    }
}
