/*
 * Exercises the task page end to end in a headless main window. Each test calls TaskPage.Open with
 * a seeding callback that receives the project service and the new project's id and returns the
 * task to select, optionally naming the tab to show. The test then acts through clicks, row menus,
 * overlay dialogs, pointer gestures and editor JSON messages. It checks both the rendered rows and
 * the stored data through TaskPage.Projects, and ends by closing page.Main. Where an action
 * finishes through queued UI work, Dispatcher.UIThread.RunJobs flushes it before the asserts.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using Norrebex.Core.Models;
using Norrebex.Core.Services;
using Norrebex.UI;
using Norrebex.UI.Views;

namespace Norrebex.Tests.TaskPage;

/// <summary>
/// The task page's jobs as a user does them in the main window: the tree, its rows and menus,
/// the new-item popover, the tabs, attachments and dropped files.
/// </summary>
public sealed class TaskPageTests
{
    /// <summary>Creates the top-level tasks in order; returns the last one's id.</summary>
    private static int Seed(ProjectService p, int projectId, params string[] names) =>
        names.Select(n => p.CreateTask(projectId, n)).ToList()[^1];

    [AvaloniaFact]
    public void OpeningAProject_ShowsTheTreeTabsBreadcrumbAndNoteOfTheChosenTask()
    {
        // The closure assigns this while Open runs the seeding callback, so it holds the selected
        // task's id by the time the asserts run.
        int second = 0;
        var page = TaskPage.Open((p, id) => second = Seed(p, id, "First", "Second"));
        var view = page.View;

        // With no tab named, the page opens on "notes" for the task the callback returned.
        Assert.Equal((page.ProjectId, (int?)second, "notes"), page.Main.CurrentNavPosition);
        Assert.True(view.NotesPanel.IsVisible);
        // The one shared editor is moved into this page's EditorHost rather than a new editor
        // being created.
        Assert.Same(view.EditorHost, App.SharedEditor!.Parent);
        Assert.Contains("Second", page.Main.MillerBarPanel.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
        // Opening a task also stores it in settings as the last project and task.
        Assert.Equal((page.ProjectId, second), (App.SettingsService!.Load().LastProjectId, App.SettingsService.Load().LastTaskId));

        // The tree rows appear only on the children ("tasks") tab.
        TaskPage.Click(view.ChildrenTabBtn);
        Assert.Equal("tasks", view.ActiveTab);
        Assert.Equal(["First", "Second"], page.Rows());
        page.Main.Close();
    }

    [AvaloniaFact]
    public void AProjectWithoutTasks_GetsItsFirstTask()
    {
        // A callback that returns null selects no task, and the page then creates one task with
        // the default name.
        var page = TaskPage.Open((_, _) => null, "tasks");
        Assert.Equal([Language.DefaultTaskName], page.Rows());
        page.Main.Close();
    }

    /// <summary>
    /// Opens the new-item popover from NewTaskBtn and fills it the way a user would. Single() fails
    /// if zero or several popovers are open. The under flag places the item below the current task.
    /// The another flag keeps the popover open after Create.
    /// </summary>
    private static void CreateItem(TaskPage page, NewItemKind kind, string name, bool under = false, bool another = false)
    {
        TaskPage.Click(page.View.NewTaskBtn);
        var popover = page.Main.PopupCanvas.Children.OfType<NewItemPopover>().Single();
        popover.SetKind(kind);
        popover.NameBox.Text = name;
        popover.ChooseUnder(under);
        popover.AddAnotherCheck.IsChecked = another;
        TaskPage.Click(popover.CreateBtn);
    }

    [AvaloniaFact]
    public void NewItem_AddsTasksAListAndABoard_AtTheEndOrUnderTheCurrentTask()
    {
        var page = TaskPage.Open((p, id) => Seed(p, id, "Parent"));
        // A Kanban item needs a profile (see NewItemLogic.BuildRequest in the rules tests), so one
        // is created with a random suffix to keep its name unique.
        App.KanbanProfileService!.Create("Flow " + Guid.NewGuid().ToString("N")[..6], "", ["To do", "Done"], []);

        // "Parent" is current, so with under set, "Child" becomes its child rather than a root.
        CreateItem(page, NewItemKind.Task, "Child", under: true);
        CreateItem(page, NewItemKind.Task, "Loose", another: true);
        // "Loose" was created with another checked, so the same popover is still open for a second
        // name. HidePopup then closes it, so the next CreateItem finds exactly one popover.
        var popover = page.Main.PopupCanvas.Children.OfType<NewItemPopover>().Single();
        popover.NameBox.Text = "Loose too";
        TaskPage.Click(popover.CreateBtn);
        page.Main.HidePopup(popover);
        CreateItem(page, NewItemKind.TodoList, "Chores");
        CreateItem(page, NewItemKind.Kanban, "Board");

        var roots = TaskPage.Projects.GetTasksForProject(page.ProjectId);
        // Roots keep creation order, because items created without under go to the end of the top
        // level.
        Assert.Equal(["Parent", "Loose", "Loose too", "Chores", "Board"], roots.Select(t => t.Name));
        Assert.Equal(["Child"], roots[0].Children.Select(c => c.Name));
        Assert.Equal([TaskType.TodoList, TaskType.Kanban], roots.Skip(3).Select(t => t.TaskType));
        // The last item created becomes the current task, and a board opens its kanban tab.
        Assert.Equal("Board", page.View.CurrentTaskId is int id ? TaskPage.Projects.GetTask(id)!.Name : null);
        Assert.Equal("kanban", page.View.ActiveTab);
        page.Main.Close();
    }

    [AvaloniaFact]
    public void OpeningAFoldedTask_ShowsItsChildren_AndTheChevronFoldsThemAgain()
    {
        int parent = 0;
        var page = TaskPage.Open((p, id) =>
        {
            parent = p.CreateTask(id, "Parent");
            p.CreateChildTask(parent, id, "Kid");
            // "Parent" is stored folded before the page opens, so "Kid" starts hidden.
            p.SetTaskCollapsed(parent, true);
            return p.CreateTask(id, "Other");
        }, "tasks");
        Assert.Equal(["Parent", "Other"], page.Rows());

        // Clicking a folded row opens that task on its notes tab. Back on the tasks tab it shows
        // unfolded.
        page.ClickAt(page.Row("Parent"));
        Assert.Equal((parent, "notes"), (page.View.CurrentTaskId, page.View.ActiveTab));
        TaskPage.Click(page.View.ChildrenTabBtn);
        Assert.Equal(["Parent", "Kid", "Other"], page.Rows());

        // Reaches the chevron by position: the row's Grid, then its first child panel, then that
        // panel's first child. A change to the row layout breaks this path.
        var chevron = ((Panel)((Grid)page.Row("Parent").Child!).Children[0]).Children[0];
        page.ClickAt(chevron);
        Assert.Equal(["Parent", "Other"], page.Rows());
        // Folding by chevron is persisted, not only shown.
        Assert.True(TaskPage.Projects.GetTask(parent)!.IsCollapsed);
        page.Main.Close();
    }

    [AvaloniaFact]
    public void FilterAndBothSorts_ChangeTheTree()
    {
        var page = TaskPage.Open((p, id) =>
        {
            int alpha = p.CreateTask(id, "Alpha");
            int beta = p.CreateTask(id, "Beta");
            // Timestamps are written straight into the Tasks table so the two sorts disagree:
            // Alpha was created before Beta but last updated after it.
            using var db = App.OpenWorkerMainConnection();
            foreach (var (task, created, modified) in new[] { (alpha, "2020-01-01", "2025-01-01"), (beta, "2021-01-01", "2022-01-01") })
            {
                using var cmd = new SqliteCommand("UPDATE Tasks SET created_date=$c, last_update=$m WHERE id=$id", db);
                cmd.Parameters.AddWithValue("$c", created + " 10:00:00");
                cmd.Parameters.AddWithValue("$m", modified + " 10:00:00");
                cmd.Parameters.AddWithValue("$id", task);
                cmd.ExecuteNonQuery();
            }
            return alpha;
        }, "tasks");
        var view = page.View;
        Assert.Equal(["Alpha", "Beta"], page.Rows());

        TaskPage.Click(view.SortCreatedBtn);
        // The first click on created sorts newest first, so Beta leads and the down icon shows.
        Assert.Equal(["Beta", "Alpha"], page.Rows());
        Assert.True(view.SortCreatedDownIcon.IsVisible);
        TaskPage.Click(view.SortModifiedBtn);
        // The first click on modified also sorts newest first, so Alpha leads. The second click
        // below reverses the order.
        Assert.Equal(["Alpha", "Beta"], page.Rows());
        TaskPage.Click(view.SortModifiedBtn);
        Assert.Equal(["Beta", "Alpha"], page.Rows());

        // Matching ignores case, since "alp" finds "Alpha".
        view.TaskFilterBox.Text = "alp";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(["Alpha"], page.Rows());
        view.TaskFilterBox.Text = "nothing like it";
        Dispatcher.UIThread.RunJobs();
        // A filter that matches nothing leaves no rows and shows the empty-filter text instead.
        Assert.Empty(page.Rows());
        Assert.True(view.TaskFilterEmptyText.IsVisible);
        page.Main.Close();
    }

    [AvaloniaFact]
    public void Delete_AsksFirst_AndCallsOutTheProjectsLastTask()
    {
        int keep = 0, drop = 0;
        var page = TaskPage.Open((p, id) => { keep = p.CreateTask(id, "Keep"); return drop = p.CreateTask(id, "Drop"); }, "tasks");

        // Menu picks a row's context-menu entry by its label. Delete always asks first, naming the
        // task in quotes.
        page.Menu("Drop", Language.DeleteTask);
        var ask = page.Overlay<ConfirmDialog>();
        Assert.Equal(Language.DeleteTask + " \"Drop\"?", ask.MessageText.Text);
        TaskPage.Click(ask.CancelBtn);
        // Cancelling leaves the stored task in place.
        Assert.NotNull(TaskPage.Projects.GetTask(drop));

        page.Menu("Drop", Language.DeleteTask);
        TaskPage.Click(page.Overlay<ConfirmDialog>().ConfirmBtn);
        Assert.Null(TaskPage.Projects.GetTask(drop));
        Assert.Equal(["Keep"], page.Rows());

        page.Menu("Keep", Language.DeleteTask);
        // Deleting a project's only task shows a different warning. After confirmation a
        // default-named task takes its place.
        Assert.Equal(Language.ConfirmDeleteLastTask, page.Overlay<ConfirmDialog>().MessageText.Text);
        TaskPage.Click(page.Overlay<ConfirmDialog>().ConfirmBtn);
        Assert.Null(TaskPage.Projects.GetTask(keep));
        Assert.Equal([Language.DefaultTaskName], page.Rows());
        page.Main.Close();
    }

    [AvaloniaFact]
    public void Folders_MoveIntoANewOne_Rename_Collapse_Ungroup()
    {
        int a = 0;
        var page = TaskPage.Open((p, id) => { a = p.CreateTask(id, "A"); return Seed(p, id, "B"); }, "tasks");

        page.Menu("A", Language.MenuMoveToFolder);
        // The dialog's completion callback is invoked directly with a result naming a new folder
        // "Box". Rows list a folder as its bracketed name above its members.
        page.Overlay<MoveToFolderDialog>().OnComplete!(new MoveToFolderResult(null, "Box", null));
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(["[Box]", "A", "B"], page.Rows());

        page.Menu("Box", Language.MenuRenameFolder);
        page.Overlay<TextInputDialog>().OnComplete!("Crate");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(["[Crate]", "A", "B"], page.Rows());

        // Clicking a folder row folds it, hiding A. The next lines show the folded state is stored
        // with the folder.
        page.ClickAt(page.Row("Crate"));
        Assert.Equal(["[Crate]", "B"], page.Rows());
        var folders = TaskPage.Projects.Folders.GetProjectFolders(page.ProjectId);
        Assert.True(folders.Folders.Single().IsCollapsed);

        page.Menu("Crate", Language.MenuUngroupFolder);
        // Ungrouping removes the folder and leaves A outside any folder.
        Assert.Equal(["A", "B"], page.Rows());
        Assert.Null(TaskPage.Projects.Folders.GetProjectFolders(page.ProjectId).FolderOf(a));
        page.Main.Close();
    }

    [AvaloniaFact]
    public void DraggingARowOntoAnother_PutsItUnderThatTask()
    {
        int b = 0;
        var page = TaskPage.Open((p, id) => { p.CreateTask(id, "A"); return b = p.CreateTask(id, "B"); }, "tasks");
        var main = page.Main;
        // The layout pass gives rows real bounds before points are translated into window
        // coordinates.
        main.UpdateLayout();
        var from = page.Row("B").TranslatePoint(new Avalonia.Point(30, 6), main)!.Value;
        var target = page.Row("A");
        // Aims at the vertical middle of row A, the spot this test relies on for a drop onto the
        // task.
        var onto = target.TranslatePoint(new Avalonia.Point(30, target.Bounds.Height / 2), main)!.Value;

        main.MouseDown(from, MouseButton.Left);
        // A first short move starts the gesture before the pointer travels to A.
        main.MouseMove(from.WithY(from.Y - 10), RawInputModifiers.LeftMouseButton);
        main.MouseMove(onto, RawInputModifiers.LeftMouseButton);
        main.MouseUp(onto, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();

        // Single() also proves B left the top level.
        var a = TaskPage.Projects.GetTasksForProject(page.ProjectId).Single();
        Assert.Equal(["B"], a.Children.Select(c => c.Name));
        Assert.Equal(["A", "B"], page.Rows());
        page.Main.Close();
    }

    [AvaloniaFact]
    public void Properties_SaveTheWaitingFor_AndAFollowUpIsRecorded()
    {
        int task = 0;
        var page = TaskPage.Open((p, id) =>
        {
            task = p.CreateTask(id, "Waiting");
            // A blocked status gives the task an open status episode for the properties dialog to
            // write into.
            p.SetTaskStatus(task, NorrebexStatus.Blocked);
            return task;
        }, "tasks");

        page.Menu("Waiting", Language.MenuTaskProperties);
        var dialog = page.Overlay<TaskPropertiesDialog>();
        dialog.WaitingForBox.Text = "the vendor";
        TaskPage.Click(dialog.SaveBtn);
        // Saving closes the overlay.
        Assert.False(page.Main.OverlayHost.IsVisible);
        Assert.Equal("the vendor", TaskPage.Projects.StatusHistory.GetOpenEpisode(task)!.Field(StatusEpisodeFields.WaitingFor));

        page.Menu("Waiting", Language.MenuFollowedUpToday);
        // The follow-up is recorded on the same open episode.
        Assert.Single(TaskPage.Projects.StatusHistory.GetOpenEpisode(task)!.FollowUps);
        page.Main.Close();
    }

    [AvaloniaFact]
    public void TheRowsDot_SetsTheStatusThroughThePicker_WithItsHistory()
    {
        int task = 0;
        var page = TaskPage.Open((p, id) => task = Seed(p, id, "Plain"), "tasks");
        // The first ellipse in the row is taken as its status dot.
        Avalonia.Controls.Shapes.Ellipse Dot() =>
            page.Row("Plain").GetLogicalDescendants().OfType<Avalonia.Controls.Shapes.Ellipse>().First();
        // Each call clicks the dot and expects the picker as the window's only owned window.
        StatusPickerDialog Picker()
        {
            page.ClickAt(Dot());
            return Assert.IsType<StatusPickerDialog>(Assert.Single(page.Main.OwnedWindows));
        }
        void Choose(int button) => TaskPage.Click(Picker().GetLogicalDescendants().OfType<Button>().ElementAt(button));

        // Closing the picker without a choice leaves the status at None with no history entry.
        Picker().Close();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(NorrebexStatus.None, TaskPage.Projects.GetTask(task)!.Status);
        Assert.Empty(TaskPage.Projects.StatusHistory.GetChanges(task));

        // Button 2 sets Orange, which is recorded as one change. The dot is repainted with the
        // exact theme brush for that status.
        Choose(2);
        Assert.Equal(NorrebexStatus.Orange, TaskPage.Projects.GetTask(task)!.Status);
        Assert.Single(TaskPage.Projects.StatusHistory.GetChanges(task));
        Assert.Same(AppTheme.Brush(NorrebexStatus.Orange.ToDotKey()), Dot().Fill);
        // The status change opened an episode, so a follow-up can be recorded on a task that was
        // never blocked.
        page.Menu("Plain", Language.MenuFollowedUpToday);
        Assert.Single(TaskPage.Projects.StatusHistory.GetOpenEpisode(task)!.FollowUps);

        // Button 0 returns the task to None.
        Choose(0);
        Assert.Equal(NorrebexStatus.None, TaskPage.Projects.GetTask(task)!.Status);
        page.Main.Close();
    }

    [AvaloniaFact]
    public void BranchIntoProject_OpensTheNewProject_WithALinkBack_AndABadgeOnTheSource()
    {
        var page = TaskPage.Open((p, id) => Seed(p, id, "Source"), "tasks");
        int source = page.ProjectId;
        string name = "Branch " + Guid.NewGuid().ToString("N")[..6];

        page.Menu("Source", Language.MenuBranchIntoProject);
        // The completion callback is invoked directly, with an empty third argument.
        page.Overlay<BranchDialog>().OnComplete!(new BranchRequest("🌿", name, ""));
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(name, TaskPage.Projects.GetProject(page.Main.CurrentNavPosition.ProjectId)!.Name);
        // The new project's breadcrumb carries a link back naming the source task.
        Assert.Contains(page.Main.MillerBarPanel.GetLogicalDescendants().OfType<TextBlock>(),
            t => t.Text?.Contains("Source") == true);

        // Navigating back to the source project shows exactly one branch badge on the source row.
        page.Main.NavigateToHistoryEntry((source, null, "tasks"));
        Dispatcher.UIThread.RunJobs();
        Assert.Single(page.Row("Source").GetLogicalDescendants().OfType<BranchBadge>());
        page.Main.Close();
    }

    [AvaloniaFact]
    public async System.Threading.Tasks.Task AttachingAFile_ListsItInTheFilesTab()
    {
        int task = 0;
        var page = TaskPage.Open((p, id) => task = Seed(p, id, "Doc"), "files");

        // AttachAsync reports success with true. The file then shows in the files tab and is
        // stored on the task.
        Assert.True(await page.View.AttachAsync(task, "notes.txt", new MemoryStream("hello"u8.ToArray())));

        Assert.Contains(page.View.FilesStack.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "notes.txt");
        Assert.Equal("notes.txt", TaskPage.Projects.GetTask(task)!.Attachments.Single().Filename);
        page.Main.Close();
    }

    [AvaloniaFact]
    public async System.Threading.Tasks.Task FilesDroppedOnTheEditor_FillTheNoteAndAttachTheRest()
    {
        int task = 0;
        var page = TaskPage.Open((p, id) => task = Seed(p, id, "Target"));
        // Builds one file entry as the editor sends it: a name plus the content in Base64.
        string File(string name, string text) =>
            $"{{\"name\":\"{name}\",\"data\":\"{Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text))}\"}}";

        await App.SharedEditor!.HandleMessageAsync(
            $"{{\"type\":\"files-dropped\",\"noteId\":{task},\"files\":[{File("plan.md", "# Plan")},{File("data.csv", "a,b")}]}}");
        Dispatcher.UIThread.RunJobs();

        Assert.Contains("Plan", TaskPage.Projects.GetTaskNotes(task));
        Assert.Equal(["data.csv"], TaskPage.Projects.GetTask(task)!.Attachments.Select(f => f.Filename));
        Assert.Contains(page.Main.PopupCanvas.GetLogicalDescendants().OfType<TextBlock>(),
            t => t.Text == Language.DropNoteFilled("plan") + ", " + Language.DropFilesAttached(1));
        page.Main.Close();
    }

    [AvaloniaFact]
    public void MarkdownFilesDroppedOnTheList_BecomeTasks()
    {
        var page = TaskPage.Open((p, id) => Seed(p, id, "Existing"), "tasks");
        var dir = Directory.CreateTempSubdirectory("norrebex-drop").FullName;
        var md = Path.Combine(dir, "Imported.md");
        System.IO.File.WriteAllText(md, "Some *text*");
        var txt = Path.Combine(dir, "skip.txt");
        System.IO.File.WriteAllText(txt, "no");

        // Only the markdown file becomes a task, and the summary counts the one import and the one
        // other file. With stackY 0 the new task lands above "Existing".
        page.View.ImportMarkdownFiles([md, txt], stackY: 0);

        Assert.Equal(["Imported", "Existing"], page.Rows());
        Assert.Contains(page.Main.PopupCanvas.GetLogicalDescendants().OfType<TextBlock>(),
            t => t.Text == TaskListFileDrop.Summary(1, 1));
        page.Main.Close();
    }

    [AvaloniaFact]
    public async System.Threading.Tasks.Task InlineSearch_ShowsTheCountThePageReports_AndSteps()
    {
        var page = TaskPage.Open((p, id) => Seed(p, id, "Note"));
        var view = page.View;

        view.OpenInlineSearch(replace: false);
        view.InlineSearchInput.Text = "plan";
        // The editor reports the match count. The bar shows the first match as "1 / 3", and Next
        // steps to "2 / 3".
        await App.SharedEditor!.HandleMessageAsync("{\"type\":\"match-count\",\"count\":3}");
        Assert.True(view.InlineSearchBar.IsVisible);
        Assert.Equal("1 / 3", view.InlineSearchCount.Text);

        TaskPage.Click(view.InlineSearchNext);
        Assert.Equal("2 / 3", view.InlineSearchCount.Text);
        // An error report shows the no-results text and disables Replace all.
        await App.SharedEditor.HandleMessageAsync("{\"type\":\"match-count\",\"count\":0,\"error\":true}");
        Assert.Equal(Language.SearchNoResults, view.InlineSearchCount.Text);
        Assert.False(view.InlineReplaceAllButton.IsEnabled);
        page.Main.Close();
    }

    [AvaloniaFact]
    public async System.Threading.Tasks.Task CtrlH_TheKeysThePagePassesOn_GoIntoTheFindBox_AndEscapeClosesIt()
    {
        var page = TaskPage.Open((p, id) => Seed(p, id, "Note"));
        var editor = App.SharedEditor!;

        // The editor asks for the replace row, then passes keys on one by one. Each key is typed
        // into the find box, and Escape closes the whole bar.
        await editor.HandleMessageAsync("{\"type\":\"open-inline-replace\"}");
        foreach (var key in new[] { "a", "p", "p", "l", "e" })
            await editor.HandleMessageAsync($"{{\"type\":\"key\",\"key\":\"{key}\"}}");
        Assert.True(page.View.InlineReplaceRow.IsVisible);
        Assert.Equal("apple", page.View.InlineSearchInput.Text);

        await editor.HandleMessageAsync("{\"type\":\"key\",\"key\":\"Escape\"}");
        Assert.False(page.View.InlineSearchBar.IsVisible);
        page.Main.Close();
    }

    [AvaloniaFact]
    public async System.Threading.Tasks.Task ACtrlClickedTaskLink_OpensTheLinkedTask_InItsOwnProject()
    {
        int otherProject = 0, linked = 0;
        var page = TaskPage.Open((p, id) =>
        {
            otherProject = p.CreateProject("📁", "Elsewhere");
            linked = p.CreateTask(otherProject, "Linked");
            return p.CreateTask(id, "Note");
        });

        // The $$ raw string makes single braces literal JSON, so only the doubled braces
        // interpolate.
        await App.SharedEditor!.HandleMessageAsync($$"""{"type":"open-task","taskId":{{linked}},"projectId":{{otherProject}}}""");
        Dispatcher.UIThread.RunJobs();

        // The link moves to the other project and opens the linked task on its notes tab.
        Assert.Equal((otherProject, (int?)linked, "notes"), page.Main.CurrentNavPosition);
        page.Main.Close();
    }

    [AvaloniaFact]
    public void NoteButtonOnARow_OpensTheNotePopover()
    {
        var page = TaskPage.Open((p, id) =>
        {
            int task = p.CreateTask(id, "Noted");
            p.UpdateTaskNotes(task, "<p>Hello there</p>");
            return task;
        }, "tasks");

        // The note button is found by its FileText icon.
        var button = page.Row("Noted").GetLogicalDescendants().OfType<Button>()
            .First(b => b.Content is Lucide.Avalonia.LucideIcon { Kind: Lucide.Avalonia.LucideIconKind.FileText });
        TaskPage.Click(button);

        // InfoPopover.Current is static, so the test closes the popover itself.
        Assert.Equal(Language.NotePopoverTitle, InfoPopover.Current?.Title);
        InfoPopover.Current!.Close();
        page.Main.Close();
    }

    [AvaloniaFact]
    public void CtrlClickingASecondRow_EnablesCompare_WhichOpensTheCompareTab()
    {
        var page = TaskPage.Open((p, id) => { int first = p.CreateTask(id, "One"); p.CreateTask(id, "Two"); return first; }, "tasks");
        var view = page.View;
        // Compare stays disabled until a second row joins the selection. A Ctrl-click on "Two"
        // adds it next to the current "One".
        Assert.False(view.CompareTasksBtn.IsEnabled);

        page.ClickAt(page.Row("Two"), RawInputModifiers.Control);
        Assert.True(view.CompareTasksBtn.IsEnabled);
        TaskPage.Click(view.CompareTasksBtn);

        Assert.True(view.ComparePanel.IsVisible);
        Assert.True(view.CompareTabBorder.IsVisible);
        page.Main.Close();
    }

    [AvaloniaFact]
    public void TheRowsMenuButton_OpensTheRowMenu()
    {
        var page = TaskPage.Open((p, id) => Seed(p, id, "One"), "tasks");
        var row = page.Row("One");
        // The row's menu button is the one whose content is the "⋯" string.
        TaskPage.Click(row.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "⋯")));
        Assert.True(row.ContextMenu!.IsOpen);
        row.ContextMenu.Close();
        page.Main.Close();
    }

    [AvaloniaFact]
    public void TheTasksTab_ShowsANoteWrittenWhileItWasHidden()
    {
        int first = 0;
        var page = TaskPage.Open((p, id) => { first = p.CreateTask(id, "First"); return p.CreateTask(id, "Second"); }, "tasks");
        TaskPage.Click(page.View.NotesTabBtn);
        // The note changes in storage while the tasks tab is hidden. Returning to the tab
        // refreshes the row's TaskViewModel, which sits in the row's Tag.
        TaskPage.Projects.UpdateTaskNotes(first, "<p>Written meanwhile</p>");
        TaskPage.Click(page.View.ChildrenTabBtn);
        Assert.Contains("Written meanwhile", ((Norrebex.UI.ViewModels.TaskViewModel)page.Row("First").Tag!).Notes);
        page.Main.Close();
    }

    [AvaloniaFact]
    public void AThemeChange_RepaintsTheRowsAndTheBreadcrumb()
    {
        var page = TaskPage.Open((p, id) => Seed(p, id, "Current"), "tasks");
        // The finally block puts the dark theme back even when an assert fails.
        try
        {
            AppTheme.Apply("light");
            // The current row and the breadcrumb text take the new theme's colours, compared by
            // Color rather than brush instance.
            Assert.Equal(AppTheme.Color("AccentBlueTint"), ((ISolidColorBrush)page.Row("Current").Background!).Color);
            Assert.Contains(page.Main.MillerBarPanel.GetLogicalDescendants().OfType<TextBlock>(),
                t => t.Text == "Current" && ((ISolidColorBrush)t.Foreground!).Color == AppTheme.Color("FgPrimary"));
        }
        finally { AppTheme.Apply("dark"); }
        page.Main.Close();
    }

    /// <summary>Opens a new project on a board holding one card; returns the card's id.</summary>
    private static (TaskPage Page, KanbanBoardView Board, int Card) OpenBoard()
    {
        int card = 0;
        var page = TaskPage.Open((p, id) =>
        {
            // Uses the first existing profile. The board is the task returned, so the page opens
            // on it in the kanban tab.
            int board = p.CreateKanbanBoard(id, null, "Board", null, App.KanbanProfileService!.GetAll()[0]);
            card = p.CreateCard(board, id, "The card", "[]");
            return board;
        }, "kanban");
        // The kanban panel is expected to hold exactly one board view.
        return (page, page.View.KanbanPanel.Children.OfType<KanbanBoardView>().Single(), card);
    }

    [AvaloniaFact]
    public void ACardSelectedOnTheBoard_EndsTheBreadcrumb()
    {
        var (page, board, card) = OpenBoard();
        // Selecting a card adds it as the breadcrumb's last entry.
        board.SelectCard(card);
        Assert.Contains("The card", page.Main.MillerBarPanel.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
        page.Main.Close();
    }

    [AvaloniaFact]
    public void ABoardMadeFromTheBoard_OpensOnItsBoard()
    {
        var (page, board, _) = OpenBoard();
        // A board made from the board view becomes the current task and stays on the kanban tab.
        board.CreateBoard(App.KanbanProfileService!.GetAll()[0], "Second board");
        Assert.Equal(("Second board", "kanban"),
            (TaskPage.Projects.GetTask(page.View.CurrentTaskId!.Value)!.Name, page.View.ActiveTab));
        page.Main.Close();
    }
}
