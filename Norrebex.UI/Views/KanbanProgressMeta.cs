using Norrebex.Core.Models;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace Norrebex.UI.Views;

/// <summary>The grid-meta counts the Kanban card's compact grid surfaces.</summary>
internal readonly record struct KanbanProgressMeta(int DoneCount, int ActiveCount, int AgeDays)
{
    /// <summary>
    /// For example, 3 and 5 read "3/5".
    /// </summary>
    internal string CountText => $"{DoneCount}/{ActiveCount}";

    /// <summary>The age as its own meta token.</summary>
    internal string AgeText => Language.KanbanAgeDays(AgeDays);
}

/// <summary>The one frame a Done card's tinted cell draws from.</summary>
internal readonly record struct KanbanProgressSegment(DodStepState State, bool IsFrontier)
{
    /// <summary>
    /// Only the frontier segment is faded, to 0.45. Every other segment draws fully opaque.
    /// </summary>
    internal double Opacity => IsFrontier ? 0.45 : 1;
}
