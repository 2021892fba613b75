/*
 * Shows one kanban card's Definition of Done steps and lets the user change step states, edit
 * blocker text, rename or delete the card, add and open subtasks, and pick profile templates. Load
 * stores the card, steps, stages, callback and services, then builds every section while _loading
 * is set. Step edits change the DodStep objects in _steps and go through NotifyChanged, which
 * refreshes the stage pill, rows, counter and delete button before passing card and steps to the
 * onChanged callback. Step rows are pooled in _rows and reused, and every row shares one lazily
 * created state popup. Theme changes re-run the same visual rebuilds while the panel is attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Norrebex.Core.Models;
using Norrebex.Core.Services;

namespace Norrebex.UI.Views;

/// <summary>
/// Panel for editing a kanban card's Definition of Done.
/// </summary>
internal sealed partial class KanbanCardPanel : UserControl
{
    /// <summary>
    /// Null until Load runs; most handlers return early while it is null.
    /// </summary>
    private Norrebex.Core.Models.Task? _card;
    /// <summary>
    /// Load assigns the caller's list without copying it, so state changes made here are visible
    /// through the caller's list too. Reapplying the template replaces it with a new list, which
    /// the caller then sees only through the onChanged callback.
    /// </summary>
    private List<DodStep> _steps = new();
    /// <summary>
    /// Copied from Load's argument with ToList. It is replaced by the profile's stages after the
    /// profile steps are edited.
    /// </summary>
    private List<string> _stages = new();
    private Action<Norrebex.Core.Models.Task, List<DodStep>>? _onChanged;
    private KanbanProfileService? _profileService;
    private ProjectService? _projectService;
    private KanbanProfile? _profile;
    /// <summary>
    /// Set while Load and NotifyChanged refresh the controls. Text-change, lost-focus and
    /// state-pill handlers return early while it is set, so control updates are not written back
    /// into the steps and NotifyChanged cannot re-enter itself.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Pool of row controls where _rows[i] shows _steps[i]. It only grows; rows beyond the current
    /// step count are hidden, not removed.
    /// </summary>
    private readonly List<StepRowControls> _rows = new();
    /// <summary>
    /// Created once by GetOrCreatePopup and shared by all rows. _popupOptions is its option list,
    /// which is cleared and refilled for each opening.
    /// </summary>
    private Popup? _statePopup;
    private StackPanel? _popupOptions;

    internal event EventHandler? CloseRequested;
    internal event EventHandler? ProfileChanged;
    internal event EventHandler? CardRenamed;
    /// <summary>
    /// Carries the Id of the profile whose "+" chip was clicked.
    /// </summary>
    internal event EventHandler<int>? NewBoardRequested;
    internal event EventHandler? DeleteRequested;

    internal KanbanCardPanel()
    {
        InitializeComponent();
        // Only raises the event; whatever hides the panel is up to the subscriber.
        ClosePanelBtn.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
        DeleteCardBtn.Click += OnDeleteCard;
        EditProfileStepsBtn.Content = Language.KanbanEditProfileSteps;
        EditProfileStepsBtn.Click += OnEditProfileSteps;
        ReapplyTemplateBtn.Content = Language.KanbanReapplyTemplate;
        ReapplyTemplateBtn.Click += OnReapplyTemplate;
        ToolTip.SetTip(DeleteCardBtn, Language.KanbanDeleteCardTitle);
        DodHeader.Text = Language.KanbanDefinitionOfDone;
        NewSubtaskBox.PlaceholderText = Language.KanbanAddSubtaskPlaceholder;
        ToolTip.SetTip(CardTitle, Language.KanbanCardRenameTooltip);
        CardTitle.LostFocus += OnCardTitleLostFocus;
        // Enter only clears the selection and does not rename anything. The rename is committed in
        // OnCardTitleLostFocus. Escape puts back the stored name, so the next loss of focus sees
        // an unchanged name and does nothing.
        CardTitle.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                CardTitle.ClearSelection();
                e.Handled = true;
            }

            if (e.Key == Key.Escape)
            {
                CardTitle.Text = _card?.Name ?? "";
                e.Handled = true;
            }
        };
        // Records the theme version at construction so that a theme change made while the panel
        // was detached is caught on the next attach.
        _themeVersion = AppTheme.Version;
        AttachedToVisualTree += (_, _) =>
        {
            // Removing the handler before adding it keeps repeated attaches from registering
            // OnThemeChanged more than once.
            AppTheme.ThemeChanged -= OnThemeChanged;
            AppTheme.ThemeChanged += OnThemeChanged;
            // Catches up on a theme change that happened while the panel was not listening.
            if (_themeVersion != AppTheme.Version)
            {
                OnThemeChanged();
            }
        };
        // Once detached, the panel stops reacting to theme changes until it is attached again.
        DetachedFromVisualTree += (_, _) => AppTheme.ThemeChanged -= OnThemeChanged;
    }

    private int _themeVersion;

    /// <summary>
    /// Rebuilds every section that reads AppTheme brushes. Before Load it only records the version,
    /// because every rebuild reads _card or _steps.
    /// </summary>
    private void OnThemeChanged()
    {
        _themeVersion = AppTheme.Version;
        if (_card is null) return;
        UpdateStagePill();
        RebuildTemplateChips();
        SyncRows();
        UpdateDodCounter();
        RebuildSubtasks();
    }

    /// <summary>
    /// All fields are set before any rebuild runs, because the rebuilds read them. _loading covers
    /// the whole sequence, so the blocker text that row updates write into the boxes does not echo
    /// back into the steps.
    /// </summary>
    internal void Load(Norrebex.Core.Models.Task card, List<DodStep> steps, IList<string> stages,
        Action<Norrebex.Core.Models.Task, List<DodStep>> onChanged,
        KanbanProfileService? profileService = null,
        ProjectService? projectService = null,
        KanbanProfile? profile = null)
    {
        _loading = true;
        _card = card;
        _steps = steps;
        _stages = stages.ToList();
        _onChanged = onChanged;
        _profileService = profileService;
        _projectService = projectService;
        _profile = profile;
        CardTitle.Text = card.Name;
        // The delete button is shown only while KanbanCardPanelLogic.IsBacklogStage holds for the
        // current stages and steps.
        UpdateDeleteVisibility();
        UpdateStagePill();
        RebuildTemplateChips();
        SyncRows();
        UpdateDodCounter();
        RebuildSubtasks();
        _loading = false;
    }

    /// <summary>
    /// The label text comes from KanbanStageDeriver. The colour checks blocked before finished:
    /// [Done, Blocked] is orange, [Done, Canceled] is green, and an empty list is neutral because
    /// the Count &gt; 0 test stops All from being true on no steps.
    /// </summary>
    private void UpdateStagePill()
    {
        var hasBlocked = _steps.Any(s => s.IsBlocked);
        var allFinished = _steps.Count > 0 && _steps.All(s => s.IsDone || s.IsCanceled);
        StageLabel.Text = KanbanStageDeriver.DeriveStage(_stages, _steps);

        if (hasBlocked)
            StagePill.Background = AppTheme.Brush("NorrebexOrangeBg");
        else if (allFinished)
            StagePill.Background = AppTheme.Brush("NorrebexGreenBg");
        else
            StagePill.Background = AppTheme.Brush("BgTertiary");

        if (hasBlocked)
            StageLabel.Foreground = AppTheme.Brush("NorrebexOrangeDot");
        else if (allFinished)
            StageLabel.Foreground = AppTheme.Brush("NorrebexGreenDot");
        else
            StageLabel.Foreground = AppTheme.Brush("FgSecondary");
    }

    /// <summary>
    /// The counter text is computed entirely by KanbanCardPanelLogic.CalculateDodCounter from the
    /// current steps.
    /// </summary>
    private void UpdateDodCounter()
    {
        var counter = KanbanCardPanelLogic.CalculateDodCounter(_steps);
        DodCounter.Text = counter.Text;
    }

    /// <summary>
    /// The rename commits only when the trimmed text is non-empty and differs from the stored name.
    /// For example, "  Fix  " against "Fix" trims to an equal name, so the box is reset to "Fix".
    /// Without a project service the method returns and leaves the typed text in the box.
    /// </summary>
    private void OnCardTitleLostFocus(object? sender, RoutedEventArgs e)
    {
        if (_card == null || _projectService == null) return;
        var newName = CardTitle.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(newName) || newName == _card.Name)
        {
            CardTitle.Text = _card.Name;
            return;
        }
        // Passes the card's existing description so that only the name changes.
        _projectService.RenameTask(_card.Id, newName, _card.Description);
        CardRenamed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Opens the DoD editor on the current profile. A null result means the dialog gave nothing
    /// back, and nothing changes. After the update the profile is read back by Id. If that read
    /// returns null, _profile becomes null and the old stages stay. The card's own steps are not
    /// touched here, so NotifyChanged and the onChanged callback are not used.
    /// </summary>
    private async void OnEditProfileSteps(object? sender, RoutedEventArgs e)
    {
        // Callers cannot await an async void handler, so failures are caught and logged here.
        try
        {
            if (_profile == null || _profileService == null) return;
            var window = MainWindow.Instance;
            if (window == null) return;
            var dialog = new KanbanDodEditorDialog(
                Language.KanbanEditProfileTitle(_profile.Name),
                _profile.Stages, _profile.WipLimits, _profile.DodSteps);
            var result = await window.ShowOverlayPanel<object?>(dialog, c => dialog.OnComplete = c) as DodEditorResult;
            if (result == null) return;
            _profileService.Update(_profile.Id, _profile.Name, _profile.Description,
                result.Stages, result.Steps, result.WipLimits);
            _profile = _profileService.GetById(_profile.Id);
            if (_profile != null) _stages = _profile.Stages;
            RebuildTemplateChips();
            UpdateStagePill();
            SyncRows();
            UpdateDodCounter();
            ProfileChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            AppPaths.Log("Editing the profile steps failed", ex);
        }
    }

    /// <summary>
    /// Asks for confirmation; a null dialog result counts as "no". This panel does not delete the
    /// card itself; it only raises DeleteRequested for the subscriber.
    /// </summary>
    private async void OnDeleteCard(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (_card == null) return;
            var window = MainWindow.Instance;
            if (window == null) return;

            var confirm = new ConfirmDialog(
                Language.KanbanDeleteCardTitle,
                Language.KanbanDeleteCardConfirm(_card.Name),
                Language.BtnDelete);
            var confirmed = await window.ShowOverlayPanel<bool?>(confirm, c => confirm.OnComplete = c) ?? false;
            if (!confirmed) return;

            DeleteRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            AppPaths.Log("Deleting the card failed", ex);
        }
    }

    /// <summary>
    /// After confirmation, every step is replaced with a fresh copy of the profile's template
    /// steps. Label and stage are copied, each state is Undone, and no blocker text carries over.
    /// NotifyChanged then refreshes the reused rows and hands the new list to the callback.
    /// </summary>
    private async void OnReapplyTemplate(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (_profile == null || _card == null || _onChanged == null) return;
            var window = MainWindow.Instance;
            if (window == null) return;
            var confirm = new ConfirmDialog(
                Language.KanbanReapplyTemplateTitle,
                Language.KanbanReapplyTemplateConfirm(_profile.Name),
                Language.KanbanReapplyBtn);
            var confirmed = await window.ShowOverlayPanel<bool?>(confirm, c => confirm.OnComplete = c) ?? false;
            if (!confirmed) return;
            _steps = _profile.DodSteps.Select(t => new DodStep
            {
                Label = t.Label, Stage = t.Stage, State = DodStepState.Undone
            }).ToList();
            NotifyChanged();
        }
        catch (Exception ex)
        {
            AppPaths.Log("Reapplying the template failed", ex);
        }
    }

    /// <summary>
    /// The current profile is shown as a highlighted badge that cannot be clicked. Every other
    /// profile becomes a "+ Name" button that raises NewBoardRequested. The whole selector is
    /// hidden when there is no profile service or the service returns no profiles.
    /// </summary>
    private void RebuildTemplateChips()
    {
        TemplateChips.Children.Clear();
        if (_profileService == null)
        {
            TemplateSelectorBorder.IsVisible = false;
            return;
        }
        var profiles = _profileService.GetAll();
        if (profiles.Count == 0)
        {
            TemplateSelectorBorder.IsVisible = false;
            return;
        }
        TemplateSelectorBorder.IsVisible = true;
        foreach (var p in profiles)
        {
            if (p.Id == _profile?.Id)
            {
                var badge = new Border
                {
                    Padding = new Thickness(10, 4),
                    CornerRadius = new CornerRadius(10),
                    BorderThickness = new Thickness(1),
                    BorderBrush = AppTheme.Brush("AccentBlue"),
                    Background = AppTheme.Brush("AccentBlueTint"),
                    Margin = new Thickness(0)
                };
                var badgeLabel = new TextBlock
                {
                    Text = p.Name,
                    FontSize = 11,
                    Foreground = AppTheme.Brush("FgPrimary"),
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                };
                badge.Child = badgeLabel;
                TemplateChips.Children.Add(badge);
                continue;
            }
            var btn = new Button
            {
                Content = $"+ {p.Name}",
                FontSize = 11,
                Padding = new Thickness(10, 4),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                BorderBrush = AppTheme.Brush("BorderSubtle"),
                Background = Brushes.Transparent,
                Foreground = AppTheme.Brush("FgMuted"),
                Margin = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            var capturedId = p.Id;
            // The handler raises the Id of the profile this chip was made for.
            btn.Click += (_, _) => NewBoardRequested?.Invoke(this, capturedId);
            TemplateChips.Children.Add(btn);
        }
    }

    /// <summary>
    /// Runs on every load and theme change, so the Tag on the add button marks that its handlers
    /// are already attached. Without that mark, each call would add another Click handler and one
    /// click would create several subtasks. Enter in the text box raises the button's Click event,
    /// so both paths go through OnAddSubtask.
    /// </summary>
    private void RebuildSubtasks()
    {
        // Wire up the add button + Enter key once.
        SubtasksStack.Children.Clear();
        if (AddSubtaskBtn.Tag == null)
        {
            AddSubtaskBtn.Tag = true;
            AddSubtaskBtn.Click += OnAddSubtask;
            NewSubtaskBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) AddSubtaskBtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); };
        }

        if (_projectService == null || _card == null)
        {
            SubtasksBorder.IsVisible = false;
            return;
        }

        SubtasksBorder.IsVisible = true;
        // If the card cannot be found in its project, the list is treated as empty and the header
        // shows a count of zero.
        var children = _projectService.GetTaskInProject(_card.Id, _card.ProjectId)?.Children
                       ?? new List<Norrebex.Core.Models.Task>();
        SubtasksHeader.Text = Language.KanbanSubtasksHeader(children.Count);
        foreach (var child in children)
            SubtasksStack.Children.Add(MakeSubtaskRow(child));
    }

    /// <summary>
    /// Builds one subtask row: a progress bar from the child's own DoD steps, its name, and a stage
    /// derived with this card's stage list. The stage is an empty string when there are no stages.
    /// Clicking the row opens the subtask dialog and rebuilds the list once the dialog completes,
    /// so edits made there appear.
    /// </summary>
    private Border MakeSubtaskRow(Norrebex.Core.Models.Task child)
    {
        var steps = DodStep.ParseList(child.DodStepsJson);
        var stage = _stages.Count > 0 ? KanbanStageDeriver.DeriveStage(_stages, steps) : "";

        var row = new Border
        {
            Padding = new Thickness(12, 6),
            BorderBrush = AppTheme.Brush("BorderDefault"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = Brushes.Transparent,
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        var bar = MakeProgressBar(steps);

        var nameBlock = new TextBlock
        {
            Text = child.Name,
            FontSize = 11.5,
            Foreground = AppTheme.Brush("FgPrimary"),
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        var stageBlock = new TextBlock
        {
            Text = stage,
            FontSize = 10,
            Foreground = AppTheme.Brush("FgMuted"),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };

        Grid.SetColumn(bar, 0);
        grid.Children.Add(bar);
        Grid.SetColumn(nameBlock, 1);
        grid.Children.Add(nameBlock);
        Grid.SetColumn(stageBlock, 2);
        grid.Children.Add(stageBlock);

        row.Child = grid;

        row.PointerEntered += (_, _) => row.Background = AppTheme.Brush("BgOverlay");
        row.PointerExited += (_, _) => row.Background = Brushes.Transparent;
        row.PointerPressed += async (_, _) =>
        {
            var window = MainWindow.Instance;
            if (window == null) return;
            var dialog = new KanbanSubtaskDialog(child, _projectService);
            await window.ShowOverlayPanel<object?>(dialog, c => dialog.OnComplete = c);
            RebuildSubtasks();
        };

        return row;
    }

    /// <summary>
    /// Blank or whitespace-only names are ignored. The new child gets its initial steps from the
    /// current profile's template, which may be null, and is created under this card's Id and
    /// project. The box is then cleared and the list rebuilt.
    /// </summary>
    private void OnAddSubtask(object? sender, RoutedEventArgs e)
    {
        var name = NewSubtaskBox.Text?.Trim();
        if (string.IsNullOrEmpty(name) || _card == null || _projectService == null) return;
        var stepsJson = DodStep.Serialize(KanbanCardPanelLogic.BuildInitialSubtaskSteps(_profile?.DodSteps));
        _projectService.CreateCard(_card.Id, _card.ProjectId, name, stepsJson);
        NewSubtaskBox.Text = "";
        RebuildSubtasks();
    }

    private static IBrush SegmentBrush(DodStep s)
        => AppTheme.Brush(KanbanCardPanelLogic.GetProgressSegmentBrushKey(s));

    /// <summary>
    /// Draws one 6x6 square per step, coloured through KanbanCardPanelLogic's brush key. The step
    /// at the frontier index is drawn at 0.45 opacity; an index outside 0..Count-1 dims none. With
    /// no steps the panel stays empty.
    /// </summary>
    internal static StackPanel MakeProgressBar(List<DodStep> steps)
    {
        var bar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        if (steps.Count == 0) return bar;

        var frontierIdx = KanbanCardPanelLogic.FindProgressFrontierIndex(steps);

        for (var i = 0; i < steps.Count; i++)
        {
            var s = steps[i];
            bar.Children.Add(new Border
            {
                Width = 6, Height = 6,
                CornerRadius = new CornerRadius(1),
                Background = SegmentBrush(s),
                Opacity = i == frontierIdx ? 0.45 : 1.0,
            });
        }
        return bar;
    }

    /// <summary>
    /// Installs 130 ms transitions, then snaps the control to transparent and 6 px higher. The end
    /// values are posted at Render priority instead of being set directly, so the start values are
    /// in place before the transitions see the change and animate it.
    /// </summary>
    internal static void AnimatePopupOpen(Control border)
    {
        var duration = TimeSpan.FromMilliseconds(130);
        var easing = new Avalonia.Animation.Easings.CubicEaseOut();
        border.Transitions = new Avalonia.Animation.Transitions
        {
            new DoubleTransition { Property = Visual.OpacityProperty, Duration = duration, Easing = easing },
            new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = duration, Easing = easing }
        };

        border.Opacity = 0;
        border.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("translateY(-6px)");

        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            border.Opacity = 1;
            border.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("translateY(0px)");
        }, Avalonia.Threading.DispatcherPriority.Render);
    }

    /// <summary>
    /// Builds the popup on first use only, and keeps both the popup and its option list for reuse.
    /// </summary>
    private Popup GetOrCreatePopup()
    {
        if (_statePopup != null) return _statePopup;
        var (popup, options) = MakeStatePopup();
        _statePopup = popup;
        _popupOptions = options;
        return _statePopup;
    }

    /// <summary>
    /// Re-anchors the shared popup to the clicked pill and refills its options for that step before
    /// opening it.
    /// </summary>
    private void ShowStatePopup(Button anchor, int idx)
    {
        var popup = GetOrCreatePopup();
        popup.PlacementTarget = anchor;
        RebuildPopupOptions(idx);
        popup.IsOpen = true;
    }


    /// <summary>
    /// The option set depends on the step's state, checked in the order Done, Blocked, Canceled,
    /// then Undone as the fallback. Only the Done and Undone sets use the interaction rules from
    /// KanbanCardPanelLogic.
    /// </summary>
    private void RebuildPopupOptions(int idx)
    {
        if (_popupOptions == null) return;
        _popupOptions.Children.Clear();
        var step = _steps[idx];
        var interaction = KanbanCardPanelLogic.GetStepInteraction(_steps, idx);

        if (step.IsDone)
        {
            BuildDoneOptions(idx, interaction.CanUndoDoneStep);
        }
        else if (step.IsBlocked)
        {
            BuildBlockedOptions(idx);
        }
        else if (step.IsCanceled)
        {
            BuildCanceledOptions(idx);
        }
        else
        {
            BuildUndoneOptions(idx, interaction);
        }
    }

    /// <summary>
    /// The Undone option is always shown but is disabled when canUndo is false. Clicking it then
    /// only marks the event handled, and the popup stays open. The Blocked option is added only
    /// when undoing is allowed.
    /// </summary>
    private void BuildDoneOptions(int idx, bool canUndo)
    {
        var undoneOpt = MakePopupOption("○", AppTheme.Brush("NorrebexWhiteDot"), Language.KanbanStateUndone, false, canUndo);
        undoneOpt.PointerPressed += (_, e) =>
        {
            e.Handled = true;
            if (!canUndo)
            {
                return;
            }

            // GetOrCreatePopup has already set _statePopup and _popupOptions before any option
            // builder runs.
            _statePopup!.IsOpen = false;
            KanbanCardPanelLogic.ApplyStepState(_steps[idx], DodStepState.Undone);
            NotifyChanged();
        };
        _popupOptions!.Children.Add(undoneOpt);
        if (!canUndo) return;
        var blockedOpt = MakePopupOption("⚑", AppTheme.Brush("NorrebexOrangeDot"), Language.KanbanStateBlocked, false, true);
        blockedOpt.PointerPressed += (_, e) =>
        {
            e.Handled = true;
            _statePopup!.IsOpen = false;
            KanbanCardPanelLogic.ApplyStepState(_steps[idx], DodStepState.Blocked);
            NotifyChanged();
            // Focus is requested after NotifyChanged, whose SyncRows makes this row's blocker
            // editor visible; before that, the reason box is still hidden.
            FocusReasonBox(idx);
        };
        _popupOptions.Children.Add(blockedOpt);
    }

    /// <summary>
    /// Uses the shared static builder, where both options are always enabled and the popup closes
    /// before the callback runs.
    /// </summary>
    private void BuildBlockedOptions(int idx)
    {
        AddBlockedPopupOptions(
            _popupOptions!,
            _statePopup!,
            onUndone: () =>
            {
                KanbanCardPanelLogic.ApplyStepState(_steps[idx], DodStepState.Undone);
                NotifyChanged();
            },
            onDone: () =>
            {
                KanbanCardPanelLogic.ApplyStepState(_steps[idx], DodStepState.Done);
                NotifyChanged();
            });
    }

    private void BuildCanceledOptions(int idx)
    {
        // Canceled rows can only go back to the default undone state.
        var undoneOpt = MakePopupOption("○", AppTheme.Brush("NorrebexWhiteDot"), Language.KanbanStateUndone, false, true);
        undoneOpt.PointerPressed += (_, e) =>
        {
            e.Handled = true;
            _statePopup!.IsOpen = false;
            KanbanCardPanelLogic.ApplyStepState(_steps[idx], DodStepState.Undone);
            NotifyChanged();
        };
        _popupOptions!.Children.Add(undoneOpt);
    }

    /// <summary>
    /// Done and Blocked are gated by the interaction rules, and clicks on a disabled option are
    /// swallowed while the popup stays open. Canceled is always offered.
    /// </summary>
    private void BuildUndoneOptions(int idx, StepInteraction interaction)
    {
        var doneEnabled = interaction.CanMarkDone;
        var doneOpt = MakePopupOption("✓", AppTheme.Brush("NorrebexGreenDot"), Language.KanbanStateDone, false, doneEnabled);
        doneOpt.PointerPressed += (_, e) =>
        {
            e.Handled = true;
            if (!doneEnabled)
            {
                return;
            }

            _statePopup!.IsOpen = false;
            KanbanCardPanelLogic.ApplyStepState(_steps[idx], DodStepState.Done);
            NotifyChanged();
        };
        _popupOptions!.Children.Add(doneOpt);

        var blockedEnabled = interaction.CanMarkBlocked;
        var blockedOpt = MakePopupOption("⚑", AppTheme.Brush("NorrebexOrangeDot"), Language.KanbanStateBlocked, false, blockedEnabled);
        blockedOpt.PointerPressed += (_, e) =>
        {
            e.Handled = true;
            if (!blockedEnabled)
            {
                return;
            }

            _statePopup!.IsOpen = false;
            KanbanCardPanelLogic.ApplyStepState(_steps[idx], DodStepState.Blocked);
            NotifyChanged();
            FocusReasonBox(idx);
        };
        _popupOptions.Children.Add(blockedOpt);

        var canceledOpt = MakePopupOption("✕", AppTheme.Brush("NorrebexRedDot"), Language.KanbanStateCanceled, false, true);
        canceledOpt.PointerPressed += (_, e) =>
        {
            e.Handled = true;
            _statePopup!.IsOpen = false;
            KanbanCardPanelLogic.ApplyStepState(_steps[idx], DodStepState.Canceled);
            NotifyChanged();
        };
        _popupOptions.Children.Add(canceledOpt);
    }

    /// <summary>
    /// Finds the row by index, guarding against a missing row. The focus call is posted at Input
    /// priority so it runs after the current handler and the row refresh it triggered.
    /// </summary>
    private void FocusReasonBox(int idx)
    {
        var capturedRow = _rows.Count > idx ? _rows[idx] : null;
        if (capturedRow != null)
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => capturedRow.ReasonBox.Focus(),
                Avalonia.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// The dot's fill comes from the step's DotBrushKey. The transparent ring around it is the
    /// surface that hover handlers tint.
    /// </summary>
    internal static (Border Ring, Avalonia.Controls.Shapes.Ellipse Dot) MakeDotRing(DodStep step, Thickness padding)
    {
        // 12px filled dot centered inside 18px ring
        var dot = new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 12,
            Height = 12,
            Fill = AppTheme.Brush(step.DotBrushKey),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var ring = new Border
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(9),
            Background = Brushes.Transparent,
            Child = dot,
            // Brush transition runs on background ring only — dot fill swaps instantly.
            Transitions = CreateBrushTransitionsForCurrentThread(),
        };
        return (ring, dot);
    }

    /// <summary>
    /// Off the UI thread the ring gets no transitions, so its background changes without animation.
    /// </summary>
    private static Avalonia.Animation.Transitions? CreateBrushTransitionsForCurrentThread()
    {
        // Avalonia animatables must be constructed on the UI thread; tests build off-thread.
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) return null;
        return new Avalonia.Animation.Transitions
        {
            new Avalonia.Animation.BrushTransition
            {
                Property = Border.BackgroundProperty,
                Duration = TimeSpan.FromMilliseconds(150)
            },
        };
    }

    /// <summary>
    /// The ring is stored in Tag as well as captured by the hover handlers, so code that only has
    /// the button can reach the ring.
    /// </summary>
    internal static Button MakeDotButton(DodStep step, Thickness padding)
    {
        var (ring, _) = MakeDotRing(step, padding);
        var btn = new Button
        {
            Content = ring,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = padding,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            Classes = { "btn-flat" },
            Tag = ring
        };
        btn.PointerEntered += (_, _) => ring.Background = AppTheme.Brush("BorderSubtle");
        btn.PointerExited += (_, _) => ring.Background = Brushes.Transparent;
        return btn;
    }

    /// <summary>
    /// Light dismiss closes the popup on a click outside it. The open animation is replayed on
    /// every Opened event.
    /// </summary>
    internal static (Popup Popup, StackPanel Options) MakeStatePopup()
    {
        var options = new StackPanel { Spacing = 0 };
        var border = new Border
        {
            Background = AppTheme.Brush("BgSecondary"),
            BorderBrush = AppTheme.Brush("BorderDefault"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(0, 4),
            Child = options,
            MinWidth = 140,
        };
        var popup = new Popup
        {
            Child = border,
            Placement = PlacementMode.Bottom,
            IsLightDismissEnabled = true,
        };
        popup.Opened += (_, _) => AnimatePopupOpen(border);
        return (popup, options);
    }

    /// <summary>
    /// Each option closes the popup before running its callback, and both options are always
    /// enabled.
    /// </summary>
    internal static void AddBlockedPopupOptions(StackPanel options, Popup popup, Action onUndone, Action onDone)
    {
        var undoneOpt = MakePopupOption("○", AppTheme.Brush("NorrebexWhiteDot"), Language.KanbanStateUndone, false, true);
        undoneOpt.PointerPressed += (_, e) =>
        {
            e.Handled = true;
            popup.IsOpen = false;
            onUndone();
        };
        options.Children.Add(undoneOpt);

        var doneOpt = MakePopupOption("✓", AppTheme.Brush("NorrebexGreenDot"), Language.KanbanStateDone, false, true);
        doneOpt.PointerPressed += (_, e) =>
        {
            e.Handled = true;
            popup.IsOpen = false;
            onDone();
        };
        options.Children.Add(doneOpt);
    }

    /// <summary>
    /// isEnabled changes only the look: muted text, an arrow cursor and 0.4 opacity. Pointer events
    /// still arrive, so callers check the enabled flag in their own handlers. isActive shows the
    /// trailing check mark.
    /// </summary>
    internal static Border MakePopupOption(string glyph, IBrush dotBrush, string label, bool isActive, bool isEnabled)
    {
        var dot = new Border
        {
            Width = 18,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new Avalonia.Controls.Shapes.Ellipse
            {
                Width = 10,
                Height = 10,
                Fill = dotBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            }
        };
        var lbl = new TextBlock
        {
            Text = label,
            FontSize = 12,
            Foreground = isEnabled ? AppTheme.Brush("FgPrimary") : AppTheme.Brush("FgMuted"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var check = new TextBlock
        {
            Text = "✓",
            FontSize = 11,
            Foreground = AppTheme.Brush("FgMuted"),
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = isActive,
            Margin = new Thickness(8, 0, 0, 0)
        };
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { dot, lbl, check }
        };
        var item = new Border
        {
            Padding = new Thickness(12, 7),
            Child = row,
            Cursor = isEnabled ? new Cursor(StandardCursorType.Hand) : new Cursor(StandardCursorType.Arrow),
            Opacity = isEnabled ? 1 : 0.4,
            Classes = { "state-option" }
        };
        return item;
    }

    /// <summary>
    /// With 5 rows and 3 steps, rows 3 and 4 are hidden and rows 0 to 2 are updated. With 2 rows
    /// and 4 steps, two rows are created, wired and appended, then all 4 are updated.
    /// </summary>
    private void SyncRows()
    {
        while (_rows.Count < _steps.Count)
        {
            var row = new StepRowControls();
            WireRowHandlers(row);
            _rows.Add(row);
            StepsStack.Children.Add(row.Wrapper);
        }
        for (var i = 0; i < _rows.Count; i++)
        {
            _rows[i].Wrapper.IsVisible = i < _steps.Count;
            if (i < _steps.Count)
                UpdateRow(_rows[i], _steps[i], i);
        }
    }

    private void WireRowHandlers(StepRowControls r)
    {
        // Resolves the row's position when an event fires, not when it is wired; since rows are
        // only appended, this stays the row's creation index.
        int GetIdx() => _rows.IndexOf(r);
        WireStatePillHandlers(r, GetIdx);
        WireBlockerHandlers(r, GetIdx);
        WireRowFocusHandlers(r);
    }

    /// <summary>
    /// Clicks are ignored during a refresh and for rows whose index is past the current step count.
    /// Hover reads the ring from Tag because UpdateStatePill puts a new ring in on every update.
    /// </summary>
    private void WireStatePillHandlers(StepRowControls r, Func<int> getIdx)
    {
        r.StatePill.Click += (_, _) =>
        {
            if (_loading) return;
            var idx = getIdx();
            if (idx < 0 || idx >= _steps.Count) return;
            ShowStatePopup(r.StatePill, idx);
        };
        r.StatePill.PointerEntered += (_, _) =>
        {
            if (r.StatePill.Tag is Border ring) ring.Background = AppTheme.Brush("BorderSubtle");
        };
        r.StatePill.PointerExited += (_, _) =>
        {
            if (r.StatePill.Tag is Border ring) ring.Background = Brushes.Transparent;
        };
    }

    /// <summary>
    /// Text changes write normalised text straight into the step without notifying. Losing focus
    /// calls NotifyChanged, so the callback fires once per edit instead of once per keystroke.
    /// acceptEnter lets the logic treat Enter differently in the single-line reason box than in the
    /// multi-line note box.
    /// </summary>
    private void WireBlockerHandlers(StepRowControls r, Func<int> getIdx)
    {
        r.ReasonBox.TextChanged += (_, _) => OnBlockerTextChanged(getIdx(), r.ReasonBox.Text, isReason: true);
        r.NoteBox.TextChanged += (_, _) => OnBlockerTextChanged(getIdx(), r.NoteBox.Text, isReason: false);
        r.ReasonBox.LostFocus += (_, _) => OnBlockerBoxLostFocus(getIdx());
        r.NoteBox.LostFocus += (_, _) => OnBlockerBoxLostFocus(getIdx());
        r.ReasonBox.KeyDown += (_, e) => OnBlockerKeyDown(e, acceptEnter: true);
        r.NoteBox.KeyDown += (_, e) => OnBlockerKeyDown(e, acceptEnter: false);
    }

    /// <summary>
    /// Clicks on the blocker area outside its text boxes are handled and drop keyboard focus. Row
    /// hover paints the overlay only over a transparent or unset background, and leaving removes
    /// only that overlay brush.
    /// </summary>
    private void WireRowFocusHandlers(StepRowControls r)
    {
        // Blocked editor surface: do not move keyboard focus to the CardPanel.
        r.BlockerDetail.PointerPressed += (_, e) =>
        {
            if (e.Source is TextBox) return;
            e.Handled = true;
            DismissFocus();
        };
        // Main row hover highlight (same BgOverlay as card/subtask rows) and click-to-dismiss.
        r.MainRow.PointerEntered += (_, _) =>
        {
            // Don't override blocked background
            if (r.MainRow.Background == null || r.MainRow.Background == Brushes.Transparent)
                r.MainRow.Background = AppTheme.Brush("BgOverlay");
        };
        r.MainRow.PointerExited += (_, _) =>
        {
            if (r.MainRow.Background == AppTheme.Brush("BgOverlay"))
                r.MainRow.Background = Brushes.Transparent;
        };
        r.MainRow.PointerPressed += (_, e) =>
        {
            if (e.Source is TextBox or Button) return;
            DismissFocus();
        };
    }

    /// <summary>
    /// Ignored during a refresh, so text that UpdateBlockerDetail writes into the boxes is not
    /// copied back into the step.
    /// </summary>
    private void OnBlockerTextChanged(int idx, string? text, bool isReason)
    {
        if (_loading || idx < 0 || idx >= _steps.Count) return;
        var value = KanbanCardPanelLogic.NormalizeBlockerText(text);
        if (isReason) _steps[idx].BlockerReason = value;
        else _steps[idx].BlockerNote = value;
    }

    /// <summary>
    /// Completes a blocker edit by refreshing the panel and reporting the change.
    /// </summary>
    private void OnBlockerBoxLostFocus(int idx)
    {
        if (_loading || idx < 0 || idx >= _steps.Count) return;
        NotifyChanged();
    }

    private void OnBlockerKeyDown(KeyEventArgs e, bool acceptEnter)
    {
        if (!KanbanCardPanelLogic.ShouldDismissBlockerEditor(e.Key, acceptEnter)) return;
        e.Handled = true;
        DismissFocus();
    }

    /// <summary>
    /// Clearing focus is posted at Input priority. When it runs, a focused blocker box gets
    /// LostFocus, which in turn saves the edit through NotifyChanged.
    /// </summary>
    private void DismissFocus()
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            TopLevel.GetTopLevel(StepsStack)?.FocusManager?.Focus(null), Avalonia.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Refreshes one reused row from its step in a fixed order: state pill, labels, blocker area.
    /// </summary>
    private void UpdateRow(StepRowControls r, DodStep step, int idx)
    {
        var isEnabled = IsStepEnabled(step, idx);
        UpdateStatePill(r, step, isEnabled);
        UpdateStepLabels(r, step);
        UpdateBlockerDetail(r, step);
    }

    /// <summary>
    /// Whether a row can be clicked comes only from CanInteract for that index in the full step
    /// list.
    /// </summary>
    private bool IsStepEnabled(DodStep step, int idx)
    {
        _ = step;
        return KanbanCardPanelLogic.GetStepInteraction(_steps, idx).CanInteract;
    }

    /// <summary>
    /// Each update puts in a new ring and stores it in Tag so the hover handlers find it. A
    /// disabled pill is dimmed to 0.4 opacity.
    /// </summary>
    private void UpdateStatePill(StepRowControls r, DodStep step, bool isEnabled)
    {
        var ring = CreateStateRing(step, isEnabled);
        r.StatePill.Content = ring;
        r.StatePill.Background = Brushes.Transparent;
        r.StatePill.IsEnabled = isEnabled;
        r.StatePill.Opacity = isEnabled ? 1 : 0.4;
        r.StatePill.Tag = ring;
    }

    /// <summary>
    /// Same 12 px dot inside an 18 px ring as MakeDotRing. Only enabled rings get the background
    /// transition.
    /// </summary>
    private static Border CreateStateRing(DodStep step, bool isEnabled)
    {
        var dot = new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 12,
            Height = 12,
            Fill = AppTheme.Brush(step.DotBrushKey),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var ring = new Border
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(9),
            Background = Brushes.Transparent,
            Child = dot
        };
        if (isEnabled) ring.Transitions = CreateStateRingTransitionsForCurrentThread();
        return ring;
    }

    private static Avalonia.Animation.Transitions? CreateStateRingTransitionsForCurrentThread()
    {
        // Avalonia animatables must be constructed on the UI thread; tests build off-thread.
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) return null;
        return new Avalonia.Animation.Transitions
        {
            new Avalonia.Animation.BrushTransition
            {
                Property = Border.BackgroundProperty,
                Duration = TimeSpan.FromMilliseconds(150)
            },
        };
    }

    /// <summary>
    /// The label colour key comes from the logic class; the stage text is always muted.
    /// </summary>
    private static void UpdateStepLabels(StepRowControls r, DodStep step)
    {
        r.LabelBlock.Text = step.Label;
        r.LabelBlock.Foreground = AppTheme.Brush(KanbanCardPanelLogic.GetStepLabelForegroundKey(step));
        r.StageBlock.Text = step.Stage;
        r.StageBlock.Foreground = AppTheme.Brush("FgMuted");
    }

    /// <summary>
    /// A null background key from the logic class means a transparent row. The blocker area is
    /// visible only for blocked steps. Its colours are set again on every update so the row follows
    /// theme changes.
    /// </summary>
    private static void UpdateBlockerDetail(StepRowControls r, DodStep step)
    {
        var bgKey = KanbanCardPanelLogic.GetBlockerBackgroundKey(step);
        r.MainRow.Background = bgKey == null ? Brushes.Transparent : AppTheme.Brush(bgKey);
        r.BlockerDetail.IsVisible = step.IsBlocked;
        // Rows are reused across theme changes, so their colours are taken again here.
        r.BlockerDetail.Background = r.ReasonBox.Background = r.NoteBox.Background = AppTheme.Brush("NorrebexOrangeBg");
        r.MainRow.BorderBrush = r.BlockerDetail.BorderBrush = AppTheme.Brush("BorderDefault");
        r.ReasonBox.Foreground = AppTheme.Brush("FgPrimary");
        r.NoteBox.Foreground = AppTheme.Brush("FgSecondary");
        if (step.IsBlocked)
        {
            // Don't cut off typing while user is editing
            if (!r.ReasonBox.IsFocused) r.ReasonBox.Text = step.BlockerReason ?? "";
            // A focused box keeps what the user is typing; only unfocused boxes are overwritten
            // from the step.
            if (!r.NoteBox.IsFocused) r.NoteBox.Text = step.BlockerNote ?? "";
        }
    }

    /// <summary>
    /// Does nothing before Load or while another refresh runs. _loading stays set during the
    /// refresh so the row updates trigger no handlers. The callback runs after _loading is cleared,
    /// so anything it sets off here is not ignored.
    /// </summary>
    private void NotifyChanged()
    {
        if (_card == null || _loading) return;
        _loading = true;
        UpdateStagePill();
        SyncRows();
        UpdateDodCounter();
        UpdateDeleteVisibility();
        _loading = false;
        _onChanged?.Invoke(_card, _steps);
    }

    /// <summary>
    /// Shown only while KanbanCardPanelLogic.IsBacklogStage holds for the current stages and steps.
    /// </summary>
    private void UpdateDeleteVisibility()
    {
        DeleteCardBtn.IsVisible = KanbanCardPanelLogic.IsBacklogStage(_stages, _steps);
    }

    /// <summary>
    /// One step row: Wrapper stacks MainRow (state pill, label and stage) above BlockerDetail
    /// (reason and note boxes). BlockerDetail is hidden until the step is blocked.
    /// UpdateBlockerDetail re-applies the colours set in this constructor.
    /// </summary>
    private sealed class StepRowControls
    {
        internal readonly Button StatePill;
        internal readonly Border Wrapper;
        internal readonly Border MainRow;
        internal readonly TextBlock LabelBlock;
        internal readonly TextBlock StageBlock;
        internal readonly Border BlockerDetail;
        internal readonly TextBox ReasonBox;
        internal readonly TextBox NoteBox;

        internal StepRowControls()
        {
            StatePill = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(2, 0, 6, 0),
                Cursor = new Cursor(StandardCursorType.Hand),
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Classes = { "btn-flat" },
            };
            LabelBlock = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
            StageBlock = new TextBlock
            {
                FontSize = 10,
                Foreground = AppTheme.Brush("FgMuted"),
            };
            var textStack = new StackPanel
            {
                Spacing = 1,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { LabelBlock, StageBlock }
            };
            var mainGrid = new Grid();
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            Grid.SetColumn(StatePill, 0);
            mainGrid.Children.Add(StatePill);
            Grid.SetColumn(textStack, 1);
            mainGrid.Children.Add(textStack);
            MainRow = new Border
            {
                Padding = new Thickness(12, 7),
                BorderBrush = AppTheme.Brush("BorderDefault"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = mainGrid,
            };
            var blockerBg = AppTheme.Brush("NorrebexOrangeBg");
            ReasonBox = new TextBox
            {
                PlaceholderText = Language.KanbanBlockerReasonPlaceholder,
                Background = blockerBg,
                Foreground = AppTheme.Brush("FgPrimary"),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4, 4),
                Margin = new Thickness(0, 0, 0, 4),
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
            };
            NoteBox = new TextBox
            {
                PlaceholderText = Language.KanbanBlockerNotePlaceholder,
                Background = blockerBg,
                Foreground = AppTheme.Brush("FgSecondary"),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4, 4),
                FontSize = 11,
                AcceptsReturn = true,
                Height = 60,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            };
            var blockerStack = new StackPanel
            {
                Spacing = 6,
                Children = { ReasonBox, NoteBox },
            };
            var blockerBorder = new Border
            {
                Background = AppTheme.Brush("NorrebexOrangeBg"),
                Padding = new Thickness(12, 8, 12, 12),
                BorderBrush = AppTheme.Brush("BorderDefault"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = blockerStack,
                IsVisible = false,
            };
            BlockerDetail = blockerBorder;
            var all = new StackPanel
            {
                Spacing = 0,
                Children = { MainRow, blockerBorder },
            };
            Wrapper = new Border { Child = all };
        }
    }
}
