/*
 * Describes an import destination: a project id, its name, and how it was matched.
 */
namespace Norrebex.Core.Export;

public sealed record ImportTarget(int ProjectId, string Name, TargetMatch MatchedBy);
