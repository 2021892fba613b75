using Avalonia.Controls;
using Avalonia.Interactivity;
using Norrebex.Core.Export;

namespace Norrebex.UI.Views;

/// <summary>
/// What a .and package holds, before anything is imported: the project, its counts, who exported
/// it, the project here it matches and the extensions this program can't read. The user imports
/// it as a new project, updates the matched project from it, or cancels.
/// </summary>
internal sealed partial class PackagePreviewDialog : UserControl
{
    /// <summary>
    /// Receives New for "Import as new", Update for "Update project" and Cancel for Cancel; a
    /// dismissed overlay gives the default, Cancel.
    /// </summary>
    internal Action<ImportChoice>? OnComplete { get; set; }

    internal PackagePreviewDialog(PackagePreview preview)
    {
        InitializeComponent();
        var text = ProjectTransferLogic.Preview(preview);
        DialogTitle.Text = Language.ImportProjectTitle;
        ProjectTitle.Text = text.Title;
        SummaryText.Text = text.Summary;
        ExportedByText.Text = text.ExportedBy;
        CancelBtn.Content = Language.BtnCancel;

        // Updating is offered only when the package matches a project here; without one the only
        // import is as a new project, and the button says just "Import".
        if (text.Match is { } match && preview.Target is { } target)
        {
            MatchPanel.IsVisible = true;
            MatchText.Text = match;
            UpdateExplanationText.Text = Language.PreviewUpdateExplanation;
            UpdateBtn.IsVisible = true;
            UpdateBtn.Content = Language.BtnUpdateProject(target.Name);
            ImportBtn.Content = Language.BtnImportAsNew;
        }
        else
        {
            ImportBtn.Content = Language.BtnImport;
        }

        if (text.Plugins.Count > 0)
        {
            PluginsPanel.IsVisible = true;
            PluginsHeader.Text = Language.PreviewPluginsHeader;
            foreach (var line in text.Plugins)
                PluginsStack.Children.Add(new TextBlock
                {
                    Text = line,
                    FontSize = 12,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Foreground = AppTheme.Brush("FgSecondary"),
                });
        }
    }

    private void OnImportAsNew(object? sender, RoutedEventArgs e) => OnComplete?.Invoke(ImportChoice.New);

    private void OnUpdate(object? sender, RoutedEventArgs e) => OnComplete?.Invoke(ImportChoice.Update);

    private void OnCancel(object? sender, RoutedEventArgs e) => OnComplete?.Invoke(ImportChoice.Cancel);
}
