namespace Norrebex.Core.Models;

/// <summary>
/// A file attached to a task; the bytes are read separately.
/// </summary>
public sealed class Attachment
{
    public int Id { get; set; }
    public string ParentType { get; set; } = "task";
    public int ParentId { get; set; }
    public string Filename { get; set; } = "";
    public string? MimeType { get; set; }
    public long FileSize { get; set; }
    public DateTime CreatedDate { get; set; }
}
