/*
 * Builds a read-mostly dialog for one task from a TaskPropertiesInfo. The header shows a status
 * dot and a state chip coloured by effective status. The Current tab shows either the Blocked or
 * the CalledOff field panel for the open episode. The History tab draws timeline rows, and the
 * dialog also lists created, modified and projects details. Edits sit in the text boxes and in a
 * pending follow-up list until Save merges the fields with the episode's existing ones, writes
 * them through StatusHistoryStore, appends each follow-up date and raises OnComplete with true;
 * Cancel raises it with null.
 */
using System;
using System.Collections.Generic;
using Norrebex.Core.Models;
using Norrebex.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norrebex.UI.Views;

/// <summary>
/// The task properties dialog — "Where did we get to?".
/// Shows what the task is doing now with the key field of its current state, and the
/// next move's optional notes, over its life so far. A recovery dialog, not a steering
/// one: no state buttons; the exits are Save and Cancel.
///
/// Raises OnComplete with true when Save wrote (fields and/or a follow-up), null when
/// the user backed out.
/// </summary>
internal sealed partial class TaskPropertiesDialog : UserControl
{
    /// <summary>
    /// Only OnSave writes to the store; the parameterless constructor never assigns it, so OnSave
    /// returns early in that case.
    /// </summary>
    private readonly StatusHistoryStore _store;
    /// <summary>
    /// The episode being edited; when it is null there is nothing to edit, so Save is hidden and
    /// Cancel is labelled Close.
    /// </summary>
    private readonly StatusEpisode? _episode;
    /// <summary>
    /// Kept so OnFollowedUpToday formats the new date in the same zone the constructor used for
    /// every other date.
    /// </summary>
    private readonly TimeZoneInfo _zone;
    /// <summary>
    /// Defaults to the system clock; the constructor replaces it only when a utcNow delegate is
    /// passed, which lets the follow-up time be fixed.
    /// </summary>
    private readonly Func<DateTime> _utcNow = () => DateTime.UtcNow;
    /// <summary>
    /// Follow-up dates booked during this session, in DbDate text form; they are written only on
    /// Save, so Cancel drops them.
    /// </summary>
    private readonly List<string> _newFollowUps = [];

    /// <summary>
    /// Loads the markup only; store, episode and zone stay unset and no content is filled.
    /// </summary>
    internal TaskPropertiesDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Receives true after Save has written, null after Cancel or Close.
    /// </summary>
    internal Action<object?>? OnComplete { get; set; }

    /// <summary>The key field of the current state — focused when the dialog is asked to
    /// open on it. Null when there's no episode, or the state has no key field.</summary>
    internal TextBox? KeyFieldBox => _episode?.Status switch
    {
        NorrebexStatus.Blocked => WaitingForBox,
        NorrebexStatus.CalledOff => WhyStoppedBox,
        _ => null,
    };

    /// <summary>
    /// Fills every part of the dialog once, in order: header, chip, current fields, details,
    /// history, buttons. FillCurrentFields and BuildHistory append children, so calling them again
    /// would duplicate content.
    /// </summary>
    internal TaskPropertiesDialog(TaskPropertiesInfo info, StatusHistoryStore store,
        bool focusKeyField = false, Func<DateTime>? utcNow = null, TimeZoneInfo? zone = null)
    {
        InitializeComponent();

        _store = store;
        _episode = info.OpenEpisode;
        _zone = zone;
        // A null utcNow keeps the DateTime.UtcNow default from the field initialiser.
        if (utcNow is not null) _utcNow = utcNow;

        // The shell's header: dot + task name, the "Where did we get to?" caption under it.
        StatusDot.Paint(HeaderDot, info.EffectiveStatus, 2);
        TaskNameText.Text = info.Name;
        CaptionText.Text = Language.PropertiesTitle;
        ToolTip.SetTip(CloseBtn, Language.BtnClose);

        TabCurrent.Header = Language.PropertiesTabCurrent;
        // A plain string header unless the task has a blocker label, in which case a panel
        // carrying an orange badge is built.
        TabHistory.Header = info.BlockerLabel is null
            ? Language.PropertiesTabHistory
            : MakeHistoryHeader(info.BlockerLabel);

        // The three brush lookups below share the same switch shape; any status other than
        // Running, Blocked or CalledOff falls back to the white or secondary keys.
        StateChip.Background = AppTheme.Brush(BgKey(info.EffectiveStatus));
        StateChip.BorderBrush = AppTheme.Brush(BorderKey(info.EffectiveStatus));
        StateChipText.Foreground = AppTheme.Brush(TextKey(info.EffectiveStatus));
        StateChipText.Text = Language.StateName(info.EffectiveStatus);
        // Empty when there is no episode; otherwise the start date is formatted in the supplied
        // zone.
        SinceText.Text = _episode is null
            ? ""
            : Language.PropertiesSinceAuto(TaskHistoryLogic.FormatDate(_episode.StartedAt, zone));

        FillCurrentFields(info, zone);

        CreatedLabel.Text = Language.PropertiesCreated;
        CreatedValue.Text = TaskHistoryLogic.FormatDate(info.Created, zone);
        ModifiedLabel.Text = Language.PropertiesModified;
        ModifiedValue.Text = TaskHistoryLogic.FormatDate(info.Modified, zone);
        ProjectsLabel.Text = Language.PropertiesProjects;
        ProjectsValue.Text = string.Join(", ", info.Projects);

        BuildHistory(info.Timeline);

        SaveBtn.Content = Language.BtnSave;
        // Saving needs an episode to write to, so without one only the exit button remains.
        SaveBtn.IsVisible = _episode is not null;
        CancelBtn.Content = _episode is null ? Language.BtnClose : Language.BtnCancel;

        // Focus the key field once the dialog is attached to the visual tree
        // (see InputFocus).
        if (focusKeyField && KeyFieldBox is { } keyField)
            AttachedToVisualTree += (_, _) => InputFocus.Focus(keyField, InputCaret.End);
    }

    /// Show only the current state's own section, filled; nothing-to-fill says what's
    /// true. When there's no open episode there's nothing to fill.
    private void FillCurrentFields(TaskPropertiesInfo info, TimeZoneInfo zone)
    {
        // The note text is always set but is visible only without an episode; the early return
        // leaves both field panels at their markup visibility.
        NothingToFillText.Text = Language.PropertiesNothingToFill;
        NothingToFillText.IsVisible = _episode is null;
        if (_episode is null) return;

        // Every status other than CalledOff goes to the Blocked panel, not only Blocked itself.
        if (_episode.Status == NorrebexStatus.CalledOff)
        {
            CalledOffPanel.IsVisible = true;
            WhyStoppedLabel.Text = Language.PropertiesWhyStopped;
            WhyStoppedHint.Text = Language.PropertiesKeyFieldHint;
            // The key-field hint appears only when info.ShowsSignal is true; the same rule applies
            // to the Blocked panel.
            WhyStoppedHint.IsVisible = info.ShowsSignal;
            WhyStoppedBox.Text = _episode.Field("whyStopped") ?? "";
            SituationLabel.Text = Language.PropertiesSituation;
            SituationBox.Text = _episode.Field("situation") ?? "";
            SituationBox.PlaceholderText = Language.PropertiesOptional;
            WouldWorkIfLabel.Text = Language.PropertiesWouldWorkIf;
            WouldWorkIfBox.Text = _episode.Field("wouldWorkIf") ?? "";
            WouldWorkIfBox.PlaceholderText = Language.PropertiesOptional;
            RelatedTasksLabel.Text = Language.PropertiesRelatedTasks;
            AddLinksHint.Text = Language.PropertiesAddLinksHint;
            // With no related tasks, one placeholder line is listed instead. The colour test below
            // re-checks the real count, so the placeholder is drawn muted rather than as a task
            // name.
            IReadOnlyList<string> relatedTasks = info.RelatedTasks.Count > 0
                ? info.RelatedTasks
                : [Language.PropertiesNoLinks];
            foreach (var name in relatedTasks)
                RelatedTasksList.Children.Add(new TextBlock
                {
                    Text = name,
                    FontSize = 12,
                    Foreground = AppTheme.Brush(info.RelatedTasks.Count > 0 ? "FgPrimary" : "FgMuted"),
                    TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                });
        }
        else
        {
            BlockedPanel.IsVisible = true;
            WaitingForLabel.Text = Language.PropertiesWaitingFor;
            WaitingForHint.Text = Language.PropertiesKeyFieldHint;
            WaitingForHint.IsVisible = info.ShowsSignal;
            WaitingForBox.Text = _episode.Field("waitingFor") ?? "";
            LastFollowedUpLabel.Text = Language.PropertiesLastFollowedUp;
            // Shows the episode's last follow-up date or a not-yet text; the tertiary colour below
            // marks the not-yet case.
            LastFollowedUpBox.Text = _episode.LastFollowUp is { } last
                ? TaskHistoryLogic.FormatDate(last, zone)
                : Language.PropertiesNotYet;
            FollowedUpTodayBtn.Content = Language.PropertiesFollowedUpToday;
            LastFollowedUpBox.Foreground = AppTheme.Brush(_episode.LastFollowUp is null ? "FgTertiary" : "FgPrimary");
            UnblocksLabel.Text = Language.PropertiesUnblocks;
            UnblocksBox.Text = _episode.Field("unblocks") ?? "";
            UnblocksBox.PlaceholderText = Language.PropertiesOptional;
        }
    }

    /// The History tab's header shows the item's blocker label, orange, alongside its name
    /// — only for a task that has one.
    private static StackPanel MakeHistoryHeader(string blockerLabel)
    {
        // Label and badge sit side by side, centred vertically, with 6 px between them.
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        header.Children.Add(new TextBlock
        {
            Text = Language.PropertiesTabHistory,
            VerticalAlignment = VerticalAlignment.Center,
        });
        header.Children.Add(new Border
        {
            Background = AppTheme.Brush("NorrebexOrangeBg"),
            Padding = new Thickness(6, 1),
            CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = blockerLabel,
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
                Foreground = AppTheme.Brush("NorrebexOrangeText"),
            },
        });
        return header;
    }

    /// The timeline — dot on the left, a hairline under it joining to the next dot,
    /// entries separated by whitespace, not rules.
    private void BuildHistory(TaskTimeline timeline)
    {
        // Each entry learns whether it is the last one, which decides its hairline and bottom
        // margin.
        IReadOnlyList<TimelineEntry> entries = timeline.Entries;
        for (int i = 0; i < entries.Count; i++)
            HistoryStack.Children.Add(MakeHistoryEntry(entries[i], i == entries.Count - 1));

        // The note goes after all entries. Its left margin of 26 is the 14 px dot lane plus the 12
        // px content margin, so it lines up with the entry text.
        if (timeline.EarlierNotRecorded)
            HistoryStack.Children.Add(new TextBlock
            {
                Text = Language.PropertiesEarlierNotRecorded,
                FontSize = 11.5,
                Foreground = AppTheme.Brush("FgMuted"),
                Margin = new Thickness(26, 0, 0, 12),
            });
    }

    private static Grid MakeHistoryEntry(TimelineEntry entry, bool isLast)
    {
        // Columns are a 14 px dot lane, flexible content and an auto-width duration. The
        // hairline's top margin of 17 sits below the dot: 3 px top margin plus 10 px height gives
        // 13, so the line starts 4 px under it.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("14,*,Auto") };

        // The hairline joining this dot to the next.
        if (!isLast)
            row.Children.Add(new Border
            {
                Width = 1,
                Background = AppTheme.Brush("DialogBorder"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Stretch,
                Margin = new Thickness(0, 17, 0, 0),
            });

        // Done entries have their fill cleared to transparent after painting, which sets them
        // apart from the filled dots.
        var dot = StatusDot.Paint(new Ellipse
        {
            Width = 10,
            Height = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 3, 0, 0),
        }, entry.Status, 2);
        if (entry.Status == NorrebexStatus.Done)
            dot.Fill = Brushes.Transparent;
        row.Children.Add(dot);

        // Whitespace separates entries: 14 px below each entry, 6 px below the last.
        var content = new StackPanel { Margin = new Thickness(12, 0, 0, isLast ? 6 : 14) };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        header.Children.Add(new TextBlock
        {
            Text = entry.StateName,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = AppTheme.Brush("FgPrimary"),
        });
        header.Children.Add(new TextBlock
        {
            Text = entry.Dates,
            FontSize = 12,
            Foreground = AppTheme.Brush("FgTertiary"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        content.Children.Add(header);

        foreach (var field in entry.Fields)
        {
            // Each field row pairs a 110 px label column with a wrapping value column; values
            // flagged Muted use the tertiary colour.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("110,*"), ColumnSpacing = 10, Margin = new Thickness(0, 5, 0, 0) };
            grid.Children.Add(new TextBlock { Text = field.Label, FontSize = 11.5, Foreground = AppTheme.Brush("FgTertiary") });
            var value = new TextBlock { Text = field.Value, FontSize = 11.5, Foreground = AppTheme.Brush(field.Muted ? "FgTertiary" : "FgPrimary"), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            Grid.SetColumn(value, 1);
            grid.Children.Add(value);
            content.Children.Add(grid);
        }
        Grid.SetColumn(content, 1);
        row.Children.Add(content);

        // The current entry's duration uses the secondary colour, a step brighter than the
        // tertiary used for past entries.
        var duration = new TextBlock { Text = entry.Duration, FontSize = 11 };
        duration.Foreground = AppTheme.Brush(entry.IsCurrent ? "FgSecondary" : "FgTertiary");
        duration.VerticalAlignment = VerticalAlignment.Top;
        duration.Margin = new Thickness(12, 1, 0, 0);
        Grid.SetColumn(duration, 2);
        row.Children.Add(duration);

        return row;
    }

    private void OnFollowedUpToday(object? sender, RoutedEventArgs e)
    {
        // Booked now, in UTC; written to the store on Save.
        var now = _utcNow();
        // The instant is stored as DbDate text and shown in the local zone. The button is then
        // disabled, so one click books at most one date per dialog.
        _newFollowUps.Add(DbDate.Text(now));
        LastFollowedUpBox.Text = TaskHistoryLogic.FormatDate(now, _zone);
        LastFollowedUpBox.Foreground = AppTheme.Brush("FgPrimary");
        FollowedUpTodayBtn.IsEnabled = false;
    }

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        // Without a store or an episode there is nothing to write, and OnComplete is not raised.
        if (_store is null || _episode is null) return;

        // The field set follows the same status split as FillCurrentFields. Box texts are passed
        // as they stand, empty strings included.
        var fields = _episode.Status == NorrebexStatus.CalledOff
            ? new[] { new KeyValuePair<string, string>("whyStopped", WhyStoppedBox.Text!),
                      new KeyValuePair<string, string>("situation", SituationBox.Text!),
                      new KeyValuePair<string, string>("wouldWorkIf", WouldWorkIfBox.Text!) }
            : new[] { new KeyValuePair<string, string>("waitingFor", WaitingForBox.Text!),
                      new KeyValuePair<string, string>("unblocks", UnblocksBox.Text!) };
        // MergeFields combines the episode's stored fields with the edited ones before a single
        // SaveFields call. Follow-ups are appended after that, in booking order.
        _store.SaveFields(_episode.Id, TaskPropertiesLogic.MergeFields(_episode.Fields, fields));
        foreach (var date in _newFollowUps)
            _store.AddFollowUp(_episode.Id, date);

        // Raised only after every write has been made.
        OnComplete?.Invoke(true);
    }

    /// <summary>
    /// Nothing is written, including any follow-up booked with the button.
    /// </summary>
    private void OnCancel(object? sender, RoutedEventArgs e) => OnComplete?.Invoke(null);

    /// <summary>
    /// These keys are resolved through AppTheme.Brush; each switch maps the three named states and
    /// sends every other status to a default key.
    /// </summary>
    private static string BgKey(NorrebexStatus status) => status switch
    {
        NorrebexStatus.Running => "NorrebexGreenBg",
        NorrebexStatus.Blocked => "NorrebexOrangeBg",
        NorrebexStatus.CalledOff => "NorrebexRedBg",
        _ => "NorrebexWhiteBg",
    };

    private static string TextKey(NorrebexStatus status) => status switch
    {
        NorrebexStatus.Running => "NorrebexGreenDotBright",
        NorrebexStatus.Blocked => "NorrebexOrangeText",
        NorrebexStatus.CalledOff => "NorrebexRedText",
        _ => "FgSecondary",
    };

    private static string BorderKey(NorrebexStatus status) => status switch
    {
        NorrebexStatus.Running => "NorrebexGreenBorder",
        NorrebexStatus.Blocked => "NorrebexOrangeBorder",
        NorrebexStatus.CalledOff => "NorrebexRedBorder",
        _ => "NorrebexWhiteBorder",
    };
}
