namespace Norrebex.UI.Views;

/// <summary>
/// Caret disposition after an input receives focus.
/// </summary>
internal enum InputCaret
{
    /// <summary>Places the caret at the end of the text.</summary>
    End,

    /// <summary>Selects all text so the next keystroke replaces it.</summary>
    SelectAll,
}
