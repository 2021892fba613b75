namespace Norrebex.Core.Export;

using System.Collections.Generic;
using System.IO.Compression;

/// <summary>Picks an export part's DEFLATE level from its media type. Spending CPU to deflate
/// already-compressed bytes buys nothing; a file whose media type is unknown keeps full
/// compression.</summary>
public static class ExportCompression
{
    /// <summary>
    /// Matched case-insensitively against the bare type. OpenDocument and EPUB files are ZIP
    /// containers, so deflating them again gains little.
    /// </summary>
    static readonly HashSet<string> CompressedTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "application/pdf",
        "application/zip", "application/gzip", "application/x-gzip",
        "application/x-7z-compressed", "application/x-rar-compressed", "application/vnd.rar",
        "application/x-bzip2", "application/x-xz",
        "application/epub+zip",
        "application/vnd.oasis.opendocument.text",
        "application/vnd.oasis.opendocument.spreadsheet",
        "application/vnd.oasis.opendocument.presentation",
    };

    // Image types stored uncompressed — deflate helps, so they stay DEFLATE.
    static readonly HashSet<string> UncompressedImages = new(StringComparer.OrdinalIgnoreCase)
    {
        "image/svg+xml", "image/bmp", "image/x-ms-bmp", "image/tiff",
        "image/x-icon", "image/vnd.microsoft.icon",
    };

    /// <summary>The level <see cref="PackageWriter.CreatePart"/> should use for a part whose content
    /// type is <paramref name="mediaType"/>.</summary>
    public static CompressionLevel LevelFor(string? mediaType) =>
        IsAlreadyCompressed(mediaType) ? CompressionLevel.NoCompression : CompressionLevel.Optimal;

    /// <summary>True when <paramref name="mediaType"/> names a payload already compressed in its own
    /// encoding — most images, video, most audio, OOXML documents, archives. Unknown types stay
    /// false.</summary>
    public static bool IsAlreadyCompressed(string? mediaType)
    {
        // A missing type counts as uncompressed, so it gets Optimal.
        if (string.IsNullOrWhiteSpace(mediaType)) return false;
        // Only the text before the first ';' is compared. For example, "text/plain; charset=utf-8"
        // becomes "text/plain".
        var bare = mediaType.Split(';')[0].Trim();
        // Any image type not in the short uncompressed list is skipped.
        if (bare.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            return !UncompressedImages.Contains(bare);
        if (bare.StartsWith("video/", StringComparison.OrdinalIgnoreCase)) return true;
        if (bare.StartsWith("audio/", StringComparison.OrdinalIgnoreCase))
        {
            // PCM WAV is stored uncompressed; other audio encodings are compressed in their own right.
            return !bare.Equals("audio/wav", StringComparison.OrdinalIgnoreCase)
                && !bare.Equals("audio/x-wav", StringComparison.OrdinalIgnoreCase);
        }
        // OOXML documents are ZIP containers and are matched by prefix rather than listed one by
        // one.
        if (bare.StartsWith("application/vnd.openxmlformats-", StringComparison.OrdinalIgnoreCase)) return true;
        return CompressedTypes.Contains(bare);
    }
}
