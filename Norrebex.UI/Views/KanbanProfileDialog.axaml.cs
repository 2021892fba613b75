/*
 * Lists the stored Kanban profiles from KanbanProfileService as expandable cards beneath a row of
 * preset chips, and lets the user create, edit, save, delete or choose one. Every state change
 * ends in Rebuild, which re-reads all profiles and rebuilds the body from scratch. The only UI
 * state that survives a rebuild is the id of the one expanded card and a map of unsaved stage, WIP
 * and step edits per profile. Preset chips and the edit button both open KanbanDodEditorDialog as
 * an overlay on MainWindow. A preset result is created in the service at once, while an edit
 * result is held in memory until Save writes it together with the typed name. Choosing a profile
 * or closing reports back through OnComplete, with a KanbanProfileResult or with null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Norrebex.Core.Models;
using Task = System.Threading.Tasks.Task;
using Norrebex.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norrebex.UI.Views;

// Manage saved Kanban profiles in-app: list every profile, and edit or delete
// any of them.
internal sealed partial class KanbanProfileDialog : UserControl
{
    /// <summary>
    /// Source and sink for every profile read, create, update and delete; set once in the
    /// constructor.
    /// </summary>
    private readonly KanbanProfileService _service;
    /// <summary>
    /// Snapshot of the service's profiles, replaced on each Rebuild, so it never outlives a single
    /// render.
    /// </summary>
    private List<KanbanProfile> _profiles = new();
    /// <summary>
    /// Id of the single card shown expanded, or null when all cards are collapsed; storing one id
    /// means expanding a card collapses any other.
    /// </summary>
    private int? _expandedProfileId;
    /// <summary>
    /// Unsaved results of the stage and step editor, keyed by profile id. They override the stored
    /// values when cards are drawn and when the editor reopens, and are written out only by
    /// SaveProfile.
    /// </summary>
    private readonly Dictionary<int, (List<string> Stages, Dictionary<string, int> WipLimits, List<DodStepTemplate> Steps)> _pendingEdits = new();

    /// <summary>
    /// Called with a KanbanProfileResult when a profile is chosen, or with null when the dialog is
    /// closed.
    /// </summary>
    internal Action<object?>? OnComplete { get; set; }

    // Quick-create presets: fills in a new profile's stages + DOD + WIP limits so
    // the user doesn't have to start from a blank page. Only used at create time;
    // editing an existing profile isn't affected.
    private sealed record CategoryPreset(
        string Label, string Emoji, string Description,
        List<string> Stages, List<(string Text, string Stage)> Steps,
        Dictionary<string, int>? WipLimits = null, bool IsBlank = false);

    /// <summary>
    /// Builds new preset instances on every call, and MakeCategoryPicker calls it once per Rebuild.
    /// Each step names the stage it belongs to, and WIP limits are keyed by stage label. For
    /// example, the development preset has five stages and nine steps, with In Progress capped at 3
    /// and Review at 2. The blank preset keeps three stages but has no steps and no limits.
    /// </summary>
    private static List<CategoryPreset> BuildCategories() => new()
    {
        new CategoryPreset(
            Language.KanbanPresetDevLabel, "💻",
            Language.KanbanPresetDevDesc,
            [Language.KanbanPresetStageBacklog, Language.KanbanPresetStageReady,
             Language.KanbanPresetStageInProgress, Language.KanbanPresetStageReview,
             Language.KanbanPresetStageDone],
            [
                (Language.KanbanPresetDevStep1, Language.KanbanPresetStageReady),
                (Language.KanbanPresetDevStep2, Language.KanbanPresetStageReady),
                (Language.KanbanPresetDevStep3, Language.KanbanPresetStageInProgress),
                (Language.KanbanPresetDevStep4, Language.KanbanPresetStageInProgress),
                (Language.KanbanPresetDevStep5, Language.KanbanPresetStageInProgress),
                (Language.KanbanPresetDevStep6, Language.KanbanPresetStageReview),
                (Language.KanbanPresetDevStep7, Language.KanbanPresetStageReview),
                (Language.KanbanPresetDevStep8, Language.KanbanPresetStageReview),
                (Language.KanbanPresetDevStep9, Language.KanbanPresetStageDone),
            ],
            new() { { Language.KanbanPresetStageInProgress, 3 }, { Language.KanbanPresetStageReview, 2 } }),

        new CategoryPreset(
            Language.KanbanPresetOpsLabel, "⚙️",
            Language.KanbanPresetOpsDesc,
            [Language.KanbanPresetStageDetected, Language.KanbanPresetStageInvestigating,
             Language.KanbanPresetStageMitigating, Language.KanbanPresetStageResolved,
             Language.KanbanPresetStagePostMortem],
            [
                (Language.KanbanPresetOpsStep1, Language.KanbanPresetStageDetected),
                (Language.KanbanPresetOpsStep2, Language.KanbanPresetStageDetected),
                (Language.KanbanPresetOpsStep3, Language.KanbanPresetStageInvestigating),
                (Language.KanbanPresetOpsStep4, Language.KanbanPresetStageInvestigating),
                (Language.KanbanPresetOpsStep5, Language.KanbanPresetStageMitigating),
                (Language.KanbanPresetOpsStep6, Language.KanbanPresetStageMitigating),
                (Language.KanbanPresetOpsStep7, Language.KanbanPresetStageResolved),
                (Language.KanbanPresetOpsStep8, Language.KanbanPresetStageResolved),
                (Language.KanbanPresetOpsStep9, Language.KanbanPresetStagePostMortem),
                (Language.KanbanPresetOpsStep10, Language.KanbanPresetStagePostMortem),
            ],
            new() { { Language.KanbanPresetStageInvestigating, 3 }, { Language.KanbanPresetStageMitigating, 3 } }),

        new CategoryPreset(
            Language.KanbanPresetContentLabel, "✍️",
            Language.KanbanPresetContentDesc,
            [Language.KanbanPresetStageIdea, Language.KanbanPresetStageOutline,
             Language.KanbanPresetStageDraft, Language.KanbanPresetStageReview,
             Language.KanbanPresetStagePublished],
            [
                (Language.KanbanPresetContentStep1, Language.KanbanPresetStageOutline),
                (Language.KanbanPresetContentStep2, Language.KanbanPresetStageOutline),
                (Language.KanbanPresetContentStep3, Language.KanbanPresetStageOutline),
                (Language.KanbanPresetContentStep4, Language.KanbanPresetStageDraft),
                (Language.KanbanPresetContentStep5, Language.KanbanPresetStageDraft),
                (Language.KanbanPresetContentStep6, Language.KanbanPresetStageDraft),
                (Language.KanbanPresetContentStep7, Language.KanbanPresetStageReview),
                (Language.KanbanPresetContentStep8, Language.KanbanPresetStageReview),
                (Language.KanbanPresetContentStep9, Language.KanbanPresetStageReview),
            ],
            new() { { Language.KanbanPresetStageDraft, 2 } }),

        new CategoryPreset(
            Language.KanbanPresetMgmtLabel, "📋",
            Language.KanbanPresetMgmtDesc,
            [Language.KanbanPresetStageBacklog, Language.KanbanPresetStagePlanning,
             Language.KanbanPresetStageInFlight, Language.KanbanPresetStageBlocked,
             Language.KanbanPresetStageClosed],
            [
                (Language.KanbanPresetMgmtStep1, Language.KanbanPresetStagePlanning),
                (Language.KanbanPresetMgmtStep2, Language.KanbanPresetStagePlanning),
                (Language.KanbanPresetMgmtStep3, Language.KanbanPresetStagePlanning),
                (Language.KanbanPresetMgmtStep4, Language.KanbanPresetStageInFlight),
                (Language.KanbanPresetMgmtStep5, Language.KanbanPresetStageInFlight),
                (Language.KanbanPresetMgmtStep6, Language.KanbanPresetStageBlocked),
                (Language.KanbanPresetMgmtStep7, Language.KanbanPresetStageClosed),
                (Language.KanbanPresetMgmtStep8, Language.KanbanPresetStageClosed),
            ],
            new() { { Language.KanbanPresetStageInFlight, 5 }, { Language.KanbanPresetStageBlocked, 3 } }),

        new CategoryPreset(
            Language.KanbanPresetPersonalLabel, "🗒️",
            Language.KanbanPresetPersonalDesc,
            [Language.KanbanPresetStageToDo, Language.KanbanPresetStageDoing, Language.KanbanPresetStageDone],
            [
                (Language.KanbanPresetPersonalStep1, Language.KanbanPresetStageToDo),
                (Language.KanbanPresetPersonalStep2, Language.KanbanPresetStageDoing),
                (Language.KanbanPresetPersonalStep3, Language.KanbanPresetStageDone),
            ],
            new() { { Language.KanbanPresetStageDoing, 5 } }),

        new CategoryPreset(
            Language.KanbanPresetBlankLabel, "＋",
            Language.KanbanPresetBlankDesc,
            [Language.KanbanPresetStageBacklog, Language.KanbanPresetStageInProgress, Language.KanbanPresetStageDone],
            new(), IsBlank: true),
    };

    /// <summary>
    /// Convenience constructor that uses the application-wide profile service.
    /// </summary>
    internal KanbanProfileDialog() : this(App.KanbanProfileService) { }

    internal KanbanProfileDialog(KanbanProfileService service)
    {
        // Must run first: DialogTitle, CancelBtn and BodyStack are the named controls it creates,
        // and the lines below dereference them.
        InitializeComponent();
        _service = service;
        DialogTitle.Text = Language.KanbanManageProfilesTitle;
        CancelBtn.Content = Language.BtnClose;
        // Fills the body at once, so the dialog never shows empty.
        Rebuild();
    }

    // ── List build ────────────────────────────────────────────────────────────

    private void Rebuild()
    {
        // Re-reads from the service on every rebuild, so creates, updates and deletes made just
        // before show up immediately.
        _profiles = _service.GetAll().ToList();
        // Everything below is recreated, so any control reference held from a previous rebuild is
        // stale after this line.
        BodyStack.Children.Clear();

        // Quick-create picker — pick a category to open the same Category / DOD /
        // Options editor below with stages + steps + WIP limits pre-filled, instead
        // of starting from a blank page. It stays available so you can always add
        // another preset-based board.
        BodyStack.Children.Add(MakeCategoryPicker());

        // The divider is drawn only when at least one profile card follows the picker.
        if (_profiles.Count > 0)
        {
            BodyStack.Children.Add(new Border
            {
                Height = 1, Background = AppTheme.Brush("BorderDefault"),
                Margin = new Thickness(0, 0, 0, 6),
            });
        }

        foreach (var p in _profiles)
            BodyStack.Children.Add(MakeProfileCard(p));
    }

    // The grid of clickable quick-create preset cards (shown at the top).
    private Border MakeCategoryPicker()
    {
        // Outer panel holding the chips.
        var card = new Border
        {
            Background = AppTheme.Brush("BgSecondary"),
            Margin = new Thickness(12, 12, 12, 8),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 10),
        };

        var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
        // Each chip's click handler captures its own preset, because a C# foreach variable is
        // fresh per iteration.
        foreach (var cat in BuildCategories())
        {
            var chip = MakeCategoryChip(cat);
            // The async handler awaits the whole editor round trip; the picker is replaced by the
            // Rebuild at its end.
            chip.Click += async (_, _) => await CreateFromCategory(cat);
            wrap.Children.Add(chip);
        }

        card.Child = wrap;
        return card;
    }

    /// <summary>
    /// Returns the button rather than the card, so the caller can attach the Click handler.
    /// </summary>
    private Button MakeCategoryChip(CategoryPreset cat)
    {
        // Fixed 100 by 88 size keeps the chips in an even grid inside the WrapPanel, whatever the
        // label length.
        var card = new Border
        {
            CornerRadius = new CornerRadius(5), Padding = new Thickness(10, 8),
            Width = 100, Height = 88,
            BorderThickness = new Thickness(1),
            BorderBrush = AppTheme.Brush("BorderDefault"),
            Background = AppTheme.Brush("BgCard"),
        };
        var body = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        body.Children.Add(new TextBlock
        {
            Text = cat.Emoji, FontSize = 18, HorizontalAlignment = HorizontalAlignment.Center,
        });
        body.Children.Add(new TextBlock
        {
            Text = cat.Label, FontSize = 11, FontWeight = FontWeight.SemiBold,
            Foreground = AppTheme.Brush("FgPrimary"),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        body.Children.Add(new TextBlock
        {
            Text = cat.Description, FontSize = 9, Foreground = AppTheme.Brush("FgMuted"),
            HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
        });
        card.Child = body;

        // The transparent, borderless, unpadded button hides the default button chrome, so only
        // the card's own styling shows.
        var btn = new Button
        {
            Content = card,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 6, 6),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // Hover styling is applied to the inner card, because the button itself has no visible
        // background.
        btn.PointerEntered += (_, _) =>
        {
            card.BorderBrush = AppTheme.Brush("AccentBlue");
            card.Background = AppTheme.Brush("AccentBlueTint");
        };
        // Restores the same brushes the card was built with.
        btn.PointerExited += (_, _) =>
        {
            card.BorderBrush = AppTheme.Brush("BorderDefault");
            card.Background = AppTheme.Brush("BgCard");
        };
        return btn;
    }

    // Clicking a category: open the same editor as "edit" but with everything pre-filled.
    private async Task CreateFromCategory(CategoryPreset cat)
    {
        // Without a main window there is no overlay host, so the click does nothing.
        if (MainWindow.Instance is null) return;

        // Blank presets get the generic new-profile name; every other preset embeds its label in
        // the name.
        var name = cat.IsBlank ? Language.KanbanNewProfileName : Language.KanbanNewCategoryBoard(cat.Label);
        // The editor receives its own list of stages, so the preset captured by the chip keeps its
        // stages as built.
        var stages = cat.Stages.ToList();
        var wip = KanbanProfileDialogLogic.CloneWipLimits(cat.WipLimits);
        // Converts the preset's (text, stage) pairs into the step model the editor and service
        // use.
        var steps = cat.Steps.Select(s => new DodStepTemplate(s.Text, s.Stage)).ToList();

        var editor = new KanbanDodEditorDialog(Language.KanbanNewProfileEditorTitle(name), stages, wip, steps);
        // The editor is wired to the overlay through onCreated. Any result that is not a
        // DodEditorResult, including null, ends here with nothing created.
        if (await MainWindow.Instance.ShowOverlayPanel<object?>(
                editor, onCreated: complete => editor.OnComplete = complete) is not DodEditorResult changes)
            return;

        // Passes the editor's steps through CleanSteps before they are stored.
        var cleanSteps = KanbanProfileDialogLogic.CleanSteps(changes.Steps);
        // The new profile has no description, and its name is the one computed above, not anything
        // entered in the editor.
        var newId = _service.Create(name, null, changes.Stages, cleanSteps, KanbanProfileDialogLogic.NullIfEmpty(changes.WipLimits));
        // Marks the new profile for expansion, so it appears opened after the rebuild.
        _expandedProfileId = newId;
        Rebuild();
    }

    private Border MakeProfileCard(KanbanProfile p)
    {
        // Compares against the nullable id, so with nothing expanded every card draws collapsed.
        var expanded = _expandedProfileId == p.Id;

        // Accent border and tint mark the expanded card; collapsed cards show a hand cursor to
        // signal they can be clicked.
        var card = new Border
        {
            Margin = new Thickness(12, 0, 12, 6),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = expanded
                ? AppTheme.Brush("AccentBlue")
                : AppTheme.Brush("BorderSubtle"),
            Background = expanded
                ? AppTheme.Brush("AccentBlueTint")
                : AppTheme.Brush("BgCard"),
            Cursor = expanded ? Cursor.Default : new Cursor(StandardCursorType.Hand),
        };

        var outer = new StackPanel { Spacing = 0 };
        outer.Children.Add(MakeCardHeader(p, expanded));
        // Drawn for both states, so a collapsed card also reflects unsaved edits.
        AddStagePills(outer, p);

        if (expanded)
            AddExpandedEditor(outer, p);

        card.Child = outer;

        // Only collapsed cards react to presses and hover. The expanded card's editor controls
        // therefore cannot re-trigger expansion; collapsing goes through the header instead.
        if (!expanded)
        {
            // Expanding a card replaces any previously expanded id, then redraws everything.
            card.PointerPressed += (_, _) => { _expandedProfileId = p.Id; Rebuild(); };
            card.PointerEntered += (_, _) =>
            {
                // Checks the expanded id at event time, not the value captured when the card was
                // built.
                if (_expandedProfileId != p.Id) card.Background = AppTheme.Brush("BgOverlay");
            };
            card.PointerExited += (_, _) =>
            {
                if (_expandedProfileId != p.Id) card.Background = AppTheme.Brush("BgCard");
            };
        }

        return card;
    }

    /// <summary>
    /// Name and chevron row; when the card is expanded, clicking it collapses the card.
    /// </summary>
    private Border MakeCardHeader(KanbanProfile p, bool expanded)
    {
        var grid = new Grid();
        // The star column lets long names take the free width and end in an ellipsis, while the
        // auto column keeps the chevron visible.
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        grid.Children.Add(new TextBlock
        {
            Text = p.Name,
            FontSize = 13, FontWeight = FontWeight.SemiBold,
            Foreground = AppTheme.Brush("FgPrimary"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        });

        var chevron = new TextBlock
        {
            Text = expanded ? "▲" : "▼",
            FontSize = 9,
            Foreground = AppTheme.Brush("FgMuted"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };
        Grid.SetColumn(chevron, 1);
        grid.Children.Add(chevron);

        var header = new Border
        {
            Padding = new Thickness(12, 10),
            Child = grid,
            Cursor = new Cursor(StandardCursorType.Hand),
        };

        // On an expanded card this is the only way to collapse it; on a collapsed card the press
        // reaches the card's own handler instead.
        if (expanded)
            header.PointerPressed += (_, _) => { _expandedProfileId = null; Rebuild(); };

        return header;
    }

    // Stage pills + DOD count badge shown below the header row (compact view and expanded view).
    private void AddStagePills(StackPanel outer, KanbanProfile p)
    {
        // Pending edits take precedence over stored data, so unsaved changes are visible before
        // Save.
        var stages = _pendingEdits.TryGetValue(p.Id, out var pending) ? pending.Stages : p.Stages;
        var dodCount = _pendingEdits.TryGetValue(p.Id, out pending) ? pending.Steps.Count : p.DodSteps.Count;

        // With no stages the whole row is skipped, and the DOD badge with it.
        if (stages.Count == 0) return;

        var pillRow = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(12, 0, 12, 8),
        };
        // One pill per stage, in stored order. For example, five stages and nine steps give five
        // pills followed by a badge with the count 9.
        foreach (var s in stages)
        {
            pillRow.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 2),
                Margin = new Thickness(0, 0, 4, 4),
                Background = AppTheme.Brush("BgTertiary"),
                Child = new TextBlock
                {
                    Text = s,
                    FontSize = 10,
                    Foreground = AppTheme.Brush("FgSecondary"),
                },
            });
        }

        // The badge appears only when the profile has at least one step.
        if (dodCount > 0)
        {
            pillRow.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 2),
                Margin = new Thickness(0, 0, 4, 4),
                Background = Brushes.Transparent,
                BorderBrush = AppTheme.Brush("BorderSubtle"),
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = Language.KanbanDodStepCount(dodCount),
                    FontSize = 10,
                    Foreground = AppTheme.Brush("FgMuted"),
                },
            });
        }

        outer.Children.Add(pillRow);
    }

    // The expand / edit sub-panel — name field + action row.
    private void AddExpandedEditor(StackPanel outer, KanbanProfile p)
    {
        // Divider
        outer.Children.Add(new Border
        {
            Height = 1,
            Background = AppTheme.Brush("BorderDefault"),
            Margin = new Thickness(0, 0, 0, 10),
        });

        // Name row
        var nameGrid = new Grid { Margin = new Thickness(12, 0, 12, 10) };
        // Auto column for the label, star column so the text box fills the remaining width.
        nameGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        nameGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

        var nameLabel = new TextBlock
        {
            Text = Language.LabelName,
            FontSize = 12,
            Foreground = AppTheme.Brush("FgSecondary"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        Grid.SetColumn(nameLabel, 0);
        nameGrid.Children.Add(nameLabel);

        // Starts from the stored name. Its text is read when Edit or Save is clicked, so a name
        // typed but not yet saved feeds the editor title and the update.
        var nameBox = new TextBox
        {
            Text = p.Name,
            Background = AppTheme.Brush("BorderDefault"),
            Foreground = AppTheme.Brush("FgPrimary"),
            BorderBrush = AppTheme.Brush("BorderSubtle"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 5),
            FontSize = 12,
        };
        Grid.SetColumn(nameBox, 1);
        nameGrid.Children.Add(nameBox);

        outer.Children.Add(nameGrid);

        // Action row
        var actionRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(12, 0, 12, 12),
            Spacing = 6,
        };

        var set = new Button
        {
            Content = Language.KanbanUseProfile,
            Background = AppTheme.Brush("BtnPositive"),
            Foreground = AppTheme.Brush("BtnPositiveFg"),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 6),
            FontSize = 12,
        };
        // Passes the profile as loaded from the service to whoever set OnComplete.
        set.Click += (_, _) => OnComplete?.Invoke(new KanbanProfileResult(p));

        var editDod = new Button
        {
            Content = Language.KanbanEditStagesAndSteps,
            Background = AppTheme.Brush("AccentBlueTint"),
            Foreground = AppTheme.Brush("FgPrimary"),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 6),
            FontSize = 12,
        };
        // Receives the name box so the editor's title can show the current, possibly unsaved,
        // name.
        editDod.Click += async (_, _) => await OnEditProfile(p, nameBox);

        var save = new Button
        {
            Content = Language.BtnSave,
            Background = AppTheme.Brush("BgCard"),
            Foreground = AppTheme.Brush("FgSecondary"),
            BorderBrush = AppTheme.Brush("BorderSubtle"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 6),
            FontSize = 12,
        };
        // Writes the name together with any pending stage and step edits in one update.
        save.Click += (_, _) => SaveProfile(p, nameBox);

        var delete = new Button
        {
            Content = "✕",
            Background = AppTheme.Brush("BgCard"),
            Foreground = AppTheme.Brush("FgMuted"),
            BorderBrush = AppTheme.Brush("BorderSubtle"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 6),
            FontSize = 12,
        };
        // The glyph-only delete button gets a tooltip, since it has no text label.
        ToolTip.SetTip(delete, Language.KanbanDeleteProfileTooltip);
        // Deletion goes through a confirmation overlay before anything is removed.
        delete.Click += async (_, _) => await DeleteProfile(p);

        actionRow.Children.Add(set);
        actionRow.Children.Add(editDod);
        actionRow.Children.Add(save);
        actionRow.Children.Add(delete);
        outer.Children.Add(actionRow);
    }

    private async Task OnEditProfile(KanbanProfile p, TextBox nameBox)
    {
        // No overlay host means no editor, so the click is ignored.
        if (MainWindow.Instance is null) return;

        List<string> stages;
        Dictionary<string, int> wipLimits;
        List<DodStepTemplate> steps;
        // Reopening the editor continues from the last unsaved edit rather than from the stored
        // profile.
        if (_pendingEdits.TryGetValue(p.Id, out var pending))
        {
            stages = pending.Stages;
            wipLimits = pending.WipLimits;
            steps = pending.Steps;
        }
        else
        {
            // With no pending edit, the editor starts from a new list of the stored stages and a
            // new list of steps.
            stages = p.Stages.ToList();
            wipLimits = KanbanProfileDialogLogic.CloneWipLimits(p.WipLimits);
            steps = p.DodSteps.ToList();
        }

        // Trims the typed name for the title and falls back to the stored name only when the box
        // text is null.
        var dialog = new KanbanDodEditorDialog(
            Language.KanbanEditProfileTitle(nameBox.Text?.Trim() ?? p.Name),
            stages, wipLimits, steps);

        // Cancelling, or any result that is not a DodEditorResult, leaves both the pending map and
        // the stored profile unchanged.
        if (await MainWindow.Instance.ShowOverlayPanel<object?>(
                dialog, onCreated: complete => dialog.OnComplete = complete) is not DodEditorResult changes)
            return;

        // Only held in memory here; nothing reaches the service until Save is pressed.
        _pendingEdits[p.Id] = (changes.Stages, changes.WipLimits, changes.Steps);
        // Redraws so the pills and step count show the pending values.
        Rebuild();
    }

    private void SaveProfile(KanbanProfile p, TextBox nameBox)
    {
        var hasPending = _pendingEdits.TryGetValue(p.Id, out var pending);
        // BuildSaveState combines the typed name, the stored profile and any pending edit, and
        // decides whether an update is warranted.
        var state = KanbanProfileDialogLogic.BuildSaveState(
            nameBox.Text, p, hasPending ? pending : null);
        // When no save is needed, the pending edit stays in place and the card stays expanded.
        if (!state.ShouldSave) return;

        // Drops the pending entry so the next rebuild shows the stored values that were just
        // written.
        if (hasPending) _pendingEdits.Remove(p.Id);
        // The description is carried over from the stored profile unchanged.
        _service.Update(p.Id, state.Name, p.Description, state.Stages, state.Steps, state.WipLimits);
        // A successful save collapses the card.
        _expandedProfileId = null;
        Rebuild();
    }

    /// <summary>
    /// Null tells the host the dialog closed without a profile being chosen.
    /// </summary>
    private void OnCancel(object? sender, RoutedEventArgs e) => OnComplete?.Invoke(null);

    private async Task DeleteProfile(KanbanProfile p)
    {
        if (MainWindow.Instance is null) return;
        var confirm = new ConfirmDialog(
            Language.KanbanDeleteProfileTitle,
            Language.KanbanDeleteProfileConfirm(p.Name),
            Language.BtnDelete);
        // Only an explicit true continues; false or null from the confirmation leaves the profile
        // in place.
        if (await MainWindow.Instance.ShowOverlayPanel<bool?>(confirm,
                onCreated: complete => confirm.OnComplete = complete) != true)
            return;
        _service.Delete(p.Id);
        // Clears the expansion, since the expanded card may be the one just deleted.
        _expandedProfileId = null;
        // The re-read list no longer contains the deleted profile, so its card disappears.
        Rebuild();
    }
}
