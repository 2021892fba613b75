/*
 * Shows a modal list of the Definition-of-Done steps that are still pending for a Kanban card
 * move, and lets the user set each step's state before confirming. The constructor builds working
 * steps, the relevant stage set and the pending index list, then creates one row per pending step.
 * The row controls are kept in lists that share a position index with _pendingIndices, and
 * _pendingIndices maps that position to an index in _workingSteps. State changes go through a
 * shared popup into SetState, which updates the row and re-checks whether Confirm is allowed.
 * OnComplete receives null on close or cancel and the working list on confirm.
 */
using System;
using System.Collections.Generic;
using Norrebex.Core.Models;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Lucide.Avalonia;
using Task = Norrebex.Core.Models.Task;

namespace Norrebex.UI.Views;

/// <summary>
/// Modal dialog for approving a Kanban DoD transition.
/// Displays pending DoD steps of the stages relevant to the move,
/// lets the operator mark them done / undone / blocked / canceled,
/// with inline blocker reason + note fields.
/// </summary>
internal sealed partial class KanbanDodAdvanceDialog : UserControl
{
    /// <summary>
    /// The steps that all edits are written to, and the list that Confirm hands to OnComplete.
    /// </summary>
    private readonly List<DodStep> _workingSteps;
    /// <summary>
    /// Maps a row position to an index in _workingSteps. For example, pending steps 3 and 7 give
    /// [3, 7], so row 1 edits _workingSteps[7].
    /// </summary>
    private readonly List<int> _pendingIndices;
    private readonly HashSet<string> _relevantStages;
    /// <summary>
    /// The four control lists are appended once per row, in row order, so element pos of each one
    /// belongs to the row at _pendingIndices[pos].
    /// </summary>
    private readonly List<Button> _dotBtns;
    private readonly List<Border> _blockerPanels;
    private readonly List<TextBox> _reasonBoxes;
    private readonly List<TextBox> _noteBoxes;
    /// <summary>
    /// Created on the first dot click and then reused by every row.
    /// </summary>
    private Popup? _popup;
    private StackPanel? _popupOptions;

    /// <summary>
    /// Leaves every list empty and wires no buttons, so no rows appear and OnComplete is never
    /// raised from this instance.
    /// </summary>
    internal KanbanDodAdvanceDialog()
    {
        InitializeComponent();

        _workingSteps = new List<DodStep>();
        _pendingIndices = new List<int>();
        _relevantStages = new HashSet<string>();
        _dotBtns = new List<Button>();
        _blockerPanels = new List<Border>();
        _reasonBoxes = new List<TextBox>();
        _noteBoxes = new List<TextBox>();
    }

    /// <summary>
    /// Called with null when the dialog is closed or canceled, and with _workingSteps when it is
    /// confirmed.
    /// </summary>
    internal System.Action<List<DodStep>?>? OnComplete { get; set; }

    internal KanbanDodAdvanceDialog(Task card, List<DodStep> currentSteps,
        IList<string> stages, string sourceStage, string targetStage)
    {
        InitializeComponent();

        // These three steps must run in this order: pending indices are computed from the working
        // steps and the relevant stages.
        _workingSteps = KanbanDodAdvanceLogic.CloneSteps(currentSteps);
        _relevantStages = KanbanDodAdvanceLogic.GetRelevantStages(stages, sourceStage, targetStage);
        _pendingIndices = KanbanDodAdvanceLogic.GetPendingIndices(_workingSteps, _relevantStages);
        _dotBtns = [];
        _blockerPanels = [];
        _reasonBoxes = [];
        _noteBoxes = [];

        TitleBlock.Text = Language.KanbanAdvanceTitle(targetStage);
        SubtitleBlock.Text = Language.KanbanAdvanceSubtitle(card.Name);
        CancelBtn.Content = Language.BtnCancel;
        ConfirmBtn.Content = Language.KanbanAdvanceConfirmBtn;

        // Starts in the disabled look. RefreshConfirmButton below sets the real look from the step
        // states.
        ConfirmBtn.Background = AppTheme.Brush("BorderDefault");

        // Close and Cancel both report null, so the caller can only tell a confirm from a
        // dismissal.
        CloseBtn.Click += (_, _) => OnComplete?.Invoke(null);
        CancelBtn.Click += (_, _) => OnComplete?.Invoke(null);
        ConfirmBtn.Click += (_, _) => OnComplete?.Invoke(_workingSteps);

        BuildStepRows();
        RefreshConfirmButton();
    }

    private void BuildStepRows()
    {
        // All four control lists are cleared together, so that new rows start again at position 0
        // and stay aligned with _pendingIndices.
        StepsStack.Children.Clear();
        _dotBtns.Clear();
        _blockerPanels.Clear();
        _reasonBoxes.Clear();
        _noteBoxes.Clear();

        for (int pos = 0; pos < _pendingIndices.Count; pos++)
            AddStepRow(pos);
    }

    private void AddStepRow(int pos)
    {
        var idx = _pendingIndices[pos];
        var step = _workingSteps[idx];

        // The order matters: the row and panel must exist before handlers capture them.
        // StoreStepControls then appends at index pos only because rows are added in ascending
        // pos.
        var (dotBtn, ellipse) = CreateStepDot(step);
        var (labelStack, labelBlock) = CreateStepLabels(step);
        var mainRow = CreateMainRow(step, dotBtn, labelStack);
        var (blockerPanel, reasonBox, noteBox) = CreateBlockerPanel(step, idx);
        WireStepRowHandlers(dotBtn, pos, ellipse, labelBlock, mainRow, blockerPanel);
        StoreStepControls(dotBtn, blockerPanel, reasonBox, noteBox);
        AddStepWrapper(mainRow, blockerPanel);
    }

    /// <summary>
    /// Assumes MakeDotButton returns a button whose content is a Border wrapping an Ellipse. Any
    /// other shape makes these casts throw.
    /// </summary>
    private static (Button btn, Avalonia.Controls.Shapes.Ellipse dot) CreateStepDot(DodStep step)
    {
        var btn = KanbanCardPanel.MakeDotButton(step, new Thickness(2, 0, 6, 0));
        var border = (Border)btn.Content!;
        return (btn, (Avalonia.Controls.Shapes.Ellipse)border.Child!);
    }

    /// <summary>
    /// Returns the label separately so that SetState can later recolor it. Done steps start muted.
    /// </summary>
    private static (StackPanel stack, TextBlock labelBlock) CreateStepLabels(DodStep step)
    {
        var labelBlock = new TextBlock
        {
            Text = step.Label,
            FontSize = 12,
            Foreground = step.IsDone ? AppTheme.Brush("FgMuted") : AppTheme.Brush("FgPrimary"),
            VerticalAlignment = VerticalAlignment.Center
        };
        var stageBlock = new TextBlock
        {
            Text = step.Stage,
            FontSize = 10,
            Foreground = AppTheme.Brush("FgMuted")
        };
        var stack = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { labelBlock, stageBlock }
        };
        return (stack, labelBlock);
    }

    /// <summary>
    /// The dot takes its natural width in the Auto column, and the labels fill the remaining space.
    /// </summary>
    private static Border CreateMainRow(DodStep step, Button dotBtn, StackPanel labelStack)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        Grid.SetColumn(dotBtn, 0); grid.Children.Add(dotBtn);
        Grid.SetColumn(labelStack, 1); grid.Children.Add(labelStack);

        var border = new Border
        {
            Padding = new Thickness(16, 10),
            BorderBrush = AppTheme.Brush("BorderDefault"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = grid
        };

        border.Background = GetStepRowBackground(step);

        return border;
    }

    private static IBrush GetStepRowBackground(DodStep step)
    {
        return step.IsBlocked ? AppTheme.Brush("NorrebexOrangeBg") : Brushes.Transparent;
    }

    /// <summary>
    /// Builds the reason and note editor under a row. It is shown only while the step is Blocked,
    /// and its fields are prefilled from the step.
    /// </summary>
    private (Border panel, TextBox reasonBox, TextBox noteBox) CreateBlockerPanel(DodStep step, int idx)
    {
        var blockerBg = AppTheme.Brush("NorrebexOrangeBg");
        var reasonBox = CreateReasonBox(blockerBg, step);
        var noteBox = CreateNoteBox(blockerBg, step);
        WireBlockerTextBoxes(idx, reasonBox, noteBox);

        var panelStack = new StackPanel { Spacing = 6, Children = { reasonBox, noteBox } };
        var panel = new Border
        {
            Background = blockerBg,
            Padding = new Thickness(16, 8, 16, 12),
            BorderBrush = AppTheme.Brush("BorderDefault"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = panelStack,
            IsVisible = step.IsBlocked
        };
        return (panel, reasonBox, noteBox);
    }

    private static TextBox CreateReasonBox(IBrush blockerBg, DodStep step)
    {
        return new TextBox
        {
            PlaceholderText = Language.KanbanBlockerReasonPlaceholder,
            Background = blockerBg,
            Foreground = AppTheme.Brush("FgPrimary"),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 4),
            Margin = new Thickness(0, 0, 0, 4),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Text = step.BlockerReason ?? ""
        };
    }

    private static TextBox CreateNoteBox(IBrush blockerBg, DodStep step)
    {
        return new TextBox
        {
            PlaceholderText = Language.KanbanBlockerNotePlaceholder,
            Background = blockerBg,
            Foreground = AppTheme.Brush("FgSecondary"),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 4),
            FontSize = 11,
            AcceptsReturn = true,
            Height = 60,
            TextWrapping = TextWrapping.Wrap,
            Text = step.BlockerNote ?? ""
        };
    }

    /// <summary>
    /// Uses the step index, not the row position, so each keystroke writes the normalized text
    /// straight into the matching working step.
    /// </summary>
    private void WireBlockerTextBoxes(int idx, TextBox reasonBox, TextBox noteBox)
    {
        reasonBox.TextChanged += (_, _) =>
            _workingSteps[idx].BlockerReason = KanbanCardPanelLogic.NormalizeBlockerText(reasonBox.Text);
        noteBox.TextChanged += (_, _) =>
            _workingSteps[idx].BlockerNote = KanbanCardPanelLogic.NormalizeBlockerText(noteBox.Text);
    }

    private void WireStepRowHandlers(Button dotBtn, int pos, Avalonia.Controls.Shapes.Ellipse ellipse,
        TextBlock labelBlock, Border mainRow, Border blockerPanel)
    {
        dotBtn.Click += (_, _) => ShowPopup(dotBtn, pos, ellipse, labelBlock, mainRow);
        blockerPanel.PointerPressed += OnBlockerPanelPointerPressed;
    }

    /// <summary>
    /// A click on the panel background takes focus away from the text boxes. Clicks on a text box
    /// are left alone so that it can take focus.
    /// </summary>
    private void OnBlockerPanelPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.Source is TextBox) return; // already on a textbox, let default focus
        // Marks the press as handled so it does not bubble further. The focus clear is posted at
        // Input priority so it runs after the current pointer handling.
        e.Handled = true;
        Dispatcher.UIThread.Post(() =>
        {
            TopLevel.GetTopLevel(StepsStack)?.FocusManager?.Focus(null);
        }, DispatcherPriority.Input);
    }

    private void StoreStepControls(Button dotBtn, Border blockerPanel,
        TextBox reasonBox, TextBox noteBox)
    {
        _dotBtns.Add(dotBtn);
        _blockerPanels.Add(blockerPanel);
        _reasonBoxes.Add(reasonBox);
        _noteBoxes.Add(noteBox);
    }

    /// <summary>
    /// Groups each row with its blocker panel so that the panel appears directly beneath its row.
    /// </summary>
    private void AddStepWrapper(Border mainRow, Border blockerPanel)
    {
        var wrapper = new StackPanel
        {
            Spacing = 0,
            Children = { mainRow, blockerPanel }
        };
        StepsStack.Children.Add(wrapper);
    }

    // ── Popup Menu ──────────────────────────────────────────────────────────

    private void ShowPopup(Button anchor, int pos,
        Avalonia.Controls.Shapes.Ellipse ellipse, TextBlock label, Border mainRow)
    {
        // Creates the popup lazily. Later clicks only move its anchor and replace its options.
        if (_popup is null)
        {
            (_popup, _popupOptions) = KanbanCardPanel.MakeStatePopup();
        }

        _popup.PlacementTarget = anchor;

        // Options are rebuilt on every open because their enablement depends on the current states
        // of all pending steps.
        RebuildPopupOptions(pos, ellipse, label, mainRow);
        _popup.IsOpen = true;
    }

    private void RebuildPopupOptions(int pos,
        Avalonia.Controls.Shapes.Ellipse ellipse, TextBlock label, Border mainRow)
    {
        if (_popupOptions is null) return;
        _popupOptions.Children.Clear();

        var idx = _pendingIndices[pos];
        var step = _workingSteps[idx];
        var optionState = KanbanDodAdvanceLogic.GetOptionState(_workingSteps, _pendingIndices, pos);

        // A blocked step gets the reduced Undone/Done menu from KanbanCardPanel. Choosing Done
        // there also completes the earlier steps, as the normal Done option does.
        if (step.IsBlocked)
        {
            KanbanCardPanel.AddBlockedPopupOptions(_popupOptions, _popup,
                onUndone: () => SetState(pos, idx, DodStepState.Undone, ellipse, label, mainRow),
                onDone: () =>
                {
                    CascadePriorToDone(pos);
                    SetState(pos, idx, DodStepState.Done, ellipse, label, mainRow);
                });
            return;
        }

        // Done is always selectable. Undone, Blocked and Canceled are enabled by GetOptionState,
        // based on this step's position among the pending steps.
        AddUndoneOption(pos, idx, optionState.CanSetUndone, ellipse, label, mainRow);
        AddDoneOption(pos, idx, ellipse, label, mainRow);
        AddBlockedOption(pos, idx, optionState.CanSetBlocked, ellipse, label, mainRow);
        AddCanceledOption(pos, idx, optionState.CanSetCanceled, ellipse, label, mainRow);
    }

    /// <summary>
    /// When clicking "Done", auto-complete all prior pending steps
    /// that haven't been touched yet. The steps before are implicitly
    /// done — they simply haven't been marked yet.
    /// </summary>
    private void CascadePriorToDone(int pos)
    {
        // Works on step indices from the logic class and maps each one back to its row position
        // with IndexOf, so the dot and panel of that row can be updated directly.
        var priorIndices = KanbanDodAdvanceLogic.GetPriorUndonePendingIndices(_workingSteps, _pendingIndices, pos);
        foreach (var idx in priorIndices)
        {
            var priorPos = _pendingIndices.IndexOf(idx);
            _workingSteps[idx].State = DodStepState.Done;

            // The count checks skip the visual update when no row control has been stored at that
            // position. The state is still set.
            if (_dotBtns.Count > priorPos)
            {
                var border = _dotBtns[priorPos].Content as Border;
                if (border?.Child is Avalonia.Controls.Shapes.Ellipse dot)
                    dot.Fill = AppTheme.Brush("NorrebexGreenDot");
            }
            if (_blockerPanels.Count > priorPos)
                _blockerPanels[priorPos].IsVisible = false;
        }
    }

    private void AddUndoneOption(int pos, int idx, bool canSetUndone, Avalonia.Controls.Shapes.Ellipse ellipse, TextBlock label, Border mainRow)
    {
        var option = KanbanCardPanel.MakePopupOption("○", AppTheme.Brush("NorrebexWhiteDot"), Language.KanbanStateUndone,
            _workingSteps[idx].State == DodStepState.Undone, canSetUndone);
        // A press on a disabled option is still consumed, but the popup stays open and nothing
        // changes.
        option.PointerPressed += (_, e) =>
        {
            e.Handled = true;
            if (!canSetUndone) return;
            _popup!.IsOpen = false;
            SetState(pos, idx, DodStepState.Undone, ellipse, label, mainRow);
        };
        _popupOptions!.Children.Add(option);
    }

    private void AddDoneOption(int pos, int idx, Avalonia.Controls.Shapes.Ellipse ellipse, TextBlock label, Border mainRow)
    {
        var option = KanbanCardPanel.MakePopupOption("✓", AppTheme.Brush("NorrebexGreenDot"), Language.KanbanStateDone,
            _workingSteps[idx].IsDone, true);
        option.PointerPressed += (_, e) =>
        {
            e.Handled = true;
            _popup!.IsOpen = false;
            // Earlier pending steps are completed before this step's own state is set. SetState
            // then refreshes Confirm once, after all of them have changed.
            CascadePriorToDone(pos);
            SetState(pos, idx, DodStepState.Done, ellipse, label, mainRow);
        };
        _popupOptions!.Children.Add(option);
    }

    private void AddBlockedOption(int pos, int idx, bool canSetBlocked, Avalonia.Controls.Shapes.Ellipse ellipse, TextBlock label, Border mainRow)
    {
        var option = KanbanCardPanel.MakePopupOption("⚑", AppTheme.Brush("NorrebexOrangeDot"), Language.KanbanStateBlocked,
            _workingSteps[idx].IsBlocked, canSetBlocked);
        option.PointerPressed += (_, e) =>
        {
            e.Handled = true;
            if (!canSetBlocked) return;
            _popup!.IsOpen = false;
            SetState(pos, idx, DodStepState.Blocked, ellipse, label, mainRow);
            // Focus the reason textbox
            if (_reasonBoxes.Count > pos)
                Dispatcher.UIThread.Post(() =>
                    _reasonBoxes[pos].Focus(NavigationMethod.Unspecified, KeyModifiers.None),
                    DispatcherPriority.Input);
        };
        _popupOptions!.Children.Add(option);
    }

    private void AddCanceledOption(int pos, int idx, bool canSetCanceled, Avalonia.Controls.Shapes.Ellipse ellipse, TextBlock label, Border mainRow)
    {
        var option = KanbanCardPanel.MakePopupOption("✕", AppTheme.Brush("NorrebexRedDot"), Language.KanbanStateCanceled,
            _workingSteps[idx].IsCanceled, canSetCanceled);
        option.PointerPressed += (_, e) =>
        {
            e.Handled = true;
            if (!canSetCanceled) return;
            _popup!.IsOpen = false;
            SetState(pos, idx, DodStepState.Canceled, ellipse, label, mainRow);
        };
        _popupOptions!.Children.Add(option);
    }

    private void SetState(int pos, int idx, DodStepState state,
        Avalonia.Controls.Shapes.Ellipse ellipse, TextBlock label, Border mainRow)
    {
        // The order is state, blocker cleanup, visuals, panel, and then Confirm. Confirm is
        // evaluated last so that it sees the new state.
        _workingSteps[idx].State = state;
        ClearBlockerIfNeeded(idx, state);

        // Gets the dot color from a temporary step carrying only the new state, so the same
        // state-to-color mapping as DodStep is used.
        ellipse.Fill = AppTheme.Brush(new DodStep { State = state }.DotBrushKey);
        label.Foreground = GetStateLabelBrush(state);
        mainRow.Background = state == DodStepState.Blocked
            ? AppTheme.Brush("NorrebexOrangeBg")
            : Brushes.Transparent;

        UpdateBlockerPanel(pos, state);
        RefreshConfirmButton();
    }

    /// <summary>
    /// When ShouldClearBlocker accepts the new state, the reason and note are dropped from the
    /// step.
    /// </summary>
    private void ClearBlockerIfNeeded(int idx, DodStepState state)
    {
        if (!KanbanDodAdvanceLogic.ShouldClearBlocker(state)) return;
        _workingSteps[idx].BlockerReason = null;
        _workingSteps[idx].BlockerNote = null;
    }

    private static IBrush GetStateLabelBrush(DodStepState state)
    {
        // Finished states, Done and Canceled, are dimmed. Undone and Blocked keep the primary
        // color.
        return state == DodStepState.Done || state == DodStepState.Canceled
            ? AppTheme.Brush("FgMuted")
            : AppTheme.Brush("FgPrimary");
    }

    private void UpdateBlockerPanel(int pos, DodStepState state)
    {
        // Returns without changes when this position has no stored panel.
        if (_blockerPanels.Count <= pos) return;

        var visible = state == DodStepState.Blocked;
        _blockerPanels[pos].IsVisible = visible;

        // Leaving Blocked empties both boxes. If a box held text, its TextChanged handler writes
        // NormalizeBlockerText("") back into the step.
        if (!visible)
        {
            if (_reasonBoxes.Count > pos) _reasonBoxes[pos].Text = "";
            if (_noteBoxes.Count > pos) _noteBoxes[pos].Text = "";
        }
    }

    private void RefreshConfirmButton()
    {
        // Confirm is enabled, and colored green, only when CanConfirm accepts the current states
        // of the pending steps. Otherwise it is disabled and shown in the border color.
        var ok = KanbanDodAdvanceLogic.CanConfirm(_workingSteps, _pendingIndices);
        ConfirmBtn.IsEnabled = ok;
        ConfirmBtn.Background = ok
            ? AppTheme.Brush("BtnPositive")
            : AppTheme.Brush("BorderDefault");
        ConfirmBtn.Foreground = ok
            ? AppTheme.Brush("BtnPositiveFg")
            : AppTheme.Brush("FgMuted");
    }
}
