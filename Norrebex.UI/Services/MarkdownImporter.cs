/*
 * Loads a Markdown file and turns it into an ImportedMarkdown that holds its full path, its file
 * name without extension as a title, and HTML from SafeMarkdownRenderer.
 */
namespace Norrebex.UI.Services;

internal static class MarkdownImporter
{
    internal static bool IsMarkdownFile(string path)
        => string.Equals(Path.GetExtension(path), ".md", StringComparison.OrdinalIgnoreCase);

    internal static ImportedMarkdown Read(string path)
        => FromBytes(Path.GetFullPath(path), File.ReadAllBytes(path));

    internal static ImportedMarkdown FromBytes(string sourcePath, byte[] bytes)
    {
        // A byte order mark overrides the UTF-8 default, so UTF-16 and UTF-32 files decode
        // correctly. Files without one are read as UTF-8.
        using var reader = new StreamReader(new MemoryStream(bytes), System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return new ImportedMarkdown(
            sourcePath,
            Path.GetFileNameWithoutExtension(sourcePath),
            SafeMarkdownRenderer.ToHtml(reader.ReadToEnd()));
    }
}
