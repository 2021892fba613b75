using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Norrebex.Core.Content;

namespace Norrebex.Core.Export;

/// <summary>
/// A package opened for reading. Open checks the container before anything reads it: the
/// <c>mimetype</c> entry, the manifest, and that the manifest and the ZIP list the same parts with
/// the same sizes. Every part read through <see cref="OpenPart"/> is then checked against the
/// manifest's size and SHA-256, so the checks in <see cref="PackageContent"/> can trust the manifest.
/// </summary>
public sealed class PackageReader : IDisposable
{
    /// <summary>Most parts one package may list; far beyond any project a person keeps.</summary>
    private const int MaxParts = 200_000;

    /// <summary>Most bytes all parts together may unpack to (16 GiB); attachments make up most of it.</summary>
    private const long MaxTotalBytes = 16L * 1024 * 1024 * 1024;

    /// <summary>
    /// Largest part read whole into memory (256 MiB): JSON, notes, history and note images.
    /// Attachments stream through <see cref="OpenPart"/> and are not bound by it.
    /// </summary>
    private const int MaxInMemoryBytes = 256 * 1024 * 1024;

    /// <summary>Largest manifest (64 MiB); even <see cref="MaxParts"/> entries stay well below it.</summary>
    private const int MaxManifestBytes = 64 * 1024 * 1024;

    private readonly FileStream _file;
    private readonly ZipArchive _zip;
    private readonly Dictionary<string, PackagePart> _parts;
    private readonly Dictionary<string, ZipArchiveEntry> _entries;

    private PackageReader(FileStream file, ZipArchive zip, PackageManifest manifest,
        Dictionary<string, PackagePart> parts, Dictionary<string, ZipArchiveEntry> entries)
    {
        _file = file;
        _zip = zip;
        Manifest = manifest;
        _parts = parts;
        _entries = entries;
    }

    public PackageManifest Manifest { get; }

    public static PackageReader Open(string path)
    {
        var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            // The fixed header is checked on the raw bytes first, so any other file, ZIP or not,
            // is told apart from a Norrebex package that is merely broken.
            if (!StartsWithMimeType(file))
                throw new PackageException(PackageProblem.NotAPackage, "The file is not a Norrebex package.");
            file.Position = 0;
            ZipArchive zip;
            try { zip = new ZipArchive(file, ZipArchiveMode.Read, leaveOpen: true); }
            catch (InvalidDataException e) { throw Damaged("The package's ZIP directory can't be read.", e); }
            try
            {
                var entries = Entries(zip);
                var manifest = ReadManifest(entries);
                return new PackageReader(file, zip, manifest, MatchParts(manifest, entries), entries);
            }
            catch
            {
                zip.Dispose();
                throw;
            }
        }
        catch
        {
            file.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The first local header: a stored entry named <c>mimetype</c> with no extra field, so the
    /// MIME type itself starts at <see cref="PackageFormat.MimeTypeOffset"/>.
    /// </summary>
    private static bool StartsWithMimeType(FileStream file)
    {
        var expected = Encoding.ASCII.GetBytes(PackageFormat.MimeType);
        var head = new byte[PackageFormat.MimeTypeOffset + expected.Length];
        if (file.ReadAtLeast(head, head.Length, throwOnEndOfStream: false) < head.Length)
            return false;
        return BinaryPrimitives.ReadUInt32LittleEndian(head) == 0x04034b50
            && BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(8)) == 0 // stored
            && BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(26)) == PackageFormat.MimeTypeEntry.Length
            && BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(28)) == 0 // no extra field
            && head.AsSpan(30, PackageFormat.MimeTypeEntry.Length).SequenceEqual(Encoding.ASCII.GetBytes(PackageFormat.MimeTypeEntry))
            && head.AsSpan(PackageFormat.MimeTypeOffset).SequenceEqual(expected);
    }

    /// <summary>Every entry by name; the directory must also name <c>mimetype</c> first, stored.</summary>
    private static Dictionary<string, ZipArchiveEntry> Entries(ZipArchive zip)
    {
        var length = PackageFormat.MimeType.Length;
        // The central directory is what ZIP readers trust, so it has to agree with the header.
        if (zip.Entries.Count == 0 || zip.Entries[0] is not { FullName: PackageFormat.MimeTypeEntry } first
            || first.Length != length || first.CompressedLength != length)
            throw new PackageException(PackageProblem.NotAPackage, "The file is not a Norrebex package.");
        if (zip.Entries.Count > MaxParts + 2)
            throw new PackageException(PackageProblem.TooLarge, $"The package holds more than {MaxParts} parts.");
        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
        foreach (var entry in zip.Entries)
            if (!entries.TryAdd(entry.FullName, entry))
                throw Damaged($"'{entry.FullName}' appears twice in the package.");
        return entries;
    }

    private static PackageManifest ReadManifest(Dictionary<string, ZipArchiveEntry> entries)
    {
        if (!entries.TryGetValue(PackageFormat.ManifestEntry, out var entry))
            throw Damaged("The package has no manifest.");
        if (entry.Length > MaxManifestBytes)
            throw new PackageException(PackageProblem.TooLarge, "The package's manifest is too large.");
        try
        {
            using var stream = entry.Open();
            var manifest = JsonSerializer.Deserialize<PackageManifest>(stream, PackageFormat.Json);
            return manifest?.Parts is null || manifest.Parts.Any(p => p is null)
                ? throw Damaged("The package's manifest is incomplete.")
                : manifest;
        }
        catch (Exception e) when (e is JsonException or InvalidDataException)
        {
            throw Damaged("The package's manifest can't be read.", e);
        }
    }

    /// <summary>
    /// Manifest and ZIP must list the same parts, one to one, with the declared sizes; the two
    /// fixed entries are no parts.
    /// </summary>
    private static Dictionary<string, PackagePart> MatchParts(PackageManifest manifest,
        Dictionary<string, ZipArchiveEntry> entries)
    {
        entries.Remove(PackageFormat.MimeTypeEntry);
        entries.Remove(PackageFormat.ManifestEntry);
        if (manifest.Parts.Count > MaxParts)
            throw new PackageException(PackageProblem.TooLarge, $"The package lists more than {MaxParts} parts.");

        var parts = new Dictionary<string, PackagePart>(StringComparer.Ordinal);
        long total = 0;
        foreach (var part in manifest.Parts)
        {
            if (part.Path is null || !PackageFormat.IsValidPartPath(part.Path) || part.MediaType is null
                || part.Sha256 is null || !BlobRef.IsHash(part.Sha256) || part.Size < 0)
                throw Damaged("The manifest lists a part it doesn't describe.");
            if (!parts.TryAdd(part.Path, part))
                throw Damaged($"The manifest lists '{part.Path}' twice.");
            if (!entries.TryGetValue(part.Path, out var entry) || entry.Length != part.Size)
                throw Damaged($"'{part.Path}' is missing or not the size the manifest gives.");
            total += part.Size;
            if (total > MaxTotalBytes)
                throw new PackageException(PackageProblem.TooLarge, "The package unpacks to more than the limit.");
        }
        // Each part found its own entry above, so equal counts leave no entry unlisted.
        if (entries.Count != parts.Count)
            throw Damaged("The package holds a file its manifest doesn't list.");
        return parts;
    }

    public bool Contains(string path) => _parts.ContainsKey(path);

    public PackagePart? Part(string path) => _parts.GetValueOrDefault(path);

    /// <summary>The required parts <paramref name="isKnown"/> doesn't recognise, in manifest order.</summary>
    public IReadOnlyList<string> UnknownRequiredParts(Func<string, bool> isKnown) =>
        Manifest.Parts.Where(p => p.Required && !isKnown(p.Path)).Select(p => p.Path).ToList();

    /// <summary>
    /// The part's bytes. Reading to the end checks them against the manifest: a wrong length or
    /// hash throws <see cref="PackageProblem.Damaged"/>.
    /// </summary>
    public Stream OpenPart(string path)
    {
        var part = Part(path) ?? throw Damaged($"'{path}' is missing from the package.");
        try { return new VerifyingStream(_entries[path].Open(), part); }
        catch (InvalidDataException e) { throw Damaged($"'{path}' can't be read.", e); }
    }

    public byte[] ReadBytes(string path)
    {
        var part = Part(path) ?? throw Damaged($"'{path}' is missing from the package.");
        if (part.Size > MaxInMemoryBytes)
            throw new PackageException(PackageProblem.TooLarge, $"'{path}' is too large to read.");
        using var stream = OpenPart(path);
        using var buffer = new MemoryStream((int)part.Size);
        // CopyTo reads to the end, which is where the stream checks the hash.
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    public string ReadText(string path) => Encoding.UTF8.GetString(ReadBytes(path));

    /// <summary>Never null: a part that is JSON null or not JSON at all is damage.</summary>
    public T ReadJson<T>(string path)
    {
        var bytes = ReadBytes(path);
        try
        {
            return JsonSerializer.Deserialize<T>(bytes, PackageFormat.Json)
                ?? throw Damaged($"'{path}' is empty.");
        }
        catch (JsonException e)
        {
            throw Damaged($"'{path}' isn't valid JSON.", e);
        }
    }

    public void Dispose()
    {
        _zip.Dispose();
        _file.Dispose();
    }

    private static PackageException Damaged(string message, Exception? inner = null) =>
        new(PackageProblem.Damaged, message, inner);

    /// <summary>
    /// Hashes and counts what is read; more bytes than declared, or a wrong hash or length at the
    /// end, is damage.
    /// </summary>
    private sealed class VerifyingStream(Stream inner, PackagePart part) : Stream
    {
        private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        private long _count;
        private bool _verified;

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public override int Read(Span<byte> buffer)
        {
            int read;
            try { read = inner.Read(buffer); }
            catch (InvalidDataException e) { throw Damaged($"'{part.Path}' can't be read.", e); }
            _hash.AppendData(buffer[..read]);
            _count += read;
            if (_count > part.Size)
                throw Damaged($"'{part.Path}' is longer than the manifest says.");
            // An empty buffer reads nothing without being at the end.
            if (read == 0 && buffer.Length > 0 && !_verified)
            {
                _verified = true;
                if (_count != part.Size || Convert.ToHexStringLower(_hash.GetHashAndReset()) != part.Sha256)
                    throw Damaged($"'{part.Path}' doesn't match the manifest.");
            }
            return read;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => part.Size;
        public override long Position { get => _count; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
                _hash.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
