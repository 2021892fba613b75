using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Lucide.Avalonia;
using Norrebex.UI.ViewModels;

namespace Norrebex.UI.Views;

/// <summary>
/// Inline dialog for a project's emoji, name, description and the .md folders it syncs from.
/// </summary>
internal sealed partial class EditProjectDialog : UserControl
{
    private readonly List<string> _mdFolders;

    /// <summary>
    /// Receives an EditProjectArgs on Save, or null on Cancel.
    /// </summary>
    internal Action<object?>? OnComplete { get; set; }

    internal EditProjectDialog(ProjectViewModel project)
    {
        InitializeComponent();
        DialogTitle.Text = Language.EditProject;
        EmojiLabel.Text = Language.LabelEmoji;
        NameLabel.Text = Language.LabelName;
        DescLabel.Text = Language.LabelDesc;
        NameBox.PlaceholderText = Language.ProjectNamePlaceholder;
        DescBox.PlaceholderText = Language.ProjectDescPlaceholder;
        MdFoldersLabel.Text = Language.MdFoldersLabel;
        AddFolderBtn.Content = Language.MdAddFolder;
        CancelBtn.Content = Language.BtnCancel;
        SaveBtn.Content = Language.BtnSave;

        EmojiBox.Text = project.Emoji;
        NameBox.Text = project.Name;
        DescBox.Text = project.Description;
        // A copy, so removing a row before Cancel leaves the project's own list alone.
        _mdFolders = [.. project.MdRepoPaths];
        RebuildFolders();

        AttachedToVisualTree += (_, _) => InputFocus.Focus(NameBox, InputCaret.End);
    }

    /// <summary>Adds a picked folder to the list; one already listed is not added twice.</summary>
    internal void AddFolder(string path)
    {
        if (_mdFolders.Contains(path, StringComparer.Ordinal)) return;
        _mdFolders.Add(path);
        RebuildFolders();
    }

    private void RebuildFolders()
    {
        MdFoldersStack.Children.Clear();
        foreach (var path in _mdFolders)
            MdFoldersStack.Children.Add(CreateFolderRow(path));
    }

    private Grid CreateFolderRow(string path)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var text = new TextBlock
        {
            Text = path,
            FontSize = 12,
            Foreground = AppTheme.Brush("FgPrimary"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // The whole path stays readable on hover when it is trimmed.
        ToolTip.SetTip(text, path);
        row.Children.Add(text);

        var remove = new Button
        {
            Content = new LucideIcon { Kind = LucideIconKind.X, Size = 12 },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = AppTheme.Brush("FgMuted"),
            Padding = new Thickness(4, 2),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(remove, 1);
        remove.Click += (_, _) =>
        {
            _mdFolders.Remove(path);
            RebuildFolders();
        };
        row.Children.Add(remove);
        return row;
    }

    private async void OnAddFolder(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage) return;
        var picked = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Language.MdPickFolderTitle,
            AllowMultiple = false,
        });
        // A folder that has no local path (a cloud or portal location) can't be read by the sync.
        if (picked.Count > 0 && picked[0].TryGetLocalPath() is { } path)
            AddFolder(path);
    }

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        // An empty name keeps the dialog open, as in the new-project dialog.
        if (DialogInputLogic.NormalizeRequiredText(NameBox.Text) is not { } name) return;

        OnComplete?.Invoke(new EditProjectArgs(
            DialogInputLogic.NormalizeEmoji(EmojiBox.Text, fallback: "📦"),
            name,
            DialogInputLogic.NormalizeOptionalText(DescBox.Text),
            [.. _mdFolders]));
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => OnComplete?.Invoke(null);
}
