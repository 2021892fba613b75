using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Norrebex.UI.ViewModels;

namespace Norrebex.UI.Views;

/// <summary>
/// The hits of the title bar's search, shown in the left pane while the view model is in search
/// mode: projects, tasks and folders, active and archived, newest first. Clicking a hit hands it
/// to the window, which opens its project.
/// </summary>
internal sealed class ProjectSearchResultsView : UserControl
{
    private readonly StackPanel _stack = new() { Margin = new Thickness(16, 12, 16, 12), Spacing = 6 };
    private readonly Action<SearchResultViewModel> _open;
    private MainViewModel? _vm;

    internal ProjectSearchResultsView(Action<SearchResultViewModel> open)
    {
        _open = open;
        // Bound to the key, so the page's own background follows a theme change; the rows are
        // built again for one.
        Bind(BackgroundProperty, this.GetResourceObservable("BgPrimary"));
        Content = new ScrollViewer { Content = _stack };
    }

    internal void Initialize(MainViewModel vm)
    {
        if (_vm != null) _vm.PropertyChanged -= OnViewModelChanged;
        _vm = vm;
        _vm.PropertyChanged += OnViewModelChanged;
        Rebuild();
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The view model swaps in a new result list for every query, so the list itself is
        // never edited in place and the property change is enough.
        if (e.PropertyName is nameof(MainViewModel.SearchResults))
            Rebuild();
    }

    /// <summary>Builds the rows again: for new results, and after a theme change, since each
    /// row takes the theme's brushes when it is built.</summary>
    internal void Rebuild()
    {
        _stack.Children.Clear();
        if (_vm == null) return;

        var results = _vm.SearchResults;
        _stack.Children.Add(new TextBlock
        {
            Text = results.Count == 0
                ? Language.SearchNoResults
                : Language.SearchResultCount(results.Count, _vm.SearchQuery.Trim()),
            FontSize = 12,
            Foreground = AppTheme.Brush("FgMuted"),
            Margin = new Thickness(0, 0, 0, 4),
        });
        foreach (var result in results)
            _stack.Children.Add(CreateRow(result));
    }

    private Border CreateRow(SearchResultViewModel result)
    {
        var row = new Border
        {
            Background = AppTheme.Brush("BgCard"),
            BorderBrush = AppTheme.Brush("BorderSubtle"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 8),
            Cursor = new Cursor(StandardCursorType.Hand),
        };

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        var dot = StatusDot.Paint(new Ellipse
        {
            Width = 12,
            Height = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        }, result.Status, 2);
        grid.Children.Add(dot);

        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(new TextBlock
        {
            Text = result.Name,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = AppTheme.Brush("FgPrimary"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        if (SearchResultsLogic.Context(result) is { } context)
            text.Children.Add(new TextBlock
            {
                Text = context,
                FontSize = 11,
                Foreground = AppTheme.Brush("FgSecondary"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var tags = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        if (result.IsArchived)
        {
            var badge = new Border
            {
                Child = new TextBlock { Text = Language.SearchArchivedLabel, FontSize = 10, Foreground = AppTheme.Brush("FgPrimary") },
            };
            badge.Classes.Add("archive-badge");
            tags.Children.Add(badge);
        }
        tags.Children.Add(new TextBlock
        {
            Text = SearchResultsLogic.TypeLabel(result.Result.EntityType),
            FontSize = 11,
            Foreground = AppTheme.Brush("FgMuted"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        Grid.SetColumn(tags, 2);
        grid.Children.Add(tags);

        row.Child = grid;
        row.PointerEntered += (_, _) => row.Background = AppTheme.Brush("BgOverlay");
        row.PointerExited += (_, _) => row.Background = AppTheme.Brush("BgCard");
        row.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(row).Properties.IsLeftButtonPressed) return;
            e.Handled = true;
            _open(result);
        };
        return row;
    }
}

/// <summary>How a search hit reads in the results list.</summary>
internal static class SearchResultsLogic
{
    internal static string TypeLabel(string entityType) => entityType switch
    {
        "project" => Language.TypeProject,
        "folder" => Language.TypeFolder,
        _ => Language.TypeTask,
    };

    /// <summary>
    /// The line under a hit's name: for a project its description and the project it was
    /// branched from; for a task or folder its project and last change. Null when there is
    /// nothing to say.
    /// </summary>
    internal static string? Context(SearchResultViewModel result)
    {
        var r = result.Result;
        if (r.EntityType != "project")
            return Language.SearchContextTask(r.ProjectName ?? "", r.LastUpdate.ToLocalTime().ToString("yyyy-MM-dd"));

        var origin = r.BranchedFrom is { } label
            ? Language.BranchedFromLine(BranchLogic.OriginDisplay(label, r.BranchOriginDeleted))
            : null;
        var parts = new[] { r.Description, origin }.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }
}
