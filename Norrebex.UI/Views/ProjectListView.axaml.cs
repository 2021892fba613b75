/*
 * ProjectListView shows the view model's filtered projects as a vertical stack of cards. It
 * rebuilds every card whenever Projects, FilteredProjects or SelectedProject changes. Each card
 * has a status dot, the name, an optional description, the last-update text and a ⋮ button from
 * ProjectMenuHelper, and pressing a card runs SelectProjectCommand. ProjectMenuHelper builds the
 * popup with edit, export, archive and delete. It hides the popup before each action, asks for
 * confirmation before archive or delete and checks the sync state again afterwards. A window-level
 * pointer handler hides the popup on any press outside it. Initialize must run before the list
 * shows anything.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using Avalonia.Layout;
using Norrebex.Core.Models;
using Task = System.Threading.Tasks.Task;
using Norrebex.UI.ViewModels;

namespace Norrebex.UI.Views;

internal sealed partial class ProjectListView : UserControl
{
    /// <summary>
    /// Set by Initialize; while it is null, RebuildList leaves the stack empty.
    /// </summary>
    private MainViewModel? _vm;
    /// <summary>
    /// Kept so a later Initialize can unsubscribe this exact delegate, since a lambda cannot be
    /// removed without its reference.
    /// </summary>
    private PropertyChangedEventHandler? _vmHandler;

    internal ProjectListView()
    {
        InitializeComponent();
    }

    internal void Initialize(MainViewModel vm)
    {
        // Detaches from the previous view model so a re-initialized view stops reacting to the old
        // one and does not rebuild twice per change.
        if (_vm != null && _vmHandler != null)
        {
            _vm.PropertyChanged -= _vmHandler;
        }

        _vm = vm;
        _vmHandler = (_, e) =>
        {
            // A selection change also triggers a full rebuild because the selected border is
            // applied only when a card is created.
            if (e.PropertyName is "Projects" or "FilteredProjects" or "SelectedProject")
            {
                RebuildList();
            }
        };
        _vm.PropertyChanged += _vmHandler;
        // Builds once now so the list shows the current state without waiting for a change
        // notification.
        RebuildList();
    }

    private void RebuildList()
    {
        // Every rebuild starts from an empty stack and recreates all cards; no card is reused.
        ProjectStack.Children.Clear();

        if (_vm == null)
        {
            return;
        }

        // Uses FilteredProjects, so projects hidden by the filter get no card; an empty collection
        // leaves the stack empty.
        foreach (var project in _vm.FilteredProjects)
        {
            ProjectStack.Children.Add(CreateProjectCard(project));
        }
    }

    private Border CreateProjectCard(ProjectViewModel project)
    {
        var cssClass = project.ComputedStatus.ToStatusClass();
        var fgKey = project.ComputedStatus.ToFgKey();
        var fgSubKey = project.ComputedStatus.ToFgSubKey();
        // Matches by Id rather than by reference; with nothing selected the left side is null and
        // no card is marked selected.
        var isSelected = _vm?.SelectedProject?.Id == project.Id;

        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 10),
            BoxShadow = AppTheme.Shadows("CardShadow"),
            Cursor = new Cursor(StandardCursorType.Hand),
            Tag = project,
        };
        // Adds the status as a style class so style selectors keyed on that class can apply to the
        // card.
        card.Classes.Add(cssClass);

        if (isSelected)
        {
            // Only the selected card gets an explicit border brush; the others keep whatever their
            // styles give.
            card.BorderBrush = AppTheme.Brush("AccentBlue");
        }

        // Column 0 holds the dot, column 1 the name and description and takes the remaining width,
        // column 2 the time and column 3 the menu button; row 0 is for the name and row 1 for the
        // description.
        var layout = new Grid();
        layout.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        layout.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        layout.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        layout.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        layout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        layout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        var dot = StatusDot.Paint(new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 18,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        }, project.ComputedStatus, 2);
        Grid.SetColumn(dot, 0);
        Grid.SetRow(dot, 0);
        // The dot spans both rows so it stays centred against the name and description together.
        Grid.SetRowSpan(dot, 2);
        layout.Children.Add(dot);

        var nameText = new TextBlock
        {
            Text = project.DisplayName,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Foreground = AppTheme.Brush(fgKey),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(nameText, 1);
        Grid.SetRow(nameText, 0);
        // With no description the name spans both rows and so centres vertically like the dot. For
        // example, a null Description gives a span of 2 and skips the description block below.
        Grid.SetRowSpan(nameText, string.IsNullOrEmpty(project.Description) ? 2 : 1);
        layout.Children.Add(nameText);

        if (!string.IsNullOrEmpty(project.Description))
        {
            var descText = new TextBlock
            {
                Text = project.Description,
                FontSize = 12,
                Foreground = AppTheme.Brush(fgSubKey),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 2, 0, 0),
            };
            Grid.SetColumn(descText, 1);
            Grid.SetRow(descText, 1);
            layout.Children.Add(descText);
        }

        var timeText = new TextBlock
        {
            Text = project.LastUpdateFormatted,
            FontSize = 11,
            Foreground = AppTheme.Brush(fgSubKey),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(12, 0, 8, 0),
        };
        Grid.SetColumn(timeText, 2);
        Grid.SetRow(timeText, 0);
        layout.Children.Add(timeText);

        // _vm is non-null here because this method is called only from RebuildList after its null
        // check. The card is the owner, so hovering anywhere on it reveals the button.
        var moreBtn = ProjectMenuHelper.MoreButton(card, project, _vm!);
        Grid.SetColumn(moreBtn, 3);
        Grid.SetRow(moreBtn, 0);
        Grid.SetRowSpan(moreBtn, 2);
        layout.Children.Add(moreBtn);

        card.Child = layout;

        // If the command changes SelectedProject, the handler in Initialize rebuilds the list and
        // this card is recreated with the accent border.
        card.PointerPressed += (_, _) => _vm?.SelectProjectCommand.Execute(project);

        return card;
    }
}

/// <summary>Shared project context menu.</summary>
internal static class ProjectMenuHelper
{
    /// <summary>
    /// The ⋮ button of a project's card, row or tile. It shows while the pointer is over
    /// <paramref name="owner"/>; at opacity 0 it still takes clicks. A click opens the project menu
    /// under it, marked handled so the owner does not act on it too.
    /// </summary>
    internal static Button MoreButton(Control owner, ProjectViewModel project, MainViewModel vm)
    {
        var moreBtn = new Button
        {
            Content = "⋮",
            Background = AppTheme.Brush("ButtonBg"),
            BorderBrush = AppTheme.Brush("ButtonBorder"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Foreground = AppTheme.Brush("FgSecondary"),
            Padding = new Thickness(6, 2),
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0,
        };
        // Each call attaches its own enter/exit pair to the owner, so every card toggles only its
        // own button.
        owner.PointerEntered += (_, _) => moreBtn.Opacity = 1;
        owner.PointerExited += (_, _) => moreBtn.Opacity = 0;
        moreBtn.Click += (_, e) =>
        {
            e.Handled = true;
            // With no main window the menu is not shown.
            if (MainWindow.Instance is { } win)
                Show(win, project, vm, popup => win.ShowPopup(popup, moreBtn));
        };
        return moreBtn;
    }

    /// <summary>
    /// Builds the four-item menu and hands the Border to showPopup, which decides where it appears,
    /// then attaches outside-press dismissal.
    /// </summary>
    internal static void Show(MainWindow win, ProjectViewModel project, MainViewModel vm, Action<Border> showPopup)
    {
        // Declared before the buttons so their handlers can capture the variable; it is assigned
        // further down, before the popup is shown.
        Border? popup = null;

        var editBtn = MakeMenuButton(Language.EditProject, AppTheme.Brush("FgPrimary"));
        var exportBtn = MakeMenuButton(Language.ExportProject, AppTheme.Brush("FgPrimary"));
        var archiveBtn = MakeMenuButton(Language.Archive, AppTheme.Brush("FgPrimary"));
        var deleteBtn = MakeMenuButton(Language.DeleteProject, AppTheme.Brush("BtnDanger"));

        // Passes a getter rather than the value because popup is still null here; the getter reads
        // the variable at click time.
        editBtn.Click += async (_, _) => await OnEditClick(win, project, vm, () => popup);

        exportBtn.Click += async (_, _) =>
        {
            if (popup != null)
            {
                win.HidePopup(popup);
            }

            // The menu is hidden first so it does not stay open during the export; execution
            // history is left out.
            await win.ExportProjectAsync(project.Id, project.Name, includeExecutionHistory: false);
        };

        archiveBtn.Click += async (_, _) => await OnArchiveClick(win, project, vm, () => popup);
        deleteBtn.Click += async (_, _) => await OnDeleteClick(win, project, vm, () => popup);

        // Sync state is read once when the menu opens, and only archive and delete are disabled.
        // Because syncing can start while the menu is open, their handlers check again after
        // confirmation.
        if (vm.IsSyncing(project.Id))
        {
            foreach (var btn in new[] { archiveBtn, deleteBtn })
            {
                btn.IsEnabled = false;
                ToolTip.SetTip(btn, Language.ProjectBusySyncing);
            }
        }

        var stackPanel = new StackPanel
        {
            MinWidth = 140,
        };
        stackPanel.Children.Add(editBtn);
        stackPanel.Children.Add(exportBtn);
        stackPanel.Children.Add(archiveBtn);
        stackPanel.Children.Add(deleteBtn);

        popup = new Border
        {
            Background = AppTheme.Brush("BgCard"),
            BorderBrush = AppTheme.Brush("BorderDefault"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Child = stackPanel,
        };

        showPopup(popup);
        // Each Show call registers its own window handler, which is removed only by a press
        // outside this popup.
        WireDismiss(win, popup);
    }

    private static async Task OnEditClick(MainWindow win, ProjectViewModel project, MainViewModel vm, Func<Border?> getPopup)
    {
        var popup = getPopup();
        if (popup != null)
        {
            win.HidePopup(popup);
        }

        var dialog = new EditProjectDialog(project);
        // The callback connects the dialog's OnComplete to the overlay's result. Only an
        // EditProjectArgs result saves, and any other result, such as null, does nothing. After
        // saving, LoadProjects reloads the projects.
        if (await win.ShowOverlayPanel<object>(dialog, c => dialog.OnComplete = c) is EditProjectArgs args)
        {
            project.SaveEditCommand.Execute(args);
            vm.LoadProjects();
        }
    }

    private static async Task OnArchiveClick(MainWindow win, ProjectViewModel project, MainViewModel vm, Func<Border?> getPopup)
    {
        var popup = getPopup();
        if (popup != null)
        {
            win.HidePopup(popup);
        }

        // The message is ConfirmArchive followed by the quoted name and a question mark, e.g.
        // ConfirmArchive "Alpha"?
        var confirmPanel = new ConfirmDialog(Language.Archive, $"{Language.ConfirmArchive} \"{project.Name}\"?", Language.Archive);
        var result = await win.ShowOverlayPanel<bool?>(confirmPanel, c => confirmPanel.OnComplete = c);
        // Both null and false count as a cancel.
        if (result != true)
        {
            return;
        }

        // Re-check after the prompt: a sync can start while it is open
        if (await RefuseWhileSyncing(win, project, vm, Language.Archive))
        {
            return;
        }

        // Reached only when the user confirmed and the project is not syncing.
        vm.ArchiveProjectCommand.Execute(project);
    }

    private static async Task OnDeleteClick(MainWindow win, ProjectViewModel project, MainViewModel vm, Func<Border?> getPopup)
    {
        var popup = getPopup();
        if (popup != null)
        {
            win.HidePopup(popup);
        }

        var confirmPanel = new ConfirmDialog(
            Language.DeleteProject,
            $"{Language.ConfirmDelete} \"{project.Name}\"?",
            Language.BtnDelete
        );
        var result = await win.ShowOverlayPanel<bool?>(confirmPanel, c => confirmPanel.OnComplete = c);
        if (result != true)
        {
            return;
        }

        // Same second check as for archive, since a sync may have started while the confirm dialog
        // was open.
        if (await RefuseWhileSyncing(win, project, vm, Language.DeleteProject))
        {
            return;
        }

        vm.DeleteProjectCommand.Execute(project);
    }

    /// <summary>Shows the "busy" message and returns true when the project is still syncing.</summary>
    private static async Task<bool> RefuseWhileSyncing(MainWindow win, ProjectViewModel project, MainViewModel vm, string title)
    {
        // False lets the caller go on. True is returned only after the info dialog closes, and its
        // result is ignored.
        if (!vm.IsSyncing(project.Id))
        {
            return false;
        }

        var info = new ConfirmDialog(title, Language.ProjectBusySyncing, "OK");
        await win.ShowOverlayPanel<bool?>(info, c => info.OnComplete = c);
        return true;
    }

    private static void WireDismiss(MainWindow win, Border popup)
    {
        // Bubble routing lets the window see presses from any descendant; presses that a child
        // marks handled do not reach it, because handled events are not requested.
        win.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Bubble);

        void OnPointerPressed(object? s, PointerPressedEventArgs e)
        {
            // Presses on the popup or any of its descendants keep it open, so its menu buttons
            // stay clickable.
            if (e.Source is Visual v)
            {
                if (ReferenceEquals(v, popup) || v.GetVisualAncestors().Contains(popup))
                {
                    return;
                }
            }

            // Any other press, including one whose Source is not a Visual, hides the popup and
            // unregisters the handler, so dismissal runs once per popup.
            win.HidePopup(popup);
            win.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
        }
    }

    private static Button MakeMenuButton(string label, IBrush foreground)
    {
        // Transparent and borderless, stretched with left-aligned content, so the items fill the
        // popup's width of at least 140 and read as rows.
        return new Button
        {
            Content = label,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = foreground,
            Padding = new Thickness(12, 6),
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
    }

}
