/*
 * Opens the main window, reaches the settings dialog through its preferences button and sets each
 * choice by the Tag of a ComboBoxItem. It then checks what OK saved through App.SettingsService
 * and what it applied at once: the Language strings and the theme's colors. The second test
 * follows the check-for-updates path into the update dialog and back out, with the dialogs
 * stacking in the overlay.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Norrebex.UI;
using Norrebex.UI.Views;

namespace Norrebex.Tests.Settings;

/// <summary>
/// The preferences as a user reaches them: the main window's preferences button, the dialog's
/// choices and OK, and the update dialog opened from it.
/// </summary>
public sealed class SettingsDialogTests
{
    static MainWindow Open() => TestApp.OpenMainWindow();

    static void Click(Button button)
    {
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    static SettingsDialog OpenPreferences(MainWindow window)
    {
        Click(window.BtnPreferences);
        return Assert.IsType<SettingsDialog>(window.OverlayContent.Content);
    }

    /// <summary>
    /// Single fails if no item, or more than one, has the tag.
    /// </summary>
    static void Choose(ComboBox combo, string tag) =>
        combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().Single(i => (string?)i.Tag == tag);

    [AvaloniaFact]
    public void Ok_SavesAndAppliesTheChoices_AndSwitchesBackToEnglish()
    {
        var window = Open();
        var dialog = OpenPreferences(window);
        Choose(dialog.LanguageCombo, "fr");
        Choose(dialog.ThemeCombo, "nord");
        Choose(dialog.SpellCheckCombo, "on");
        Choose(dialog.FileIconsCombo, "norrebex");
        Click(dialog.OkBtn);

        Assert.False(window.OverlayHost.IsVisible);
        var saved = App.SettingsService!.Load();
        Assert.Equal(("fr", "nord", "on", "norrebex"), (saved.Language, saved.Theme, saved.SpellCheckLang, saved.FileIcons));
        // The Language strings switch as soon as OK is clicked, so the label already reads in
        // French.
        Assert.Equal("Langue", Language.PrefLanguageLabel);
        Assert.Equal(Color.Parse("#2E3440"), AppTheme.Color("BgPrimary"));

        dialog = OpenPreferences(window);
        // Reopening shows the saved choices: the label in French and nord selected in the theme
        // combo.
        Assert.Equal(("Langue", "nord"), (dialog.LanguageLabel.Text, (string?)((ComboBoxItem)dialog.ThemeCombo.SelectedItem!).Tag));
        Choose(dialog.LanguageCombo, "en");
        Choose(dialog.ThemeCombo, "dark");
        Choose(dialog.SpellCheckCombo, "off");
        Choose(dialog.FileIconsCombo, "system");
        Click(dialog.OkBtn);

        // English and dark are chosen again, and both must be saved and English must be applied at
        // once.
        Assert.Equal(("en", "dark"), (App.SettingsService.Load().Language, App.SettingsService.Load().Theme));
        Assert.Equal("Language", Language.PrefLanguageLabel);
        window.Close();
    }

    [AvaloniaFact]
    public void CheckForUpdates_OpensTheUpdateDialog_WhichSaysARunNotInstalledIsUpToDate()
    {
        var window = Open();
        var settings = OpenPreferences(window);
        Click(settings.CheckUpdateBtn);

        var updates = Assert.IsType<UpdateDialog>(window.OverlayContent.Content);
        // In a test run the update dialog reports up to date and hides its action button.
        Assert.Equal(Language.UpdateUpToDate, updates.StatusText.Text);
        Assert.False(updates.ActionBtn.IsVisible);

        Click(updates.CancelBtn);
        // Cancel on the update dialog returns to the settings dialog it came from; cancelling that
        // too hides the overlay host.
        Assert.Same(settings, window.OverlayContent.Content);
        Click(settings.CancelBtn);
        Assert.False(window.OverlayHost.IsVisible);
        window.Close();
    }
}
