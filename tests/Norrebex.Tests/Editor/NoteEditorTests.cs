/*
 * Drives the note editor's host side with the JSON messages its page sends. It checks that manual
 * and automatic saves reach the task's notes, the snapshot history and the status line. Tests
 * either build a NoteEditorView on a TestData folder or open a whole task page and use the app's
 * shared editor and services. Snapshots are written through a queue, so tests await
 * QueuedSnapshotsDone before reading history, and UI work that runs later is waited for by pumping
 * the dispatcher with a time limit.
 */
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Norrebex.Core.Models;
using Task = System.Threading.Tasks.Task;
using Norrebex.UI;
using Norrebex.UI.Views;

namespace Norrebex.Tests.Editor;

/// <summary>The note editor's host side, as the page's bridge messages reach it.</summary>
public sealed class NoteEditorTests
{
    [AvaloniaFact]
    public async Task A_manual_save_from_the_page_stores_the_note_and_queues_a_snapshot()
    {
        using var data = new TestData();
        var taskId = data.Projects.CreateTask(data.Projects.CreateProject("📁", "P"), "Write report");
        var editor = new NoteEditorView();
        editor.Initialize("task", taskId, data.History, data.Settings, data.Projects);
        NoteSnapshotSavedEventArgs? saved = null;
        editor.SnapshotSaved += (_, e) => saved = e;

        // The message's noteId matches the task the editor was initialized for, so the save
        // applies to that task.
        await editor.HandleMessageAsync($$"""{"type":"manualsave","content":"<p>Hello</p>","noteId":{{taskId}}}""");
        // Snapshots are queued, so this await has to finish before the history can be read.
        await data.History.QueuedSnapshotsDone();

        Assert.Equal("<p>Hello</p>", data.Projects.GetTaskNotes(taskId));
        Assert.True(Assert.Single(data.History.GetSnapshots("task", taskId)).IsManualSave);
        Assert.Equal(Language.NoteEditorSavedManually("Write report"),
            SaveStatusLogic.Describe(saved!.IsManualSave, saved.ChangeDescription));
    }

    [AvaloniaFact]
    public async Task A_save_on_the_task_page_shows_the_status_line()
    {
        int task = 0;
        var page = Norrebex.Tests.TaskPage.TaskPage.Open((p, id) => task = p.CreateTask(id, "Status"));

        // An autosave reaches the task page's status line through the shared editor.
        await App.SharedEditor!.HandleMessageAsync($$"""{"type":"autosave","content":"<p>x</p>","noteId":{{task}}}""");

        Assert.True(page.Main.SaveStatusText.IsVisible);
        Assert.Equal(Language.NoteEditorAutoSaved("Status"), page.Main.SaveStatusText.Text);
        page.Main.Close();
    }

    [AvaloniaFact]
    public async Task Closing_the_full_screen_editor_stores_its_pending_save_before_the_task_page_reloads_the_note()
    {
        int task = 0;
        var page = Norrebex.Tests.TaskPage.TaskPage.Open((p, id) => task = p.CreateTask(id, "Long note"));
        // Runs queued UI jobs every 10 ms until the condition holds or 20 seconds pass, so a slow
        // machine does not fail the test while a hang still ends it.
        static void WaitFor(Func<bool> done)
        {
            for (var until = DateTime.UtcNow.AddSeconds(20); !done() && DateTime.UtcNow < until; Thread.Sleep(10))
                Dispatcher.UIThread.RunJobs();
        }
        Norrebex.Tests.TaskPage.TaskPage.Click(page.Main.BtnFullscreen);
        WaitFor(() => page.Main.OwnedWindows.Count > 0);
        var window = Assert.IsType<FullscreenEditorWindow>(Assert.Single(page.Main.OwnedWindows));
        var editor = Assert.IsType<NoteEditorView>(window.EditorHost.Content);
        // Closing before the page is ready would leave no page to answer the flush.
        WaitFor(() => editor.IsReady);
        string? notesAtClose = null;
        // The notes are read inside Closed, so the assert sees what was stored by the time the
        // window closed and not after a later reload.
        window.Closed += (_, _) => notesAtClose = App.ProjectService!.GetTaskNotes(task);

        Norrebex.Tests.TaskPage.TaskPage.Click(window.CloseBtn);
        // The page answers the close's flush with the edit its autosave timer still held.
        await editor.HandleMessageAsync($$"""{"type":"autosave","content":"<p>typed at once</p>","noteId":{{task}}}""");
        WaitFor(() => notesAtClose is not null);

        Assert.Equal("<p>typed at once</p>", notesAtClose);
        page.Main.Close();
    }

    [AvaloniaFact]
    public async Task A_ctrl_s_version_is_listed_in_the_task_pages_history_as_a_manual_save()
    {
        int task = 0;
        var page = Norrebex.Tests.TaskPage.TaskPage.Open((p, id) => task = p.CreateTask(id, "Saved"));

        // A ctrl-s on the page arrives as a manualsave message.
        await App.SharedEditor!.HandleMessageAsync($$"""{"type":"manualsave","content":"<p>kept</p>","noteId":{{task}}}""");
        await App.NoteHistoryService!.QueuedSnapshotsDone();
        var history = new NoteHistoryView();
        // A new history view reads the stored snapshots, so its cards carry the manual-save label.
        history.Initialize("task", task, App.NoteHistoryService);

        Assert.Contains(history.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == Language.NoteChangeManualSave);
        page.Main.Close();
    }

    [AvaloniaFact]
    public void The_page_is_served_and_the_editor_reports_ready_once_it_has_loaded()
    {
        var editor = new NoteEditorView();
        var ready = 0;
        editor.EditorReady += (_, _) => ready++;
        // The editor only starts loading once it sits in a shown window.
        var window = new Window { Content = editor };
        window.Show();
        // The page loads off the UI thread, so this waits for it, up to a busy machine's pace.
        for (var until = DateTime.UtcNow.AddSeconds(20); ready == 0 && DateTime.UtcNow < until; Thread.Sleep(10))
            Dispatcher.UIThread.RunJobs();

        // EditorReady fires exactly once, not once per poll.
        Assert.Equal(1, ready);
        using var http = new HttpClient();
        // The same page is fetched from the local editor server to check that it has the editable
        // area and the file-drop handling.
        var page = http.GetStringAsync($"http://127.0.0.1:{App.EditorServerPort}/editor.html").GetAwaiter().GetResult();
        Assert.Contains("contenteditable", page);
        Assert.Contains("files-dropped", page);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Restoring_an_older_version_from_the_task_pages_history_saves_it_as_the_newest()
    {
        int task = 0;
        var page = Norrebex.Tests.TaskPage.TaskPage.Open((p, id) => task = p.CreateTask(id, "Versions"));
        foreach (var text in new[] { "one", "two", "three" })
        {
            // Each version is saved in the stored note format, and the short sleeps keep the
            // timestamps apart so the newest-first order is fixed.
            App.NoteHistoryService!.SaveSnapshot("task", task, NoteEditorLogic.NoteJson($"<p>{text}</p>"), isManualSave: false);
            Thread.Sleep(20);
        }
        // This message opens the history pane in the task page's history host.
        await App.SharedEditor!.HandleMessageAsync("""{"type":"toggle-history"}""");
        var history = Assert.IsType<NoteHistoryView>(page.View.HistoryHost.Content);
        // Only buttons tagged with a snapshot count as restore buttons, and every card except the
        // newest has one.
        List<Button> Restores() => history.GetLogicalDescendants().OfType<Button>().Where(b => b.Tag is NoteSnapshot).ToList();

        // Newest first; the newest card is the note as it stands, with nothing to restore.
        Assert.Equal(["<p>two</p>", "<p>one</p>"], Restores().Select(b => NoteEditorView.ExtractHtml(App.NoteHistoryService!.GetSnapshotContent(((NoteSnapshot)b.Tag!).Id))));
        // Index 1 is the oldest version, one.
        Norrebex.Tests.TaskPage.TaskPage.Click(Restores()[1]);
        // The restore adds a new snapshot, so waiting for a third restore button waits for the
        // restore to finish.
        for (var until = DateTime.UtcNow.AddSeconds(20); Restores().Count < 3 && DateTime.UtcNow < until; Thread.Sleep(10))
            Dispatcher.UIThread.RunJobs();

        Assert.Equal("<p>one</p>", App.ProjectService!.GetTaskNotes(task));
        // The restore is the newest version now, so the one it replaced can be restored in turn.
        Assert.Equal("<p>three</p>", NoteEditorView.ExtractHtml(App.NoteHistoryService!.GetSnapshotContent(((NoteSnapshot)Restores()[0].Tag!).Id)));
        page.Main.Close();
    }

    [Fact]
    public void A_blob_reference_is_answered_with_the_image_the_history_stored()
    {
        using var data = new TestData();
        const string base64 = "iVBORw0KGgo=";
        data.History.SaveSnapshot("task", 1, $"<p><img src=\"data:image/png;base64,{base64}\"></p>", isManualSave: true);
        var hash = Convert.ToHexStringLower(SHA256.HashData(Convert.FromBase64String(base64)));

        Assert.Equal($"data:image/png;base64,{base64}", NoteEditorLogic.ImageDataUrl(data.History, $"data:image/png;sha256,{hash}"));
        Assert.Null(NoteEditorLogic.ImageDataUrl(data.History, $"data:image/png;sha256,{new string('0', 64)}"));
        Assert.Null(NoteEditorLogic.ImageDataUrl(data.History, "https://example.org/a.png"));
    }
}
