namespace Norrebex.UI.Views;

/// <summary>
/// Content types by file extension: for what the editor's file server hands out (the editor
/// page) and for the type an attachment is stored with.
/// </summary>
internal static class MimeTypeHelper
{
    private const string Fallback = "application/octet-stream";

    private static readonly Dictionary<string, string> ByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html",
        [".htm"] = "text/html",
        [".js"] = "text/javascript",
        [".mjs"] = "text/javascript",
        [".css"] = "text/css",
        [".json"] = "application/json",
        [".txt"] = "text/plain",
        [".md"] = "text/markdown",
        [".csv"] = "text/csv",
        [".xml"] = "application/xml",
        [".svg"] = "image/svg+xml",
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif",
        [".webp"] = "image/webp",
        [".bmp"] = "image/bmp",
        [".ico"] = "image/x-icon",
        [".woff"] = "font/woff",
        [".woff2"] = "font/woff2",
        [".ttf"] = "font/ttf",
        [".pdf"] = "application/pdf",
        [".zip"] = "application/zip",
    };

    /// <summary>
    /// The content type for <paramref name="path"/>'s extension; an unknown or missing extension
    /// gives application/octet-stream, so a browser never guesses a type to run.
    /// </summary>
    internal static string Guess(string path)
        => ByExtension.TryGetValue(Path.GetExtension(path), out var mime) ? mime : Fallback;
}
