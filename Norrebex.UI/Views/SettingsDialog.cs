using System.Reflection;
using Norrebex.Core.Models;

namespace Norrebex.UI.Views;

/// <summary>The Settings modal's four combo selections as row indices.</summary>
internal readonly record struct SettingsSelectionIndices(int LanguageIndex, int ThemeIndex, int SpellCheckIndex, int FileIconsIndex);

/// <summary>What the Settings modal saves: the language, theme, spell-check and file-icon tags.</summary>
internal sealed record SettingsResult(string Language, string Theme, string SpellCheckLang, string FileIcons);

/// <summary>Pure mappings the Settings modal needs to render and to build its result.
/// A known theme key maps to its own row and any other maps to row 0.</summary>
internal static class SettingsDialogLogic
{
    /// <summary>
    /// Theme keys match case-insensitively and the first match wins. An empty list or an unknown
    /// theme gives row 0. The other three are exact, case-sensitive compares, so anything else
    /// (including "FR") selects row 0.
    /// </summary>
    internal static SettingsSelectionIndices GetSelectionIndices(AppSettings current, IReadOnlyList<string> themeKeys)
    {
        int themeIndex = 0;
        for (int i = 0; i < themeKeys.Count; i++)
        {
            if (string.Equals(themeKeys[i], current.Theme, StringComparison.OrdinalIgnoreCase))
            {
                themeIndex = i;
                break;
            }
        }

        return new SettingsSelectionIndices(
            current.Language == "fr" ? 1 : 0,
            themeIndex,
            current.SpellCheckLang == "on" ? 1 : 0,
            current.FileIcons == "norrebex" ? 1 : 0);
    }

    /// <summary>Falls back to a default value when a combo tag is null or whitespace,
    /// so an empty string never ends up in the result.</summary>
    internal static SettingsResult BuildResult(string languageTag, string themeTag, string spellCheckTag, string fileIconsTag)
        => new(
            string.IsNullOrWhiteSpace(languageTag) ? "en" : languageTag,
            string.IsNullOrWhiteSpace(themeTag) ? "dark" : themeTag,
            string.IsNullOrWhiteSpace(spellCheckTag) ? "off" : spellCheckTag,
            string.IsNullOrWhiteSpace(fileIconsTag) ? "system" : fileIconsTag);

    /// <summary>Reads the given assembly's informational version first and its
    /// <see cref="Version"/> as fallback, as a v-prefixed label with any +metadata
    /// stripped; empty when neither is available.</summary>
    internal static string GetVersionString(System.Reflection.Assembly assembly)
    {
        // A null assembly falls through both lookups and yields "".
        string? info = assembly?.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            // Drops build metadata after '+', e.g. "1.4.2+abc123" becomes "v1.4.2".
            return "v" + info.Split('+')[0];
        }

        Version? raw = assembly?.GetName().Version;
        return raw is null ? "" : $"v{raw.Major}.{raw.Minor}.{raw.Build}";
    }
}
