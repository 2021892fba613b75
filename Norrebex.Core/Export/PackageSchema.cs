/*
 * Immutable records describing an exported package, where each task nests its attachments, status
 * history, status episodes and folders as read-only lists.
 */
using System.Collections.Generic;

namespace Norrebex.Core.Export;

public sealed record PackageAttachment(
    string Filename, string MimeType, long Size, string CreatedDate, string Blob);

/// <summary>
/// Status values are plain ints and the change time is a string, so no format is enforced here.
/// </summary>
public sealed record PackageStatusChange(int From, int To, string ChangedAt);

/// <summary>
/// Records compare by value, but the list members compare by reference, so two tasks with equal
/// contents in separate lists are unequal.
/// </summary>
public sealed record PackageTask(
    string Id, string Uid, string Parent, int Order, string Name, string Description,
    int Status, string CreatedDate, string LastUpdate, bool Collapsed,
    string TaskType, string TaskSubtype, string KanbanProfile, string DodSteps,
    string StagesSnapshot, string Note,
    IReadOnlyList<PackageAttachment> Attachments,
    IReadOnlyList<PackageStatusChange> StatusChanges,
    IReadOnlyList<PackageStatusEpisode> StatusEpisodes,
    IReadOnlyList<PackageFolder> Folders);
