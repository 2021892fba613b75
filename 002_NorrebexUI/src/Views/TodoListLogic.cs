using System.Text.RegularExpressions;

namespace Norrebex.UI.Views;

/// <summary>
/// The rules of the to-do list tab, apart from its controls.
/// </summary>
internal static partial class TodoListLogic
{
    /// <summary>
    /// The item order after moving the item at <paramref name="index"/> by
    /// <paramref name="delta"/> places; null when that would leave the list.
    /// </summary>
    internal static List<int>? Move(IReadOnlyList<int> itemIds, int index, int delta)
    {
        var target = index + delta;
        if (index < 0 || index >= itemIds.Count || target < 0 || target >= itemIds.Count) return null;
        var order = itemIds.ToList();
        order.RemoveAt(index);
        order.Insert(target, itemIds[index]);
        return order;
    }

    /// <summary>
    /// Whether a note's HTML holds any text; an editor that was opened and left empty still
    /// stores its empty paragraphs.
    /// </summary>
    internal static bool HasNotes(string? html) =>
        !string.IsNullOrWhiteSpace(MarkupPattern().Replace(html ?? "", ""));

    [GeneratedRegex("<[^>]*>|&nbsp;")]
    private static partial Regex MarkupPattern();
}
