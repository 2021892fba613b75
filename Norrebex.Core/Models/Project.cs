namespace Norrebex.Core.Models;

/// <summary>
/// One row of the Projects table, from main.db or archive.db.
/// </summary>
public sealed class Project
{
    public int Id { get; set; }
    public string Emoji { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime LastUpdate { get; set; }
    public NorrebexStatus ComputedStatus { get; set; }
    public int? DisplayOrder { get; set; }
    /// <summary>Set only for a project read from the archive.</summary>
    public DateTime? ArchivedDate { get; set; }
    /// <summary>The .md folders, one path per line.</summary>
    public string? MdRepoPath { get; set; }
    public string? Uid { get; set; }
}
