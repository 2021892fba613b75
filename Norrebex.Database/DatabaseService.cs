/*
 * Opens the application's SQLite databases (main, archive, settings, profiles) and a note-history
 * store in one data directory, and brings their schemas up to date. The properties open
 * connections lazily, and each connection is set to WAL journaling with foreign keys on and given
 * two SQL functions. InitializeAllDatabases fixes the order: embedded creation scripts first, then
 * settings and the device id, a backup check keyed on the running version, profile migrations, and
 * finally the main-schema migrations, which run against both main and archive. Each main-schema
 * migration pass runs inside one transaction, so an exception before the commit leaves the pass
 * unapplied.
 */
using System.Data;
using System.Net;
using System.Reflection;
using System.Text;
using Norrebex.Core.Models;
using Norrebex.Core.Services;
using LiteDB;
using Microsoft.Data.Sqlite;

namespace Norrebex.Database;

/// <summary>
/// Owns the cached connections and the note-history database, and disposes them. Connections
/// returned by the Open*Connection methods are not cached, and the caller must dispose them.
/// </summary>
public sealed class DatabaseService : IDisposable
{
    private readonly string _dataDirectory;
    /// <summary>
    /// Null until the matching property is first read; from then on the same open connection is
    /// returned until Dispose.
    /// </summary>
    private SqliteConnection? _mainConnection;
    private SqliteConnection? _archiveConnection;
    private SqliteConnection? _settingsConnection;
    private SqliteConnection? _profilesConnection;
    private NoteHistoryDatabase? _noteHistoryDatabase;

    static DatabaseService()
    {
        // Loads the native SQLite provider once per process, before any connection in this class
        // can be created.
        SQLitePCL.Batteries_V2.Init();
    }

    public DatabaseService(string dataDirectory)
    {
        _dataDirectory = dataDirectory;
        // Does nothing if the directory already exists; the database files opened later are
        // created inside it.
        Directory.CreateDirectory(dataDirectory);
    }

    public string DataDirectory => _dataDirectory;

    /// <summary>
    /// The first read opens the file and caches the connection. Later reads return that cached
    /// connection rather than opening a new one.
    /// </summary>
    public SqliteConnection MainConnection => _mainConnection ??= OpenConnection("main.db");
    public SqliteConnection ArchiveConnection => _archiveConnection ??= OpenConnection("archive.db");
    public SqliteConnection SettingsConnection => _settingsConnection ??= OpenConnection("settings.db");
    public SqliteConnection ProfilesConnection => _profilesConnection ??= OpenConnection("profiles.db");
    public NoteHistoryDatabase NoteHistoryDatabase => _noteHistoryDatabase ??= new NoteHistoryDatabase(_dataDirectory);

    public SqliteConnection OpenMainConnection() => OpenConnection("main.db");
    public SqliteConnection OpenArchiveConnection() => OpenConnection("archive.db");
    public SqliteConnection OpenProfilesConnection() => OpenConnection("profiles.db");

    private SqliteConnection OpenConnection(string filename)
    {
        var path = Path.Combine(_dataDirectory, filename);
        // SQLite creates the file when it does not exist yet, so the first start produces empty
        // databases for the creation scripts to fill.
        var conn = new SqliteConnection($"Data Source={path}");
        conn.Open();
        using var cmd = conn.CreateCommand();
        // WAL mode is stored in the database file, but foreign_keys is a per-connection setting,
        // so it has to be sent on every open for ON DELETE CASCADE and other constraints to apply.
        cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON;";
        cmd.ExecuteNonQuery();
        RegisterUDFs(conn);
        return conn;
    }

    /// <summary>
    /// The functions live only on this connection, which is why OpenConnection registers them on
    /// every connection it returns.
    /// </summary>
    private static void RegisterUDFs(SqliteConnection conn)
    {
        conn.CreateFunction("strip_html", (string? html) => StripHtml(html));
        // A NULL argument gives NULL back, so SQL comparisons on fold(NULL) behave as they would
        // on the bare column.
        conn.CreateFunction("fold", (string? text) => text is null ? null : TextMatch.Fold(text));
    }

    /// <summary>
    /// Drops everything from a '&lt;' up to the next '&gt;', then decodes entities in what is left.
    /// For example, "&lt;b&gt;Tom &amp;amp; Jerry&lt;/b&gt;" becomes "Tom &amp; Jerry". Text after
    /// an unmatched '&lt;' is dropped, so "a &lt; b" yields "a ". Because decoding runs last,
    /// "&amp;lt;i&amp;gt;" comes out as the literal text "&lt;i&gt;". Null or empty input gives "".
    /// </summary>
    internal static string StripHtml(string? html)
    {
        if (string.IsNullOrEmpty(html)) return "";
        var sb = new StringBuilder(html.Length);
        var inTag = false;
        foreach (var c in html)
        {
            if (c == '<') { inTag = true; continue; }
            if (c == '>') { inTag = false; continue; }
            if (!inTag) sb.Append(c);
        }
        return WebUtility.HtmlDecode(sb.ToString());
    }

    public void InitializeSettingsDb()
    {
        // The table must exist before EnsureDeviceId updates it.
        ExecuteScript(SettingsConnection, "create_settings_db.sql");
        EnsureDeviceId();
    }

    /// <summary>
    /// The settings database must be ready before the backup check, because BackupIfVersionChanged
    /// is handed the settings connection. The archive gets the same creation script as main, so
    /// both share one schema and both go through RunMigrations.
    /// </summary>
    public void InitializeAllDatabases()
    {
        ExecuteScript(MainConnection, "create_main_db.sql");
        ExecuteScript(ArchiveConnection, "create_main_db.sql");
        ExecuteScript(ProfilesConnection, "create_profiles_db.sql");
        InitializeSettingsDb();
        // The informational version with any '+' build suffix removed, or the three-part assembly
        // version.
        var runtimeVersion = GetRuntimeVersion();
        BackupService.BackupIfVersionChanged(_dataDirectory, SettingsConnection, runtimeVersion);
        RunProfilesMigrations(ProfilesConnection);
        RunMigrations(MainConnection);
        RunMigrations(ArchiveConnection);
    }

    /// <summary>
    /// Columns are ensured first because the scripts and UPDATE statements that follow refer to
    /// them, for example task_subtype and display_order. All steps share tx, so the pass is
    /// committed together at the end.
    /// </summary>
    internal static void RunMigrations(SqliteConnection conn)
    {
        using var tx = conn.BeginTransaction();
        EnsureCurrentMainSchemaColumns(conn, tx);
        // These scripts run on every call, inside the same transaction as the rest of the pass.
        ExecuteScript(conn, "create_uids.sql", tx);
        ExecuteScript(conn, "create_folders.sql", tx);
        // Runs after create_folders.sql and reads the current FolderItems definition from
        // sqlite_master.
        RebuildLegacyFolderItems(conn, tx);
        ExecuteScript(conn, "create_links.sql", tx);
        ExecuteScript(conn, "create_status_history.sql", tx);
        // One command object is reused for the remaining SQL. Its Transaction is set once, so each
        // statement joins tx.
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;

        cmd.CommandText = """
            UPDATE Tasks
            SET task_subtype = 'todolist', task_type = 'simple'
            WHERE task_type = 'todolist';
            """;
        cmd.ExecuteNonQuery();

        // Rows with no order take their rowid, which keeps insertion order. For example, rows with
        // rowid 4 and 7 get display_order 4 and 7.
        cmd.CommandText = """
            UPDATE Tasks SET display_order = rowid
            WHERE display_order IS NULL;
            """;
        cmd.ExecuteNonQuery();

        // Runs before the computed statuses and the episode backfill, because it can rewrite the
        // statuses that both read.
        MigrateDodStepsFormat(conn, tx);

        // A task's computed status is the status of its non-zero child with the highest
        // display_order, or its own status if there is none. For example, children ordered 1, 2, 3
        // with statuses 2, 3, 0 give 3, because order 3 is skipped for status 0. A project uses
        // its top-level tasks and falls back to 0. Children are read by status, not
        // computed_status, so each row looks one level down. IS NOT treats NULL as comparable, so
        // only rows whose value changes are written.
        cmd.CommandText = """
            UPDATE Tasks SET computed_status = COALESCE(
                (SELECT status FROM Tasks c WHERE c.parent_task_id = Tasks.id AND c.status != 0
                 ORDER BY c.display_order DESC LIMIT 1),
                status) WHERE computed_status IS NOT COALESCE(
                (SELECT status FROM Tasks c WHERE c.parent_task_id = Tasks.id AND c.status != 0
                 ORDER BY c.display_order DESC LIMIT 1),
                status);
            UPDATE Projects SET computed_status = COALESCE(
                (SELECT status FROM Tasks t
                 WHERE t.project_id = Projects.id AND t.parent_task_id IS NULL AND t.status != 0
                 ORDER BY t.display_order DESC LIMIT 1),
                0) WHERE computed_status IS NOT COALESCE(
                (SELECT status FROM Tasks t
                 WHERE t.project_id = Projects.id AND t.parent_task_id IS NULL AND t.status != 0
                 ORDER BY t.display_order DESC LIMIT 1),
                0);
            """;
        cmd.ExecuteNonQuery();

        // Backfill: every task in status 2 or 3 without an open episode gets one
        // starting at its last_update.
        cmd.CommandText = """
            INSERT INTO StatusEpisodes (task_id, status, started_at, backfilled)
            SELECT t.id, t.status, t.last_update, 1 FROM Tasks t
            WHERE t.status IN (2, 3)
              AND NOT EXISTS (SELECT 1 FROM StatusEpisodes e WHERE e.task_id = t.id AND e.ended_at IS NULL);
            """;
        cmd.ExecuteNonQuery();

        // Runs last, inside the same transaction, so its changes are committed together with the
        // migration.
        FolderInvariants.Enforce(conn, tx);
        tx.Commit();
    }

    /// <summary>
    /// Detects the old table shape by searching the stored CREATE text for the exact clause "UNIQUE
    /// (item_type, item_id)", case-insensitively. If it is found, the rows are copied into a table
    /// keyed on (folder_id, item_id), the old table is dropped and the copy renamed. The rebuilt
    /// definition no longer contains that clause, so later runs return at the check. The indexes
    /// are created again because dropping a table drops its indexes.
    /// </summary>
    private static void RebuildLegacyFolderItems(SqliteConnection conn, SqliteTransaction tx)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT sql FROM sqlite_master WHERE type='table' AND name='FolderItems'";
        if (!((string?)cmd.ExecuteScalar())!.Contains("UNIQUE (item_type, item_id)", StringComparison.OrdinalIgnoreCase))
            return;
        cmd.CommandText = """
            CREATE TABLE FolderItems_rebuilt (
                folder_id INTEGER NOT NULL,
                item_type TEXT NOT NULL CHECK (item_type IN ('task', 'subtask')),
                item_id INTEGER NOT NULL,
                display_order INTEGER NOT NULL DEFAULT 0,
                UNIQUE (folder_id, item_id),
                FOREIGN KEY (folder_id) REFERENCES Folders(id) ON DELETE CASCADE
            );
            INSERT INTO FolderItems_rebuilt (folder_id, item_type, item_id, display_order)
                SELECT folder_id, item_type, item_id, display_order FROM FolderItems;
            DROP TABLE FolderItems;
            ALTER TABLE FolderItems_rebuilt RENAME TO FolderItems;
            CREATE INDEX IF NOT EXISTS idx_folderitem_folder ON FolderItems(folder_id);
            CREATE INDEX IF NOT EXISTS idx_folderitem_item ON FolderItems(item_id);
            """;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Every column is attempted on every run. EnsureColumn turns an already-present column into a
    /// no-op.
    /// </summary>
    private static void EnsureCurrentMainSchemaColumns(SqliteConnection conn, SqliteTransaction tx)
    {
        EnsureColumn(conn, tx, "Projects", "computed_status", "INTEGER DEFAULT 0");
        EnsureColumn(conn, tx, "Projects", "display_order", "INTEGER");
        EnsureColumn(conn, tx, "Projects", "archived_date", "DATETIME");
        EnsureColumn(conn, tx, "Projects", "md_repo_path", "TEXT");
        EnsureColumn(conn, tx, "Projects", "uid", "TEXT");
        EnsureColumn(conn, tx, "Tasks", "computed_status", "INTEGER DEFAULT 0");
        // Added without a default, so the rows it is added to hold NULL and RunMigrations seeds
        // their order.
        EnsureColumn(conn, tx, "Tasks", "display_order", "INTEGER");
        // SQLite only accepts ADD COLUMN with NOT NULL when a default is given, which is why these
        // NOT NULL definitions carry one.
        EnsureColumn(conn, tx, "Tasks", "is_collapsed", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(conn, tx, "Tasks", "task_type", "TEXT NOT NULL DEFAULT 'simple'");
        EnsureColumn(conn, tx, "Tasks", "task_subtype", "TEXT");
        EnsureColumn(conn, tx, "Tasks", "kanban_profile_id", "INTEGER");
        EnsureColumn(conn, tx, "Tasks", "dod_steps", "TEXT");
        EnsureColumn(conn, tx, "Tasks", "stages_snapshot", "TEXT");
        EnsureColumn(conn, tx, "Tasks", "source_path", "TEXT");
        EnsureColumn(conn, tx, "Tasks", "uid", "TEXT");
    }

    /// <summary>
    /// Tries the ALTER and ignores only SQLite's "duplicate column name" error, so an existing
    /// column is left untouched. Any other failure is thrown to the caller. The table and column
    /// names are built into the SQL text, so they must be plain identifiers.
    /// </summary>
    private static void EnsureColumn(SqliteConnection conn, SqliteTransaction? tx, string tableName,
        string columnName, string definition)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"ALTER TABLE {tableName} ADD COLUMN {columnName} {definition}";
        try
        {
            cmd.ExecuteNonQuery();
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_ERROR &&
            ex.Message.Contains("duplicate column name", StringComparison.OrdinalIgnoreCase))
        {
        }
    }

    internal static string GetRuntimeVersion(Assembly? assembly = null)
    {
        assembly ??= Assembly.GetEntryAssembly();
        var informational = assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
            return informational.Split('+')[0];

        return assembly?.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    // Rewrites kanban cards whose DoD steps still carry the legacy isBlocker flag,
    // re-derives their statuses and then rolls the statuses up to their parents.
    private static void MigrateDodStepsFormat(SqliteConnection conn, SqliteTransaction tx)
    {
        // If no card still carries the old flag, nothing is written and no parents are recomputed.
        var legacyRows = LoadLegacyDodRows(conn, tx);
        if (legacyRows.Count == 0)
            return;

        // A set, so a parent with several migrated children is rolled up only once.
        var affectedParents = UpdateLegacyDodRows(conn, tx, legacyRows);
        RecomputeKanbanParentStatuses(conn, tx, affectedParents);
    }

    private static List<DodMigrationRow> LoadLegacyDodRows(SqliteConnection conn, SqliteTransaction tx)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // The LIKE is a text filter on the quoted key "isBlocker" and covers only rows whose
        // task_type is 'card'.
        cmd.CommandText = "SELECT id, parent_task_id, dod_steps FROM Tasks WHERE task_type='card' AND dod_steps LIKE '%\"isBlocker\"%'";

        var rows = new List<DodMigrationRow>();
        // Every row is read into the list before any UPDATE runs, so the reader is closed before
        // the same connection is used for writes.
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new DodMigrationRow(
                (int)reader.GetInt64(0),
                ReadNullableInt(reader, 1),
                reader.GetString(2)));
        }
        return rows;
    }

    private static int? ReadNullableInt(SqliteDataReader reader, int ordinal)
    {
        // SQLite stores integers as 64-bit values. They are narrowed to int here, as they are for
        // the id column.
        return reader.IsDBNull(ordinal) ? null : (int)reader.GetInt64(ordinal);
    }

    private static HashSet<int> UpdateLegacyDodRows(
        SqliteConnection conn,
        SqliteTransaction tx,
        IEnumerable<DodMigrationRow> rows)
    {
        var affectedParents = new HashSet<int>();
        foreach (var row in rows)
            UpdateLegacyDodRow(conn, tx, row, affectedParents);
        return affectedParents;
    }

    /// <summary>
    /// Rewrites one row and records its parent for the roll-up.
    /// </summary>
    private static void UpdateLegacyDodRow(
        SqliteConnection conn,
        SqliteTransaction tx,
        DodMigrationRow row,
        HashSet<int> affectedParents)
    {
        try
        {
            // Parsing and then serializing rewrites the steps in the current format, and the
            // status is derived from the same parsed steps.
            var steps = DodStep.ParseList(row.Json);
            UpdateDodRow(conn, tx, row.Id, steps);
            AddAffectedParent(row.ParentId, affectedParents);
        }
        catch { /* skip rows with corrupt JSON */ }
    }

    private static void UpdateDodRow(
        SqliteConnection conn,
        SqliteTransaction tx,
        int id,
        List<DodStep> steps)
    {
        const string update = "UPDATE Tasks SET dod_steps=@json, status=@status WHERE id=@id";
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = update;
        cmd.Parameters.AddWithValue("@json", DodStep.Serialize(steps));
        cmd.Parameters.AddWithValue("@status", (int)KanbanStageDeriver.DeriveStatus(steps));
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    private static void AddAffectedParent(int? parentId, HashSet<int> affectedParents)
    {
        if (parentId.HasValue)
            affectedParents.Add(parentId.Value);
    }

    private static void RecomputeKanbanParentStatuses(
        SqliteConnection conn,
        SqliteTransaction tx,
        IEnumerable<int> affectedParents)
    {
        foreach (var parentId in affectedParents)
            RecomputeKanbanParentStatus(conn, tx, parentId);
    }

    /// <summary>
    /// Writes the roll-up to the parent's status column, not computed_status. Because
    /// MigrateDodStepsFormat runs first, the computed-status UPDATE in RunMigrations then sees
    /// these values.
    /// </summary>
    private static void RecomputeKanbanParentStatus(
        SqliteConnection conn,
        SqliteTransaction tx,
        int parentId)
    {
        var statuses = LoadSiblingStatuses(conn, tx, parentId);
        var rolled = StatusRollup.Compute(statuses);
        const string updateParent = "UPDATE Tasks SET status=@s WHERE id=@id";
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = updateParent;
        cmd.Parameters.AddWithValue("@s", (int)rolled);
        cmd.Parameters.AddWithValue("@id", parentId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// DisplayOrder in each tuple is the row's position in the result (0, 1, 2 and so on), not the
    /// stored column. For example, children stored with display_order 5, 9 and 12 get 0, 1 and 2.
    /// </summary>
    private static List<(NorrebexStatus Status, int DisplayOrder)> LoadSiblingStatuses(
        SqliteConnection conn,
        SqliteTransaction tx,
        int parentId)
    {
        const string siblings = "SELECT status FROM Tasks WHERE parent_task_id=@p ORDER BY display_order";
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = siblings;
        cmd.Parameters.AddWithValue("@p", parentId);
        using var reader = cmd.ExecuteReader();
        var statuses = new List<(NorrebexStatus, int)>();
        while (reader.Read())
            statuses.Add(((NorrebexStatus)(int)reader.GetInt64(0), statuses.Count));
        return statuses;
    }

    // Adds the wip_limits column and seeds the starter profiles.
    private static void RunProfilesMigrations(SqliteConnection conn)
    {
        // Runs with no transaction, so the column change and each seed insert are committed one
        // statement at a time.
        EnsureColumn(conn, null, "KanbanProfiles", "wip_limits", "TEXT");
        SeedStarterProfiles(conn);
    }

    // Seeds the starter profiles only when the table is empty.
    // stages JSON is an array of stage names.
    // dod_steps JSON is an array of {label, stage}.
    // wip_limits JSON is a {stage: limit} dict.
    private static void SeedStarterProfiles(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM KanbanProfiles";
        // COUNT(*) comes back as a long. Any existing row, even a single one left after deletions,
        // skips seeding entirely.
        if ((long)(cmd.ExecuteScalar() ?? 0L) > 0)
            return;

        // Nine profiles in the form (name, description, stages, DoD steps, WIP limits). Every DoD
        // step's stage and every WIP-limit key names a stage from the same profile's stages list,
        // and edits should keep it that way.
        var profiles = new (string Name, string Description, string Stages, string Dod, string Limits)[]
        {
            ("Software Feature", "End-to-end delivery of a new feature: spec to build to review to ship.",
                """["Backlog","Ready","In Progress","Review","Done"]""",
                """[{"label":"Acceptance criteria are unambiguous","stage":"Ready"},{"label":"No blocking dependency outstanding","stage":"Ready"},{"label":"Effort rough-sized and fits the sprint","stage":"Ready"},{"label":"No TODO / FIXME left in changed code","stage":"In Progress"},{"label":"All new paths covered by tests","stage":"In Progress"},{"label":"Self-reviewed the diff","stage":"In Progress"},{"label":"At least one approval from a peer","stage":"Review"},{"label":"CI pipeline green","stage":"Review"},{"label":"Edge cases and error paths manually tested","stage":"Review"},{"label":"Relevant docs / changelog updated","stage":"Review"},{"label":"Deployed and smoke-tested in production","stage":"Done"},{"label":"Ticket linked and closed","stage":"Done"}]""",
                """{"In Progress":3,"Review":2}"""),

            ("Bug Fix", "Triage, reproduce, fix and verify a defect.",
                """["Triage","In Progress","Verify","Closed"]""",
                """[{"label":"Reproduction steps are deterministic","stage":"Triage"},{"label":"Severity and affected scope agreed","stage":"Triage"},{"label":"Root cause understood, not just symptoms","stage":"Triage"},{"label":"Fix is narrowly scoped — no unrelated changes","stage":"In Progress"},{"label":"A regression test covers this exact case","stage":"In Progress"},{"label":"Fix verified on an environment matching production","stage":"Verify"},{"label":"No new failures introduced in related test suite","stage":"Verify"},{"label":"Deployed to production and monitored","stage":"Closed"}]""",
                """{"In Progress":4}"""),

            ("Content / Writing", "Idea to published article, doc page, or blog post.",
                """["Idea","Outline","Draft","Review","Published"]""",
                """[{"label":"Target audience and goal are explicit","stage":"Outline"},{"label":"Unique angle identified — not a repeat of existing content","stage":"Outline"},{"label":"Main sections listed with one-line summaries","stage":"Outline"},{"label":"Every factual claim has a source","stage":"Draft"},{"label":"No section is a placeholder or TBD","stage":"Draft"},{"label":"Read aloud once — no awkward sentences","stage":"Draft"},{"label":"Reviewed by at least one other person","stage":"Review"},{"label":"Title, meta description and slug finalised","stage":"Review"},{"label":"Images have alt text and are optimised","stage":"Review"},{"label":"All internal links verified","stage":"Review"}]""",
                """{"Draft":2}"""),

            ("Personal Tasks", "Simple personal to-do flow with a minimal checklist.",
                """["To Do","Doing","Done"]""",
                """[{"label":"What 'done' looks like is written down","stage":"To Do"},{"label":"Anyone blocked by this has been unblocked","stage":"Doing"},{"label":"Result matches the original definition of done","stage":"Done"}]""",
                """{"Doing":5}"""),

            ("Project Management", "Track deliverables across planning, execution and closure phases.",
                """["Backlog","Planning","In Flight","Blocked","Closed"]""",
                """[{"label":"Success criteria are measurable, not vague","stage":"Planning"},{"label":"Owner and at least one backup named","stage":"Planning"},{"label":"Budget estimate signed off","stage":"Planning"},{"label":"Top 3 risks logged with mitigations","stage":"Planning"},{"label":"Status reported to stakeholders this week","stage":"In Flight"},{"label":"No milestone is silently late","stage":"In Flight"},{"label":"Blocker owner and ETA identified","stage":"Blocked"},{"label":"Deliverable accepted by the named sponsor","stage":"Closed"},{"label":"Budget actuals reconciled","stage":"Closed"},{"label":"Lessons learned documented","stage":"Closed"}]""",
                """{"In Flight":5,"Blocked":3}"""),

            ("Sprint", "Agile sprint board from icebox to done.",
                """["Icebox","Refined","Sprint","In Progress","Done"]""",
                """[{"label":"Acceptance criteria cover happy path and at least one failure case","stage":"Refined"},{"label":"Story is small enough to finish within the sprint","stage":"Refined"},{"label":"No open questions — all answers in the ticket","stage":"Refined"},{"label":"All changed behaviour is covered by automated tests","stage":"In Progress"},{"label":"No debug code or temporary hacks left in","stage":"In Progress"},{"label":"Dependent services / APIs still work (integration check)","stage":"In Progress"},{"label":"Reviewed and approved with no unresolved comments","stage":"Done"},{"label":"Merged to main and pipeline green","stage":"Done"},{"label":"Demoed or change visible to stakeholders","stage":"Done"}]""",
                """{"Sprint":8,"In Progress":3}"""),

            ("Incident Response", "Track and resolve production incidents from detection to post-mortem.",
                """["Detected","Investigating","Mitigating","Resolved","Post-mortem"]""",
                """[{"label":"Severity level agreed and incident commander assigned","stage":"Detected"},{"label":"Comms channel open and key responders paged","stage":"Detected"},{"label":"Timeline of events established","stage":"Investigating"},{"label":"Blast radius (affected users / data) quantified","stage":"Investigating"},{"label":"Immediate customer impact stopped or reduced","stage":"Mitigating"},{"label":"Stakeholders and support notified with ETA","stage":"Mitigating"},{"label":"Error rate and latency back to baseline","stage":"Resolved"},{"label":"No related alerts firing","stage":"Resolved"},{"label":"Blameless post-mortem written and shared","stage":"Post-mortem"},{"label":"Action items are ticketed with owners","stage":"Post-mortem"}]""",
                """{"Investigating":3,"Mitigating":3}"""),

            ("Sales Pipeline", "Opportunity tracking from first contact to closed deal.",
                """["Prospect","Qualified","Proposal","Negotiation","Won"]""",
                """[{"label":"Pain point is real and the prospect admits it","stage":"Prospect"},{"label":"Decision-maker is identified and reachable","stage":"Qualified"},{"label":"Budget exists and is in the right ballpark","stage":"Qualified"},{"label":"Timeline to decision is known","stage":"Qualified"},{"label":"Proposal addresses their stated priorities, not ours","stage":"Proposal"},{"label":"Pricing reviewed internally before sending","stage":"Proposal"},{"label":"All open objections have been answered","stage":"Negotiation"},{"label":"Legal / security review completed","stage":"Negotiation"},{"label":"Contract signed and payment terms agreed","stage":"Won"},{"label":"Handoff to onboarding / CSM done","stage":"Won"}]""",
                """{"Proposal":5,"Negotiation":3}"""),

            ("OKR / Goals", "Objective and key result tracking from draft to achieved.",
                """["Draft","Aligned","In Progress","Measuring","Achieved"]""",
                """[{"label":"Objective is inspiring but not vague","stage":"Draft"},{"label":"Each key result has a numeric target and baseline","stage":"Draft"},{"label":"KRs are outcomes, not outputs or tasks","stage":"Draft"},{"label":"No key result contradicts another team's OKR","stage":"Aligned"},{"label":"Every KR has one named owner","stage":"Aligned"},{"label":"At least one update posted this month","stage":"In Progress"},{"label":"Risks to hitting target are surfaced, not hidden","stage":"In Progress"},{"label":"Measurement source is agreed and not gameable","stage":"Measuring"},{"label":"Final score is honest — no rounding up","stage":"Achieved"},{"label":"What worked and what did not is written down","stage":"Achieved"}]""",
                """{"In Progress":5}""")
        };

        cmd.CommandText = """
            INSERT INTO KanbanProfiles (name, description, stages, dod_steps, wip_limits, created_date, last_modified)
            VALUES (@name, @description, @stages, @dod_steps, @wip_limits, @now, @now)
            """;
        foreach (var p in profiles)
        {
            // The command is reused, so the parameters are cleared each time. Otherwise
            // AddWithValue would add a second parameter with the same name.
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@name", p.Name);
            cmd.Parameters.AddWithValue("@description", p.Description);
            cmd.Parameters.AddWithValue("@stages", p.Stages);
            cmd.Parameters.AddWithValue("@dod_steps", p.Dod);
            cmd.Parameters.AddWithValue("@wip_limits", p.Limits);
            // @now fills both created_date and last_modified with a fixed timestamp rather than
            // the current time.
            cmd.Parameters.AddWithValue("@now", "2000-01-01 00:00:00");
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Only updates an existing device_id row whose value is empty, giving it a new GUID. It never
    /// inserts the row, and once a value is set, later calls change nothing.
    /// </summary>
    private void EnsureDeviceId()
    {
        using var cmd = SettingsConnection.CreateCommand();
        cmd.CommandText = """
            UPDATE app_settings SET value = @v, last_modified = datetime('now')
            WHERE key = 'device_id' AND value = '';
        """;
        cmd.Parameters.AddWithValue("@v", Guid.NewGuid().ToString());
        cmd.ExecuteNonQuery();
    }

    private static void ExecuteScript(SqliteConnection conn, string scriptName, SqliteTransaction? tx = null)
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Embedded resource names carry a namespace prefix, so the script is found by a
        // case-insensitive suffix match, and the first match wins.
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(scriptName, StringComparison.OrdinalIgnoreCase));
        if (resourceName is null)
            throw new FileNotFoundException($"Embedded SQL script not found: {scriptName}");

        using var stream = assembly.GetManifestResourceStream(resourceName)!;
        using var reader = new StreamReader(stream);
        var sql = reader.ReadToEnd();

        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // The whole file is sent as one command; Microsoft.Data.Sqlite runs its statements one
        // after another, on tx when one is given.
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Disposes only what was lazily created here; connections from the Open*Connection methods are
    /// the caller's.
    /// </summary>
    public void Dispose()
    {
        _mainConnection?.Dispose();
        _archiveConnection?.Dispose();
        _settingsConnection?.Dispose();
        _profilesConnection?.Dispose();
        _noteHistoryDatabase?.Dispose();
    }

    /// <summary>
    /// One legacy card: its id, its parent (null for a card with no parent) and the raw dod_steps
    /// JSON.
    /// </summary>
    private readonly record struct DodMigrationRow(int Id, int? ParentId, string Json);
}
