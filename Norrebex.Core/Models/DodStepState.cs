namespace Norrebex.Core.Models;

/// <summary>
/// The state of a checklist row.
/// </summary>
public enum DodStepState
{
    /// <summary>
    /// Values are explicit because they may be stored as numbers.
    /// </summary>
    Undone = 0,
    Done = 1,
    Blocked = 2,
    Canceled = 3,
}
