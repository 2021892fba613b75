namespace Norrebex.Core.Models;

/// <summary>
/// One saved revision of a note, as stored in the note history LiteDB file.
/// </summary>
public sealed class NoteSnapshot
{
    public int Id { get; set; }
    public string ParentType { get; set; } = "";
    public int ParentId { get; set; }
    public string DeviceId { get; set; } = "";
    /// <summary>The gzip-compressed HTML.</summary>
    public byte[] ContentCompressed { get; set; } = [];
    public int? UncompressedSize { get; set; }
    public string? ContentHash { get; set; }
    public string? ChangeDescription { get; set; }
    public DateTime Timestamp { get; set; }
    public bool IsManualSave { get; set; }
    public int? PreviousSnapshotId { get; set; }
    public SnapshotFormat Format { get; set; }
    /// <summary>The image hashes the HTML refers to, for <see cref="SnapshotFormat.ImageReferences"/>.</summary>
    public List<string>? ImageRefs { get; set; }
}
