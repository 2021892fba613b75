/*
 * Tests ProjectService through TestData's main and archive databases. It covers deletion,
 * archiving and restoring with children, attachments, folders and history, tasks shared through
 * branching, reparenting and ordering, and derived project status. Dapper is used only to read or
 * write Tasks rows directly when a test needs a state the service does not produce.
 */
using Dapper;
using Norrebex.Core.Models;

namespace Norrebex.Tests.Core;

public sealed class ProjectServiceTests
{
    [Fact]
    public void Deleting_a_project_takes_its_tasks_with_it()
    {
        using var data = new TestData();
        var projects = data.Projects;
        var projectId = projects.CreateProject("📦", "Doomed", null);
        var task = projects.CreateTask(projectId, "Gone with its project");

        // No other project holds the task, so deleting the project removes the task too.
        projects.DeleteProject(projectId);

        Assert.Null(projects.GetTask(task));
    }

    [Fact]
    public void Archiving_moves_a_project_with_its_tasks_to_the_archive_and_restoring_brings_it_back()
    {
        using var data = new TestData();
        var projects = data.Projects;
        var projectId = projects.CreateProject("📁", "Archived", null);
        var parent = projects.CreateTask(projectId, "Parent");
        var child = projects.CreateChildTask(parent, projectId, "Child");
        projects.AddAttachment(child, "a.txt", "text/plain", [1, 2, 3]);
        // The folder groups the parent within the project's scope, and the restore must bring it
        // back.
        projects.Folders.CreateFolder("Group", FolderScope.ForProject(projectId), null, [parent], []);
        // The change to Red is recorded so that the archived copy's computed status and its
        // history can be checked afterwards.
        projects.UpdateTask(child, "Child", null, NorrebexStatus.Red);

        projects.ArchiveProject(projectId);

        // After archiving, the project leaves the active list and its tasks can no longer be read.
        Assert.Empty(projects.GetAllProjects());
        Assert.Null(projects.GetTask(child));
        var archived = Assert.Single(projects.GetArchivedProjects());
        // The archived project keeps the red light taken from its child and carries an archive
        // date.
        Assert.Equal((true, NorrebexStatus.Red), (archived.ArchivedDate.HasValue, archived.ComputedStatus));

        projects.UnarchiveProject(projectId);

        Assert.Empty(projects.GetArchivedProjects());
        // The child returns under its parent, which is the single top-level task.
        var restored = Assert.Single(projects.GetTasksForProject(projectId));
        var restoredChild = Assert.Single(restored.Children);
        Assert.Equal([1, 2, 3], projects.GetAttachmentData(Assert.Single(restoredChild.Attachments).Id));
        Assert.Equal("Group", Assert.Single(projects.Folders.GetProjectFolders(projectId).Folders).Name);
        // Exactly one change is recorded, so archiving and restoring add no status changes of
        // their own.
        Assert.Equal(NorrebexStatus.Red, Assert.Single(projects.StatusHistory.GetChanges(child)).To);
    }

    [Fact]
    public void A_task_two_projects_share_keeps_its_live_copy_when_either_moves()
    {
        using var data = new TestData();
        var projects = data.Projects;
        var first = projects.CreateProject("📁", "First", null);
        var task = projects.CreateTask(first, "Shared");
        // Branching makes a second project that shares the task with the first.
        var second = projects.Branches.BranchTasks([task], new("🌱", "Second", ""), first);
        projects.ArchiveProject(first);
        // Set while the first project is archived, through the copy the second project still
        // holds.
        projects.SetTaskStatus(task, NorrebexStatus.Orange);

        projects.UnarchiveProject(first);
        // Restoring the first project keeps the Orange set in the meantime rather than the
        // archived copy's status, and the history still holds that one change.
        Assert.Equal([NorrebexStatus.Orange], projects.StatusHistory.GetChanges(task).Select(c => c.To));

        projects.ArchiveProject(first);
        projects.SetTaskStatus(task, NorrebexStatus.Red);
        projects.ArchiveProject(second);
        // With both projects archived after the change to Red, the archived first project's
        // snapshot reports Red, the last live state.
        Assert.Equal(NorrebexStatus.Red, projects.ComputeStatusSnapshot(first, archived: true).TaskStatus(task));
    }

    [Fact]
    public void A_deleted_tasks_note_history_goes_once_neither_database_holds_the_task()
    {
        using var data = new TestData();
        var projects = data.Projects;
        var first = projects.CreateProject("📁", "First", null);
        var task = projects.CreateTask(first, "Shared");
        var second = projects.Branches.BranchTasks([task], new("🌱", "Second", ""), first);
        data.History.SaveSnapshot("task", task, "<p>note</p>", isManualSave: true);
        projects.ArchiveProject(first);

        // The archive still holds the task through the first project, so its note history stays.
        projects.DeleteProject(second);
        Assert.Single(data.History.GetSnapshots("task", task));
        // Once the archived project is gone as well, no database holds the task and its snapshots
        // are removed.
        projects.DeleteArchivedProject(first);
        Assert.Empty(data.History.GetSnapshots("task", task));
    }

    [Fact]
    public void A_restored_task_whose_uid_another_task_took_meanwhile_comes_back_with_a_new_one()
    {
        using var data = new TestData();
        var projects = data.Projects;
        var archived = projects.CreateProject("📦", "Old", null);
        var task = projects.CreateTask(archived, "Kept");
        projects.ArchiveProject(archived);
        // Reads the archived copy's uid directly, since the service does not expose it here.
        var uid = data.Db.ArchiveConnection.ExecuteScalar<string>("SELECT uid FROM Tasks WHERE id=@task", new { task });
        // What a merge does when the package's uid is free in main.db.
        var other = projects.CreateTask(projects.CreateProject("📁", "New", null), "Took the uid");
        // Gives a task in main the same uid, so restoring meets a collision.
        data.Db.MainConnection.Execute("UPDATE Tasks SET uid=@uid WHERE id=@other", new { uid, other });

        projects.UnarchiveProject(archived);

        var restored = projects.GetTask(task)!;
        Assert.Equal("Kept", restored.Name);
        // The restore gives the task a new uid instead of failing, and keeps its name.
        Assert.NotEqual(uid, restored.Uid);
    }

    [Fact]
    public void A_blocked_dod_step_turns_the_task_orange_with_an_open_episode_and_an_older_note_reads_as_its_html()
    {
        using var data = new TestData();
        var projects = data.Projects;
        var projectId = projects.CreateProject("📁", "P", null);
        var id = projects.CreateTask(projectId, "Old");

        // The notes are saved in the JSON wrapper form, and GetTaskNotes must return its html
        // field.
        projects.UpdateTaskNotes(id, """{"content":{},"html":"<p>a <a data-task-id=\"7\">x</a></p>"}""");
        projects.UpdateDodSteps(id, """[{"label":"wait","stage":"A","state":2}]""");

        // Saving the steps alone sets the task's status and opens an episode, without any
        // UpdateTask call.
        Assert.Equal(NorrebexStatus.Orange, projects.GetTask(id)!.Status);
        Assert.Equal(NorrebexStatus.Orange, projects.StatusHistory.GetOpenEpisode(id)!.Status);
        Assert.Equal("<p>a <a data-task-id=\"7\">x</a></p>", projects.GetTaskNotes(id));
    }

    [Fact]
    public void Tasks_are_reparented_and_reordered_and_a_move_under_their_own_child_is_refused()
    {
        using var data = new TestData();
        var projects = data.Projects;
        var projectId = projects.CreateProject("📁", "P", null);
        var a = projects.CreateTask(projectId, "A");
        var b = projects.CreateTask(projectId, "B");
        var c = projects.CreateTask(projectId, "C");

        Assert.True(projects.ReparentTask(b, a, projectId));
        Assert.True(projects.ReparentTask(c, a, projectId));
        // c is now a child of a, so moving a under c would form a cycle, and the call returns
        // false.
        Assert.False(projects.ReparentTask(a, c, projectId));
        // Takes sibling ids in their new order.
        projects.ReorderChildTasks([c, b]);
        Assert.Equal([c, b], Assert.Single(projects.GetTasksForProject(projectId)).Children.Select(t => t.Id));

        // A null parent makes c a top-level task again.
        Assert.True(projects.ReparentTask(c, null, projectId));
        projects.ReorderTopLevelTasks([c, a], projectId);
        Assert.Equal([c, a], projects.GetTasksForProject(projectId).Select(t => t.Id));
    }

    [Fact]
    public void Removing_a_task_deletes_its_subtree_unless_another_project_still_holds_it()
    {
        using var data = new TestData();
        var projects = data.Projects;
        var projectId = projects.CreateProject("📁", "P", null);
        var parent = projects.CreateTask(projectId, "Parent");
        var child = projects.CreateChildTask(parent, projectId, "Child");
        var shared = projects.CreateTask(projectId, "Shared");
        var sharedChild = projects.CreateChildTask(shared, projectId, "Shared child");
        projects.AddAttachment(child, "a.bin", null, [9]);
        var other = projects.Branches.BranchTasks([shared], new("🌱", "Other", ""), projectId);

        // A subtask of a tree two projects share is deleted from both.
        projects.RemoveTaskFromProject(sharedChild, other);
        Assert.Null(projects.GetTask(sharedChild));
        // Removing the parent takes its child and the child's attachment with it.
        projects.RemoveTaskFromProject(parent, projectId);
        // Shared is removed only from P, since Other still holds it.
        projects.RemoveTaskFromProject(shared, projectId);

        Assert.Null(projects.GetTask(child));
        Assert.Empty(projects.GetTasksForProject(projectId));
        Assert.Equal(shared, Assert.Single(projects.GetTasksForProject(other)).Id);
    }

    [Fact]
    public void The_task_picker_and_the_properties_read_names_projects_and_attachments()
    {
        using var data = new TestData();
        var projects = data.Projects;
        var projectId = projects.CreateProject("📁", "Alpha", null);
        var task = projects.CreateTask(projectId, "Write");
        var child = projects.CreateChildTask(task, projectId, "Draft");
        var attachment = projects.AddAttachment(child, "a.txt", "text/plain", "hello"u8.ToArray());

        // The flat list pairs every task, children included, with its project's name.
        Assert.Equal([("Write", "Alpha"), ("Draft", "Alpha")],
            projects.GetAllTasksFlat().OrderBy(p => p.Task.Id).Select(p => (p.Task.Name, p.ProjectName)));
        // An unknown id such as 999 is left out rather than raising an error.
        Assert.Equal(new Dictionary<int, string> { [child] = "Draft" }, projects.GetTaskNames([child, 999]));
        // Labels join the project's icon and name with a space.
        Assert.Equal(["📁 Alpha"], projects.GetProjectLabelsContaining(child));
        Assert.Equal("hello"u8.ToArray(), projects.GetAttachmentData(attachment));
        Assert.Equal("a.txt", Assert.Single(projects.GetTaskInProject(child, projectId)!.Attachments).Filename);
    }

    [Fact]
    public void A_project_takes_its_light_from_its_tasks()
    {
        using var data = new TestData();
        var projects = data.Projects;
        var projectId = projects.CreateProject("📁", "P", null);
        var task = projects.CreateTask(projectId, "T");
        var child = projects.CreateChildTask(task, projectId, "C");
        // A project whose tasks have no status set yet reads white.
        Assert.Equal(NorrebexStatus.White, projects.ComputeProjectStatus(projectId));

        projects.SetTaskStatus(child, NorrebexStatus.Orange);

        // The child's orange rolls up to the project, and the per-project snapshot shows the
        // parent task orange too.
        Assert.Equal(NorrebexStatus.Orange, projects.ComputeProjectStatus(projectId));
        Assert.Equal(NorrebexStatus.Orange, projects.ComputeStatusSnapshotsByProject()[projectId].TaskStatus(task));
    }
}
