/*
 * Bundles kanban board figures into one immutable value, with a default for a board without cards.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Norrebex.UI.Views;

internal readonly record struct KanbanKpis(
    bool HasCards,
    int Throughput,
    double AverageCycleDays,
    int NorrebexCount)
{
    /// <summary>
    /// A false HasCards lets callers tell a board with no cards from one whose figures are zero.
    /// </summary>
    internal static KanbanKpis Empty => new(false, 0, 0d, 0);
}
