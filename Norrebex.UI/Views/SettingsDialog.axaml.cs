using System;
using System.Diagnostics;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Norrebex.Core.Models;
using Norrebex.UI.Services;

namespace Norrebex.UI.Views;

/// <summary>
/// The preferences overlay: language, theme, spell check, file icons, updates and plugins on one
/// tab, the libraries the program is built on on the other. OK saves and applies the choices
/// itself and completes with the <see cref="SettingsResult"/>; Cancel completes with null.
/// </summary>
internal sealed partial class SettingsDialog : UserControl
{
    /// <summary>The Libraries tab: each package's name and description. The code names no address
    /// for them, so their rows have no link.</summary>
    private static readonly (string Name, Func<string> Description)[] Libraries =
    {
        ("Avalonia", () => Language.LibDescAvalonia),
        ("Avalonia.Controls.WebView", () => Language.LibDescWebView),
        ("CommunityToolkit.Mvvm", () => Language.LibDescMvvm),
        ("Microsoft.Data.Sqlite", () => Language.LibDescSqlite),
        ("Dapper", () => Language.LibDescDapper),
        ("LiteDB", () => Language.LibDescLiteDb),
        ("Markdig", () => Language.LibDescMarkdig),
        ("Velopack", () => Language.LibDescVelopack),
        ("Lucide.Avalonia", () => Language.LibDescLucide),
        ("Tmds.DBus.Protocol", () => Language.LibDescDBus),
    };

    /// <summary>Receives the saved <see cref="SettingsResult"/> on OK, null on Cancel.</summary>
    internal Action<object?>? OnComplete { get; set; }

    internal SettingsDialog()
    {
        InitializeComponent();

        TabPreferences.Header = Language.PrefTabPreferences;
        TabLibraries.Header = Language.PrefTabLibraries;
        LanguageLabel.Text = Language.PrefLanguageLabel;
        LangEnItem.Content = Language.PrefLangEn;
        LangFrItem.Content = Language.PrefLangFr;
        ThemeLabel.Text = Language.PrefThemeLabel;
        SpellCheckLabel.Text = Language.PrefSpellCheckLabel;
        SpellOffItem.Content = Language.PrefSpellOff;
        SpellOnItem.Content = Language.PrefSpellOn;
        FileIconsLabel.Text = Language.PrefFileIconsLabel;
        IconsSystemItem.Content = Language.PrefFileIconsSystem;
        IconsNorrebexItem.Content = Language.PrefFileIconsNorrebex;
        RestartNote.Text = Language.PrefRestartNote;
        UpdateLabel.Text = Language.PrefUpdateLabel;
        CheckUpdateBtn.Content = Language.PrefCheckUpdate;
        PluginsLabel.Text = Language.PrefPluginsLabel;
        ManagePluginsBtn.Content = Language.PrefManagePlugins;
        CancelBtn.Content = Language.BtnCancel;
        OkBtn.Content = Language.BtnOk;
        VersionText.Text = SettingsDialogLogic.GetVersionString(typeof(App).Assembly);

        // Built-in themes first, then the user's theme files from the data folder.
        var themes = AppTheme.GetAvailableThemes();
        foreach (var (key, name) in themes)
            ThemeCombo.Items.Add(new ComboBoxItem { Content = name, Tag = key });

        var current = App.SettingsService?.Load() ?? new AppSettings();
        var rows = SettingsDialogLogic.GetSelectionIndices(current, themes.Select(t => t.Key).ToList());
        LanguageCombo.SelectedIndex = rows.LanguageIndex;
        ThemeCombo.SelectedIndex = rows.ThemeIndex;
        SpellCheckCombo.SelectedIndex = rows.SpellCheckIndex;
        FileIconsCombo.SelectedIndex = rows.FileIconsIndex;

        ShowUpdateState();
        BuildLibraries();
    }

    /// <summary>Opens an address in the system's browser. A browser that can't be started is logged, never thrown.</summary>
    internal static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { AppPaths.Log("Could not open " + url, ex); }
    }

    /// <summary>The dot and the "ready" line show when the last update check found a newer version.</summary>
    private void ShowUpdateState()
    {
        var pending = App.UpdateService is { HasPendingUpdate: true } updates ? updates.PendingVersionString : null;
        UpdateDot.IsVisible = UpdateReadyText.IsVisible = pending is not null;
        if (pending is not null)
            UpdateReadyText.Text = Language.PrefUpdateReady(pending);
    }

    private void BuildLibraries()
    {
        AddLibraryRow(Language.LibNews, Language.LibNewsDesc, ReleaseNotes.ForApp("", Language.CurrentLanguage));
        // The code names no address for the program's source, so this row has no link.
        AddLibraryRow(Language.LibSourceCode, Language.LibSourceCodeDesc, null);
        foreach (var (name, description) in Libraries)
            AddLibraryRow(name, description(), null);
    }

    private void AddLibraryRow(string name, string description, string? url)
    {
        var link = new Button
        {
            Content = name,
            Background = Brushes.Transparent,
            Foreground = AppTheme.Brush(ThemeKeys.AccentBlue),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        link.Click += (_, _) => OpenUrl(url!);

        var panel = new StackPanel { Spacing = 2 };
        panel.Children.Add(url is null ? new TextBlock { Text = name, Foreground = AppTheme.Brush(ThemeKeys.FgPrimary) } : link);
        panel.Children.Add(new TextBlock
        {
            Text = description,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = AppTheme.Brush(ThemeKeys.FgTertiary),
        });
        LibrariesPanel.Children.Add(panel);
    }

    private static string SelectedTag(ComboBox combo) => (combo.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    private void OnOk(object? sender, RoutedEventArgs e)
    {
        var result = SettingsDialogLogic.BuildResult(
            SelectedTag(LanguageCombo), SelectedTag(ThemeCombo), SelectedTag(SpellCheckCombo), SelectedTag(FileIconsCombo));

        if (App.SettingsService is { } service)
        {
            // Load-modify-save, so the settings this dialog doesn't show keep their values.
            var settings = service.Load();
            settings.Language = result.Language;
            settings.Theme = result.Theme;
            settings.SpellCheckLang = result.SpellCheckLang;
            settings.FileIcons = result.FileIcons;
            service.Save(settings);
        }

        Language.Load(result.Language);
        AppTheme.Apply(result.Theme);
        App.FileIconProvider = FileIconProviders.For(result.FileIcons);
        OnComplete?.Invoke(result);
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => OnComplete?.Invoke(null);

    /// <summary>
    /// Exceptions from an async void handler would reach the UI dispatcher unhandled, so they are
    /// logged here.
    /// </summary>
    private async void OnCheckUpdate(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (App.UpdateService is not { } updates || MainWindow.Instance is not { } main) return;
            var dialog = new UpdateDialog(updates);
            await main.ShowOverlayPanel<object?>(dialog, c => dialog.OnComplete = c);
            // The dialog's own check may have found an update.
            ShowUpdateState();
        }
        catch (Exception ex) { AppPaths.Log("Update dialog failed", ex); }
    }

    private async void OnManagePlugins(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (App.PluginManagerService is not { } plugins || MainWindow.Instance is not { } main) return;
            var dialog = new PluginManagerDialog(plugins);
            await main.ShowOverlayPanel<object?>(dialog, c => dialog.OnComplete = c);
        }
        catch (Exception ex) { AppPaths.Log("Plugin manager failed", ex); }
    }
}
