namespace Norrebex.Core.Models;


/// <summary>A one-deep, column-driven task-list sort — "<paramref name="Column"/> <paramref name="NewestFirst"/>",
/// e.g. created with newest first. None is itself a value, so dismissing the sort is just another
/// pick.</summary>
public readonly record struct TaskListSort(TaskSortColumn Column, bool NewestFirst)
{
    /// <summary>
    /// The default has Column None, the enum's first member, and NewestFirst false, so None equals
    /// default(TaskListSort).
    /// </summary>
    public static TaskListSort None => default;
    public bool IsActive => Column is not TaskSortColumn.None;

    /// <summary>The state a click on <paramref name="clicked"/> produces: a fresh pick is newest
    /// first; a repeat flips; a third click erases.</summary>
    public TaskListSort Next(TaskSortColumn clicked)
    {
        // Picking None always clears the sort, whatever the current state.
        if (clicked is TaskSortColumn.None) return None;
        // Switching to another column starts at newest first instead of keeping the old direction.
        if (Column != clicked) return new(clicked, NewestFirst: true);
        // Three clicks on Created starting from None give created_desc, then created_asc, then
        // None.
        return NewestFirst ? new(clicked, NewestFirst: false) : None;
    }

    /// <summary>The setting's stored value; None persists as nothing.</summary>
    public string? ToSetting() => (Column, NewestFirst) switch
    {
        (TaskSortColumn.Created, true) => "created_desc",
        (TaskSortColumn.Created, false) => "created_asc",
        (TaskSortColumn.Modified, true) => "modified_desc",
        (TaskSortColumn.Modified, false) => "modified_asc",
        _ => null,
    };

    /// <summary>
    /// Null, unknown or differently cased text reads back as None. An inactive sort with
    /// NewestFirst true stores null and comes back as plain None.
    /// </summary>
    public static TaskListSort FromSetting(string? value) => value switch
    {
        "created_desc" => new(TaskSortColumn.Created, NewestFirst: true),
        "created_asc" => new(TaskSortColumn.Created, NewestFirst: false),
        "modified_desc" => new(TaskSortColumn.Modified, NewestFirst: true),
        "modified_asc" => new(TaskSortColumn.Modified, NewestFirst: false),
        _ => None,
    };
}
