using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Norrebex.Database;

/// <summary>
/// Keeps copies of the data files taken before a new version of the program first opens them,
/// and the flag that tells the next start that this one did not finish cleanly.
/// </summary>
public static class BackupService
{
    private const string FlagFile = "startup_failed.flag";
    private const string BackupsFolder = "backups";
    private const string VersionKey = "app_version";
    private const string VersionFile = "version.txt";
    private const int SlotsKept = 5;
    private const string SlotTimeFormat = "yyyyMMdd-HHmmss";

    /// <summary>
    /// The data files a backup holds; the WAL files and LiteDB's log hold what is not yet
    /// checkpointed, and a restore must not leave the current ones beside the restored files.
    /// </summary>
    private static readonly string[] DataFiles =
    [
        "main.db", "main.db-wal", "archive.db", "archive.db-wal", "profiles.db", "profiles.db-wal",
        "settings.db", "settings.db-wal", "note_history.db", "note_history_v2.litedb", "note_history_v2-log.litedb",
    ];

    /// <summary>One backup: a folder under the data folder's <c>backups</c> folder.</summary>
    public sealed class BackupSlot
    {
        public required string Path { get; init; }
        /// <summary>The version of the program that wrote the data backed up.</summary>
        public required string Version { get; init; }
        public DateTime CreatedUtc { get; init; }
    }

    public static bool StartupFailedFlagExists(string dataDir) => File.Exists(System.IO.Path.Combine(dataDir, FlagFile));

    public static void WriteStartupFailedFlag(string dataDir, string message)
    {
        Directory.CreateDirectory(dataDir);
        File.WriteAllText(System.IO.Path.Combine(dataDir, FlagFile), message);
    }

    /// <summary>The message the failed start left, or "" when there is none.</summary>
    public static string ReadStartupFailedError(string dataDir)
    {
        var path = System.IO.Path.Combine(dataDir, FlagFile);
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    public static void ClearStartupFailedFlag(string dataDir) => File.Delete(System.IO.Path.Combine(dataDir, FlagFile));

    /// <summary>
    /// Compares the version stored in settings.db with the running one. When a different version
    /// wrote the data before, the data files are copied into a new slot first; the running version
    /// is then stored. The first run of all stores the version and backs up nothing.
    /// </summary>
    public static void BackupIfVersionChanged(string dataDir, SqliteConnection settings, string runtimeVersion)
    {
        var stored = settings.ExecuteScalar<string?>("SELECT value FROM app_settings WHERE key = @key", new { key = VersionKey });
        if (stored == runtimeVersion)
            return;
        if (!string.IsNullOrEmpty(stored))
            TakeBackup(dataDir, stored);
        settings.Execute(
            @"INSERT INTO app_settings (key, value, last_modified) VALUES (@key, @value, datetime('now'))
              ON CONFLICT(key) DO UPDATE SET value = excluded.value, last_modified = excluded.last_modified",
            new { key = VersionKey, value = runtimeVersion });
    }

    private static void TakeBackup(string dataDir, string version)
    {
        var created = DateTime.UtcNow;
        var slot = System.IO.Path.Combine(dataDir, BackupsFolder,
            created.ToString(SlotTimeFormat, CultureInfo.InvariantCulture) + "_" + string.Concat(version.Split(System.IO.Path.GetInvalidFileNameChars())));
        Directory.CreateDirectory(slot);
        foreach (var name in DataFiles)
        {
            var source = System.IO.Path.Combine(dataDir, name);
            if (File.Exists(source))
                File.Copy(source, System.IO.Path.Combine(slot, name), overwrite: true);
        }
        File.WriteAllText(System.IO.Path.Combine(slot, VersionFile), version);
        // Only the newest slots are kept, so backups don't grow without end.
        foreach (var old in ListBackupSlots(dataDir).Skip(SlotsKept))
            Directory.Delete(old.Path, recursive: true);
    }

    /// <summary>The backups, newest first.</summary>
    public static IEnumerable<BackupSlot> ListBackupSlots(string dataDir)
    {
        var root = System.IO.Path.Combine(dataDir, BackupsFolder);
        if (!Directory.Exists(root))
            return [];
        return Directory.GetDirectories(root)
            .Where(dir => File.Exists(System.IO.Path.Combine(dir, VersionFile)))
            .Select(dir => new BackupSlot
            {
                Path = dir,
                Version = File.ReadAllText(System.IO.Path.Combine(dir, VersionFile)).Trim(),
                // The folder name starts with the time the backup was taken, in UTC.
                CreatedUtc = DateTime.TryParseExact(System.IO.Path.GetFileName(dir).Split('_')[0], SlotTimeFormat,
                    CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var created)
                    ? created : Directory.GetCreationTimeUtc(dir),
            })
            .OrderByDescending(s => s.CreatedUtc)
            .ThenByDescending(s => s.Path, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Puts a backup's files back in place of the current ones. A data file the backup does not
    /// hold is removed, so the restored set is the one that was backed up. Run it only while no
    /// connection is open on the data folder.
    /// </summary>
    public static void RestoreSlot(string dataDir, string slotPath)
    {
        if (!File.Exists(System.IO.Path.Combine(slotPath, VersionFile)))
            throw new DirectoryNotFoundException($"'{slotPath}' is not a backup.");
        SqliteConnection.ClearAllPools();
        foreach (var name in DataFiles)
        {
            var target = System.IO.Path.Combine(dataDir, name);
            var source = System.IO.Path.Combine(slotPath, name);
            if (File.Exists(source))
                File.Copy(source, target, overwrite: true);
            else
                File.Delete(target);
            if (name.EndsWith(".db", StringComparison.Ordinal))
                File.Delete(target + "-shm");
        }
    }
}
