namespace Norrebex.Core.Services;

/// <summary>One snapshot of an import group; Key/PreviousKey are group-local.</summary>
public sealed record ImportedSnapshot(
    string   Key,
    string?  PreviousKey,
    int      ParentId,
    string   Html,
    DateTime Timestamp,
    bool     IsManualSave,
    string   DeviceId,
    string?  ChangeDescription,
    string   ContentHash,
    int?     UncompressedSize);
