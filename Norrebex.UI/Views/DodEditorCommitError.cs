namespace Norrebex.UI.Views;

/// <summary>
/// Reason the DOD editor declined to replace the in-memory graph.
/// </summary>
internal enum DodEditorCommitError
{
    /// <summary>No error — commit was applied.</summary>
    None = 0,

    /// <summary>No stage was found in the markdown.</summary>
    NoStages = 1,

    /// <summary>One or more steps could not be assigned to a stage.</summary>
    UnassignedSteps = 2,
}
