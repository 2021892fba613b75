namespace Norrebex.UI.Services;

/// <summary>
/// A .md file read for import: where it came from, the name it gives a task (the file name
/// without its extension) and its text rendered to HTML.
/// </summary>
internal sealed record ImportedMarkdown(string SourcePath, string Name, string Html);
