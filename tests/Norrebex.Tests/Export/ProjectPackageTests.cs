/*
 * Round-trips projects through the .and package format, using the exporter and importer the app
 * uses, each over a TestData folder. The tests cover a full export followed by an import as a new
 * project, merging a package back into a changed project, and refusing a package whose bytes were
 * altered. They also check that a cancelled export leaves nothing behind and that the MIME type
 * sits at a fixed offset near the start of the file.
 */
using System.Text;
using Norrebex.Core.Export;

namespace Norrebex.Tests.Export;

/// <summary>Export and import of .and packages, through the exporter and importer the program uses.</summary>
public sealed class ProjectPackageTests
{
    const string Note = "<p>Plan <img src=\"data:image/png;base64,iVBORw0KGgo=\"></p>";
    /// <summary>
    /// 64 bytes from i*7+3, kept to the low byte, give a run that is easy to find again in the
    /// exported file.
    /// </summary>
    static readonly byte[] Bytes = Enumerable.Range(0, 64).Select(i => (byte)(i * 7 + 3)).ToArray();

    static ProjectExporter Exporter(TestData data) => new(data.Db.MainConnection, data.Db.ArchiveConnection,
        data.Db.ProfilesConnection, data.History, "Norrebex test", []);

    /// <summary>
    /// The xUnit test's cancellation token, so a stopped run also stops the export or import.
    /// </summary>
    static CancellationToken Cancel => TestContext.Current.CancellationToken;

    static ProjectImporter Importer(TestData data) =>
        new(data.Db.MainConnection, data.Db.ProfilesConnection, data.History);

    [Fact]
    public void ExportThenImportAsNew_KeepsTasksNotesAttachmentsAndHistory()
    {
        using var source = new TestData();
        var projectId = source.Projects.CreateProject("📦", "Alpha", "First");
        var root = source.Projects.CreateTask(projectId, "Root");
        var child = source.Projects.CreateChildTask(root, projectId, "Child", "Details");
        source.Projects.UpdateTaskNotes(child, Note);
        source.History.SaveSnapshot("task", child, Note, isManualSave: true);
        source.Projects.AddAttachment(root, "a.bin", "application/octet-stream", Bytes);
        source.Projects.AddAttachment(child, "b.bin", "application/octet-stream", Bytes);
        var path = Path.Combine(source.Directory, "alpha.and");
        // The root and the child each hold one attachment and the child has one snapshot, which
        // sets the counts checked at the end.
        Exporter(source).Export(projectId, archived: false, path, cancel: Cancel);

        using var target = new TestData();
        var imported = Importer(target).ImportAsNew(path, cancel: Cancel);

        var tree = target.Projects.GetTasksForProject(imported.ProjectId);
        // The import keeps the tree shape of one root with one child.
        var copy = Assert.Single(Assert.Single(tree).Children);
        Assert.Equal(("Root", "Child", "Details"), (tree[0].Name, copy.Name, copy.Description));
        Assert.Equal(Note, target.Projects.GetTaskNotes(copy.Id));
        Assert.Equal(Bytes, target.Projects.GetAttachmentData(Assert.Single(copy.Attachments).Id));
        var snapshot = Assert.Single(target.History.GetSnapshots("task", copy.Id));
        Assert.Equal(Note, target.History.GetSnapshotContent(snapshot.Id));
        // Two attachments and one snapshot were carried over.
        Assert.Equal((2, 1), (imported.Attachments, imported.Snapshots));
    }

    [Fact]
    public void MergingAChangedPackage_UpdatesTheTasksInPlace()
    {
        using var data = new TestData();
        var projectId = data.Projects.CreateProject("📦", "Alpha");
        var task = data.Projects.CreateTask(projectId, "Planned");
        var path = Path.Combine(data.Directory, "alpha.and");
        Exporter(data).Export(projectId, archived: false, path, cancel: Cancel);
        // After the export one task is renamed and another is added locally, so the merge has one
        // task to overwrite and one to keep.
        data.Projects.RenameTask(task, "Renamed here", null);
        data.Projects.CreateTask(projectId, "Local only");

        var merged = Importer(data).MergeInto(path, projectId, cancel: Cancel);

        // Nothing in the package is new, the renamed task counts as updated and the local-only
        // task as kept, and the package's name wins.
        Assert.Equal((0, 1, 1), (merged.Added, merged.Updated, merged.Kept));
        Assert.Equal("Planned", data.Projects.GetTaskInProject(task, projectId)?.Name);
        Assert.Equal(2, data.Projects.GetTasksForProject(projectId).Count);
    }

    [Fact]
    public void APackageWithADamagedPart_IsRefused()
    {
        using var data = new TestData();
        var projectId = data.Projects.CreateProject("📦", "Alpha");
        // image/png is stored uncompressed, so its bytes can be found and broken in the file.
        data.Projects.AddAttachment(data.Projects.CreateTask(projectId, "Task"), "p.png", "image/png", Bytes);
        var path = Path.Combine(data.Directory, "alpha.and");
        Exporter(data).Export(projectId, archived: false, path, cancel: Cancel);
        var bytes = File.ReadAllBytes(path);
        // Flips every bit of the first byte of the attachment in a copy of the file, which must
        // make the package's check fail.
        bytes[bytes.AsSpan().IndexOf(Bytes)] ^= 0xFF;
        var damaged = Path.Combine(data.Directory, "damaged.and");
        File.WriteAllBytes(damaged, bytes);

        Assert.Equal(PackageProblem.Damaged,
            Assert.Throws<PackageException>(() => Importer(data).ImportAsNew(damaged, cancel: Cancel)).Problem);
        // A refused import adds no project.
        Assert.Single(data.Projects.GetAllProjects());
    }

    [Fact]
    public void CancelledExport_LeavesNoFile()
    {
        using var data = new TestData();
        var projectId = data.Projects.CreateProject("📦", "Alpha");
        data.Projects.CreateTask(projectId, "Task");
        var folder = Directory.CreateDirectory(Path.Combine(data.Directory, "out")).FullName;

        // A token that is already cancelled stops the export before it completes.
        Assert.Throws<OperationCanceledException>(() => Exporter(data).Export(projectId, archived: false,
            Path.Combine(folder, "alpha.and"), cancel: new CancellationToken(canceled: true)));

        // The output folder must hold neither the package nor any partial file.
        Assert.Empty(Directory.GetFileSystemEntries(folder));
    }

    [Fact]
    public void MimeType_StartsAtByte38()
    {
        var path = Path.Combine(Path.GetTempPath(), $"norrebex-{Guid.NewGuid():N}.and");
        // An empty package: the writer is completed without any parts.
        using (var writer = new PackageWriter(path))
            writer.Complete();
        try
        {
            var head = File.ReadAllBytes(path);
            Assert.Equal(PackageFormat.MimeType,
                Encoding.ASCII.GetString(head, PackageFormat.MimeTypeOffset, PackageFormat.MimeType.Length));
            using var reader = PackageReader.Open(path);
            // The reader opens it and finds a manifest that lists no parts.
            Assert.Empty(reader.Manifest.Parts);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
