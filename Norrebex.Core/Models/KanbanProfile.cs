namespace Norrebex.Core.Models;

/// <summary>
/// A reusable board shape: its stage columns, the DoD steps of each stage and optional WIP limits.
/// </summary>
public sealed class KanbanProfile
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public List<string> Stages { get; set; } = [];
    public List<DodStepTemplate> DodSteps { get; set; } = [];
    /// <summary>Per-stage card limits; null when the profile sets none.</summary>
    public Dictionary<string, int>? WipLimits { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime LastModified { get; set; }
}
