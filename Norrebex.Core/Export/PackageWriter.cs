using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Norrebex.Core.Export;

/// <summary>
/// Writes a package: <c>mimetype</c> first and stored, then the parts, then the manifest that
/// lists each part's size and SHA-256. Everything goes to a temporary file beside the target,
/// which <see cref="Complete"/> moves into place; disposing without completing deletes it, so a
/// failed or cancelled export leaves nothing behind and never touches an existing file.
/// </summary>
public sealed class PackageWriter : IDisposable
{
    private readonly string _path;
    private readonly string _tempPath;
    private readonly FileStream _file;
    private readonly ZipArchive _zip;
    private readonly List<PackagePart> _parts = new();
    private readonly HashSet<string> _paths = new(StringComparer.Ordinal);
    private PartStream? _open;
    private bool _completed;

    public PackageWriter(string path)
    {
        _path = Path.GetFullPath(path);
        _tempPath = Path.Combine(Path.GetDirectoryName(_path)!,
            $".{Path.GetFileName(_path)}.{Guid.NewGuid():N}.tmp");
        _file = new FileStream(_tempPath, FileMode.CreateNew, FileAccess.ReadWrite);
        try
        {
            // A seekable stream lets the ZIP write sizes into the local header rather than a
            // trailing descriptor, so the MIME type sits at a fixed offset.
            _zip = new ZipArchive(_file, ZipArchiveMode.Create, leaveOpen: true);
            using var mimetype = _zip.CreateEntry(PackageFormat.MimeTypeEntry, CompressionLevel.NoCompression).Open();
            mimetype.Write(Encoding.ASCII.GetBytes(PackageFormat.MimeType));
        }
        catch
        {
            Abandon();
            throw;
        }
    }

    /// <summary>
    /// A new part; the returned stream records it in the manifest when disposed. The ZIP holds one
    /// open entry at a time, so a part still open is closed first.
    /// </summary>
    public Stream CreatePart(string path, string mediaType, bool required, CompressionLevel? level = null)
    {
        if (!PackageFormat.IsValidPartPath(path))
            throw new ArgumentException($"'{path}' can't name a package part.", nameof(path));
        if (!_paths.Add(path))
            throw new InvalidOperationException($"The package already holds '{path}'.");
        _open?.Dispose();
        var entry = _zip.CreateEntry(path, level ?? ExportCompression.LevelFor(mediaType));
        return _open = new PartStream(this, entry.Open(), path, mediaType, required);
    }

    /// <summary>Whether a part of this path was created, open or closed.</summary>
    public bool Contains(string path) => _paths.Contains(path);

    /// <summary>Writes the manifest, closes the ZIP and moves it over <c>path</c>.</summary>
    public void Complete()
    {
        _open?.Dispose();
        using (var manifest = _zip.CreateEntry(PackageFormat.ManifestEntry, CompressionLevel.Optimal).Open())
            JsonSerializer.Serialize(manifest, new PackageManifest(_parts), PackageFormat.Json);
        _zip.Dispose();
        _file.Dispose();
        File.Move(_tempPath, _path, overwrite: true);
        _completed = true;
    }

    public void Dispose()
    {
        if (!_completed)
            Abandon();
    }

    /// <summary>
    /// The ZIP is dropped unfinished rather than disposed: disposing would write its directory into
    /// a file about to be deleted, and could fail again on the error that got us here.
    /// </summary>
    private void Abandon()
    {
        _completed = true;
        _file.Dispose();
        File.Delete(_tempPath);
    }

    private void Closed(PartStream part, PackagePart record)
    {
        _parts.Add(record);
        if (_open == part)
            _open = null;
    }

    /// <summary>Counts and hashes what is written, for the manifest.</summary>
    private sealed class PartStream(PackageWriter owner, Stream inner, string path, string mediaType, bool required)
        : Stream
    {
        private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        private long _count;
        private bool _disposed;

        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            inner.Write(buffer);
            _hash.AppendData(buffer);
            _count += buffer.Length;
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => !_disposed;
        public override long Length => _count;
        public override long Position { get => _count; set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        // Both the extension writer and the owner may close a part, so only the first close counts.
        protected override void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                _disposed = true;
                inner.Dispose();
                owner.Closed(this, new PackagePart(path, mediaType, _count,
                    Convert.ToHexStringLower(_hash.GetHashAndReset()), required));
                _hash.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
