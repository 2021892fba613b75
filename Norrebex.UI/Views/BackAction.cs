namespace Norrebex.UI.Views;

/// <summary>
/// Hierarchical destination for the breadcrumb back button and Escape accelerator.
/// </summary>
internal enum BackAction
{
    /// <summary>No parent to go back to.</summary>
    None,
    /// <summary>Back to the project's History panel.</summary>
    History,
    /// <summary>Close the open archived project.</summary>
    CloseArchivedProject,
    /// <summary>Leave the archive.</summary>
    LeaveArchive,
}
