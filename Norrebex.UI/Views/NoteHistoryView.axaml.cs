/*
 * Shows a note's saved snapshots as a list of cards and turns user actions on them into events for
 * the host. Initialize stores which parent and service to read from, then calls Refresh, which
 * rebuilds every card from the service. Clicking a clickable card toggles a selection; on select,
 * it loads that snapshot and its predecessor off the UI thread and raises DiffRequested with both
 * as HTML. A shared counter, _diffFetchToken, is bumped on each deselect, on each rebuild that had
 * a selection and on each new fetch, so an earlier, slower fetch cannot raise a diff after the
 * user has moved on. Restore buttons, Escape and close raise their own events.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Norrebex.Core;
using Norrebex.Core.Models;
using Norrebex.Core.Services;

namespace Norrebex.UI.Views;

/// <summary>
/// Notes historypaneeli: listaa snapshotit, toggle click toggles diff.
/// </summary>
internal sealed partial class NoteHistoryView : UserControl
{
    /// <summary>
    /// Null means no history is available: Refresh then leaves the list empty, and clicks and
    /// restore do nothing.
    /// </summary>
    private NoteHistoryService? _historyService;
    private int _parentId;
    private string _parentType = "task";

    internal event EventHandler<string>? RestoreRequested;
    internal event EventHandler<DiffRequestedEventArgs>? DiffRequested;
    internal event EventHandler? DiffCleared;
    internal event EventHandler? CloseRequested;

    /// <summary>
    /// Holds the last loaded list, so card state and the previous-snapshot lookup for a diff use
    /// the same order the cards were built from.
    /// </summary>
    private System.Collections.Generic.List<NoteSnapshot> _snapshots = new();
    /// <summary>
    /// Id of the highlighted card, or null when none; only Refresh and UpdateCardHighlight change
    /// it.
    /// </summary>
    private int? _selectedId;
    /// <summary>
    /// Generation counter for diff fetches: a fetch remembers the value it set and raises its
    /// result only if no later increment happened.
    /// </summary>
    private int _diffFetchToken;

    internal NoteHistoryView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Must run before the view shows anything; parentType and parentId pick whose snapshots
    /// GetSnapshots returns, and a null service leaves the panel empty.
    /// </summary>
    internal void Initialize(string parentType, int parentId, NoteHistoryService? historyService)
    {
        _parentType = parentType;
        _parentId = parentId;
        _historyService = historyService;
        HistoryTitle.Text = Language.NoteHistory;
        Refresh();
    }

    internal void Refresh()
    {
        SnapshotStack.Children.Clear();
        // Cards are rebuilt with the default border, so the old selection must not survive the
        // rebuild; nor may its diff (another task's note may now be shown), fetched or not.
        if (_selectedId is not null)
        {
            _diffFetchToken++;
            DiffCleared?.Invoke(this, EventArgs.Empty);
        }
        _selectedId = null;

        if (_historyService == null)
            return;

        // Materialised once so that card building and later diff lookups do not query the service
        // again.
        _snapshots = _historyService.GetSnapshots(_parentType, _parentId).ToList();

        if (_snapshots.Count == 0)
        {
            SnapshotStack.Children.Add(new TextBlock
            {
                Text = Language.NoteHistoryEmpty,
                Foreground = AppTheme.Brush("FgMuted"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            });
            return;
        }

        foreach (var snap in _snapshots)
            SnapshotStack.Children.Add(CreateSnapshotCard(snap));
    }

    private Border CreateSnapshotCard(NoteSnapshot snapshot)
    {
        // State is computed against the whole list, which is why _snapshots is assigned before any
        // card is created.
        var cardState = NoteHistoryViewLogic.GetCardState(snapshot, _snapshots);

        var card = new Border
        {
            Background = AppTheme.Brush(cardState.BackgroundKey),
            BorderBrush = AppTheme.Brush("BorderDefault"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 6),
            Cursor = new Cursor(cardState.IsClickable
                ? StandardCursorType.Hand
                : StandardCursorType.Arrow),
            Tag = snapshot
        };

        var infoStack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2
        };

        infoStack.Children.Add(MakeSnapshotTimestamp(snapshot));
        infoStack.Children.Add(MakeSnapshotDescriptionRow(snapshot));
        AddRestoreButtonIfNeeded(infoStack, snapshot, cardState.IsCurrent);

        card.Child = infoStack;

        // Non-clickable cards get no handler at all, matching the arrow cursor set above.
        if (cardState.IsClickable)
            card.PointerPressed += OnCardClick;
        return card;
    }

    private static TextBlock MakeSnapshotTimestamp(NoteSnapshot snapshot) => new TextBlock
    {
        Text = snapshot.Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
        FontSize = 11,
        FontWeight = FontWeight.SemiBold,
        Foreground = AppTheme.Brush("FgPrimary"),
    };

    private static StackPanel MakeSnapshotDescriptionRow(NoteSnapshot snapshot)
    {
        var descStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5
        };

        if (snapshot.IsManualSave)
            descStack.Children.Add(MakeManualSaveBadge());

        descStack.Children.Add(new TextBlock
        {
            Text = NoteHistoryViewLogic.GetDescriptionText(snapshot.ChangeDescription, Language.NoteHistoryAutoSave),
            FontSize = 11,
            Foreground = AppTheme.Brush("FgSecondary"),
        });

        // Snapshots without a recorded size omit the size text instead of showing zero.
        if (snapshot.UncompressedSize.HasValue)
            descStack.Children.Add(MakeSnapshotSizeText(snapshot.UncompressedSize.Value));
        return descStack;
    }

    private static TextBlock MakeManualSaveBadge() => new TextBlock
    {
        Text = Language.NoteHistorySavedBadge,
        FontSize = 9,
        FontWeight = FontWeight.Bold,
        Foreground = AppTheme.Brush("FgSuccess"),
        VerticalAlignment = VerticalAlignment.Center
    };

    private static TextBlock MakeSnapshotSizeText(long size) => new TextBlock
    {
        Text = NoteHistoryViewLogic.FormatSnapshotSize(size),
        FontSize = 10,
        Foreground = AppTheme.Brush("FgMuted"),
    };

    private void AddRestoreButtonIfNeeded(StackPanel infoStack, NoteSnapshot snapshot, bool isCurrent)
    {
        // Cards whose state marks them current get no restore button; every other card gets one.
        if (isCurrent)
            return;

        var restoreBtn = new Button
        {
            Content = Language.BtnRestore,
            FontSize = 10,
            Padding = new Thickness(6, 2),
            Margin = new Thickness(0, 4, 0, 0),
            Background = AppTheme.Brush("BtnSaveGreen"),
            Foreground = AppTheme.Brush("BtnSaveGreenFg"),
            BorderThickness = new Thickness(0),
            Tag = snapshot,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        restoreBtn.Click += OnRestore;
        infoStack.Children.Add(restoreBtn);
    }

    private async void OnCardClick(object? sender, PointerPressedEventArgs e)
    {
        try
        {
            if (!TryGetSnapshotFromCard(sender, out var snapshot) || _historyService == null)
                return;

            var selection = NoteHistoryViewLogic.ToggleSelection(_selectedId, snapshot!.Id);
            // -1 stands for no selection, which UpdateCardHighlight turns back into null; the
            // highlight changes before any fetch, so the click shows at once.
            UpdateCardHighlight(selection.SelectedId ?? -1);

            if (selection.WasDeselected)
            {
                // Bumping the token here voids any fetch still running for the card just
                // deselected.
                _diffFetchToken++;
                DiffCleared?.Invoke(this, EventArgs.Empty);
                return;
            }

            // Exceptions from the fetch land in the catch below, since an async void handler has
            // no caller to receive them.
            await RequestSnapshotDiffAsync(snapshot, _historyService);
        }
        catch (Exception ex)
        {
            AppPaths.Log("Selecting the snapshot failed", ex);
        }
    }

    private static bool TryGetSnapshotFromCard(object? sender, out NoteSnapshot? snapshot)
    {
        if (sender is Border b && b.Tag is NoteSnapshot s)
        {
            snapshot = s;
            return true;
        }

        snapshot = null;
        return false;
    }

    private async System.Threading.Tasks.Task RequestSnapshotDiffAsync(NoteSnapshot snapshot, NoteHistoryService historyService)
    {
        // Example: clicking A sets the token to 1 and starts a fetch; clicking B before that fetch
        // ends sets it to 2, so A's result arrives with 1 != 2 and is dropped.
        var token = ++_diffFetchToken;

        // Looked up on the UI thread against _snapshots before the background work starts.
        var previousId = NoteHistoryViewLogic.GetPreviousSnapshotId(snapshot.Id, _snapshots);

        // Both reads run on a thread-pool thread; the await resumes on the caller's context, so
        // the event below is raised on the thread the click came from.
        var (newCompressed, oldCompressed) = await System.Threading.Tasks.Task.Run(() =>
        {
            var newContent = historyService.GetSnapshotContent(snapshot.Id);
            // With no earlier snapshot the old side stays null, and the diff is raised with
            // oldHtml null.
            var oldContent = previousId.HasValue ? historyService.GetSnapshotContent(previousId.Value) : null;
            return (newContent, oldContent);
        });

        if (token != _diffFetchToken)
            return;
        // A missing new snapshot ends the request silently; the card stays highlighted without a
        // diff.
        if (newCompressed == null)
            return;

        var newHtml = NoteEditorView.ExtractHtml(newCompressed);
        var oldHtml = oldCompressed != null ? NoteEditorView.ExtractHtml(oldCompressed) : null;
        DiffRequested?.Invoke(this, new DiffRequestedEventArgs(snapshot, newHtml, oldHtml));
    }

    private void UpdateCardHighlight(int selectedId)
    {
        // Negative values fold back to null so that _selectedId keeps null as its only "none"
        // value.
        _selectedId = selectedId < 0 ? null : selectedId;
        foreach (var child in SnapshotStack.Children)
        {
            if (child is Border border && border.Tag is NoteSnapshot s)
            {
                var active = NoteHistoryViewLogic.IsCardActive(selectedId, s.Id);
                border.BorderBrush = active ? AppTheme.Brush("AccentBlue") : AppTheme.Brush("BorderDefault");
                border.BorderThickness = new Thickness(active ? 2 : 1);
            }
        }
    }

    private void OnClose(object? sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Escape is marked handled after requesting close so the key does not route further.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
    }

    private void OnRestore(object? sender, RoutedEventArgs e)
    {
        // Marked handled first so the button's click does not route further up the tree.
        e.Handled = true;
        if (sender is Button button && button.Tag is NoteSnapshot snapshot && _historyService != null)
        {
            // Read synchronously on the calling thread, unlike the diff path; a null result raises
            // nothing.
            var compressed = _historyService.GetSnapshotContent(snapshot.Id);
            if (compressed != null)
                RestoreRequested?.Invoke(this, compressed);
        }
    }
}

/// <summary>
/// Per-card display state from NoteHistoryViewLogic.GetCardState: IsCurrent hides the restore
/// button, IsClickable decides the cursor and whether a click handler is attached, and
/// BackgroundKey names the theme brush for the card background.
/// </summary>
internal readonly record struct NoteSnapshotCardState(bool IsCurrent, bool IsClickable, string BackgroundKey);
