/*
 * Each test opens a MainWindow through TestApp and drives it with raised click events, simulated
 * mouse presses and key presses. It then checks the MainViewModel's collections, the window's
 * content hosts and the navigation position. The helpers run the UI dispatcher's queued jobs after
 * every input, so handlers and the work they post are done before the assertions. WaitFor repeats
 * that in a loop for asynchronous work such as export and import, with a deadline.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using Norrebex.UI;
using Norrebex.UI.ViewModels;
using Norrebex.UI.Views;

namespace Norrebex.Tests.Main;

/// <summary>
/// The main window's project jobs, done the way a user does them: through its buttons, the
/// project menu and the dialogs it shows. The headless App shares one data folder between tests,
/// so every test names its projects uniquely.
/// </summary>
public sealed class MainWindowTests
{
    static MainWindow Open()
    {
        // The lines after this read and write settings through App.SettingsService, so the
        // services must be ready first.
        TestApp.WaitForServices();
        // A new window goes back to the last place opened; these tests start on the project list.
        var settings = App.SettingsService!.Load();
        // 0 is also the ProjectId the back-navigation test expects once the window is on the list,
        // so it names no project.
        settings.LastProjectId = 0;
        App.SettingsService.Save(settings);
        return TestApp.OpenMainWindow();
    }

    /// <summary>
    /// Fails the test if the data context is not a MainViewModel, and returns it typed.
    /// </summary>
    static MainViewModel Vm(MainWindow window) => Assert.IsType<MainViewModel>(window.DataContext);

    /// <summary>
    /// Appends the first eight characters of a dashless new GUID; for example, Unique("Doomed")
    /// gives "Doomed " followed by those eight characters.
    /// </summary>
    static string Unique(string name) => name + " " + Guid.NewGuid().ToString("N")[..8];

    static void Click(Button button)
    {
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // RunJobs runs the dispatcher's queued work now, so anything the click handler posted has
        // finished before the caller asserts.
        Dispatcher.UIThread.RunJobs();
    }

    static void ClickAt(MainWindow window, Control target)
    {
        // Layout must be current for TranslatePoint to map the target into window coordinates. The
        // offset of 4,4 lands just inside the target's corner. The null-forgiving .Value throws if
        // the target cannot be mapped to the window.
        window.UpdateLayout();
        var point = target.TranslatePoint(new Point(4, 4), window)!.Value;
        // A real press and release goes through hit testing, so pointer handlers on plain Borders
        // such as tiles and archive rows fire, not only Button clicks.
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    static void WaitFor(Func<bool> done)
    {
        // Polls for up to 30 seconds, running dispatcher jobs between checks so that continuations
        // posted to the UI thread can finish. Once the deadline passes, the assert fails the test
        // with "timed out".
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
    }

    static ProjectViewModel CreateProject(MainWindow window, string name, string? description = null)
    {
        var vm = Vm(window);
        // Creates through the view model's command with a fixed icon, then finds the project by
        // name; Single fails unless exactly one project has that name.
        vm.CreateProjectCommand.Execute(new CreateProjectArgs("📦", name, description));
        return vm.Projects.Single(p => p.Name == name);
    }

    /// <summary>Opens the project's ⋮ menu and clicks its entry: 0 edit, 1 export, 2 archive, 3 delete.</summary>
    static void MenuClick(MainWindow window, ProjectViewModel project, int entry)
    {
        // Shows the menu as a popup anchored to the sort box, then takes the last Border in the
        // popup canvas as the menu just added. The cast fails if its child is not a StackPanel.
        ProjectMenuHelper.Show(window, project, Vm(window), popup => window.ShowPopup(popup, window.SortCombo));
        var popup = window.PopupCanvas.Children.OfType<Border>().Last();
        Click(((StackPanel)popup.Child!).Children.OfType<Button>().ElementAt(entry));
    }

    [AvaloniaFact]
    public void ProjectList_ShowsAProjectMadeThroughTheServices()
    {
        TestApp.WaitForServices();
        var name = Unique("Listed");
        // The project exists before the window opens, so the list must show it on its first load.
        App.ProjectService!.CreateProject("🧪", name);

        var window = Open();

        var list = Assert.IsType<ProjectListView>(window.LeftContent.Content);
        Assert.Contains(list.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.Contains(name) == true);
        window.Close();
    }

    [AvaloniaFact]
    public void NewProject_RefusesAnEmptyNameThenShowsTheProject()
    {
        var window = Open();
        var name = Unique("Created");

        Click(window.NewProjectButton);
        var dialog = Assert.IsType<AddProjectDialog>(window.OverlayContent.Content);
        // A name of only spaces is refused: after Create the same dialog is still the overlay
        // content.
        dialog.NameBox.Text = "  ";
        Click(dialog.CreateBtn);
        Assert.Same(dialog, window.OverlayContent.Content);

        dialog.NameBox.Text = name;
        dialog.DescBox.Text = "First steps";
        Click(dialog.CreateBtn);

        // A valid create closes the dialog and hides the overlay host, and the description is
        // stored with the project.
        Assert.False(window.OverlayHost.IsVisible);
        Assert.Equal("First steps", Vm(window).Projects.Single(p => p.Name == name).Description);
        window.Close();
    }

    [AvaloniaFact]
    public void EditFromTheMenu_SavesNameDescriptionAndMdFolders()
    {
        var window = Open();
        var project = CreateProject(window, Unique("Before"));
        var folder = Directory.CreateTempSubdirectory("norrebex-md").FullName;
        var name = Unique("After");

        MenuClick(window, project, 0);
        var dialog = Assert.IsType<EditProjectDialog>(window.OverlayContent.Content);
        dialog.NameBox.Text = name;
        dialog.DescBox.Text = "Edited";
        // Adding the same folder twice leaves it listed once, as the comparison with [folder]
        // shows.
        dialog.AddFolder(folder);
        dialog.AddFolder(folder);
        Click(dialog.SaveBtn);

        var edited = Vm(window).Projects.Single(p => p.Id == project.Id);
        Assert.Equal((name, "Edited"), (edited.Name, edited.Description));
        Assert.Equal([folder], edited.MdRepoPaths);
        window.Close();
    }

    [AvaloniaFact]
    public void SortBox_OrdersTheListByTheChosenKey()
    {
        var window = Open();
        var first = CreateProject(window, Unique("First"));
        var second = CreateProject(window, Unique("Second"));
        int Position(int id) => Vm(window).Projects.ToList().FindIndex(p => p.Id == id);
        // Under the default order, the project made later comes first. Index 1 of the sort box
        // selects "last_update_asc", which puts the older one first.
        Assert.True(Position(second.Id) < Position(first.Id));

        window.SortCombo.SelectedIndex = 1;

        Assert.Equal("last_update_asc", Vm(window).SortOrder);
        Assert.True(Position(first.Id) < Position(second.Id));
        window.Close();
    }

    [AvaloniaFact]
    public void ViewButtons_SwitchBetweenTheCardsAndTheTitleList()
    {
        var window = Open();

        Click(window.BtnViewTitle);
        Assert.Equal(ProjectViewMode.Title, Vm(window).ViewMode);
        Assert.IsType<ProjectTitleListView>(window.LeftContent.Content);
        Click(window.BtnViewDetail);

        Assert.IsType<ProjectListView>(window.LeftContent.Content);
        window.Close();
    }

    [AvaloniaFact]
    public void IconView_ATileOpensItsProject_WhoseFirstTaskUpdatesItInTheList()
    {
        var window = Open();
        var project = CreateProject(window, Unique("Tiled"));
        // Sets the project's last_update to a 2020 value directly in the database, then
        // LoadProjects rereads it, so the view model starts from that old date.
        using (var db = App.OpenWorkerMainConnection())
        using (var cmd = new SqliteCommand("UPDATE Projects SET last_update='2020-01-01 10:00:00' WHERE id=$id", db))
        {
            cmd.Parameters.AddWithValue("$id", project.Id);
            cmd.ExecuteNonQuery();
        }
        Vm(window).LoadProjects();

        Click(window.BtnViewIcon);
        var grid = Assert.IsType<ProjectIconGridView>(window.LeftContent.Content);
        // Each tile is a Border whose Tag holds its ProjectViewModel, and Single picks this
        // project's tile.
        ClickAt(window, grid.TileWrap.Children.OfType<Border>().Single(t => ((ProjectViewModel)t.Tag!).Id == project.Id));
        Assert.Equal(project.Id, window.CurrentNavPosition.ProjectId);

        Click(window.BtnNavBack);
        // Back returns to the same grid instance rather than building a new view.
        Assert.Same(grid, window.LeftContent.Content);
        // After the tile has opened the project and Back has returned, its last_update is expected
        // to be off the 2020 value set above.
        Assert.NotEqual(2020, Vm(window).Projects.Single(p => p.Id == project.Id).Project.LastUpdate.Year);
        window.Close();
    }

    [AvaloniaFact]
    public void ArchiveThenRestore_ThroughTheMenuAndTheArchiveView()
    {
        var window = Open();
        var vm = Vm(window);
        var name = Unique("Archived");
        var project = CreateProject(window, name);

        MenuClick(window, project, 2);
        // Archiving waits for the ConfirmDialog; the project leaves Projects only once ConfirmBtn
        // is clicked.
        Click(Assert.IsType<ConfirmDialog>(window.OverlayContent.Content).ConfirmBtn);
        Assert.DoesNotContain(vm.Projects, p => p.Id == project.Id);

        Click(window.BtnToArchive);
        // The archive view is a ScrollViewer around a StackPanel of Border rows, and the casts
        // fail if that layout differs. The row is found by a TextBlock holding the unique name.
        var rows = (StackPanel)((ScrollViewer)window.LeftContent.Content!).Content!;
        var row = rows.Children.OfType<Border>()
            .First(r => r.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains(name) == true));
        ClickAt(window, row);
        var detail = Assert.IsType<ArchivedProjectDetailView>(window.LeftContent.Content);
        // The restore button is found by its content matching the localized BtnRestore text.
        Click(detail.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, Language.BtnRestore)));

        Assert.Contains(vm.Projects, p => p.Id == project.Id);
        Assert.DoesNotContain(vm.ArchivedProjects, p => p.Id == project.Id);
        // Restoring moves the project back into Projects, takes it out of ArchivedProjects and
        // leaves the detail view.
        Assert.IsNotType<ArchivedProjectDetailView>(window.LeftContent.Content);
        window.Close();
    }

    [AvaloniaFact]
    public void DeleteFromTheMenu_RemovesTheProjectOnlyOnceConfirmed()
    {
        var window = Open();
        var project = CreateProject(window, Unique("Doomed"));

        MenuClick(window, project, 3);
        // Cancel leaves the project in place; only the second round, answered with ConfirmBtn,
        // deletes it.
        Click(Assert.IsType<ConfirmDialog>(window.OverlayContent.Content).CancelBtn);
        Assert.Contains(Vm(window).Projects, p => p.Id == project.Id);

        MenuClick(window, project, 3);
        Click(Assert.IsType<ConfirmDialog>(window.OverlayContent.Content).ConfirmBtn);
        Assert.DoesNotContain(Vm(window).Projects, p => p.Id == project.Id);
        window.Close();
    }

    [AvaloniaFact]
    public void Search_FindsAProjectByAWordOfItsDescriptionAndOpensIt()
    {
        var window = Open();
        // The random suffix makes the word occur only in this project's description, so the search
        // yields exactly one hit.
        var word = "zebra" + Guid.NewGuid().ToString("N")[..6];
        var project = CreateProject(window, Unique("Zoo"), $"Animals and {word} keeping");

        window.SearchBox.Text = word;

        var hit = Assert.Single(Vm(window).SearchResults);
        Assert.Equal(project.Id, hit.ProjectId);
        var results = Assert.IsType<ProjectSearchResultsView>(window.LeftContent.Content);
        // The first Border with a cursor set is clicked as the result row, which must open the
        // found project.
        ClickAt(window, results.GetLogicalDescendants().OfType<Border>().First(b => b.Cursor is not null));
        Assert.Equal(project.Id, window.CurrentNavPosition.ProjectId);
        window.Close();
    }

    [AvaloniaFact]
    public void BackAndForward_MoveThroughTheOpenedProjects()
    {
        var window = Open();
        var vm = Vm(window);
        var first = CreateProject(window, Unique("One"));
        var second = CreateProject(window, Unique("Two"));

        // Each selection pushes an entry onto the navigation history.
        vm.SelectProjectCommand.Execute(first);
        vm.SelectProjectCommand.Execute(second);
        Click(window.BtnNavBack);
        Assert.Equal(first.Id, window.CurrentNavPosition.ProjectId);
        Click(window.BtnNavForward);
        Assert.Equal(second.Id, window.CurrentNavPosition.ProjectId);
        // Two Backs after the Forward pass the first project and reach the list, where ProjectId
        // is 0 and the left content host is visible.
        Click(window.BtnNavBack);
        Click(window.BtnNavBack);

        Assert.Equal(0, window.CurrentNavPosition.ProjectId);
        Assert.True(window.LeftContent.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public void ExportedPackage_PreviewedAndImportedAsNew_AddsACopy()
    {
        var window = Open();
        var name = Unique("Packed");
        var project = CreateProject(window, name);
        App.ProjectService!.CreateTask(project.Id, "Step one");
        // A unique file in the temp folder, so runs never meet an older package.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".and");
        // The export runs as a task; WaitFor keeps the dispatcher running until it completes.
        var export = App.ProjectTransfer!.ExportAsync(project.Id, archived: false, path);
        WaitFor(() => export.IsCompleted);

        // The import is not awaited. It first shows a preview dialog and then a confirmation, and
        // the test answers both before waiting for the task to complete.
        var import = window.ImportPackageAsync(path);
        WaitFor(() => window.OverlayContent.Content is PackagePreviewDialog);
        var preview = (PackagePreviewDialog)window.OverlayContent.Content!;
        // An update option is expected for this package, but the test takes ImportBtn, so a copy
        // is added beside the original instead of replacing it.
        Assert.True(preview.UpdateBtn.IsVisible);
        Click(preview.ImportBtn);
        WaitFor(() => window.OverlayContent.Content is ConfirmDialog);
        Click(((ConfirmDialog)window.OverlayContent.Content!).ConfirmBtn);
        WaitFor(() => import.IsCompleted);

        // The copy keeps the name but gets a new id, and it carries the one task created before
        // the export.
        var copy = Assert.Single(Vm(window).Projects, p => p.Name == name && p.Id != project.Id);
        Assert.Equal("Step one", Assert.Single(App.ProjectService.GetTasksForProject(copy.Id)).Name);
        window.Close();
    }

    [AvaloniaFact]
    public void ImportingAFileThatIsNoPackage_IsRefusedWithTheReason()
    {
        var window = Open();
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".and");
        // A plain-text file with the same extension. The import must stop with the
        // PackageNotNorrebex message in a ConfirmDialog, and the task completes only after that
        // message is dismissed.
        File.WriteAllText(path, "not a package");

        var import = window.ImportPackageAsync(path);
        WaitFor(() => window.OverlayContent.Content is ConfirmDialog);
        var message = (ConfirmDialog)window.OverlayContent.Content!;
        Assert.Equal(Language.PackageNotNorrebex, message.MessageText.Text);
        Click(message.ConfirmBtn);
        WaitFor(() => import.IsCompleted);
        window.Close();
    }

    [AvaloniaFact]
    public void Escape_DismissesOnlyTheTopDialog()
    {
        var window = Open();
        // Both confirmations stay open and stack, and their tasks complete with the answer given.
        // Escape must answer only the top one, with false, and leave the first one showing.
        var below = window.Confirm("Below", "First", "OK");
        var top = window.Confirm("Top", "Second", "OK");

        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Dispatcher.UIThread.RunJobs();

        Assert.True(top.IsCompleted);
        Assert.False(top.Result);
        Assert.False(below.IsCompleted);
        Assert.Equal("First", Assert.IsType<ConfirmDialog>(window.OverlayContent.Content).MessageText.Text);
        window.Close();
    }
}
