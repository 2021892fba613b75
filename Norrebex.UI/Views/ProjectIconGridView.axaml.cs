using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Norrebex.UI.ViewModels;

namespace Norrebex.UI.Views;

/// <summary>
/// The project list's icon mode: a file-explorer-style grid with one tile per project, its emoji
/// large, its name under it and its status dot; the tiles wrap across the width.
/// </summary>
internal sealed partial class ProjectIconGridView : UserControl
{
    private MainViewModel? _vm;

    internal ProjectIconGridView()
    {
        InitializeComponent();
    }

    internal void Initialize(MainViewModel vm)
    {
        _vm = vm;
        // A selection change rebuilds too, because each tile's highlight border is fixed when the
        // tile is made.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(MainViewModel.Projects) or nameof(MainViewModel.SelectedProject))
                RebuildTiles();
        };
        RebuildTiles();
    }

    private void RebuildTiles()
    {
        TileWrap.Children.Clear();
        if (_vm == null) return;
        foreach (var project in _vm.Projects)
            TileWrap.Children.Add(CreateTile(project));
    }

    private Border CreateTile(ProjectViewModel project)
    {
        var tile = new Border
        {
            Width = 120,
            Margin = new Thickness(4),
            Background = AppTheme.Brush("BgTertiary"),
            BorderBrush = _vm?.SelectedProject?.Id == project.Id ? AppTheme.Brush("AccentBlue") : Brushes.Transparent,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8),
            Cursor = new Cursor(StandardCursorType.Hand),
            Tag = project,
        };

        var content = new StackPanel { Spacing = 4, Margin = new Thickness(0, 6, 0, 0) };
        content.Children.Add(new TextBlock
        {
            Text = project.Emoji,
            FontSize = 36,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        content.Children.Add(new TextBlock
        {
            Text = project.Name,
            FontSize = 12,
            Foreground = AppTheme.Brush("FgPrimary"),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        var dot = StatusDot.Paint(new Ellipse
        {
            Width = 10,
            Height = 10,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        }, project.ComputedStatus, 1.5);

        var moreBtn = ProjectMenuHelper.MoreButton(tile, project, _vm!);
        moreBtn.HorizontalAlignment = HorizontalAlignment.Right;
        moreBtn.VerticalAlignment = VerticalAlignment.Top;

        tile.Child = new Panel { Children = { content, dot, moreBtn } };
        // Selecting opens the project and rebuilds every tile, this one included.
        tile.PointerPressed += (_, _) => _vm?.SelectProjectCommand.Execute(project);
        return tile;
    }
}
