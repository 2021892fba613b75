/*
 * Reports a merge's outcome: new database ids per package task, change counts, and history or
 * extension problems.
 */
namespace Norrebex.Core.Export;

public sealed record MergeResult(
	int ProjectId,
	IReadOnlyDictionary<string, int> TaskIds,   // package taskId → new DB id
	int Added, int Updated, int Kept,
	int AttachmentsAdded, int SnapshotsAdded,
	string? HistoryError,
	IReadOnlyList<ExtensionIssue> ExtensionIssues);
