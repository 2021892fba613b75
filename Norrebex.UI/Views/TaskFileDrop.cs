using System.Text.Json;
using System.Text.Json.Nodes;

namespace Norrebex.UI.Views;

/// <summary>
/// Files dropped on a task, read into <see cref="DroppedFile"/>s: from a page's
/// <c>files-dropped</c> message (names and base64 data) or from the paths the OS drop gives.
/// </summary>
internal static class TaskFileDrop
{
    private const string MessageType = "files-dropped";

    /// <summary>
    /// The message's <c>files</c> array; null when it is missing or empty, or when any entry has
    /// no name or no valid base64 data, so a half-read drop is never acted on. Only the bare
    /// file name is kept: a page can't say where a file lands.
    /// </summary>
    internal static IReadOnlyList<DroppedFile>? ParseFiles(JsonNode node)
    {
        if (node["files"] is not JsonArray files || files.Count == 0)
            return null;

        var result = new List<DroppedFile>(files.Count);
        foreach (var file in files)
        {
            var name = Path.GetFileName(file?["name"]?.GetValue<string>() ?? "");
            var data = file?["data"]?.GetValue<string>();
            if (name.Length == 0 || data is null)
                return null;
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(data);
            }
            catch (FormatException)
            {
                return null;
            }
            result.Add(new DroppedFile(name, bytes));
        }
        return result;
    }

    /// <summary>The files of a <c>files-dropped</c> message, or null for any other message.</summary>
    internal static IReadOnlyList<DroppedFile>? TryParseMessage(string? body)
    {
        // Scroll messages from the compare pages pass here too; they are cheap to turn away.
        if (string.IsNullOrEmpty(body) || !body.Contains(MessageType, StringComparison.Ordinal))
            return null;
        return EditorBridgeMessage.TryParse(body, out var message) && message!.Kind == EditorBridgeMessageKind.FilesDropped
            ? message.Files
            : null;
    }

    /// <summary>
    /// Reads the dropped paths. Folders, and files gone or locked since the drop, are left out
    /// rather than failing the whole drop.
    /// </summary>
    internal static IReadOnlyList<DroppedFile> ReadPaths(IReadOnlyList<string> paths)
    {
        var result = new List<DroppedFile>();
        foreach (var path in paths)
        {
            try
            {
                if (File.Exists(path))
                    result.Add(new DroppedFile(Path.GetFileName(path), File.ReadAllBytes(path)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
        return result;
    }
}
