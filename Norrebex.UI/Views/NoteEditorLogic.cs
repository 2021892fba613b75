using System.Text.Encodings.Web;
using System.Text.Json;
using Norrebex.Core.Content;
using Norrebex.Core.Services;

namespace Norrebex.UI.Views;

/// <summary>
/// The rules between <see cref="NoteEditorView"/> and its page that need no web view: the
/// stored note format, the scripts sent to the page, the page's strings and image answers.
/// </summary>
internal static class NoteEditorLogic
{
    /// <summary>Where the page keeps the drop script's place, so the drop rules live in one file.</summary>
    internal const string FileDropPlaceholder = "<!--FILE-DROP-SCRIPT-->";

    /// <summary>
    /// The note as stored: <c>{"html": ...}</c>. The editor keeps no document model beside the
    /// HTML, so the "content" part older notes carry is not written; every reader takes "html".
    /// </summary>
    internal static string NoteJson(string html) => JsonSerializer.Serialize(new { html }, StoredJson);

    /// <summary>
    /// Tags, accents and apostrophes are written as they are, not as \uXXXX: the search reads the
    /// stored text through strip_html, which must see the tags and the words.
    /// </summary>
    private static readonly JsonSerializerOptions StoredJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// A call of the page's <c>nb.&lt;function&gt;</c> with JSON arguments; it does nothing on a
    /// page that has not defined <c>nb</c> yet.
    /// </summary>
    internal static string Call(string function, params object?[] args)
        => $"window.nb && nb.{function}({string.Join(",", args.Select(a => JsonSerializer.Serialize(a)))})";

    /// <summary>The shipped page with the drop script in place (images dropped stay in the page).</summary>
    internal static string BuildPage(string template)
        => template.Replace(FileDropPlaceholder, FileDropScript.PageScript(includeImages: false), StringComparison.Ordinal);

    /// <summary>
    /// The page's strings: every Editor* key, plus the labels of its toolbar buttons, which
    /// share their text with the same commands elsewhere.
    /// </summary>
    internal static Dictionary<string, string> PageStrings()
    {
        return new Dictionary<string, string>(Language.EditorStrings())
        {
            [nameof(Language.NoteHistory)] = Language.NoteHistory,
            [nameof(Language.ExportMarkdownTitle)] = Language.ExportMarkdownTitle,
            [nameof(Language.ImportMarkdownTitle)] = Language.ImportMarkdownTitle,
            [nameof(Language.PrefSpellCheckLabel)] = Language.PrefSpellCheckLabel,
        };
    }

    /// <summary>
    /// The inline <c>data:</c> URI for an image a note refers to by blob reference
    /// (<c>data:image/png;sha256,&lt;hash&gt;</c>), read from the note history's image store; null
    /// when the URL is no reference or the store has no such image.
    /// </summary>
    internal static string? ImageDataUrl(NoteHistoryService history, string url)
    {
        var hashes = BlobRef.FindAll(url);
        if (hashes.Count == 0 || history.ReadImage(hashes[0]) is not var (mime, bytes))
            return null;
        return $"data:{mime};base64,{Convert.ToBase64String(bytes)}";
    }
}
