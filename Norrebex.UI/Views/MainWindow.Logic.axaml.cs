/*
 * Holds window-side helpers for popup placement, staged startup and markdown sync, plus pure
 * functions that turn a few navigation flags into toolbar decisions. PopupPositioner is a one-shot
 * LayoutUpdated handler: it detaches itself, drops the popup from the owner's pending set, then
 * places the popup from its measured size. StartupCoordinator holds off workspace restore until
 * both the editor and services flags are set, then waits for the splash to close before showing
 * the window. GetToolbarState builds the MainToolbarState that the back, forward, new-item and
 * visibility rules read, so those rules see only its four booleans.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using Norrebex.Core.Models;
using Task = System.Threading.Tasks.Task;
using Norrebex.Database;
using Norrebex.UI.Services;
using Norrebex.UI.ViewModels;

namespace Norrebex.UI.Views;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// The placement reads popup Bounds from a LayoutUpdated callback, after a layout pass has
    /// sized the popup; handler must be the very delegate that was subscribed so the first line can
    /// detach it.
    /// </summary>
    private sealed class PopupPositioner
    {
        public Control popup;
        public System.EventHandler handler;
        public MainWindow owner;
        public Point bottomRight;
        public System.Action<double, double> positioned;
        public Control anchor;

        internal void RepositionPopup(object sender, System.EventArgs e)
        {
            // Detaching first makes placement run once; otherwise it would rerun on every later
            // layout pass.
            popup.LayoutUpdated -= handler;
            owner._pendingReposition.Remove(popup);
            double width = popup.Bounds.Width;
            double height = popup.Bounds.Height;
            // Right-align to the captured anchor and clamp to the window bounds.
            double x = bottomRight.X - width;
            double y = bottomRight.Y;
            const double margin = 4d;
            if (x < margin)
            {
                x = margin;
            }

            // The right clamp runs after the left one and wins: in a 100-wide window a 100-wide
            // popup goes from 4 to -4.
            if (x + width > owner.Bounds.Width - margin)
            {
                x = owner.Bounds.Width - width - margin;
            }

            // Only the bottom edge is clamped; an overflowing popup is lifted above the captured
            // point rather than shrunk.
            if (y + height > owner.Bounds.Height - margin)
            {
                y = owner.Bounds.Height - height - margin;
            }

            Canvas.SetLeft(popup, x);
            Canvas.SetTop(popup, y);
            // The callback gets the anchor's horizontal centre, bottomRight.X minus half the
            // anchor width, and the final left edge.
            positioned?.Invoke(bottomRight.X - anchor.Bounds.Width / 2d, x);
        }
    }

    /// <summary>
    /// Callers set both ready flags through the setters and then call CompleteStartup; it does
    /// nothing until both are true, so whichever part finishes last triggers the restore.
    /// </summary>
    private sealed class StartupCoordinator
    {
        public bool windowRevealed;
        public MainWindow window;
        public bool editorReady;
        public bool servicesReady;
        public bool startupDone;

        internal void RevealWindow()
        {
            // RevealWindow can be reached from MarkMainReady and from the splash continuation;
            // this flag makes the second call a no-op.
            if (windowRevealed)
            {
                return;
            }

            windowRevealed = true;
            window.ShowInTaskbar = true;
            window.Opacity = 1d;
            window.Activate();
        }

        internal void CompleteStartup()
        {
            // startupDone keeps the restore and channel start from running twice if
            // CompleteStartup is called again.
            if (!editorReady || !servicesReady || startupDone)
            {
                return;
            }

            startupDone = true;
            StartupProgress.Report(
                (5, "Restoring workspace..."));
            var settings = App.SettingsService.Load();
            // A LastProjectId of zero or less means nothing to restore, and the saved task id and
            // tab are then ignored too.
            if (settings.LastProjectId > 0)
            {
                window.NavigateToHistoryEntry((settings.LastProjectId, settings.LastTaskId,
                    settings.LastTab));
            }

            // The startup-failed flag is cleared only after the restore navigation has returned
            // without throwing.
            BackupService.ClearStartupFailedFlag(App.DataDir);
            window.StartPackageChannel();
            // TrySetResult tolerates MainReady already being completed, since MarkMainReady
            // completes it too.
            StartupProgress.MainReady.TrySetResult();
            // The continuation runs on the thread pool, so OnSplashClosed posts RevealWindow to
            // the UI thread instead of touching the window itself.
            StartupProgress.SplashClosed.Task.ContinueWith(OnSplashClosed,
                TaskScheduler.Default);
        }

        internal void OnSplashClosed(Task _)
        {
            Dispatcher.UIThread.Post(RevealWindow);
        }

        internal void SetEditorReady(bool ready)
        {
            editorReady = ready;
        }

        internal void SetServicesReady(bool ready)
        {
            servicesReady = ready;
        }

        internal void MarkMainReady()
        {
            StartupProgress.MainReady.TrySetResult();
            RevealWindow();
        }
    }

    private async Task SyncMdAsync()
    {
        var projectViewModel = _vm.SelectedProject;
        if (projectViewModel == null || !MdSyncService.AnyFolderHasMdFiles(projectViewModel.MdRepoPaths))
        {
            return;
        }

        // The button stays disabled and the editor read-only while the sync awaits, so no second
        // sync or edit can interleave; the finally block undoes both.
        BtnSyncMd.IsEnabled = false;
        var sharedEditor = App.SharedEditor;
        string text;
        try
        {
            try
            {
                if (sharedEditor != null)
                {
                    await sharedEditor.SetReadOnlyAsync(true);
                }

                var result = await new MdSyncService(App.ProjectService, App.NoteHistoryService,
                        App.OpenWorkerMainConnection).SyncAsync(
                        projectViewModel.Id, projectViewModel.MdRepoPaths);
                projectViewModel.RefreshTasks();
                _projectDetail?.ReloadChangedTaskContent(result.ChangedTaskIds);
                UpdateToolbarControls();
                text = result.Summary();
            }
            catch (Exception ex)
            {
                // Failures become a message instead of propagating, so the same result popup
                // reports both outcomes.
                text = Language.MdSyncFailed(ex.Message);
            }
        }
        finally
        {
            BtnSyncMd.IsEnabled = true;
            if (sharedEditor != null)
            {
                await sharedEditor.SetReadOnlyAsync(false);
            }
        }

        ShowSyncResultPopup(text);
    }
}


/// <summary>
/// The flags come from GetToolbarState. A title label needs archive detail without task detail.
/// </summary>
internal readonly record struct MainToolbarState(bool OnProjectList, bool OnTaskDetail,
    bool OnArchiveList, bool OnArchiveDetail)
{
    internal bool ShowProjectTitlePanel => ShowNavigation;

    internal bool ShowProjectTitleLabel
        => OnArchiveDetail && !OnTaskDetail;

    internal bool ShowNavigation => OnTaskDetail || OnArchiveList;

    internal bool ShowArchiveHeader
        => OnArchiveList && !OnArchiveDetail;

    internal bool ShowProjectListControls => OnProjectList;
}


internal readonly record struct NavButtonState(bool IsVisible, bool IsEnabled);


internal readonly record struct SearchTaskButtonState(bool IsVisible, bool IsActive);


internal static class MainWindowLogic
{
    /// <summary>
    /// Saves only once, only with a ready editor, and only for Undefined, WindowClosing or
    /// OSShutdown; any other close reason skips the save.
    /// </summary>
    internal static bool ShouldSaveNoteBeforeClosing(
        bool closeAlreadyCancelled,
        bool noteAlreadySaved,
        bool editorReady,
        WindowCloseReason reason)
        => !closeAlreadyCancelled && !noteAlreadySaved && editorReady
           && (reason == WindowCloseReason.Undefined
               || reason == WindowCloseReason.WindowClosing
               || reason == WindowCloseReason.OSShutdown);

    /// <summary>
    /// OnTaskDetail simply mirrors hasSelectedProject, so it can be true in archive mode as well.
    /// </summary>
    internal static MainToolbarState GetToolbarState(
        bool isArchiveMode,
        bool hasSelectedProject,
        bool hasSelectedArchivedProject)
        => new MainToolbarState(
                !isArchiveMode && !hasSelectedProject,
                hasSelectedProject,
                isArchiveMode,
                isArchiveMode && hasSelectedArchivedProject);

    /// <summary>
    /// Archive states take priority over history: in archive detail with navCursor 3 the result is
    /// still CloseArchivedProject.
    /// </summary>
    internal static BackAction GetBackAction(MainToolbarState state,
        int navCursor)
    {
        if (state.OnArchiveDetail)
            return BackAction.CloseArchivedProject;
        else if (state.OnArchiveList)
            return BackAction.LeaveArchive;
        else if (navCursor <= 0)
            return BackAction.None;
        else
            return BackAction.History;
    }

    /// <summary>
    /// navCursor indexes a history of navCount entries; cursor 2 of count 4 can go forward, cursor
    /// 3 cannot.
    /// </summary>
    internal static bool CanGoForward(MainToolbarState state,
        int navCursor, int navCount)
        => !state.OnArchiveList && navCursor < navCount - 1;

    internal static NavButtonState GetBackButtonState(
        MainToolbarState state, int navCursor)
        => new NavButtonState(
                state.ShowNavigation,
                GetBackAction(state, navCursor) != BackAction.None);

    internal static NavButtonState GetForwardButtonState(
        MainToolbarState state, int navCursor, int navCount)
        => new NavButtonState(
                state.ShowNavigation,
                CanGoForward(state, navCursor, navCount));

    /// <summary>
    /// Null task ids compare equal, so moving between two null tasks never restores the tab.
    /// </summary>
    internal static bool ShouldBackRestoreTasksTab(int? currentTaskId,
        string currentTab, int? previousTaskId)
    {
        return (currentTab == "notes" || currentTab == "kanban"
                    || currentTab == "todolist")
               && currentTaskId != previousTaskId;
    }

    internal static SearchTaskButtonState GetSearchTaskButtonState(
        bool onTaskDetail, bool taskSearchPanelOpen)
        => new SearchTaskButtonState(
                onTaskDetail,
                onTaskDetail && taskSearchPanelOpen);

    /// <summary>
    /// New items need task detail outside the archive list, with no fullscreen editor and no
    /// overlay.
    /// </summary>
    internal static bool CanOpenNewItem(
        MainToolbarState state, bool isFullscreenEditor, bool hasOverlay)
        => state.OnTaskDetail && !state.OnArchiveList
               && !isFullscreenEditor && !hasOverlay;

    internal static NorrebexStatus GetToolbarTintStatus(bool onTaskDetail,
        NorrebexStatus? selectedProjectStatus)
    {
        return !onTaskDetail ? NorrebexStatus.Grey
                   : selectedProjectStatus ?? NorrebexStatus.Grey;
    }

    /// <summary>
    /// Grey and any unmatched status fall back to the neutral resource key; the border mapping
    /// below follows the same pattern.
    /// </summary>
    internal static string GetToolbarTintBrushKey(
        NorrebexStatus status)
    {
        switch (status)
        {
        case NorrebexStatus.Green:
            return "NorrebexGreenToolbar";

        case NorrebexStatus.Orange:
            return "NorrebexOrangeToolbar";

        case NorrebexStatus.Red:
            return "NorrebexRedToolbar";

        default:
            return "BgTertiary";
        }
    }

    internal static string GetToolbarBorderBrushKey(
        NorrebexStatus status)
    {
        switch (status)
        {
        case NorrebexStatus.Green:
            return "NorrebexGreenToolbarBorder";

        case NorrebexStatus.Orange:
            return "NorrebexOrangeToolbarBorder";

        case NorrebexStatus.Red:
            return "NorrebexRedToolbarBorder";

        default:
            return "BorderDefault";
        }
    }

    /// <summary>
    /// Flatten merges nested aggregates and InnerException takes the first inner error, falling
    /// back to the aggregate itself when there is none.
    /// </summary>
    internal static string FormatServicesInitFailure(
        System.AggregateException error)
    {
        System.Exception flattened =
            error.Flatten().InnerException ?? error;
        return
            $"Failed to initialize app services: {flattened.GetType().Name}: {flattened.Message}";
    }
}
