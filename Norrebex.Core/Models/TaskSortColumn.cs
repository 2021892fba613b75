namespace Norrebex.Core.Models;

/// <summary>Which of a task's stamps a one-deep column sort orders by; <see cref="None"/> is the
/// unsorted state.</summary>
public enum TaskSortColumn
{
    /// <summary>
    /// Values are explicit so stored settings keep their meaning.
    /// </summary>
    None = 0,
    Created = 1,
    Modified = 2,
}

public enum TaskType
{
    Simple = 0,
    Kanban = 1,
    Card = 2,
    TodoList = 3,
}
