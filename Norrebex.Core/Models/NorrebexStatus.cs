namespace Norrebex.Core.Models;

/// <summary>
/// The light of a task or project, stored as an integer. The screens name the same four values in
/// several vocabularies (plain colours, work states, DoD states); those names are same-value
/// aliases, so no stored number or caller has to change.
/// </summary>
public enum NorrebexStatus
{
    White = 0,
    Green = 1,
    Orange = 2,
    Red = 3,

    None = White,
    Info = White,
    Normal = White,
    Grey = White,

    Idle = Green,
    Running = Green,
    Done = Green,
    NTR = Green,

    Working = Orange,
    Blocked = Orange,
    Yellow = Orange,

    Problem = Red,
    CalledOff = Red,
    Stopped = Red,
}
