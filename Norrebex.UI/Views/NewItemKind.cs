namespace Norrebex.UI.Views;

/// <summary>
/// Three-way New Item picker.
/// </summary>
internal enum NewItemKind
{
    /// <summary>Create a new task.</summary>
    Task = 0,

    /// <summary>Create a new todo list.</summary>
    TodoList = 1,

    /// <summary>Create a new kanban item.</summary>
    Kanban = 2,
}
