/*
 * Trims text typed into dialogs and turns null or blank input into null, so callers test one value
 * for absence.
 */
namespace Norrebex.UI.Views;

static class DialogInputLogic
{
    internal static string? NormalizeRequiredText(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    internal static string? NormalizeOptionalText(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }

    internal static string NormalizeEmoji(string? value, string fallback)
    {
        // Example: "  " trims to empty, so the fallback is returned.
        return NormalizeRequiredText(value) ?? fallback;
    }
}
