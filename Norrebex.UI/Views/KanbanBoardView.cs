/*
 * Builds the whole Kanban board in code. Load and Reload both feed Show, which reads the profile,
 * stages and cards; Rebuild then discards and recreates every column and card from those fields,
 * fetching theme brushes each time. Card edits, drops, new cards and deletions all write through
 * ProjectService, reload the board and raise CardStatusChanged, and the side panel is reloaded
 * only when the change came from outside it. Dragging is tracked by the press, move and release
 * handlers on each card border through shared fields, and a drop opens an async dialog whose
 * result is saved as the card's new steps.
 */
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Lucide.Avalonia;
using Norrebex.Core.Models;
using Norrebex.Core.Services;
using Task = Norrebex.Core.Models.Task;

namespace Norrebex.UI.Views;

/// <summary>
/// The Kanban tab: a board's stages as columns of cards, with the KPIs, the WIP limits, a box for
/// new cards and the side panel of the selected card. A card's column is derived from its DoD
/// steps, so dragging a card to a later column asks to approve the steps of the stages it passes.
/// </summary>
internal sealed class KanbanBoardView : UserControl
{
    /// <summary>
    /// Manhattan distance in device-independent pixels the pointer must travel after a left press
    /// before a drag starts: 3 right and 2 down (5) stays a tap, while 4 and 2 (6) starts a drag.
    /// </summary>
    private const double DragThreshold = 6;
    private const double ColumnWidth = 260;

    private readonly StackPanel _kpiPanel;
    private readonly TextBlock _throughputText;
    private readonly TextBlock _cycleText;
    private readonly TextBlock _signalText;
    private readonly MenuItem _editProfileItem;
    private readonly StackPanel _columnsStack;
    private readonly Border _cardPanelHost;
    private readonly KanbanCardPanel _cardPanel;
    /// <summary>Each stage's column, for finding the column a dragged card is dropped on.</summary>
    private readonly List<(string Stage, Border Column)> _columns = [];
    /// <summary>Each card's border, for outlining the selected card without a rebuild.</summary>
    private readonly Dictionary<int, Border> _cardBorders = [];

    /// <summary>
    /// The board as last shown; Reload re-reads it by Id and ProjectId and falls back to this copy
    /// if that read returns null.
    /// </summary>
    private Task? _board;
    private ProjectService? _projects;
    private KanbanProfileService? _profiles;
    private KanbanProfile? _profile;
    /// <summary>
    /// Stage names in column order. Cards are grouped by matching DeriveStage's result against
    /// these names, so a card whose derived stage isn't in the list appears in no column.
    /// </summary>
    private List<string> _stages = [];
    private List<Task> _cards = [];
    /// <summary>
    /// Kept as an id rather than a Task because every reload replaces the card objects; Show closes
    /// the panel when the id no longer matches a card.
    /// </summary>
    private int? _selectedCardId;
    /// <summary>
    /// The text box of the current first column; each Rebuild replaces it, so the Enter handler
    /// focuses this field rather than the box it was attached to.
    /// </summary>
    private TextBox? _newCardBox;

    /// <summary>
    /// Drag state shared by all card borders: the card under a left press, the press point in this
    /// view's coordinates, and whether the threshold has been crossed.
    /// </summary>
    private Task? _pressedCard;
    private Point _pressPoint;
    private bool _dragging;

    /// <summary>Asks the task page to open a task: a card (double-click) or a new board.</summary>
    internal event EventHandler<int>? NavigateToKanbanTask;
    /// <summary>Cards were added, changed, moved or deleted, so their statuses may have changed.</summary>
    internal event EventHandler? CardStatusChanged;
    /// <summary>
    /// Raised when the panel opens on a card or closes, so listeners can read SelectedCard again.
    /// </summary>
    internal event EventHandler? CardSelectionChanged;

    /// <summary>The card whose panel is open, if any.</summary>
    internal Task? SelectedCard => _cards.FirstOrDefault(c => c.Id == _selectedCardId);

    /// <summary>
    /// All fixed controls are built once here; afterwards only the columns stack's children are
    /// replaced, by each Rebuild.
    /// </summary>
    internal KanbanBoardView()
    {
        _throughputText = KpiValue();
        _cycleText = KpiValue();
        _signalText = KpiValue();
        _kpiPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 18,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                Kpi(Language.KanbanKpiThroughput, _throughputText),
                Kpi(Language.KanbanKpiAvgCycle, _cycleText),
                Kpi(Language.KanbanKpiSignal, _signalText),
            },
        };

        _editProfileItem = new MenuItem { Header = Language.KanbanMenuEditProfile };
        _editProfileItem.Click += OnEditProfile;
        var manageItem = new MenuItem { Header = Language.KanbanMenuManageProfiles };
        manageItem.Click += OnManageProfiles;
        var menu = new MenuFlyout();
        menu.Items.Add(_editProfileItem);
        menu.Items.Add(manageItem);
        var menuBtn = new Button
        {
            Content = new LucideIcon { Kind = LucideIconKind.Settings, Size = 14 },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 4),
            Flyout = menu,
        };
        ToolTip.SetTip(menuBtn, Language.KanbanBoardMenuTooltip);

        var header = new DockPanel { Margin = new Thickness(12, 8, 12, 8) };
        DockPanel.SetDock(menuBtn, Dock.Right);
        header.Children.Add(menuBtn);
        header.Children.Add(_kpiPanel);

        _columnsStack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 0, 12, 12) };
        var columnsScroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = _columnsStack,
        };

        // One panel instance serves every card and is reloaded per card; its events route back
        // into this view's reload, save and delete paths.
        _cardPanel = new KanbanCardPanel();
        _cardPanel.CloseRequested += (_, _) => CloseCardPanel();
        // A profile change can alter stages and steps for the whole board, so the columns are
        // rebuilt while the panel, which raised the change, keeps its own state.
        _cardPanel.ProfileChanged += (_, _) => Reload(reloadPanel: false);
        // Unlike a profile change, a rename also reloads the panel and tells listeners that cards
        // changed.
        _cardPanel.CardRenamed += (_, _) => { Reload(reloadPanel: true); CardStatusChanged?.Invoke(this, EventArgs.Empty); };
        _cardPanel.DeleteRequested += (_, _) => DeleteSelectedCard();
        _cardPanel.NewBoardRequested += (_, profileId) => OnNewBoardRequested(profileId);
        _cardPanelHost = new Border
        {
            Width = 360,
            BorderThickness = new Thickness(1, 0, 0, 0),
            Child = _cardPanel,
            IsVisible = false,
        };

        // The header spans both grid columns; the card panel takes the Auto column beside the
        // scrolling lanes and stays hidden until a card is selected.
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumnSpan(header, 2);
        root.Children.Add(header);
        Grid.SetRow(columnsScroll, 1);
        root.Children.Add(columnsScroll);
        Grid.SetRow(_cardPanelHost, 1);
        Grid.SetColumn(_cardPanelHost, 1);
        root.Children.Add(_cardPanelHost);
        Content = root;

        // Brushes are taken from the theme when the board is built, so a theme change rebuilds it.
        AttachedToVisualTree += (_, _) =>
        {
            // Removing first keeps exactly one subscription when the view is attached again, so a
            // theme change never rebuilds twice.
            AppTheme.ThemeChanged -= Rebuild;
            AppTheme.ThemeChanged += Rebuild;
        };
        DetachedFromVisualTree += (_, _) => AppTheme.ThemeChanged -= Rebuild;
    }

    /// <summary>Shows <paramref name="board"/> as stored; another board closes the card panel.</summary>
    internal void Load(Task board, ProjectService projects, KanbanProfileService? profiles)
    {
        // Compares ids, so loading a fresh copy of the same board keeps the selected card's panel
        // open; on the first load, with _board null, CloseCardPanel just returns because nothing
        // is selected.
        if (_board?.Id != board.Id) CloseCardPanel();
        _board = board;
        _projects = projects;
        _profiles = profiles;
        Show(board, reloadPanel: true);
    }

    /// <summary>Reads the board again after a change and shows it.</summary>
    private void Reload(bool reloadPanel)
    {
        if (_board is null || _projects is null) return;
        Show(_projects.GetTaskInProject(_board.Id, _board.ProjectId) ?? _board, reloadPanel);
    }

    private void Show(Task board, bool reloadPanel)
    {
        _board = board;
        // With no profile id, or a profile that isn't found, _profile is null; the edit menu item
        // is then disabled and every column has no WIP limit.
        _profile = board.KanbanProfileId is { } id ? _profiles?.GetById(id) : null;
        _stages = KanbanBoardLogic.ResolveStages(_profile, board.StagesSnapshot);
        // Only direct children of type Card become cards; children of other task types are left
        // out of the board.
        _cards = board.Children.Where(c => c.TaskType == TaskType.Card).ToList();
        Rebuild();
        // The selection survives a rebuild: the panel closes only when the selected card is gone,
        // and it is reloaded only when reloadPanel is set.
        if (_selectedCardId is null) return;
        if (SelectedCard is not { } selected) CloseCardPanel();
        else if (reloadPanel) LoadCardPanel(selected);
    }

    private void Rebuild()
    {
        // KPIs are computed for the moment of the rebuild and do not change until the next one.
        var kpis = KanbanBoardLogic.CalculateKpis(_stages, _cards, DateTime.UtcNow);
        // With no cards the KPI row is hidden rather than showing zeros.
        _kpiPanel.IsVisible = kpis.HasCards;
        _throughputText.Text = kpis.Throughput.ToString();
        _cycleText.Text = Language.KanbanCycleDays(kpis.AverageCycleDays.ToString("0.#"));
        _signalText.Text = kpis.NorrebexCount > 0 ? Language.KanbanKpiStalled(kpis.NorrebexCount) : Language.KanbanKpiFlowing;
        _signalText.Foreground = AppTheme.Brush(kpis.NorrebexCount > 0 ? "NorrebexOrangeDot" : "NorrebexGreenDot");
        _editProfileItem.IsEnabled = _profile is not null;
        _cardPanelHost.BorderBrush = AppTheme.Brush("BorderDefault");

        // The three collections are cleared together so _columns and _cardBorders always match the
        // controls on screen; MakeCard re-applies the selection outline from _selectedCardId.
        _columnsStack.Children.Clear();
        _columns.Clear();
        _cardBorders.Clear();
        // A lookup returns an empty group for a stage with no cards, so every stage still gets its
        // column.
        var byStage = _cards.ToLookup(c => KanbanBoardLogic.DeriveStage(_stages, c));
        for (var i = 0; i < _stages.Count; i++)
        {
            var column = MakeColumn(_stages[i], byStage[_stages[i]].ToList(), isFirst: i == 0);
            _columns.Add((_stages[i], column));
            _columnsStack.Children.Add(column);
        }
    }

    private Border MakeColumn(string stage, List<Task> cards, bool isFirst)
    {
        // No profile, no WIP map, or no entry for this stage gives 0, meaning no limit: the count
        // shows alone and no bar is drawn.
        var limit = _profile?.WipLimits?.GetValueOrDefault(stage) ?? 0;
        var stack = new DockPanel();

        var stripe = new Border
        {
            Height = 3,
            CornerRadius = new CornerRadius(6, 6, 0, 0),
            Background = AppTheme.Brush(cards.Count > 0 ? "KanbanColHeaderHasCards" : "KanbanColHeaderEmpty"),
        };
        DockPanel.SetDock(stripe, Dock.Top);
        stack.Children.Add(stripe);

        var title = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(10, 8, 10, 6) };
        title.Children.Add(new TextBlock
        {
            Text = stage,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = AppTheme.Brush("FgPrimary"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // With a limit the count reads like "3 / 4" and turns orange once it reaches the limit,
        // e.g. at 4 of 4, not only when it goes over.
        var count = new TextBlock
        {
            Text = limit > 0 ? $"{cards.Count} / {limit}" : cards.Count.ToString(),
            FontSize = 11,
            Foreground = AppTheme.Brush(limit > 0 && cards.Count >= limit ? "NorrebexOrangeDot" : "FgMuted"),
        };
        Grid.SetColumn(count, 1);
        title.Children.Add(count);
        DockPanel.SetDock(title, Dock.Top);
        stack.Children.Add(title);

        if (limit > 0)
        {
            // The ratio becomes the star width of the filled column and the remainder that of the
            // empty one; the fill turns orange at 1 or more, in step with the count's warning.
            var ratio = KanbanBoardLogic.WipFillRatio(cards.Count, limit);
            var bar = new Grid { Height = 3, Margin = new Thickness(10, 0, 10, 6), Background = AppTheme.Brush("BorderSubtle") };
            bar.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(ratio, GridUnitType.Star)));
            bar.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1 - ratio, GridUnitType.Star)));
            bar.Children.Add(new Border { Background = AppTheme.Brush(ratio >= 1 ? "NorrebexOrangeDot" : "AccentBlue") });
            DockPanel.SetDock(bar, Dock.Top);
            stack.Children.Add(bar);
        }

        // New cards start with no step done, so they always land in the first column.
        if (isFirst)
        {
            var newCardBox = new TextBox
            {
                PlaceholderText = Language.KanbanNewCardPlaceholder,
                FontSize = 12,
                Margin = new Thickness(8, 4, 8, 8),
                Background = AppTheme.Brush("BgCard"),
                Foreground = AppTheme.Brush("FgPrimary"),
            };
            newCardBox.KeyDown += (_, e) =>
            {
                // Other keys reach the box as normal typing; Enter is marked handled so it is not
                // processed again further up.
                if (e.Key != Key.Enter) return;
                e.Handled = true;
                // When AddCard creates a card, the rebuild replaces this box with an empty one in
                // the new first column.
                AddCard(newCardBox.Text);
                // The columns were rebuilt, so typing goes on in the new box.
                if (_newCardBox is { } box) InputFocus.Focus(box);
            };
            _newCardBox = newCardBox;
            // Docked at the bottom before the cards' scroll viewer is added, so that last child
            // fills the space between the title and the box.
            DockPanel.SetDock(newCardBox, Dock.Bottom);
            stack.Children.Add(newCardBox);
        }

        var cardsStack = new StackPanel { Margin = new Thickness(8, 0, 8, 4) };
        foreach (var card in cards)
            cardsStack.Children.Add(MakeCard(card));
        stack.Children.Add(new ScrollViewer { Content = cardsStack });

        return new Border
        {
            Width = ColumnWidth,
            Margin = new Thickness(0, 0, 10, 0),
            CornerRadius = new CornerRadius(6),
            // The board sits on BgSecondary, so the column takes the next shade to show as a lane.
            Background = AppTheme.Brush("BgTertiary"),
            Child = stack,
        };
    }

    private Border MakeCard(Task card)
    {
        // Parsed for each card on every rebuild; the status dot, blocker line, counts and progress
        // bar all come from this one list.
        var steps = DodStep.ParseList(card.DodStepsJson);
        var selected = card.Id == _selectedCardId;

        var nameRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        nameRow.Children.Add(new Ellipse
        {
            Width = 8,
            Height = 8,
            Margin = new Thickness(0, 4, 6, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Fill = AppTheme.Brush(KanbanStageDeriver.DeriveStatus(steps).ToDotKey()),
        });
        var name = new TextBlock
        {
            Text = card.Name,
            FontSize = 12,
            Foreground = AppTheme.Brush("FgPrimary"),
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetColumn(name, 1);
        nameRow.Children.Add(name);

        var body = new StackPanel { Spacing = 5, Children = { nameRow } };
        if (KanbanBoardLogic.GetBlockerReason(steps) is { } reason)
        {
            body.Children.Add(new TextBlock
            {
                Text = "⚑ " + reason,
                FontSize = 11,
                Foreground = AppTheme.Brush("NorrebexOrangeDot"),
            });
        }

        var meta = KanbanBoardLogic.CalculateProgressMeta(steps, card.CreatedDate, DateTime.UtcNow);
        var metaRow = new DockPanel();
        var metaText = new TextBlock
        {
            Text = $"{meta.CountText}  ·  {meta.AgeText}",
            FontSize = 10,
            Foreground = AppTheme.Brush("FgMuted"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(metaText, Dock.Right);
        metaRow.Children.Add(metaText);
        metaRow.Children.Add(KanbanCardPanel.MakeProgressBar(steps));
        body.Children.Add(metaRow);

        var border = new Border
        {
            Padding = new Thickness(10, 8),
            Margin = new Thickness(0, 0, 0, 6),
            CornerRadius = new CornerRadius(5),
            BorderThickness = new Thickness(1),
            BorderBrush = AppTheme.Brush(selected ? "AccentBlue" : "BorderSubtle"),
            Background = AppTheme.Brush("BgCard"),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = body,
        };
        // Recorded so UpdateOutlines can restyle this border later without a rebuild.
        _cardBorders[card.Id] = border;
        border.Tapped += (_, _) => SelectCard(card.Id);
        border.DoubleTapped += (_, _) => NavigateToKanbanTask?.Invoke(this, card.Id);
        border.PointerPressed += (_, e) =>
        {
            // Only a left press arms a drag; the press point is taken relative to this view so
            // that later moves over other elements compare against the same origin.
            if (!e.GetCurrentPoint(border).Properties.IsLeftButtonPressed) return;
            _pressedCard = card;
            _pressPoint = e.GetPosition(this);
        };
        border.PointerMoved += (_, e) =>
        {
            // Ignores moves for other cards and moves after a drag has begun; the release handler
            // clears _pressedCard, so a move with no button held does not start a drag.
            if (_pressedCard != card || _dragging) return;
            var delta = e.GetPosition(this) - _pressPoint;
            if (Math.Abs(delta.X) + Math.Abs(delta.Y) < DragThreshold) return;
            _dragging = true;
            border.Opacity = 0.5;
            // Capturing the pointer keeps move and release events coming to this border while the
            // pointer crosses other columns.
            e.Pointer.Capture(border);
        };
        border.PointerReleased += (_, e) =>
        {
            // Read before the shared fields are reset; a plain click, with no drag, returns right
            // after the reset.
            var wasDragging = _dragging && _pressedCard == card;
            _pressedCard = null;
            _dragging = false;
            border.Opacity = 1;
            if (!wasDragging) return;
            e.Pointer.Capture(null);
            // A drop outside every column finds no stage and is ignored; a drop on any column, the
            // card's own included, goes on to OnCardDropped.
            if (StageAt(e) is { } target) OnCardDropped(card, target);
        };
        return border;
    }

    private static TextBlock KpiValue() => new() { FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = AppTheme.Brush("FgPrimary") };

    private static StackPanel Kpi(string label, TextBlock value) => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        Children =
        {
            new TextBlock { Text = label, FontSize = 11, Foreground = AppTheme.Brush("FgMuted"), VerticalAlignment = VerticalAlignment.Center },
            value,
        },
    };

    private string? StageAt(PointerEventArgs e)
    {
        foreach (var (stage, column) in _columns)
        {
            // The column's own rectangle from 0,0 is tested against a pointer position taken
            // relative to that same column, so the board's horizontal scrolling needs no handling.
            if (new Rect(column.Bounds.Size).Contains(e.GetPosition(column))) return stage;
        }
        return null;
    }

    /// <summary>Adds a card named <paramref name="text"/> with fresh copies of the profile's steps.</summary>
    internal void AddCard(string? text)
    {
        // Nothing happens without a usable name or a loaded board and service.
        var name = DialogInputLogic.NormalizeRequiredText(text);
        if (name is null || _board is null || _projects is null) return;
        // The card's steps are built from the profile's step list, or from null when the board has
        // no profile.
        var steps = KanbanCardPanelLogic.BuildInitialSubtaskSteps(_profile?.DodSteps);
        _projects.CreateCard(_board.Id, _board.ProjectId, name, DodStep.Serialize(steps));
        Reload(reloadPanel: false);
        CardStatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The advance dialog for moving <paramref name="card"/> to <paramref name="targetStage"/>, or
    /// null when the move is refused (see <see cref="KanbanBoardLogic.CheckMove"/>).
    /// </summary>
    internal KanbanDodAdvanceDialog? CreateAdvanceDialog(Task card, string targetStage)
    {
        var steps = DodStep.ParseList(card.DodStepsJson);
        var source = KanbanBoardLogic.DeriveStage(_stages, card);
        // Counts the cards currently derived into the target stage; the dragged card is included
        // only if it already sits there.
        var targetCount = _cards.Count(c => KanbanBoardLogic.DeriveStage(_stages, c) == targetStage);
        var check = KanbanBoardLogic.CheckMove(_stages, _profile?.WipLimits, targetCount, steps, source, targetStage);
        return check == KanbanMoveCheck.Allowed
            ? new KanbanDodAdvanceDialog(card, steps, _stages, source, targetStage)
            : null;
    }

    private async void OnCardDropped(Task card, string targetStage)
    {
        // An async void handler: a failure is logged rather than thrown on the UI thread.
        try
        {
            var dialog = CreateAdvanceDialog(card, targetStage);
            // When the move is refused or there is no main window, the drop does nothing and the
            // card stays where its steps put it.
            if (dialog is null || MainWindow.Instance is not { } window) return;
            // The dialog completes the overlay through the callback it is handed; a null result
            // saves nothing.
            var steps = await window.ShowOverlayPanel<List<DodStep>?>(dialog, c => dialog.OnComplete = c);
            if (steps is not null) SaveSteps(card.Id, steps);
        }
        catch (Exception ex)
        {
            AppPaths.Log("Moving the card failed", ex);
        }
    }

    /// <summary>Stores a card's steps; its column and status follow them.</summary>
    // The open panel keeps its own list while it edits; only a change from elsewhere reloads it.
    internal void SaveSteps(int cardId, List<DodStep> steps) => SaveSteps(cardId, steps, reloadPanel: cardId == _selectedCardId);

    private void SaveSteps(int cardId, List<DodStep> steps, bool reloadPanel)
    {
        if (_projects is null) return;
        // Stored first, then the board is re-read, so the columns show what was saved rather than
        // the list passed in.
        _projects.UpdateDodSteps(cardId, DodStep.Serialize(steps));
        Reload(reloadPanel);
        CardStatusChanged?.Invoke(this, EventArgs.Empty);
    }

    internal void SelectCard(int cardId)
    {
        // The panel saves its title and blocker boxes when they lose focus, and a clicked card
        // takes no focus, so the focus is cleared before the panel shows another card.
        TopLevel.GetTopLevel(this)?.FocusManager?.Focus(null);
        // An id not among the current cards is ignored and the previous selection and panel stay
        // as they were, though the focus has already been cleared.
        if (_cards.FirstOrDefault(c => c.Id == cardId) is not { } card) return;
        _selectedCardId = cardId;
        LoadCardPanel(card);
        _cardPanelHost.IsVisible = true;
        UpdateOutlines();
        CardSelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Only the outlines change: rebuilt cards would break a double-click, whose second
    /// press must land on the element of the first.</summary>
    private void UpdateOutlines()
    {
        foreach (var (id, cardBorder) in _cardBorders)
            cardBorder.BorderBrush = AppTheme.Brush(id == _selectedCardId ? "AccentBlue" : "BorderSubtle");
    }

    /// <summary>
    /// The panel's own edits save with reloadPanel false, so the panel is not reloaded under the
    /// user while they edit.
    /// </summary>
    private void LoadCardPanel(Task card) =>
        _cardPanel.Load(card, DodStep.ParseList(card.DodStepsJson), _stages,
            (changed, steps) => SaveSteps(changed.Id, steps, reloadPanel: false), _profiles, _projects, _profile);

    private void CloseCardPanel()
    {
        // Returns early when nothing is selected, so calling it on every board switch raises no
        // selection event.
        if (_selectedCardId is null) return;
        _selectedCardId = null;
        _cardPanelHost.IsVisible = false;
        UpdateOutlines();
        CardSelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Deletes the selected card once the panel has had it confirmed.</summary>
    internal void DeleteSelectedCard()
    {
        if (SelectedCard is not { } card || _projects is null) return;
        // Removed with the card's own project id; closing the panel before the reload leaves Show
        // no selection to check.
        _projects.RemoveTaskFromProject(card.Id, card.ProjectId);
        CloseCardPanel();
        Reload(reloadPanel: false);
        CardStatusChanged?.Invoke(this, EventArgs.Empty);
    }

    private async void OnEditProfile(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (_profile is not { } profile || MainWindow.Instance is not { } window) return;
            var dialog = new KanbanDodEditorDialog(Language.KanbanEditProfileTitle(profile.Name),
                profile.Stages, KanbanProfileDialogLogic.CloneWipLimits(profile.WipLimits), profile.DodSteps);
            // Any result other than a DodEditorResult, null included, leaves the profile
            // unchanged.
            if (await window.ShowOverlayPanel<object?>(dialog, c => dialog.OnComplete = c) is DodEditorResult result)
                SaveProfile(result);
        }
        catch (Exception ex)
        {
            AppPaths.Log("Editing the board profile failed", ex);
        }
    }

    /// <summary>Stores the editor's stages, WIP limits and steps in the board's profile.</summary>
    internal void SaveProfile(DodEditorResult result)
    {
        if (_profile is not { } profile || _profiles is null) return;
        // Name and description are kept as stored and only stages, steps and WIP limits are
        // replaced; the panel is reloaded because its stage list can change too.
        _profiles.Update(profile.Id, profile.Name, profile.Description!, result.Stages, result.Steps, result.WipLimits);
        Reload(reloadPanel: true);
    }

    private async void OnManageProfiles(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (_profiles is null || MainWindow.Instance is not { } window) return;
            var dialog = new KanbanProfileDialog(_profiles);
            var result = await window.ShowOverlayPanel<object?>(dialog, c => dialog.OnComplete = c);
            // The dialog may have changed this board's profile, whatever it returned.
            Reload(reloadPanel: true);
            // A chosen profile starts the new-board flow only after this board has been reloaded.
            if (result is KanbanProfileResult chosen) OnNewBoardRequested(chosen.Profile.Id);
        }
        catch (Exception ex)
        {
            AppPaths.Log("Managing the board profiles failed", ex);
        }
    }

    /// <summary>A profile was picked for a new board (a card's template chip or "use" in the
    /// profile dialog): asks its name, makes it beside this board and opens it.</summary>
    private async void OnNewBoardRequested(int profileId)
    {
        try
        {
            if (_profiles?.GetById(profileId) is not { } profile || MainWindow.Instance is not { } window) return;
            // The name box is pre-filled with a default built from the profile's name.
            var input = new TextInputDialog(Language.KanbanBoardNameLabel, Language.BtnCreate, Language.KanbanBoardDefaultName(profile.Name));
            var name = await window.ShowOverlayPanel<string?>(input, c => input.OnComplete = c);
            // A name that doesn't survive NormalizeRequiredText creates no board.
            if (DialogInputLogic.NormalizeRequiredText(name) is { } boardName) CreateBoard(profile, boardName);
        }
        catch (Exception ex)
        {
            AppPaths.Log("Creating a board failed", ex);
        }
    }

    /// <summary>Makes a board shaped by <paramref name="profile"/> beside this one and asks the
    /// task page to open it.</summary>
    internal void CreateBoard(KanbanProfile profile, string name)
    {
        if (_board is null || _projects is null) return;
        // The new board takes this board's parent, so it sits beside it in the task tree, and it
        // gets no description.
        var id = _projects.CreateKanbanBoard(_board.ProjectId, _board.ParentTaskId, name, null, profile);
        // Listeners hear of the change first, then the task page is asked to open the new id.
        CardStatusChanged?.Invoke(this, EventArgs.Empty);
        NavigateToKanbanTask?.Invoke(this, id);
    }
}
