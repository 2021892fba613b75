namespace Norrebex.UI.Views;

/// <summary>
/// The rules of the to-do list tab, apart from its controls.
/// </summary>
internal static class TodoListLogic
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
        KanbanDodEditorLogic.MoveItem(order, index, target);
        return order;
    }
}
