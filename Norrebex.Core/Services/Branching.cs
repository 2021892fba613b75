using Norrebex.Core.Models;

namespace Norrebex.Core.Services;

/// <summary>Branch-creation request from the CLI/UI.</summary>
public sealed record BranchRequest(string Emoji, string Name, string Description);

/// <summary>Branches of one project + their derived status (for <c>list</c>).</summary>
public sealed record BranchInfo(Link Link, int ProjectId, string Emoji, string Name, NorrebexStatus Status);

/// <summary>A branch's edge back to the work item it was branched from.</summary>
public sealed record OriginInfo(Link Link, bool SourceExists, string? Label, int? SourceProjectId, int? SourceTaskId, bool SourceArchived);
