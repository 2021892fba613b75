using System.Threading;

namespace Norrebex.Core.Export;

/// <summary>
/// One optional extension that contributes members to a package.
/// </summary>
public interface IPackageExtension
{
    string Id { get; }
    string Name { get; }

    /// <summary>The format version this build writes its members under.</summary>
    int FormatVersion { get; }

    /// <summary>
    /// Write this extension's members for the given tasks, returning how many members it
    /// contributed.
    /// </summary>
    int Export(IReadOnlyDictionary<int, string> tasks, IExtensionWriter writer, CancellationToken cancel);

    /// <summary>
    /// Read this extension's members for the tasks the host mapped.
    /// </summary>
    void Import(IExtensionReader reader, IReadOnlyDictionary<string, int> tasks, ImportMode mode, int formatVersion, CancellationToken cancel);
}

public interface IExtensionReader
{
    IEnumerable<string> Parts { get; }
    Stream Open(string relativePath);
    string ReadText(string relativePath);
}

public interface IExtensionWriter
{
    /// <summary>
    /// compress defaults to true, so callers must pass false to store a member uncompressed.
    /// </summary>
    Stream Create(string relativePath, string mediaType, bool compress = true);
    void AddText(string relativePath, string mediaType, string content);
}
