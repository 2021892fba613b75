/*
 * Picks a Lucide symbol for a file by its extension, using a case-insensitive table built once
 * from the category lists. KindFor is where the work is done, and unlisted extensions get the
 * plain File symbol. GetIconAsync never produces a bitmap: it hands back the same
 * already-completed null task on every call.
 */
using Avalonia.Media;
using Lucide.Avalonia;

namespace Norrebex.UI.Services;

internal sealed class LucideFileIconProvider : IFileIconProvider
{
    /// <summary>
    /// A single completed task is shared by all calls, so nothing is allocated per request.
    /// </summary>
    private static readonly Task<IImage?> NoImage = Task.FromResult<IImage?>(null);

    private static readonly Dictionary<string, LucideIconKind> KindsByExtension =
        Build((LucideIconKind.FileText,
                ["txt", "md", "doc", "docx", "odt", "rtf", "pdf"]),
            (LucideIconKind.FileSpreadsheet,
                ["xls", "xlsx", "ods", "csv"]),
            (LucideIconKind.FileImage,
                ["png", "jpg", "jpeg", "gif", "bmp", "webp", "svg", "ico"]),
            (LucideIconKind.FileCode,
                ["cs", "xaml", "axaml", "js", "ts", "json", "xml", "html", "css", "sql", "py", "sh", "ps1"]),
            (LucideIconKind.FileArchive,
                ["zip", "7z", "rar", "tar", "gz"]),
            (LucideIconKind.FileHeadphone,
                ["mp3", "wav", "flac", "ogg", "m4a"]),
            (LucideIconKind.FilePlay,
                ["mp4", "mkv", "avi", "mov", "webm"]));

    /// <summary>
    /// For example, "Report.PDF" gives "PDF", which matches FileText through the ignore-case
    /// comparer. "archive.tar.gz" uses only "gz" and gives FileArchive, and "Makefile" has an empty
    /// extension and gives File.
    /// </summary>
    internal static LucideIconKind KindFor(string fileName)
        => KindsByExtension.TryGetValue(Path.GetExtension(fileName).TrimStart('.'), out var kind)
            ? kind
            : LucideIconKind.File;

    public Task<IImage?> GetIconAsync(string fileName, string path, int pixelSize) => NoImage;

    private static Dictionary<string, LucideIconKind> Build(
        params (LucideIconKind kind, string[] extensions)[] categories)
    {
        var result = new Dictionary<string, LucideIconKind>(StringComparer.OrdinalIgnoreCase);
        foreach (var (kind, extensions) in categories)
            foreach (var extension in extensions)
                result[extension] = kind;
        return result;
    }
}
