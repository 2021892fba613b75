namespace Norrebex.Core.Models;

/// <summary>
/// The kind of a link.
/// </summary>
public static class LinkKind
{
    /// <summary>
    /// Stored as a plain string, so changing the text breaks links already saved.
    /// </summary>
    public const string Branch = "branch";
}

/// <summary>
/// <c>task</c> for a task-level link and <c>subtask</c> for one recorded inside a subtask.
/// </summary>
public static class LinkSourceType
{
    /// <summary>
    /// These strings are stored with links; renaming them breaks lookups of existing rows.
    /// </summary>
    public const string Task = "task";
    public const string Subtask = "subtask";
}
