using Norrebex.Core.Models;

namespace Norrebex.Core.Services;

/// <summary>
/// Rolls child statuses up to their parent. Any orange child makes the parent
/// orange; red counts only when the last child by display order is red;
/// otherwise any green child makes it green, and white children alone leave it white.
/// </summary>
public static class StatusRollup
{
    public static NorrebexStatus Compute(IEnumerable<(NorrebexStatus Status, int DisplayOrder)> children)
    {
        var list = children.ToList();
        // A parent with no children is white.
        if (list.Count == 0) return NorrebexStatus.White;

        // Orange outranks everything, so one orange child beats a red last child.
        if (list.Any(c => c.Status == NorrebexStatus.Orange)) return NorrebexStatus.Orange;

        // The child with the highest display order decides whether the parent is red.
        if (list.MaxBy(c => c.DisplayOrder).Status == NorrebexStatus.Red) return NorrebexStatus.Red;

        // Reached only when no child is orange and the last child is not red. Red children
        // elsewhere in the list count for nothing here.
        if (list.Any(c => c.Status == NorrebexStatus.Green)) return NorrebexStatus.Green;

        return NorrebexStatus.White;
    }
}
