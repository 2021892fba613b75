/*
 * Opens an attachment by loading its bytes through the project service. Markdown files are decoded
 * as UTF-8 and shown in a preview window. Any other file is written to a temporary copy on a
 * background thread and then handed to the operating system. The two final steps are static
 * delegates that can be reassigned. The public OpenAsync returns false when no data exists or when
 * any step throws, and logs the exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Norrebex.Core.Models;
using Task = System.Threading.Tasks.Task;
using Norrebex.Core.Services;

namespace Norrebex.UI.Views;

internal static class AttachmentOpener
{
    internal static Action<string> LaunchFile = path =>
    {
        // With UseShellExecute the operating system picks the program associated with the file's
        // extension.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    };

    internal static Action<string, string> PreviewMarkdown = (name, text) =>
    {
        new MarkdownPreviewWindow(name, text).Show();
    };

    internal static async Task<bool> OpenAsync(ProjectService projectService, Attachment attachment)
    {
        try
        {
            var fileData = projectService.GetAttachmentData(attachment.Id);
            // Missing data returns false without logging anything.
            if (fileData == null)
                return false;

            await OpenAsync(attachment, fileData);
            return true;
        }
        catch (Exception ex)
        {
            AppPaths.Log($"Opening attachment {attachment.Filename} failed", ex);
            return false;
        }
    }

    private static async Task OpenAsync(Attachment attachment, byte[] fileData)
    {
        // The extension check ignores case, so a file named "Notes.MD" is also previewed.
        if (attachment.Filename.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
        {
            var text = System.Text.Encoding.UTF8.GetString(fileData);
            PreviewMarkdown(attachment.Filename, text);
            return;
        }

        var path = await Task.Run(() => WriteTempCopy(attachment, fileData));
        LaunchFile(path);
    }

    internal static string WriteTempCopy(Attachment attachment, byte[] fileData, string? tempRoot = null)
    {
        // Old temp folders are cleaned up before each write, and a null tempRoot is passed along
        // unchanged.
        TaskDetailAttachmentLogic.CleanupOldTempFolders(tempRoot);
        var path = TaskDetailAttachmentLogic.CreateTempPath(attachment, tempRoot);
        var dir = Path.GetDirectoryName(path)!;

        Directory.CreateDirectory(dir);
        File.WriteAllBytes(path, fileData);
        return path;
    }
}
