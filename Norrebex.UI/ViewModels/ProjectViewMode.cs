namespace Norrebex.UI.ViewModels;

/// <summary>
/// Display-mode toggle for the Active Projects page.
/// </summary>
public enum ProjectViewMode
{
    /// <summary>
    /// Icon, title, meta line and description.
    /// </summary>
    Detail,

    /// <summary>
    /// File-explorer-style icon grid.
    /// </summary>
    Icon,

    /// <summary>
    /// Title and meta line only.
    /// </summary>
    Title,
}
