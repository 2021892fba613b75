/*
 * Keeps note snapshots in a LiteDB file and runs two one-time jobs, each recorded in a "_meta"
 * collection so later runs skip it. One job rebuilds the file after an image-conversion marker
 * appears. The other copies snapshot rows from an older SQLite file in ascending id order and maps
 * each row to a NoteSnapshot. It inserts them, gives a fresh id to any row whose id clashes with a
 * different stored snapshot, redirects PreviousSnapshotId links to follow, and then raises the
 * stored id sequence.
 */
using System.Data;
using System.Diagnostics;
using System.Linq.Expressions;
using Norrebex.Core.Models;
using Norrebex.Core.Services;
using Dapper;
using LiteDB;
using LiteDB.Engine;
using Microsoft.Data.Sqlite;

namespace Norrebex.Database;

public sealed class NoteHistoryDatabase : IDisposable
{
    private readonly LiteDatabase _db;

    public NoteHistoryDatabase(string dataDirectory)
    {
        var path = Path.Combine(dataDirectory, "note_history_v2.litedb");
        // Direct connection mode opens the file for this process alone, and Upgrade lets LiteDB
        // convert a file in an older format when it opens.
        _db = new LiteDatabase($"Filename={path};Connection=direct;Upgrade=true");
        var snapshots = _db.GetCollection<NoteSnapshot>("note_snapshots");
        snapshots.EnsureIndex("ParentType");
        snapshots.EnsureIndex("ParentId");
        snapshots.EnsureIndex("Timestamp");
        snapshots.EnsureIndex("IsManualSave");
        // The array expression indexes each element of ImageRefs, so a query for one reference
        // matches every snapshot that lists it.
        snapshots.EnsureIndex("ImageRefs", "$.ImageRefs[*]");
    }

    public LiteDatabase Database => _db;

    public TimeSpan? CompactAfterImageConversion()
    {
        var meta = _db.GetCollection<BsonDocument>("_meta");
        var marker = meta.FindById("image_conversion");
        // Returns null both when no conversion has been recorded and when the rebuild has already
        // been done.
        if (marker == null || marker["compacted"].AsBoolean) return null;
        var sw = Stopwatch.StartNew();
        // The marker is set only after Rebuild returns, so if the rebuild throws, the next call
        // tries it again.
        _db.Rebuild();
        marker["compacted"] = true;
        meta.Update(marker);
        return sw.Elapsed;
    }

    public static void MigrateFromSqliteIfNeeded(string dataDirectory, LiteDatabase db)
    {
        var sqlitePath = Path.Combine(dataDirectory, "note_history.db");
        if (!File.Exists(sqlitePath)) return;

        var meta = db.GetCollection<BsonDocument>("_meta");
        // A failed import writes no marker, so the next start retries it, and UpsertSnapshots
        // skips rows that already match.
        if (meta.FindById("sqlite_migration") != null) return;

        var crashLog = Path.Combine(dataDirectory, "crash.log");
        try
        {
            var count = ImportSnapshots(sqlitePath, db);
            meta.Upsert(new BsonDocument
            {
                ["_id"] = "sqlite_migration",
                ["at"] = DateTime.UtcNow,
                ["rows"] = count
            });
        }
        catch (Exception e)
        {
            // Failures are logged and swallowed, so startup carries on without the history import.
            try { File.AppendAllText(crashLog, $"\n=== NoteHistory SQLite migration failed {DateTime.UtcNow:u} ===\n{e}\n"); }
            catch { }
        }
    }

    private static int ImportSnapshots(string sqlitePath, LiteDatabase db)
    {
        using var conn = new SqliteConnection($"Data Source={sqlitePath}");
        conn.Open();
        var snapshots = ReadSnapshotRows(conn);
        if (snapshots.Count == 0) return 0;
        var maxId = UpsertSnapshots(db, [.. snapshots.Select(MapSnapshotRow)]);
        UpdateSnapshotSequence(db, maxId);
        return snapshots.Count;
    }

    private static List<object> ReadSnapshotRows(SqliteConnection conn)
        => conn.Query("SELECT id, parent_type, parent_id, device_id, content_compressed, uncompressed_size, change_description, timestamp, is_manual_save, previous_snapshot_id FROM note_snapshots ORDER BY id ASC").ToList();

    private static int UpsertSnapshots(LiteDatabase db, IReadOnlyList<NoteSnapshot> snapshots)
    {
        var snapshotCollection = db.GetCollection<NoteSnapshot>("note_snapshots");
        // Fresh ids start above the highest of the sequence, the imported ids and the stored ids.
        // For example, with sequence 10, import max 40 and stored max 55, the first clashing row
        // gets 56.
        var nextId = Math.Max(CurrentSequence(db), snapshots.Max(s => s.Id));
        if (snapshotCollection.Count() > 0)
            nextId = Math.Max(nextId, snapshotCollection.Max(s => s.Id));

        var remappedPrevious = new Dictionary<int, int>();
        foreach (var snapshot in snapshots)
        {
            // A link is rewritten only when the row it points to was seen earlier in this loop.
            // Ascending id order provides this when links point at lower ids.
            if (snapshot.PreviousSnapshotId is { } previous && remappedPrevious.TryGetValue(previous, out var remapped))
                snapshot.PreviousSnapshotId = remapped;

            var existing = snapshotCollection.FindById(snapshot.Id);
            if (existing != null)
            {
                // The same content under the same id means an earlier run already stored this row,
                // and its id needs no remap.
                if (IsSameSnapshot(existing, snapshot))
                    continue;

                // A clashing row that the interrupted run stored under a new id keeps that id, so
                // the rerun neither adds it twice nor loses the rows pointing at it.
                var imported = snapshotCollection
                    .Find(s => s.ParentType == snapshot.ParentType && s.ParentId == snapshot.ParentId)
                    .FirstOrDefault(s => IsSameSnapshot(s, snapshot));
                if (imported != null)
                {
                    remappedPrevious[snapshot.Id] = imported.Id;
                    continue;
                }

                // The old id maps to the new one, so later rows that point at it follow the move.
                remappedPrevious[snapshot.Id] = snapshot.Id = ++nextId;
            }
            // A row with no clash keeps its SQLite id.
            snapshotCollection.Insert(snapshot);
        }
        // The result is at least every id stored or imported here, and it becomes the new sequence
        // floor.
        return nextId;
    }

    /// <summary>
    /// Only parent and compressed content are compared, so timestamp, device and description don't
    /// affect the match.
    /// </summary>
    private static bool IsSameSnapshot(NoteSnapshot a, NoteSnapshot b)
        => a.ParentType == b.ParentType
           && a.ParentId == b.ParentId
           && a.ContentCompressed.AsSpan().SequenceEqual(b.ContentCompressed);

    private static int CurrentSequence(LiteDatabase db)
    {
        var seq = db.GetCollection<BsonDocument>("_sequences").FindById("note_snapshots");
        // A missing sequence document counts as 0.
        return seq is null ? 0 : seq["value"].AsInt32;
    }

    private static void UpdateSnapshotSequence(LiteDatabase db, int maxId)
    {
        var sequences = db.GetCollection<BsonDocument>("_sequences");
        // Use max of id set and existing sequence metadata.
        var value = Math.Max(maxId, CurrentSequence(db));
        sequences.Upsert(new BsonDocument { ["_id"] = "note_snapshots", ["value"] = value });
    }

    private static NoteSnapshot MapSnapshotRow(dynamic r)
    {
        IDictionary<string, object?> dict = DapperRow.Row(r);
        return new NoteSnapshot
        {
            Id = DapperRow.RequiredInt(dict, "id"),
            ParentType = DapperRow.RequiredString(dict, "parent_type"),
            ParentId = DapperRow.RequiredInt(dict, "parent_id"),
            DeviceId = DapperRow.OptionalString(dict, "device_id") ?? "",
            ContentCompressed = DapperRow.RequiredBytes(dict, "content_compressed"),
            UncompressedSize = DapperRow.OptionalInt(dict, "uncompressed_size"),
            ChangeDescription = DapperRow.OptionalString(dict, "change_description"),
            Timestamp = ParseTimestamp(DapperRow.RequiredString(dict, "timestamp")),
            IsManualSave = DapperRow.IsOne(dict, "is_manual_save"),
            PreviousSnapshotId = DapperRow.OptionalInt(dict, "previous_snapshot_id")
        };
    }

    /// <summary>
    /// A timestamp with no zone or offset is read as UTC rather than local time.
    /// </summary>
    private static DateTime ParseTimestamp(string value)
        => DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal);

    public void Dispose() => _db.Dispose();
}
