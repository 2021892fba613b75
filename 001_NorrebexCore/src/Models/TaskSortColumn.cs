namespace Norrebex.Core.Models;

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
