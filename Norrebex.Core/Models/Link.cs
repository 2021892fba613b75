namespace Norrebex.Core.Models;

/// <summary>
/// A link from a task to a project, such as a branch (<see cref="LinkKind"/>).
/// </summary>
public sealed class Link
{
    public int Id { get; init; }
    public string Kind { get; init; } = "";
    public string SourceType { get; init; } = "";
    public int SourceId { get; init; }
    public string SourceLabel { get; init; } = "";
    public int TargetProjectId { get; init; }
    public DateTime CreatedDate { get; init; }
}
