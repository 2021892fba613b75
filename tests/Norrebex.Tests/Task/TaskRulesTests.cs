/*
 * Checks the task page's decision logic directly, without a window: which tree drops are allowed,
 * how dropped files are split into note, subtasks, attachments and skips, how the new-item form
 * becomes a request, when the status signal shows, and how two notes are diffed. Only the drop
 * test needs stored data, which comes from a disposable TestData.
 */
using Norrebex.Core.Models;
using Norrebex.UI;
using Norrebex.UI.ViewModels;
using Norrebex.UI.Views;

namespace Norrebex.Tests.TaskPage;

/// <summary>
/// The rules behind the task page that refuse or decide something: drops in the tree, dropped
/// files, the new-item form and the status signal.
/// </summary>
public sealed class TaskRulesTests
{
    [Fact]
    public void TreeDrops_RefuseATaskUnderItsOwnChild_AndAFolderIntoItself()
    {
        using var data = new TestData();
        var projects = data.Projects;
        int projectId = projects.CreateProject("📁", "Drops");
        int parent = projects.CreateTask(projectId, "Parent");
        int child = projects.CreateChildTask(parent, projectId, "Child");
        int other = projects.CreateTask(projectId, "Other");
        // The folder holds only "Other". CreateFolder returns a nullable id, so .Value assumes
        // creation succeeded.
        int folderId = projects.Folders.CreateFolder("F", FolderScope.ForProject(projectId), null, [other], [])!.Value;
        // Roots are wrapped as view models. ParentOf looks an id up in them, which lets IsAllowed
        // climb a target's ancestors.
        var roots = projects.GetTasksForProject(projectId).Select(t => new TaskViewModel(t, projects)).ToList();
        var folders = projects.Folders.GetProjectFolders(projectId);
        int? ParentOf(int id) => TaskDetailTreeLogic.FindTaskById(roots, id)?.ParentTaskId;
        var dragParent = new DragPayload([roots.Single(t => t.Id == parent)], null);

        // Dropping Parent onto its own child is refused, while dropping it onto an unrelated task
        // is allowed.
        Assert.False(TaskTreeDropLogic.IsAllowed(new TreeDropTarget(TreeDropKind.ReparentOnto, TargetId: child), dragParent, folders, ParentOf));
        Assert.True(TaskTreeDropLogic.IsAllowed(new TreeDropTarget(TreeDropKind.ReparentOnto, TargetId: other), dragParent, folders, ParentOf));
        var dragFolder = new DragPayload([], folders.FoldersById[folderId]);
        // A folder dropped into itself is refused.
        Assert.False(TaskTreeDropLogic.IsAllowed(new TreeDropTarget(TreeDropKind.IntoFolder, TargetId: folderId), dragFolder, folders, ParentOf));
    }

    [Fact]
    public void DropPlan_FillsAnEmptyNote_ElseMakesSubtasks_AndSkipsWhatIsTooLarge()
    {
        var md = new DroppedFile("a.md", "# A"u8.ToArray());
        // One byte over the attachment limit, so this file can be neither attached nor used.
        var big = new DroppedFile("big.bin", new byte[TaskDetailAttachmentLogic.MaxAttachmentBytes + 1]);

        // On an empty note the markdown file fills the note as "a" (extension dropped), and the
        // oversized file is only counted as skipped.
        var onEmpty = TaskDropPlan.Decide([md, big], noteIsEmpty: true);
        Assert.Equal(("a", 0, 0, 1), (onEmpty.Note?.Name, onEmpty.Subtasks.Count, onEmpty.Attachments.Count, onEmpty.Skipped));
        Assert.Equal(Language.DropNoteFilled("a") + ", " + Language.DropFilesSkipped(1), onEmpty.Summary());

        // When the note already has text, the same markdown file becomes a subtask instead.
        var onText = TaskDropPlan.Decide([md], noteIsEmpty: false);
        Assert.Null(onText.Note);
        Assert.Single(onText.Subtasks);

        // Two markdown files become two subtasks even on an empty note. A drop where every file is
        // skipped changes nothing.
        var several = TaskDropPlan.Decide([md, md with { Name = "b.md" }], noteIsEmpty: true);
        Assert.Equal(["a", "b"], several.Subtasks.Select(s => s.Name));
        Assert.False(TaskDropPlan.Decide([big], true).ChangesAnything);
    }

    [Fact]
    public void NewItemForm_NeedsANameAndForABoardAProfile_AndKeepsTheParentOnlyUnderIt()
    {
        var parent = new NewItemParent(7, "Parent");
        // A blank name is refused, and so is a board without a profile id.
        Assert.Null(NewItemLogic.BuildRequest(NewItemKind.Task, "  ", null, false, parent, null));
        Assert.Null(NewItemLogic.BuildRequest(NewItemKind.Kanban, "Board", null, false, parent, null));
        // Name " Job " is trimmed, and the blank description becomes null. Under keeps parent 7,
        // and the profile 3 is dropped for a plain task.
        Assert.Equal(new NewItemRequest(NewItemKind.Task, "Job", null, 7, null),
            NewItemLogic.BuildRequest(NewItemKind.Task, " Job ", " ", true, parent, 3));
        // With no parent the request has none even when under is set. A board keeps description
        // "d" and profile 3.
        Assert.Equal(new NewItemRequest(NewItemKind.Kanban, "Board", "d", null, 3),
            NewItemLogic.BuildRequest(NewItemKind.Kanban, "Board", "d", true, null, 3));

        var profiles = new List<KanbanProfile> { new() { Id = 1 }, new() { Id = 2 } };
        // A known profile id is kept, and an unknown id (9) falls back to the first profile (1).
        Assert.Equal((2, 1), (NewItemLogic.SelectProfile(profiles, 2), NewItemLogic.SelectProfile(profiles, 9)));
        // An anchor at 0, left of a popup starting at 100, still gives an offset of 12.
        Assert.Equal(12, PopoverArrowLogic.Offset(anchorCenterX: 0, popupLeft: 100, width: 380));
    }

    [Fact]
    public void StatusSignal_ShowsOnABlockedLeafTaskWithoutItsKeyField_NotOnAListItem()
    {
        // An open Blocked episode with no fields filled.
        var open = new StatusEpisode(1, 5, NorrebexStatus.Blocked, DateTime.UtcNow, null, new Dictionary<string, string>(), []);
        Assert.True(StatusSignalLogic.ShouldShow(TaskType.Simple, 0, null, NorrebexStatus.Blocked, open));
        Assert.False(StatusSignalLogic.ShouldShow(TaskType.Simple, 0, TaskType.TodoList, NorrebexStatus.Blocked, open));
        Assert.False(StatusSignalLogic.ShouldShow(TaskType.Simple, 0, null, NorrebexStatus.Blocked,
            open with { Fields = new Dictionary<string, string> { [StatusEpisodeFields.WaitingFor] = "Ann" } }));
    }

    [Fact]
    public void NoteDiff_ListsRemovedBeforeAddedLines_AndGivesUpOnHugeNotes()
    {
        // "one" is kept, "two" becomes "2", and "three" is new. The removed line is listed before
        // both added lines.
        var lines = NoteDiffLogic.Compare("<p>one</p><p>two</p>", "<p>one</p><p>2</p><p>three</p>")!;
        Assert.Equal([(NoteDiffKind.Same, "one"), (NoteDiffKind.Removed, "two"), (NoteDiffKind.Added, "2"), (NoteDiffKind.Added, "three")],
            lines.Select(l => (l.Kind, l.Text)));
        // About 2100 paragraphs is enough for Compare to give up and return null rather than a
        // diff.
        string huge = string.Concat(Enumerable.Range(0, 2100).Select(i => $"<p>{i}</p>"));
        Assert.Null(NoteDiffLogic.Compare(huge, huge + "<p>x</p>"));
    }
}
