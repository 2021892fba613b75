using System.Text.Json;

namespace Norrebex.Core.Export;

// The file format, and the rules that hold up before a project is ever opened.
public static class PackageFormat
{
    public const string FileExtension = ".and";
    public const string MimeType = "application/vnd.norrebex.project+zip";
    public const string MimeTypeEntry = "mimetype";

    public const string ManifestEntry = "META-INF/manifest.json";

    /// <summary>
    /// The mimetype entry must be stored uncompressed as the first entry, so its content starts at
    /// byte 38: a 30-byte local header plus the 8-byte name.
    /// </summary>
    public const int MimeTypeOffset = 38; // zero compression (30 byte header) + "mimetype" (8)

    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
    };

    private static readonly System.Buffers.SearchValues<char> PathChars =
        System.Buffers.SearchValues.Create("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789._-/");
    private static readonly HashSet<string> ForbiddenSegments = new() { "", ".", ".." };

    // Any part name must pass this; who decides an unknown one is required stays with the reader.
    public static bool IsValidPartPath(string path) =>
        !string.IsNullOrEmpty(path)
        && path.Length <= 260
        && !path.AsSpan().ContainsAnyExcept(PathChars)
        && path is not (MimeTypeEntry or ManifestEntry)
        && !path.Split('/').Any(ForbiddenSegments.Contains);
}
