using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Norrebex.Core.Export;
using Norrebex.Core.Services;
using Microsoft.Data.Sqlite;

namespace Norrebex.UI.Services;

/// <summary>
/// Bridges the export/import engine onto the shell's connection factories and the shared
/// <see cref="NoteHistoryService"/> instance. Each call runs on its own thread with its own connections,
/// opened for that call and disposed when it ends.
/// </summary>
internal sealed class ProjectTransferService
{
    private readonly Func<SqliteConnection> _openMain;
    private readonly Func<SqliteConnection> _openArchive;
    private readonly Func<SqliteConnection> _openProfiles;
    private readonly NoteHistoryService _noteHistory;
    private readonly Func<IReadOnlyList<IPackageExtension>> _extensions;
    private readonly string _generator;

    public ProjectTransferService(Func<SqliteConnection> openMain, Func<SqliteConnection> openArchive,
                                  Func<SqliteConnection> openProfiles, NoteHistoryService noteHistory,
                                  Func<IReadOnlyList<IPackageExtension>> extensions, string generator)
    {
        _openMain = openMain;
        _openArchive = openArchive;
        _openProfiles = openProfiles;
        _noteHistory = noteHistory;
        _extensions = extensions;
        _generator = generator;
    }

    /// <summary>
    /// Runs on a pool thread with the three connections it needs; all three are disposed when the
    /// export returns or throws. A cancel raised before the task starts means the export never
    /// runs.
    /// </summary>
    public Task<ExportResult> ExportAsync(
        int projectId, bool archived, string path,
        IProgress<ExportProgress>? progress = null, CancellationToken cancel = default)
        => Task.Run(() =>
        {
            using var main = _openMain();
            using var archive = _openArchive();
            using var profiles = _openProfiles();
            return new ProjectExporter(main, archive, profiles, _noteHistory, _generator, _extensions())
                .Export(projectId, archived, path, progress, cancel);
        }, cancel);

    public Task<PackagePreview> PreviewAsync(string path) => Task.Run(() =>
    {
        // Meta, target resolution and extension availability are all read off the calling thread;
        // the connection pair below is ours alone.
        PackageMeta meta;
        // The package reader is closed before any database connection opens, so the file is not
        // held during target lookup.
        using (var reader = PackageReader.Open(path))
            meta = PackageContent.ReadMeta(reader);

        using var main = _openMain();
        using var profiles = _openProfiles();
        var importer = Importer(main, profiles);
        // FindTarget and UnavailableExtensions share one importer, so both see the same extension
        // set. The size is read from disk after the reader has closed.
        return new PackagePreview(meta, importer.FindTarget(meta), importer.UnavailableExtensions(meta),
                                  new FileInfo(path).Length);
    });

    /// <summary>
    /// Opens no archive connection; importing as new needs only the main and profile databases.
    /// </summary>
    public Task<ImportResult> ImportAsNewAsync(string path, IProgress<ImportProgress>? progress = null,
                                               CancellationToken cancel = default)
        => Task.Run(() =>
        {
            using var main = _openMain();
            using var profiles = _openProfiles();
            return Importer(main, profiles).ImportAsNew(path, progress, cancel);
        }, cancel);

    /// <summary>
    /// projectId names an existing project in the main database that the package content is merged
    /// into.
    /// </summary>
    public Task<MergeResult> MergeAsync(string path, int projectId, IProgress<ImportProgress>? progress = null,
                                        CancellationToken cancel = default)
        => Task.Run(() =>
        {
            using var main = _openMain();
            using var profiles = _openProfiles();
            return Importer(main, profiles).MergeInto(path, projectId, progress, cancel);
        }, cancel);

    // Extensions are fetched afresh for every importer, so each call sees the current set.
    private ProjectImporter Importer(SqliteConnection main, SqliteConnection profiles) =>
        new(main, profiles, _noteHistory, _extensions());
}
