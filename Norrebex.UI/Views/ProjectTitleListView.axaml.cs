/*
 * Shows the filtered projects as a vertical list of clickable rows in TitleStack. The list is
 * rebuilt from scratch whenever the view model reports a change to the project list, the filtered
 * list or the selection. Initialize attaches a view model, moves the PropertyChanged subscription
 * to it and builds the list at once. Each row has a status dot, the trimmed name and a more
 * button, and the selected project gets an accent outline.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Norrebex.UI.ViewModels;

namespace Norrebex.UI.Views;

internal sealed partial class ProjectTitleListView : UserControl
{
    private MainViewModel? _vm;
    /// <summary>
    /// Kept as a field so a later Initialize can unsubscribe this exact delegate instance.
    /// </summary>
    private System.ComponentModel.PropertyChangedEventHandler? _vmHandler;

    internal ProjectTitleListView()
    {
        InitializeComponent();
    }

    internal void Initialize(MainViewModel vm)
    {
        // Dropping the earlier handler stops a repeated Initialize from stacking subscriptions,
        // each of which would trigger its own rebuild.
        if (_vm != null && _vmHandler != null)
        {
            _vm.PropertyChanged -= _vmHandler;
        }
        _vm = vm;
        _vmHandler = (_, e) =>
        {
            if (e.PropertyName is nameof(MainViewModel.Projects) or nameof(MainViewModel.FilteredProjects)
                or nameof(MainViewModel.SelectedProject))
            {
                RebuildList();
            }
        };
        _vm.PropertyChanged += _vmHandler;
        // Builds straight away rather than waiting for the first property change.
        RebuildList();
    }

    private void RebuildList()
    {
        // Clears before the null check, so a view with no view model shows an empty list.
        TitleStack.Children.Clear();
        if (_vm == null) return;

        foreach (var project in _vm.FilteredProjects)
        {
            TitleStack.Children.Add(CreateTitleRow(project));
        }
    }

    private Border CreateTitleRow(ProjectViewModel project)
    {
        // Selection is matched by Id, not by object identity.
        var isSelected = _vm?.SelectedProject?.Id == project.Id;

        var border = new Border
        {
            Background = AppTheme.Brush("BgTertiary"),
            BorderBrush = isSelected ? AppTheme.Brush("AccentBlue") : Brushes.Transparent,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 6),
            Cursor = new Cursor(StandardCursorType.Hand),
            Tag = project
        };

        // The dot and button columns size to their content and the name takes the remaining width,
        // so a long name is trimmed with an ellipsis.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        // Norrebex dot
        var statusKey = project.ComputedStatus switch
        {
            Norrebex.Core.Models.NorrebexStatus.Green => "NorrebexGreenDotBright",
            Norrebex.Core.Models.NorrebexStatus.Yellow => "NorrebexOrangeDotBright",
            Norrebex.Core.Models.NorrebexStatus.Red => "NorrebexRedDotBright",
            _ => "NorrebexWhiteDotMuted"
        };
        var dot = new Ellipse
        {
            Width = 8, Height = 8,
            Fill = AppTheme.Brush(statusKey),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        // White-dot fallback when the fill brush is fully transparent
        if (project.ComputedStatus == Norrebex.Core.Models.NorrebexStatus.White)
        {
            var fillBrush = AppTheme.Brush("NorrebexWhiteDotFill");
            // A fully transparent white fill would hide the dot, so it is drawn as a 1.5-wide
            // outline instead.
            if (fillBrush.Color.A == 0)
            {
                dot.Fill = Brushes.Transparent;
                dot.Stroke = AppTheme.Brush("NorrebexWhiteDot");
                dot.StrokeThickness = 1.5;
            }
        }
        Grid.SetColumn(dot, 0);
        grid.Children.Add(dot);

        // Project name
        var nameText = new TextBlock
        {
            Text = project.DisplayName,
            FontSize = 13,
            Foreground = AppTheme.Brush("FgPrimary"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(nameText, 1);
        grid.Children.Add(nameText);

        // More button (visible on hover)
        var moreBtn = ProjectMenuHelper.MoreButton(border, project, _vm!);
        // The _vm! is sound because rows are only built by RebuildList after its null check.
        Grid.SetColumn(moreBtn, 2);
        grid.Children.Add(moreBtn);

        border.Child = grid;

        // The handler reads _vm when the row is pressed, so it uses whichever view model is
        // attached at that moment.
        border.PointerPressed += (_, _) => _vm?.SelectProjectCommand.Execute(project);

        return border;
    }
}
