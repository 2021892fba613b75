/*
 * Edits a Kanban board's ordered stage list, where each stage has a name and an optional WIP
 * limit, and its step list, where each step has a label and a stage name. Only one of the two is
 * shown at a time, switched by tabs. Each row is rebuilt from the two private tuple lists whenever
 * the shown tab or the list's structure changes. Every row handler captures its row index, and
 * edits, removals and drag moves go to KanbanDodEditorLogic by that index. Save validates through
 * BuildCommitResult and passes the result to OnComplete, while close and cancel pass null.
 */
using Norrebex.Core.Models;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Norrebex.UI.Views;

internal sealed partial class KanbanDodEditorDialog : UserControl
{
    /// <summary>
    /// Receives null when the dialog is closed or cancelled, and the built commit result after a
    /// save that passes validation.
    /// </summary>
    internal Action<object?>? OnComplete { get; set; }

    /// <summary>
    /// Display order of stages; each entry pairs a name with a WIP limit, and null means no limit.
    /// </summary>
    private readonly List<(string name, int? wip)> _stages = new();
    /// <summary>
    /// Each step refers to its stage by name, so a step's stage string is compared against the
    /// names in _stages when its combo is built.
    /// </summary>
    private readonly List<(string label, string stage)> _steps = new();
    /// <summary>
    /// Chooses which list the shared Add button appends to and which stack it then focuses.
    /// </summary>
    private bool _showingStages = true;

    // drag-swap state (single instance per dialog — both stage rows and step
    // rows reuse one index/stack pair since only one set is shown at a time)
    private int _dragIdx = -1;
    /// <summary>
    /// Pointer Y, relative to the stack, at the moment of the press; the drag starts only once
    /// movement from this point exceeds 6.
    /// </summary>
    private double _dragStartY;
    /// <summary>
    /// Becomes true only after the 6-unit threshold is crossed, so a simple click never moves a
    /// row.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Row index under the pointer as given by ComputeTarget, or the row count when the pointer is
    /// below the last row; -1 means no target yet.
    /// </summary>
    private int _dragTargetIdx = -1;

    /// <summary>
    /// Only loads the XAML; none of the list data, text or button handlers set up by the other
    /// constructor are wired here.
    /// </summary>
    internal KanbanDodEditorDialog() => InitializeComponent();

    internal KanbanDodEditorDialog(
        string title,
        IList<string> stages,
        Dictionary<string, int> wipLimits,
        IList<DodStepTemplate> steps
    )
    {
        // Components must be initialised first, because every named control used below comes from
        // the XAML.
        InitializeComponent();

        TitleBlock.Text    = title;
        SubtitleBlock.Text = Language.KanbanDodEditorSubtitle;

        // Close and Cancel both report null, so the caller gets the same result for either one.
        CloseBtn.Click   += (_, _) => OnComplete?.Invoke(null);
        CancelBtn.Content = Language.BtnCancel;
        CancelBtn.Click  += (_, _) => OnComplete?.Invoke(null);
        SaveBtn.Content  = Language.BtnSave;
        SaveBtn.Click    += (_, _) => Commit();

        foreach (var s in stages)
            _stages.Add((s, wipLimits?.TryGetValue(s, out var w) == true ? w : null));
        // Steps are copied into tuples, so edits in the dialog change only these copies until the
        // result is committed.
        _steps.AddRange(steps.Select(s => (s.Label, s.Stage)));

        StagesTabBtn.Content = Language.KanbanTabStages;
        StepsTabBtn.Content  = Language.KanbanTabDod;
        ColStageNameHeader.Text = Language.KanbanColStageName;
        ColWipLimitHeader.Text  = Language.KanbanColWipLimit;

        StagesTabBtn.Click += (_, _) => ShowTab(true);
        StepsTabBtn.Click  += (_, _) => ShowTab(false);

        AddBtn.Click += (_, _) =>
        {
            if (_showingStages)
            {
                _stages.Add((Language.KanbanNewStageName, null));
                RebuildStageRows();
            }
            else
            {
                // A new step takes the first stage's name, or an empty string if there are no
                // stages, which its combo then shows as the unassigned entry.
                var defaultStage = _stages.Count > 0 ? _stages[0].name : "";
                _steps.Add((Language.KanbanNewStepName, defaultStage));
                RebuildStepRows();
            }
            // After the rebuild, the last row is the new item; its first input gets focus with its
            // text selected so it can be typed over at once.
            var stack = _showingStages ? StagesStack : StepsStack;
            if (stack.Children.Count > 0)
                InputFocus.FocusFirstInput(stack.Children[^1], InputCaret.SelectAll);
        };

        // Opening on the stages tab also builds the stage rows for the first time.
        ShowTab(true);
    }

    // ── Tab visibility ────────────────────────────────────────────────────────

    private void ShowTab(bool stages)
    {
        _showingStages = stages;
        StagesScrollView.IsVisible  = stages;
        StepsScrollView.IsVisible   = !stages;
        StageHeaders.IsVisible      = stages;

        // Rebuilding on every switch is what keeps step combos current, because each combo copies
        // the stage names at the moment it is built.
        if (!stages) RebuildStepRows();
        else RebuildStageRows();

        AddBtnLabel.Text = stages ? Language.KanbanAddStage : Language.KanbanAddStep;

        StagesTabBtn.BorderBrush  = stages  ? AppTheme.Brush("AccentBlue") : Brushes.Transparent;
        StagesTabBtn.Foreground   = stages  ? AppTheme.Brush("FgPrimary")  : AppTheme.Brush("FgMuted");
        StepsTabBtn.BorderBrush   = !stages ? AppTheme.Brush("AccentBlue") : Brushes.Transparent;
        StepsTabBtn.Foreground    = !stages ? AppTheme.Brush("FgPrimary")  : AppTheme.Brush("FgMuted");
    }

    // ── Stage rows ────────────────────────────────────────────────────────────

    private void RebuildStageRows()
    {
        StagesStack.Children.Clear();
        // Drag state is reset because the rows it referred to are being thrown away.
        _dragIdx = -1; _dragging = false; _dragTargetIdx = -1;
        for (var i = 0; i < _stages.Count; i++)
        {
            var (name, wip) = _stages[i];
            StagesStack.Children.Add(MakeStageRow(i, name, wip));
        }
    }

    private Border MakeStageRow(int idx, string name, int? wip)
    {
        var handle  = MakeHandle();
        var nameBox = MakeStageNameBox(idx, name);
        var wipBox  = MakeWipBox(idx, wip);
        // The index is bound when the row is built; this is correct because the rows are rebuilt
        // after every removal or move.
        var removeBtn = MakeRemoveBtn(() => RemoveStage(idx));

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        // Fixed 74-unit column fits the 60-wide WIP box plus its 4-unit left margin.
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(74)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        Grid.SetColumn(handle, 0);   grid.Children.Add(handle);
        Grid.SetColumn(nameBox, 1);  grid.Children.Add(nameBox);
        Grid.SetColumn(wipBox, 2);   grid.Children.Add(wipBox);
        Grid.SetColumn(removeBtn, 3);grid.Children.Add(removeBtn);

        // Passing the count and move callbacks lets the shared drag code act on the stage list
        // without knowing which list it handles.
        return WrapRow(grid, idx, StagesStack,
            () => _stages.Count,
            (from, to) => SwapStages(from, to));
    }

    private TextBox MakeStageNameBox(int idx, string name)
    {
        var box = new TextBox
        {
            Text         = name,
            FontSize     = 12,
            Background   = AppTheme.Brush("BgSecondary"),
            Foreground   = AppTheme.Brush("FgPrimary"),
            BorderThickness = new Avalonia.Thickness(0),
            CornerRadius = new Avalonia.CornerRadius(4),
            Padding      = new Avalonia.Thickness(6, 4),
        };
        // Fires on each keystroke and passes both lists to RenameStage, so the logic class can
        // update steps that refer to the stage as well.
        box.TextChanged += (_, _) =>
            KanbanDodEditorLogic.RenameStage(_stages, _steps, idx, box.Text);
        return box;
    }

    private TextBox MakeWipBox(int idx, int? wip)
    {
        var box = new TextBox
        {
            Text         = wip?.ToString() ?? "",
            FontSize     = 12,
            Background   = AppTheme.Brush("BgSecondary"),
            Foreground   = AppTheme.Brush("FgMuted"),
            BorderThickness = new Avalonia.Thickness(0),
            CornerRadius = new Avalonia.CornerRadius(4),
            Padding      = new Avalonia.Thickness(6, 4),
            Margin       = new Avalonia.Thickness(4, 0, 0, 0),
            Width        = 60,
        };
        // Raw text is handed to UpdateWipLimit with no parsing here; what a blank or non-numeric
        // entry means is up to that method.
        box.TextChanged += (_, _) =>
            KanbanDodEditorLogic.UpdateWipLimit(_stages, idx, box.Text);
        return box;
    }

    private void RemoveStage(int idx)
    {
        // Rows are rebuilt only when the logic reports a removal, so indices captured by the
        // remaining rows are renumbered.
        if (KanbanDodEditorLogic.RemoveStage(_stages, _steps, idx))
            RebuildStageRows();
    }

    private void SwapStages(int from, int insertAt)
    {
        // Same rule as removal: a successful move rebuilds the rows so each row's captured index
        // matches its new position.
        if (KanbanDodEditorLogic.MoveItem(_stages, from, insertAt))
            RebuildStageRows();
    }

    // ── Step rows ─────────────────────────────────────────────────────────────

    private void RebuildStepRows()
    {
        StepsStack.Children.Clear();
        _dragIdx = -1; _dragging = false; _dragTargetIdx = -1;
        // Rebuilding the step rows hides any shown validation error.
        ErrorBlock.IsVisible = false;
        for (var i = 0; i < _steps.Count; i++)
        {
            var (label, stage) = _steps[i];
            StepsStack.Children.Add(MakeStepRow(i, label, stage));
        }
    }

    private Border MakeStepRow(int idx, string label, string stage)
    {
        var handle    = MakeHandle();
        var labelBox  = MakeStepLabelBox(idx, label);
        var stageCombo = MakeStageCombo(idx, stage);
        var removeBtn  = MakeRemoveBtn(() =>
        {
            // The bounds check guards against an index from a row whose list has already shrunk.
            if (idx < _steps.Count) { _steps.RemoveAt(idx); RebuildStepRows(); }
        });

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        Grid.SetColumn(handle, 0);      grid.Children.Add(handle);
        Grid.SetColumn(labelBox, 1);    grid.Children.Add(labelBox);
        Grid.SetColumn(stageCombo, 2);  grid.Children.Add(stageCombo);
        Grid.SetColumn(removeBtn, 3);   grid.Children.Add(removeBtn);

        return WrapRow(grid, idx, StepsStack,
            () => _steps.Count,
            (from, to) => SwapSteps(from, to));
    }

    private TextBox MakeStepLabelBox(int idx, string label)
    {
        var box = new TextBox
        {
            Text         = label,
            FontSize     = 12,
            Background   = AppTheme.Brush("BgSecondary"),
            Foreground   = AppTheme.Brush("FgPrimary"),
            BorderThickness = new Avalonia.Thickness(0),
            CornerRadius = new Avalonia.CornerRadius(4),
            Padding      = new Avalonia.Thickness(6, 4),
        };
        box.TextChanged += (_, _) =>
            KanbanDodEditorLogic.UpdateStepLabel(_steps, idx, box.Text);
        return box;
    }

    private ComboBox MakeStageCombo(int idx, string stage)
    {
        var combo = new ComboBox { FontSize = 11, Padding = new Avalonia.Thickness(6, 4),
            Margin = new Avalonia.Thickness(4, 0, 0, 0), MinWidth = 110 };
        // The names are copied when the row is built, so renaming a stage does not reach existing
        // combos until the rows are rebuilt.
        var stageNames = _stages.Select(s => s.name).ToList();

        PopulateStageCombo(combo, stageNames, stage);

        // The handler is attached after the combo is filled, so the initial selection does not
        // write back into _steps.
        combo.SelectionChanged += (_, _) => UpdateStepStageFromCombo(idx, combo);
        return combo;
    }

    private static void PopulateStageCombo(ComboBox combo, List<string> stageNames, string stage)
    {
        // An empty stage adds an unassigned entry at index 0, shown in orange. For example, with
        // stages A and B the items become unassigned, A, B, and index 0 is selected.
        if (string.IsNullOrEmpty(stage))
        {
            combo.Items.Add(Language.KanbanStageUnassigned);
            foreach (var s in stageNames) combo.Items.Add(s);
            combo.SelectedIndex = 0;
            combo.Foreground = AppTheme.Brush("NorrebexOrangeDot");
        }
        else
        {
            foreach (var s in stageNames) combo.Items.Add(s);
            var si = stageNames.IndexOf(stage);
            // A stage name not in the list shows the first stage. The stored step is left
            // unchanged until the user picks something.
            combo.SelectedIndex = si >= 0 ? si : 0;
            combo.Foreground = AppTheme.Brush("FgPrimary");
        }
    }

    private void UpdateStepStageFromCombo(int idx, ComboBox combo)
    {
        var selected = combo.SelectedItem?.ToString();
        // The colour is updated only when the logic accepts the change. It is read back from
        // _steps because the stored stage, not the combo text, decides whether the step counts as
        // unassigned.
        if (!KanbanDodEditorLogic.UpdateStepStage(_steps, idx, selected)) return;
        var isUnassigned = string.IsNullOrEmpty(_steps[idx].stage);
        combo.Foreground = isUnassigned ? AppTheme.Brush("NorrebexOrangeDot") : AppTheme.Brush("FgPrimary");
    }

    private void SwapSteps(int from, int insertAt)
    {
        if (KanbanDodEditorLogic.MoveItem(_steps, from, insertAt))
            RebuildStepRows();
    }

    // ── Drag swap ─────────────────────────────────────────────────────────────

    private Border WrapRow(Grid content, int idx, StackPanel stack,
        Func<int> getCount, Action<int, int> swap)
    {
        var wrapper = new Border
        {
            Padding      = new Avalonia.Thickness(12, 7),
            BorderBrush  = AppTheme.Brush("BorderDefault"),
            BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
            Child        = content,
        };

        // Every row gets all three handlers, and the shared _dragIdx makes sure only the pressed
        // row responds to moves.
        wrapper.PointerPressed  += (_, e) => OnRowPressed(idx, stack, e);
        wrapper.PointerMoved    += (_, e) => OnRowMoved(idx, wrapper, stack, e);
        wrapper.PointerReleased += (_, e) => OnRowReleased(getCount, swap, e);
        return wrapper;
    }

    private void OnRowPressed(int idx, StackPanel stack, PointerPressedEventArgs e)
    {
        if (e.Source is TextBox or Button or ComboBox) return; // don't hijack
        _dragIdx    = idx;
        _dragStartY = e.GetPosition(stack).Y;
        _dragging   = false;
    }

    private void OnRowMoved(int idx, Border wrapper, StackPanel stack, PointerEventArgs e)
    {
        // Moves over any row other than the pressed one are ignored.
        if (_dragIdx != idx) return;
        var point = e.GetCurrentPoint(wrapper);
        // Releasing the button outside the window can leave no release event, so this check stops
        // a drag from going on without a held button.
        if (!point.Properties.IsLeftButtonPressed) return;

        var pos = e.GetPosition(stack).Y;

        if (!_dragging && Math.Abs(pos - _dragStartY) > 6)
        {
            _dragging = true;
            // Capturing the pointer keeps move and release events coming to this row while the
            // pointer is over other rows.
            e.Pointer.Capture(wrapper);
        }
        if (!_dragging) return;

        var newTarget = ComputeTarget(pos, stack);
        if (newTarget != _dragTargetIdx) _dragTargetIdx = newTarget;
    }

    private void OnRowReleased(Func<int> getCount, Action<int, int> swap, PointerReleasedEventArgs e)
    {
        // A move runs only for a real drag onto a different row. The target may equal the count,
        // which means dropping after the last row.
        if (_dragging && _dragIdx >= 0 && _dragTargetIdx >= 0
            && _dragTargetIdx != _dragIdx && _dragTargetIdx <= getCount())
        {
            // Dropping below the original position subtracts one. For example, dragging row 1 with
            // a target of 3 calls the move with (1, 2); a target of 0 calls it with (1, 0).
            var insertAt = _dragTargetIdx > _dragIdx ? _dragTargetIdx - 1 : _dragTargetIdx;
            swap(_dragIdx, insertAt);
        }
        // State and capture are cleared on every release, including a plain click with no drag.
        _dragIdx = -1; _dragging = false; _dragTargetIdx = -1;
        e.Pointer.Capture(null);
    }

    private static int ComputeTarget(double y, StackPanel stack)
    {
        double accum = 0;
        // Only Border children are counted, which are the row wrappers from WrapRow, so y must be
        // measured from the top of the same stack.
        var items = stack.Children.OfType<Border>().ToList();
        for (var i = 0; i < items.Count; i++)
        {
            // Row heights are added up in order. With rows of 30 units, y = 45 goes past the first
            // total at 60 and returns 1.
            accum += items[i].Bounds.Height;
            if (y < accum) return i;
        }
        // A y past all rows gives the count, meaning a drop after the last row.
        return items.Count;
    }

    // ── Commit ────────────────────────────────────────────────────────────────

    private void Commit()
    {
        var result = KanbanDodEditorLogic.BuildCommitResult(_stages, _steps);

        switch (result.Error)
        {
            case DodEditorCommitError.NoStages:
                ErrorBlock.Text = Language.KanbanValidationNoStages;
                ErrorBlock.IsVisible = true;
                // The stages tab is shown after the message is set; rebuilding the stage rows
                // leaves the error block as it is.
                ShowTab(true);
                return;
            case DodEditorCommitError.UnassignedSteps:
                // The steps tab is shown first: rebuilding its rows hides the error block.
                ShowTab(false);
                ErrorBlock.Text = Language.KanbanValidationUnassigned;
                ErrorBlock.IsVisible = true;
                return;
            default:
                // Clearing the error before OnComplete means a dialog that is shown again starts
                // without an old message.
                ErrorBlock.IsVisible = false;
                OnComplete?.Invoke(result.Result);
                break;
        }
    }

    // ── Shared widgets ────────────────────────────────────────────────────────

    private static TextBlock MakeHandle() => new()
    {
        Text          = "⣿",
        FontSize      = 10,
        Foreground    = AppTheme.Brush("FgTertiary"),
        VerticalAlignment = VerticalAlignment.Center,
        Margin        = new Avalonia.Thickness(0, 0, 8, 0),
        Cursor        = new Cursor(StandardCursorType.SizeNorthSouth),
    };

    /// <summary>
    /// Used by both row kinds; the caller's closure decides which list loses an entry.
    /// </summary>
    private static Button MakeRemoveBtn(Action onClick)
    {
        var btn = new Button
        {
            Content      = "✕",
            FontSize     = 10,
            Background   = Brushes.Transparent,
            BorderThickness = new Avalonia.Thickness(0),
            Foreground   = AppTheme.Brush("FgMuted"),
            Padding      = new Avalonia.Thickness(6, 4),
            Margin       = new Avalonia.Thickness(4, 0, 0, 0),
            Cursor       = new Cursor(StandardCursorType.Hand),
        };
        btn.Click += (_, _) => onClick();
        return btn;
    }
}
