using System.Text.Json;
using Norrebex.Core.Content;
using Norrebex.Core.Models;
using Norrebex.Core.Services;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Norrebex.Core.Export;

/// <summary>
/// Opens one package and either creates a project from it, or adds its tasks to a project already in
/// the database. Nothing is destroyed: a newly imported project is written without the package's task
/// UIDs, so it is a different project from any same-named one already in the database.
/// </summary>
public sealed class ProjectImporter
{
	const string TaskParentType = "task";
	const string LastInsertRowId = "SELECT last_insert_rowid()";

	private SqliteConnection Main { get; }
	private SqliteConnection Profiles { get; }
	private NoteHistoryService? NoteHistory { get; }
	private IReadOnlyList<IPackageExtension> Extensions { get; }

	public ProjectImporter(SqliteConnection mainConnection, SqliteConnection profilesConnection,
		NoteHistoryService? noteHistory, IReadOnlyList<IPackageExtension>? extensions = null)
	{
		Main = mainConnection;
		Profiles = profilesConnection;
		NoteHistory = noteHistory;
		// A null extension list becomes an empty one, so every extension lookup below can run
		// without a null check.
		Extensions = extensions ?? Array.Empty<IPackageExtension>();
	}

	/// <summary>
	/// Imports the package as a project of its own. Tasks are written without the package's UIDs,
	/// so importing the same package twice produces two independent projects.
	/// </summary>
	public ImportResult ImportAsNew(string packagePath, IProgress<ImportProgress>? progress = null,
		CancellationToken cancel = default)
	{
		using var package = PackageReader.Open(packagePath);
		var content = PackageContent.Read(package);
		cancel.ThrowIfCancellationRequested();

		var createdProfiles = new List<int>();
		int projectId;
		Dictionary<string, int> taskIds;
		int attachments;
		try
		{
			// Profiles live on their own connection, outside the transaction below, so a rollback
			// there cannot take them back. Each profile added here is listed in createdProfiles,
			// and every failure path deletes them by hand.
			var profileIds = MatchKanbanProfiles(content.KanbanProfiles, createdProfiles);
			using var tx = Main.BeginTransaction();
			(projectId, taskIds, attachments) = WriteProject(content, profileIds, tx, progress, cancel);
			tx.Commit();
		}
		catch (SqliteException e)
		{
			// Any SqliteException from the writes, such as a constraint or a type refusal, is
			// reported as a damaged package. The profiles are removed before the exception is
			// rethrown.
			DeleteProfiles(createdProfiles);
			throw new PackageException(PackageProblem.Damaged, "The package holds data the database refuses.", e);
		}
		catch
		{
			DeleteProfiles(createdProfiles);
			throw;
		}

		int snapshots;
		try
		{
			// History is written after the tasks commit, because the snapshots need the tasks' ids
			// in this database. A failure here cannot roll back the commit, so the project is
			// removed row by row instead.
			snapshots = WriteHistory(content, taskIds, progress);
		}
		catch
		{
			// The project and the profiles it asked for are taken back rather than left holding
			// less than the package promised. There was no project before this import, so there is
			// nothing to restore but the rows.
			RemoveProject(projectId, taskIds.Values.ToList());
			DeleteProfiles(createdProfiles);
			throw;
		}

		// Extension problems come back as issues and never undo the import. The project is
		// committed by this point.
		var issues = ImportExtensions(content, taskIds, ImportMode.New, progress);
		return new ImportResult(projectId, taskIds, attachments, snapshots, issues);
	}

	/// <summary>
	/// Finds a Kanban profile of this package's in this database, or adds one. Two profiles are the
	/// same when their names match and their stages stand in the same order.
	///
	/// The profiles added here are listed in <paramref name="created"/> so an abandoned import can
	/// delete them again.
	/// </summary>
	private Dictionary<string, int> MatchKanbanProfiles(IReadOnlyList<PackageKanbanProfile> profiles,
		List<int> created)
	{
		var ids = new Dictionary<string, int>(StringComparer.Ordinal);
		if (profiles.Count == 0)
			return ids;

		var existing = Profiles
			.Query<(long Id, string Name, string Stages)>("SELECT id, name, stages FROM KanbanProfiles")
			.ToList();

		foreach (var profile in profiles)
		{
			var stages = Stages(profile.Stages);
			// Stages are compared after parsing, in order. ["To do","Done"] does not match
			// ["Done","To do"] even when the names are equal.
			var match = existing.FirstOrDefault(e => e.Name == profile.Name && Stages(e.Stages).SequenceEqual(stages));
			// A default tuple has a null Name, so a null Name means no profile matched.
			if (match.Name != null)
			{
				ids[profile.Id] = (int)match.Id;
				continue;
			}

			Profiles.Execute(@"INSERT INTO KanbanProfiles (name, description, stages, dod_steps, wip_limits, created_date, last_modified)
                  VALUES (@Name, @Description, @Stages, @DodSteps, @WipLimits, @CreatedDate, @LastModified)", profile);
			var id = Profiles.ExecuteScalar<int>(LastInsertRowId);
			created.Add(id);
			ids[profile.Id] = id;
		}
		return ids;
	}

	private static string[] Stages(string json)
	{
		// Stage JSON that cannot be read becomes an empty list. Two same-named profiles whose
		// stages both fail to parse therefore count as a match.
		try { return JsonSerializer.Deserialize<string[]>(json) ?? []; }
		catch (JsonException) { return []; }
	}

	private void DeleteProfiles(List<int> ids)
	{
		if (ids.Count == 0)
			return;
		// The id list is bound as one JSON array and expanded with json_each, so any number of ids
		// goes through a single parameter.
		Profiles.Execute("DELETE FROM KanbanProfiles WHERE id IN (SELECT value FROM json_each(@ids))",
			new { ids = JsonSerializer.Serialize(ids) });
	}

	private (int ProjectId, Dictionary<string, int> TaskIds, int Attachments) WriteProject(
		PackageContent content, Dictionary<string, int> profileIds, SqliteTransaction tx,
		IProgress<ImportProgress>? progress, CancellationToken cancel)
	{
		var project = content.Project;
		// MAX is NULL in an empty table, which becomes 0, so the first project gets display_order
		// 1. Later projects get the highest order plus one, which places them last.
		var order = Main.ExecuteScalar<int?>("SELECT MAX(display_order) FROM Projects", transaction: tx) ?? 0;
		Main.Execute(@"INSERT INTO Projects (emoji, name, description, created_date, last_update, computed_status, display_order)
              VALUES (@Emoji, @Name, @Description, @CreatedDate, @LastUpdate, 0, @order)",
			new { project.Emoji, project.Name, project.Description, project.CreatedDate, project.LastUpdate, order = order + 1 },
			tx);
		var projectId = Main.ExecuteScalar<int>(LastInsertRowId, transaction: tx);

		var blobs = new BlobCache(content.Reader);
		var taskIds = new Dictionary<string, int>(StringComparer.Ordinal);
		int attachments = 0;

		// Parents before children, so a child can name the row it hangs from.
		foreach (var task in content.TasksParentsFirst())
		{
			cancel.ThrowIfCancellationRequested();
			// The parent's id must already be in taskIds, which the parents-first order
			// guarantees. A parent the package does not hold throws KeyNotFoundException and the
			// transaction rolls back.
			taskIds[task.Id] = InsertTask(
				task, projectId,
				task.Parent is { } parent ? taskIds[parent] : null,
				task.KanbanProfile is { } profileKey ? profileIds[profileKey] : null,
				uid: null, // a new project never takes over the package's UIDs
				blobs, tx);
			attachments += InsertAttachments(content.Reader, taskIds[task.Id], task.Attachments, tx);
			InsertStatusHistory(taskIds[task.Id], task, tx);
			progress?.Report(new ImportProgress("tasks", taskIds.Count, content.Tasks.Count));
		}

		// INSERT OR REPLACE means a task listed twice among the roots keeps only the last order
		// given.
		foreach (var root in content.Project.Roots)
			Main.Execute(
				"INSERT OR REPLACE INTO ProjectTasks (project_id, task_id, display_order) VALUES (@projectId, @taskId, @Order)",
				new { projectId, taskId = taskIds[root.Task], root.Order }, tx);

		InsertFolders(content.Project.Folders, projectId, null, taskIds, tx);
		// Task folders are written after every task exists, because their items refer to any task
		// by its new id.
		foreach (var task in content.Tasks.Values)
			InsertFolders(task.Folders, null, taskIds[task.Id], taskIds, tx);

		cancel.ThrowIfCancellationRequested();
		return (projectId, taskIds, attachments);
	}

	/// <summary>One task row, with its note's images inlined; returns the new row's id.</summary>
	int InsertTask(PackageTask task, int projectId, int? parentId, int? profileId, string? uid, BlobCache blobs, SqliteTransaction tx)
	{
		var note = NoteOf(task, blobs);

		Main.Execute(@"INSERT INTO Tasks (project_id, parent_task_id, name, description, notes, status, created_date, last_update,
                                 computed_status, display_order, is_collapsed, task_type, task_subtype, kanban_profile_id,
                                 dod_steps, stages_snapshot, uid)
              VALUES (@projectId, @parentId, @Name, @Description, @notes, @Status, @CreatedDate, @LastUpdate,
                      @Status, @Order, @collapsed, @TaskType, @TaskSubtype, @profileId, @DodSteps, @StagesSnapshot, @uid)",
			new
			{
				projectId, parentId,
				task.Name, task.Description, notes = note, task.Status,
				task.CreatedDate, task.LastUpdate, task.Order,
				collapsed = task.Collapsed ? 1 : 0,
				task.TaskType, task.TaskSubtype, profileId, task.DodSteps, task.StagesSnapshot, uid
			}, tx);
		return Main.ExecuteScalar<int>(LastInsertRowId, transaction: tx);
	}

	/// <summary>
	/// One note, as the editor would keep it: its images inline, read from the package's blobs.
	/// An image the package does not hold is left as the note refers to it.
	/// </summary>
	static string? NoteOf(PackageTask task, BlobCache blobs)
	{
		var note = task.Note;
		return note is null ? null : DataUriExtractor.Inline(blobs.Reader.ReadText(note), blobs.Base64);
	}

	int InsertAttachments(PackageReader reader, int taskId, IReadOnlyList<PackageAttachment> attachments, SqliteTransaction tx)
	{
		foreach (var attachment in attachments)
		{
			// zeroblob reserves Size bytes, so the column must be sized before SqliteBlob can
			// write into it. A blob cannot grow, so Size has to match the part's length.
			Main.Execute(@"INSERT INTO Attachments (parent_type, parent_id, filename, file_data, file_size, mime_type, created_date)
                  VALUES ('task', @taskId, @Filename, zeroblob(@Size), @Size, @MimeType, @CreatedDate)",
				new { taskId, attachment.Filename, attachment.Size, attachment.MimeType, attachment.CreatedDate }, tx);
			// This rowid is the Attachments row just inserted. It has to be read before any other
			// insert on this connection.
			var blobRowid = Main.ExecuteScalar<long>(LastInsertRowId, transaction: tx);

			// The column was sized above; streaming through a blob rather than binding it as a
			// parameter keeps an attachment of any size out of memory.
			using var target = new SqliteBlob(Main, "Attachments", "file_data", blobRowid);
			// The blob reference carries a "sha256:" prefix, and only the hash after it names the
			// part. For example, "sha256:ab12" becomes "ab12".
			using var source = reader.OpenPart(ProjectPackage.BlobPart(attachment.Blob["sha256:".Length..]));
			source.CopyTo(target);
		}
		return attachments.Count;
	}

	/// <summary>StatusEpisodes is what the stage chart reads; StatusChanges is the plain change log.</summary>
	void InsertStatusHistory(int taskId, PackageTask task, SqliteTransaction tx)
	{
		foreach (var change in task.StatusChanges)
			Main.Execute(@"INSERT INTO StatusChanges (task_id, from_status, to_status, changed_at) VALUES (@taskId, @From, @To, @ChangedAt)",
				new { taskId, change.From, change.To, change.ChangedAt }, tx);

		foreach (var episode in task.StatusEpisodes)
			Main.Execute(@"INSERT INTO StatusEpisodes (task_id, status, started_at, ended_at, fields, follow_ups, backfilled)
                  VALUES (@taskId, @Status, @StartedAt, @EndedAt, @Fields, @FollowUps, @backfilled)",
				new { taskId, episode.Status, episode.StartedAt, episode.EndedAt, episode.Fields, episode.FollowUps, backfilled = episode.Backfilled ? 1 : 0 }, tx);
	}

	/// <summary>
	/// Folders are written parent first, each with its items; returns the new folder ids keyed by
	/// the folders' ids in the package.
	/// </summary>
	Dictionary<string, int> InsertFolders(IReadOnlyList<PackageFolder> folders, int? projectId, int? taskId,
		Dictionary<string, int> taskIds, SqliteTransaction tx)
	{
		var byId = folders.ToDictionary(f => f.Id, StringComparer.Ordinal);
		var folderIds = new Dictionary<string, int>(StringComparer.Ordinal);

		int Insert(PackageFolder folder)
		{
			// Each folder is remembered once it is written, so a parent reached first through a
			// child's recursion is not inserted a second time.
			if (folderIds.TryGetValue(folder.Id, out var existing))
				return existing;
			// The parent folder is written before its child, through recursion, so the child can
			// point at the parent's row. The parent must be in this same list, or byId throws.
			int? parentFolder = folder.Parent is { } parent ? Insert(byId[parent]) : null;

			Main.Execute("INSERT INTO Folders (project_id, task_id, parent_folder_id, name, display_order, is_collapsed, created_date)" +
				" VALUES (@projectId, @taskId, @parentId, @Name, @Order, @collapsed, @CreatedDate)",
				new { projectId, taskId, parentId = parentFolder, folder.Name, folder.Order, collapsed = folder.Collapsed ? 1 : 0, folder.CreatedDate }, tx);
			var id = folderIds[folder.Id] = Main.ExecuteScalar<int>(LastInsertRowId, transaction: tx);

			foreach (var item in folder.Items)
				Main.Execute("INSERT INTO FolderItems (folder_id, item_type, item_id, display_order) VALUES (@id, @Type, @itemId, @Order)",
					new { id, item.Type, itemId = taskIds[item.Task], item.Order }, tx);
			return id;
		}

		foreach (var folder in folders)
			Insert(folder);
		return folderIds;
	}

	/// <summary>Takes an imported project back out.</summary>
	void RemoveProject(int projectId, List<int> taskIds)
	{
		using var tx = Main.BeginTransaction();
		var ids = JsonSerializer.Serialize(taskIds);
		// Rows that refer to tasks or the project are deleted before the Tasks and Projects rows
		// themselves. All the deletes commit together in one transaction.
		Main.Execute(@"DELETE FROM Attachments WHERE parent_type = 'task' AND parent_id IN (SELECT value FROM json_each(@ids));
              DELETE FROM StatusChanges WHERE task_id IN (SELECT value FROM json_each(@ids));
              DELETE FROM StatusEpisodes WHERE task_id IN (SELECT value FROM json_each(@ids));
              DELETE FROM FolderItems WHERE item_id IN (SELECT value FROM json_each(@ids));
              DELETE FROM Folders WHERE project_id = @projectId OR task_id IN (SELECT value FROM json_each(@ids));
              DELETE FROM ProjectTasks WHERE project_id = @projectId;
              DELETE FROM Tasks WHERE id IN (SELECT value FROM json_each(@ids));
              DELETE FROM Projects WHERE id = @projectId;",
			new { projectId, ids }, tx);
		tx.Commit();
	}

	/// <summary>
	/// Snapshots go in after the tasks that own them, mapped to the tasks' ids in this database.
	/// Returns the number of snapshots added.
	/// </summary>
	int WriteHistory(PackageContent content, Dictionary<string, int> taskIds, IProgress<ImportProgress>? progress, bool skipExisting = false)
	{
		if (NoteHistory is null || content.Histories.Count == 0)
			return 0;

		var incoming = content.Histories
			.SelectMany(h => h.Value.Select(s => new ImportedSnapshot(
				s.Id, s.Previous, taskIds[h.Key], s.Content, s.Timestamp, s.IsManualSave, s.DeviceId ?? "",
				s.ChangeDescription, s.ContentHash, s.Size)))
			.ToList();

		// Images a snapshot refers to are read from the package's blobs when asked for.
		var imported = NoteHistory.ImportSnapshots(
			TaskParentType,
			incoming,
			hash =>
			{
				var blob = content.Reader.Part(ProjectPackage.BlobPart(hash));
				return blob is null ? null : (blob.MediaType, content.Reader.ReadBytes(blob.Path));
			},
			skipExisting);

		// Progress counts tasks that have history, not snapshots, and is reported once, as
		// complete.
		progress?.Report(new ImportProgress("history", content.Histories.Count, content.Histories.Count));
		return imported.Added;
	}

    #region Extensions

	/// <summary>
	/// The extensions the package lists that this program cannot read: one it has never heard of is
	/// missing; one it knows at a lower format version than the package's data is outdated. Equal or
	/// newer reads.
	/// </summary>
	public IReadOnlyList<ExtensionIssue> UnavailableExtensions(PackageMeta meta)
		=> UnavailableExtensions(meta, Extensions);

	static List<ExtensionIssue> UnavailableExtensions(PackageMeta meta, IReadOnlyList<IPackageExtension> available)
	{
		var issues = new List<ExtensionIssue>();
		foreach (var listed in meta.Extensions)
		{
			var known = available.FirstOrDefault(e => e.Id == listed.Id);
			if (known is null)
				issues.Add(new ExtensionIssue(listed.Id, listed.Name, ExtensionProblem.Missing, null));
			else if (known.FormatVersion < listed.FormatVersion)
				issues.Add(new ExtensionIssue(listed.Id, listed.Name, ExtensionProblem.Outdated,
					$"The package has version {listed.FormatVersion} of its data; this one reads up to {known.FormatVersion}."));
		}
		return issues;
	}

	/// <summary>An extension listed in the package but not importable is reported as an issue, not skipped silently.</summary>
	List<ExtensionIssue> ImportExtensions(PackageContent content, IReadOnlyDictionary<string, int> taskIds,
		ImportMode mode, IProgress<ImportProgress>? progress)
	{
		// Missing and outdated extensions are skipped; one that fails while importing is reported
		// and the rest go on.
		var issues = UnavailableExtensions(content.Meta, Extensions);
		var done = 0;
		foreach (var listed in content.Meta.Extensions)
		{
			// Missing and outdated extensions are already in issues and are skipped here, so First
			// below always finds the extension.
			if (issues.Any(i => i.Id == listed.Id))
				continue;

			var extension = Extensions.First(e => e.Id == listed.Id);
			try
			{
				// Extensions run with no cancellation. By this point the project is committed and
				// cannot be stopped halfway.
				extension.Import(new ExtensionReader(content.Reader, extension.Id), taskIds, mode,
					listed.FormatVersion, CancellationToken.None);
			}
			catch (Exception e)
			{
				// A failing extension adds one issue, and the loop continues with the rest.
				issues.Add(new ExtensionIssue(extension.Id, extension.Name, ExtensionProblem.Failed, e.Message));
			}
			progress?.Report(new ImportProgress("extensions", ++done, content.Meta.Extensions.Count));
		}
		return issues;
	}

    #endregion
    #region Merge

	/// <summary>
	/// The project in this database the package would update: its own UID first, otherwise one of
	/// the same name. The caller asks rather than merging silently, because the same name can be
	/// two different projects the user wanted to keep apart.
	/// </summary>
	public ImportTarget? FindTarget(PackageMeta meta)
	{
		// A match by UID is preferred because a UID names the same project. A match by name is
		// only a guess.
		if (meta.Project.Uid is { } uid)
		{
			var byUid = Main
				.Query<(long Id, string Name)>("SELECT id, name FROM Projects WHERE uid = @uid", new { uid })
				.FirstOrDefault();
			if (byUid.Name is not null)
				return new ImportTarget((int)byUid.Id, byUid.Name, TargetMatch.Uid);
		}

		// When several projects share the name, the one with the lowest id is chosen.
		var byName = Main
			.Query<(long Id, string Name)>("SELECT id, name FROM Projects WHERE name = @Name ORDER BY id LIMIT 1",
				new { meta.Project.Name })
			.FirstOrDefault();
		return byName.Name is null ? null : new ImportTarget((int)byName.Id, byName.Name, TargetMatch.Name);
	}

	/// <summary>
	/// Updates a project from a newer package of it: tasks the package holds are overwritten with the
	/// package's copy, cards the package does not have are left alone, and nothing is removed.
	/// </summary>
	/// <remarks>
	/// Package tasks are matched to local tasks by UID; those without a match are added as new cards.
	/// </remarks>
	public MergeResult MergeInto(string packagePath, int projectId, IProgress<ImportProgress>? progress = null,
		CancellationToken cancel = default)
	{
		using var package = PackageReader.Open(packagePath);
		var content = PackageContent.Read(package);

		// The project's existence is checked before any snapshot or write happens.
		if (Main.ExecuteScalar<long>("SELECT COUNT(*) FROM Projects WHERE id = @projectId", new { projectId }) == 0)
			throw new ArgumentException($"No active project {projectId}.", nameof(projectId));

		var local = LocalTasks(projectId);
		var blobs = new BlobCache(package);
		// These snapshots are written before the merge transaction and are not part of it. They
		// stay even if the merge below fails, which means the local notes are kept on record
		// either way.
		SaveLocalNotesBeforeImport(content, local, blobs);

		cancel.ThrowIfCancellationRequested();

		// A profile the database already has is used rather than added twice; one it does not is
		// created here, and deleted again if the merge is abandoned.
		var createdProfiles = new List<int>();
		Merge merge;
		try
		{
			// Profiles are on a separate connection and outside the merge transaction, so profiles
			// added here are listed and deleted by hand if the merge fails.
			var profileIds = MatchKanbanProfiles(content.KanbanProfiles, createdProfiles);
			using var tx = Main.BeginTransaction();
			merge = new Merge(this, content, projectId, local, profileIds, blobs, tx, progress, cancel);
			merge.Write();
			tx.Commit();
		}
		catch (SqliteException e)
		{
			DeleteProfiles(createdProfiles);
			throw new PackageException(PackageProblem.Damaged, "The package holds data the database refuses.", e);
		}
		catch
		{
			DeleteProfiles(createdProfiles);
			throw;
		}

		// The histories go in afterwards and may fail: the tasks are the card, and a project whose
		// merge fails for a history reason would do so again on every update. A cancelled merge is
		// not such a failure - stopping one must stop it.
		string? historyError = null;
		int snapshots = 0;
		// skipExisting lets merging the same package again add only snapshots not already held,
		// rather than failing on the ones that are.
		try { snapshots = WriteHistory(content, merge.TaskIds, progress, skipExisting: true); }
		catch (Exception e) when (e is not OperationCanceledException) { historyError = e.Message; }

		var issues = ImportExtensions(content, merge.TaskIds, ImportMode.Merge, progress);
		return new MergeResult(projectId, merge.TaskIds, merge.Added, merge.Updated,
			local.Count - merge.Updated, merge.AttachmentsAdded, snapshots, historyError, issues);
	}

	private Dictionary<string, LocalTask> LocalTasks(int projectId)
		=> Main
			.Query<LocalTask>($@"SELECT id AS Id, uid AS Uid, parent_task_id AS ParentId, notes AS Notes FROM Tasks
                   WHERE id IN (SELECT task_id FROM {ProjectMembership.TasksOf("@projectId")})", new { projectId })
			.ToDictionary(t => t.Uid, StringComparer.Ordinal);

	/// <summary>
	/// Before any writes: each local task whose notes the merge would overwrite with different text
	/// gets its current notes recorded as a manual snapshot.
	/// </summary>
	private void SaveLocalNotesBeforeImport(PackageContent content, Dictionary<string, LocalTask> local, BlobCache blobs)
	{
		if (NoteHistory is null)
			return;
		foreach (var task in content.Tasks.Values)
		{
			// A snapshot is saved only when the local notes are non-empty and differ from the
			// package's inlined notes, so an unchanged note adds no history.
			if (task.Uid is { } uid && local.TryGetValue(uid, out var current) &&
				!string.IsNullOrEmpty(current.Notes) && current.Notes != NoteOf(task, blobs))
				NoteHistory.SaveSnapshot(TaskParentType, current.Id, current.Notes, isManualSave: true, changeDescription: "Before import");
		}
	}

	/// <summary>Base64 form of the package's blobs, read once per hash.</summary>
	private sealed class BlobCache(PackageReader reader)
	{
		private readonly Dictionary<string, string?> _base64 = new(StringComparer.Ordinal);

		public PackageReader Reader => reader;
		public string? Base64(string hash)
		{
			if (_base64.TryGetValue(hash, out var image))
				return image;
			var path = ProjectPackage.BlobPart(hash);
			// A hash the package lacks is cached as null too, so the package is not searched again
			// for it.
			return _base64[hash] = reader.Contains(path) ? Convert.ToBase64String(reader.ReadBytes(path)) : null;
		}
	}

	private sealed class LocalTask
	{
		public string Uid { get; set; } = "";
		public int Id { get; set; }
		public int? ParentId { get; set; }
		public string? Notes { get; set; }
	}

	/// <summary>One merge writing its tasks; the id map is kept across the whole merge so children can find their parents.</summary>
	private sealed class Merge(ProjectImporter owner, PackageContent content, int projectId,
		Dictionary<string, LocalTask> local, Dictionary<string, int> profileIds, BlobCache blobs,
		SqliteTransaction tx, IProgress<ImportProgress>? progress, CancellationToken cancel)
	{
		private readonly SqliteConnection _db = owner.Main;

		public Dictionary<string, int> TaskIds { get; } = new(StringComparer.Ordinal);
		public int Added { get; private set; }
		public int Updated { get; private set; }
		public int AttachmentsAdded { get; private set; }

		public void Write()
		{
			// The project row takes the package's emoji, name and description too.
			var project = content.Project;
			_db.Execute("UPDATE Projects SET emoji = @Emoji, name = @Name, description = @Description, last_update = @LastUpdate WHERE id = @projectId",
				new { project.Emoji, project.Name, project.Description, project.LastUpdate, projectId }, tx);

			// A UID the database already holds is given to no new package task, and the UIDs are
			// claimed one by one so two package tasks do not take the same one.
			var taken = _db.Query<string>("SELECT uid FROM Tasks WHERE uid IS NOT NULL", transaction: tx).ToHashSet(StringComparer.Ordinal);

			foreach (var task in content.TasksParentsFirst())
			{
				cancel.ThrowIfCancellationRequested();
				WriteTask(task, taken);
				progress?.Report(new ImportProgress("tasks", TaskIds.Count, content.Tasks.Count));
			}

			var fromPackage = TaskIds.Values.ToHashSet();
			ArrangeRoots(fromPackage);
			ArrangeKeptChildren(fromPackage);
			ArrangeFolders(fromPackage);

			// Checked before the commit, so a broken folder tree fails the merge.
			FolderInvariants.Enforce(_db, tx);
			cancel.ThrowIfCancellationRequested();
		}

		private void WriteTask(PackageTask task, HashSet<string> taken)
		{
			var parentId = task.Parent is { } parent ? TaskIds[parent] : (int?)null;
			var profileId = task.KanbanProfile is { } profile ? profileIds[profile] : (int?)null;

			// A package task whose UID matches a local task overwrites that task in place and
			// keeps its id. Its attachments and status history are merged rather than replaced.
			if (task.Uid is { } uid && local.TryGetValue(uid, out var current))
			{
				Update(current.Id, task, parentId, profileId);
				TaskIds[task.Id] = current.Id;
				Updated++;
				AttachmentsAdded += owner.InsertAttachments(content.Reader, current.Id, NewAttachments(current.Id, task.Attachments), tx);
				MergeStatusHistory(current.Id, task);
				return;
			}

			// A new task keeps its package UID only if that UID is still free. Otherwise it is
			// written without one, so a later merge adds it as a new task again.
			var withUid = task.Uid is { } fresh && taken.Add(fresh) ? fresh : null;
			var id = TaskIds[task.Id] = owner.InsertTask(task, projectId, parentId, profileId, withUid, blobs, tx);
			Added++;
			AttachmentsAdded += owner.InsertAttachments(content.Reader, id, task.Attachments, tx);
			owner.InsertStatusHistory(id, task, tx);
		}

		/// <summary>Ordinary columns only - the package's copy replaces them.</summary>
		private void Update(int id, PackageTask task, int? parentId, int? profileId)
		{
			_db.Execute(@"UPDATE Tasks SET parent_task_id = @parentId, name = @Name, description = @Description, notes = @notes,
                         status = @Status, computed_status = @Status, created_date = @CreatedDate, last_update = @LastUpdate,
                         display_order = @Order, is_collapsed = @collapsed, task_type = @TaskType, task_subtype = @TaskSubtype,
                         kanban_profile_id = @profileId, dod_steps = @DodSteps, stages_snapshot = @StagesSnapshot
                  WHERE id = @id", new
			{
				id, parentId, task.Name, task.Description, notes = ProjectImporter.NoteOf(task, blobs), task.Status,
				task.CreatedDate, task.LastUpdate, task.Order,
				collapsed = task.Collapsed ? 1 : 0, task.TaskType, task.TaskSubtype, profileId,
				task.DodSteps, task.StagesSnapshot
			}, tx);
		}

		/// <summary>What the database does not already hold, by file name plus content.</summary>
		private List<PackageAttachment> NewAttachments(int taskId, IReadOnlyList<PackageAttachment> attachments)
		{
			if (attachments.Count == 0)
				return new List<PackageAttachment>();

			// Hashed from the rows' own blobs.
			var existing = new HashSet<(string Filename, string Blob)>();
			// Attachments are compared by file name plus content hash. The same file under another
			// name is added again.
			foreach (var (rowid, filename) in _db.Query<(long, string)>(
				"SELECT id, filename FROM Attachments WHERE parent_type = 'task' AND parent_id = @taskId",
				new { taskId }, transaction: tx))
			{
				using var blob = new SqliteBlob(_db, "Attachments", "file_data", rowid, readOnly: true);
				// The stored bytes are hashed into the same reference form the package uses, so
				// the two can be compared directly.
				existing.Add((filename, ProjectPackage.BlobRef(Convert.ToHexStringLower(
					System.Security.Cryptography.SHA256.HashData(blob)))));
			}
			return attachments.Where(a => !existing.Contains((a.Filename, a.Blob))).ToList();
		}

		/// <summary>
		/// Status changes not yet recorded (by from, to and time) are added. Episodes are updated by
		/// status and start, or added; an open episode from the package first removes any other open
		/// one of the task.
		/// </summary>
		private void MergeStatusHistory(int taskId, PackageTask task)
		{
			var recorded = _db.Query<(long From, long To, string ChangedAt)>(
				"SELECT from_status, to_status, changed_at FROM StatusChanges WHERE task_id = @taskId",
				new { taskId }, transaction: tx).ToHashSet();

			foreach (var change in task.StatusChanges)
				if (!recorded.Contains((change.From, change.To, change.ChangedAt)))
					_db.Execute("INSERT INTO StatusChanges (task_id, from_status, to_status, changed_at) VALUES (@taskId, @From, @To, @ChangedAt)",
						new { taskId, change.From, change.To, change.ChangedAt }, tx);

			foreach (var episode in task.StatusEpisodes)
			{
				var row = new { taskId, episode.Status, episode.StartedAt, episode.EndedAt, episode.Fields, episode.FollowUps, backfilled = episode.Backfilled ? 1 : 0 };
				// A task has at most one open episode. An open episode from the package removes
				// any other open one first, but keeps its own matching row so the update below
				// finds it.
				if (episode.EndedAt == null)
					_db.Execute("DELETE FROM StatusEpisodes WHERE task_id = @taskId AND ended_at IS NULL AND NOT (status = @Status AND started_at = @StartedAt)", row, tx);

				// An episode is identified by task, status and start time. If it already exists,
				// its end, fields and follow-ups are taken from the package.
				var updated = _db.Execute(@"UPDATE StatusEpisodes SET ended_at = @EndedAt, fields = @Fields, follow_ups = @FollowUps, backfilled = @backfilled
                      WHERE task_id = @taskId AND status = @Status AND started_at = @StartedAt", row, tx);
				// No row was updated, so this episode is new to the database.
				if (updated == 0)
					_db.Execute(@"INSERT INTO StatusEpisodes (task_id, status, started_at, ended_at, fields, follow_ups, backfilled)
                          VALUES (@taskId, @Status, @StartedAt, @EndedAt, @Fields, @FollowUps, @backfilled)", row, tx);
			}
		}

		/// <summary>
		/// Roots take the package's order; anything already in the project but absent from the
		/// package goes on after it in the order it already had.
		/// </summary>
		private void ArrangeRoots(HashSet<int> fromPackage)
		{
			var kept = _db.Query<(long TaskId, long Order)>(
				"SELECT task_id, display_order FROM ProjectTasks WHERE project_id = @projectId ORDER BY display_order, task_id",
				new { projectId }, transaction: tx).ToList();

			// Only the package's own rows are removed. Roots that are local only keep their rows,
			// and are renumbered below.
			_db.Execute("DELETE FROM ProjectTasks WHERE project_id = @projectId AND task_id IN (SELECT value FROM json_each(@ids))",
				new { projectId, ids = JsonSerializer.Serialize(fromPackage) }, tx);

			// Local-only roots start after the highest package order. For example, package orders
			// 0, 1 and 4 give the kept roots 5, 6 and so on, in their previous order.
			int order = -1;
			foreach (var root in content.Project.Roots)
			{
				_db.Execute("INSERT OR REPLACE INTO ProjectTasks (project_id, task_id, display_order) VALUES (@projectId, @taskId, @Order)",
					new { projectId, taskId = TaskIds[root.Task], root.Order }, tx);
				order = Math.Max(order, root.Order);
			}

			foreach (var (taskId, previousOrder) in kept)
			{
				if (fromPackage.Contains((int)taskId))
					continue;
				_db.Execute("UPDATE ProjectTasks SET display_order = @order WHERE project_id = @projectId AND task_id = @taskId",
					new { order = ++order, projectId, taskId }, tx);
			}
		}

		/// <summary>
		/// Children the project holds under a package task but the package does not: given an order
		/// after the package's own children, or they would jump above them.
		/// </summary>
		private void ArrangeKeptChildren(HashSet<int> fromPackage)
		{
			var keptByParent = local.Values
				.Where(t => !fromPackage.Contains(t.Id) && t.ParentId is { } parent && fromPackage.Contains(parent))
				.GroupBy(t => t.ParentId!.Value);

			foreach (var group in keptByParent)
			{
				var parent = group.Key;
				// The kept children go after the highest order among the package's children of
				// that parent. When the package gives that parent no children, they start at 0.
				var highest = content.Tasks.Values.Where(t => t.Parent is { } p && TaskIds[p] == parent).Select(t => t.Order).DefaultIfEmpty(-1).Max();
				var keptIds = JsonSerializer.Serialize(group.Select(t => t.Id));

				// The kept children keep their order among themselves.
				var kept = _db.Query<long>("SELECT id FROM Tasks WHERE id IN (SELECT value FROM json_each(@ids)) ORDER BY display_order, id",
					new { ids = keptIds }, transaction: tx);
				foreach (var child in kept)
					_db.Execute("UPDATE Tasks SET display_order = @order WHERE id = @id", new { order = ++highest, id = child }, tx);
			}
		}

		/// <summary>Project and task folders: replaced outright, since the package holds all of them.</summary>
		private void ArrangeFolders(HashSet<int> fromPackage)
		{
			ArrangeFolders("project_id", projectId, content.Project.Folders, fromPackage);
			foreach (var task in content.Tasks.Values)
				ArrangeFolders("task_id", TaskIds[task.Id], task.Folders, fromPackage);
		}

		/// <summary>
		/// Replaced, but not empty-handed: items of the old folders that are not from the package are
		/// put back, at the end, into the new folder of the same name.
		/// </summary>
		private void ArrangeFolders(string scopeColumn, int scopeId, IReadOnlyList<PackageFolder> folders, HashSet<int> fromPackage)
		{
			var linked = _db.Query<(string Parent, long ItemId, string ItemType, long Order)>(
				$"SELECT f.name, i.item_id, i.item_type, i.display_order FROM Folders f JOIN FolderItems i ON i.folder_id = f.id" +
				$" WHERE f.{scopeColumn} = @scopeId ORDER BY i.display_order",
				new { scopeId }, transaction: tx).Where(i => !fromPackage.Contains((int)i.ItemId)).ToList();

			// The scope's folders are replaced outright. Items linked to them that did not come
			// from the package were collected above, so they can be put back.
			_db.Execute($"DELETE FROM Folders WHERE {scopeColumn} = @scopeId", new { scopeId }, transaction: tx);

			var ids = owner.InsertFolders(folders, scopeColumn == "project_id" ? scopeId : null,
				scopeColumn == "task_id" ? scopeId : null, TaskIds, tx);
			// If folders share a name, the first one in the package's list receives the items put
			// back.
			var byName = folders.GroupBy(f => f.Name)
				.ToDictionary(g => g.Key, g => ids[g.First().Id]);
			foreach (var link in linked)
				if (byName.TryGetValue(link.Parent, out var folderId))
				{
					// Each item put back goes at the end of its folder, one after the highest
					// order. An empty folder starts at 0.
					var last = _db.ExecuteScalar<long>("SELECT COALESCE(MAX(display_order), -1) + 1 FROM FolderItems WHERE folder_id = @folderId",
						new { folderId }, transaction: tx);
					// OR IGNORE skips an item the folder already holds, so a link is never
					// duplicated.
					_db.Execute("INSERT OR IGNORE INTO FolderItems (folder_id, item_type, item_id, display_order) VALUES (@folderId, @ItemType, @ItemId, @order)",
						new { folderId, link.ItemType, link.ItemId, order = last }, tx);
				}
		}
	}

    #endregion
}
