using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Norrebex.Core.Models;
using Norrebex.UI;
using Norrebex.UI.Views;

namespace Norrebex.Tests.Kanban;

public sealed class TodoListViewTests
{
    [AvaloniaFact]
    public void Items_are_added_ticked_moved_deleted_and_opened_when_they_have_notes()
    {
        using var data = new TestData();
        var projects = data.Projects;
        var projectId = projects.CreateProject("📁", "Home");
        var listId = projects.CreateTodoList(projectId, null, "Groceries");
        var view = new TodoListView();
        var changes = 0;
        var opened = new List<int>();
        view.ItemsChanged += (_, _) => changes++;
        view.NavigateToItem += (_, id) => opened.Add(id);
        view.Load(projects.GetTaskInProject(listId, projectId)!, projects);
        List<Norrebex.Core.Models.Task> Items() => projects.GetTaskInProject(listId, projectId)!.Children;
        // ElementAt(row) counts only the buttons with that tooltip, in logical-tree order, so row
        // 1 of the delete buttons belongs to the second item.
        Button ButtonOf(int row, string tip) => view.GetLogicalDescendants().OfType<Button>()
            .Where(b => (string?)ToolTip.GetTip(b) == tip).ElementAt(row);
        void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        view.AddItem("Bread");
        view.AddItem("Milk");
        view.GetLogicalDescendants().OfType<CheckBox>().First().IsChecked = true;
        Assert.Equal(NorrebexStatus.Done, Items()[0].Status);

        Click(ButtonOf(0, Language.TodoListMoveDown));
        Assert.Equal(["Milk", "Bread"], Items().Select(i => i.Name));

        Click(ButtonOf(1, Language.TodoListDeleteItem));
        var milk = Assert.Single(Items());
        Assert.False(ButtonOf(0, Language.TodoListHasNotes).IsVisible);

        projects.UpdateTaskNotes(milk.Id, """{"content":"","html":"<p>Oat milk</p>"}""");
        // The notes were written outside the view, so it is loaded again; before this its notes
        // button was hidden.
        view.Load(projects.GetTaskInProject(listId, projectId)!, projects);
        Click(ButtonOf(0, Language.TodoListHasNotes));
        Assert.Equal([milk.Id], opened);
        // Five changes: two adds, the tick, the move and the delete. The note written through the
        // store and the notes click add none.
        Assert.Equal(5, changes);
    }
}
