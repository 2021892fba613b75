using System;
using System.IO;
using System.Threading.Tasks;
using Norrebex.Core.Models;

namespace Norrebex.UI.Views;

internal static class TaskDetailAttachmentLogic
{
    internal const int MaxFilesPerOperation = 25;
    /// <summary>
    /// 25 × 1024 × 1024 = 26,214,400 bytes.
    /// </summary>
    internal const long MaxAttachmentBytes = 25L * 1024L * 1024L;

    internal static string CreateTempPath(Attachment attachment, string? tempRoot = null)
    {
        var root = GetTempRoot(tempRoot);
        // A fresh GUID folder for each call keeps two attachments with the same filename from
        // overwriting each other.
        var folder = $"{attachment.Id}_{Guid.NewGuid():N}";
        return Path.Combine(root, folder, SanitizeFilename(attachment.Filename));
    }

    internal static void CleanupOldTempFolders(string? tempRoot = null, DateTime? utcNow = null)
    {
        var root = GetTempRoot(tempRoot);
        if (!Directory.Exists(root)) return;
        // Folders whose last write is more than one day before now are removed.
        var cutoff = (utcNow ?? DateTime.UtcNow).AddDays(-1);
        foreach (var directory in Directory.EnumerateDirectories(root))
            TryDeleteExpiredDirectory(directory, cutoff);
    }

    /// <summary>Formats a byte count for display (B, KB or MB); empty when the size is unknown.</summary>
    internal static string FormatSize(long? bytes) =>
        !bytes.HasValue ? "" :
        bytes < 1024 ? $"{bytes} B" :
        bytes < 1024 * 1024 ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{bytes / 1024.0:F1} KB") :
        string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{bytes / 1024.0 / 1024.0:F1} MB");

    /// <summary>
    /// Reads the whole stream with a hard 25 MB cap: stops as soon as the limit is exceeded (a clipboard/drag stream has no
    /// declared length and may lie about one) and returns <c>null</c>, so the caller reports the size error.
    /// </summary>
    internal static async Task<byte[]?> ReadBytesAsync(Stream stream)
    {
        if (stream.CanSeek && stream.Length > MaxAttachmentBytes) return null;
        using var ms = new MemoryStream();
        var buffer = new byte[81920];
        while (true)
        {
            var read = await stream.ReadAsync(buffer.AsMemory());
            if (read == 0) break;
            // The size is checked before the write, so the buffer never holds more than the cap.
            if (ms.Length + read > MaxAttachmentBytes) return null;
            ms.Write(buffer, 0, read);
        }
        return ms.ToArray();
    }

    internal static string GetTempRoot(string? tempRoot = null) =>
        Path.Combine(tempRoot ?? Path.GetTempPath(), "Norrebex", "attachments");

    internal static string SanitizeFilename(string filename)
    {
        // GetFileName keeps only the last path segment, so directory parts in the stored name
        // cannot place the file outside its folder.
        var name = Path.GetFileName(filename);
        // An empty or whitespace name becomes "attachment".
        if (string.IsNullOrWhiteSpace(name)) name = "attachment";
        foreach (var ch in Path.GetInvalidFileNameChars()) name = name.Replace(ch, '_');
        return name;
    }

    private static void TryDeleteExpiredDirectory(string directory, DateTime cutoff)
    {
        // Failures are ignored, so a folder that is in use is left for a later cleanup.
        try
        {
            if (Directory.GetLastWriteTimeUtc(directory) < cutoff)
                Directory.Delete(directory, recursive: true);
        }
        catch
        {
        }
    }
}
