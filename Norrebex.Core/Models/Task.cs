namespace Norrebex.Core.Models;

/// <summary>
/// One row of the Tasks table, optionally with its children and attachments loaded.
/// </summary>
public sealed class Task
{
    public int Id { get; set; }
    /// <summary>The project the task was created in; children carry it too.</summary>
    public int ProjectId { get; set; }
    public int? ParentTaskId { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    /// <summary>The note as stored: <c>{"content", "html"}</c> JSON or plain HTML.</summary>
    public string? Notes { get; set; }
    public NorrebexStatus Status { get; set; }
    public NorrebexStatus ComputedStatus { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime LastUpdate { get; set; }
    public int? DisplayOrder { get; set; }
    public bool IsCollapsed { get; set; }
    public TaskType TaskType { get; set; }
    /// <summary>The stored subtype text, e.g. <c>todolist</c>.</summary>
    public string? TaskSubtype { get; set; }
    public int? KanbanProfileId { get; set; }
    public string? DodStepsJson { get; set; }
    public string? StagesSnapshot { get; set; }
    public string? SourcePath { get; set; }
    public string? Uid { get; set; }
    public List<Task> Children { get; set; } = [];
    public List<Attachment> Attachments { get; set; } = [];
}
