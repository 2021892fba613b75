/*
 * Immutable records that shape an exported package: metadata, then a project whose ordered roots
 * and folders refer to tasks by string, with folders listing their own ordered task items.
 */
using Norrebex.Core.Models;
using System.Text.Json.Serialization;

namespace Norrebex.Core.Export;

public sealed record PackageMetaExtension(string Id, string Name, int FormatVersion, int Tasks);

/// <summary>
/// All dates are kept as strings, and LastUpdate and ArchivedDate may be null.
/// </summary>
public sealed record PackageProject(string Uid, string Emoji, string Name, string? Description, string CreatedDate, string? LastUpdate, string? ArchivedDate, IReadOnlyList<PackageRoot> Roots, IReadOnlyList<PackageFolder> Folders);

public sealed record PackageRoot(string Task, int Order);

/// <summary>
/// Parent is nullable, and each folder carries its own ordered item list.
/// </summary>
public sealed record PackageFolder(string Id, string? Parent, string Name, int Order, bool Collapsed, string CreatedDate, IReadOnlyList<PackageFolderItem> Items);

public sealed record PackageFolderItem(string Task, string Type, int Order);
