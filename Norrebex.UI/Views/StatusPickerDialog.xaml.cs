/*
 * Shows a modal choice of four statuses, each with a localized title and description, and closes
 * the window with the matching NorrebexStatus as its dialog result for the caller to read.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Norrebex.Core.Models;

namespace Norrebex.UI.Views;

public partial class StatusPickerDialog : Window
{
    public StatusPickerDialog()
    {
        // Must run before the assignments below, which use the named controls it loads.
        InitializeComponent();

        Title = Language.SetStatus;
        TitleLabel.Text = Language.SetStatus;
        WhiteTitle.Text = Language.StatusWhiteTitle;
        WhiteDesc.Text = Language.StatusWhiteDesc;
        GreenTitle.Text = Language.StatusGreenTitle;
        GreenDesc.Text = Language.StatusGreenDesc;
        OrangeTitle.Text = Language.StatusOrangeTitle;
        OrangeDesc.Text = Language.StatusOrangeDesc;
        RedTitle.Text = Language.StatusRedTitle;
        RedDesc.Text = Language.StatusRedDesc;
    }

    /// <summary>
    /// White maps to None, not to a status of its own.
    /// </summary>
    private void OnWhite(object? sender, RoutedEventArgs e) => Close(NorrebexStatus.None);
    private void OnGreen(object? sender, RoutedEventArgs e) => Close(NorrebexStatus.Green);
    private void OnOrange(object? sender, RoutedEventArgs e) => Close(NorrebexStatus.Orange);
    private void OnRed(object? sender, RoutedEventArgs e) => Close(NorrebexStatus.Red);
}
