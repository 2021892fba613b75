namespace Norrebex.UI.Views;

/// <summary>
/// Indicator shape for the in-progress tree drag, plus an explicit
/// "no-op" so the indicator can hide when the cursor leaves a valid drop target.
/// </summary>
internal enum TreeDropKind
{
    /// <summary>No active drop — indicator is collapsed.</summary>
    None,

    /// <summary>Inserts beside the target row.</summary>
    Insert,

    /// <summary>Moves into the target folder.</summary>
    IntoFolder,

    /// <summary>Reparents the dragged item onto the target.</summary>
    ReparentOnto,
}
