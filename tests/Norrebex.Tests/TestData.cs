/*
 * Builds a throwaway data folder with initialised databases and the services layered on top, and
 * removes it on dispose. Each instance uses its own GUID-named temp folder, so instances do not
 * share files.
 */
using Norrebex.Core.Services;
using Norrebex.Database;

namespace Norrebex.Tests;

/// <summary>
/// A fresh data folder initialised the way the program does it, with the services on top.
/// </summary>
internal sealed class TestData : IDisposable
{
    public TestData()
    {
        Directory = Path.Combine(Path.GetTempPath(), "norrebex-test-" + Guid.NewGuid().ToString("N"));
        Db = new DatabaseService(Directory);
        // Runs before the services are built, because they take its connections.
        Db.InitializeAllDatabases();
        Settings = new SettingsService(Db.SettingsConnection);
        History = new NoteHistoryService(Db.NoteHistoryDatabase.Database, Settings);
        Projects = new ProjectService(Db.MainConnection, Db.ArchiveConnection, History);
    }

    public string Directory { get; }
    public DatabaseService Db { get; }
    public SettingsService Settings { get; }
    public NoteHistoryService History { get; }
    public ProjectService Projects { get; }

    public void Dispose()
    {
        Db.Dispose();
        // Releases pooled SQLite file handles so the folder can be deleted. Any IOException is
        // swallowed, leaving the folder behind.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { System.IO.Directory.Delete(Directory, recursive: true); } catch (IOException) { }
    }
}
