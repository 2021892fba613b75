namespace Norrebex.Core.Services;

/// <summary>
/// Result of applying a snapshot group: <see cref="Ids"/> maps every group key to its DB id.
/// </summary>
public sealed record SnapshotImport(IReadOnlyDictionary<string, int> Ids, int Added);
