/*
 * Defines the JSON shape of meta.json: format version, generator, export time, project identity,
 * item counts and extensions, each under a fixed camelCase key.
 */
using System.Text.Json.Serialization;

// The DTO of the export package — data-contract, so attribute names without naming policy.
namespace Norrebex.Core.Export;

/// <summary>
/// ExportedAt stays a plain string, so this type neither parses nor checks its date format.
/// </summary>
public sealed record PackageMeta(
	[property: JsonPropertyName("formatVersion")] int FormatVersion,
	[property: JsonPropertyName("generator")]     string Generator,
	[property: JsonPropertyName("exportedAt")]    string ExportedAt,
	[property: JsonPropertyName("project")]       PackageMetaProject Project,
	[property: JsonPropertyName("counts")]        PackageCounts Counts,
	[property: JsonPropertyName("extensions")]    IReadOnlyList<PackageMetaExtension> Extensions);

public sealed record PackageMetaProject(
	[property: JsonPropertyName("uid")]      string Uid,
	[property: JsonPropertyName("emoji")]    string Emoji,
	[property: JsonPropertyName("name")]     string Name,
	[property: JsonPropertyName("archived")] bool Archived);

/// <summary>
/// Bytes is a long because a package's total can pass int.MaxValue, about 2.1 GB.
/// </summary>
public sealed record PackageCounts(
	[property: JsonPropertyName("tasks")]       int Tasks,
	[property: JsonPropertyName("attachments")] int Attachments,
	[property: JsonPropertyName("snapshots")]   int Snapshots,
	[property: JsonPropertyName("blobs")]       int Blobs,
	[property: JsonPropertyName("bytes")]       long Bytes);
