namespace Norrebex.Core.Export;

/// <summary>
/// One saved revision of a document.
/// </summary>
public sealed record PackageSnapshot(
    string Id,
    string? Previous,
    DateTime Timestamp,
    bool IsManualSave,
    string? DeviceId,
    string? ChangeDescription,
    string? ContentHash,
    string Content,
    int? Size = null);

/// <summary>
/// A kanban profile with its stages, definition-of-done steps and WIP limits.
/// </summary>
public sealed record PackageKanbanProfile(
    string Id,
    string Name,
    string? Description,
    string Stages,
    string DodSteps,
    string WipLimits,
    string? CreatedDate,
    string? LastModified);
