/*
 * Checks what content may reach the editor page. Imported Markdown and stored notes must come back
 * as sanitized HTML, and link navigation is split between staying in the view, going to the system
 * browser and being dropped. Dropped-file messages are parsed all or nothing. Each test drives a
 * static helper directly with hand-written input.
 */
using System.Text;
using Norrebex.UI.Services;
using Norrebex.UI.Views;

namespace Norrebex.Tests.Editor;

/// <summary>What may reach the editor page: imported Markdown, shown notes, links and dropped files.</summary>
public sealed class EditorContentTests
{
    [Fact]
    public void An_imported_markdown_file_becomes_sanitized_html_keeping_its_task_links()
    {
        var markdown = "# Plan\n\n<script>alert(1)</script>\n\n[x](javascript:alert(1)) @Norrebex[Fix bug](project:3,task:12)\n";

        // The path supplies the note's name, which is its file name without the extension, and the
        // bytes carry the Markdown.
        var imported = MarkdownImporter.FromBytes("/notes/Plan.md", Encoding.UTF8.GetBytes(markdown));

        Assert.Equal("Plan", imported.Name);
        Assert.Contains("<h1", imported.Html);
        Assert.DoesNotContain("<script", imported.Html);
        Assert.DoesNotContain("javascript:", imported.Html);
        // The task-link syntax survives sanitizing as an anchor that carries the task and project
        // ids as data attributes, with an @ before the label.
        Assert.Contains("<a data-task-id=\"12\" data-project-id=\"3\">@Fix bug</a>", imported.Html);
    }

    [Fact]
    public void A_shown_note_keeps_task_links_highlights_and_images_but_loses_scripts_and_forms()
    {
        var note = NoteEditorLogic.NoteJson("<p onclick=\"x()\"><a data-task-id=\"7\">@T</a><mark data-hl=\"pink\">m</mark>"
            + "<img src=\"data:image/png;base64,iVBORw0KGgo=\"><script>x()</script></p>"
            + "<form action=\"https://example.org/\"><button>Send</button></form>");

        // Event handler attributes, the script and the whole form are removed, while task links,
        // highlight marks and data-URL images stay.
        Assert.Equal("<p><a data-task-id=\"7\">@T</a><mark data-hl=\"pink\">m</mark><img src=\"data:image/png;base64,iVBORw0KGgo=\"></p>",
            TaskCompareLogic.ExtractSanitizedNotesHtml(note));
    }

    [Fact]
    public void Only_the_editor_page_and_in_memory_pages_stay_and_web_links_go_to_the_system()
    {
        var web = new Uri("https://example.org/a");

        // The first flag says whether the view cancels the navigation and the second what goes to
        // the system: the editor page on the given port and about:blank stay, a web link is handed
        // out, and a file URL is cancelled without being opened.
        Assert.Equal(new LinkDecision(false, null), ExternalLinks.DecideNavigation(new Uri("http://127.0.0.1:5000/editor.html"), 5000));
        Assert.Equal(new LinkDecision(false, null), ExternalLinks.DecideNavigation(new Uri("about:blank"), 5000));
        Assert.Equal(new LinkDecision(true, web), ExternalLinks.DecideNavigation(web, 5000));
        Assert.Equal(new LinkDecision(true, null), ExternalLinks.DecideNavigation(new Uri("file:///etc/passwd"), 5000));
        Assert.Equal(web, ExternalLinks.TryParseOpenLinkMessage("""{"type":"open-link","url":"https://example.org/a"}"""));
        Assert.Null(ExternalLinks.TryParseOpenLinkMessage("""{"type":"open-link","url":"javascript:alert(1)"}"""));
        // The message type decides, not any text that merely contains open-link, and a javascript
        // URL also yields null.
        Assert.Null(ExternalLinks.TryParseOpenLinkMessage("""{"type":"autosave","content":"open-link"}"""));
    }

    [Fact]
    public void Dropped_files_are_read_by_name_and_bad_data_rejects_the_whole_drop()
    {
        Assert.True(EditorBridgeMessage.TryParse("""{"type":"files-dropped","noteId":4,"files":[{"name":"../a.txt","data":"aGk="}]}""", out var message));
        var file = Assert.Single(message!.Files!);
        // The ../ in the name is cut down to the bare file name, and the base64 data is decoded.
        Assert.Equal(("a.txt", "hi", 4), (file.Name, Encoding.UTF8.GetString(file.Data), message.NoteId));
        // One file with undecodable data rejects the whole message.
        Assert.False(EditorBridgeMessage.TryParse("""{"type":"files-dropped","files":[{"name":"a.txt","data":"no base64!"}]}""", out _));
        Assert.Null(TaskFileDrop.TryParseMessage("""{"type":"compareScroll","frac":0.5}"""));

        var folder = Directory.CreateTempSubdirectory("norrebex-drop-").FullName;
        File.WriteAllText(Path.Combine(folder, "n.md"), "# n");
        // Only the existing file comes back, because the missing path and the folder are skipped.
        var read = TaskFileDrop.ReadPaths([Path.Combine(folder, "n.md"), Path.Combine(folder, "gone.txt"), folder]);
        Assert.Equal("n.md", Assert.Single(read).Name);
        Directory.Delete(folder, recursive: true);
    }
}
