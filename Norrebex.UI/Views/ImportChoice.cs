namespace Norrebex.UI.Views;

/// <summary>
/// Result of the editor import picker. <see cref="Cancel"/> = nothing
/// imported. <see cref="New"/> = append every parsed root after the
/// target's existing roots. <see cref="Update"/> = overwrite
/// the target in place.
/// </summary>
internal enum ImportChoice
{
    /// <summary>Picker was cancelled — no import.</summary>
    Cancel = 0,

    /// <summary>Append every parsed root after the target's existing roots.</summary>
    New = 1,

    /// <summary>Overwrite the target in place.</summary>
    Update = 2,
}
