using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Norrebex.Core.Services;
using Norrebex.UI;
using Norrebex.UI.ViewModels;
using Norrebex.UI.Views;

namespace Norrebex.Tests.TaskPage;

/// <summary>
/// A fresh project opened in a new main window, and the task page the window shows for it.
/// </summary>
internal sealed class TaskPage
{
    private TaskPage(MainWindow main, int projectId)
    {
        Main = main;
        ProjectId = projectId;
    }

    internal MainWindow Main { get; }
    internal int ProjectId { get; }
    internal static ProjectService Projects => App.ProjectService!;
    internal TaskDetailView View => Assert.IsType<TaskDetailView>(Main.RightContent.Content);

    /// <summary>Creates a project, lets <paramref name="seed"/> fill it (returning the task to
    /// open, or null), and opens it the way the window opens a place.</summary>
    internal static TaskPage Open(Func<ProjectService, int, int?> seed, string? tab = null)
    {
        var main = TestApp.OpenMainWindow();
        int projectId = Projects.CreateProject("🧪", "Tasks " + Guid.NewGuid().ToString("N")[..8]);
        int? taskId = seed(Projects, projectId);
        Assert.IsType<MainViewModel>(main.DataContext).LoadProjects();
        main.NavigateToHistoryEntry((projectId, taskId, tab));
        Dispatcher.UIThread.RunJobs();
        return new TaskPage(main, projectId);
    }

    /// <summary>The rows the tree shows: a task's name, or a folder's name in brackets.</summary>
    internal List<string> Rows() => View.TasksStack.Children.OfType<Border>()
        .Select(r => r.Tag switch
        {
            TaskViewModel t => t.Name,
            Norrebex.Core.Models.Folder f => $"[{f.Name}]",
            _ => "?",
        }).ToList();

    internal Border Row(string name) => View.TasksStack.Children.OfType<Border>()
        .First(r => r.Tag is TaskViewModel t && t.Name == name || r.Tag is Norrebex.Core.Models.Folder f && f.Name == name);

    internal static void Click(Control control)
    {
        control.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>A left click with the pointer, at a few pixels into <paramref name="target"/>.</summary>
    internal void ClickAt(Control target, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        Main.UpdateLayout();
        var point = target.TranslatePoint(new Point(3, 6), Main)!.Value;
        Main.MouseDown(point, MouseButton.Left, modifiers);
        Main.MouseUp(point, MouseButton.Left, modifiers);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Opens the row's context menu and clicks the entry with this header.</summary>
    internal void Menu(string row, string header)
    {
        var target = Row(row);
        Main.UpdateLayout();
        var point = target.TranslatePoint(new Point(3, 6), Main)!.Value;
        Main.MouseDown(point, MouseButton.Right);
        Main.MouseUp(point, MouseButton.Right);
        Dispatcher.UIThread.RunJobs();
        var menu = target.ContextMenu!;
        var item = menu.Items.OfType<MenuItem>().First(i => Equals(i.Header, header));
        menu.Close();
        Click(item);
    }

    internal T Overlay<T>() where T : Control => Assert.IsType<T>(Main.OverlayContent.Content);
}
