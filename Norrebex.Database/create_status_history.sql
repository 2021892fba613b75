CREATE TABLE IF NOT EXISTS StatusChanges (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    task_id INTEGER NOT NULL,
    from_status INTEGER NOT NULL,
    to_status INTEGER NOT NULL,
    changed_at TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_statuschanges_task ON StatusChanges(task_id);

-- One stretch of a task in Orange or Red; open while ended_at is NULL.
CREATE TABLE IF NOT EXISTS StatusEpisodes (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    task_id INTEGER NOT NULL,
    status INTEGER NOT NULL,
    started_at TEXT NOT NULL,
    ended_at TEXT,
    fields TEXT NOT NULL DEFAULT '{}',
    follow_ups TEXT NOT NULL DEFAULT '[]',
    backfilled INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS idx_statusepisodes_task ON StatusEpisodes(task_id);
