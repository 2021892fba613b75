namespace Norrebex.Core.Export;

/// <summary>
/// Summary of one import as a new project; TaskIds maps each package task id to its new database id.
/// </summary>
public sealed record ImportResult(
    int ProjectId,
    IReadOnlyDictionary<string, int> TaskIds,
    int Attachments,
    int Snapshots,
    IReadOnlyList<ExtensionIssue> ExtensionIssues);

/// <summary>
/// The package written, its size on disk and the extensions that failed to contribute.
/// </summary>
public sealed record ExportResult(string Path, long FileSize, IReadOnlyList<ExtensionIssue> ExtensionIssues);

/// <summary>
/// What the user sees before importing: the package's meta, the project it would update (if any),
/// the extensions this program can't read, and the file's size.
/// </summary>
public sealed record PackagePreview(
    PackageMeta Meta,
    ImportTarget? Target,
    IReadOnlyList<ExtensionIssue> UnavailableExtensions,
    long FileSize);
