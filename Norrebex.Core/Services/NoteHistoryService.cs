/*
 * Keeps a version history of note HTML in LiteDB, storing each snapshot gzip-compressed. Embedded
 * data-URI images are moved into a file store keyed by their hash, and they are put back inline
 * when a snapshot is read. Writes take _historyLock and run inside InTransaction. SaveSnapshot
 * skips empty or unchanged content, inserts a snapshot, updates the cached newest-timestamp map,
 * and then prunes by the retention policy unless another prune is already running. QueueSnapshot
 * chains saves so they run one after another on the thread pool. Import, export and a batched
 * one-time conversion of older inline-image snapshots share the same id counter and the same rule
 * for deleting unreferenced images.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Norrebex.Core.Content;
using Norrebex.Core.Models;
using Task = System.Threading.Tasks.Task;
using LiteDB;

namespace Norrebex.Core.Services;

public sealed class NoteHistoryService
{
    public const string SnapshotCollection = "note_snapshots";
    public const string ImageFiles = "note_images_files";
    public const string ImageChunks = "note_images_chunks";
    /// <summary>
    /// 64 * 1024 * 1024 = 67,108,864; the same value sizes both the extractor and the base64 image
    /// cache.
    /// </summary>
    public const long ImageCacheChars = 64L * 1024 * 1024;

    private readonly LiteDatabase _db;
    private readonly SettingsService _settingsService;
    /// <summary>
    /// Serializes settings loads, snapshot writes, pruning and every read or change of
    /// _latestByParent.
    /// </summary>
    private readonly object _historyLock;
    /// <summary>
    /// Taken with Wait(0), so at most one save prunes at a time and other saves skip pruning
    /// instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _cleanupSemaphore;
    private readonly DataUriExtractor _extractor = new(ImageCacheChars);
    private readonly Base64Cache _imageCache = new(ImageCacheChars);
    private readonly object _queueLock = new();
    /// <summary>
    /// Tail of the chain built by QueueSnapshot; each new save is attached after it.
    /// </summary>
    private Task _queue = Task.CompletedTask;
    /// <summary>
    /// Newest snapshot timestamp per (parent type, parent id), built lazily; null means not built
    /// or dropped, and it is rebuilt in full on the next read.
    /// </summary>
    private Dictionary<(string Type, int Id), DateTime>? _latestByParent;

    public NoteHistoryService(LiteDatabase noteHistoryDb, SettingsService settingsService)
    {
        _settingsService = settingsService;
        _db = noteHistoryDb;
        _historyLock = new();
        _cleanupSemaphore = new(1, 1);
    }

    private ILiteCollection<NoteSnapshot> Col() => _db.GetCollection<NoteSnapshot>(SnapshotCollection);

    private ILiteStorage<string> Images() => _db.GetStorage<string>(ImageFiles, ImageChunks);

    private int GetNextId() => ReserveIds(1);

    /// <summary>
    /// Returns the first id of a block of count ids and stores the last one. Example: stored value
    /// 10 and count 3 returns 11 and stores 13, so the caller uses 11, 12 and 13; count 0 returns
    /// 11 but stores 10, reserving nothing. There is no locking here, so callers hold _historyLock
    /// inside a transaction.
    /// </summary>
    private int ReserveIds(int count)
    {
        var col = _db.GetCollection("_sequences");
        var doc = col.FindById(SnapshotCollection);
        // On first use the counter starts at 0, so the first id handed out is 1.
        if (doc == null)
        {
            doc = new BsonDocument
            {
                ["_id"] = SnapshotCollection,
                ["value"] = 0
            };
        }

        var id = doc["value"].AsInt32 + 1;
        doc["value"] = id + count - 1;
        col.Upsert(doc);
        return id;
    }

    /// <summary>
    /// Ignores empty content, and automatic saves when history is off; manual saves are stored even
    /// with history disabled.
    /// </summary>
    public void SaveSnapshot(string parentType, int parentId, string content, bool isManualSave, string? changeDescription = null)
    {
        if (IsEffectivelyEmpty(content))
            return;

        AppSettings settings;
        lock (_historyLock)
        {
            settings = _settingsService.Load();
        }

        if (!settings.NoteHistoryEnabled && !isManualSave)
            return;

        // The hash covers the full content with its inline images, before extraction, so duplicate
        // detection compares the HTML exactly as it was passed in.
        var hash = ComputeHash(content);

        lock (_historyLock)
        {
            var col = Col();

            // Only the newest snapshot of this parent is compared, fetching just its Id and hash.
            var latest = col.Query()
                .Where(s => s.ParentType == parentType && s.ParentId == parentId)
                .OrderByDescending(s => s.Timestamp)
                .Select(s => new { s.Id, s.ContentHash })
                .Limit(1)
                .FirstOrDefault();

            // Content identical to the newest snapshot stores nothing and also skips pruning.
            if (latest != null && latest.ContentHash == hash)
                return;

            // A null result means nothing was extracted; the snapshot then keeps the raw content
            // and the InlineImages format.
            var extracted = _extractor.Extract(content);
            var id = 0;

            // id is assigned inside the transaction so the cache update below can read back the
            // stored row. UncompressedSize is measured on the original content, even when the
            // compressed body is the extracted HTML.
            InTransaction(() =>
            {
                id = GetNextId();
                col.Insert(new NoteSnapshot
                {
                    Id = id,
                    ParentType = parentType,
                    ParentId = parentId,
                    DeviceId = settings.DeviceId,
                    ContentCompressed = Compress(extracted?.Html ?? content),
                    UncompressedSize = Encoding.UTF8.GetByteCount(content),
                    ContentHash = hash,
                    ChangeDescription = changeDescription,
                    Timestamp = DateTime.UtcNow,
                    IsManualSave = isManualSave,
                    PreviousSnapshotId = latest?.Id,
                    Format = extracted == null ? SnapshotFormat.InlineImages : SnapshotFormat.ImageReferences,
                    ImageRefs = extracted == null ? null : StoreImages(extracted.Images)
                });
            });

            // The map is patched only if already built, using the timestamp as read back from the
            // database so it matches what a full rebuild would produce.
            if (_latestByParent != null)
                _latestByParent[(parentType, parentId)] = col.Query().Where(s => s.Id == id).Select(s => s.Timestamp).First();
        }

        // A failed pruning attempt is swallowed below, because the snapshot is already committed
        // and the save itself succeeded.
        if (!_cleanupSemaphore.Wait(0))
            return;

        try
        {
            lock (_historyLock)
            {
                CleanupHistory(parentType, parentId);
            }
        }
        catch
        {
        }
        finally
        {
            _cleanupSemaphore.Release();
        }
    }

    /// <summary>
    /// TaskContinuationOptions.None runs each save whether the previous one succeeded or failed, so
    /// one failing save does not block later ones. The returned task faults only if this save
    /// throws.
    /// </summary>
    public Task QueueSnapshot(string parentType, int parentId, string content, bool isManualSave, string? changeDescription = null)
    {
        lock (_queueLock)
        {
            var task = _queue.ContinueWith(
                _ => SaveSnapshot(parentType, parentId, content, isManualSave, changeDescription),
                CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            _queue = task;
            return task;
        }
    }

    /// <summary>
    /// Completes after every save queued so far, and does not fault even if those saves did.
    /// </summary>
    public Task QueuedSnapshotsDone()
    {
        lock (_queueLock)
        {
            return _queue.ContinueWith(_ => { }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }

    public IEnumerable<NoteSnapshot> GetSnapshots(string parentType, int parentId) =>
        Headers(parentType, parentId).OrderByDescending(s => s.Timestamp);

    /// <summary>
    /// Leaves out ContentCompressed so listing history does not load snapshot bodies; ParentType
    /// and ParentId are filled in from the arguments.
    /// </summary>
    private List<NoteSnapshot> Headers(string parentType, int parentId) =>
        Col().Query()
            .Where(s => s.ParentType == parentType && s.ParentId == parentId)
            .Select(s => new { s.Id, s.DeviceId, s.UncompressedSize, s.ChangeDescription, s.Timestamp, s.IsManualSave, s.PreviousSnapshotId, s.ContentHash, s.Format, s.ImageRefs })
            .ToEnumerable()
            .Select(s => new NoteSnapshot
            {
                Id = s.Id,
                ParentType = parentType,
                ParentId = parentId,
                DeviceId = s.DeviceId ?? "",
                UncompressedSize = s.UncompressedSize,
                ChangeDescription = s.ChangeDescription,
                Timestamp = s.Timestamp,
                IsManualSave = s.IsManualSave,
                PreviousSnapshotId = s.PreviousSnapshotId,
                ContentHash = s.ContentHash,
                Format = s.Format,
                ImageRefs = s.ImageRefs
            })
            .ToList();

    /// <summary>
    /// A full scan that keeps the largest timestamp per parent. Callers must hold _historyLock,
    /// because the result is cached in the shared field.
    /// </summary>
    private Dictionary<(string Type, int Id), DateTime> LatestByParent()
    {
        if (_latestByParent != null)
            return _latestByParent;

        var map = new Dictionary<(string, int), DateTime>();
        foreach (var s in Col().Query().Select(s => new { s.ParentType, s.ParentId, s.Timestamp }).ToEnumerable())
        {
            var key = (s.ParentType, s.ParentId);
            if (!map.TryGetValue(key, out var latest) || s.Timestamp > latest)
                map[key] = s.Timestamp;
        }

        return _latestByParent = map;
    }

    /// <summary>
    /// Builds the map ahead of time so the first GetLatestTimestamps call avoids the full scan.
    /// </summary>
    public void Preload()
    {
        lock (_historyLock)
            LatestByParent();
    }

    /// <summary>
    /// Parents without any snapshot are left out of the result rather than mapped to a default
    /// time.
    /// </summary>
    public Dictionary<int, DateTime> GetLatestTimestamps(string parentType, IEnumerable<int> parentIds)
    {
        var result = new Dictionary<int, DateTime>();
        lock (_historyLock)
        {
            var map = LatestByParent();
            foreach (var id in parentIds)
            {
                if (map.TryGetValue((parentType, id), out var timestamp))
                    result[id] = timestamp;
            }
        }

        return result;
    }

    /// <summary>
    /// Reads without taking _historyLock. Image-reference snapshots have their images re-inlined
    /// through ImageBase64, which checks the cache before reading the file store.
    /// </summary>
    public string? GetSnapshotContent(int snapshotId)
    {
        var snapshot = Col().FindById(snapshotId);
        if (snapshot == null)
            return null;

        var content = Decompress(snapshot.ContentCompressed);
        return snapshot.Format == SnapshotFormat.ImageReferences && snapshot.ImageRefs != null
            ? DataUriExtractor.Inline(content, ImageBase64)
            : content;
    }

    /// <summary>
    /// Manual saves survive unless includeManualSaves is set.
    /// </summary>
    public void DeleteHistory(string parentType, int parentId, bool includeManualSaves = false)
    {
        lock (_historyLock)
        {
            var col = Col();
            var leaving = col.Query()
                .Where(s => s.ParentType == parentType && s.ParentId == parentId && (includeManualSaves || !s.IsManualSave))
                .Select(s => new { s.Id, s.ImageRefs })
                .ToList();

            InTransaction(() =>
            {
                foreach (var snapshot in leaving)
                    col.Delete(snapshot.Id);
                // Runs after the snapshot deletes in the same transaction, so the reference check
                // no longer counts the deleted snapshots.
                DeleteUnusedImages(leaving.SelectMany(s => s.ImageRefs ?? new List<string>()));
            });

            // When everything was deleted the parent has no history, so its entry is removed.
            // Otherwise manual saves may remain with an older newest time, so the whole map is
            // dropped and rebuilt later.
            if (includeManualSaves)
                _latestByParent?.Remove((parentType, parentId));
            else
                _latestByParent = null;
        }
    }

    /// <summary>
    /// Callers hold _historyLock. Collects images only from the pruned snapshots, then deletes the
    /// snapshots and any images no longer referenced, in one transaction.
    /// </summary>
    private void CleanupHistory(string parentType, int parentId)
    {
        var settings = _settingsService.Load();
        var allSnapshots = Headers(parentType, parentId);

        // The policy returns snapshot ids, which are matched against Headers to gather their image
        // references.
        var pruned = NoteRetentionPolicy.ComputeSnapshotsToPrune(allSnapshots, settings, DateTime.UtcNow).ToHashSet();
        if (pruned.Count == 0)
            return;

        var imagesOfPruned = new List<string>();
        foreach (var snapshot in allSnapshots)
        {
            if (pruned.Contains(snapshot.Id) && snapshot.ImageRefs != null)
                imagesOfPruned.AddRange(snapshot.ImageRefs);
        }

        var col = Col();
        InTransaction(() =>
        {
            foreach (var id in pruned)
                col.Delete(id);
            DeleteUnusedImages(imagesOfPruned);
        });
    }

    /// <summary>
    /// The query runs lazily when the result is enumerated, and sorting happens in memory. Each
    /// snapshot is decompressed but its images stay as references, to be exported with ReadImage.
    /// An empty id list returns early without querying.
    /// </summary>
    public IEnumerable<StoredSnapshot> ReadForExport(string parentType, IReadOnlyCollection<int> parentIds)
    {
        if (parentIds.Count == 0)
            return Array.Empty<StoredSnapshot>();

        return Col().Find(Query.And(
                Query.EQ(nameof(NoteSnapshot.ParentType), parentType),
                Query.In(nameof(NoteSnapshot.ParentId), parentIds.Select(id => new BsonValue(id)))))
            .OrderBy(s => s.ParentId)
            .ThenBy(s => s.Timestamp)
            .ThenBy(s => s.Id)
            .Select(s => new StoredSnapshot(s, Decompress(s.ContentCompressed)));
    }

    /// <summary>
    /// Returns null for an unknown hash; otherwise the whole file is copied into memory together
    /// with its stored MIME type.
    /// </summary>
    public (string MimeType, byte[] Bytes)? ReadImage(string hash)
    {
        var file = Images().FindById(hash);
        if (file == null)
            return null;

        using var stream = new MemoryStream();
        file.CopyTo(stream);
        return ((string)file.Metadata["mime"], stream.ToArray());
    }

    /// <summary>
    /// Maps each imported Key to a local id, existing or new, and returns the map with the count
    /// actually inserted. Everything happens in one transaction, so a failure rolls the whole batch
    /// back. With skipExisting, a snapshot matching on parent, hash and timestamp reuses that id.
    /// </summary>
    public SnapshotImport ImportSnapshots(string parentType, IReadOnlyList<ImportedSnapshot> snapshots,
                                          Func<string, (string MimeType, byte[] Bytes)?> resolveImage,
                                          bool skipExisting = false)
    {
        var ids = new Dictionary<string, int>(StringComparer.Ordinal);
        if (snapshots.Count == 0)
            return new SnapshotImport(ids, 0);

        var fresh = new List<ImportedSnapshot>();
        lock (_historyLock)
        {
            InTransaction(() =>
            {
                foreach (var snapshot in snapshots)
                {
                    var existingId = skipExisting ? ExistingId(parentType, snapshot) : null;
                    if (existingId != null)
                        ids[snapshot.Key] = existingId.Value;
                    else
                        fresh.Add(snapshot);
                }

                // Reserving the whole block before inserting lets PreviousKey resolve to items
                // later in the list. Example: 3 fresh snapshots with the counter at 40 get ids 41,
                // 42 and 43.
                var nextId = ReserveIds(fresh.Count);
                foreach (var snapshot in fresh)
                    ids[snapshot.Key] = nextId++;
                if (fresh.Count > 0)
                    InsertImported(parentType, fresh, ids, resolveImage);
            });
            // Every listed parent has at least one snapshot after the import, either existing or
            // inserted, so RefreshLatest finds one for each.
            RefreshLatest(parentType, snapshots.Select(s => s.ParentId).Distinct());
        }

        return new SnapshotImport(ids, fresh.Count);
    }

    private void InsertImported(string parentType, List<ImportedSnapshot> fresh,
                                Dictionary<string, int> ids, Func<string, (string MimeType, byte[] Bytes)?> resolveImage)
    {
        var documents = new List<NoteSnapshot>(fresh.Count);
        foreach (var s in fresh)
            documents.Add(ToStored(parentType, s, ids, resolveImage));
        Col().InsertBulk(documents);
    }

    /// <summary>
    /// A PreviousKey missing from the id map leaves PreviousSnapshotId null. Imported HTML is
    /// always stored as ImageReferences, with its referenced images fetched through resolveImage.
    /// </summary>
    private NoteSnapshot ToStored(string parentType, ImportedSnapshot s, Dictionary<string, int> ids,
                                  Func<string, (string MimeType, byte[] Bytes)?> resolveImage) =>
        new()
        {
            Id = ids[s.Key],
            ParentType = parentType,
            ParentId = s.ParentId,
            DeviceId = s.DeviceId,
            ContentCompressed = Compress(s.Html),
            UncompressedSize = s.UncompressedSize,
            ChangeDescription = s.ChangeDescription,
            Timestamp = s.Timestamp,
            IsManualSave = s.IsManualSave,
            PreviousSnapshotId = s.PreviousKey != null && ids.TryGetValue(s.PreviousKey, out var previous) ? previous : null,
            ContentHash = s.ContentHash,
            Format = SnapshotFormat.ImageReferences,
            ImageRefs = StoreReferencedImages(s.Html, resolveImage)
        };

    /// <summary>
    /// Does nothing if the map is not built; otherwise re-reads the newest timestamp of each given
    /// parent.
    /// </summary>
    private void RefreshLatest(string parentType, IEnumerable<int> parentIds)
    {
        if (_latestByParent == null)
            return;

        foreach (var parentId in parentIds)
        {
            _latestByParent[(parentType, parentId)] = Col().Query()
                .Where(s => s.ParentType == parentType && s.ParentId == parentId)
                .OrderByDescending(s => s.Timestamp)
                .Select(s => s.Timestamp)
                .First();
        }
    }

    /// <summary>
    /// Both timestamps are converted to UTC before comparing, so values whose Kind differs still
    /// match the same instant.
    /// </summary>
    private int? ExistingId(string parentType, ImportedSnapshot snapshot)
    {
        var time = snapshot.Timestamp.ToUniversalTime();
        var candidates = Col().Query()
            .Where(s => s.ParentType == parentType && s.ParentId == snapshot.ParentId && s.ContentHash == snapshot.ContentHash)
            .Select(s => new { s.Id, s.Timestamp })
            .ToEnumerable();
        return candidates.FirstOrDefault(s => s.Timestamp.ToUniversalTime() == time)?.Id;
    }

    /// <summary>
    /// An image missing locally is uploaded from resolveImage. One that cannot be resolved is
    /// skipped and left out of the returned refs, and null is returned when no refs remain.
    /// </summary>
    private List<string>? StoreReferencedImages(string html, Func<string, (string MimeType, byte[] Bytes)?> resolveImage)
    {
        var hashes = new List<string>();
        foreach (var hash in BlobRef.FindAll(html))
        {
            if (!Images().Exists(hash))
            {
                if (resolveImage(hash) is not var (mime, bytes))
                    continue;
                using var stream = new MemoryStream(bytes);
                Images().Upload(hash, hash, stream, new BsonDocument { ["mime"] = mime });
            }

            hashes.Add(hash);
        }

        return hashes.Count == 0 ? null : hashes;
    }

    public const string MetaCollection = "_meta";
    public const string ImageConversionMarker = "image_conversion";
    public const int ConversionBatchSize = 20;

    /// <summary>
    /// The marker document is written only after a full, uncancelled conversion run.
    /// </summary>
    public bool IsLegacyConversionDone =>
        _db.GetCollection(MetaCollection).FindById(ImageConversionMarker) != null;

    /// <summary>
    /// Pending ids are listed once and handled in batches of 20, each batch under the lock and in
    /// its own transaction, so saves can interleave between batches. Example: 45 pending gives
    /// batches of 20, 20 and 5. Cancelling returns before the marker is written, so a later run
    /// picks up the snapshots still not converted.
    /// </summary>
    public LegacyConversionResult ConvertLegacySnapshots(CancellationToken cancel)
    {
        if (IsLegacyConversionDone)
            return new LegacyConversionResult(0, 0, true);

        var pending = Col().Query()
            .Where(s => s.Format != SnapshotFormat.ImageReferences)
            .Select(s => s.Id)
            .ToList();

        var converted = 0;
        var skipped = 0;
        foreach (var batch in pending.Chunk(ConversionBatchSize))
        {
            if (cancel.IsCancellationRequested)
                return new LegacyConversionResult(converted, skipped, false);

            lock (_historyLock)
            {
                var outcomes = new List<bool>();
                InTransaction(() =>
                {
                    // Re-filters on Format because a snapshot listed earlier may have been
                    // converted since; skip 0 and limit int.MaxValue return all matches.
                    foreach (var snapshot in Col().Find(Query.And(
                        Query.In("_id", batch.Select(id => new BsonValue(id))),
                        Query.Not(nameof(NoteSnapshot.Format), _db.Mapper.Serialize(SnapshotFormat.ImageReferences))), 0, int.MaxValue).ToList())
                        outcomes.Add(ConvertLegacySnapshot(snapshot));
                });
                converted += outcomes.Count(o => o);
                skipped += outcomes.Count(o => !o);
            }
        }

        _db.GetCollection(MetaCollection).Upsert(new BsonDocument
        {
            ["_id"] = ImageConversionMarker,
            ["at"] = DateTime.UtcNow,
            ["converted"] = converted,
            ["skipped"] = skipped,
            ["compacted"] = false
        });

        return new LegacyConversionResult(converted, skipped, true);
    }

    /// <summary>
    /// Returns false, counted as skipped, when the body is not valid gzip or the extractor returns
    /// null. Otherwise the format is switched even when no images were found, leaving the body
    /// unchanged.
    /// </summary>
    private bool ConvertLegacySnapshot(NoteSnapshot snapshot)
    {
        string html;
        try
        {
            html = Decompress(snapshot.ContentCompressed);
        }
        catch (InvalidDataException)
        {
            return false;
        }

        var extracted = _extractor.Extract(html);
        if (extracted == null)
            return false;

        snapshot.Format = SnapshotFormat.ImageReferences;
        if (extracted.Images.Count > 0)
        {
            snapshot.ContentCompressed = Compress(extracted.Html);
            snapshot.ImageRefs = StoreImages(extracted.Images);
        }
        Col().Update(snapshot);
        return true;
    }

    /// <summary>
    /// Uploads only hashes not already stored, and only those new uploads go into the cache. Every
    /// hash is returned, so duplicates within the list are kept.
    /// </summary>
    private List<string>? StoreImages(IReadOnlyList<BlobImage> images)
    {
        if (images.Count == 0)
            return null;

        foreach (var image in images)
        {
            if (!Images().Exists(image.Hash))
            {
                using var stream = new MemoryStream(image.GetBytes());
                Images().Upload(image.Hash, image.Hash, stream, new BsonDocument { ["mime"] = image.MimeType });
                _imageCache.Add(image.Hash, image.Base64);
            }
        }

        return images.Select(i => i.Hash).ToList();
    }

    /// <summary>
    /// An image is deleted only when no remaining snapshot lists its hash in ImageRefs, so callers
    /// must delete the snapshots first.
    /// </summary>
    private void DeleteUnusedImages(IEnumerable<string> candidates)
    {
        foreach (var hash in candidates.Distinct())
        {
            if (!Col().Exists("$.ImageRefs[*] ANY = @0", hash))
            {
                Images().Delete(hash);
                _imageCache.Remove(hash);
            }
        }
    }

    /// <summary>
    /// On a cache miss the bytes are read from the file store and the base64 is cached; a missing
    /// file gives null.
    /// </summary>
    private string? ImageBase64(string hash)
    {
        if (_imageCache.Get(hash) is { } cached)
            return cached;
        if (ReadImage(hash) is not var (_, bytes))
            return null;
        var base64 = Convert.ToBase64String(bytes);
        _imageCache.Add(hash, base64);
        return base64;
    }

    /// <summary>
    /// Any exception rolls back the writes and is rethrown to the caller.
    /// </summary>
    private void InTransaction(Action write)
    {
        _db.BeginTrans();
        try
        {
            write();
            _db.Commit();
        }
        catch
        {
            _db.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Images and tables count as content even with no text. Example:
    /// "&lt;p&gt;&amp;nbsp;&lt;/p&gt;" strips to "&amp;nbsp;", which decodes to a non-breaking
    /// space, and that is whitespace, so the content is empty.
    /// </summary>
    internal static bool IsEffectivelyEmpty(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
            return true;

        if (content.Contains("<img", StringComparison.OrdinalIgnoreCase))
            return false;

        if (content.Contains("<table", StringComparison.OrdinalIgnoreCase))
            return false;

        return string.IsNullOrWhiteSpace(WebUtility.HtmlDecode(StripTags(content)));
    }

    /// <summary>
    /// Drops everything from '&lt;' to '&gt;', including the brackets. Example: "a&lt;b&gt;c" gives
    /// "ac".
    /// </summary>
    private static string StripTags(string html)
    {
        var sb = new StringBuilder();
        var inTag = false;
        foreach (var c in html)
        {
            if (c == '<') inTag = true;
            else if (c == '>') inTag = false;
            else if (!inTag) sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// SHA-256 of the UTF-8 bytes as 64 uppercase hex characters.
    /// </summary>
    private static string ComputeHash(string text)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    private static byte[] Compress(string text)
    {
        using var ms = new MemoryStream();
        // The gzip stream is disposed before ToArray so its final block and trailer are written to
        // ms.
        using (var gzip = new GZipStream(ms, CompressionMode.Compress))
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            gzip.Write(bytes, 0, bytes.Length);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Throws InvalidDataException on data that is not gzip; ConvertLegacySnapshot catches this and
    /// skips the snapshot.
    /// </summary>
    private static string Decompress(byte[] compressed)
    {
        using var ms = new MemoryStream(compressed);
        using var gzip = new GZipStream(ms, CompressionMode.Decompress);
        using var resultStream = new MemoryStream();
        gzip.CopyTo(resultStream);
        return Encoding.UTF8.GetString(resultStream.ToArray());
    }
}
