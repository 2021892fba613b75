/*
 * Collects a new item's kind, name, description, profile and placement, then hands the finished
 * request to OnComplete, or null when the user cancels. Open resets the per-open state and ends in
 * SetKind, which switches parts of the form on or off by kind. SetKind loads profiles through the
 * injected loader the first time the profile panel shows after an open, and recomputes the
 * placement radios. Name, kind and profile changes all end in UpdateCreate, so the Create button
 * follows NewItemLogic.CanCreate. The rules for titles, validation and request building live in
 * NewItemLogic; this control only holds UI state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Norrebex.Core;
using Norrebex.Core.Models;

namespace Norrebex.UI.Views;

/// <summary>
/// The "new item" form: pick a kind (<see cref="NewItemKind"/>), a name, a
/// description, a profile and where it goes. It is reset per open
/// (<see cref="Open"/>) and reports its outcome up through <see cref="OnComplete"/>.
/// </summary>
internal sealed partial class NewItemPopover : UserControl
{
    /// <summary>
    /// Style class set on exactly one kind button to mark the active kind.
    /// </summary>
    private const string SelectedClass = "selected";

    /// <summary>
    /// Source of profile choices; the parameterless constructor wires it to the app's profile
    /// service.
    /// </summary>
    private readonly Func<IReadOnlyList<KanbanProfile>> _loadProfiles;
    private IReadOnlyList<KanbanProfile> _profiles = Array.Empty<KanbanProfile>();
    /// <summary>
    /// Reset to false by every Open, so the next time the profile panel shows it reloads the list.
    /// </summary>
    private bool _profilesLoaded;

    private NewItemParent? _parent;
    /// <summary>
    /// The user's placement choice. It survives kind switches, so Under comes back checked when a
    /// kind that offers it is picked again.
    /// </summary>
    private bool _underChosen;

    internal NewItemKind Kind { get; private set; }
    internal int? ProfileId { get; private set; }

    /// <summary>Create / Cancel both report here (<c>null</c> = cancelled).</summary>
    internal Action<NewItemRequest?>? OnComplete { get; set; }

    /// <summary>Raised when the user asks to manage profiles.</summary>
    internal Action? ManageProfilesRequested { get; set; }

    internal bool AddAnother => AddAnotherCheck.IsChecked == true;

    internal NewItemPopover() : this(() => App.KanbanProfileService.GetAll()) { }

    internal NewItemPopover(Func<IReadOnlyList<KanbanProfile>> loadProfiles)
    {
        InitializeComponent();
        _loadProfiles = loadProfiles;

        // Tunnel routing lets this handler see Escape before child controls such as the text boxes
        // do.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        NameBox.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty)
            {
                UpdateCreate();
            }
        };
        // Runs on every attach, so each showing animates in and puts the caret at the end of the
        // name box.
        AttachedToVisualTree += (_, _) =>
        {
            KanbanCardPanel.AnimatePopupOpen(Root);
            InputFocus.Focus(NameBox, InputCaret.End);
        };

        // Gives the form a consistent state before any caller has used Open.
        Open(null, preselectUnder: false);
    }

    /// <summary>
    /// Reset the form for a fresh open against <paramref name="parent"/> (null =
    /// board root). "Under" is preselected only when asked for and a parent is given.
    /// </summary>
    internal void Open(NewItemParent? parent, bool preselectUnder)
    {
        RefreshLanguage();
        _parent = parent;
        // Under needs a parent to nest into, so a root open never preselects it.
        _underChosen = preselectUnder && parent is not null;
        // Forces a reload the next time SetKind shows the profile panel, so profile edits made
        // between opens appear.
        _profilesLoaded = false;

        NameBox.Text = "";
        DescriptionBox.Text = "";
        AddAnotherCheck.IsChecked = false;
        UnderText.Text = parent is null ? "" : Language.NewItemUnder(parent.Name);

        SetKind(NewItemKind.Task);
    }

    /// <summary>Re-read the strings on every open so a settings language change shows up.</summary>
    private void RefreshLanguage()
    {
        ToolTip.SetTip(CloseBtn, Language.BtnClose);
        KindTaskText.Text = Language.NewItemKindTask;
        KindTodoText.Text = Language.NewItemKindTodo;
        KindKanbanText.Text = Language.NewItemKindKanban;
        NameLabel.Text = Language.NewItemName;
        DescriptionLabel.Text = Language.NewItemDescription;
        DescriptionBox.PlaceholderText = Language.PropertiesOptional;
        ProfileLabel.Text = Language.NewItemProfile;
        ManageProfilesBtn.Content = Language.NewItemManageProfiles;
        NoProfilesText.Text = Language.NewItemNoProfiles;
        WhereLabel.Text = Language.NewItemWhere;
        AtEndRadio.Content = Language.NewItemAtEnd;
        AddAnotherCheck.Content = Language.NewItemAddAnother;
        CancelBtn.Content = Language.BtnCancel;
        CreateBtn.Content = Language.NewItemCreate;
    }

    /// <summary>Select a creation kind and update the header, visible parts and Create guard.</summary>
    internal void SetKind(NewItemKind kind)
    {
        Kind = kind;
        TitleText.Text = NewItemLogic.Title(kind);
        KindTaskBtn.Classes.Set(SelectedClass, kind == NewItemKind.Task);
        KindTodoBtn.Classes.Set(SelectedClass, kind == NewItemKind.TodoList);
        KindKanbanBtn.Classes.Set(SelectedClass, kind == NewItemKind.Kanban);

        ProfilePanel.IsVisible = NewItemLogic.ShowsProfiles(kind);
        // Only reloads if this open has not loaded profiles yet; switching kinds back and forth
        // does not call the loader again.
        if (ProfilePanel.IsVisible && !_profilesLoaded)
        {
            RefreshProfiles();
        }

        bool under = NewItemLogic.OffersUnder(kind, _parent);
        UnderRadio.IsVisible = under;
        // With Under hidden, the check always falls to AtEnd whatever _underChosen holds. This
        // keeps one radio checked, and _underChosen stays as it was for a later switch.
        UnderRadio.IsChecked = under && _underChosen;
        AtEndRadio.IsChecked = !under || !_underChosen;

        UpdateCreate();
    }

    /// <summary>Reload the profile choices.</summary>
    internal void RefreshProfiles(int? useProfileId = null)
    {
        _profiles = _loadProfiles();
        _profilesLoaded = true;
        // An explicit id takes priority over the current ProfileId. NewItemLogic.SelectProfile
        // decides what is kept when that id is not in the fresh list.
        ProfileId = NewItemLogic.SelectProfile(_profiles, useProfileId ?? ProfileId);

        ProfileList.Children.Clear();
        foreach (KanbanProfile profile in _profiles)
        {
            ProfileList.Children.Add(MakeProfileRadio(profile));
        }
        // With no profiles, the list is hidden and the "no profiles" note is shown instead.
        ProfileList.IsVisible = _profiles.Count > 0;
        NoProfilesText.IsVisible = _profiles.Count == 0;

        UpdateCreate();
    }

    private RadioButton MakeProfileRadio(KanbanProfile profile)
    {
        var radio = new RadioButton
        {
            GroupName = "NewItemProfile",
            Tag = profile.Id,
            IsChecked = profile.Id == ProfileId,
            MinHeight = 0,
            Padding = new Thickness(6, 2, 0, 2),
            Content = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = profile.Name,
                        FontSize = 12,
                        Foreground = AppTheme.Brush("FgPrimary"),
                    },
                    new TextBlock
                    {
                        Text = NewItemLogic.StagesLine(profile),
                        FontSize = 11,
                        Foreground = AppTheme.Brush("FgTertiary"),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        MaxWidth = 300,
                    },
                },
            },
        };
        // Clicks go through SelectProfile so that every radio and the Create guard stay in sync
        // with ProfileId.
        radio.Click += (_, _) => SelectProfile(profile.Id);
        return radio;
    }

    internal void SelectProfile(int profileId)
    {
        ProfileId = profileId;
        foreach (RadioButton radio in ProfileList.Children.OfType<RadioButton>())
        {
            // Tag always holds the int id set in MakeProfileRadio, which is what makes this cast
            // work.
            radio.IsChecked = (int)radio.Tag! == profileId;
        }
        UpdateCreate();
    }

    internal void ChooseUnder(bool under)
    {
        _underChosen = under;
        // Re-running SetKind with the same kind recomputes the radio visibility and checks from
        // the new choice.
        SetKind(Kind);
    }

    /// <summary>Keep kind/parent/profile, clear the name and description, refocus (Add another).</summary>
    internal void ClearForAnother()
    {
        NameBox.Text = "";
        DescriptionBox.Text = "";
        // Clearing the text also fires the Text handler; the explicit call keeps the guard current
        // either way.
        UpdateCreate();
        InputFocus.Focus(NameBox, InputCaret.End);
    }

    internal NewItemRequest? CurrentRequest()
        => NewItemLogic.BuildRequest(Kind, NameBox.Text, DescriptionBox.Text, _underChosen, _parent, ProfileId);

    internal void PointArrowAt(double anchorCenterX, double popupLeft)
    {
        // Bounds.Width is zero before the first layout pass, so the declared Width serves until
        // the real size is known.
        double width = Bounds.Width > 0 ? Bounds.Width : Width;
        Arrow.Margin = new Thickness(PopoverArrowLogic.Offset(anchorCenterX, popupLeft, width), 0, 0, 0);
    }

    private void UpdateCreate()
    {
        CreateBtn.IsEnabled = NewItemLogic.CanCreate(Kind, NameBox.Text, ProfileId);
    }

    private void Create()
    {
        NewItemRequest? request = CurrentRequest();
        // A null request does not close the popover; the form stays open for correction.
        if (request is not null)
        {
            OnComplete?.Invoke(request);
        }
    }

    private void OnKindTask(object? sender, RoutedEventArgs e) => SetKind(NewItemKind.Task);
    private void OnKindTodo(object? sender, RoutedEventArgs e) => SetKind(NewItemKind.TodoList);
    private void OnKindKanban(object? sender, RoutedEventArgs e) => SetKind(NewItemKind.Kanban);
    private void OnAtEnd(object? sender, RoutedEventArgs e) => ChooseUnder(false);
    private void OnUnder(object? sender, RoutedEventArgs e) => ChooseUnder(true);
    private void OnManageProfiles(object? sender, RoutedEventArgs e) => ManageProfilesRequested?.Invoke();
    private void OnCreate(object? sender, RoutedEventArgs e) => Create();
    private void OnCancel(object? sender, RoutedEventArgs e) => OnComplete?.Invoke(null);

    /// <summary>Enter in the name box creates.</summary>
    private void OnNameKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        // Marked handled so the Enter goes no further once it has been used to create.
        e.Handled = true;
        Create();
    }

    /// <summary>Escape anywhere in the popover cancels.</summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }
        e.Handled = true;
        // Same result as the Cancel button: OnComplete receives null.
        OnComplete?.Invoke(null);
    }
}
