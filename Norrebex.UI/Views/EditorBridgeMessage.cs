/*
 * Turns JSON text sent by the editor into a typed message record. TryParse parses the text, reads
 * its "type" string and looks it up in a table of per-type parsers. Each parser copies the fields
 * its kind uses into the record and returns null when a required field is absent, which TryParse
 * reports as false. Malformed JSON, or a field of the wrong JSON type, is caught and also yields
 * false instead of throwing. Fields a kind does not use keep their defaults.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Norrebex.UI.Views;

/// <summary>
/// Positional record: each kind fills only the parameters it needs, and the rest stay null, or 0
/// for Count and false for Shift.
/// </summary>
sealed record EditorBridgeMessage(
    EditorBridgeMessageKind Kind,
    string? Content = null,
    string? Url = null,
    string? Id = null,
    int? TaskId = null,
    int? ProjectId = null,
    int Count = 0,
    string? Lang = null,
    bool RegexError = false,
    int? NoteId = null,
    IReadOnlyList<DroppedFile>? Files = null,
    bool Shift = false)
{
    internal static bool TryParse(string raw, out EditorBridgeMessage? message)
    {
        // Cleared first so that every false return, including the exception paths, leaves message
        // null.
        message = null;

        try
        {
            var node = JsonNode.Parse(raw);
            // A missing "type" or an input of just the JSON literal null gives null here, and
            // ParseMessage then rejects it before node is used.
            var type = node?["type"]?.GetValue<string>();
            message = ParseMessage(type, node!);
            return message is not null;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            // Raised when the root is not a JSON object or when a field cannot be read as the
            // requested type, e.g. {"type":5} read as a string.
            return false;
        }
    }

    static EditorBridgeMessage? ParseMessage(string? type, JsonNode node)
    {
        // The table uses ordinal comparison, so type names match case-sensitively: "AutoSave" is
        // rejected.
        if (type is null || !Parsers.TryGetValue(type, out var parse))
            return null;
        return parse(node);
    }

    // Per-type parsers. Each returns null when a required field is missing/wrong.
    static readonly Dictionary<string, System.Func<JsonNode, EditorBridgeMessage?>> Parsers = new(System.StringComparer.Ordinal)
    {
        ["autosave"] = node => WithNoteContent(node, EditorBridgeMessageKind.AutoSave),
        ["manualsave"] = node => WithNoteContent(node, EditorBridgeMessageKind.ManualSave),
        ["flushed"] = node => new EditorBridgeMessage(EditorBridgeMessageKind.Flushed, Id: node["token"]?.GetValue<string>()),
        ["fetch-image"] = WithUrlAndId,
        ["link-task-request"] = _ => new EditorBridgeMessage(EditorBridgeMessageKind.LinkTaskRequest),
        ["open-task"] = WithTask,
        ["export-md"] = node => WithContent(node, EditorBridgeMessageKind.ExportMarkdown),
        ["import-md-request"] = _ => new EditorBridgeMessage(EditorBridgeMessageKind.ImportMarkdownRequest),
        ["match-count"] = node => new EditorBridgeMessage(
            EditorBridgeMessageKind.MatchCount,
            Count: node["count"]?.GetValue<int>() ?? 0,
            RegexError: node["error"]?.GetValue<bool>() ?? false),
        ["content-loaded"] = WithUrl,
        ["open-inline-search"] = _ => new EditorBridgeMessage(EditorBridgeMessageKind.OpenInlineSearch),
        ["open-inline-replace"] = _ => new EditorBridgeMessage(EditorBridgeMessageKind.OpenInlineReplace),
        ["open-task-search"] = _ => new EditorBridgeMessage(EditorBridgeMessageKind.OpenTaskSearch),
        ["open-new-item"] = _ => new EditorBridgeMessage(EditorBridgeMessageKind.OpenNewItem),
        ["toggle-history"] = _ => new EditorBridgeMessage(EditorBridgeMessageKind.ToggleHistory),
        ["key"] = node => node["key"]?.GetValue<string>() is { } key
            ? new EditorBridgeMessage(EditorBridgeMessageKind.RelayedKey, Content: key, Shift: node["shift"]?.GetValue<bool>() ?? false)
            : null,
        ["spell-changed"] = node => new EditorBridgeMessage(EditorBridgeMessageKind.SpellChanged, Lang: node["lang"]?.GetValue<string>() ?? "off"),
        ["files-dropped"] = node =>
        {
            var files = TaskFileDrop.ParseFiles(node);
            // A null file list rejects the whole message, while noteId is optional and stays null
            // when absent.
            return files is null ? null
                : new EditorBridgeMessage(EditorBridgeMessageKind.FilesDropped, NoteId: node["noteId"]?.GetValue<int?>(), Files: files);
        },
    };

    static EditorBridgeMessage? WithContent(JsonNode node, EditorBridgeMessageKind kind)
    {
        // An empty string still counts as present; only a missing or JSON-null "content" rejects
        // the message.
        var content = node["content"]?.GetValue<string>();
        return content is null ? null : new EditorBridgeMessage(kind, Content: content);
    }

    static EditorBridgeMessage? WithNoteContent(JsonNode node, EditorBridgeMessageKind kind)
    {
        var msg = WithContent(node, kind);
        // noteId is optional, so a save without it still parses, with NoteId null.
        return msg is null ? null : msg with { NoteId = node["noteId"]?.GetValue<int?>() };
    }

    static EditorBridgeMessage? WithUrl(JsonNode node)
    {
        var url = node["url"]?.GetValue<string>();
        // The url is required for content-loaded; without it the message is rejected.
        return url is null ? null : new EditorBridgeMessage(EditorBridgeMessageKind.ContentLoaded, Url: url);
    }

    static EditorBridgeMessage? WithUrlAndId(JsonNode node)
    {
        var url = node["url"]?.GetValue<string>();
        var id = node["id"]?.GetValue<string>();
        // Both url and id are required; if either is missing, the fetch-image message is rejected.
        return url is null || id is null ? null : new EditorBridgeMessage(EditorBridgeMessageKind.FetchImage, Url: url, Id: id);
    }

    static EditorBridgeMessage? WithTask(JsonNode node)
    {
        var taskId = node["taskId"]?.GetValue<int?>();
        // taskId is required, while projectId is optional and may be null.
        return taskId is null ? null : new EditorBridgeMessage(EditorBridgeMessageKind.OpenTask, TaskId: taskId, ProjectId: node["projectId"]?.GetValue<int?>());
    }
}
