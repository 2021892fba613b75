/*
 * Holds the package's fixed part paths and content types; per-task parts are keyed by task id,
 * blobs by SHA-256 hash.
 */
namespace Norrebex.Core.Export;

// The .norrebex package format: part names and content types.
public static class ProjectPackage
{
	public const int FormatVersion = 1;

	public const string MetaPart          = "meta.json";
	public const string ProjectPart       = "project.json";
	public const string KanbanProfilesPart = "profiles/kanban.json";

	/// <summary>
	/// For taskId "7" this gives "tasks/7.json", and NotePart and HistoryPart give "notes/7.html"
	/// and "history/7.jsonl".
	/// </summary>
	public static string TaskPart(string taskId) => $"tasks/{taskId}.json";
	public static string NotePart(string taskId) => $"notes/{taskId}.html";
	public static string HistoryPart(string taskId) => $"history/{taskId}.jsonl";
	/// <summary>
	/// For hash "ab12", BlobPart gives the stored path "blobs/sha256/ab12", while BlobRef gives the
	/// in-content reference "sha256:ab12".
	/// </summary>
	public static string BlobPart(string hash) => $"blobs/sha256/{hash}";

	// Content reference inside the package.
	public static string BlobRef(string hash) => $"sha256:{hash}";

	public const string HtmlType  = "text/html";
	public const string JsonLinesType = "application/jsonl";
	public const string DefaultBlobType = "application/octet-stream";
}
