/*
 * Takes the Dracula dictionary as the reference key set and applies every built-in theme through
 * AppTheme.Apply. For each, the applied dictionary, the first merged dictionary of the application
 * resources, must hold all of those keys and request the expected light or dark variant. The
 * second test writes a theme file, picks it in a SettingsDialog and reads back brushes, colors,
 * opacity, shadows and other typed resources. Both tests put the previous theme back in finally.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Norrebex.UI;
using Norrebex.UI.Views;

namespace Norrebex.Tests.Settings;

/// <summary>The built-in themes and a user's theme file, as AppTheme loads and applies them.</summary>
public sealed class AppThemeTests
{
    /// <summary>
    /// Themes listed here must request the Light variant; every other built-in key must request
    /// Dark.
    /// </summary>
    static readonly string[] LightThemes = ["light", "paper", "nord-light", "solarized-light", "alucard"];

    [AvaloniaFact]
    public void EachBuiltInTheme_HasEveryDraculaKey_AndItsVariant()
    {
        var dracula = (ResourceDictionary)AvaloniaXamlLoader.Load(new Uri("avares://Norrebex.UI/Styles/ThemeDracula.axaml"));
        try
        {
            foreach (var theme in AppTheme.BuiltInThemeKeys)
            {
                AppTheme.Apply(theme);
                // Apply is expected to place the theme at index 0 of MergedDictionaries.
                var applied = (ResourceDictionary)Application.Current!.Resources.MergedDictionaries[0];
                Assert.All(dracula.Keys, key => Assert.True(applied.ContainsKey(key), $"{theme} lacks {key}"));
                var variant = LightThemes.Contains(theme) ? ThemeVariant.Light : ThemeVariant.Dark;
                Assert.Equal(variant, Application.Current.RequestedThemeVariant);
            }
        }
        finally { AppTheme.Apply("dark"); }
    }

    [AvaloniaFact]
    public void AUserThemeFile_IsOfferedInThePreferences_AndApplied()
    {
        Directory.CreateDirectory(AppTheme.ThemesDirectory);
        var file = Path.Combine(AppTheme.ThemesDirectory, "Harbour.axaml");
        // The file sets ThemeVariant as a string and holds resources of several types, including
        // keys no built-in theme has. Each must come through as written.
        File.WriteAllText(file, """
            <ResourceDictionary xmlns="https://github.com/avaloniaui"
                                xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
                <x:String x:Key="ThemeVariant">Light</x:String>
                <SolidColorBrush x:Key="BgPrimary" Color="#102030"/>
                <SolidColorBrush x:Key="BgOverlay" Color="#405060" Opacity="0.5"/>
                <Color x:Key="HarbourColor">#FF8800</Color>
                <Thickness x:Key="ButtonBorderThickness">2</Thickness>
                <x:String x:Key="CardShadow">0 1 2 0 #22000000</x:String>
                <x:Double x:Key="HarbourSize">1.5</x:Double>
            </ResourceDictionary>
            """);
        var saved = App.SettingsService!.Load();
        try
        {
            var dialog = new SettingsDialog();
            // The combo item is found by its Tag, which is the file name without .axaml.
            dialog.ThemeCombo.SelectedItem = dialog.ThemeCombo.Items.OfType<ComboBoxItem>().Single(i => (string?)i.Tag == "Harbour");
            dialog.OkBtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

            var resources = Application.Current!.Resources;
            Assert.Equal(Color.Parse("#102030"), AppTheme.Color("BgPrimary"));
            // The Opacity attribute on the brush survives loading.
            Assert.Equal(0.5, AppTheme.Brush("BgOverlay").Opacity);
            Assert.Equal(ThemeVariant.Light, Application.Current.RequestedThemeVariant);
            Assert.Equal(BoxShadows.Parse("0 1 2 0 #22000000"), AppTheme.Shadows("CardShadow"));
            Assert.True(resources.TryGetResource("ButtonBorderThickness", null, out var thickness));
            Assert.Equal(new Thickness(2), thickness);
            Assert.True(resources.TryGetResource("HarbourColor", null, out var color));
            Assert.Equal(Color.Parse("#FF8800"), color);
            Assert.True(resources.TryGetResource("HarbourSize", null, out var size));
            Assert.Equal(1.5, size);
        }
        finally
        {
            File.Delete(file);
            // The file is deleted and the saved settings and theme restored even when an assertion
            // fails.
            App.SettingsService.Save(saved);
            AppTheme.Apply(saved.Theme);
        }
    }
}
