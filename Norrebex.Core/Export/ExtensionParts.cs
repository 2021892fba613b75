namespace Norrebex.Core.Export;

using System.IO.Compression;

/// <summary>
/// Part naming for an extension, kept apart from the reader and writer.
/// <para>
/// An extension's identity is not a name inside its part namespace: it is the explicit
/// <c>extension.json</c> descriptor.
/// </para>
/// </summary>
public static class ExtensionParts
{
    /// <summary>Every part an extension owns lives under this root.</summary>
    public const string Root = "extensions/";

    /// <summary>Identity is explicit: the part name does not have to be, and is not, the id.</summary>
    public const string Descriptor = "extension.json";

    /// <summary>The reserved folder for an extension's parts — including its descriptor.</summary>
    public static string Folder(string extensionId) => Root + extensionId + "/";

    /// <summary>
    /// Whether <paramref name="id"/> can form a part path: it must be non-empty, must not contain a
    /// path separator, and its descriptor path must be a valid part path.
    /// </summary>
    public static bool IsValidId(string id) =>
        !string.IsNullOrEmpty(id) && !id.Contains('/') &&
        PackageFormat.IsValidPartPath(Folder(id) + Descriptor);
}

/// <summary>
/// An extension's identity, stored explicitly as JSON rather than inferred from its folder name.
/// </summary>
public sealed record ExtensionDescriptor(string Id, int FormatVersion);

/// <summary>
/// Writes an extension's parts into its folder of the package.
/// </summary>
internal sealed class ExtensionWriter : IExtensionWriter
{
    readonly PackageWriter _writer;
    readonly string _folder;
    Stream? _open;

    /// <summary>
    /// The folder is fixed here, so every part this writer creates lands under
    /// extensions/&lt;id&gt;/.
    /// </summary>
    public ExtensionWriter(PackageWriter writer, string extensionId)
    {
        _writer = writer;
        _folder = ExtensionParts.Folder(extensionId);
    }

    public Stream Create(string relativePath, string mediaType, bool compress = true)
    {
        // Only an exact top-level match is refused. "sub/extension.json" passes.
        if (relativePath == ExtensionParts.Descriptor)
            throw new ArgumentException("'extension.json' is written by the host.", nameof(relativePath));
        // The level comes from the caller's flag, not from ExportCompression.LevelFor. _open keeps
        // only the latest stream, so CloseOpenPart disposes only the most recently created part.
        _open = _writer.CreatePart(_folder + relativePath, mediaType, false,
            compress ? CompressionLevel.Optimal : CompressionLevel.NoCompression);
        // A part is counted when it is created, before any bytes are written.
        PartsWritten++;
        return _open;
    }

    public void AddText(string relativePath, string mediaType, string content)
    {
        // Disposing closes the part before returning. Encoding.UTF8.GetBytes emits no byte-order
        // mark.
        using var stream = Create(relativePath, mediaType);
        stream.Write(System.Text.Encoding.UTF8.GetBytes(content));
    }

    /// <summary>How many parts this extension wrote.</summary>
    public int PartsWritten { get; private set; }

    /// <summary>Close the open part stream so the next part can be written.</summary>
    public void CloseOpenPart() => _open?.Dispose();
}

/// <summary>Reads an extension's parts only.</summary>
internal sealed class ExtensionReader : IExtensionReader
{
    readonly PackageReader _reader;
    readonly string _folder;

    public ExtensionReader(PackageReader reader, string extensionId)
    {
        _reader = reader;
        _folder = ExtensionParts.Folder(extensionId);
    }

    /// <summary>
    /// The result is an ordinal prefix match with the descriptor hidden, and subfolders are kept.
    /// For example, "extensions/x/a/b.txt" yields "a/b.txt". Each read rebuilds the list.
    /// </summary>
    public IEnumerable<string> Parts =>
        _reader.Manifest.Parts.Select(p => p.Path)
               .Where(p => p.StartsWith(_folder, StringComparison.Ordinal))
               .Select(p => p[_folder.Length..])
               .Where(p => p != ExtensionParts.Descriptor)
               .ToList();

    public Stream Open(string relativePath) => _reader.OpenPart(_folder + relativePath);
    public string ReadText(string relativePath) => _reader.ReadText(_folder + relativePath);
}
