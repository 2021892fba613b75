/*
 * Switches the app's color theme at runtime by loading one resource dictionary and installing it
 * as the first merged dictionary of the application resources. The dictionary comes from an
 * external .axaml file in the themes subfolder of the data folder, or from a built-in embedded
 * resource. Before it goes live, missing keys are filled from related keys or defaults, and
 * derived shadows are computed. Each swap then increments Version and raises ThemeChanged so that
 * cached or hardcoded colors can refresh. Brush, Color and Shadows read the live resources and
 * fall back to transparent or empty values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;

namespace Norrebex.UI;

/// <summary>
/// Центральный механизм тем. Активная тема = ОДИН ResourceDictionary в App.Resources —
/// именно он shadowит одноимённые DynamicResource-ключи.
/// </summary>
static class AppTheme
{
    /// <summary>
    /// Uses the default case-sensitive comparer, unlike the case-insensitive external file lookup.
    /// The "dark" entry is also the last-resort fallback in LoadThemeDictionary, so removing it
    /// would make unknown names throw.
    /// </summary>
    static readonly Dictionary<string, Uri> BuiltInThemeUris = new()
    {
        ["dark"]      = new("avares://Norrebex.UI/Styles/Theme.axaml"),
        ["nord"]      = new("avares://Norrebex.UI/Styles/ThemeNord.axaml"),
        ["solarized"] = new("avares://Norrebex.UI/Styles/ThemeSolarized.axaml"),
        ["dracula"]   = new("avares://Norrebex.UI/Styles/ThemeDracula.axaml"),
        ["light"]     = new("avares://Norrebex.UI/Styles/ThemeLight.axaml"),
        ["paper"]     = new("avares://Norrebex.UI/Styles/ThemePaper.axaml"),
        ["nord-light"]      = new("avares://Norrebex.UI/Styles/ThemeNordLight.axaml"),
        ["solarized-light"] = new("avares://Norrebex.UI/Styles/ThemeSolarizedLight.axaml"),
        ["alucard"]         = new("avares://Norrebex.UI/Styles/ThemeAlucard.axaml"),
    };

    /// <summary>Ключи встроенных тем (для свойства ThemeId плагинов).</summary>
    internal static readonly IReadOnlyCollection<string> BuiltInThemeKeys = BuiltInThemeUris.Keys;

    /// <summary>Кисть активной темы по ключу; если её нет — прозрачная.</summary>
    internal static ISolidColorBrush Brush(string key) =>
        Application.Current!.Resources.TryGetResource(key, null, out var value) && value is ISolidColorBrush brush
            ? brush
            : Brushes.Transparent;

    /// <summary>Цвет кисти активной темы по ключу.</summary>
    internal static Color Color(string key) => Brush(key).Color;

    /// <summary>Тени активной темы по ключу; если их нет — пустые.</summary>
    internal static BoxShadows Shadows(string key) =>
        Application.Current!.Resources.TryGetResource(key, null, out var value) && value is BoxShadows shadows
            ? shadows
            : default;

    /// <summary>Сработал после КАЖДОГО Apply — частям UI с захардкоженными цветами нужно перекраситься.</summary>
    internal static event Action? ThemeChanged;

    /// <summary>Монотонный счётчик смен темы — потребители, кэширующие значения темы, сверяются с ним, чтобы обновить кэш при смене темы.</summary>
    internal static int Version { get; private set; }

    /// <summary>Папка с внешними темами: подпапка themes в папке данных приложения.</summary>
    internal static string ThemesDirectory => Path.Combine(App.DataDir, "themes");

    /// <summary>
    /// Доступные темы: встроенные (имя = ключ, показ — из локализации) + любой
    /// `*.axaml` в папке themes (имя = показываемое имя; файл — полный ResourceDictionary
    /// с ключами, как `Styles/Theme.axaml`). Файл с именем встроенной темы подменяет её.
    /// </summary>
    internal static IReadOnlyList<(string Key, string Name)> GetAvailableThemes() =>
        ThemeLogic.BuildAvailableThemes(new[]
        {
            ("dark", Language.PrefThemeDark),
            ("nord", Language.PrefThemeNord),
            ("solarized", Language.PrefThemeSolarized),
            ("dracula", Language.PrefThemeDracula),
            ("light", Language.PrefThemeLight),
            ("paper", Language.PrefThemePaper),
            ("nord-light", Language.PrefThemeNordLight),
            ("solarized-light", Language.PrefThemeSolarizedLight),
            ("alucard", Language.PrefThemeAlucard),
        }, ThemesDirectory);

    /// <summary>
    /// Fallbacks are filled on the detached dictionary before it is swapped in, so the live
    /// resources change once, already complete. The version bump and the event come last, so
    /// handlers read the new values.
    /// </summary>
    internal static void Apply(string theme)
    {
        var dict = LoadThemeDictionary(theme);
        ThemeFallbacks.Apply(dict);

        var merged = Application.Current!.Resources.MergedDictionaries;
        // Replacing slot 0 instead of appending keeps exactly one theme dictionary. Any other
        // merged dictionary placed at index 0 would be overwritten here.
        if (merged.Count > 0) merged[0] = dict;
        else merged.Add(dict);

        // Цвет окна ОС (title bar) — по фактической светлоте темы.
        Application.Current.RequestedThemeVariant = ThemeFallbacks.IsLight(dict, theme)
            ? ThemeVariant.Light
            : ThemeVariant.Dark;

        // Incremented before the event fires, so a handler comparing versions already sees the new
        // count.
        Version++;
        ThemeChanged?.Invoke();
    }

    /// <summary>
    /// Resolves in three steps: an external file whose name matches ignoring case, then a built-in
    /// by exact key, then built-in "dark". For example, "Nord" with no external file misses the
    /// case-sensitive built-in lookup and loads dark.
    /// </summary>
    static ResourceDictionary LoadThemeDictionary(string theme)
    {
        var external = ThemeLogic.FindExternalThemeFile(ThemesDirectory, theme);
        if (external is not null)
        {
            try
            {
                // If the file parses to a type other than ResourceDictionary, the failed cast is
                // swallowed by the same catch and loading falls through to the built-in themes.
                return (ResourceDictionary)AvaloniaRuntimeXamlLoader.Parse(
                    File.ReadAllText(external));
            }
            catch { /* битый файл — встроенная или dark */ }
        }

        return (ResourceDictionary)AvaloniaXamlLoader.Load(
            BuiltInThemeUris.TryGetValue(theme, out var uri) ? uri : BuiltInThemeUris["dark"])!;
    }
}

/// <summary>
/// Дополняет тему недостающими ключами: кисти берутся из родственных ключей,
/// тени — из значений по умолчанию, а кольцо фокуса и разделитель строк
/// вычисляются из цветов темы.
/// </summary>
static class ThemeFallbacks
{
    internal const string VariantKey = "ThemeVariant";

    /// <summary>
    /// Pairs of missing key and source key. The source brush object is shared by reference, not
    /// copied. No source key is itself a fallback target, so the order of entries does not matter.
    /// </summary>
    static readonly (string Key, string Source)[] BrushFallbacks =
    {
        ("ButtonBg", "BorderDefault"),
        ("ButtonBorder", "BorderDefault"),
        ("SearchBg", "BorderDefault"),
        ("SearchBorder", "BorderSubtle"),
        ("ToolButtonBg", "BgTertiary"),
        ("ToolButtonBorder", "BgTertiary"),
        ("TabBarBg", "KanbanColHeaderHasCards"),
        ("SelectionBorder", "AccentBlue"),
        ("NorrebexWhiteDotFill", "NorrebexWhiteDot"),
        ("NorrebexOrangeText", "NorrebexOrangeDot"),
        ("NorrebexRedText", "NorrebexRedDot"),
        ("NorrebexGreenToolbar", "NorrebexGreenBg"),
        ("NorrebexOrangeToolbar", "NorrebexOrangeBg"),
        ("NorrebexRedToolbar", "NorrebexRedBg"),
        ("NorrebexGreenToolbarBorder", "BorderDefault"),
        ("NorrebexOrangeToolbarBorder", "BorderDefault"),
        ("NorrebexRedToolbarBorder", "BorderDefault"),
        ("BottomBarBg", "BgPrimary"),
        ("DialogBg", "BgPrimary"),
        ("DialogBorder", "BorderDefault"),
        ("MenuBg", "BgCard"),
        ("MenuBorder", "BorderDefault"),
        ("FocusBorder", "AccentBlue"),
    };

    /// <summary>
    /// Each value uses box-shadow syntax: x offset, y offset, blur, spread and color.
    /// </summary>
    static readonly (string Key, string Value)[] ShadowDefaults =
    {
        ("ChromeShadow", "none"),
        ("CardShadow", "none"),
        ("DialogShadow", "0 8 32 0 #66000000"),
        ("PopupShadow", "0 4 16 0 #44000000"),
    };

    internal static void Apply(IDictionary<object, object> theme)
    {
        foreach (var (key, source) in BrushFallbacks)
        {
            // Existing keys are never overwritten. If the source key is also absent, the target
            // stays missing and readers such as AppTheme.Brush get transparent.
            if (!theme.ContainsKey(key) && theme.TryGetValue(source, out var value))
                theme[key] = value;
        }

        // A transparent default makes RowDividerShadow below come out empty.
        if (!theme.ContainsKey("RowDivider"))
            theme["RowDivider"] = new SolidColorBrush(Colors.Transparent);
        if (!theme.ContainsKey("OverlayBackdrop"))
            theme["OverlayBackdrop"] = new SolidColorBrush(Color.Parse("#BB000000"));
        if (!theme.ContainsKey("ButtonBorderThickness"))
            theme["ButtonBorderThickness"] = new Thickness(0);

        // Unlike brushes, shadow keys are always rewritten, so XAML strings become BoxShadows. An
        // absent DialogShadow becomes "0 8 32 0 #66000000", as does any value that is neither
        // BoxShadows nor a parseable string.
        foreach (var (key, fallback) in ShadowDefaults)
            theme[key] = ToShadows(theme.TryGetValue(key, out var value) ? value : null, fallback);

        // FocusBorder may already have been copied from AccentBlue in the first loop, so that loop
        // must run before this one.
        var focusColor = theme.TryGetValue("FocusBorder", out var focus) && focus is ISolidColorBrush focusBrush
            ? focusBrush.Color
            : Colors.Transparent;
        // Keeps the focus color's RGB at alpha 0x38 as a 3-pixel spread with no blur. For example,
        // #FF88C0D0 yields "0 0 0 3 #3888C0D0". A fully transparent focus color gives no ring.
        theme["FocusRingShadow"] = focusColor.A == 0
            ? new BoxShadows()
            : BoxShadows.Parse($"0 0 0 3 {Color.FromArgb(0x38, focusColor.R, focusColor.G, focusColor.B)}");

        // The indexer cannot throw, since RowDivider was ensured above. A non-brush value becomes
        // null and then transparent, which gives an empty shadow.
        var divider = theme["RowDivider"] as ISolidColorBrush;
        var dividerColor = divider?.Color ?? Colors.Transparent;
        // An inset shadow offset by -1 on y draws a one-pixel line along the bottom edge.
        theme["RowDividerShadow"] = dividerColor.A == 0
            ? new BoxShadows()
            : BoxShadows.Parse($"inset 0 -1 0 0 {dividerColor}");
    }

    /// <summary>
    /// An explicit ThemeVariant string wins, trimmed and compared ignoring case. Any other string
    /// means dark, and a non-string value is ignored. Without that key, only the theme name "light"
    /// counts as light.
    /// </summary>
    internal static bool IsLight(IDictionary<object, object> theme, string themeName)
    {
        if (theme.TryGetValue(VariantKey, out var value) && value is string s)
            return string.Equals(s.Trim(), "Light", StringComparison.OrdinalIgnoreCase);

        return string.Equals(themeName, "light", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only FormatException is caught. Other parse errors, or an invalid fallback constant,
    /// propagate to Apply.
    /// </summary>
    static BoxShadows ToShadows(object? value, string fallback)
    {
        if (value is BoxShadows shadows) return shadows;
        if (value is string s)
        {
            try { return BoxShadows.Parse(s); }
            catch (FormatException) { }
        }
        return BoxShadows.Parse(fallback);
    }
}

static class ThemeLogic
{
    /// <summary>
    /// Returns null for a blank name or a missing folder. If several files match ignoring case, the
    /// first one in enumeration order is used.
    /// </summary>
    internal static string? FindExternalThemeFile(string themesDirectory, string theme) =>
        string.IsNullOrWhiteSpace(theme) || !Directory.Exists(themesDirectory)
            ? null
            : Directory.EnumerateFiles(themesDirectory, "*.axaml")
                .FirstOrDefault(f => string.Equals(
                    Path.GetFileNameWithoutExtension(f), theme, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Built-ins come first in the given order, followed by external files sorted by path ignoring
    /// case. A file named after a built-in key is left out of the list, so that entry keeps its
    /// localized name while Apply loads the file.
    /// </summary>
    internal static IReadOnlyList<(string Key, string Name)> BuildAvailableThemes(
        IReadOnlyList<(string Key, string Name)> builtIn,
        string themesDirectory)
    {
        var list = new List<(string Key, string Name)>(builtIn);
        // Returns a copy, so callers never hold the caller-supplied built-in list itself.
        if (!Directory.Exists(themesDirectory)) return list;

        var builtInKeys = new HashSet<string>(builtIn.Select(t => t.Key),
            StringComparer.OrdinalIgnoreCase);
        foreach (var f in Directory.EnumerateFiles(themesDirectory, "*.axaml")
                                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            var name = Path.GetFileNameWithoutExtension(f);
            if (!string.IsNullOrWhiteSpace(name) && !builtInKeys.Contains(name))
                list.Add((name, name));
        }
        return list;
    }
}
