using System.Globalization;
using System.Text;

namespace Norrebex.Core.Services;

/// <summary>
/// Accent-folded, case-insensitive string probes shared by the task stores so
/// they decide a match identically. Folding is decomposition plus removal of the
/// nonspacing marks, followed by upper-casing.
/// </summary>
public static class TextMatch
{
    public static string Fold(string text)
    {
        // FormD splits "é" into "e" plus a combining mark, which the loop then drops. "Café" folds
        // to "CAFE".
        var decomposed = text.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        // Recomposing and upper-casing with the invariant culture gives the same result on every
        // machine.
        return sb.ToString().Normalize(NormalizationForm.FormC).ToUpperInvariant();
    }

    /// <summary>True when the already-folded <paramref name="foldedNeedle"/> occurs in <paramref name="text"/>.</summary>
    public static bool ContainsFolded(string text, string foldedNeedle) =>
        foldedNeedle.Length == 0 || (text is not null && Fold(text).Contains(foldedNeedle, StringComparison.Ordinal));
}
