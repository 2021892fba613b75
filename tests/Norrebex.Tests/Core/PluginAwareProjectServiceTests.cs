/*
 * Checks that PluginAwareProjectService raises one event on its NorrebexEventBus for each change
 * made through it, in the order the changes happen.
 */
using Norrebex.Core.Models;
using Norrebex.Plugins;
using Norrebex.UI.Services;

namespace Norrebex.Tests.Core;

public sealed class PluginAwareProjectServiceTests
{
    [Fact]
    public void Each_change_raises_its_event_and_a_status_change_the_project_status_event()
    {
        using var data = new TestData();
        var bus = new NorrebexEventBus();
        // Built from the test's own connections and history, with the bus the test subscribes to.
        var projects = new PluginAwareProjectService(data.Db.MainConnection, data.Db.ArchiveConnection, bus, data.History);
        var seen = new List<string>();
        bus.ProjectCreated += (_, e) => seen.Add($"project created {e.ProjectId}");
        bus.TaskCreated += (_, e) => seen.Add($"task created {e.TaskId} in {e.ProjectId}");
        bus.TaskNotesChanged += (_, e) => seen.Add($"notes {e.TaskId}");
        bus.TaskStatusChanged += (_, e) => seen.Add($"task {e.TaskId} {(int)e.OldStatus}->{(int)e.NewStatus}");
        bus.ProjectStatusChanged += (_, e) => seen.Add($"project {e.ProjectId} {(int)e.OldStatus}->{(int)e.NewStatus}");
        bus.ProjectArchived += (_, e) => seen.Add($"archived {e.ProjectId}");

        var projectId = projects.CreateProject("📁", "P", null);
        var task = projects.CreateTask(projectId, "T");
        projects.UpdateTaskNotes(task, "<p>n</p>");
        projects.UpdateTask(task, "T", null, NorrebexStatus.Red);
        projects.ArchiveProject(projectId);

        // The one UpdateTask to Red yields the task event and then the project event. Each shows
        // the integer casts of the old status and Red, because the project's only task turned red.
        Assert.Equal([
            $"project created {projectId}", $"task created {task} in {projectId}", $"notes {task}",
            $"task {task} 0->3", $"project {projectId} 0->3", $"archived {projectId}",
        ], seen);
    }
}
